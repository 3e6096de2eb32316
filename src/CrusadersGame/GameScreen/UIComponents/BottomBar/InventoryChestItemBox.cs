/*
 * Draws one inventory row: an icon on a circle, a label and a green button that calls the action
 * given to Init. AddStar removes the star before adding it, so the star is attached only once and
 * ends up on top.
 */
using System;
using Engine.Display;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    class InventoryChestItemBox : Drawable
    {
        Action buttonPressed;

        UniformScaledGraphic graphicBG = new UniformScaledGraphic(55, 50, 1.0f);
        UniformScaledGraphic graphicIcon = new UniformScaledGraphic(55, 50, 1.0f);
        Drawable text = new Drawable();
        DrawableButton button = new DrawableButton("UI_GenericGreenButton", string.Empty);
        Drawable starIcon = new Drawable("NewIcon");

        public InventoryChestItemBox()
        {
            addChild(graphicBG);
            addChild(graphicIcon);
            addChild(text);
            addChild(button);

            graphicBG.SetGraphicByName("UI_IconBackgroundCircle");
            button.OnClick = OnButtonPressed;
        }

        void OnButtonPressed()
        {
            if (buttonPressed != null)
                buttonPressed();
        }

        public void Init(string nameText, int iconID, string buttonText, Action buttonPressed = null)
        {
            this.buttonPressed = buttonPressed;
            // With no action the button is disabled, and OnButtonPressed also checks for null.
            if (buttonPressed == null)
                button.Enabled = false;

            text.SetText(nameText, "Grobold14", "left");
            button.SetButtonText(buttonText, "Grobold14", "left");

            graphicIcon.SetGraphicByID(iconID);
        }

        public void UpdateText(string nameText)
        {
            text.SetText(nameText, "Grobold14", "left");
        }

        public void AddStar()
        {
            removeChild(starIcon);
            addChild(starIcon);
        }

        /// <summary>
        /// Centres the label and button vertically in the row: with height 50 and text height 20,
        /// text Y is 15.
        /// </summary>
        public void Layout()
        {
            text.X = graphicBG.Width + 8;
            button.X = 230;
            text.Y = (Height - text.TextHeight) / 2;
            button.Y = (Height - button.Height) / 2;
        }
    }
}
