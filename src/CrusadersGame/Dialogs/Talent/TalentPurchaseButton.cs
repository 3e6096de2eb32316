/*
 * Green button that buys the next level of one talent, showing the cost beside a currency icon.
 * Init binds a TalentDef and an optional callback. SetCost reads the player's current level, shows
 * the price of level currLevel + 1 and enables the button only if that level is available. A click
 * calls MakePurchase, and the talent handler's completion runs PurchaseCompleted, which re-reads
 * the cost and state and then invokes the callback regardless of the success flag.
 */
using UnityEngine;
using System;

using Engine.Core;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs.Talent
{
    public class TalentPurchaseButton : DrawableButton
    {
        protected Action PurchaseCallBack;

        protected UniformScaledGraphic currencyIcon = new UniformScaledGraphic(28, 28);
        protected Drawable costNum = new Drawable();

        protected TalentDef talent;
        /// <summary>
        /// Cached by SetCost; MakePurchase and purchaseable both target currLevel + 1, so Init has
        /// to run before either is used.
        /// </summary>
        private int currLevel;

        private CrusadersGameController gameController;

        public TalentPurchaseButton() : base("UIPhone_GenericGreenButton", "")
        {
            OnClick = MakePurchase;
            MatchTextSize = false;
            SetWidth(68);
            SetHeight(30);

            currencyIcon.X = 0;
            currencyIcon.Y = 0;

            currencyIcon.MouseEnabled = false;

            currencyIcon.SetGraphicByName("Icon_Idol_Monkey");

            addChild(currencyIcon);
            costNum.MouseEnabled = false;
            addChild(costNum);
        }

        public void Init(TalentDef talent, Action PurchaseCallBack = null)
        {
            this.talent = talent;

            SetCost();

            this.PurchaseCallBack = PurchaseCallBack;
        }

        private void SetCost()
        {
            currLevel = User.UserData.Instance.TalentHandler.GetTalentLevel(talent.ID);

            // Price of the level after the current one; at level 0 this is the cost of level 1.
            int cost = talent.GetCostToBuyLevel(currLevel + 1);
            
            costNum.SetText("x" + Engine.Utilities.Utils.FormatNumber(cost), "Verdana12", "left");
            costNum.X = 28;
            // Vertically centres the cost text against the icon's height.
            costNum.Y = (currencyIcon.MaxHeight - costNum.TextHeight) / 2;

            Enabled = purchaseable();
        }

        /// <summary>
        /// Purchases the next talent level
        /// </summary>
        public void MakePurchase()
        {
            User.UserData.Instance.TalentHandler.BuyTalent(talent.ID, (currLevel + 1), PurchaseCompleted);
        }

        public bool purchaseable()
        {
            return User.UserData.Instance.TalentHandler.IsLevelAvailable(talent.ID, currLevel + 1);
        }

        private void PurchaseCompleted(bool success)
        {
            SetCost();

            if (PurchaseCallBack != null)
            {
                PurchaseCallBack();
            }
        }
    }
}
