/*
 * Keeps the user's roster of heroes. ReadData builds one Hero per hero definition, indexes them by
 * id and by seat, and restores which hero sits in each seat and which hero fills each formation
 * slot. InitActive starts the shown-hero list at seat 1, places the saved formation into slots and
 * listens for max-level effects; gold and purchase events then reveal later seats. SetNewArea
 * applies rule-driven blocking, extra formation abilities and purchase limits, and records the
 * abilities per hero so they can be removed by type. ReadData must run before InitActive, because
 * InitActive reads heroesBySeat and initialFormation.
 */
using Engine;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using System.Diagnostics.CodeAnalysis;
using CrusadersGame.FormationAbilities;

// ReSharper disable once CheckNamespace
namespace CrusadersGame.User
{
	public class UserHeroHandler : UserDataHandler
	{
		#region Private constants
		/// <summary>
		/// Base level cap. The increase_max_crusader_level effects are combined with it additively,
		/// and maxHeroLevel holds it until UpdateMaxHeroLevel runs.
		/// </summary>
		private static readonly int MAX_HERO_LEVEL_BASE = 5000;
		#endregion
		
		#region Private members

		/// <summary>
		/// Hero definition ids indexed by formation slot, with -1 for an empty slot; ReadData fills
		/// it and InitActive consumes it.
		/// </summary>
		private List<int> initialFormation;
		/// <summary>
		/// Highest SeatID among hero definitions, set in Setup; seat reveal never goes past it.
		/// </summary>
		private int maxSeat = 1;
		private readonly Dictionary<int, Hero> heroesByID = new Dictionary<int, Hero>();
		private readonly List<Hero> heroes = new List<Hero>();

		/// <summary>
		/// All heroes sharing a seat. ReadData leaves each seat with an owned hero with exactly one
		/// owned hero marked InSeat, and GetHeroInSeat returns that hero.
		/// </summary>
		private readonly Dictionary<int, List<Hero>> heroesBySeat = new Dictionary<int, List<Hero>>();
		/// <summary>
		/// A missing key counts as not purchasable; UpdateFromGameRules stores only true entries,
		/// while SetNewArea stores both values.
		/// </summary>
		private readonly Dictionary<int, bool> allowHeroPurchase = new Dictionary<int, bool>();
		private readonly Dictionary<int, bool> allowUpgradePurchase = new Dictionary<int, bool>();

		protected DefBuffHandler<UpgradeDef> upgradeBuffs;

		/// <summary>
		/// Highest seat whose heroes are already in showHeroes; it only moves upward until
		/// InitActive resets it to 1.
		/// </summary>
		private int lastAvailableSeatID = 1;
		private readonly List<Hero> showHeroes = new List<Hero>();

		public bool AllHeroesAlive = true;

		private CrusadersGameController controller;
		#endregion

		#region Constructor
		public UserHeroHandler(UserData parentUser) : base(parentUser)
		{

		}
		#endregion

		#region Public properties
		public int MaxSeat
		{
			get { return maxSeat; }
		}
		public Dictionary<int, Hero> HeroesByID
		{
			get { return heroesByID; }
		}

		public List<Hero> Heroes
		{
			get { return heroes; }
		}

		public Dictionary<int, List<Hero>> HeroesBySeatID
		{
			get { return heroesBySeat; }
		}

		public DefBuffHandler<UpgradeDef> UpgradeBuffs
		{
			get { return upgradeBuffs; }
		}
		#endregion

		#region Public methods
		public bool CanPurchaseHero(int heroId)
		{
			return allowHeroPurchase.ContainsKey(heroId) && allowHeroPurchase[heroId];
		}

		public bool CanPurchaseUpgrade(int upgradeId)
		{
			return allowUpgradePurchase.ContainsKey(upgradeId) && allowUpgradePurchase[upgradeId];
		}

		public override void Setup()
		{
			// Enumerable.Max throws on an empty sequence, so at least one hero definition must
			// exist before Setup.
			maxSeat = CrusadersGameDataSet.Instance.HeroDefines.Max(def => def.SeatID);

			parentUser.ActiveCampaignData.EventDispatcher.HoardedGoldChanged += HoardedGoldChanged;
			parentUser.ActiveCampaignData.EventDispatcher.HeroPurchased += HeroPurchased;
		}

