/*
 * Modal dialog used in the mobile layout to show one talent's details and buy its next level. A
 * TalentDisplay opens it and then pushes state through UpdateDisplay, which swaps the icon, title,
 * level suffix and description. UpdateDisplay also borrows the card's TalentPurchaseButton for the
 * buy button's enabled state and click action. Show runs Layout before positioning, so sizes
 * derived from text width and the background are settled before the expand transition starts from
 * the click point toward the screen centre. Each shadow is a black copy of a title or buy text,
 * added before its text and offset by two pixels.
 */
using Engine.Core;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;


using UnityEngine;

namespace CrusadersGame.Dialogs.Talent
{
    internal class TalentMobilePurchaseWindow : Dialog
    {
        private Drawable background = new Drawable("UIPhone_TitledBackground");

        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", "");
        private Drawable title;
        private Drawable titleLevel;
        private UniformScaledGraphic largeTalentIcon = new UniformScaledGraphic(60, 60);
        private Drawable talentIconCircleMask = new Drawable("UIPhone_Buff_IconContainer");
        private Drawable talentIconBG = new Drawable("UIPhone_Talents_TalentContainer");
        private Drawable infoArea = new Drawable("UIPhone_HeroBench_HeroBackground");
        private DrawableButton buyTalentButton = new DrawableButton("UIPhone_LevelUpButton", "");


        private Drawable buyTalentCostShadow = new Drawable();
        private Drawable buyTalentText = new Drawable();
        private Drawable buyTalentTextShadow = new Drawable();
        private Drawable darkInfoArea = new Drawable("BuffDropdown");
        private Drawable titleShadow;
        private Drawable titleLevelShadow;
        private ColoredToolTip talentDescription = new ColoredToolTip();
        int talentIconX = 20;
        int talentIconY = 52;
        /// <summary>
        /// Applied to the icon background, icon and mask, and to the card offsets (12, 21) and (8,
        /// 20) in Layout, so the large icon keeps the small card's proportions.
        /// </summary>
        float talentIconScale = 2.1f;
        int darkAreaPadding = 15;

        private CrusadersGameController gameController;
        private TalentPurchaseButton oldPurchaseButton;

        public TalentMobilePurchaseWindow(Drawable parentClip) : base(parentClip)
        {
            title = new Drawable();
            title.SetTint(Color.yellow);
            titleShadow = new Drawable();
            titleShadow.SetTint(Color.black);

            titleLevel = new Drawable();
            titleLevel.SetTint(Color.white);
            titleLevelShadow = new Drawable();
            titleLevelShadow.SetTint(Color.black);

            // Add order sets draw order: shadows go before their texts, and the large icon goes
            // last so it draws above the container and mask.
            addChild(background);
            addChild(infoArea);
            addChild(titleShadow);
            addChild(title);
            addChild(titleLevelShadow);
            addChild(titleLevel);
            addChild(closeButton);
            addChild(talentIconBG);
            addChild(talentIconCircleMask);
            addChild(buyTalentButton);
            addChild(buyTalentTextShadow);
            addChild(buyTalentText);
            addChild(darkInfoArea);
            addChild(talentDescription);
            addChild(largeTalentIcon);

            darkInfoArea.NineRect = new Rect(0.5f, 0.55f, 0.5f, 0.55f);
            darkInfoArea.Alpha = 0.5f;
            buyTalentButton.SetWidth(210);
            buyTalentButton.SetHeight(60);
            buyTalentCostShadow.SetTint(UnityEngine.Color.black);
            buyTalentTextShadow.SetTint(UnityEngine.Color.black);


            infoArea.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);

            // Uses mask layer 6 rather than the card's layer 5; the largeTalentIcon MaskLayer
            // below has to match it for the clip to apply.
            talentIconCircleMask.GetSprite().SetAsMask(6);
            // The card's 51 by 49 pixel mask size multiplied by 2.1, which comes to roughly 107 by
            // 103 pixels.
            talentIconCircleMask.ScaleX = (48 + 3) / talentIconCircleMask.Width * talentIconScale;
            talentIconCircleMask.ScaleY = (48 + 1) / talentIconCircleMask.Height * talentIconScale;

