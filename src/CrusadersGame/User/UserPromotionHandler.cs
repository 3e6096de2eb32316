/*
 * Turns the server's promotion list into Promotion values and keeps them both in order and keyed
 * by ID. On activation it adds a right-side notification for each promotion that has an
 * undismissed notification. Clicking one opens the shop dialog, linked to a special event when the
 * promotion's shop names one. ReadData merges each new payload into the stored set: unseen IDs are
 * appended, known IDs keep their first-read value, and IDs missing from the payload are dropped.
 * InitActive must run after ReadData, because ShowPromotion uses the controller it stores.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using Engine.Utilities;

namespace CrusadersGame.User
{
    public class UserPromotionHandler : UserDataHandler
    {

        /// <summary>
        /// Built from one server entry. The three display-text keys are passed to localization
        /// together with Properties before the shop and notification sub-dictionaries are read from
        /// Properties.
        /// </summary>
        public struct Promotion
        {
            public int PromotionID;
            public Dictionary<string, object> Properties;
            public PromotionShopDetails Shop;
            public List<PromotionRequirements> PurchaseRequirements;
            public bool HasShop;
            public StackDisplayNotificationDef NotificationDef;
            
            public Promotion(Dictionary<string, object> data)
            {
                PromotionID = SafeRead.Int(data, "promotion_id");
                Properties = SafeRead.DictStrObj(data, "properties");
                var keys = new List<string> {"promo_buff_desc", "promo_buff_title", "text"};
                CrusadersGameDataSet.LocalizeKeys(keys, Properties);
                // HasShop records whether the key existed. Without it, Shop is a default struct
                // with EventID 0, so HasEventPurchase reads false.
                if (Properties.ContainsKey("shop")) 
                {
                    Shop = new PromotionShopDetails(SafeRead.DictStrObj(Properties,"shop"));
                    HasShop = true;
                }
                else
                {
                    Shop = new PromotionShopDetails();
                    HasShop = false;
                }

                // Requirements keep the order in which the server listed them.
                var reqlist = SafeRead.ListDictStrObj(data, "purchase_requirements");
                PurchaseRequirements = new List<PromotionRequirements>();
                foreach (var req in reqlist)
                {
                    PurchaseRequirements.Add(new PromotionRequirements(req));
                }
                
                // NotificationDef stays null when there is no "notification" entry, and InitActive
                // shows nothing for such a promotion.
                NotificationDef = null;
                if (Properties.ContainsKey("notification"))
                {
                    var notdict = SafeRead.DictStrObj(Properties, "notification");
                    // Missing notification keys fall back to background 0, graphic 0 and empty
                    // text. during_events defaults to true, so the notification still shows while
                    // a special event is active.
                    var notbackgroundId = 0;
                    if (notdict.ContainsKey("notification_background"))
                    {
                        notbackgroundId = SafeRead.Int(notdict, "notification_background");
                    }
                    
                    var notGraphicId = 0;
                    if (notdict.ContainsKey("graphic"))
                    {
                        notGraphicId = SafeRead.Int(notdict, "graphic");
                    }
                    var notText = string.Empty;
                    if (notdict.ContainsKey("text"))
                    {
                        notText = SafeRead.GetString(notdict, "text");
                    }

                    var duringEvents = true;
                    if (notdict.ContainsKey("during_events"))
                    {
                        duringEvents = SafeRead.Bool(notdict, "during_events");
                    }
                    NotificationDef = new StackDisplayNotificationDef(
                        StackDisplayNotificationDef.StackDisplayNotificationType.Golden, notbackgroundId, notGraphicId, notText, 0, duringEvents);
                }
            }
        }

        /// <summary>
        /// Missing keys fall back to -1 for IDs and "Unknown" for strings. HasDuringEvents tells an
        /// absent during_events apart from an explicit false.
        /// </summary>
        public struct PromotionShopDetails
        {
            public int EventID;
            public string Text;
            public int LootID;
            public string Type;
            public bool DuringEvents;
            public bool HasDuringEvents;

            public PromotionShopDetails(Dictionary<string, object> data)
            {
                EventID = data.ContainsKey("event_purchase") ? SafeRead.Int(data,"event_purchase") : -1;
                Type = data.ContainsKey("type") ? SafeRead.GetString(data, "type") : "Unknown";
                LootID = data.ContainsKey("loot_id") ? SafeRead.Int(data, "loot_id") : -1;
                Text = data.ContainsKey("text") ? SafeRead.GetString(data, "text") : "Unknown";
                if (data.ContainsKey("during_events"))
                {
                    DuringEvents = SafeRead.Bool(data, "during_events");
                    HasDuringEvents = true;
                }
                else
                {
                    DuringEvents = false;
                    HasDuringEvents = false;
                }
            }

            public bool HasEventPurchase
            {
                // Only positive IDs count, so both the -1 fallback and the 0 of a default struct
                // mean no event purchase.
                get { return EventID > 0; }
            }
        }

        public struct PromotionRequirements
        {
            public string Type;
            public string Value;

            public PromotionRequirements(Dictionary<string, object> data)
            {
                // Type becomes empty when the key is absent, which HasType reports. Value is read
                // whether or not its key exists.
                Type = data.ContainsKey("type") ? SafeRead.GetString(data, "type") : string.Empty;
                Value = SafeRead.GetString(data, "value");
            }

            public bool HasType
            {
                get { return Type != string.Empty; }
            }
        }
        
        private CrusadersGameController controller;

        /// <summary>
        /// Every add and remove in ReadData touches both collections, so the list and the ID map
        /// hold the same promotions.
        /// </summary>
        private List<Promotion> promotions = new List<Promotion>();
        private Dictionary<int, Promotion> promotionsByID = new Dictionary<int, Promotion>();

        public UserPromotionHandler(UserData parentUser) : base(parentUser)
        {
        }

        public List<Promotion> Promotions
        {
            get { return promotions; }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // A payload without "promotions" leaves the stored set unchanged.
            if (data.ContainsKey("promotions"))
            {
                var newProms = new List<Promotion>();
                var newHandlerProms = new Dictionary<int, Promotion>();
                var promList = SafeRead.ListDictStrObj(data, "promotions");
                foreach (var promRaw in promList)
                {
                    var newProm = new Promotion(promRaw);
                    // Dictionary.Add throws if one payload repeats a promotion_id.
                    newHandlerProms.Add(newProm.PromotionID, newProm);
                    newProms.Add(new Promotion(promRaw));
                    // A promotion that is already known keeps its earlier value; changed fields in
                    // the new payload are not applied to it.
                    if (!promotionsByID.ContainsKey(newProm.PromotionID))
                    {
                        promotionsByID.Add(newProm.PromotionID, newProm);
                        promotions.Add(newProm);
                    }
                }
                // remove past promotions      
                for (var i = 0; i < promotions.Count; i++)
                {
                    // After a removal the next item shifts into index i, and i-- makes the loop
                    // check it. Example: [A,B,C] with B gone removes at i=1, steps back to 0, then
                    // the loop advances to 1 and tests C.
                    if (!newHandlerProms.ContainsKey(promotions[i].PromotionID))
                    {
                        promotionsByID.Remove(promotions[i].PromotionID);
                        promotions.Remove(promotions[i]);
                        i--;
                    }
                }
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            base.InitActive(controller);
            // The active event is read once. While one runs, notifications with DuringEvents false
            // are skipped.
            var activeSpecialEvent = parentUser.SpecialEvents.GetActiveEvent();
            foreach (var promotion in promotions)
            {
                // Dismissed notifications are not added again on later activations.
                if (promotion.NotificationDef != null && !promotion.NotificationDef.Dismissed)
                {
                    if (activeSpecialEvent != null && !promotion.NotificationDef.DuringEvents)
                    {
                        continue;
                    }
                    var display = new StackDisplayNotification<Promotion>();
                    display.Init(promotion.NotificationDef, promotion);
                    display.OnClick = ShowPromotion;
                    controller.GameScreen.UIController.RightNotificationStack.AddNotification(display);
                }
            }
        }

        private void ShowPromotion(StackDisplayNotification<Promotion> notification)
        {
            SpecialEventHandler specialEvent = null;
            var promotion = notification.Data;
            if (promotion.Shop.HasEventPurchase)
            {
                // An event is looked up only when the shop has a positive event ID. Otherwise null
                // goes to the shop dialog, which opens either way.
                specialEvent = parentUser.SpecialEvents.GetEvent(notification.Data.Shop.EventID, -1);
            }
            GameDialogs.Instance.ShowShopDialog(parentUser.ActiveCampaignData, controller, specialEvent);
        }
    }
}
