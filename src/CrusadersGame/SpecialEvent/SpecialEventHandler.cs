/*
 * Holds one special event or promo read from a server dictionary, and drives its notification,
 * effects and tokens for as long as it runs. ReadFrom turns the relative end timers into absolute
 * times and looks up the chest, hero, achievement, upgrade, loot and objective defs the event
 * lists. InitActive stores the game controller, adds a notification to the right-side stack, and
 * queues either a buff or per-crusader effects until the tutorial is done. StopActiveEvent undoes
 * whichever of those was started, and Update calls it once the end time passes. Event tokens spawn
 * on a randomized timer, and SpecialEventTokenInfo counts buffered tokens in UserCount but hides
 * them from DisplayCount.
 */
using System;
using System.Collections.Generic;
using Engine.Utilities;
using CrusadersGame.Defs;
using UnityEngine;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen.UIComponents;
using System.Linq;

namespace CrusadersGame.SpecialEvent
{
    /// <summary>
    /// Implements IEffectSourceWithBubble so that each Effect it creates can point back to it for
    /// the bubble's graphic, name and description text.
    /// </summary>
    public class SpecialEventHandler : IEffectSourceWithBubble
    {
        public int EventID = -1;
        public string Name = string.Empty;
        private string analyticsName = string.Empty;
        public string AnalyticsName
        {
            get
            {
                // An empty analyticsName falls back to the localized Name, whether the key was
                // missing or was read as an empty string.
                return analyticsName == string.Empty ? Name : analyticsName;
            }
        }
        public string Description = string.Empty;
        /// <summary>
        /// The "details" sub-dictionary of the server data. The getters below read it on every
        /// access, so ReadFrom must have set it first.
        /// </summary>
        protected Dictionary<string, object> eventDetails;
        /// <summary>
        /// Absolute time at which the event ends, derived in ReadFrom from the relative ends_in
        /// value.
        /// </summary>
        public long EndsAt;
        public long PurchasesEndAt;
        public int PremiumChestTokenCost;
        public bool IsMiniEvent;
        /// <summary>
        /// Starts at -1 so that the first Update after loading registers a change of TimeLeft.
        /// </summary>
        protected long lastTimeLeft = -1;
        private long purchasesTimeLeft;
        public int TotalDuration = 1;
        public string ShopDesc = string.Empty;
        protected long lastPurchasesTimeLeft = -1;
        public int NotificationBackground;
        public int TitleGraphicID;
        public PromoBuffInfo BuffInfo;
        private int promoHeader = -1;
        private string promoChestDesc;
        private int numTiers = 1;
        private List<int> garnishIcons = new List<int>();
        private int garnishBoxBG = -1;
        /// <summary>
        /// Maps a hero ID to the effect strings that hero receives. It stays null when the event
        /// lists none, and InitActive then starts neither effects nor a buff.
        /// </summary>
        private Dictionary<int, List<string>> effectsByCrusader = null;
        public string NotificationType = "event";
        public int EventInstance;
        public bool Active;
        #region Event Prize Defs
        public List<UpgradeDef> FormationAbilities = new List<UpgradeDef>();
        public List<LootDef> Equipment = new List<LootDef>();
        public List<AchievementDef> Achievements = new List<AchievementDef>();

        public List<ObjectiveDef> Objectives = new List<ObjectiveDef>();
        public List<HeroDef> Heroes = new List<HeroDef>();
        public List<ChestTypeDef> Chests = new List<ChestTypeDef>();
        public Dictionary<int, ChestTypeDef> TieredChests = new Dictionary<int, ChestTypeDef>();
        #endregion

        #region Special Event Token Data
        public SpecialEventTokenInfo EventToken;
        private ActiveCampaignData activeCampaign;
        private bool hasNonBuffEffects;
        private bool hasBuff;
        /// <summary>
        /// Every Effect added by ActivateEventEffectsInternal, kept so that DeactivateEventEffects
        /// removes exactly those and no others.
        /// </summary>
        private List<Effect> eventEffects = new List<Effect>();
        private CrusadersGameController controller;
        private StackDisplayNotification<SpecialEventHandler> notification;
        /// <summary>
        /// Absolute time at which the next event token spawns; SetTokenTimer sets it.
        /// </summary>
        protected long tokenTimer;
        #endregion