            largeTalentIcon.Contents.Masked = true;
            largeTalentIcon.Contents.MaskLayer = 6;

           

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);

            // A tap outside the dialog closes it as well as the close button.
            ClickBackgroundToClose = true;

            // Enlarges the close button's hit area to at least 80 pixels for touch input.
            closeButton.MinimumClickRegionSize = 80;
            closeButton.OnClick = OnCloseButtonClicked;

            // Show casts dt to DialogTransitionerExpand, so this transitioner type has to stay.
            dt = new DialogTransitionerExpand(this);
        }

        private void OnCloseButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Only the first controller is stored; later calls with any controller are ignored.
        /// </summary>
        public void Init(CrusadersGame.GameScreen.CrusadersGameController gameController)
        {
            if (this.gameController == null)
            {
                this.gameController = gameController;
            }
        }

        private void OtherDialogShown()
        {
            OnCloseButtonClicked();
        }

        private void MakePurchase()
        {

        }

        /// <summary>
        /// Takes the buy button and its texts out of the window. UpdateDisplay always calls this
        /// first and adds them back only when the talent is not maxed, so each update starts from
        /// the same state.
        /// </summary>
        private void removeMaxLevelItems()
        {
            removeChild(buyTalentButton);
            removeChild(buyTalentCostShadow);
            removeChild(buyTalentTextShadow);
            removeChild(buyTalentText);
        }

        private void addMaxLevelItems()
        {
            addChild(buyTalentButton);
            addChild(buyTalentCostShadow);
            addChild(buyTalentTextShadow);
            addChild(buyTalentText);
        }

        public void UpdateDisplay(ToolTipData toolTipData, int talentID, int levelNumber, TalentPurchaseButton oldPurchaseButton, bool buttonEnabled, bool maxedOut)
        {
            removeMaxLevelItems();

            largeTalentIcon.SetGraphicByID(talentID);

            // background colors
            if (levelNumber == 0)
            {
                largeTalentIcon.Contents.GetSprite().Greyscale = true;
                talentIconBG.gotoAndStop(0);
            }
            else
            {
                largeTalentIcon.Contents.GetSprite().Greyscale = false;
                talentIconBG.gotoAndStop(2);
            }

            if(!maxedOut)
            {
                addMaxLevelItems();
            }

            // Enabled only when the level count allows another level and the borrowed button
            // reports the next level as available; a maxed or unavailable talent leaves it
            // disabled.
            buyTalentButton.Enabled = buttonEnabled && oldPurchaseButton.purchaseable();
            // Buying goes through the card's button, whose completion callback refreshes the card,
            // and the card then calls UpdateDisplay here again.
            buyTalentButton.OnClick = oldPurchaseButton.MakePurchase;

            
            
            // Yields an empty suffix at level 0, "- MAX" when maxed and "- Level 2" at level 2.
            if(levelNumber == 0)
            {
                titleLevel.SetText("", "Grobold26", "left");
            }
            else if(maxedOut)
            {
                titleLevel.SetText("- MAX", "Grobold26", "left");
            }
            else
            {
                titleLevel.SetText("- Level " + levelNumber, "Grobold26", "left");
            }
            // Shadows copy the final texts so they always match.
            titleLevelShadow.SetText(titleLevel.GetText(), "Grobold26", "left");     

            title.SetText(toolTipData.Name, "Grobold26", "left");
            titleShadow.SetText(title.GetText(), "Grobold26", "left");
            
            buyTalentText.SetText("BUY", "Grobold26", "left");
            buyTalentTextShadow.SetText(buyTalentText.GetText(), "Grobold26", "left");

            // The description is rebuilt from toolTipData, which changes its size, so Layout has
            // to run after this.
            talentDescription.InitWithFont(toolTipData, 10, "Verdana16", "Verdana16", 1.5f);
            addChild(talentDescription);
        }

        public void Show(int clickX, int clickY)
        {
            // Layout runs first because the centring below uses the DialogWidth and DialogHeight
            // it sets.
            Layout();

            // Centres the window; on a 1280 by 720 screen the 520 by 440 dialog lands at (380,
            // 140).
            float windowX = Engine.Core.GameSettings.ScreenWidth / 2 - this.DialogWidth / 2;
            float windowY = Engine.Core.GameSettings.ScreenHeight / 2 - this.DialogHeight / 2;

            ((DialogTransitionerExpand)this.dt).SetValues(clickX, clickY, windowX, windowY);
            ShowDialog();
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);
        }

        public void Layout()
        {
            background.Width = 520;
            background.Height = 440;

            infoArea.X = 21;
            infoArea.Y = 72;

            // Pins the buy button 15 pixels above the bottom edge; with its 60-pixel height it
            // sits at y = 365.
            buyTalentButton.Y = background.Height - buyTalentButton.Height - 15;

            infoArea.Width = background.Width - 40;
            // The info area spans 480 pixels wide and fills down to 10 pixels above the button;
            // with the button at y = 365 that gives a height of 365 - 72 - 10 = 283.
            infoArea.Height = buyTalentButton.Y - infoArea.Y - 10;

            talentIconBG.X = talentIconX;
            talentIconBG.Y = talentIconY;
            talentIconBG.ScaleY = talentIconBG.ScaleX = largeTalentIcon.ScaleX = largeTalentIcon.ScaleY = talentIconScale;

            // With a scale of 2.1 the mask sits 25.2 and 44.1 pixels inside the container, at
            // (45.2, 96.1).
            talentIconCircleMask.X = talentIconBG.X + (12 * talentIconScale);
            talentIconCircleMask.Y = talentIconBG.Y + (21 * talentIconScale);

            largeTalentIcon.X = talentIconBG.X + (8 * talentIconScale);
            largeTalentIcon.Y = talentIconBG.Y + (20 * talentIconScale);

            // Centres the button within the info area: 21 + 240 - 105 = 156.
            buyTalentButton.X = infoArea.X + infoArea.Width / 2 - buyTalentButton.Width / 2;
            
            buyTalentText.X = buyTalentButton.X + buyTalentButton.Width/2 - buyTalentText.TextWidth/2 ;
            buyTalentText.Y = buyTalentButton.Y + buyTalentButton.Height / 2 - buyTalentText.TextHeight / 2 - 4 ;
            
            // Depends on the description's own width, which UpdateDisplay sets, so the description
            // moves whenever its text changes.
            talentDescription.X = background.Width / 3 + talentDescription.Width/2 + 4;
            talentDescription.Y = 88;

            // The dark panel starts one padding plus 4 pixels left of and one padding above the
            // description, and runs to the info area's right and bottom edges.
            darkInfoArea.X = talentDescription.X - darkAreaPadding - 4;
            darkInfoArea.Y = talentDescription.Y - darkAreaPadding;
            darkInfoArea.Width = infoArea.X + infoArea.Width - darkInfoArea.X;
            darkInfoArea.Height = infoArea.Y + infoArea.Height - darkInfoArea.Y;

            // These sizes feed the centring in Show.
            DialogWidth = (int)background.Width;
            DialogHeight = (int)background.Height;

            title.X = 33;
            title.Y = titleLevel.Y = 19;
            // The level suffix follows the title text with a 5-pixel gap, so it moves with the
            // talent name's width.
            titleLevel.X = title.X + title.TextWidth + 5;

            closeButton.X = background.Width - closeButton.Width - 15;
            closeButton.Y = 12;

            // Shadows are placed last because they copy the text positions set above.
            buyTalentTextShadow.X = buyTalentText.X + 2;
            buyTalentTextShadow.Y = buyTalentText.Y + 2;

            titleShadow.X = title.X + 2;
            titleShadow.Y = title.Y + 2;

            titleLevelShadow.X = titleLevel.X + 2;
            titleLevelShadow.Y = titleLevel.Y + 2;
        }
    }
}
