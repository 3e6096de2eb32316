/*
 * Points an animated arrow at a target clip on the tutorial layer, optionally with a circle drawn
 * behind it around the target. Show stores the target and direction, sets up a looping bounce
 * tween and subscribes to resize and screen-transition events so SetPosition re-anchors the arrow
 * whenever the layout may have moved; Hide undoes each of these steps. The tween feeds BounceTween
 * values to SetArrowPos, which offsets the child arrow along its own rotation while the outer
 * drawable stays at the anchor point.
 */
using System;
using UnityEngine;
using Engine.Display;
using Engine.Dialogs;
using CrusadersGame.GameScreen;
using Engine.Core;
using Engine.Utilities;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Tutorial
{
    public class TutorialArrow : Drawable
    {
        private bool active;
        private Drawable arrow = new Drawable( "TutorialArrow" );
        private Drawable circle = new Drawable( "TutorialCircle" );
        private CrusadersGameController controller;
        private TutorialStateDef.Direction direction;
        private SimpleTween bounceTween = new SimpleTween();
        private String clipName;
        private Drawable clip;
        private Rect? rect;

        public TutorialArrow(CrusadersGameController controller)
        {
            this.controller = controller;
            addChild( arrow );
            bounceTween.Loop = true;
            // Input is disabled on the arrow and its children so the control underneath still
            // receives clicks.
            MouseEnabled = false;
            MouseChildren = false;
        }

        public bool Active
        {
            get { return active; }
        }

        public void Show(TutorialStateDef.Direction direction, String clipName, Drawable clip, Rect? rect, bool addCircle)
        {
            // A second Show while already shown is ignored; Hide must run before the arrow can
            // target something else.
            if (active)
            {
                return;
            }
            active = true;

            // Refreshes the clip's sprite and matrix so ScreenBounds and LocalRectToGlobal read
            // current positions in SetPosition.
            clip.MatchToSpriteWithChildren();
            clip.ForceUnityMatrixUpdate();
            this.direction = direction;
            this.clipName = clipName;
            this.clip = clip;
            this.rect = rect;

            // The direction's integer value times 90 gives the rotation in degrees, e.g. value 1
            // gives 90.
            arrow.Rotation = (int)direction * 90;
            bounceTween.Init( SetArrowPos, BounceTween, 0, 40, 1.5f, false );

            controller.OnResize += Resize;
            controller.GameScreen.OnTransitionComplete += SetPosition;
            if (addCircle)
            {
                // Index 0 keeps the circle behind the arrow.
                addChildAt( circle, 0 );
            }
            SetPosition();

            DialogManager.Instance.GetTutorialLayer().addChild( this );
        }

        private void SetPosition()
        {
            // A CountingText is measured at its final value and restored at the end of this
            // method, so the two calls must stay paired.
            if (clip is CountingText)
            {
                ((CountingText)clip).SetTempFinalValueForSizing();
            }

            // With no rect the whole clip's screen bounds are used; otherwise the clip-local rect
            // is converted to global coordinates.
            Rect globalRect = rect == null ? clip.ScreenBounds : clip.LocalRectToGlobal( rect.Value );

            float midX = globalRect.xMin + globalRect.width / 2;
            float midY = globalRect.yMin + globalRect.height / 2;

            float x = midX;
            float y = midY;

            // The ground target keeps the arrow at the rect centre; any other clip anchors it at
            // the edge the direction selects, e.g. Up uses yMax and Left uses xMax.
            if (clipName != "ground")
            {
                switch (direction)
                {
                    case TutorialStateDef.Direction.Up:
                        y = globalRect.yMax;
                        break;
                    case TutorialStateDef.Direction.Right:
                        x = globalRect.xMin;
                        break;
                    case TutorialStateDef.Direction.Down:
                        y = globalRect.yMin;
                        break;
                    case TutorialStateDef.Direction.Left:
                        x = globalRect.xMax;
                        break;
                }
            }
                        
            this.x = x;
            this.y = y;

            // The circle is a child, so offsetting it from the anchor to the rect centre centres
            // it on the target.
            if (circle.HasParent)
            {
                // Scale is reset before growing, otherwise each reposition would keep doubling
                // from the previous size.
                circle.ScaleX = 1;
                circle.ScaleY = 1;

                circle.X = midX - x;
                circle.Y = midY - y;

                // Doubles the scale until both dimensions reach 1.4 times the target rect; for a
                // rect 100 wide the width product must reach 140.
                while (circle.Width * circle.ScaleX < globalRect.width * 1.4f || circle.Height * circle.ScaleY < globalRect.height * 1.4f)
                {
                    circle.ScaleX *= 2;
                    circle.ScaleY *= 2;
                }
            }

            if (clip is CountingText)
            {
                ((CountingText)clip).RestoreOriginalValue();
            }
        }

        private void Resize(int width, int height)
        {
            if (active)
            {
                SetPosition();
            }
        }

        /// <summary>
        /// Cosine easing that starts at b + c, falls to b at a quarter of d, rises to b + 2c at
        /// three quarters and returns to b + c at d.
        /// </summary>
        private static float BounceTween(float t, float b, float c, float d)
        {
            return (float)(Math.Cos( (t / d + 0.25) * Math.PI * 2 ) + 1) * c + b;
        }

        private void SetArrowPos(float val)
        {
            // Moves the arrow along its rotation axis: at 0 degrees the value goes entirely into
            // Y, at 90 entirely into X.
            arrow.X = (float)Math.Sin( arrow.Rotation * Math.PI / 180 ) * val;
            arrow.Y = (float)Math.Cos( arrow.Rotation * Math.PI / 180 ) * val;
        }

        public void Hide()
        {
            if (!active)
            {
                return;
            }
            active = false;

            bounceTween.Stop();
            controller.OnResize -= Resize;
            controller.GameScreen.OnTransitionComplete -= SetPosition;
            clip = null;

            DialogManager.Instance.GetTutorialLayer().removeChild( this );
            // Detaching the circle makes a later Show without addCircle skip it, since SetPosition
            // checks HasParent.
            circle.RemoveFromParent();
        }
    }
}