		public IEnumerable<Hero> ShowHeroes
		{
			get { return showHeroes; }
		}

		void HeroPurchased(ActiveCampaignData activeCampaign, Hero hero)
		{
			// Only buying the seated hero of the newest revealed seat can open another seat, so
			// purchases from earlier seats are ignored.
			if (hero.Def.SeatID != lastAvailableSeatID) return;
			UpdateAvailableHeroes(true);
		}

		void HoardedGoldChanged(ActiveCampaignData activeCampaign, double hoarded)
		{
			UpdateAvailableHeroes(true);
		}

		/// <summary>
		/// Reveals seats beyond lastAvailableSeatID, first by highest gold hoarded against a seat's
		/// level-0 cost, then one more seat if the last revealed seat's hero has been leveled;
		/// newly revealed heroes are appended to showHeroes.
		/// </summary>
		void UpdateAvailableHeroes(bool sendEvents)
		{
			if (lastAvailableSeatID >= maxSeat) 
				return;

			List<Hero> newHeroes = null;
			// Highest seat holding at least one owned hero; the scan below stops at the first
			// unaffordable seat at or past it.
			var maxWithOneOwned =
				heroesBySeat.Where(kvp => kvp.Value.Any(h => h.Owned))
					.Select(kvp => kvp.Key)
					.Max();

			// Unaffordable seats below maxWithOneOwned are skipped, not stopped at. Example: last
			// seat 1, maxWithOneOwned 4, seat 2 affordable, seat 3 not, seat 4 affordable: seats 2
			// and 4 are shown and lastAvailableSeatID becomes 4.
			for (int seat = lastAvailableSeatID + 1; seat <= maxSeat; seat++)
			{
				var hero = GetHeroInSeat(seat);
				if (hero != null && parentUser.StatHandler.HighestGoldHoarded >= hero.GetCostOfLevelUpAtLevel(0))
				{
					lastAvailableSeatID = seat;
					showHeroes.AddRange(heroesBySeat[seat]);
					if (newHeroes == null) newHeroes = new List<Hero>();
					newHeroes.AddRange(heroesBySeat[seat]);
				}
				else if (seat >= maxWithOneOwned)
				{
					break;
				}
			}

			// Opens one extra seat once the newest seat's seated hero has a level above 0 and the
			// next seat has an owned seated hero. Example: seat 2 hero at level 10 and seat 3
			// filled gives lastAvailableSeatID 3.
			var lastAccessibleHero = GetHeroInSeat(lastAvailableSeatID);
			if (lastAccessibleHero != null 
				&& lastAccessibleHero.Level > 0 
				&& lastAvailableSeatID < maxSeat
				&& GetHeroInSeat(lastAvailableSeatID + 1) != null)
			{
				lastAvailableSeatID++;
				showHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);
				if (newHeroes == null) newHeroes = new List<Hero>();
				newHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);
			}

