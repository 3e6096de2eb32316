using System;
using UnityEngine;
using Engine.Display;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// The name line and health bar drawn under a monster. The fill shrinks from the left edge as
    /// Health falls towards 0.
    /// </summary>
    public class MonsterHealthBar : Drawable
    {
        private static readonly int BarWidth = 80;
        private static readonly int BarHeight = 6;

        private Drawable nameText = new Drawable();
        private Drawable background = new Drawable();
        private Drawable fill = new Drawable();

        private double maxHealth;
        private double health;

        public MonsterHealthBar()
            : base()
        {
            MouseEnabled = false;
            MouseChildren = false;

            background.GetSprite().SetAsBox(BarWidth, BarHeight, Color.black, Color.black);
            fill.GetSprite().SetAsBox(BarWidth, BarHeight, Color.red, Color.red);

            addChild(background);
            addChild(fill);
            addChild(nameText);

            nameText.Y = BarHeight + 2;
        }

        public void Init(string name, double maxHealth)
        {
            this.maxHealth = maxHealth;
            nameText.TextAreaWidth = BarWidth;
            nameText.SetText(name, "Verdana12", "center");
            Health = maxHealth;
        }

        public double Health
        {
            get { return health; }
            set
            {
                health = value;
                // An empty or unknown maximum shows a full bar rather than dividing by zero.
                float percent = maxHealth > 0 ? (float)Math.Max(0, Math.Min(1, health / maxHealth)) : 1;
                fill.ScaleX = percent;
            }
        }
    }
}
