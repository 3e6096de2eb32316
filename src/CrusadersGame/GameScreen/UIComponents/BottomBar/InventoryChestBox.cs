/*
 * Builds an inventory summary of three rows over a 303 by 162 background, for chests, red rubies
 * and idols. Init fills each row's text and gives its button an action that opens the chest, shop
 * or talent dialog. Init also subscribes once to chest and ruby change events, and those handlers
 * update only their row's text. The idol line changes only when Init runs again, and Layout stacks
 * the rows.
 */
using Engine.Display;
using CrusadersGame.User;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using System.Linq;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    /// <summary>
    /// Shows the counts of chests, red rubies and idols with buttons to open the related dialogs.
    /// </summary>
    class InventoryChestBox : Drawable
    {
        UserData userData;
        CrusadersGameController controller;

        Drawable inventoryBG = new Drawable("InventoryItemBoxBG");
        InventoryChestItemBox chestBox = new InventoryChestItemBox();
        InventoryChestItemBox shopBox = new InventoryChestItemBox();
        InventoryChestItemBox idolBox = new InventoryChestItemBox();

        public InventoryChestBox()
        {
            addChild(inventoryBG);
            addChild(chestBox);
            addChild(shopBox);
            addChild(idolBox);

            inventoryBG.NineRect = new UnityEngine.Rect(0.45f, 0.45f, 0.5f, 0.5f);
            inventoryBG.Width = 303;
            inventoryBG.Height = 162;
        }

        bool eventsAdded;

        public void Init(UserData userData, CrusadersGameController controller)
        {
            this.userData = userData;

            // Subscriptions go to the first userData's dispatcher only; later Init calls only
            // refresh the text and references.
            if (!eventsAdded)
            {
                userData.EventDispatcher.RedRubiesChanged += RubyChangedEvent;
                userData.EventDispatcher.ChestsUpdated += ChestsChangedEvent;
                eventsAdded = true;
            }

            this.controller = controller;

            // Sums the counts of every chest type; no chests gives 0.
            int chestTotal = userData.ChestHandler.ChestCounts.Values.Sum((l) => { return l; });
            int rubyTotal = userData.RedRubies;
            int idolTotal = userData.TotalResetCurrency;
            int idolUnspentCount = userData.ResetCurrencySpent;
            // The bracketed figure is the total minus ResetCurrencySpent and appears only when
            // that is non-zero: 50 and 20 give "Idols x50 (30)".
            int idolDisplay = idolTotal - idolUnspentCount;
            // The chest row uses the graphic of the last event chest type.
            int imageId = CrusadersGameDataSet.Instance.GetChestTypeDefByID(userData.LastEventChestTypeID).GraphicID;
            chestBox.Init("Total Chests x" + chestTotal, imageId, "Open", () => { OpenChestOpenDialog(); });
            shopBox.Init("Red Rubies x" + rubyTotal, 1582, "Shop", () => { OpenShop();});
            idolBox.Init("Idols x" + idolTotal + (idolUnspentCount == 0 ? string.Empty : " (" + idolDisplay + ")"),
                1386, "Talents", OpenTalentDialog);
        }

        private void ChestsChangedEvent(UserData e)
        {
            int chestTotal = e.ChestHandler.ChestCounts.Values.Sum((l) => { return l; });
            chestBox.UpdateText("Total Chests x" + chestTotal);
        }

        private void RubyChangedEvent(UserData e)
        {
            int rubyTotal = e.RedRubies;
            shopBox.UpdateText("Red Rubies x" + rubyTotal);
        }

        private void OpenShop()
        {
            GameDialogs.Instance.ShowShopDialog(userData.ActiveCampaignData, controller, null);
        }

        private void OpenTalentDialog()
        {
            GameDialogs.Instance.ShowTalentDialog(controller);
        }

        private void OpenChestOpenDialog()
        {
            GameDialogs.Instance.ShowOpenChestDialog(null);
        }

        /// <summary>
        /// Each row lays out its contents first, then the rows stack from Y 3 with 4 units between
        /// them.
        /// </summary>
        public void Layout()
        {
            chestBox.Layout();
            shopBox.Layout();
            idolBox.Layout();

            chestBox.Y = 3;
            shopBox.Y = chestBox.Y + chestBox.Height + 4f;
            idolBox.Y = shopBox.Y + shopBox.Height + 4f;
        }
    }
}
