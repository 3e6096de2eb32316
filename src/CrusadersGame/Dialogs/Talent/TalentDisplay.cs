/*
 * Shows one talent as an icon card inside a tier row, with a level badge and, outside the mobile
 * layout, a purchase button below it. The constructor builds the child layout once and wires
 * input: on desktop, hover and click open a shared colored tooltip, while on mobile a click opens
 * a purchase window instead. Init binds a TalentDef and calls SetDetails, which reads the player's
 * current level and restyles the card. SetDetails is also handed to the button as its purchase
 * callback, so the card refreshes after each buy and pushes the new state into an open mobile
 * window.
 */
using Engine.Display;
using Engine.Core;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using Engine.Dialogs;

namespace CrusadersGame.Dialogs.Talent
{
    public class TalentDisplay : Drawable
    {
        private CrusadersGameController controller;
        /// <summary>
        /// Mask layer shared by maskCircle and the icon contents set in Init; the icon is clipped
        /// to the circle only while both use this same number.
        /// </summary>
        private const int IconMaskLayer = 5;
        
        protected Drawable bg = new Drawable("UIPhone_Talents_TalentContainer");
        protected Drawable levelBox = new Drawable("UIPhone_TalentTextLevel");
        protected Drawable maskCircle = new Drawable("UIPhone_Buff_IconContainer");
        protected Drawable levelText = new Drawable();
        protected UniformScaledGraphic icon = new UniformScaledGraphic(60, 60);

        protected TalentPurchaseButton button = new TalentPurchaseButton();

        /// <summary>
        /// Unowned is both level 0 in the SetDetails comparison and frame 0 for bg and levelBox;
        /// MaxLevel is used only as the bg frame of a maxed talent.
        /// </summary>
        private const int Unowned = 0;
        private const int Owned = 1;
        private const int MaxLevel = 2;

        private TalentDef talent;
        private int currLevel;

        private ToolTipData toolTipData;

        /// <summary>
        /// Both flags are set by SetDetails from the level count alone, not from affordability, and
        /// are passed on to the mobile window.
        /// </summary>
        public bool buttonEnabled;
        public bool talentMaxedOut;

        /// <summary>
        /// Kept from the last ShowMobilePurchaseWindow so SetDetails can refresh that window after
        /// a purchase; it stays null until the first mobile click.
        /// </summary>
        private TalentMobilePurchaseWindow mobilePurchaseWindow;

        public TalentDisplay(CrusadersGameController controller)
        {
            this.controller = controller;

            addChild(bg);
            addChild(maskCircle);
            addChild(icon);
            addChild(levelBox);
            addChild(levelText);
            // The mobile layout leaves the button off the card, but the object is still
            // initialised and handed to the mobile window, which uses its MakePurchase.
            if (!UISettings.MobileStyleTalentButtons)
            {
                addChild(button);
                // Centres the button horizontally and places it directly under the background.
                button.X = (bg.Width - button.Width) / 2;
                button.Y = bg.Height;
            }

            levelBox.X = (bg.Width - levelBox.Width) / 2;

            icon.X = 8;
            icon.Y = 20;

            maskCircle.SetGameObjectName("MASK");
            maskCircle.GetSprite().SetAsMask(IconMaskLayer);
            maskCircle.X = 12;
            maskCircle.Y = 21;
            // Scale factors meant to size the mask to 51 by 49 pixels whatever the size of its
            // source graphic, so it lines up with the icon placed at (8, 20).
            maskCircle.ScaleX = (48 + 3) / maskCircle.Width;
            maskCircle.ScaleY = (48 + 1) / maskCircle.Height;

            this.controller = controller;

            toolTipData = new ToolTipData(controller);

            icon.MouseEnabled = false;
            maskCircle.MouseEnabled = false;
            levelText.MouseEnabled = false;

            if(!UISettings.MobileStyleTalentButtons)
            {
                // Both bg and levelBox open the tooltip on click as well as on enter, so a press
                // without hover still shows it; exit hides it.
                bg.Events.MouseClick += new DrawableEventDispatcher.EventHandler(ShowToolTip);
                bg.Events.MouseEnter += new DrawableEventDispatcher.EventHandler(ShowToolTip);
                bg.Events.MouseExit += new DrawableEventDispatcher.EventHandler(HideToolTip);
                levelBox.Events.MouseClick += new DrawableEventDispatcher.EventHandler(ShowToolTip);
                levelBox.Events.MouseEnter += new DrawableEventDispatcher.EventHandler(ShowToolTip);
                levelBox.Events.MouseExit += new DrawableEventDispatcher.EventHandler(HideToolTip);
            }
            else
            {
                bg.Events.MouseClick += new DrawableEventDispatcher.EventHandler(ShowMobilePurchaseWindow);
            }
        }