        /// <summary>
        /// Loads the event data, then subscribes to display-token changes so that the notification
        /// badge can follow DisplayCount.
        /// </summary>
        public SpecialEventHandler(ActiveCampaignData activeCampaign, Dictionary<string, object> details, uint readTime)
        {
            this.activeCampaign = activeCampaign;
            this.ReadFrom(details, readTime);
            User.UserEventDispatcher dispatcher = User.UserData.Instance.EventDispatcher;
            dispatcher.EventDisplayTokensChanged += EventTokensChanged;
        }

        public bool AllowPremiumChestPurchase
        {
            get
            {
                return SafeRead.Bool(eventDetails, "allow_premium_chest_purchase");
            }
        }

        public int PremiumChestTypeID
        {
            // Returns -1 when the key is absent, so callers can tell "no premium chest" apart from
            // a real ID.
            get { return eventDetails.ContainsKey("premium_chest_type_id") ? SafeRead.Int(eventDetails, "premium_chest_type_id") : -1; }
        }

        /// <summary>
        /// Reads the same shop_bg key that ShopBgID reads, but as a bool; ShopBgID returns -1 when
        /// the key is absent.
        /// </summary>
        public bool HasShopDialogBg
        {
            get { return SafeRead.Bool(eventDetails, "shop_bg"); }
        }

        public int ShopBgID
        {
            get { return eventDetails.ContainsKey("shop_bg") ? SafeRead.Int(eventDetails, "shop_bg") : -1; }
        }

        public long PurchasesTimeLeft { get { return purchasesTimeLeft; } }
        public int PromoHeader { get { return promoHeader; } }
        public int NumTiers { get { return numTiers; } }
        public string PromoChestDesc { get { return promoChestDesc; } }
        public int GarnishBoxBG { get { return garnishBoxBG; } }
        public List<int> GarnishIcons { get { return garnishIcons; } }
        public Dictionary<int, List<string>> EffectsByCrusader { get { return effectsByCrusader; } }

        /// <summary>
        /// Recomputed from the clock on every read, so it drops below zero once EndsAt has passed.
        /// </summary>
        public long TimeLeft
        {
            get
            {
                return EndsAt - Utils.NowTime();
            }
        }

        /// <summary>
        /// readTime is the clock value at the moment the dictionary was fetched from the server.
        /// The prize lists are appended to without being cleared first, so each call adds to
        /// whatever earlier calls loaded.
        /// </summary>
        public void ReadFrom(Dictionary<string, object> details, uint readTime)
        {
            // Read first because nearly every later step looks up keys in eventDetails.
            eventDetails = SafeRead.DictStrObj(details, "details");
            TotalDuration = SafeRead.Int(details, "total_duration");

            Dictionary<string, object> userEventData = SafeRead.DictStrObj(details, "user_data");

            //read all info about the Event
            EventID = SafeRead.Int(details, "event_id");
            Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(details, "name"));
            if(details.ContainsKey("analytics_name"))
            {
                analyticsName = SafeRead.GetString(details, "analytics_name");
            }
            Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(details, "description"));
            this.EventInstance = SafeRead.Int(details, "event_instance");
            this.Active = SafeRead.Int(details, "active") == 1;

            //calculate timer stuff
            long timeNow = Utils.NowTime();
            //this is the amount of time that has passed since we read the event stats from the server
            long timeSinceRead = (timeNow - readTime);
            //this is the amount of time that the event has left to finish
            long endsIn = SafeRead.Long(details, "ends_in") - timeSinceRead;
            // ends_in counts from readTime, so the time that has passed since then is taken off.
            // Example: ends_in 3600, readTime 1000 and now 1030 give timeSinceRead 30, endsIn 3570
            // and EndsAt 4600, which is readTime plus ends_in.
            this.EndsAt = timeNow + endsIn;

            //same as above, for availability of premium chest
            this.purchasesTimeLeft = SafeRead.Long(details, "end_purchases_in") - timeSinceRead;
            // Same correction as for EndsAt, so PurchasesEndAt works out to readTime plus
            // end_purchases_in.
            this.PurchasesEndAt = timeNow + this.purchasesTimeLeft;

