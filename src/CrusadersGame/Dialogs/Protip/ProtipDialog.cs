using System;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.Protip
{
    /// <summary>
    /// A protip box: a title, the tip, optionally a picture, and an arrow pointing at what the tip
    /// is about. Clicking the box runs its select callback and, unless it was made not closeable,
    /// closes it; closing runs its close callback and hands it back to the protip manager.
    /// </summary>
    public class ProtipDialog : Drawable
    {
        private const int BoxWidth = 360;
        private const int Padding = 20;

        /// <summary>
        /// Set by the protip manager, which takes the box off the screen and shows the next one.
        /// </summary>
        public Action<ProtipDialog> CloseCallback;

        /// <summary>
        /// A drawable that, when pressed, closes this tip (the thing the tip asks to press).
        /// </summary>
        public Drawable RegisterClickDrawable { get; set; }

        private Drawable background = new Drawable("UI_GeneralBox");
        private Drawable titleText = new Drawable();
        private Drawable bodyText = new Drawable();
        private UniformScaledGraphic picture = new UniformScaledGraphic(100, 100, 1f);
        private Drawable arrow = new Drawable("TutorialArrow");

        private Action closeCallback;
        private Action selectCallback;
        private bool closeable;
        private bool closed;
        private Vector2 center;
        private Vector2? target;
        private string pointDirection;
        private Func<Vector2> getTarget;

        public ProtipDialog()
        {
            background.NineRect = new Rect(0.4f, 0.6f, 0.6f, 0.7f);
            addChild(background);
            addChild(titleText);
            addChild(bodyText);
            titleText.MouseEnabled = false;
            bodyText.MouseEnabled = false;
            picture.MouseEnabled = false;
            arrow.MouseEnabled = false;
            titleText.SetTint(new Color(1f, 0.917f, 0f));

            background.Events.MouseClick += BoxClicked;
        }

        /// <summary>
        /// x and y are where the box's centre goes. targetY, as the callers name it, is the
        /// graphic id of a picture shown under the tip; null shows none.
        /// </summary>
        public void Init(string title, string body, int x, int y, int? targetY = null, Action closeCallback = null, Action selectCallback = null, bool closeable = true)
        {
            this.closeCallback = closeCallback;
            this.selectCallback = selectCallback;
            this.closeable = closeable;
            closed = false;
            target = null;
            getTarget = null;
            RegisterClickDrawable = null;
            removeChild(arrow);

            titleText.SetText(title, "Grobold20", "left", 1f);
            bodyText.TextAreaWidth = BoxWidth - Padding * 2;
            bodyText.SetText(body, "Verdana14", "left", 1f);

            removeChild(picture);
            if (targetY.HasValue)
            {
                picture.SetGraphicByID(targetY.Value);
                addChild(picture);
            }

            titleText.X = Padding;
            titleText.Y = Padding;
            bodyText.X = Padding;
            bodyText.Y = titleText.Y + titleText.TextHeight + 10;
            float bottom = bodyText.Y + bodyText.TextHeight;
            if (picture.HasParent)
            {
                picture.X = (BoxWidth - picture.MaxWidth) / 2;
                picture.Y = bottom + 10;
                bottom = picture.Y + picture.MaxHeight;
            }
            background.Width = BoxWidth;
            background.Height = bottom + Padding;

            SetPosition(x, y);
        }

        /// <summary>
        /// Points the arrow at a screen position from the side named by direction ("up", "down",
        /// "left", "right": the way the arrow points, and the box side it sits on). getTarget, when given, is asked again as the
        /// tip is shown, since what it points at may have moved.
        /// </summary>
        public void PointTo(Vector2 target, string direction, Func<Vector2> getTarget = null)
        {
            this.target = target;
            this.pointDirection = direction;
            this.getTarget = getTarget;
            addChild(arrow);
            PlaceArrow();
        }

        /// <summary>
        /// Called once the tip is on the screen.
        /// </summary>
        public void Start()
        {
            if (getTarget != null)
            {
                target = getTarget();
                PlaceArrow();
            }
            Alpha = 1;
        }

        public float GetWidth()
        {
            return background.Width;
        }

        public Vector2 GetPosition()
        {
            return center;
        }

        /// <summary>
        /// Moves the box's centre, as far as the box stays on the screen; the arrow keeps pointing
        /// at its target.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            center = new Vector2(x, y);
            X = Mathf.Clamp(x - background.Width / 2, 0, Engine.Core.GameSettings.ScreenWidth - background.Width);
            Y = Mathf.Clamp(y - background.Height / 2, 0, Engine.Core.GameSettings.ScreenHeight - background.Height);
            PlaceArrow();
        }

        public void CloseClicked()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            if (closeCallback != null)
            {
                closeCallback();
            }
            if (CloseCallback != null)
            {
                CloseCallback(this);
            }
        }

        private void BoxClicked(Drawable e)
        {
            if (selectCallback != null)
            {
                selectCallback();
            }
            if (closeable)
            {
                CloseClicked();
            }
        }

        /// <summary>
        /// The arrow sits against the box's side that faces the target (given in the coordinates of
        /// the layer the box is on), across from it along that side, so box and arrow are one piece
        /// a click lands on. The arrow turns about its tip, the middle of its top edge.
        /// </summary>
        private void PlaceArrow()
        {
            if (!target.HasValue)
            {
                return;
            }
            float w = arrow.Width;
            float h = arrow.Height;
            float across = Mathf.Clamp(target.Value.x - X, w / 2, background.Width - w / 2);
            float along = Mathf.Clamp(target.Value.y - Y, w / 2, background.Height - w / 2);
            switch (pointDirection)
            {
                case "up":
                    arrow.Rotation = 180;
                    arrow.X = across;
                    arrow.Y = 0;
                    break;
                case "left":
                    arrow.Rotation = 90;
                    arrow.X = -h;
                    arrow.Y = along;
                    break;
                case "right":
                    arrow.Rotation = -90;
                    arrow.X = background.Width + h;
                    arrow.Y = along;
                    break;
                default:
                    arrow.Rotation = 0;
                    arrow.X = across;
                    arrow.Y = background.Height;
                    break;
            }
        }
    }
}
