/*
 * A fixed 100 by 110 tile for one hero free to go on a mission. The whole tile takes clicks and
 * hands itself to OnClick. The mission dialog reuses tiles for different heroes through Init, and
 * lights them with SetHighlighted.
 */
using System;
using CrusadersGame.GameScreen;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// A hero free to go on a mission, in the mission dialog's list: portrait and name. A click
    /// hands the box to OnClick; heroes with a tag the mission still needs are lit.
    /// </summary>
    public class MissionHeroBox : Drawable
    {
        public static readonly int BoxWidth = 100;
        public static readonly int BoxHeight = 110;

        public Action<MissionHeroBox> OnClick;

        private Drawable background = new Drawable("UIPhone_HeroBench_Tab");
        /// <summary>
        /// An 80 by 80 portrait, set at x 10 below, leaving 10 on each side of the 100-wide box.
        /// </summary>
        private UniformScaledGraphic portrait = new UniformScaledGraphic(BoxWidth - 20, BoxWidth - 20);
        private Drawable nameText = new Drawable();
        private Hero hero;

        public MissionHeroBox()
        {
            background.NineRect = Drawable.DefaultNineRect;
            background.Width = BoxWidth;
            background.Height = BoxHeight;
            addChild(background);

            portrait.X = 10;
            portrait.Y = 5;
            addChild(portrait);

            nameText.TextAreaWidth = BoxWidth;
            // At 88, just under the portrait, which ends at 5 + 80 = 85.
            nameText.Y = BoxWidth - 12;
            addChild(nameText);

            // Children do not take the mouse, and the mouse rect covers the whole box, so a click
            // anywhere on it reaches Clicked for the box itself.
            MouseChildren = false;
            AdditionalMouseRect = new Rect(0, 0, BoxWidth, BoxHeight);
            Events.MouseClick += Clicked;
        }

        public Hero Hero
        {
            get { return hero; }
        }

        public void Init(Hero hero)
        {
            this.hero = hero;
            portrait.SetGraphicByID(hero.Def.PortraitGraphic);
            nameText.SetText(hero.Def.Name, "Grobold14", "center", 1f);
            // Clears any light left from the hero the box showed before being reused.
            SetHighlighted(false);
        }

        public void SetHighlighted(bool highlighted)
        {
            background.Tint = highlighted ? Color.green : Color.white;
        }

        private void Clicked(Drawable d)
        {
            if (OnClick != null)
            {
                OnClick(this);
            }
        }
    }
}
