/*
 * Tracks one crusader or escort for the active campaign: level and cost, health and injury
 * cooldown, experience from grind time, disenchant points, upgrades, formation abilities,
 * effect-added tags and graphic overrides, mostly computed by querying an EffectCollection that
 * Setup creates. Construction is followed by Init or InitEscort, then InitActive once a controller
 * exists. ReadUserData has to run before Init for InitHealth to see saved health, and before
 * InitActive for upgrades to come back marked purchased. Effect callbacks registered in Setup feed
 * back into health, tags, overlays, max level and the permission flags, while formation placement
 * arrives through SlotUpdated and HeroBeingBenched. Changes to persisted state go through
 * MarkAsDirty, and GetSaveData writes them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using Engine.Display;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameUtils;
using EventDispatcher=CrusadersGame.User.UserEventDispatcher;
using UserData=CrusadersGame.User.UserData;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen {
	public class Hero : IEffectOwner, IEffectSource, ISource<FormationSlot>, ICrusadersObject {
		/// <summary>
		/// IsEscort treats every value other than Hero as an escort; Crusader and Normal share
		/// Hero's value, so they compare equal to it. InvincibleEscort counts as Alive whatever its
		/// health.
		/// </summary>
		public enum HeroType {
			Hero = 0,
			Escort = 1,
			InvincibleEscort = 2,
			/// <summary>
			/// Other names for Hero, a crusader rather than an escort.
			/// </summary>
			Crusader = Hero,
			Normal = Hero,
		};
		/// <summary>
		/// Starts as a copy of the definition tags and gains any tag added through AddDynamicTag;
		/// RemoveDynamicTag leaves definition tags in place, and only Remove clears the set.
		/// </summary>
		private HashSet<string> dynamicTags = new HashSet<string>();
		/// <summary>
		/// Reference count per added tag, so overlapping sources can add the same tag. Two add_tags
		/// effects granting "x" give a count of 2; removing one leaves 1 and the tag stays in
		/// dynamicTags.
		/// </summary>
		private Dictionary<string, int> addedTags = new Dictionary<string, int>();
		
		private HeroDef def;
		public HeroDef Def { get { return def; } }
		private ActiveCampaignData activeCampaign;
		public HeroType Type = HeroType.Hero;
		public bool IsEscort { get { return Type != HeroType.Hero; } }
		private CrusadersGameController controller;
		public Action OnDynamicTagsChanged;
		
		public bool SaveDataDirty = false;
		public bool Owned = false;
		private bool inSeat = false;
		
		/// <summary>
		/// Set while a slot-changed event is waiting for formation events to be unblocked, so
		/// FireSlotChanged subscribes to OnUnblockFormationEvents only once however many times it
		/// is deferred.
		/// </summary>
		private bool needsSlotChangedEvent = false;
		/// <summary>
		/// -1 means the hero holds no formation slot; the SlotID setter fires the benched event
		/// when it changes to this value.
		/// </summary>
		private int slotId = -1;
		private FormationSlot activeSlot = null;
		public bool Benched = true;
		
	#region effects
		protected EffectCollection effects = null;
		private Effect expEffect;
		private Effect disenchantEffect;
		
		/// <summary>
		/// A null override makes HeroGraphic and HeroPortraitGraphic fall back to the definition's
		/// graphics.
		/// </summary>
		private int? overrideHeroGraphic = null;
		private int? overrideHeroPortraitGraphic = null;
		public Action OnHeroGraphicChanged;
		public Action OnHeroPortraitGraphicChanged;
		
		/// <summary>
		/// One overlay entry per (Def, ShowFlags) pair; Count is a reference count, and the add and
		/// remove callbacks fire only when it moves between 0 and 1.
		/// </summary>
		public class OverlayGraphic {
			public GraphicDef Def;
			public OverlayShowFlags ShowFlags;
			public int Count;
		}
		
		[Flags] public enum OverlayShowFlags {
			None = 0,
			Hero = 1,
			Portrait = 2,
		}
		protected List<OverlayGraphic> overlayGraphics = new List<OverlayGraphic>();
		public delegate Drawable OverlayGraphicEvent(OverlayGraphic overlay);
		public OverlayGraphicEvent OnAddEffectOverlay;
		public OverlayGraphicEvent OnRemoveEffectOverlay;
		
		/// <summary>
		/// Every collection whose add and remove events are hooked for bubble tracking, kept so
		/// each is hooked once and RemoveEffectBubbleListeners can unhook them all.
		/// </summary>
		private HashSet<EffectCollection> effectBubbleCollections = new HashSet<EffectCollection>();
		/// <summary>
		/// For each bubble source, the effects from it that currently target this hero; a key is
		/// removed as soon as its set becomes empty.
		/// </summary>
		private Dictionary<IEffectSourceWithBubble, HashSet<Effect>> bubbleEffects = new Dictionary<IEffectSourceWithBubble, HashSet<Effect>>();
		/// <summary>
		/// Bubbles attached directly by callers rather than derived from effects; counted and
		/// listed alongside bubbleEffects.
		/// </summary>
		private HashSet<IEffectSourceWithBubble> additionalBubbles = new HashSet<IEffectSourceWithBubble>();
		public delegate void EffectBubbleEvent(IEffectSourceWithBubble source);
		public EffectBubbleEvent HeroBubbleEffectAdded;
		public EffectBubbleEvent HeroBubbleEffectRemoved;
		
		/// <summary>
		/// Floored sum of hero_max_level_add effects, recomputed by CalculateMaxLevelBonus and
		/// added to the handler's max level in MaxLevel.
		/// </summary>
		private int maxLevelBonus = 0;
	#endregion
		private int _level = 0;
		/// <summary>
		/// Both accumulate across BulkLevelUp calls made with fireEvents false, until
		/// FinalizeBulkHeroUpdate reports and resets them.
		/// </summary>
		private bool wasNew = false;
		private int totalLevels = 0;
		
	#region EP
		protected int disenchantPoints = 0;
	#endregion
	#region formationability
		protected HashSet<AbilityDef> purchasedAbilityDefs = new HashSet<AbilityDef>();
		private List<int> abilityIDs = new List<int>();
		
		protected HashSet<FormationAbilityDef> purchasedFormationAbilityDefs = new HashSet<FormationAbilityDef>();
		protected HashSet<FormationAbility> formationAbilities = new HashSet<FormationAbility>();
		
		public Action<FormationAbility> OnFormationAbilityAdded;
		public Action<FormationAbility> OnFormationAbilityRemoved;
		
		/// <summary>
		/// Nesting depth of Start/EndUpdatingFormationAbilities; while above zero, a change of
		/// permission is recorded in needsAllowedPurchasedFormationAbilitiesCheck instead of being
		/// applied.
		/// </summary>
		private int currentlyUpdatingFormationAbilities = 0;
		
		private bool allowedPurchasedFormationAbilities = true;
		private bool needsAllowedPurchasedFormationAbilitiesCheck = false;
	#endregion

	#region health
		public Action<Hero, double> HealthChanged;
		public Action<Hero> OnHeroAliveStatusChanged;
		
		protected double health;//if health is negative, we are in "cooldown"
		/// <summary>
		/// Clamped to zero or more by InitEscort and returned as MaxHealth for escorts.
		/// </summary>
		protected int escortHealth;
		/// <summary>
		/// Health as a fraction of MaxHealth, kept so health can be rescaled when max health
		/// changes. With 30 of 60 it is 0.5; if max health becomes 80, RestoreLastHealthPercent
		/// sets health to 40.
		/// </summary>
		private double lastHealthPercent = 1;
		
		private Random random = new Random();
		private int[] killSounds = new[] {12, 13, 18, 26, 38, 39, 40, 41, 42};
		private int[] femaleDeathSounds = new[] {43, 44};
		private int[] maleDeathSounds = new[] {45, 46};
		
		private SimpleTimer regenTimer = new SimpleTimer();
		public Action<Hero, double, double, double> OnPerformedHeal;
	#endregion
	#region statecalculations
		
		public Action<Hero> OnStatusChanged;
		
		public bool ForceHeroActive = false;
		public bool CheckHealthForHeroActive = true;
		
		private bool blocked = false;
		
	#endregion
	#region EXP
		public int GrindTime = 0;
	
		private SimpleTimer grindTimer = new SimpleTimer();
	#endregion
	#region upgrades
		
		/// <summary>
		/// -1 marks the value as not yet computed; BaseHP fills it on first read.
		/// </summary>
		protected double baseHP = -1;
		
		/// <summary>
		/// allUpgrades and allUpgradesOrdered hold this hero's own copies of upgrade defs, so
		/// IsPurchased is tracked per hero; purchasedUpgradeIds is the loaded and purchased id set,
		/// availableUpgrades the unpurchased ones offered, and effectsByUpgradeId the live effect
		/// of each plain-effect upgrade.
		/// </summary>
		private Dictionary<int, UpgradeDef> allUpgrades = new Dictionary<int, UpgradeDef>();
		private List<UpgradeDef> allUpgradesOrdered = new List<UpgradeDef>();
		private HashSet<int> purchasedUpgradeIds = new HashSet<int>();
		private List<UpgradeDef> availableUpgrades = new List<UpgradeDef>();
		private Dictionary<int, Effect> effectsByUpgradeId = new Dictionary<int, Effect>();
		
		protected bool allowedUpgrades = true;
	#endregion
	#region DPS calculations
		private bool needsDPSUpdate = true;
		private double cachedDPS = 0d;
		/// <summary>
		/// Set for the duration of GetDPSAtLevel so a nested call made while effects are queried
		/// returns 0 instead of recursing.
		/// </summary>
		private bool inDPSCalc = false;
	#endregion
		
		/// <summary>
		/// Only copies the definition tags; the effect collection and health do not exist until
		/// Init or InitEscort runs Setup.
		/// </summary>
		public Hero(ActiveCampaignData activeCampaign, HeroDef def) {
			this.activeCampaign = activeCampaign;
			this.def = def;
			dynamicTags.AddRange(def.Tags);
		}
		
		public void Init(long? timeSinceLastSave = null) {
			Type = HeroType.Hero;
			Setup(timeSinceLastSave);
		}
		
		/// <summary>
		/// Positive health gives a normal escort, zero or negative an InvincibleEscort with stored
		/// health 0. For example -5 yields InvincibleEscort and escortHealth 0. The given formation
		/// ability ids count as already purchased and are turned into abilities when the escort is
		/// placed.
		/// </summary>
		public void InitEscort(int escortHealth, List<int> formationAbilityIds) {
			Type = escortHealth > 0 ? HeroType.Escort : HeroType.InvincibleEscort;
			this.escortHealth = Math.Max(0, escortHealth);
			
			purchasedFormationAbilityDefs.AddRange(formationAbilityIds.Select(id => CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(id)));
			
			Setup();
		}
		
		/// <summary>
		/// The hero's collection is created with the campaign's collection passed in, and callbacks
		/// are keyed by effect key; dark_helper_effect is registered twice so it both rescales
		/// health and re-evaluates permissions. InitHealth comes last because MaxHealth queries the
		/// collection just built.
		/// </summary>
		protected void Setup(long? timeSinceLastSave = null) {
			effects = new EffectCollection(activeCampaign, this, activeCampaign.Effects);
			effects.AddCallback("max_health_mod", UpdateMaxHealthEffects);
			effects.AddCallback("set_max_health", UpdateMaxHealthEffects);
			effects.AddCallback("dark_helper_effect", UpdateMaxHealthEffects);
			
			effects.AddCallback("disable_hero_formation_abilities", UpdateAllowPurchasedFormationAbility);
			effects.AddCallback("disable_hero_properties", UpdateHeroProperties);
			effects.AddCallback("dark_helper_effect", UpdateHeroProperties);
			effects.AddCallback("receive_all_formation_abilities", RetargetAllFormationAbilities);
			effects.AddCallback("hero_max_level_add", MaxLevelBonusChanged);
			effects.AddCallback("add_tags", DynamicTagsEffectChanged);
			
			effects.EffectAdded += CheckAddEffectOverlay;
			effects.EffectRemoved += CheckRemoveEffectOverlay;
			ListenForEffectBubbles(effects);
			
			InitHealth(timeSinceLastSave);
		}
		
		/// <summary>
		/// Every key is optional and a missing one leaves the current value. "owned" is read before
		/// "in_seat" because a hero only counts as in its seat when it is also owned.
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data) {
			if(data.ContainsKey("health")) {
				health = SafeRead.Double(data, "health");
			}
			if(data.ContainsKey("level")) {
				_level = SafeRead.Int(data, "level");
			}
			if(data.ContainsKey("upgrades")) {
				purchasedUpgradeIds = new HashSet<int>(SafeRead.ListInt(data, "upgrades", null, true));
			}
			if(data.ContainsKey("grind_time")) {
				GrindTime = SafeRead.Int(data, "grind_time");
			}
			if(data.ContainsKey("disenchant")) {
				LocalDisenchantPoints = SafeRead.Int(data, "disenchant");
			}
			if(data.ContainsKey("owned")) {
				Owned = SafeRead.Int(data, "owned") == 1;
			}
			if(data.ContainsKey("in_seat")) {
				inSeat = Owned && SafeRead.Int(data, "in_seat") == 1;
			}
		}
		/// <summary>
		/// Builds the upgrade list, then creates the XP and Disenchant effects whose Amount
		/// GetDPSAtLevel rewrites before each calculation; when the rule for XP lowering DPS is
		/// active, the XP effect uses the reduce key instead of the multiply key. Purchased
		/// upgrades are reapplied only if their level is met; BulkLevelUp applies the rest later.
		/// Every upgrade that unlocks an ability or formation ability also gets its buff collection
		/// watched for bubbles, purchased or not.
		/// </summary>
		public void InitActive(CrusadersGameController controller) {
			UpdateHeroUpgrades();
			
			if(activeCampaign.CurrentRules.XPDecreasesDPSAtRate != null) {
				expEffect = new Effect(new SimpleEffectSource("XP"), "hero_dps_multiplier_reduce,0", null, null, null);
			}
			else {
				expEffect = new Effect(new SimpleEffectSource("XP"), "hero_dps_multiplier_mult,0", null, null, null);
			}
			disenchantEffect = new Effect(new SimpleEffectSource("Disenchant"), "hero_dps_multiplier_mult,0", null, null, null);

			activeCampaign.AddEffect(expEffect, this);
			activeCampaign.AddEffect(disenchantEffect, this);
			
			this.controller = controller;
			foreach(var upgrade in allUpgradesOrdered) {
				if(upgrade.IsPurchased && upgrade.MeetsRequiredLevel(activeCampaign)) {
					AddUpgrade(upgrade, controller);
				}
				
				var upgradeActionParser = new EffectActionParser(upgrade.EffectString);
				var actionType = upgradeActionParser.Action;
				
				EffectCollection effectCollection = null;
				
				if(actionType == EffectActionParser.ActionType.UnlockAbility) {
					effectCollection = activeCampaign.UserData.AbilityHandler.AbilityBuffs.GetEffectsByDefID(upgradeActionParser.GetAssociatedDef().ID, true).Effects;
				}
				if(actionType == EffectActionParser.ActionType.UnlockFormationAbility) {
					effectCollection = activeCampaign.FormationAbilityBuffs.GetEffectsByDefID(upgradeActionParser.GetAssociatedDef().ID, true).Effects;
				}
				
				if(effectCollection != null) {
					ListenForEffectBubbles(effectCollection);
				}
			}
		}
		/// <summary>
		/// Detaches the hero from the campaign. Formation abilities are stopped inside a Start/End
		/// update pair so permission rechecks wait until all of them are gone, and the set is
		/// cleared after the loop rather than during it.
		/// </summary>
		public void Remove() {
			dynamicTags.Clear();
			addedTags.Clear();
			
			effects.Remove();
			
			HealthChanged = null;
			
			StartUpdatingFormationAbilities();
			foreach(var fa in formationAbilities) {
				fa.StopAbility();
				if(OnFormationAbilityRemoved != null) OnFormationAbilityRemoved(fa);
			}
			formationAbilities.Clear();
			EndUpdatingFormationAbilities();
			
			effects.EffectAdded -= CheckAddEffectOverlay;
			effects.EffectRemoved -= CheckRemoveEffectOverlay;
			RemoveEffectBubbleListeners();
		}
		
		
		public IEnumerable<string> DynamicTags {
			get { return dynamicTags; }
		}
		/// <summary>
		/// Definition tags are ignored, since they are always present. The change callbacks and the
		/// tags-changed event fire only when a tag's count goes from 0 to 1.
		/// </summary>
		public void AddDynamicTag(string tag) {
			if(def.Tags.Contains(tag)) {
				return;
			}
			
			if(!addedTags.ContainsKey(tag)) {
				addedTags.Add(tag, 0);
			}
			addedTags[tag]++;
			
			if(addedTags[tag] == 1) {
				dynamicTags.Add(tag);
				
				if(OnDynamicTagsChanged != null) OnDynamicTagsChanged();
				activeCampaign.EventDispatcher.FireHeroTagsChanged(this);
			}
		}
		/// <summary>
		/// Removing a tag that was never added does nothing; the tag leaves dynamicTags and the
		/// events fire only when its count reaches 0.
		/// </summary>
		public void RemoveDynamicTag(string tag) {
			if(def.Tags.Contains(tag)) {
				return;
			}
			
			if(addedTags.ContainsKey(tag)) {
				addedTags[tag]--;
				
				if(addedTags[tag] == 0) {
					addedTags.Remove(tag);
					dynamicTags.Remove(tag);
					
					if(OnDynamicTagsChanged != null) OnDynamicTagsChanged();
					activeCampaign.EventDispatcher.FireHeroTagsChanged(this);
				}
			}
		}
		
		/// <summary>
		/// Evaluated against dynamicTags, so effect-added tags take part alongside definition tags.
		/// </summary>
		public bool ParseTagExpressionIncludingDynamicTags(string tagExpression, bool defaultVal = false) {
			return TagParser.Parse(tagExpression, dynamicTags, defaultVal);
		}
		public bool HasTagIncludingDynamicTags(string tag) {
			return dynamicTags.Contains(tag);
		}
		
		/// <summary>
		/// Every callback type other than Added is treated as a removal. Display values are
		/// refreshed even when the effect key does not match.
		/// </summary>
		private void DynamicTagsEffectChanged(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			if(effect.Def.EffectKey == "add_tags") {
				var tags = SafeRead.ListString(effect.Data, "tags", null, true);
				foreach(var tag in tags) {
					if(type == EffectCollection.EventCallbackType.Added) {
						AddDynamicTag(tag);
					}
					else {
						RemoveDynamicTag(tag);
					}
				}
			}
			
			activeCampaign.DisplayValuesUpdated(true);
		}
		
		/// <summary>
		/// Escorts are never persisted, so they neither set the flag nor mark the hero handler.
		/// </summary>
		private void MarkAsDirty() {
			if(IsEscort) return;
			SaveDataDirty = true;
			activeCampaign.HeroHandler.MarkAsDirty();
		}
		
		/// <summary>
		/// Null while the hero is benched.
		/// </summary>
		FormationSlot ISource<FormationSlot>.GetAs() { return activeSlot; }
		
		public bool InSeat {
			get { return inSeat; }
			set {
				if(inSeat == value) return;
				
				inSeat = value;
				MarkAsDirty();
			}
		}
		
		/// <summary>
		/// Setting the same id is a no-op. For non-escorts, a change to -1 fires the benched event
		/// and any change marks the hero handler dirty.
		/// </summary>
		public int SlotID {
			get { return slotId; }
			set { 
				if(slotId == value) return;
				
				slotId = value;
				if(!IsEscort) {
					if(slotId == -1) {
						activeCampaign.EventDispatcher.FireHeroBenched(this);
					}
					activeCampaign.HeroHandler.MarkAsDirty();
				}
			}
		}
		/// <summary>
		/// Sets the id directly, without the benched event or dirty marking the property setter
		/// performs.
		/// </summary>
		public void SetInitialSlotId(int slotId) {
			this.slotId = slotId;
		}
		
		private void SetActiveSlot(FormationSlot slot) {
			activeSlot = slot;
			SlotID = activeSlot != null ? activeSlot.SlotID : -1;
		}
		/// <summary>
		/// Clears the slot before removing purchased formation abilities and stopping grind time,
		/// then drops bubble effects that no longer target this hero; the slot-changed event comes
		/// last and may be deferred.
		/// </summary>
		public void HeroBeingBenched() {
			SetActiveSlot(null);
			Benched = true;
			RemovePurchasedFormationAbilities();
			if(grindTimer.Active) {
				grindTimer.Stop();
			}
			
			UpdateEffectBubbleEffects();
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			
			FireSlotChanged();
		}
		/// <summary>
		/// While formation events are blocked, the event is postponed and this method runs again
		/// from OnUnblockFormationEvents; once it fires, the max-level bonus is recomputed, since
		/// slot changes can change which effects reach the hero.
		/// </summary>
		private void FireSlotChanged() {
			if(controller.Formation.TempBlockFormationEvents) {
				if(!needsSlotChangedEvent) {
					controller.Formation.OnUnblockFormationEvents += FireSlotChanged;
				}
				needsSlotChangedEvent = true;
			}
			else {
				needsSlotChangedEvent = false;
				activeCampaign.EventDispatcher.FireHeroSlotChanged(this);
				CalculateMaxLevelBonus();
			}
		}
		/// <summary>
		/// Records the slot and refreshes bubble effects first. A benched hero goes through
		/// UnbenchHero, which fires the slot-changed event itself; an already fielded hero only
		/// fires that event.
		/// </summary>
		public void SlotUpdated(FormationSlot slot) {
			SetActiveSlot(slot);
			UpdateEffectBubbleEffects();
			if(Benched) {
				UnbenchHero(slot.ParentFormation);
			}
			else {
				FireSlotChanged();
			}
		}
		/// <summary>
		/// Purchased formation abilities are created without starting effects here, and only when
		/// currently allowed. The grind timer credits GrindTime one unit per tick, the same unit
		/// AddXPWhileAway counts in minutes, and health is rescaled to the stored percentage.
		/// </summary>
		private void UnbenchHero(Formation formation) {
			Benched = false;
			if(allowedPurchasedFormationAbilities) {
				AddPurchasedFormationAbilities(formation, false);
			}
			if(!grindTimer.Active) {
				grindTimer.Start(60, CreditGrindTime, true);
			}
			
			FireSlotChanged();
			RestoreLastHealthPercent();
			activeCampaign.EventDispatcher.FireHeroUnbenched(this);
			activeCampaign.DisplayValuesUpdated(true, false);
		}
		
		/// <summary>
		/// Fires the XP event only when a whole EXP point is crossed. With XPTime 30, GrindTime
		/// going from 29 to 30 moves EXPPoints from 0 to 1.
		/// </summary>
		private void CreditGrindTime() {
			int oldEXPPoints = EXPPoints;
			GrindTime += 1;
			if(EXPPoints != oldEXPPoints) {
				XPIncreased();
			}
			MarkAsDirty();
		}
		
	#region effects
		public EffectCollection Effects { get { return effects;} }
		
		/// <summary>
		/// Matches effects on this collection and on its parent chain, not only effects added to
		/// the hero directly.
		/// </summary>
		public bool CheckHasEffect(string effectKey) {
			if(effects.HasEffectWithParent(effectKey)) {
				return true;
			}
			return false;
		}
		
		public int HeroGraphic { get { return overrideHeroGraphic == null ? def.Graphic : overrideHeroGraphic.Value; } }
		public int HeroPortraitGraphic { get { return overrideHeroPortraitGraphic == null ? def.PortraitGraphic : overrideHeroPortraitGraphic.Value; } }
		
		/// <summary>
		/// Matching is on exact flags, so an overlay shown on Hero and one shown on Hero|Portrait
		/// with the same graphic are separate entries.
		/// </summary>
		protected OverlayGraphic GetOverlayGraphic(GraphicDef def, OverlayShowFlags showFlags, bool createIfNotFound) {
			foreach(var overlay in overlayGraphics) {
				if(overlay.Def == def && overlay.ShowFlags == showFlags) {
					return overlay;
				}
			}
			if(createIfNotFound) {
				var overlay = new OverlayGraphic() { Def = def, ShowFlags = showFlags, Count = 0 };
				overlayGraphics.Add(overlay);
				return overlay;
			}
			return null;
		}
		/// <summary>
		/// The first reference fires OnAddEffectOverlay; further adds only raise the count.
		/// </summary>
		public void AddOverlayGraphic(GraphicDef def, OverlayShowFlags showFlags) {
			var overlay = GetOverlayGraphic(def, showFlags, true);
			
			++overlay.Count;
			
			if(overlay.Count == 1 && OnAddEffectOverlay != null) {
				OnAddEffectOverlay(overlay);
			}
		}
		/// <summary>
		/// Removing an overlay that has no entry does nothing. Entries whose count drops to 0 stay
		/// in the list, hidden by OverlayGraphics, and are reused by the next add.
		/// </summary>
		public void RemoveOverlayGraphic(GraphicDef def, OverlayShowFlags showFlags) {
			var overlay = GetOverlayGraphic(def, showFlags, false);
			if(overlay != null) {
				--overlay.Count;
				
				if(overlay.Count == 0 && OnRemoveEffectOverlay != null) {
					OnRemoveEffectOverlay(overlay);
				}
			}
		}
		
		public IEnumerable<OverlayGraphic> OverlayGraphics { get { return overlayGraphics.Where(overlay => overlay.Count > 0); } }
		
		/// <summary>
		/// With graphic_on_target_only set, only the effect's target hero shows the overlay.
		/// change_crusader_graphic_id replaces both the hero and portrait graphic with the same id.
		/// </summary>
		protected void CheckAddEffectOverlay(EffectCollection notUsed, Effect effect) {
			if(effect.Data.ContainsKey("active_graphic_id")) {
				bool graphicOnTargetOnly = effect.Data.ContainsKey("graphic_on_target_only") && SafeRead.Bool(effect.Data, "graphic_on_target_only");
				if(!graphicOnTargetOnly || this == effect.Target.GetThisAs<Hero>()) {
					var graphicId = SafeRead.Int(effect.Data, "active_graphic_id");
					var graphicDef = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
					AddOverlayGraphic(graphicDef, OverlayShowFlags.Hero);
				}
			}
			if(effect.Data.ContainsKey("change_crusader_graphic_id")) {
				var graphicId = SafeRead.Int(effect.Data, "change_crusader_graphic_id");
				SetOverrideHeroGraphic(graphicId);
				SetOverrideHeroPortraitGraphic(graphicId);
			}
		}
		/// <summary>
		/// Mirrors the add path; a change_crusader_graphic_id effect being removed resets both
		/// overrides to the definition graphics, whatever other effects still hold.
		/// </summary>
		protected void CheckRemoveEffectOverlay(EffectCollection notUsed, Effect effect) {
			if(effect.Data.ContainsKey("active_graphic_id")) {
				bool graphicOnTargetOnly = effect.Data.ContainsKey("graphic_on_target_only") && SafeRead.Bool(effect.Data, "graphic_on_target_only");
				if(!graphicOnTargetOnly || this == effect.Target.GetThisAs<Hero>()) {
					var graphicId = SafeRead.Int(effect.Data, "active_graphic_id");
					var graphicDef = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
					RemoveOverlayGraphic(graphicDef, OverlayShowFlags.Hero);
				}
			}
			if(effect.Data.ContainsKey("change_crusader_graphic_id")) {
				SetOverrideHeroGraphic(null);
				SetOverrideHeroPortraitGraphic(null);
			}
		}
		
		/// <summary>
		/// Subscribes once per collection, however many callers ask for it.
		/// </summary>
		private void ListenForEffectBubbles(EffectCollection effectCollection) {
			if(!effectBubbleCollections.Contains(effectCollection)) {
				effectCollection.EffectAdded += CheckAddBubbleForEffectEvent;
				effectCollection.EffectRemoved += CheckRemoveBubbleForEffectEvent;
				effectBubbleCollections.Add(effectCollection);
			}
		}
		private void RemoveEffectBubbleListeners() {
			foreach(var effectCollection in effectBubbleCollections) {
				effectCollection.EffectAdded -= CheckAddBubbleForEffectEvent;
				effectCollection.EffectRemoved -= CheckRemoveBubbleForEffectEvent;
			}
			effectBubbleCollections.Clear();
		}
		
		
		/// <summary>
		/// Sum of both bubble sources; HeroEffectBubbles is the list of them.
		/// </summary>
		public int FormationAbilityBuffsCount { get { return (bubbleEffects.Count + additionalBubbles.Count); } }
		public void AddAdditionalEffectBubble(IEffectSourceWithBubble source) {
			if(!additionalBubbles.Contains(source)) {
				additionalBubbles.Add(source);
				if(HeroBubbleEffectAdded != null) HeroBubbleEffectAdded(source);
			}
		}
		public void RemoveAdditionalEffectBubble(IEffectSourceWithBubble source) {
			if(additionalBubbles.Contains(source)) {
				additionalBubbles.Remove(source);
				if(HeroBubbleEffectRemoved != null) HeroBubbleEffectRemoved(source);
			}
		}
		/// <summary>
		/// Effect-derived bubbles come first, then additional bubbles that are not already among
		/// them, so no source is listed twice.
		/// </summary>
		public IEnumerable<IEffectSourceWithBubble> HeroEffectBubbles { get {
			return bubbleEffects.Keys.Concat(additionalBubbles.Where(b => !bubbleEffects.ContainsKey(b)));
		} }
		
		public IEnumerable<Effect> GetEffectsByBubbleSource(IEffectSourceWithBubble source) {
			if(bubbleEffects.ContainsKey(source)) {
				return bubbleEffects[source];
			}
			else {
				return Enumerable.Empty<Effect>();
			}
		}
		public bool HeroHasEffectsForBubble(IEffectSourceWithBubble source) {
			return bubbleEffects.ContainsKey(source) && bubbleEffects[source].Count > 0;
		}
		
		private void CheckAddBubbleForEffectEvent(EffectCollection collectionNotUsed, Effect effect) {
			CheckAddBubbleForEffectInternal(effect, true);
		}
		/// <summary>
		/// A short-circuit ability effect fires its change event whether or not it targets this
		/// hero. An effect is recorded only when it has a bubble source, its def counts as an
		/// incoming formation ability, and its target is this hero; the added event fires only for
		/// the first effect of a source.
		/// </summary>
		private void CheckAddBubbleForEffectInternal(Effect effect, bool withEvents) {
			if(withEvents) {
				effect.Source.IfThis<FormationAbility>(ability => {
					if(ability.Def.ID == FormationDef.ShortCircuitAbility) {
						activeCampaign.EventDispatcher.FireShortCircuitChanged(this);
					}
				});
			}
			
			if(effect.BubbleSource != null && effect.Def.IncludeAsFormationAbilityIncoming) {
				var effectTargetHero = effect.Target.GetThisAs<Hero>();
				if(effectTargetHero == this) {
					if(!bubbleEffects.ContainsKey(effect.BubbleSource)) {
						bubbleEffects[effect.BubbleSource] = new HashSet<Effect>();
					}
					if(!bubbleEffects[effect.BubbleSource].Contains(effect)) {
						bubbleEffects[effect.BubbleSource].Add(effect);
						if(bubbleEffects[effect.BubbleSource].Count == 1) {
							if(withEvents && HeroBubbleEffectAdded != null) HeroBubbleEffectAdded(effect.BubbleSource);
						}
					}
				}
			}
		}
		/// <summary>
		/// Records bubble and overlay state for an effect without the bubble and short-circuit
		/// events; overlay callbacks can still fire.
		/// </summary>
		public void FakeAddEffectWithBubble(Effect effect) {
			CheckAddBubbleForEffectInternal(effect, false);
			CheckAddEffectOverlay(null, effect);
		}
		public void FakeRemoveEffectWithBubble(Effect effect) {
			CheckRemoveBubbleForEffectInternal(effect, false);
			CheckRemoveEffectOverlay(null, effect);
		}
		
		private void CheckRemoveBubbleForEffectEvent(EffectCollection collectionNotUsed, Effect effect) {
			CheckRemoveBubbleForEffectInternal(effect, true);
		}
		/// <summary>
		/// The removed event fires only when a source's last effect goes and events are requested;
		/// the empty key is dropped either way.
		/// </summary>
		private void CheckRemoveBubbleForEffectInternal(Effect effect, bool withEvents) {
			if(withEvents) {
				effect.Source.IfThis<FormationAbility>(ability => {
					if(ability.Def.ID == FormationDef.ShortCircuitAbility) {
						activeCampaign.EventDispatcher.FireShortCircuitChanged(this);
					}
				});
			}
		
			if(effect.BubbleSource != null && bubbleEffects.ContainsKey(effect.BubbleSource) && bubbleEffects[effect.BubbleSource].Contains(effect)) {
				bubbleEffects[effect.BubbleSource].Remove(effect);
				if(bubbleEffects[effect.BubbleSource].Count == 0) {
					bubbleEffects.Remove(effect.BubbleSource);
					if(HeroBubbleEffectRemoved != null) {
						if(withEvents)
							HeroBubbleEffectRemoved(effect.BubbleSource);
					}
				}
			}
		}
		/// <summary>
		/// Effects whose target has moved away are collected first and removed afterwards, since
		/// removing during enumeration of bubbleEffects would change it. Every effect in the
		/// watched collections is then offered again; the add path skips ones already recorded or
		/// aimed at another hero.
		/// </summary>
		private void UpdateEffectBubbleEffects() {
			HashSet<Effect> effectsToRemove = new HashSet<Effect>();
			
			foreach(var effects in bubbleEffects.Values) {
				foreach(var effect in effects) {
					if(effect.Target.GetThisAs<Hero>() != this) {
						effectsToRemove.Add(effect);
					}
				}
			}
			
			foreach(var effect in effectsToRemove) {
				CheckRemoveBubbleForEffectInternal(effect, true);
			}
			
			foreach(var collection in effectBubbleCollections) {
				foreach(var effect in collection.GetAllEffectsWithParent()) {
					CheckAddBubbleForEffectInternal(effect, true);
				}
			}
		}
		
		/// <summary>
		/// Returns the effects of the first bubble source, in dictionary enumeration order, that is
		/// a formation ability with this def id, or an empty sequence.
		/// </summary>
		public IEnumerable<Effect> GetEffectsByFormationAbility(int formationAbilityId) {
			foreach(var bubbleSource in bubbleEffects.Keys) {
				var bubbleSourceAsAbility = bubbleSource as FormationAbility;
				if(bubbleSourceAsAbility != null) {
					if(bubbleSourceAsAbility.Def.ID == formationAbilityId) {
						return bubbleEffects[bubbleSource];
					}
				}
			}
			
			return Enumerable.Empty<Effect>();
		}
		
		/// <summary>
		/// Same lookup, matched by ability instance instead of def id.
		/// </summary>
		public IEnumerable<Effect> GetEffectsByFormationAbility(FormationAbility ability) {
			foreach(var bubbleSource in bubbleEffects.Keys) {
				var bubbleSourceAsAbility = bubbleSource as FormationAbility;
				if(bubbleSourceAsAbility != null) {
					if(ability == bubbleSourceAsAbility) {
						return bubbleEffects[bubbleSource];
					}
				}
			}
			
			return Enumerable.Empty<Effect>();
		}
	#endregion
	
	#region level
		public int MaxLevel {
			get { return activeCampaign.HeroHandler.MaxHeroLevel + maxLevelBonus; }
		}
		private void MaxLevelBonusChanged(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			CalculateMaxLevelBonus();
		}
		/// <summary>
		/// The additive sum is floored, so bonuses of 2.5 and 1 give a bonus of 3.
		/// </summary>
		private void CalculateMaxLevelBonus() {
			maxLevelBonus = (int)Math.Floor(effects.GetSingleEffectValue("hero_max_level_add", null, 0, EffectCombineMode.Additive, new EffectQueryParams(controller, false, true, true, false, true, null), null));
		}
		/// <summary>
		/// A value above MaxLevel is reported as a bad value and leaves the level unchanged; there
		/// is no lower bound.
		/// </summary>
		public int Level {
			get { return _level; }
			set {
				if(value > MaxLevel) {
					UserData.Instance.BadValuesDetected();
					return;
				}
				
				_level = value;
				MarkAsDirty();
			}
		}
	#endregion
		/// <summary>
		/// A negative health is the injury cooldown that RegenHealth counts up by one per call; no
		/// health events fire and nothing is marked dirty.
		/// </summary>
		public void Injure(double timer) {
			health = -timer;
		}
		
		/// <summary>
		/// All-or-nothing: the whole cost must be affordable, and levels past MaxLevel cost
		/// infinity so such a request is rejected. From level 0 with numLevels 3, upgrades needing
		/// levels 1 to 3 become available, health is set to max, then 30% of max is healed, capped
		/// at max. Injured or dead heroes get neither step. Purchased upgrades whose required level
		/// was just reached are applied, and the sound plays even when events are deferred.
		/// </summary>
		public void BulkLevelUp(int numLevels, bool fireEvents = true) {
			const double healthRatio = 0.1;
			
			int oldLevel = Level;
			
			bool isNew = Level == 0;
			
			double cost = FutureLevelCost(numLevels);
			
			if(activeCampaign.Gold < cost) return;
			var oldGold = activeCampaign.Gold;
			
			activeCampaign.AddGold(-cost, true);
			
			UnlockUpgradesInLevelRange(Level + 1, numLevels);
			
			Level += numLevels;
			
			if(!Injured) {
				if(isNew) {
					SetHealth(MaxHealth);
				}
				else {
					RestoreLastHealthPercent();
				}
			}
			
			if(Health > 0) {
				HealHealth(MaxHealth * healthRatio * numLevels);
			}
			
			if(fireEvents) { 
				activeCampaign.UserData.DailyQuestHandler.QuestProgress("level_hero_" + Def.ID, numLevels);
			
				if(isNew) {
					activeCampaign.EventDispatcher.FireHeroPurchased(this);
				}
				
				activeCampaign.EventDispatcher.FireHeroChanged(this);
				activeCampaign.EventDispatcher.FireHeroLeveled(this);
				activeCampaign.DisplayValuesUpdated(true, false);
			}
			else {
				wasNew |= isNew;
				totalLevels += numLevels;
			}
			
			foreach(var upgrade in allUpgradesOrdered) {
				if(upgrade.IsPurchased && upgrade.RequiredLevel > oldLevel && upgrade.RequiredLevel <= Level) {
					AddUpgrade(upgrade, this.controller);
				}
			}
			
			SoundPlayer.Instance.PlaySound(24, 0.5f, true);
		}
		/// <summary>
		/// Reports the levels accumulated since the last call as one quest progress and
		/// hero-changed event; no leveled event fires here.
		/// </summary>
		public void FinalizeBulkHeroUpdate() {
			activeCampaign.UserData.DailyQuestHandler.QuestProgress("level_hero_" + Def.ID, totalLevels);
			
			if(wasNew) {
				activeCampaign.EventDispatcher.FireHeroPurchased(this);
			}
			
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			activeCampaign.DisplayValuesUpdated(true, false);
			
			wasNew = false;
			totalLevels = 0;
		}
		
		/// <summary>
		/// Covers the half-open range of required levels from startingLevel up to startingLevel +
		/// numLevels, and fires one unlocked event per upgrade found.
		/// </summary>
		public void UnlockUpgradesInLevelRange(int startingLevel, int numLevels) {
			List<UpgradeDef> newAvailableUpgrades = new List<UpgradeDef>();
			foreach(var upgrade in allUpgradesOrdered) {
				if(upgrade.RequiredLevel >= startingLevel &&
				   upgrade.RequiredLevel < startingLevel + numLevels &&
				   !upgrade.IsPurchased) {
					newAvailableUpgrades.Add(upgrade);
				}
			}
			availableUpgrades.AddRange(newAvailableUpgrades);
			foreach(var upgrade in newAvailableUpgrades) {
				activeCampaign.EventDispatcher.FireUpgradeUnlocked(upgrade);
			}
		}
	#region EP
		public int LocalDisenchantPoints {
			get { return disenchantPoints; }
			set { disenchantPoints = value; }
		}
		
		/// <summary>
		/// An additive effect value with default 30, expressed as a fraction, so the default share
		/// is 0.30.
		/// </summary>
		public double DISENCHANTBONUSRATE {
			get { return activeCampaign.Effects.GetSingleEffectValue("global_ep_seat_share_bonus", null, 30d, EffectCombineMode.Additive, new EffectQueryParams(null, false, true, true, false, true, null), null) / 100d; }
		}
		
		/// <summary>
		/// Sums contributions from every hero in this hero's seat, this one included. Own points of
		/// 100 plus a seatmate with 50 at the default 0.30 gives 100 + 15 = 115.
		/// </summary>
		public int TotalDisenchantPoints {
			get {
				var heroesInSeat = UserData.Instance.HeroHandler.GetHeroesBySeatID(Def.SeatID);
				
				int points = 0;
				
				foreach(var hero in heroesInSeat) {
					points += hero.GetDisenchantContribution(this);
				}
				
				return points;
			}
		}
		/// <summary>
		/// Full points for the same hero, a rounded share for another hero in the same seat, and
		/// nothing otherwise.
		/// </summary>
		public int GetDisenchantContribution(Hero inSeatHero) {
			if(Def.ID == inSeatHero.Def.ID) {
				return LocalDisenchantPoints;
			}
			else if(Def.SeatID == inSeatHero.Def.SeatID) {
				return (int)Math.Round(LocalDisenchantPoints * DISENCHANTBONUSRATE);
			}
			else {
				return 0;
			}
		}
		
		/// <summary>
		/// 25 per disenchant point in percent, scaled by the multiplicative global effectiveness
		/// effect.
		/// </summary>
		public double GetDisenchantEffectiveness() {
			return 25 * activeCampaign.Effects.GetSingleEffectValue("global_ep_effectiveness_mult", null, 1.0, EffectCombineMode.Multiplicative, new EffectQueryParams(null, false, true, true, false, true, null), null);
		}
		/// <summary>
		/// Never below 1. With 115 points and effectiveness 25, the multiplier is 1 + 115 × 25 /
		/// 100 = 29.75.
		/// </summary>
		public double DisenchantMult {
			get {
				return Math.Max(1, 1 + (TotalDisenchantPoints * GetDisenchantEffectiveness() / 100.0));
			}
		} 
	#endregion
		
		public HashSet<AbilityDef> PurchasedAbilityDefs {
			get { return purchasedAbilityDefs; }
		}
		
		/// <summary>
		/// The id list is rebuilt only when its count differs from the def set's count.
		/// </summary>
		public List<int> PurchasedAbilityDefIDs {
			get {
				if(abilityIDs.Count != purchasedAbilityDefs.Count) {
					abilityIDs = new List<int>();
					foreach(var def in purchasedAbilityDefs) {
						abilityIDs.Add(def.ID);
					}
				}
				return abilityIDs;
			}
		}
		public HashSet<FormationAbilityDef> PurchasedFormationAbilities {
			get { return purchasedFormationAbilityDefs; }
		}
		
		public IEnumerable<FormationAbility> AllFormationAbilities { get { return formationAbilities; } }
		public IEnumerable<FormationAbility> ActiveFormationAbilities { get { return formationAbilities.Where(fa => fa.MeetsRequirements); } }
		public IEnumerable<FormationAbility> BlockedFormationAbilities { get { return formationAbilities.Where(fa => !fa.MeetsRequirements); } }
		
		/// <summary>
		/// Creates a fresh FormationAbility instance for each purchased def on every call.
		/// </summary>
		private void AddPurchasedFormationAbilities(Formation formation, bool startEffects) {
			foreach(var faDef in purchasedFormationAbilityDefs) {
				AddFormationAbility(faDef, formation, startEffects);
			}
		}
		/// <summary>
		/// Only abilities from purchased defs are removed, leaving others in place; the set is
		/// copied first because RemoveFormationAbility changes it.
		/// </summary>
		private void RemovePurchasedFormationAbilities() {
			StartUpdatingFormationAbilities();
			foreach(var fa in formationAbilities.ToList()) {
				if(purchasedFormationAbilityDefs.Contains(fa.Def)) {
					RemoveFormationAbility(fa);
				}
			}
			EndUpdatingFormationAbilities();
		}
		
		public void ApplyFormationAbilities(Formation formation) {
			StartUpdatingFormationAbilities();
			foreach(var fa in formationAbilities.ToList()) {
				fa.CheckRequirementsAndApply();
			}
			EndUpdatingFormationAbilities();
		}
		public void UnapplyFormationAbilities(Formation formation) {
			StartUpdatingFormationAbilities();
			foreach(var fa in formationAbilities.ToList()) {
				fa.RemoveAbilityEffects();
			}
			EndUpdatingFormationAbilities();
		}
		
		private void AddFormationAbility(FormationAbilityDef formationAbilityDef, Formation formation, bool startEffects) {
			var fa = new FormationAbility(formation, activeCampaign, formationAbilityDef);
			AddFormationAbility(fa, formation, startEffects);
		}
		/// <summary>
		/// The owner is set before the ability is stored or applied; effects start only when
		/// startEffects is true, otherwise CheckRequirementsAndApply must be called later.
		/// </summary>
		public void AddFormationAbility(FormationAbility formationAbility, Formation formation, bool startEffects) {
			formationAbility.Owner = this;
			formationAbilities.Add(formationAbility);
			if(startEffects) {
				formationAbility.CheckRequirementsAndApply();
			}
			if(OnFormationAbilityAdded != null) OnFormationAbilityAdded(formationAbility);
		}
		/// <summary>
		/// The ability is stopped before it leaves the set and the events fire.
		/// </summary>
		public void RemoveFormationAbility(FormationAbility formationAbility) {
			formationAbility.StopAbility();
			formationAbilities.Remove(formationAbility);
			activeCampaign.EventDispatcher.FireFormationAbilityDeactivated(formationAbility);
			if(OnFormationAbilityRemoved != null) OnFormationAbilityRemoved(formationAbility);
		}
		
		/// <summary>
		/// Runs for disable_hero_properties and dark_helper_effect changes, re-evaluating formation
		/// ability, upgrade and equipment permissions together.
		/// </summary>
		private void UpdateHeroProperties(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			UpdateAllowPurchasedFormationAbilities();
			UpdateAllowUpgrades();
			UpdateAllowEquipment();
		}
		private void UpdateAllowEquipment() {
			if(ShouldApplyEquipment) {
				activeCampaign.UserData.LootHandler.EnableHeroEquipment(this);
			}
			else {
				activeCampaign.UserData.LootHandler.DisableHeroEquipment(this);
			}
		}
		/// <summary>
		/// Asks every fielded hero's active formation abilities with running effects to retarget,
		/// not only this hero's.
		/// </summary>
		private void RetargetAllFormationAbilities(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			foreach(var hero in activeCampaign.HeroHandler.Heroes) {
				if(!hero.Benched) {
					foreach(var fa in hero.ActiveFormationAbilities) {
						if(fa.EffectsActive) {
							fa.RecieveAllFormationAbilitiesRequestsRetarget();
						}
					}
				}
			}
		}

		public void StartUpdatingFormationAbilities() {
			currentlyUpdatingFormationAbilities++;
		}
		/// <summary>
		/// Extra calls at depth 0 are ignored. Leaving the outermost level runs a deferred
		/// permission check.
		/// </summary>
		public void EndUpdatingFormationAbilities() {
			if(currentlyUpdatingFormationAbilities > 0) {
				currentlyUpdatingFormationAbilities--;
				if(currentlyUpdatingFormationAbilities == 0 && needsAllowedPurchasedFormationAbilitiesCheck) {
					UpdateAllowPurchasedFormationAbilities();
				}
			}
		}
		
		private void UpdateAllowPurchasedFormationAbility(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			UpdateAllowPurchasedFormationAbilities();
		}
		/// <summary>
		/// Escorts are always allowed. When the result changes during an update, the stored flag is
		/// left unchanged so the deferred recheck still sees the difference. A benched hero only
		/// records the flag; UnbenchHero reads it later.
		/// </summary>
		private void UpdateAllowPurchasedFormationAbilities() {
			needsAllowedPurchasedFormationAbilitiesCheck = false;
			bool allowed = true;
			if(!IsEscort) {
				allowed = ShouldApplyFormationAbilities;
				foreach(var effect in effects.GetEffectsByKeyWithParent("disable_hero_formation_abilities", null)) {
					allowed = false;
					break;
				}
			}
			if(allowed != allowedPurchasedFormationAbilities) {
				if(currentlyUpdatingFormationAbilities > 0) {
					needsAllowedPurchasedFormationAbilitiesCheck = true;
					return;
				}
				allowedPurchasedFormationAbilities = allowed;
				if(!Benched) {
					if(allowed) {
						AddPurchasedFormationAbilities(controller.Formation, true);
					}
					else {
						RemovePurchasedFormationAbilities();
					}
				}
			}
		}
		
		public List<LootDef> Loot {
			get { return activeCampaign.UserData.LootHandler.GetLootByHeroID(def.ID); }
		}
		
	#region health
		/// <summary>
		/// An injured hero's cooldown is advanced by the elapsed time and regeneration resumes;
		/// from -30 with 10 elapsed, health becomes -20, then -19 after the first RegenHealth.
		/// Otherwise MaxHealth is read while health is temporarily 1, so anything it consults sees
		/// a living hero, and the old value is put back first so SetHealth reports the change from
		/// the real previous health.
		/// </summary>
		public void InitHealth(long? timeSinceLastSave = null) {
			if(Injured) {
				health += timeSinceLastSave ?? 0;
				RegenHealth();
			}
			else {
				var oldHealth = health;
				health = 1;
				var maxHealth = MaxHealth;
				health = oldHealth;
				
				SetHealth(maxHealth);
			}
			
			if(!Benched) {
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}
		public void RestoreHealth() {
			InitHealth();
			activeCampaign.EventDispatcher.FireHeroRevived(this);
		}
		
		/// <summary>
		/// With MaxHealth 0, for example at level 0, the stored percentage is kept at 1 so the hero
		/// comes back at full health once it has levels. HealthChanged receives the raw difference,
		/// and the alive callback fires only when Alive flips.
		/// </summary>
		public void SetHealth(double health) {
			bool wasAlive = Alive;
			double oldLastHealthPercent = lastHealthPercent;
			double oldHealth = this.health;
			this.health = health;
			if(MaxHealth == 0) {
				lastHealthPercent = 1;
			}
			else {
				lastHealthPercent = (double)health / MaxHealth;
			}
			
			if(oldLastHealthPercent != lastHealthPercent || oldHealth != health) {
				if(HealthChanged != null) HealthChanged.Invoke(this, health - oldHealth);
			}
			if(oldHealth != health) {
				MarkAsDirty();
			}
			
			if(wasAlive != Alive) {
				if(OnHeroAliveStatusChanged != null) OnHeroAliveStatusChanged(this);
			}
		}
		public double Health { get { return health; } }
		public double MaxHealth { get {
			if(IsEscort) {
				return EscortHealth;
			}
			return HPAtLevel(Level, true);
		} }
		public bool Alive { get { return health > 0 || Type == HeroType.InvincibleEscort; } }
		
		public int EscortHealth { get { return escortHealth; } }
		
		/// <summary>
		/// The new health is clamped to [0, MaxHealth], and nothing happens when the clamped value
		/// equals the current one. The damaged or healed event is chosen by the sign of the
		/// requested amount, not by the actual change. From 10 health with -15, health becomes 0
		/// and the hero is killed.
		/// </summary>
		public void ChangeHealthBy(double amount, bool canReviveIfDead = true) {
			var newHealth = Math.Max(0, Math.Min(MaxHealth, health + amount));
			
			if(health != newHealth) {
				SetHealth(newHealth);
				
				if(amount < 0) {
					UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroDamaged(this);
				}
				else {
					UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroHealed(this, amount);
				}
				
				if(health == 0) {
					KillHero(canReviveIfDead);
				}
			}
		}
		
		/// <summary>
		/// Returns the scaled damage, not the health actually lost: 100 damage at modifier 0.5 on a
		/// hero with 20 health returns 50 and leaves health 0.
		/// </summary>
		public double TakeDamage(double amount) {
			double modifier = GetDamageModifier();
			//If hero damage is on blocked slots, then a crusader in a blocked slot shouldn't take damage
			//The modifier is 0, so no bad events are thrown.
			if(!Benched && controller.Formation.Slots[this.SlotID].DamageIsParried()) {
				modifier = 0;
			}

			ChangeHealthBy(-amount * modifier);
			
			return amount * modifier;
		}
		
		public double HealHealth(double amount) {
			return HealHealthInternal(amount, null);
		}
		public double HealHealthFromSource(double amount, IEffectSource source) {
			return HealHealthInternal(amount, source);
		}
		/// <summary>
		/// The target's healing_mod is applied first, then the healing hero's healer_mult, and for
		/// a formation ability source any healing_mult_from_ability whose ability_id matches that
		/// ability. With 100 × 1.2 × 1.5 the result is 180. The returned amount is before clamping
		/// to max health.
		/// </summary>
		private double HealHealthInternal(double amount, IEffectSource source) {
			double modifier = GetHealModifier();
			
			if(source != null && source.IsThis<Hero>()) {
				modifier *= source.GetThisAs<Hero>().GetHealFromModifier();
			}
			
			amount *= modifier;
			
			if(source != null && source.IsThis<FormationAbility>()) {
				var abilityDef = source.GetThisAs<FormationAbility>().Def;
				amount = effects.GetSingleEffectValue(
					"healing_mult_from_ability",
					null,
					amount,
					EffectCombineMode.Multiplicative,
					new EffectQueryParams(controller, false, true, true, false, true, effect => {
						return effect.Data.ContainsKey("ability_id") && SafeRead.Int(effect.Data, "ability_id") == abilityDef.ID;
					}),
					null
				);
			}
			
			ChangeHealthBy(amount);
			
			return amount;
		}
		public void PerformedHeal(Hero target, double triedAmount, double scaledAmount, double realAmount) {
			if(OnPerformedHeal != null) OnPerformedHeal(target, triedAmount, scaledAmount, realAmount);
		}
		
		/// <summary>
		/// Alive is checked again after the pre-killed event, so a handler that restores health
		/// stops the killed event and the wipe. A wipe happens only when the hero's slot is listed
		/// in the current wipe rule. The death sound is chosen at random from the list matching the
		/// definition's flags.
		/// </summary>
		private void KillHero(bool canRevive) {
			SetHealth(0);
			
			UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroPreKilled(this, canRevive);
			
			activeCampaign.DisplayValuesUpdated(true, false);
			if(!Alive) {
				UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroKilled(this);
				
				var currentWipeRule = activeCampaign.CurrentRules.HeroDeathWipes.UpdateAndGetCurrentChange(activeCampaign.CurrentAreaLevel);
				
				if(!Benched && currentWipeRule != null && currentWipeRule.SlotIDs.Contains(activeSlot.SlotID)) {
					controller.Formation.ActivateWipeAll(this, currentWipeRule.KillGraphic);
				}
			}
			
			if(def.IsAnimal) {
				SoundPlayer.Instance.PlaySound(killSounds[random.Next(killSounds.Length)], 0.5f, true);
			}
			else if(def.IsFemale) {
				SoundPlayer.Instance.PlaySound(femaleDeathSounds[random.Next(femaleDeathSounds.Length)], 0.5f, true);
			}
			else if(def.IsMale) {
				SoundPlayer.Instance.PlaySound(maleDeathSounds[random.Next(maleDeathSounds.Length)], 0.5f, true);
			}
		}
		
		public double GetHealModifier() {
			return effects.GetEffectValue("healing_mod", 1, new EffectQueryParams(controller, false, true, true, false, true, null));
		}
		public double GetHealFromModifier() {
			return effects.GetSingleEffectValue("healer_mult", null, 1.0, EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false, true, true, false, true, null), null);
		}
		
		/// <summary>
		/// Negative during the injury cooldown.
		/// </summary>
		public double HealthPercent { get { return (double)health / MaxHealth; } }
		
		public bool Injured { get { return health < 0; } }
		
		/// <summary>
		/// Each call moves the cooldown one step toward zero; when it reaches zero or more, health
		/// is rescaled from the stored percentage. While health is below max, any running timer is
		/// stopped and a new one-unit timer calls this method again.
		/// </summary>
		public void RegenHealth() {
			if(health < 0) {
				health += 1;
				
				UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroHealed(this, 1);
				
				if(health >= 0) {
					RestoreLastHealthPercent();
					UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroChanged(this);
				}
			}
			if(health < MaxHealth) {
				if(regenTimer.Active) {
					regenTimer.Stop();
				}
				regenTimer = new SimpleTimer(1, RegenHealth, false);
			}
		}
		
		public void RestoreLastHealthPercent() {
			var newHealth = MaxHealth * lastHealthPercent;
			SetHealth(newHealth);
		}
		
		/// <summary>
		/// Computed once per hero from the seat id alone: seat 3 gives (5 + 3) × 3 = 24.
		/// </summary>
		public double BaseHP {
			get {
				if(baseHP == -1) {
					baseHP = (5f+Def.SeatID)*Def.SeatID;
				}
				return baseHP;
			}
		}
		
		/// <summary>
		/// Level 0 always has 0 HP. With overrides, the first set_max_health effect wins, then the
		/// first dark_helper_effect, ignoring level. Otherwise base HP grows by 1 per level, so
		/// seat 3 at level 10 starts from 34 before max_health_mod is applied. Previews pass false
		/// to leave the overrides out.
		/// </summary>
		public double HPAtLevel(int level, bool includeHealthOverrides)  {
			if(level == 0) return 0;
			
			if(includeHealthOverrides) {
				foreach(var effect in effects.GetEffectsByKeyWithParent("set_max_health", null)) {
					return effect.GetDefaultComputedAmount(null);
				}
			
				foreach(var effect in effects.GetEffectsByKeyWithParent("dark_helper_effect", null)) {
					return effect.GetDefaultComputedAmount(null);
				}
			}
			double baseHealth = BaseHP + 1 * level;
			
			double health = effects.GetEffectValue("max_health_mod", baseHealth, new EffectQueryParams(controller, false, true, true, false, true, null));
			
			return health;
		}
		/// <summary>
		/// Keeps the same health fraction when max health changes, rather than the same absolute
		/// health.
		/// </summary>
		private void UpdateMaxHealthEffects(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection) {
			RestoreLastHealthPercent();
		}
	#endregion
	#region state calculations
		/// <summary>
		/// Blocked disables upgrades, formation abilities, DPS, click damage and abilities, but not
		/// equipment; dark_helper_effect also disables formation abilities and DPS, and freeze
		/// disables DPS.
		/// </summary>
		public bool ShouldApplyUpgrades {
			get { return !Blocked && !CheckEffectsForBlockUpgrades(); }
		}
		public bool ShouldApplyFormationAbilities {
			get { return !Blocked && !CheckEffectsForBlockFormationAbilities(); }
		}
		public bool ShouldApplyDPS {
			get { return !Blocked && !Frozen && !CheckEffectsForBlockDPS(); }
		}
		public bool ShouldApplyCLK {
			get { return !Blocked; }
		}
		public bool ShouldAllowAbilities {
			get { return !Blocked; }
		}
		public bool ShouldApplyEquipment {
			get { return !CheckEffectsForBlockEquipment(); }
		}
		
		private bool CheckEffectsForBlockUpgrades() {
			return CheckEffectIntFlag("disable_hero_properties", "skill_flag");
		}
		private bool CheckEffectsForBlockFormationAbilities() {
			return CheckEffectIntFlag("disable_hero_properties", "formation_ability_flag") || effects.HasEffectWithParent("dark_helper_effect");
		}
		private bool CheckEffectsForBlockDPS() {
			return CheckEffectIntFlag("disable_hero_properties", "dps_flag") || effects.HasEffectWithParent("dark_helper_effect");
		}
		private bool CheckEffectsForBlockEquipment() {
			return CheckEffectIntFlag("disable_hero_properties", "equipment_flag");
		}
		/// <summary>
		/// A flag counts only when its key is present with the integer value 1.
		/// </summary>
		private bool CheckEffectIntFlag(string effectKey, string flagName) {
			foreach(var effect in effects.GetEffectsByKeyWithParent(effectKey, null)) {
				if(effect.Data.ContainsKey(flagName) && SafeRead.Int(effect.Data, flagName) == 1) {
					return true;
				}
			}
			return false;
		}
		
		public bool Blocked { get { return blocked; } }
		/// <summary>
		/// Setting the same state does nothing. Unblocking looks up the overlay by graphic and by
		/// the exact Hero|Portrait flags, so the rule passed then needs the same graphics as the
		/// one used to block.
		/// </summary>
		public void UpdateBlocked(bool blocked, GameRules.AreaHeroesBlocked rule) {
			if(this.blocked != blocked) {
				this.blocked = blocked;
				
				if(blocked) {
					if(rule.EffectGraphic != null) {
						AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(rule.EffectGraphic.Value), OverlayShowFlags.Hero | OverlayShowFlags.Portrait);
					}
					if(rule.FormationReplaceGraphic != null) {
						SetOverrideHeroGraphic(rule.FormationReplaceGraphic.Value);
					}
					if(rule.PortraitReplaceGraphic != null) {
						SetOverrideHeroPortraitGraphic(rule.PortraitReplaceGraphic.Value);
					}
				}
				else {
					if(rule.EffectGraphic != null) {
						RemoveOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(rule.EffectGraphic.Value), OverlayShowFlags.Hero | OverlayShowFlags.Portrait);
					}
					if(rule.FormationReplaceGraphic != null) {
						SetOverrideHeroGraphic(null);
					}
					if(rule.PortraitReplaceGraphic != null) {
						SetOverrideHeroPortraitGraphic(null);
					}
				}
				
				UpdateAllowPurchasedFormationAbilities();
				UpdateAllowUpgrades();
				
				if(OnStatusChanged != null) OnStatusChanged(this);
				
				activeCampaign.EventDispatcher.FireHeroChanged(this);
			}
		}
		
		private void SetOverrideHeroGraphic(int? graphic) {
			overrideHeroGraphic = graphic;
			if(OnHeroGraphicChanged != null) OnHeroGraphicChanged();
		}
		private void SetOverrideHeroPortraitGraphic(int? graphic) {
			overrideHeroPortraitGraphic = graphic;
			if(OnHeroPortraitGraphicChanged != null) OnHeroPortraitGraphicChanged();
		}
		
		public bool Frozen { get { return CheckHasEffect("freeze"); } }
	#endregion
	#region exp
		/// <summary>
		/// Whole XP points earned so far: GrindTime 75 with XPTime 30 gives 2.
		/// </summary>
		public int EXPPoints { get {
			return (int)Math.Floor((double)GrindTime / (double)activeCampaign.XPTime);
		} }
		
		/// <summary>
		/// Units left to the next point, times 60: with XPTime 30 and GrindTime 75 that is (30 −
		/// 15) × 60 = 900.
		/// </summary>
		public int NextXPTime {
			get { return (activeCampaign.XPTime - (GrindTime % activeCampaign.XPTime))*60; }
		}
		
		/// <summary>
		/// Without the rule each point adds 1, so 2 points give 3. With the rule at rate 10, 2
		/// points give 2 − 0.9² = 1.19, which GetDPSAtLevel turns into a reduce amount of 19 and
		/// click damage into a factor of 0.81.
		/// </summary>
		public double EXPMult { get {
			if(activeCampaign.CurrentRules.XPDecreasesDPSAtRate != null) {
				return 2 - Math.Pow(1 - (double)activeCampaign.CurrentRules.XPDecreasesDPSAtRate.Value / 100d, EXPPoints);
			}
			return 1 + EXPPoints;
		} }
		
		/// <summary>
		/// Leftover seconds below a minute are dropped, and benched heroes gain nothing.
		/// </summary>
		public void AddXPWhileAway(int seconds) {
			int minutes = seconds / 60;
			if(!Benched && minutes > 0) {
				int oldEXPPoints = EXPPoints;
				GrindTime += minutes;
				if(EXPPoints > oldEXPPoints) {
					XPIncreased();
				}
				MarkAsDirty();
			}
		}
		public void XPIncreased() {
			activeCampaign.EventDispatcher.FireHeroXpGained(this);
			activeCampaign.DisplayValuesUpdated(true, false);
			activeCampaign.EventDispatcher.FireHeroChanged(this);
		}
	#endregion
	#region upgrades
		public IEnumerable<UpgradeDef> AllUpgradesOrdered { get { return allUpgradesOrdered; } }
		
		/// <summary>
		/// Must run only once per hero: a second call would pass existing ids to Dictionary.Add,
		/// which throws. Only upgrades the hero handler allows are copied.
		/// </summary>
		public void UpdateHeroUpgrades() {
			var upgrades = CrusadersGameDataSet.GetUpgradesByHero(def.ID);
			
			foreach(var upgrade in upgrades) {
				if(activeCampaign.HeroHandler.CanPurchaseUpgrade(upgrade.ID)) {
					var copy = upgrade.Copy();
					copy.IsPurchased = IsUpgradePurchased(copy.ID);
					allUpgrades.Add(copy.ID, copy);
					allUpgradesOrdered.Add(copy);
					if(!copy.IsPurchased) {
						availableUpgrades.Add(copy);
					}
				}
			}
		}
		
		/// <summary>
		/// Everything up to the last purchased upgrade is shown. After that, upgrades whose level
		/// is met or that are purchased are shown. The first upgrade that is not yet reachable
		/// stops the walk, and it is shown only when extras are requested, every earlier upgrade is
		/// purchased and all of them meet their levels. For a hero on a mission it is skipped
		/// instead of stopping the walk. With levels 10, 25 and 50, the first bought, at level 30:
		/// the second shows, and the third stops the list.
		/// </summary>
		public IEnumerable<UpgradeDef> GetDisplayUpgrades(bool includeExtraUpgradeIfPurchasedAll) {
			bool purchasedAll = true;
			
			int minIndex = allUpgradesOrdered.FindLastIndex(upgrade => upgrade.IsPurchased);
			
			for(int i = 0; i < allUpgradesOrdered.Count; ++i) {
				var upgrade = allUpgradesOrdered[i];
				
				if(i <= minIndex) {
					if(!upgrade.MeetsRequiredLevel(activeCampaign)) {
						includeExtraUpgradeIfPurchasedAll = false;
					}
					
					yield return upgrade;
				}
				else if(upgrade.MeetsRequiredLevel(activeCampaign) || upgrade.IsPurchased) {
					if(!upgrade.IsPurchased) {
						purchasedAll = false;
					}
					
					yield return upgrade;
				}
				else if(activeCampaign.UserData.MissionHandler.CheckCrusaderIsOnMission(Def.ID) == -1) {
					if(includeExtraUpgradeIfPurchasedAll) {
						if(purchasedAll) {
							yield return upgrade;
						}
					}
					
					yield break;
				}
				// else, the upgrade is curently not purchased, but the hero is away on a mission
			}
		}

		public int NumPurchasedUpgrades {
			get { return purchasedUpgradeIds.Count; }
		}
		
		public List<UpgradeDef> AvailableUpgrades {
			get { return availableUpgrades; }
		}
		public bool IsUpgradePurchased(int upgradeId) {
			return purchasedUpgradeIds.Contains(upgradeId);
		}
		/// <summary>
		/// Checks existence, purchase state, level and gold, in that order.
		/// </summary>
		public bool CanPurchaseUpgrade(int upgradeId) {
			if(!allUpgrades.ContainsKey(upgradeId)) return false;
			var upgrade = allUpgrades[upgradeId];
			if(upgrade.IsPurchased) return false;
			if(!upgrade.MeetsRequiredLevel(activeCampaign)) return false;
			if(activeCampaign.Gold < upgrade.GetFinalCost(activeCampaign)) return false;
			return true;
		}

		/// <summary>
		/// Null when no upgrade is available.
		/// </summary>
		public UpgradeDef LastUnlockedUpgrade() {
			return availableUpgrades.LastOrDefault();
		}
		
		/// <summary>
		/// Adds or removes only plain-effect upgrades; ability and formation ability unlocks are
		/// unaffected.
		/// </summary>
		private void UpdateAllowUpgrades() {
			bool allowed = ShouldApplyUpgrades;
			if(allowed != allowedUpgrades) {
				allowedUpgrades = allowed;
				
				foreach(var effect in effectsByUpgradeId.Values) {
					if(allowed) {
						activeCampaign.AddEffect(effect, this);
					}
					else {
						activeCampaign.RemoveEffect(effect);
					}
				}
			}
		}
		
		/// <summary>
		/// A formation ability unlock starts at once only for a fielded hero whose formation
		/// abilities are allowed; otherwise it waits for unbenching. A plain effect is stored,
		/// given its buff bonus, added only if upgrades are allowed, and has its bonus recomputed
		/// whenever a buff is added to its upgrade buff collection.
		/// </summary>
		protected void AddUpgrade(UpgradeDef upgradeDef, CrusadersGameController controller) {
			var upgradeActionParser = new EffectActionParser(upgradeDef.EffectString);
			var actionType = upgradeActionParser.Action;
			switch(actionType){
				case EffectActionParser.ActionType.UnlockFormationAbility: {
					var formationAbilityDef = upgradeActionParser.GetAssociatedDef() as FormationAbilityDef;
					if(formationAbilityDef != null) {
						purchasedFormationAbilityDefs.Add(formationAbilityDef);
						if(!Benched && allowedPurchasedFormationAbilities) {
							AddFormationAbility(formationAbilityDef, controller.Formation, true);
						}
					}
				} break;
				case EffectActionParser.ActionType.UnlockAbility: {
					var abilityDef = upgradeActionParser.GetAssociatedDef() as AbilityDef;
					if(abilityDef != null) {
						purchasedAbilityDefs.Add(abilityDef);
					}
					
					activeCampaign.EventDispatcher.FireAbilityChanged(abilityDef);
					activeCampaign.EventDispatcher.FireAbilityUnlocked(abilityDef);
				} break;
				case EffectActionParser.ActionType.None: {
					var effect = new Effect(upgradeDef, upgradeDef.EffectString);
					effectsByUpgradeId[upgradeDef.ID] = effect;
					
					CalculateBuffBonus(upgradeDef.ID);
					
					if(allowedUpgrades) {
						activeCampaign.AddEffect(effect, this);
					}
					
					activeCampaign.HeroHandler.UpgradeBuffs.GetEffectsByDefID(upgradeDef.ID, true).Effects.EffectAdded += (c, e) => CalculateBuffBonus(upgradeDef.ID);
				} break;
			}
		}
		
		/// <summary>
		/// Mirrors AddUpgrade for each kind; a formation ability unlock removes every live ability
		/// with that def id.
		/// </summary>
		public void RemoveUpgrade(UpgradeDef upgradeDef, CrusadersGameController controller) {
			var upgradeActionParser = new EffectActionParser(upgradeDef.EffectString);
			var actionType = upgradeActionParser.Action;
			switch(actionType){
				case EffectActionParser.ActionType.UnlockFormationAbility: {
					var formationAbilityDef = upgradeActionParser.GetAssociatedDef() as FormationAbilityDef;
					if(formationAbilityDef != null) {
						purchasedFormationAbilityDefs.Remove(formationAbilityDef);
						if(!Benched && allowedPurchasedFormationAbilities) {
							var removeFormationAbilities = new List<FormationAbility>();
							foreach(var fa in formationAbilities) {
								if(fa.Def.ID == formationAbilityDef.ID) {
									removeFormationAbilities.Add(fa);
								}
							}
							foreach(var fa in removeFormationAbilities) {
								RemoveFormationAbility(fa);
							}
						}
					}
				} break;
				case EffectActionParser.ActionType.UnlockAbility: {
					var abilityDef = upgradeActionParser.GetAssociatedDef() as AbilityDef;
					if(abilityDef != null) {
						purchasedAbilityDefs.Remove(abilityDef);
					}
					
					activeCampaign.EventDispatcher.FireAbilityChanged(abilityDef);
					activeCampaign.EventDispatcher.FireAbilityUnlocked(abilityDef);
				} break;
				case EffectActionParser.ActionType.None: {
					if(effectsByUpgradeId.ContainsKey(upgradeDef.ID)) {
						activeCampaign.RemoveEffect(effectsByUpgradeId[upgradeDef.ID]);
					}
					effectsByUpgradeId.Remove(upgradeDef.ID);
					
					activeCampaign.HeroHandler.UpgradeBuffs.GetEffectsByDefID(upgradeDef.ID, true).Effects.EffectAdded = null;
				} break;
			}
		}
		
		/// <summary>
		/// Does nothing for upgrades without a live plain effect.
		/// </summary>
		private void CalculateBuffBonus(int upgradeId) {
			if(effectsByUpgradeId.ContainsKey(upgradeId)) {
				effectsByUpgradeId[upgradeId].Bonus = activeCampaign.HeroHandler.GetCurrentUpgradeBonus(upgradeId);
				activeCampaign.DisplayValuesUpdated(true);
			}
		}
		
		/// <summary>
		/// World-reset upgrades only show the warning dialog and return false without charging.
		/// Otherwise gold is deducted before the upgrade is marked purchased and applied, and the
		/// events follow.
		/// </summary>
		public bool PurchaseUpgrade(int upgradeID, CrusadersGameController controller) {
			if(!allUpgrades.ContainsKey(upgradeID)) return false;
			var upgrade = allUpgrades[upgradeID];
			if(!upgrade.MeetsRequiredLevel(activeCampaign)) return false;
			var cost = upgrade.GetFinalCost(activeCampaign);
			if(activeCampaign.Gold < cost) return false;
			
			if(upgrade.IsWorldReset) {
				activeCampaign.UserData.ResetHandler.ShowSoftResetWarningDialog(upgrade);
				return false;
			}
		
			activeCampaign.AddGold(-cost, true);
			upgrade.IsPurchased = true;
			availableUpgrades.Remove(upgrade);
			purchasedUpgradeIds.Add(upgrade.ID);
			AddUpgrade(upgrade, controller);
			
			controller.ActiveCampaignData.EventDispatcher.FireUpgradePurchased(upgrade);
			
			SoundPlayer.Instance.PlaySound(23, 0.5f, true);
			
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			activeCampaign.DisplayValuesUpdated(true, false);
			
			MarkAsDirty();
			
			return true;
		}
	#endregion

		#region damage modifiers
		/// <summary>
		/// Never below 0.05, so a damage_mod of 0 still lets 5% of damage through.
		/// </summary>
		public double GetDamageModifier() {
			return Math.Max(0.05, effects.GetEffectValue("damage_mod", 1, new EffectQueryParams(controller, false, true, true, false, true, null)));
		}
		
		/// <summary>
		/// The effect value is truncated to an integer.
		/// </summary>
		public int GetTargetPriority() {
			return (int)effects.GetEffectValue("target_priority_mod", 0, new EffectQueryParams(controller, false, true, true, false, true, null));
		}
		#endregion

		#region costs
		#region misc
		/// <summary>
		/// Cost grows by 7% per level: BaseCost 100 at level 2, no reduction and multiplier 1 gives
		/// round(100 × 1.07²) = 114. Levels at or past MaxLevel cost infinity, and missing
		/// campaign, rules or definition are logged and cost 0.
		/// </summary>
		public double GetCostOfLevelUpAtLevel(int level) {
			if(level >= MaxLevel) {
				return Double.PositiveInfinity;
			}

			if(activeCampaign != null) {
				var currentRules = activeCampaign.CurrentRules;
				if(currentRules != null) {
					if(Def != null) {
						var numLevelsToDecreaseCostBy = 0; // used with specific rule is in effect where costs drop per crusader level instead of per area level

						if(currentRules.ReduceCrusaderLevelsByArea != null) {
							numLevelsToDecreaseCostBy = currentRules.ReduceCrusaderLevelsByArea.CalculateRemovedLevels(activeCampaign.HighestAvailableAreaLevel);
						}

						return Math.Round(Def.BaseCost * Math.Pow(1.07f, level + numLevelsToDecreaseCostBy) * currentRules.CrusaderCostMultiplier);
					}
					else {
						UnityEngine.Debug.LogError("hero def was null when cost of level up was requested.");
					}
				}
				else {
					UnityEngine.Debug.LogError("Current rules were null when cost of level up was requested.");
				}
			}
			else {
				UnityEngine.Debug.LogError("Active Campaign Data was null when cost of level up was requested.");
			}
			return 0;
		}
		#endregion

		#region level costs
		public double LevelCost { get { return GetCostOfLevelUpAtLevel(Level); } }
		
		/// <summary>
		/// Sums the cost of each level in turn: from level 0, two levels cost 100 + 107 = 207 with
		/// a base of 100. Crossing MaxLevel makes the total infinite.
		/// </summary>
		public double FutureLevelCost(int numLevels) {
			int i = 0;
			double totalCost = 0;
			for(i = 0; i < numLevels; ++i) {
				var currentCost = GetCostOfLevelUpAtLevel(this.Level + i);
				totalCost += currentCost;
			}
			return totalCost;
		}
		#endregion
		#endregion

		public HeroStatParams GetLocalHeroQueryBenched() {
			return new HeroStatParams(false, false, false, true, false, true, null);
		}
		public HeroStatParams GetDefaultHeroQuery() {
			return new HeroStatParams(true, true, false, true, true, false, null);
		}
		
		/// <summary>
		/// Adds levels while the running total stays within userGold; NextLevelCost is the first
		/// level's cost even when it is unaffordable. Stat gains compare against at least one level
		/// ahead, so at level 5 with nothing affordable the preview still shows the gain from 5 to
		/// 6.
		/// </summary>
		public LevelUpProperties GetLevelUpInformation(int numLevels, bool includeAdvancedStats, double? userGold = null) {
			var information = new LevelUpProperties(this);
			
			double totalCost = 0;
			int actualNumLevels = 0;
			for(int i = 0; i < numLevels; ++i) {
				var cost = GetCostOfLevelUpAtLevel(Level + i);
				if(i == 0) {
					information.NextLevelCost = cost;
				}
				if(userGold != null && totalCost + cost > userGold.Value) {
					break;
				}
				++actualNumLevels;
				totalCost += cost;
			}
			
			information.NumLevels = actualNumLevels;
			information.Cost = totalCost;
			information.FinalLevel = Level + actualNumLevels;
			information.CanAfford = (userGold != null && totalCost <= userGold.Value);
			
			int realNumLevels = Level + Math.Max(1, actualNumLevels);
			
			if(includeAdvancedStats) {
				var benchedStatQuery = GetLocalHeroQueryBenched();
				var defaultHeroStatQuery = new HeroStatParams(true, true, false, true, true, false, null);
				
				information.BaseClickDamageIncrease = Math.Floor(GetClickDamageAtLevel(realNumLevels, benchedStatQuery) - GetClickDamageAtLevel(Level, benchedStatQuery));
				information.ClickDamageIncrease = Math.Floor(GetClickDamageAtLevel(realNumLevels, defaultHeroStatQuery) - GetClickDamageAtLevel(Level, defaultHeroStatQuery));
				
				information.BaseDPSIncrease = Math.Floor(GetDPSAtLevel(realNumLevels, benchedStatQuery) - GetDPSAtLevel(Level, benchedStatQuery));
				information.DPSIncrease = Math.Floor(GetDPSAtLevel(realNumLevels, defaultHeroStatQuery) - GetDPSAtLevel(Level, defaultHeroStatQuery));
				
				information.HPIncrease = Math.Floor(HPAtLevel(realNumLevels, false) - HPAtLevel(Level, false));
				
				information.LastAdvancedStatsNumLevels = actualNumLevels;
				information.LastAdvancedStatsFinalLevel = Level + actualNumLevels;
				information.NeedsAdvancedStatsUpdate = false;
			}
			
			return information;
		}
		
		/// <summary>
		/// Offline queries carry no controller, and LocalOnly becomes the inverse of the fourth
		/// flag and the value of the fifth.
		/// </summary>
		private EffectQueryParams GetQueryParamsFromHeroStatParams(HeroStatParams statParams) {
			return new EffectQueryParams(
				statParams.Offline ? null : controller,
				statParams.Offline,
				statParams.IncludeBuffs,
				!statParams.LocalOnly,
				statParams.LocalOnly,
				statParams.WithStatus,
				statParams.FilterFunc
			);
		}
		
	#region DPS
		public void SetNeedsDPSUpdate() {
			needsDPSUpdate = true;
		}
		
		public double DPS { get {
			//using cache since it's used a lot for combat ticks
			if(this.needsDPSUpdate) {
				cachedDPS = GetDPSAtLevel(Level, new HeroStatParams(true, true, false, true, true, false, null));
			}
			return cachedDPS;
		} }
		
		/// <summary>
		/// Escorts, and heroes excluded by the query's fielded, status or alive conditions, give 0.
		/// The XP and Disenchant effects are rewritten as percent bonuses before hero_dps_mod is
		/// queried, so an EXPMult of 3 sets their Amount to 200. Negative results are clamped to 0.
		/// </summary>
		public double GetDPSAtLevel(int level, HeroStatParams query) {
			if(inDPSCalc) {
				//prevent reaction -> events -> lots of repeat calculations
				return 0;
			}
			
			if(IsEscort) return 0;
			if(query.OnlyFielded && Benched) return 0;
			if(query.WithStatus && !ShouldApplyDPS) return 0;
			if(query.OnlyAlive && !Alive) return 0;
			
			inDPSCalc = true;
			
			var baseDPS = def.GetBaseDPSAtLevel(level);
			var queryParams = GetQueryParamsFromHeroStatParams(query);
			
			if(expEffect != null && disenchantEffect != null) {
				expEffect.Amount = (EXPMult - 1) * 100;
				disenchantEffect.Amount = (DisenchantMult - 1) * 100;
			}

			var effectAdjustedDPS = effects.GetEffectValue("hero_dps_mod", baseDPS, queryParams);
			
			inDPSCalc = false;
			
			return Math.Max(0, effectAdjustedDPS);
		}
	#endregion
		
		public double ClickDamage { get { return GetClickDamageAtLevel(Level, new HeroStatParams(true, true, false, true, true, false, null)); } }
		
		/// <summary>
		/// Only heroes whose damage type is All have XP and disenchant applied to click damage, and
		/// they are multiplied in here rather than through effects.
		/// </summary>
		public double GetClickDamageAtLevel(int level, HeroStatParams query) {
			if(IsEscort) return 0;
			if(query.OnlyFielded && Benched) return 0;
			if(query.WithStatus && !ShouldApplyCLK) return 0;
			if(query.OnlyAlive && !Alive) return 0;
			
			var baseDamage = def.GetBaseClickDamageAtLevel(level);
			
			var effectAdjustedDamage = effects.GetEffectValue("hero_click_damage_mod", baseDamage, GetQueryParamsFromHeroStatParams(query));
			
			if(def.HeroDamage == HeroDamageType.All) {
				if(activeCampaign.CurrentRules.XPDecreasesDPSAtRate != null) {
					effectAdjustedDamage *= (2 - EXPMult) * DisenchantMult;
				}
				else {
					effectAdjustedDamage *= EXPMult * DisenchantMult;
				}
			}
			
			return Math.Max(0, effectAdjustedDamage);
		}
		
		/// <summary>
		/// Purchased upgrades come from the per-hero copies rather than purchasedUpgradeIds. A NaN
		/// health is replaced by 0 in the live field too, so it is not written back. The level,
		/// upgrades, health, grind_time and in_seat keys match those ReadUserData reads.
		/// </summary>
		public Dictionary<string, object> GetSaveData() {
			Dictionary<string, object> data = new Dictionary<string, object>();
			
			data["hero_id"] = Def.ID;
			data["level"] = Level;
			var purchasedUpgrades = new List<int>();
			foreach(var upgrade in allUpgradesOrdered) {
				if(upgrade.IsPurchased) purchasedUpgrades.Add(upgrade.ID);
			}
			data["upgrades"] = purchasedUpgrades;
			if(double.NaN.Equals(health)) {
				UnityEngine.Debug.LogError("Hero health was NaN for "+Def.Name+"("+Def.ID+") somebody yell at somebody");
				health = 0;
			}
			data["health"] = health;
			data["grind_time"] = GrindTime;
			data["in_seat"] = InSeat ? 1 : 0;
			
			return data;
		}

		/// <summary>
		/// Counts loot whose slot id lies in the inclusive range from Weapon to Accessory.
		/// </summary>
		public int CountEquipSlotsFull() {
			List<LootDef> loot = Loot;
			int count = 0;
			for (int i = 0; i < loot.Count; i++){
				LootDef currLootDef = loot[i];
				if (currLootDef.SlotID >= (int)LootSlot.Weapon && currLootDef.SlotID <= (int)LootSlot.Accessory){
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Matching tags outweigh loot rarity, which outweighs disenchant points: 2 matching tags,
		/// rarity total 3 and 50 points give 20000 + 300 + 50 = 20350.
		/// </summary>
		public int getMissionQualityRating(List<string> outstandingReqTags) {
			var equippedLoot = Loot;
			return Def.Tags.Intersect(outstandingReqTags).ToList().Count * 10000 + (equippedLoot.Count > 0 ? equippedLoot.Sum(l => (int)l.RarityValue) : 0) * 100 + LocalDisenchantPoints;
		}

		/// <summary>
		/// Returns a positive value when h1 ranks higher, comparing matching tag counts, then the
		/// sum of 2 raised to each loot rarity for gear-check missions, then disenchant points for
		/// high-level missions, and finally definition id.
		/// </summary>
		public static int SortForMissions(Hero h1, Hero h2, MissionDef def, List<string> outstandingReqTags) {
			var count = h1.Def.Tags.Intersect(outstandingReqTags).ToList().Count - h2.Def.Tags.Intersect(outstandingReqTags).ToList().Count;
			if (count != 0)	return count;

			if(def != null) {
				if(def.GearCheck) {
					count = h1.Loot.Sum(l => (int) Math.Pow(2, (int) l.RarityValue)) - h2.Loot.Sum(l => (int) Math.Pow(2, (int) l.RarityValue));
					if(count != 0) return count;
				}
				
				if(def.HighLevel) {
					count = h1.LocalDisenchantPoints - h2.LocalDisenchantPoints;
					if(count != 0) return count;
				}
			}

			return h1.Def.ID - h2.Def.ID;
		}
	}
}
