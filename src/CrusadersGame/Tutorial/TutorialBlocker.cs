/*
 * Lays an input blocker on the tutorial layer that swallows clicks except inside registered screen
 * rectangles called cutouts. Activate subscribes to resize, transition, settings-menu and
 * tutorial-clip events, attaches the BlockerClip children for the requested modes and registers
 * settings-button cutouts; Deactivate detaches the same set. Each cutout keeps its source clip and
 * optional local rect so its screen rect can be recomputed whenever the layout changes. Before
 * each mouse update UpdateMouse tests the pointer against the cutouts and switches the blocker's
 * mouse handling off while the pointer is inside one or while Paused is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using UnityEngine;
using Engine.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Tutorial.Blockers;
using Engine.Core;

namespace CrusadersGame.Tutorial
{
    public class TutorialBlocker : Drawable
    {
        private bool active;
        private CrusadersGameController controller;
        private UIController uiController;

        private bool paused;

        /// <summary>
        /// The source clip and optional clip-local rect let CutoutRect, the screen-space rect
        /// tested against the mouse, be recomputed; ClipName matches tutorial clip-change events.
        /// </summary>
        public class Cutout
        {
            public String ClipName;
            public Drawable SourceClip;
            public Rect? SourceRect;
            public Rect CutoutRect;
            public Drawable CutoutMarker;
        }
        private List<Cutout> cutouts = new List<Cutout>();
        /// <summary>
        /// Cutout for the open settings menu, tracked separately so it can be replaced when the
        /// menu shows or hides.
        /// </summary>
        private Cutout settingsCutout;

        /// <summary>
        /// One blocker clip per mode, created once and attached only while its mode is requested.
        /// </summary>
        private Dictionary<TutorialStateDef.BlockerMode, BlockerClip> blockers = new Dictionary<TutorialStateDef.BlockerMode, BlockerClip>();

        private bool inCutout;
        

        public TutorialBlocker(CrusadersGameController controller)
        {
            this.controller = controller;
            this.uiController = controller.GameScreen.UIController;

            blockers.Add( TutorialStateDef.BlockerMode.Top, new TopBarBlocker( this ) );
            blockers.Add( TutorialStateDef.BlockerMode.Bottom, new BottomBarBlocker( this ) );
            blockers.Add( TutorialStateDef.BlockerMode.All, new AllBlocker( this ) );
            blockers.Add( TutorialStateDef.BlockerMode.Formation, new FormationBlocker( this ) );
            blockers.Add( TutorialStateDef.BlockerMode.Right, new RightSideBlocker( this ) );
        }

        public bool Active
        {
            get { return active; }
        }

        public CrusadersGameController Controller
        {
            get { return controller; }
        }

        public UIController UIController
        {
            get { return uiController; }
        }

        public bool Paused
        {
            get { return paused; }
            // The setter recomputes mouse handling immediately instead of waiting for the next
            // mouse update.
            set { paused = value; UpdateMouseEnabled(); }
        }

        public void Activate(List<TutorialStateDef.BlockerMode> modes)
        {
            // A repeated Activate while active is ignored, so modes passed then are not added;
            // Deactivate must run first.
            if(!active)
            {
                active = true;

                controller.OnResize += Resize;
                uiController.TopBar.QuickMenu.SettingsMenu.OnFullyShownChanged += SettingsShownChanged;
                controller.GameScreen.OnTransitionComplete += ReapplyCutouts;
                controller.TutorialEvents.OnTutorialClipChanged += ClipChanged;

                // Index 0 places the blocker beneath other tutorial layer children such as the
                // arrow.
                DialogManager.Instance.GetTutorialLayer().addChildAt( this, 0 );

                MouseUpdater.Instance.MousePreUpdate += UpdateMouse;

                foreach (TutorialStateDef.BlockerMode mode in modes)
                {
                    // Modes without a registered blocker are skipped.
                    if (blockers.ContainsKey( mode ))
                    {
                        addChild( blockers[mode] );
                        blockers[mode].Added();
                    }
                }

                // Settings buttons stay clickable as cutouts, each only when its UISettings flag
                // shows it.
                if(UISettings.ShowTopBarMenuButtons)
                {
                    AddCutoutFromClip( "settings_button", uiController.TopBar.QuickMenu.SettingsButton );
                }
                if(UISettings.ShowSettingsSelectButton)
                {
                    AddCutoutFromClip( "settings_button_mobile", uiController.TopBar.SettingsButton );
                }

                // A menu already open at activation gets its cutout now, since the shown-changed
                // event will not fire for it.
                if (uiController.TopBar.QuickMenu.SettingsMenu.FullyShown)
                {
                    SettingsShownChanged( true );
                }
            }
        }

        public void Deactivate()
        {
            if (active)
            {
                active = false;

                controller.OnResize -= Resize;
                uiController.TopBar.QuickMenu.SettingsMenu.OnFullyShownChanged -= SettingsShownChanged;
                controller.GameScreen.OnTransitionComplete -= ReapplyCutouts;
                // The clip-change handler is unsubscribed only when TutorialController is
                // non-null.
                if (controller.TutorialController != null)
                {
                    controller.TutorialEvents.OnTutorialClipChanged -= ClipChanged;
                }

                DialogManager.Instance.GetTutorialLayer().removeChild( this );

                MouseUpdater.Instance.MousePreUpdate -= UpdateMouse;

                ClearCutouts();

                // Only blockers currently attached are removed and notified, matching the ones
                // Activate added.
                foreach (var blocker in blockers.Values)
                {
                    if (blocker.Parent != null)
                    {
                        blocker.Parent.removeChild( blocker );
                        blocker.Removed();
                    }
                }
            }
        }

        /// <summary>
        /// Drops every cutout including the settings-menu one, then re-tests the current mouse
        /// position so blocking updates without waiting for the pointer to move.
        /// </summary>
        public void ClearCutouts()
        {
            foreach (var cutout in cutouts)
            {
                if(cutout.CutoutMarker != null && cutout.CutoutMarker.Parent != null)
                {
                    cutout.CutoutMarker.Parent.removeChild( cutout.CutoutMarker );
                }
            }
            cutouts.Clear();
            settingsCutout = null;
            UpdateMouse( MouseUpdater.MousePos );
        }

        /// <summary>
        /// Refreshes the clip's sprite and matrix before reading bounds so the stored screen rect
        /// reflects the current layout; the new cutout takes effect at once through UpdateMouse.
        /// </summary>
        public Cutout AddCutoutFromClip(String clipName, Drawable clip, Rect? rect = null)
        {
            clip.MatchToSpriteWithChildren();
            clip.ForceUnityMatrixUpdate();

            Rect cutoutRect = rect == null ? clip.ScreenBounds : clip.LocalRectToGlobal(rect.Value);

            Debug.Log( "BLOCKER " + clipName + ": " + clip.ScreenBounds );

            Drawable cutoutMarker = null;

            Cutout newCutout = new Cutout() { ClipName = clipName, SourceClip = clip, SourceRect = rect, CutoutMarker = cutoutMarker, CutoutRect = cutoutRect };
            cutouts.Add( newCutout );

            UpdateMouse( MouseUpdater.MousePos );

            return newCutout;
        }

        private void GenerateCutoutMarker(Drawable cutoutMarker, Rect cutoutRect)
        {
            // Draws a translucent red box covering the cutout rect that ignores the mouse; does
            // nothing when no marker exists.
            if (cutoutMarker != null)
            {
                cutoutMarker.GetSprite().SetAsBox( (int)cutoutRect.width, (int)cutoutRect.height, Color.red, Color.red );
                cutoutMarker.X = cutoutRect.x;
                cutoutMarker.Y = cutoutRect.y;

                cutoutMarker.Alpha = 0.4f;
                cutoutMarker.MouseEnabled = false;
            }
        }

        public void RemoveCutout(Cutout cutout)
        {
            if(cutout.CutoutMarker != null && cutout.CutoutMarker.Parent != null)
            {
                cutout.CutoutMarker.Parent.removeChild( cutout.CutoutMarker );
            }

            // Removing a cutout not in the list leaves the list unchanged, and mouse state is
            // still re-evaluated.
            cutouts.Remove( cutout );
            UpdateMouse( MouseUpdater.MousePos );
        }

        private void ReapplyCutouts()
        {
            foreach(Cutout cutout in cutouts)
            {
                ReapplyCutout(cutout);
            }
        }

        private void ReapplyCutout(Cutout cutout)
        {
            // Recomputes the screen rect the same way AddCutoutFromClip does, from whole bounds or
            // the converted local rect.
            cutout.CutoutRect = cutout.SourceRect == null ? cutout.SourceClip.ScreenBounds : cutout.SourceClip.LocalRectToGlobal( cutout.SourceRect.Value );
            GenerateCutoutMarker( cutout.CutoutMarker, cutout.CutoutRect );
        }

        private void SettingsShownChanged(bool shown)
        {
            // The previous menu cutout is dropped first so at most one settings-menu cutout
            // exists.
            if (settingsCutout != null)
            {
                RemoveCutout( settingsCutout );
                settingsCutout = null;
            }
            if (shown)
            {
                settingsCutout = AddCutoutFromClip( "settings_menu", uiController.TopBar.QuickMenu.SettingsMenu.ButtonsContainer );
            }
        }

        /// <summary>
        /// Blocker clips resize first, then cutout rects are recomputed from their source clips.
        /// </summary>
        public void Resize(int screenWidth, int screenHeight)
        {
            foreach (var blocker in blockers.Values)
            {
                blocker.Resize( screenWidth, screenHeight );
            }

            ReapplyCutouts();
        }

        public void UpdateMouse(Vector2 mousePos)
        {
            // Hit testing stops at the first cutout containing the pointer; e.g. a cutout at x 10,
            // y 10, 100 by 40 contains (50, 20), so clicks there pass through. With no cutouts the
            // blocker stays enabled unless paused.
            inCutout = false;
            foreach(Cutout cutout in cutouts)
            {
                if(cutout.CutoutRect.Contains(mousePos))
                {
                    inCutout = true;
                    break;
                }
            }

            UpdateMouseEnabled();
        }

        private void UpdateMouseEnabled()
        {
            // Both flags must be off for clicks to fall through to the UI below, since the blocker
            // or its child blockers would otherwise catch them.
            MouseEnabled = !inCutout && !Paused;
            MouseChildren = !inCutout && !Paused;
        }

        private void ClipChanged(String clipName)
        {
            foreach(Cutout cutout in cutouts)
            {
                // Every cutout sharing the changed name is refreshed, so duplicate names are all
                // updated.
                if(cutout.ClipName == clipName)
                {
                    ReapplyCutout( cutout );
                }
            }
        }
    }
}
