using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// A seat on a mission: empty, or the hero assigned to it (portrait and name). Clicking a
    /// hero on a mission not yet started sends the hero back to the dialog's list.
    /// </summary>
    public class MissionHeroSlot : Drawable
    {
        public static readonly int SlotSize = 90;

        protected CrusadersGameController controller;
        protected MissionDetailsPanel panel;
        protected Drawable background = new Drawable("MissionUI_MissionItem_RewardBox");
        protected UniformScaledGraphic portrait = new UniformScaledGraphic(SlotSize - 10, SlotSize - 10);
        protected Drawable nameText = new Drawable();

        private Hero hero;
        private bool locked;

        public MissionHeroSlot(CrusadersGameController controller, MissionDetailsPanel panel)
        {
            this.controller = controller;
            this.panel = panel;

            background.NineRect = Drawable.DefaultNineRect;
            background.Width = SlotSize;
            background.Height = SlotSize;
            addChild(background);

            portrait.X = 5;
            portrait.Y = 5;

            nameText.TextAreaWidth = SlotSize + 20;
            nameText.X = -10;
            nameText.Y = SlotSize + 2;

            MouseChildren = false;
            AdditionalMouseRect = new Rect(0, 0, SlotSize, SlotSize);
            Events.MouseClick += Clicked;
        }

        public Hero Hero
        {
            get { return hero; }
        }

        public bool Empty
        {
            get { return hero == null; }
        }

        /// <summary>
        /// locked is set for the heroes of a mission already running: they cannot be taken back.
        /// </summary>
        public void SetHero(Hero hero, MissionDef def, bool locked)
        {
            if (this.hero != null && this.hero != hero)
            {
                panel.ReturnHero(this.hero);
            }

            this.hero = hero;
            this.locked = locked;

            portrait.SetGraphicByID(hero.Def.PortraitGraphic);
            nameText.SetText(hero.Def.Name, "Grobold14", "center", 1f);
            addChild(portrait);
            addChild(nameText);

            panel.HeroAssigned(hero);
        }

        public void ClearHero()
        {
            hero = null;
            locked = false;
            portrait.RemoveFromParent();
            nameText.RemoveFromParent();
        }

        /// <summary>
        /// Whether a hero dropped at this screen point lands in this slot.
        /// </summary>
        public bool Dropable(int x, int y)
        {
            return !locked && background.ScreenRect.Contains(new Vector2(x, y));
        }

        private void Clicked(Drawable d)
        {
            if (hero == null || locked)
            {
                return;
            }

            Hero returned = hero;
            ClearHero();
            panel.ReturnHero(returned);
            panel.UpdatePanelDisplay();
        }
    }
}
