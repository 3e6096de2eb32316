/*
 * Shows a hero's experience-point count with a background image behind the inherited graphic and
 * text, and reports clicks through a callback instead of using hover tooltips. UpdateExpPoints
 * stores the hero, sets the count text and re-runs Layout, which centres the graphic on the
 * origin.
 */
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    class HeroExperiencePointsBoxLarge : HeroExperiencePointsBoxBase
    {
        private Drawable background = new Drawable("UIPhone_Character_EnchantBackground");

        public HeroExperiencePointsBoxLarge()
        {
            // Index 0 puts the background beneath the inherited children.
            addChildAt(background, 0);
            // Removing the hover handlers leaves the click callback to deliver the description.
            experiencePointsGraphic.Events.MouseEnter -= ShowToolTip;
            experiencePointsGraphic.Events.MouseExit -= HideToolTip;
            experiencePointsGraphic.Events.MouseClick += OnClickEvent;
        }

        private void OnClickEvent(Drawable e)
        {
            // Clicks do nothing while no callback is set.
            if (OnClickCallback != null) {
                OnClickCallback(CreateExpDescription());
            }
        }

        override public void UpdateExpPoints(Hero hero)
        {
            this.hero = hero;
            experiencePointsText.SetText("x" + Utils.FormatBigNumber(hero.EXPPoints), "Grobold26", "left");

            Layout();
        }

        override public void SetSize(int width, int height)
        {
            experiencePointsGraphic.SetSize(width, height);
        }

        override public void Layout()
        {
            // Half the max size centres the graphic on the origin; MaxWidth 60 gives X = -30.
            experiencePointsGraphic.X = -experiencePointsGraphic.MaxWidth / 2;
            experiencePointsGraphic.Y = -experiencePointsGraphic.MaxHeight / 2;

            // The text sits right of the graphic and is centred against its max height.
            experiencePointsText.X = experiencePointsGraphic.X + experiencePointsGraphic.MaxWidth;
            experiencePointsText.Y = experiencePointsGraphic.Y + (experiencePointsGraphic.MaxHeight - experiencePointsText.TextHeight) / 2f;

            // Anchored at the graphic's current centre using Width, not MaxWidth, then moved 10
            // left and up.
            background.X = experiencePointsGraphic.X + experiencePointsGraphic.Width / 2f - 10;
            background.Y = experiencePointsGraphic.Y + experiencePointsGraphic.Height / 2f - 10;
        }
    }
}
