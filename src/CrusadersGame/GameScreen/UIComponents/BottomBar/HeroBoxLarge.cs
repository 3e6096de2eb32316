/*
 * A larger hero-seat box built on HeroBoxBase: it swaps in larger graphics, a 310×130 background,
 * an 84×70 portrait and larger fonts, and adds a DPS panel, a portrait border and offset shadow
 * copies of the level-up labels. The upgrade boxes are built in display-only mode, no health bar
 * is drawn, and a click on the background or the portrait opens the hero info dialog centred on
 * the box. Every child is placed at fixed coordinates in Layout, and the shadows are re-copied
 * from the labels after every text update.
 */
using Engine.Display;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    class HeroBoxLarge : HeroBoxBase
    {
        Drawable dpsBackground = new Drawable("UIPhone_HeroBench_DPSBackground");
        Drawable dpsIcon = new Drawable("UIPhone_HeroBench_DPSIcon");
        Drawable portraitBorder = new Drawable("UIPhone_HeroBench_ProfileBorder");

        protected Drawable levelUpShadow = new Drawable();
        protected Drawable levelUpCostShadow = new Drawable();

        /// <summary>
        /// Font names and box graphics are replaced here, before any Init, so every text and pooled
        /// box created later uses the large-layout values.
        /// </summary>
        public HeroBoxLarge(HeroPanel heroPanel) : base(heroPanel)
        {

            portraitWidth = 84;
            portraitHeight = 70;
            
            background.LoadFromGraphicName( "UIPhone_HeroBench_HeroBackground");
            background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
            background.Height = 130;
            background.Width = 310;

            // Both shadows go in at child index 1, so they come before the text children that the
            // base constructor added to the button.
            levelUpButton.addChildAt(levelUpShadow, 1);
            levelUpButton.addChildAt(levelUpCostShadow, 1);
            
            levelUpButton.background.LoadFromGraphicName("UIPhone_LevelUpButton");
            
            highlightOutline.LoadFromGraphicName("UIPhone_HeroBench_HeroHighlight");
            highlightOutline.Height = 130;
            highlightOutline.Width = 310;
            
            levelUpCoin.LoadFromGraphicName("UIPhone_HeroBench_GoldIcon");
            
            addChildAt(dpsBackground,2);
            removeChild(nameText);
            addChildAt(portraitBorder,1);
            addChild(dpsIcon);

            levelUpFont = "Grobold18";
            heroLvlFont = "Grobold12";
            heroDPSFont = "Grobold14";
            levelUpCostFont = "Grobold26";
            heroEquipmentBoxBG = "UIPhone_HeroBench_EquipmentBox";
            heroUpgradeShapeBG = "UIPhone_HeroBench_MiniHeroUpgrade";
            // Makes every upgrade box created later by UpdateHero a display-only box.
            heroUpgradesDisplayOnlyMode = true;
            
            levelUpShadow.Tint = new Color(63f / 255, 153f / 255, 30f / 255);
            levelUpCostShadow.Tint = new Color(126f / 255, 52f / 255, 1f / 255);
            
            background.Events.MouseClick += HeroBoxClicked;
            portraitBorder.MouseEnabled = false;
            dpsBackground.MouseEnabled = false;
            levelUpShadow.MouseEnabled = levelUpCostShadow.MouseEnabled = false;
            
            heroPortrait.OnMouseClick = HeroPortraitMouseClick;
        }
        /// <summary>
        /// Copies the final label texts into the shadow drawables so each shadow matches the label
        /// it sits behind.
        /// </summary>
        protected override void SetlevelUpButtonText(int levelAmount, double gold)
        {
            base.SetlevelUpButtonText(levelAmount,gold);
            
            levelUpShadow.SetText(levelUpText.GetText(),levelUpFont,"left",1.0f);
            levelUpCostShadow.SetText(levelUpCostText.GetText(),levelUpCostFont,"left",1.0f);

        }

        /// <summary>
        /// Opens the info dialog at the box's screen centre and passes on the current level-up
        /// amount.
        /// </summary>
        void HeroBoxClicked(Drawable e)
        {
            if (hero == null)
            {
                return;
            }
          
            Dialogs.GameDialogs.Instance.ShowHeroInfoPanelDialog(hero,heroPanel.GameController, ScreenX + Width/2, ScreenY + Height/2,levelUpAmount);
        }
        void HeroPortraitMouseClick(HeroPortrait obj)
        {
            if (hero == null)
            {
                return;
            }
          
            Dialogs.GameDialogs.Instance.ShowHeroInfoPanelDialog(hero,heroPanel.GameController, ScreenX + Width/2, ScreenY + Height/2,levelUpAmount);
        }

        /// <summary>
        /// Left empty, so the base calls from LevelUp, Init and the hero-damaged event draw no
        /// health bar in this layout.
        /// </summary>
        protected override void SetHealthBar()
        {
        }

        public override void Init(Hero hero, double gold, int levelUpAmount = 1)
        {
            if (hero == null)
            {
                this.hero = null;
                InitEmpty();
                return;
            }
            
            // The pools are filled by base.Init, so mouse input on their children can only be
            // switched off after it returns; the null case is handled above, before the base would
            // run.
            base.Init(hero, gold, levelUpAmount);

            dpsBackground.MouseEnabled = false;
            dpsIcon.MouseEnabled = false;

            foreach (var heroUpgradeBox in heroEquipmentBoxes)
            {
                heroUpgradeBox.MouseChildren = false;
            }
            
            foreach (var heroUpgradeBox in heroUpgradeBoxes)
            {
                heroUpgradeBox.MouseChildren = false;
            }
        }

        /// <summary>
        /// Base UpdateHero can rewrite levelUpText after SetlevelUpButtonText has copied it, for
        /// example for a level-0 hero, so the shadows are copied again here.
        /// </summary>
        public override void UpdateHero(Hero hero, double gold)
        {
            base.UpdateHero(hero, gold);

            levelUpShadow.SetText(levelUpText.GetText(),levelUpFont,"left",1.0f);
            levelUpCostShadow.SetText(levelUpCostText.GetText(),levelUpCostFont,"left",1.0f);
            
            Layout();
        
        }
        
        public override void Layout()
        {
            base.Layout();
            
            for (var i = 0; i < heroUpgradeBoxes.Count; i++)
            {
                // Upgrade boxes sit 29 apart starting at x 113 (the third, i=2, is at 171) and 21
                // above the background's bottom edge.
                heroUpgradeBoxes[i].X = 29*i + 113;
                heroUpgradeBoxes[i].Y = background.Height - 21;
            }

            for (var i = 0; i < heroEquipmentBoxes.Count; i++)
            {
                // Equipment boxes are laid side by side by their own width, starting at x 25.
                heroEquipmentBoxes[i].X = heroEquipmentBoxes[i].Width * i + 10 + 15;
                heroEquipmentBoxes[i].Y = background.Height - 22;
            }
            
            portraitBorder.X = 8;
            portraitBorder.Y = 8f;
            
            heroPortrait.X = 12;
            heroPortrait.Y = 12;

            missionDetails.X = heroPortrait.X + (heroPortrait.RequestedWidth - missionDetails.Width) / 2;
            missionDetails.Y = heroPortrait.Y + (heroPortrait.RequestedHeight - missionDetails.Height) / 2;
            
            levelUpFlare.X = heroPortrait.X+1;
            levelUpFlare.Y = heroPortrait.Y;
            levelUpFlare.ScaleX = 1;
            levelUpFlare.ScaleY = 1;
            // The flare art is scaled from the base 41×34 portrait to this portrait's size: 84/41
            // ≈ 2.05 across and 70/34 ≈ 2.06 down.
            levelUpFlare.ScaleX = portraitWidth / 41.0f;
            levelUpFlare.ScaleY = portraitHeight / 34.0f;
            
            
            nameText.X = 55;
            nameText.Y = 5;
            
            levelUpButton.X = portraitBorder.X + portraitBorder.Width + 6;
            levelUpButton.Y = 8;
            
            dpsBackground.X = 230;
            dpsBackground.Y = 10;

            // Bounds are taken from the button's background graphic and used to centre the labels
            // and the lock icon.
            levelUpButtonRect = levelUpButton.background.getBounds(false);
            
            levelUpText.X = (levelUpButtonRect.width - levelUpText.TextWidth) * 0.5f;
            levelUpText.Y = 10;
            
            // The cost text and the coin are centred together as one group; when the coin is
            // hidden, Layout has set its width and gap to zero, so only the text is centred.
            levelUpCostText.X = (levelUpButtonRect.width - levelUpCostText.TextWidth - levelUpCoinWidth - levelUpCoinPadding) * 0.5f;
            levelUpCostText.Y = levelUpButtonRect.height - 50;
            
            levelUpCoin.Y = levelUpCostText.Y + levelUpCostText.TextHeight * 0.5f;

            levelUpCoin.X = levelUpCostText.X + levelUpCostText.TextWidth  + 5+ levelUpCoin.Width * 0.5f;

            locked.X = (levelUpButtonRect.width - locked.Width) / 2f;
            locked.Y = (levelUpButtonRect.height - locked.Height) / 2f;
            
            // The shadows are offset 2 to the right and 2 down from their labels.
            levelUpCostShadow.X = levelUpCostText.X + 2;
            levelUpCostShadow.Y = levelUpCostText.Y + 2;
            
            levelUpShadow.X = levelUpText.X + 2;
            levelUpShadow.Y = levelUpText.Y + 2;
            
            heroLvlText.X = dpsBackground.X + (dpsBackground.Width - heroLvlText.TextWidth) * 0.5f;
            heroLvlText.Y = dpsBackground.Y + 4;

            dpsIcon.X = dpsBackground.X + dpsBackground.Width/2;
            dpsIcon.Y = heroLvlText.Y + heroLvlText.TextHeight + 20;
            
            heroDPSText.X = dpsBackground.X + (dpsBackground.Width - heroDPSText.TextWidth) * 0.5f;
            heroDPSText.Y = dpsIcon.Y + 15;
            
        }
    }
}