            //load special custom tokens for this event
            if(eventDetails.ContainsKey("event_token"))
            {
                EventToken = new SpecialEventTokenInfo(this, SafeRead.DictStrObj(eventDetails, "event_token"));
                // The user's token count comes from user_data and defaults to 0 when the key is
                // absent.
                this.EventToken.UserCount = userEventData.ContainsKey("event_tokens") ? SafeRead.Int(userEventData, "event_tokens") : 0;
            }
            if(eventDetails.ContainsKey("premium_chest_token_cost"))
            {
                this.PremiumChestTokenCost = SafeRead.Int(eventDetails, "premium_chest_token_cost");
            }

            // check if this is a mini event
            IsMiniEvent = eventDetails.ContainsKey("is_mini_event") ? SafeRead.Bool(eventDetails, "is_mini_event") : false;

            this.ShopDesc = eventDetails.ContainsKey("shop_desc") ? SafeRead.GetString(eventDetails, "shop_desc") : string.Empty;

            // Has to run after EventToken is built above, because SetupForActiveEvent starts the
            // token timer only when EventToken exists.
            if(this.Active)
                this.SetupForActiveEvent(userEventData, timeSinceRead);

            //////////////////////////////////////////////////////////////////////////////////
            //  Load Chests Given By Event
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("chest_ids"))
            {
                List<int> chestIDs = SafeRead.ListInt(eventDetails, "chest_ids");
                foreach(int chestID in chestIDs)
                {
                    this.Chests.Add(CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID));
                }
            }
            if(eventDetails.ContainsKey("premium_chest_ids_by_tier"))
            {
                Dictionary<int, object> tierChests = SafeRead.DictIntObj(eventDetails, "premium_chest_ids_by_tier");
                foreach(int tier in tierChests.Keys)
                {
                    // Tier chest IDs arrive as plain objects and are parsed through their string
                    // form. A tier whose chest lookup returns null is left out of TieredChests.
                    ChestTypeDef cDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(int.Parse(tierChests[tier].ToString()));
                    if(cDef != null)
                        this.TieredChests.Add(tier, cDef);
                }
            }

            //////////////////////////////////////////////////////////////////////////////////
            //  Load Heroes Given By Event
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("hero_ids"))
            {
                List<int> heroIDs = SafeRead.ListInt(eventDetails, "hero_ids");
                foreach(int heroID in heroIDs)
                {
                    this.Heroes.Add(CrusadersGameDataSet.Instance.GetHeroDefByID(heroID));
                }
            }

            //////////////////////////////////////////////////////////////////////////////////
            //  Notification Background
            //////////////////////////////////////////////////////////////////////////////////
            NotificationBackground = SafeRead.Int(eventDetails, "notification_background");
            NotificationType = SafeRead.GetString(eventDetails, "notification_type");

            //////////////////////////////////////////////////////////////////////////////////
            //  Add the achievements tht are part of this event as things that can be awarded
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("achievement_ids"))
            {
                List<int> ach_ids = SafeRead.ListInt(eventDetails, "achievement_ids");
                foreach(int aid in ach_ids)
                {
                    this.Achievements.Add(CrusadersGameDataSet.Instance.GetAchievementDefByID(aid));
                }
            }

            //////////////////////////////////////////////////////////////////////////////////
            //  Formation Abilities 
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("formation_upgrade_ids"))
            {
                List<int> formationUpgrades = SafeRead.ListInt(eventDetails, "formation_upgrade_ids");
                foreach(int id in formationUpgrades)
                {
                    FormationAbilities.Add(CrusadersGameDataSet.Instance.GetUpgradeDefByID(id));
                }
            }

            //////////////////////////////////////////////////////////////////////////////////
            //  Equipment being given out 
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("equipment_to_display"))
            {
                List<int> equipment = SafeRead.ListInt(eventDetails, "equipment_to_display");
                foreach(int id in equipment)
                {
                    Equipment.Add(CrusadersGameDataSet.Instance.GetLootDefByID(id));
                }
            }
            
            int campaign_id = -1;
            if(eventDetails.ContainsKey("campaign_id"))
            {
                campaign_id = SafeRead.Int(eventDetails, "campaign_id");
                for(int i = 0; i < CrusadersGameDataSet.Instance.ObjectiveDefines.Count; i++)
                {
                    // Objectives are every defined objective whose CampaignID matches the event's
                    // campaign_id; without a campaign_id the list stays empty.
                    if(CrusadersGameDataSet.Instance.ObjectiveDefines[i].CampaignID == campaign_id)
                    {
                        this.Objectives.Add(CrusadersGameDataSet.Instance.ObjectiveDefines[i]);
                    }
                }

                // The tier count is the highest Tier among those objectives, with null entries
                // counting as tier 1, and is 1 when there are none. Example: objectives at tiers
                // 1, 2 and 3 give numTiers 3.
                this.numTiers = Objectives.Count > 0 ? Objectives.Max(o => o != null ? o.Tier : 1) : 1;
            }

            //////////////////////////////////////////////////////////////////////////////////
            // promo graphic
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("title_graphic"))
            {
                this.TitleGraphicID = SafeRead.Int(eventDetails, "title_graphic");
            }
            //////////////////////////////////////////////////////////////////////////////////
            // promo buff name
            //////////////////////////////////////////////////////////////////////////////////
            if (eventDetails.ContainsKey("promo_buff_title") && eventDetails.ContainsKey("promo_buff_desc"))
            {
                // A PromoBuffInfo exists only when both the title key and the description key are
                // present, and its BuffID may still be unset.
                BuffInfo = new PromoBuffInfo(eventDetails);
            }
            //////////////////////////////////////////////////////////////////////////////////
            // promo header
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("promo_header"))
            {
                this.promoHeader = SafeRead.Int(eventDetails, "promo_header");
            }
            //////////////////////////////////////////////////////////////////////////////////
            // promo chest reqs
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("promo_chest_desc"))
            {
                this.promoChestDesc = SafeRead.GetString(eventDetails, "promo_chest_desc");
            }
            //////////////////////////////////////////////////////////////////////////////////
            // other
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("garnish_graphics"))
            {
                this.garnishIcons = SafeRead.ListInt(eventDetails, "garnish_graphics");
            }
            if(eventDetails.ContainsKey("garnish_bg"))
            {
                this.garnishBoxBG = SafeRead.Int(eventDetails, "garnish_bg");
            }
            //////////////////////////////////////////////////////////////////////////////////
            // effects gained by crusader     
            // containing the list of effects to be doled out         
            //////////////////////////////////////////////////////////////////////////////////
            if(eventDetails.ContainsKey("effects_by_crusader"))
            {
                this.effectsByCrusader = new Dictionary<int, List<string>>();

                Dictionary<string, object> effects = SafeRead.DictStrObj(eventDetails, "effects_by_crusader");
                foreach(string hero_id in effects.Keys)
                {
                    // Keys are hero IDs stored as strings and parsed to ints. The values are
                    // effect strings that Effect and EffectDescription parse later.
                    int id = int.Parse(hero_id);
                    List<string> effectDefs = SafeRead.ListString(effects, hero_id);
                    this.effectsByCrusader.Add(id, effectDefs);
                }
            }
        }

        /// <summary>
        /// Returns the lowest tier that still has an incomplete objective that is not free play.
        /// When every such objective is complete it returns NumTiers. Example: tier 1 done and
        /// tiers 2 and 3 open gives 2.
        /// </summary>
        public int GetFirstUncompletedTier()
        {
            List<ObjectiveDef> uncompleted = Objectives.Where(obj => activeCampaign.UserData.ObjectiveHandler.GetObjectiveStatusByID(obj.ID).Complete == 0 && !obj.IsFreePlay).ToList();
            if (uncompleted.Count == 0)
                return NumTiers;
            else
                return uncompleted.Min(obj => obj.Tier);
        }

        private void SetupForActiveEvent(Dictionary<string, object> userEventData, long timeSinceRead)
        {
            //setup for special tokens
            if(this.EventToken != null)
            {
                // An offset of -timeSinceRead makes the first wait equal the random wait plus the
                // time since the server read, because SetTokenTimer subtracts the offset.
                this.SetTokenTimer(timeSinceRead * -1);
            }
        }

        /// <summary>
        /// Stores the controller that LoadNotification, StopActiveEvent and the effect methods rely
        /// on. An inactive event gets no notification and no effects.
        /// </summary>
        public void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            if(Active)
            {
                if (NotificationBackground != 0)
                {
                    LoadNotification();
                }

                //If we have crusader event effects to dole out
                if (this.effectsByCrusader != null)
                {
                    // A PromoBuffInfo without a BuffID, or no PromoBuffInfo at all, applies the
                    // raw per-crusader effects; otherwise the buff is activated instead.
                    if (BuffInfo == null || !BuffInfo.BuffID.HasValue)
                    {
                        this.hasNonBuffEffects = true;
                        // Both paths are deferred with RunOnTutorialDone. The flags record which
                        // one was queued so that StopActiveEvent undoes only that one.
                        controller.RunOnTutorialDone(ActivateEventEffectsWithoutBuff);
                    }
                    else
                    {
                        this.hasBuff = true;
                        controller.RunOnTutorialDone(ActivateBuff);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the controller stored by InitActive to find the notification stack, then reverses
        /// whichever effect path the flags mark.
        /// </summary>
        public void StopActiveEvent()
        {
            if (notification != null)
            {
                NotificationStackDisplay stack = controller.GameScreen.UIController.RightNotificationStack;
                stack.RemoveNotification(notification);
            }

            if(hasNonBuffEffects)
            {
                this.DeactivateEventEffects(controller);
            }
            if(hasBuff)
            {
                DeactivateBuff();
            }
        }

        /// <summary>
        /// Builds the right-side notification and adds it to the stack; it does nothing until
        /// InitActive has stored a controller.
        /// </summary>
        private void LoadNotification()
        {
            if (controller != null && NotificationBackground != 0)
            {
                NotificationStackDisplay stack = controller.GameScreen.UIController.RightNotificationStack;
                // Any NotificationType other than exactly "event" produces a Promo notification.
                StackDisplayNotificationDef.StackDisplayNotificationType notificationType =
                    NotificationType == "event" ? StackDisplayNotificationDef.StackDisplayNotificationType.Event : StackDisplayNotificationDef.StackDisplayNotificationType.Promo;

                StackDisplayNotificationDef notificationDef = new StackDisplayNotificationDef(notificationType, NotificationBackground, -1);

                if (notificationType == StackDisplayNotificationDef.StackDisplayNotificationType.Promo)
                {
                    // Promo notifications show the event name, and use the buff's graphic as their
                    // icon when a buff ID is set.
                    notificationDef.Description = this.Name;
                    if (BuffInfo != null && BuffInfo.BuffID.HasValue)
                    {
                        BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(BuffInfo.BuffID.Value);
                        notificationDef.IconGraphicID = buffDef.Graphic;
                    }
                }

                if(notificationType == StackDisplayNotificationDef.StackDisplayNotificationType.Event)
                {
                    // Event notifications take their icon from the event token's graphic.
                    notificationDef.IconGraphicID = EventToken.GraphicID;
                }

                // Reuses the existing notification object if one was created earlier, and
                // re-initialises it with the new def.
                if(notification == null)
                    notification = new StackDisplayNotification<SpecialEventHandler>();

                notification.Init(notificationDef, this);
                notification.OnClick = EventNotificationClicked;
                stack.AddNotification(notification);
                if(EventToken != null)
                {
                    // The badge shows DisplayCount, which leaves out buffered tokens;
                    // EventTokensChanged keeps it current after this.
                    notification.NotificationDef.Count = EventToken.DisplayCount;
                }
            }
        }

        /// <summary>
        /// Mini events open the promo dialog, which also needs the controller; all other events
        /// open the special event dialog.
        /// </summary>
        private void EventNotificationClicked(StackDisplayNotification<SpecialEventHandler> obj)
        {
            if(IsMiniEvent)
                GameDialogs.Instance.ShowPromoDialog(controller, this);
            else
                GameDialogs.Instance.ShowSpecialEventDialog(this);
        }

        public class PromoBuffInfo
        {
            /// <summary>
            /// Stays null when buff_id is absent. InitActive and LoadNotification use that to treat
            /// the promo as having no buff.
            /// </summary>
            public int? BuffID;
            public string Title;
            public string Desc;

            public PromoBuffInfo(Dictionary<string, object> data)
            {
                if (data.ContainsKey("buff_id"))
                    BuffID = SafeRead.Int(data, "buff_id");
                Title = SafeRead.GetString(data, "promo_buff_title");
                Desc = SafeRead.GetString(data, "promo_buff_desc");
            }
        }

        /// <summary>
        /// timeOffset is subtracted from the random wait, so a positive offset shortens the next
        /// wait and a negative one lengthens it.
        /// </summary>
        public void SetTokenTimer(long timeOffset = 0)
        {
            if(EventToken == null)
                return;
            // The wait is WinEvery, plus RandomDouble times WinRange truncated to an int, minus
            // half of WinRange. Example: WinEvery 600, WinRange 120 and RandomDouble 0.25 give 600
            // + 30 - 60 = 570.
            long waitTimeFromWin = EventToken.WinEvery + (int)(Utils.RandomDouble() * EventToken.WinRange) - EventToken.WinRange / 2;
            long finalWaitTime = waitTimeFromWin - timeOffset;
            UnityEngine.Debug.Log("Next token win: " + waitTimeFromWin + "s, offset " + timeOffset + "s, for final time: " + finalWaitTime + "s Time " + Utils.NowTime());
            // Stored as an absolute time, so CheckAndGetSpawnedTokenCount only has to compare it
            // with the clock.
            this.tokenTimer = Utils.NowTime() + finalWaitTime;
        }

        /// <summary>
        /// timeElapsed is not used; the end check reads the clock through TimeLeft instead.
        /// </summary>
        public void Update(float timeElapsed)
        {
        	//we were checking timeLeft variable, but it's not updating since we don't have anything to set it to be smaller
   			//so we need to grab that time directly
            if (TimeLeft != lastTimeLeft)
            {
                lastTimeLeft = TimeLeft;
                // Clearing Active first makes this branch run only once, even though TimeLeft
                // keeps changing after the end.
                if (TimeLeft <= 0 && this.Active)
                {
                    this.Active = false;
                    StopActiveEvent();
                    // Asks the game to clear and reload on its next update, so the ended event can
                    // drop out of play.
                    this.activeCampaign.UserData.GameRef.ClearAndReloadOnNextUpdate = true;
                }
            }

            if (purchasesTimeLeft != lastPurchasesTimeLeft)
            {
                lastPurchasesTimeLeft = purchasesTimeLeft;
                if (purchasesTimeLeft == 0)
                {
                }
            }
        }

        /// <summary>
        /// Saves only the event ID, the instance number and, when the event has tokens, the user's
        /// token count.
        /// </summary>
        public Dictionary<string, object> GetSaveData()
        {
            Dictionary<string, object> saveData = new Dictionary<string, object>();

            saveData["event_id"] = this.EventID;
            saveData["event_instance"] = this.EventInstance;
            if(EventToken != null)
            {
                saveData["event_tokens"] = EventToken.UserCount;
            }

            return saveData;
        }

        #region Event Effects
        private void ActivateBuff()
        {
            // Relies on BuffInfo.BuffID having a value, which InitActive checks before it queues
            // this method.
            BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(BuffInfo.BuffID.Value);
            // The buff gets the event's total duration and its remaining time, cut to an int.
            activeCampaign.UserData.BuffHandler.ActivateNonInventoryBuff(controller, buffDef, TotalDuration, (int)TimeLeft);
        }

        private void DeactivateBuff()
        {
            activeCampaign.UserData.BuffHandler.ExpireBuff(BuffInfo.BuffID.Value);
        }

        /// <summary>
        /// Takes no parameters so that it can be queued with RunOnTutorialDone; it uses the
        /// controller stored by InitActive.
        /// </summary>
        public void ActivateEventEffectsWithoutBuff()
        {
            ActivateEventEffectsInternal(controller);
        }

        public void ActivateEventEffects(CrusadersGameController controller)
        {
            ActivateEventEffectsInternal(controller);
        }

        /// <summary>
        /// Creates one Effect for each effect string of each hero listed in Heroes that has an
        /// entry in effectsByCrusader. Entries for heroes missing from Heroes are never applied.
        /// </summary>
        private void ActivateEventEffectsInternal(CrusadersGameController controller)
        {
            if(effectsByCrusader != null)
            {
                foreach(HeroDef def in Heroes)
                {
                    if(effectsByCrusader.ContainsKey(def.ID))
                    {
                        foreach(string effectString in effectsByCrusader[def.ID])
                        {
                            Effect effect = new Effect(this, effectString);
                            // BubbleSource indicates we want to show a bubble buff
                            if (BuffInfo != null && BuffInfo.BuffID.HasValue)
                                effect.BubbleSource = this;

                            // Looks up the live hero by the def's ID, and the effect is added to
                            // the campaign data for that hero.
                            Hero hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(def.ID);
                            controller.ActiveCampaignData.AddEffect(effect, hero);

                            // Recorded so that DeactivateEventEffects can later remove this same
                            // instance.
                            eventEffects.Add(effect);
                        }
                    }
                }
            }
        }

        public void DeactivateEventEffects(CrusadersGameController controller)
        {
            foreach(Effect effect in eventEffects)
            {
                controller.ActiveCampaignData.RemoveEffect(effect);
            }
            // Clearing the list means a second call removes nothing.
            eventEffects.Clear();
        }

        /// <summary>
        /// Applies whichever effect path was flagged, then cancels both queued callbacks so that
        /// neither runs again later.
        /// </summary>
        private void TutorialDone()
        {
            //Make sure we apply the effects only when tut star is done
            if (hasNonBuffEffects)
                ActivateEventEffects(controller);
            if (hasBuff)
                ActivateBuff();

            controller.CancelOnTutorialDone(ActivateBuff);
            controller.CancelOnTutorialDone(ActivateEventEffectsWithoutBuff);
        }
        #endregion

        /// <summary>
        /// Buffers one token per whole WinEvery interval within the given seconds and returns that
        /// count. Example: 1250 seconds with WinEvery 600 gives 2 tokens, and the leftover 50
        /// seconds are dropped. A WinEvery of 0 throws DivideByZeroException.
        /// </summary>
        public int CalculateSecondsWorthOfTokens(User.UserData userData, int seconds)
        {
            if(EventToken == null)
                return 0;
            int addToken = seconds / EventToken.WinEvery;
            EventToken.AddBufferedTokens(addToken);
            // Fires only the tokens-changed event; the display event waits until the buffered
            // tokens are unbuffered.
            userData.EventDispatcher.FireEventTokensChanged();

            return addToken;
        }

        /// <summary>
        /// Returns 1 when the timer has elapsed and no tutorial is running, and 0 in every other
        /// case.
        /// </summary>
        public int CheckAndGetSpawnedTokenCount(CrusadersGameController controller)
        {
            if(!Active)
                return 0;
            if(EventToken == null)
                return 0;
            int awardedTokens = 0;
            long tokenWin = Utils.NowTime();

            if(tokenWin >= tokenTimer)
            {
                long extraSeconds = tokenWin - this.tokenTimer;
                // The overshoot past the due time is passed as the offset, which shortens the next
                // wait by the same amount. Example: due at 1000 and checked at 1005 gives an
                // offset of 5, so a 600 wait schedules the next token at 1600.
                this.SetTokenTimer(extraSeconds);

                // Outside the tutorial the token is buffered: it counts in UserCount but stays
                // hidden from DisplayCount, and it is reported to the caller.
                if(!controller.TutorialActive)
                {
                    EventToken.AddBufferedTokens(1);
                    awardedTokens = 1;
                }
                else
                {
                    EventToken.UserCount++;   //Add tokens earned during the tutorial immediately to the counter
                }
                // Fires in both branches, so listeners see the new UserCount either way.
                User.UserData.Instance.EventDispatcher.FireEventTokensChanged();
            }
            return awardedTokens;
        }

        /// <summary>
        /// Subscribed in the constructor to display-token changes, so the badge count follows
        /// DisplayCount.
        /// </summary>
        protected void EventTokensChanged(User.UserData e)
        {
            if(EventToken != null && notification != null)
                notification.NotificationDef.Count = EventToken.DisplayCount;
        }

        #region Bubble Effect Source

        public BubbleBuffType BuffType
        {
            get { return BubbleBuffType.Buff; }
        }

        public int BubbleGraphicId
        {
            get
            {
                if(BuffInfo != null && BuffInfo.BuffID.HasValue)
                {
                    BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(BuffInfo.BuffID.Value);
                    return def.Graphic;
                }
                else
                {
                    // Without a buff ID the graphic falls back to the fixed ID 1.
                    return 1;
                }
            }
        }

        string IEffectSourceWithBubble.Name
        {
            // Uses the promo buff title when BuffInfo exists, and the generic "Event Buff"
            // otherwise.
            get { return BuffInfo != null ? BuffInfo.Title : "Event Buff"; }
        }

        public bool IsApplied
        {
            // Always true, so the bubble always shows as applied.
            get { return true; }
        }

        public Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }
        public Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }

        //The name of whoever owns the buff ex: 'the Titans'
        public string OwnerName
        {
            // Example: a mini event named Titans gives "the Titans Promo"; any other event gives
            // just its Name.
            get { return IsMiniEvent?"the "+Name + " Promo":Name; }
        }

        public bool HasArrows
        {
            get { return false; }
        }

        public string GetDescription()
        {
            return BuffInfo != null ? BuffInfo.Desc : "Event Buff";
        }

        public string GetActiveDescriptionForHero(Hero target)
        {
            // Builds one description per effect string this hero has, each targeting the hero, and
            // joins them with " and ". Example: two effects give "A and B". A hero without an
            // entry gets "Event Buff for" followed by its name.
            if(effectsByCrusader.ContainsKey(target.Def.ID))
            {
                string[] results = new string[effectsByCrusader[target.Def.ID].Count];
                for(int i = 0; i < effectsByCrusader[target.Def.ID].Count; i++)
                {
                    EffectDescription eff = new EffectDescription(controller, this, EffectDescription.DescriptionType.Normal);
                    eff.SetTargetHero(target, true);                                
                    eff.InitFromEffectString(effectsByCrusader[target.Def.ID][i], null, false);
                    results[i] = eff.GetDescription();
                }
                return string.Join(" and ", results);
            }
            return "Event Buff for " + target.Def.Name;
        }

        #endregion
    }

    /**
     * Special event tokens
     * 
     * This gets made into a custom token spawner that is used to collect stars to give to the event
     */
    public class SpecialEventTokenInfo
    {
        /// <summary>
        /// Back reference to the handler that owns these token settings.
        /// </summary>
        public SpecialEventHandler FromEvent;
        public string Name;
        public string NamePlural;
        /// <summary>
        /// Base number of seconds between token spawns. SetTokenTimer varies it by WinRange, and
        /// CalculateSecondsWorthOfTokens divides by it.
        /// </summary>
        public int WinEvery;
        public int WinRange;
        public int GraphicID;
        public int LastOfflineTokens;
        /// <summary>
        /// Total tokens the user holds, buffered ones included; GetSaveData saves this value.
        /// </summary>
        public int UserCount;

        public SpecialEventTokenInfo(SpecialEventHandler fromEvent, Dictionary<string, object> details)
        {
            FromEvent = fromEvent;
            Name = SafeRead.GetString(details, "name");
            NamePlural = SafeRead.GetString(details, "name_plural");
            WinEvery = SafeRead.Int(details, "win_every");
            WinRange = SafeRead.Int(details, "win_range");//the amount that the win every time needs to be off by for the token dispenser
            GraphicID = SafeRead.Int(details, "graphic_id");
        }

        #region BufferingTokens
        // store tokens in bufferedAmount as to not display them, UserCount still accounts all tokens
        protected int bufferedAmount = 0;

        /* Gets the number of tokens to display (considers number of buffered tokens)
         */
        public int DisplayCount { get { return UserCount - bufferedAmount; } }

        /// <summary>
        /// Fires both change events, so the stored count and the displayed count update together.
        /// </summary>
        public void AddTokens(int tokens)
        {
            UserCount += tokens;
            User.UserData.Instance.EventDispatcher.FireEventTokensChanged();
            User.UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
        }

        public void RemoveTokens(int tokens)
        {
            // Clamped at zero. Example: UserCount 3 with 5 removed gives 0.
            UserCount = Math.Max(0, UserCount - tokens);
            User.UserData.Instance.EventDispatcher.FireEventTokensChanged();
            User.UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
        }

        /// <summary>
        /// Fires no events; callers such as CheckAndGetSpawnedTokenCount fire the change
        /// themselves.
        /// </summary>
        public void AddBufferedTokens(int tokens)
        {
            //add to user count, but keep track of how many tokens are not displayed/buffered
            UserCount += tokens;
            bufferedAmount += tokens;
        }

        /// <summary>
        /// Reveals buffered tokens by lowering bufferedAmount, clamped at zero. Example: UserCount
        /// 10 with 3 buffered shows 7, and unbuffering 2 shows 9.
        /// </summary>
        public void UnBufferTokens(int tokens)
        {
            //just update this number, do not add to UserCount (since we already did it in AddBufferedTokens)
            bufferedAmount = Math.Max(0, bufferedAmount - tokens);
            // used to update final count when the scoop is complete
            User.UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
        }
        #endregion
    }
}