			if (newHeroes != null)
			{
				// InitActive passes false, so the first reveal of a campaign fires no
				// AvailableHeroesChanged event.
				if (sendEvents) 
				{
					parentUser.ActiveCampaignData.EventDispatcher.FireAvailableHeroesChanged(newHeroes);					
				}
			}
		}

		/// <summary>
		/// Owned heroes at level 0 are not counted.
		/// </summary>
		public int GetPurchasedHeroCount()
		{
			int count = 0;

			for (int i = 0; i < Heroes.Count; i++)
			{
				Hero hero = Heroes[i];

				if (hero.Level > 0 && hero.Owned)
				{
					count++;
				}
			}

			return count;
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			// Created only once; ResetData clears it but keeps the instance.
			if (upgradeBuffs == null) upgradeBuffs = new DefBuffHandler<UpgradeDef>(parentUser.ActiveCampaignData, CrusadersGameDataSet.Instance.GetUpgradeDefByID);

			// Without a "heroes" key no Hero objects are built, and every lookup stays empty.
			if (!data.ContainsKey("heroes")) return;

			// One Hero is built per definition whether or not it was saved; a duplicate definition
			// id makes heroesByID.Add throw.
			foreach (HeroDef def in CrusadersGameDataSet.Instance.HeroDefines)
			{
				var hero = new Hero(parentUser.ActiveCampaignData, def);
				heroes.Add(hero);
				heroesByID.Add(def.ID, hero);


				int seatID = def.SeatID;
				if (!heroesBySeat.ContainsKey(seatID)) heroesBySeat.Add(seatID, new List<Hero>());
				heroesBySeat[seatID].Add(hero);
			}

			var heroesToRead = SafeRead.ListDictStrObj(data, "heroes");
			foreach (Dictionary<string, object> heroToRead in heroesToRead)
			{
				// A missing hero_id becomes -1 and is skipped, as are ids with no matching
				// definition.
				int id = !heroToRead.ContainsKey("hero_id") ? -1 : SafeRead.Int(heroToRead, "hero_id");

				if (id == -1) continue;
				if (heroesByID.ContainsKey(id))
				{
					Hero hero = heroesByID[id];
					hero.ReadUserData(heroToRead);
				}
			}

			foreach (var hero in heroes)
			{
				// Init runs only after all saved entries are read, with the time since the last
				// save truncated to a long.
				hero.Init((long)parentUser.UserLoadTimeSinceLastSave);
			}

			if (data.ContainsKey("formation"))
			{
				initialFormation = SafeRead.ListInt(data, "formation", null, true);
			}
			else
			{
				initialFormation = new List<int>();
			}

			// The list index is the slot id. Seating a formation hero unseats its seat-mates, so
			// when two entries share a seat, the later entry wins.
			for (int i = 0; i < initialFormation.Count; i++)
			{
				if (initialFormation[i] != -1 && heroesByID.ContainsKey(initialFormation[i]))
				{
					var hero = heroesByID[initialFormation[i]];
					hero.SetInitialSlotId(i);

					hero.InSeat = true;
					foreach (var heroInSeat in heroesBySeat[hero.Def.SeatID])
					{
						if (heroInSeat != hero)
						{
							heroInSeat.InSeat = false;
						}
					}
				}
			}

			// Make sure every seat with an owned hero has a hero in it
			foreach (var kvp in heroesBySeat)
			{
				var list = kvp.Value;
				bool found = false;
				foreach (var hero in list)
				{
					// Only a hero that is both seated and owned counts; a seated unowned hero
					// leaves the seat to be refilled below.
					if (hero.InSeat && hero.Owned) found = true;
				}

				// If no owned hero of a seat is seated, the first owned hero in the seat's list
				// becomes the only seated hero of that seat.
				if (!found)
				{
					var firstOwned = list.FirstOrDefault(hero => hero.Owned);
					if (firstOwned != null)
					{
						foreach (var hero in list) hero.InSeat = hero == firstOwned;
					}
				}
			}
		}

		/// <summary>
		/// Undoes InitActive: removes the effect callback, strips every rule-added formation
		/// ability, then removes each hero, leaving the loaded data intact.
		/// </summary>
		public override void ResetActive(CrusadersGameController controller)
		{
			parentUser.ActiveCampaignData.Effects.RemoveCallback("increase_max_crusader_level", MaxHeroLevelChanged);
			ClearAllAddedFormationAbilities();

			foreach (var hero in heroes)
			{
				hero.Remove();
			}
		}

		public override void ResetData()
		{
			heroes.Clear();
			heroesBySeat.Clear();
			heroesByID.Clear();
			upgradeBuffs.Clear();

			AllHeroesAlive = true;
		}

		/// <summary>
		/// Writes "heroes" only when at least one hero is dirty or includeAllData is set, and
		/// always writes "formation". Example: three slots with hero 12 in slot 1 give [-1, 12,
		/// -1], since unset array entries stay 0 and ids at or below 0 become -1. Dictionary.Add
		/// throws if either key is already present.
		/// </summary>
		public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
		{
			var savedHeroes = new List<Dictionary<string, object>>();

			var heroesToSave = heroes; 
			var formation = parentUser.ActiveCampaignData.GetFormationDef();
			int[] formationDefIds = new int[formation.Slots.Count];
			
			foreach (var hero in heroesToSave)
			{
				if (includeAllData || hero.SaveDataDirty)
				{
					savedHeroes.Add(hero.GetSaveData());
				}

				// A negative SlotID means the hero is not in the formation.
				if (hero.SlotID >= 0)
				{
					formationDefIds[hero.SlotID] = hero.Def.ID;
				}
			}

			if (savedHeroes.Count > 0)
			{
				allData.Add("heroes", savedHeroes);
			}

			var savedFormation = new List<int>();
			for (int i = 0; i < formationDefIds.Length; i++)
			{
				savedFormation.Add(formationDefIds[i] <= 0 ? -1 : formationDefIds[i]);
			}

			allData.Add("formation", savedFormation);
		}
		#endregion

		#region Public API
		public Hero GetHeroByID(int heroID)
		{
			return heroesByID.ContainsKey(heroID) ? heroesByID[heroID] : null;
		}

		public List<Hero> GetHeroesBySeatID(int seatID)
		{
			// An unknown seat gets a new empty list that is not stored, so adding to it has no
			// effect on the handler.
			return heroesBySeat.ContainsKey(seatID) ? heroesBySeat[seatID] : new List<Hero>();
		}
		/// <summary>
		/// Returns the first owned hero marked InSeat, or null when the seat is unknown or has
		/// none.
		/// </summary>
		public Hero GetHeroInSeat(int seatID)
		{
			if (heroesBySeat.ContainsKey(seatID))
			{
				foreach (var hero in heroesBySeat[seatID])
				{
					if (hero.InSeat && hero.Owned)
						return hero;
				}
			}
			return null;
		}

		public void MarkAsDirty()
		{
			parentUser.isDirty = true;
		}

		/// <summary>
		/// Clearing the flags makes the next incremental save include only heroes changed after
		/// this save.
		/// </summary>
		public override void SaveFinished(Dictionary<string, object> details)
		{
			foreach (var hero in heroes)
			{
				hero.SaveDataDirty = false;
			}
		}

		public Hero GetHeroBySlotID(int slotId)
		{
			// List.Find returns null when no hero has that slot.
			return Heroes.Find(hero => hero.SlotID == slotId);
		}
		#endregion

		#region Active Campaign API
		public override void InitActive(CrusadersGameController controller)
		{
			this.controller = controller;

			showHeroes.Clear();
			lastAvailableSeatID = 1;
			// Seat 1 is always shown first and must exist in heroesBySeat.
			showHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);

			// Runs after showHeroes is seeded, so later seats are revealed from seat 1 onward.
			UpdateAvailableHeroes(false);

			foreach(var hero in heroesByID.Values)
			{
				hero.InitActive(controller);
			}

			for (int i = 0; i < initialFormation.Count; i++)
			{
				int id = initialFormation[i];
				if (id != -1 && HeroesByID.ContainsKey(id))
				{
					// Each saved slot index is filled directly with its hero.
					controller.Formation.Slots[i].Init(HeroesByID[id]);
				}				
			}

			// The callback is added first and the cap computed right away, so the current effects
			// are reflected before any change fires.
			parentUser.ActiveCampaignData.Effects.AddCallback("increase_max_crusader_level", MaxHeroLevelChanged);
			UpdateMaxHeroLevel();
		}
		#endregion

		#region Upgrades API
		public double GetCurrentUpgradeBonus(int id)
		{
			// Reads the buff_upgrade effect from the buffs registered against this upgrade id.
			var allEffectSources = upgradeBuffs.GetEffectsByDefID(id, true);
			var bonus =
				allEffectSources.Effects.GetEffectValue("buff_upgrade", 1, new EffectQueryParams(null, false));

			return bonus;
		}
		#endregion

		#region Abilities API
		/// <summary>
		/// Only heroes with a level above 0 contribute their purchased ability ids.
		/// </summary>
		public int GetTotalPurchasedAbilities()
		{
			int total = 0;

			foreach (var hero in heroes)
			{
				if (hero.Level > 0)
				{
					total += hero.PurchasedAbilityDefIDs.Count;
				}
			}

			return total;
		}
		#endregion
	
		#region Blocked Heroes API

		/// <summary>
		/// Tags each added ability with its rule source, so one source can be removed without
		/// touching the other.
		/// </summary>
		enum AddedFormationAbilityType
		{
			SeatFormationAbility,
			BlockedHeroFormationAbility
		}

		struct AddedFormationAbility
		{
			public FormationAbility Ability;
			public AddedFormationAbilityType Type;
		}

		/// <summary>
		/// Keyed by hero definition id; clearing empties the lists but keeps the keys.
		/// </summary>
		readonly Dictionary<int, List<AddedFormationAbility>> addedFormationAbilitiesByHero = new Dictionary<int, List<AddedFormationAbility>>();

		/// <summary>
		/// Three rule sets act independently, each only when SetNewAreaAndCheckForChange reports a
		/// change at the new area level.
		/// </summary>
		public void SetNewArea(AreaLevel areaLevel, CrusadersGameController controller)
		{
			var rules = parentUser.ActiveCampaignData.CurrentRules;

			if (rules.HeroesBlockedByArea != null && rules.HeroesBlockedByArea.SetNewAreaAndCheckForChange(areaLevel.Level))
			{
				foreach (var hero in heroes)
				{
					bool wasBlocked = hero.Blocked;
					bool isBlocked = false;
					if (rules.HeroesBlockedByArea.CurrentChange != null)
					{
						isBlocked = rules.HeroesBlockedByArea.CurrentChange.Seats.Contains(hero.Def.SeatID);
					}

					hero.UpdateBlocked(isBlocked, rules.HeroesBlockedByArea);

					// A fielded blocked hero loses its slot unless the rules allow blocked
					// crusaders to be fielded.
					if (hero.Blocked && !hero.Benched && !rules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
					{
						controller.Formation.Slots[hero.SlotID].Init(null);
					}
					
					// Abilities change only when the blocked state flips, so repeated area changes
					// do not add them twice.
					if (isBlocked != wasBlocked)
					{
						if (!isBlocked)
						{
							ClearAddedFormationAbilitiesForHero(hero, AddedFormationAbilityType.BlockedHeroFormationAbility);
						}
						else
						{
							foreach (int faID in rules.HeroesBlockedByArea.BlockedHeroFormationAbilities)
							{
								FormationAbilityDef def = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(faID);
								var ability = new FormationAbility(controller.Formation, parentUser.ActiveCampaignData, def);
								AddExtraFormationAbility(hero, ability, controller, AddedFormationAbilityType.BlockedHeroFormationAbility);
							}
						}
					}
				}
				parentUser.ActiveCampaignData.DisplayValuesUpdated(true, false);
			}

			if (rules.AddedSeatFormationAbilities != null && rules.AddedSeatFormationAbilities.SetNewAreaAndCheckForChange(areaLevel.Level))
			{
				// Seat abilities are rebuilt from scratch on every change of this rule.
				ClearAddedFormationAbilities(AddedFormationAbilityType.SeatFormationAbility);

				if (rules.AddedSeatFormationAbilities.CurrentChange != null)
				{
					var change = rules.AddedSeatFormationAbilities.CurrentChange;

					foreach (int seat in change.FormationAbilitiesBySeat.Keys)
					{
						foreach (Hero hero in HeroesBySeatID[seat])
						{
							foreach (int formAbilityId in change.FormationAbilitiesBySeat[seat])
							{
								AddHeroFormationAbility(hero, formAbilityId, rules.AddedSeatFormationAbilities.FromName);
							}
						}
					}

					// Tag matching includes dynamic tags; a hero matched by several expressions,
					// or by both a seat and a tag, gets each listed ability.
					foreach (string expression in change.FormationAbilitiesByTags.Keys)
					{
						foreach (Hero hero in heroes)
						{
							if (hero.ParseTagExpressionIncludingDynamicTags(expression, false))
							{
								foreach (int formAbilityId in change.FormationAbilitiesByTags[expression])
								{
									AddHeroFormationAbility(hero, formAbilityId, rules.AddedSeatFormationAbilities.FromName);
								}
							}
						}
					}
				}

				parentUser.ActiveCampaignData.DisplayValuesUpdated(true, false);
			}

			if (rules.OnlyAllowCrusaders != null && rules.OnlyAllowCrusaders.SetNewAreaAndCheckForChange(areaLevel.Level))
			{
				// Every hero starts allowed; with an active change a hero must match its tags or
				// ids, and the disallow lists override both.
				allowHeroPurchase.Clear();

				foreach (var heroDef in CrusadersGameDataSet.Instance.HeroDefines)
				{
					bool allowed = true;
					if (rules.OnlyAllowCrusaders.CurrentChange != null)
					{
						allowed = false;
						var change = rules.OnlyAllowCrusaders.CurrentChange;
						if (change.AllowedTags != null && heroDef.ParseTagExpression(change.AllowedTags, true))
						{
							allowed = true;
						}

						if (change.AllowedIDs != null && change.AllowedIDs.Contains(heroDef.ID))
						{
							allowed = true;
						}
					}

					if (rules.DisallowCrusaderTags != null && heroDef.ParseTagExpression(rules.DisallowCrusaderTags, false))
					{
						allowed = false;
					}

					if (rules.DisallowCrusaderIds != null && rules.DisallowCrusaderIds.Contains(heroDef.ID))
					{
						allowed = false;
					}

					allowHeroPurchase[heroDef.ID] = allowed;

					// A disallowed hero that is not benched is removed from its formation slot.
					if (!allowed)
					{
						var hero = GetHeroByID(heroDef.ID);
						if (!hero.Benched)
						{
							var slot = controller.Formation.Slots[hero.SlotID];
							slot.Init(null);
						}
					}
				}

				{
					// The hero info dialog is hidden, since the availability it displays may have
					// changed.
					var panel = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
					if (panel != null)
					{
						panel.Hide(false);
					}

					parentUser.ActiveCampaignData.EventDispatcher.FireHeroAvailabilityChanged();
					parentUser.ActiveCampaignData.DisplayValuesUpdated(true, false);
				}
			}
		}

		/// <summary>
		/// Uses the controller stored by InitActive. The portrait overlay added here is removed in
		/// ClearAddedFormationAbilitiesForHero, but only for seat-type abilities.
		/// </summary>
		void AddHeroFormationAbility(Hero hero, int formationAbilityId, string overrideFromName)
		{
			FormationAbilityDef def = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(formationAbilityId);
			var ability = new FormationAbility(controller.Formation, parentUser.ActiveCampaignData, def);

			if (overrideFromName != null) ability.OverrideOwnerName = overrideFromName;

			hero.AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(def.EffectGraphic), Hero.OverlayShowFlags.Portrait);
			AddExtraFormationAbility(hero, ability, controller, AddedFormationAbilityType.SeatFormationAbility);
		}

		void AddExtraFormationAbility(Hero hero, FormationAbility ability, CrusadersGameController controller, AddedFormationAbilityType type)
		{
			// The third argument is true when the hero is not benched.
			hero.AddFormationAbility(ability, controller.Formation, !hero.Benched);

			if (!addedFormationAbilitiesByHero.ContainsKey(hero.Def.ID))
			{
				addedFormationAbilitiesByHero[hero.Def.ID] = new List<AddedFormationAbility>();
			}

			addedFormationAbilitiesByHero[hero.Def.ID].Add(new AddedFormationAbility { Ability = ability, Type = type });
		}

		void ClearAllAddedFormationAbilities()
		{
			foreach (AddedFormationAbilityType type in Enum.GetValues(typeof(AddedFormationAbilityType)))
			{
				ClearAddedFormationAbilities(type);
			}
		}

		/// <summary>
		/// Only the stored lists change, not the dictionary's keys, so enumerating Keys here stays
		/// valid.
		/// </summary>
		void ClearAddedFormationAbilities(AddedFormationAbilityType type)
		{
			foreach (int heroID in addedFormationAbilitiesByHero.Keys)
			{
				ClearAddedFormationAbilitiesForHero(heroesByID[heroID], type);
			}
		}

		void ClearAddedFormationAbilitiesForHero(Hero hero, AddedFormationAbilityType type)
		{
			if (addedFormationAbilitiesByHero.ContainsKey(hero.Def.ID))
			{
				// Matches are collected first and removed after the loop, so the list is not
				// changed while it is being enumerated.
				var toRemove = new List<AddedFormationAbility>();
				foreach (var addedAbility in addedFormationAbilitiesByHero[hero.Def.ID])
				{
					if (addedAbility.Type == type)
					{
						toRemove.Add(addedAbility);
						hero.RemoveFormationAbility(addedAbility.Ability);

						if (addedAbility.Type == AddedFormationAbilityType.SeatFormationAbility)
						{
							hero.RemoveOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(addedAbility.Ability.Def.EffectGraphic), Hero.OverlayShowFlags.Portrait);
						}
					}
				}

				addedFormationAbilitiesByHero[hero.Def.ID].RemoveRange(toRemove);
			}
		}
		#endregion

		/// <summary>
		/// An upgrade starts from its default, EnabledUpgrades turns it on and DisabledUpgrades
		/// wins over both. Disallowed heroes get no entry at all, so CanPurchaseHero returns false
		/// for them.
		/// </summary>
		public void UpdateFromGameRules()
		{
			var rules = parentUser.ActiveCampaignData.CurrentRules;

			allowUpgradePurchase.Clear();
			foreach (var upgradeDef in CrusadersGameDataSet.Instance.UpgradeDefines)
			{
				bool enabled = upgradeDef.IsDefaultEnabled;

				if (rules.EnabledUpgrades.Contains(upgradeDef.ID))
				{
					enabled = true;
				}

				if (rules.DisabledUpgrades.Contains(upgradeDef.ID))
				{
					enabled = false;
				}

				allowUpgradePurchase[upgradeDef.ID] = enabled;
			}

			allowHeroPurchase.Clear();

			foreach (var heroDef in CrusadersGameDataSet.Instance.HeroDefines)
			{
				bool allowed = true;

				if (rules.DisallowCrusaderTags != null && heroDef.ParseTagExpression(rules.DisallowCrusaderTags, false))
				{
					allowed = false;
				}

				if (rules.DisallowCrusaderIds != null && rules.DisallowCrusaderIds.Contains(heroDef.ID))
				{
					allowed = false;
				}

				if (allowed)
				{
					allowHeroPurchase[heroDef.ID] = allowed;
				}
			}
		}

		/// <summary>
		/// Returns null when the definition or its hero is missing, or when the hero is benched.
		/// </summary>
		public FormationAbility GetActiveFormationAbility(int formationAbilityId)
		{
			FormationAbilityDef def = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(formationAbilityId);

			if (def != null)
			{
				Hero hero = GetHeroByID(def.HeroID);

				if (hero != null && !hero.Benched)
				{
					return hero.ActiveFormationAbilities.FirstOrDefault(fa => fa.Def.ID == formationAbilityId);
				}
			}
			return null;
		}

		/// <summary>
		/// A fielded hero is first removed from its slot, when a controller is set, and then
		/// injured for the given timer.
		/// </summary>
		public void InjureHero(Dictionary<string, object> action)
		{
			var id = SafeRead.Int(action, "hero_id");
			var time = SafeRead.Double(action, "timer");

			var hero = GetHeroByID(id);
			if (hero != null)
			{
				if (!hero.Benched && controller != null)
				{
					controller.Formation.Slots[hero.SlotID].Init(null);
				}

				hero.Injure(time);
			}
		}
		#region Effects
		/// <summary>
		/// Recomputes the cap, rechecks seat reveal, then notifies listeners.
		/// </summary>
		void MaxHeroLevelChanged(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
		{
			UpdateMaxHeroLevel();
			UpdateAvailableHeroes(true);

			parentUser.ActiveCampaignData.EventDispatcher.FireMaxHeroLevelChanged();
		}

		void UpdateMaxHeroLevel()
		{
			// Effects are combined additively with the base and the result is floored; for
			// example, effects adding 250 give a cap of 5250.
			maxHeroLevel = (int)Math.Floor(parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("increase_max_crusader_level", null, MAX_HERO_LEVEL_BASE,
						EffectCombineMode.Additive, new EffectQueryParams(controller, false)));
		}
		#endregion
		int maxHeroLevel = MAX_HERO_LEVEL_BASE;
		public int MaxHeroLevel
		{
			get
			{
				return maxHeroLevel;
			}
		}
	}
}
