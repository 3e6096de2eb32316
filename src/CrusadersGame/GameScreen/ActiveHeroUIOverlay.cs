/*
 * Draws a hero's overlay: a damage label with a drop shadow, a red health bar, a one-shot level-up
 * flare and a pulsing glow shown while an upgrade can be bought. Init stores the hero and runs the
 * health, damage and upgrade updates, and callers repeat those updates as the hero or gold
 * changes. UpdateDPS compares the cached level with the hero's level to start the level-up flare.
 * UpdateHeroUpgradeGlow caches a candidate upgrade that UpdateUpgradeFlare tests against the gold
 * amount. The health bar is shown and hidden by adding and removing its drawables as children.
 */
using UnityEngine;
using C5;
using System;

using Engine;
using Engine.Display;
using Engine.Utilities;

using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen
{
    public class ActiveHeroUIOverlay : Drawable
    {
        protected Hero hero = null;
        /// <summary>
        /// Level last seen by this overlay; when UpdateDPS finds a different level it fires the
        /// level-up flare.
        /// </summary>
        private int heroLevel;
        /// <summary>
        /// Set by UpdateHeroUpgradeGlow and read by UpdateUpgradeFlare to decide whether the glow
        /// runs.
        /// </summary>
        private UpgradeDef nextAvailableUpdate;
        private ActiveCampaignData activeCampaign;

        private Drawable outerBar = new Drawable();
        private Drawable innerBar = new Drawable();
        private Drawable dpsText = new Drawable();
        private Drawable dpsShadow = new Drawable();
        private Drawable levelUpFlare = new Drawable("LevelUpFlare");
        private Drawable upgradeFlare = new Drawable("LevelUpFlareGlow");

        private bool autoHideHealthBar = true;
        public bool AutoHideHealthBar
        {
            get { return autoHideHealthBar; }
            set { autoHideHealthBar = value; }
        }

        /// <summary>
        /// Health bar size in pixels; the outer bar's X of -width / 2 centres it on the overlay
        /// origin.
        /// </summary>
        private int width = 80;
        private int height = 10;

        SimpleTween upgradeFlareAnim = new SimpleTween();


        public ActiveHeroUIOverlay(ActiveCampaignData activeCampaign)
        {
            this.activeCampaign = activeCampaign;

            addChild(dpsShadow);
            addChild(dpsText);

            // health bar setup
            outerBar.X = -width / 2;
            outerBar.Y = 20;

            levelUpFlare.Y = 30;

            addChild(outerBar);
            // Builds the black 80 by 10 box while the bar is a child, then detaches it so the bar
            // stays hidden until UpdateHealth adds it.
            outerBar.GetSprite().SetAsBox(width, height, Color.black, Color.black);
            removeChild(outerBar);


            addChild(upgradeFlare);
            // Starts invisible because only the tween in DoUpgradeFlare sets its alpha;
            // MouseEnabled false keeps it from taking mouse input.
            upgradeFlare.Alpha = 0;
            upgradeFlare.MouseEnabled = false;
            upgradeFlare.X = 5;
            upgradeFlare.Y = 10;
        }


        
        public void Init(Hero hero, double gold = 0)
        {
            this.hero = hero;
            if (null != hero)
            {
                // Seeds the cached level so a later UpdateDPS flares only on a real level change,
                // not on first display.
                heroLevel = hero.Level;
            }
            UpdateHealth();
            UpdateDPS();

            UpdateHeroUpgradeGlow(gold);
        }
        
        public void UpdateDPS()
        {
            string text = null;
            if (null != hero)
            {
                // Escorts show an empty label, and their level changes never trigger the flare.
                if (hero.IsEscort)
                {
                    text = string.Empty;
                }
                else
                {
                    // If the damage type is neither Click nor DPS, text stays null and the label
                    // is cleared below.
                    if (hero.Def.HeroDamage == HeroDamageType.Click)
                    {
                        string textTemplate = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_clk");
                        textTemplate = textTemplate.Replace("$(amount)", Utils.FormatBigNumber(hero.ClickDamage, true));
                        text = textTemplate;
                    }

                    if (hero.Def.HeroDamage == HeroDamageType.DPS)
                    {
                        string textTemplate = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_dps");
                        textTemplate = textTemplate.Replace("$(amount)", Utils.FormatBigNumber(hero.DPS, true));
                        text = textTemplate;
                    }
                    if (heroLevel != hero.Level)
                    {
                        heroLevel = hero.Level;
                        DoLevelUpFlare();
                    }
                }
            }
            if (null != text)
            {
				dpsText.SetText(text, "Grobold19", "left");
				dpsShadow.SetText(text, "Grobold19", "left");
				dpsShadow.Tint = Color.black;
            }
            else
            {
                dpsText.SetText(string.Empty, "Grobold19", "left");
                dpsShadow.SetText(string.Empty, "Grobold19", "left");
            }

            // Centres the label horizontally: a text width of 60 gives X = -30. The shadow sits
            // one pixel right and down, and because it was added first it is drawn behind the
            // text.
            dpsText.X = -dpsText.TextWidth / 2;
            dpsText.Y = - 5;
            dpsShadow.X = dpsText.X + 1;
            dpsShadow.Y = dpsText.Y + 1;
        }

        public void UpdateHeroUpgradeGlow(double gold)
        {
            if (null != hero)
            {
                // Takes the first upgrade, in list order, that meets its level requirement, is
                // unpurchased and is not a world reset.
                foreach (UpgradeDef upgradeDef in hero.AvailableUpgrades)
                {
                    if (upgradeDef.MeetsRequiredLevel(activeCampaign) && !upgradeDef.IsPurchased)
                    {
                        if (upgradeDef.IsWorldReset) continue;

                        nextAvailableUpdate = upgradeDef;
                        break;
                    }
                }
            }
            else
            {
                nextAvailableUpdate = null;
            }

            UpdateUpgradeFlare(gold);
        }

        public void UpdateUpgradeFlare(double gold)
        {
            if (null == hero)
            {
                if (upgradeFlareAnim.Active)
                {
                    StopUpgradeFlare();
                }
                return;
            }

            bool doIt = false;

            // Repeats the level and purchase checks because the cached upgrade may have changed
            // state since it was chosen.
            if (null != nextAvailableUpdate && gold >= nextAvailableUpdate.GetFinalCost(activeCampaign) && nextAvailableUpdate.MeetsRequiredLevel(activeCampaign) && !nextAvailableUpdate.IsPurchased)
            {
                doIt = true;
            }

            // Acts only on a change of state, so a glow that is already running is not restarted
            // on every call.
            if (doIt && !upgradeFlareAnim.Active)
            {
                DoUpgradeFlare();
            }
            else if (!doIt && upgradeFlareAnim.Active)
            {
                StopUpgradeFlare();
            }
        }

        public void UpdateHealth()
        {
            if (null == hero || hero.Type == Hero.HeroType.InvincibleEscort)
            {
                HideHealthBar();
                return;
            }

            int barEdge = 1;

            addChild(outerBar);
            addChild(innerBar);

            innerBar.X = outerBar.X + barEdge;
            innerBar.Y = outerBar.Y + barEdge;

            // The invincible-escort case has already returned, so the health ratio is always used
            // here; a ratio of 0.25 gives (80 - 2) * 0.25 = 19.5, drawn 19 pixels wide.
            double percent = hero.Type != Hero.HeroType.InvincibleEscort ? hero.Health / hero.MaxHealth : 1;
            double barWidth = (width - (barEdge * 2)) * percent;

            // Inner height is 10 - 2 = 8, leaving a one-pixel black border inside the outer box.
            innerBar.GetSprite().SetAsBox((int)(barWidth), height - (barEdge * 2), Color.red, Color.red);

            if (autoHideHealthBar)
            {
                // The bar is still resized first, but it is hidden while the hero is dead or at
                // full health.
                if (!hero.Alive || hero.Health == hero.MaxHealth)
                {
                    HideHealthBar();
                }
            }
        }

        public void HideHealthBar()
        {
            removeChild(outerBar);
            removeChild(innerBar);
        }

        public void DoLevelUpFlare()
        {
            addChild(levelUpFlare);
            // Plays once from frame 0, and the completion callback detaches the flare again.
            levelUpFlare.gotoAndPlay(0);
            levelUpFlare.StopAtEnd = true;
            levelUpFlare.AnimationCompleted = LevelUpFlareComplete;
        }

        void LevelUpFlareComplete(Drawable flare)
        {
            removeChild(levelUpFlare);
        }   


        public void DoUpgradeFlare()
        {
            upgradeFlareAnim.Loop = true;
            // Loops v from 0 to 2π over 1.5; sin(v) raises alpha to 1 at v = π/2 and brings it
            // back to 0 at v = π.
            upgradeFlareAnim.Init((float v)
               =>
               {
                   upgradeFlare.Alpha = (float)Math.Sin(v);
               },
               SimpleTween.EaseLinear, 0, (float)Math.PI * 2, 1.5f, false);

        }
        public void StopUpgradeFlare()
        {
            // Resets alpha so stopping never leaves the glow frozen partway through a pulse.
            upgradeFlare.Alpha = 0;
            upgradeFlareAnim.Stop();
        }

    }
    
}