        /// <summary>
        /// Must run before SetDetails or any click handler, since all of them read talent.
        /// </summary>
        public void Init(TalentDef talent)
        {
            this.talent = talent;

            icon.SetGraphicByID(talent.GraphicID);
            icon.SetGameObjectName("ICON");
            icon.Contents.Masked = true;
            icon.Contents.MaskLayer = IconMaskLayer;

            SetDetails();
        }

        public void SetDetails()
        {
            // Re-read from user data on every call, so a refresh after a purchase sees the new
            // level.
            currLevel = CrusadersGame.User.UserData.Instance.TalentHandler.GetTalentLevel(talent.ID);

            // Unowned talents are greyed and lose the level badge; owned ones get the badge added
            // back, and this runs again on every refresh.
            if(currLevel == Unowned)
            {
                icon.Contents.GetSprite().Greyscale = true;
                removeChild(levelBox);
                removeChild(levelText);
                bg.gotoAndStop(Unowned);
            }
            else
            {
                icon.Contents.GetSprite().Greyscale = false;
                addChild(levelBox);
                addChild(levelText);
                levelBox.gotoAndStop(Unowned);
            }

            // A null NumLevels means no cap, so the talent never counts as maxed; with NumLevels 3
            // a currLevel of 3 is maxed and 2 is not.
            talentMaxedOut = (talent.NumLevels != null && (int)talent.NumLevels <= currLevel);

            // Re-initialising the button recomputes its cost for currLevel + 1 and registers
            // SetDetails as its callback, so the button and the card update together after a buy.
            button.Init(talent, SetDetails);
            if (talent.NumLevels != null && (int)talent.NumLevels <= currLevel)
            {
                if(!UISettings.MobileStyleTalentButtons)
                {
                    removeChild(button);
                }


                buttonEnabled = false;
                bg.gotoAndStop(MaxLevel);
                levelBox.gotoAndStop(1);
                levelText.SetText("MAX", "Verdana12", "left");
            }
            else
            {
                buttonEnabled = true;
                if( !UISettings.MobileStyleTalentButtons )
                {
                    addChild(button);
                }
                levelText.SetText("LVL " + currLevel, "Verdana12", "left");
            }

            // Only a window opened from this card is refreshed; toolTipData is rebuilt first so
            // its name and description match the new level.
            if( UISettings.MobileStyleTalentButtons && mobilePurchaseWindow != null)
            {
                toolTipData.BuildFrom(talent);
                mobilePurchaseWindow.UpdateDisplay(toolTipData, talent.GraphicID, currLevel, button, buttonEnabled, talentMaxedOut);
            }

            // Recentred after SetText because the width differs between "MAX" and "LVL n".
            levelText.X = (bg.Width - levelText.TextWidth) / 2;
            levelText.Y = 5;
        }

        void ShowMobilePurchaseWindow(Drawable e)
        {
            toolTipData.BuildFrom(talent);
            // The card's screen position is passed so the window's transition can expand from it.
            mobilePurchaseWindow = GameDialogs.Instance.ShowMobileTalentPurchaseWindow(controller, toolTipData, talent.GraphicID, currLevel, button, buttonEnabled, talentMaxedOut, ScreenX, ScreenY);
        }

        void ShowToolTip(Drawable e)
        {
            // A press anywhere then hides the tooltip; GlobalHide removes itself on that press.
            MouseUpdater.Instance.MouseDown += GlobalHide;

            toolTipData.BuildFrom(talent);

            GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY);
        }

        void HideToolTip(Drawable e)
        {
            GameDialogs.Instance.HideColoredToolTip();
        }

        void GlobalHide(UnityEngine.Vector2 e)
        {
            MouseUpdater.Instance.MouseDown -= GlobalHide;
            HideToolTip(null);
        }

    }
}
