using Engine.Display;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// The small "Saving..." mark shown in the bottom right corner while a save is on its way to
    /// the server. The UI controller adds and removes it.
    /// </summary>
    public class SaveIndicator : Drawable
    {
        private Drawable icon = new Drawable("SaveIndicator");
        private Drawable text = new Drawable();

        public SaveIndicator()
            : base()
        {
            MouseEnabled = false;
            MouseChildren = false;

            addChild(icon);
            text.SetText("Saving...", "Grobold14", "left");
            text.X = icon.Width + 5;
            addChild(text);
        }
    }
}
