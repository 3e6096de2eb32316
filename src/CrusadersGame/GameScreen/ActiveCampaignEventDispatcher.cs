using UnityEngine;

namespace CrusadersGame.GameScreen
{
	public class ActiveCampaignEventDispatcher
	{
		/// <summary>
		/// Every handler receives the campaign data this dispatcher was built with as its first
		/// argument. Only the extra arguments differ between events.
		/// </summary>
		public delegate void EventHandler(ActiveCampaignData e);
		/// <summary>
		/// C# allows the same delegate name with different numbers of type parameters, so
		/// EventHandler, EventHandler&lt;T&gt; and EventHandler&lt;T1, T2&gt; are distinct types
		/// chosen by arity.
		/// </summary>
		public delegate void EventHandler<T>(ActiveCampaignData e, T data);
	    public delegate void EventHandler<T1, T2>(ActiveCampaignData e, T1 data1, T2 data2);

		private ActiveCampaignData activeCampaignData;
		/// <summary>
		/// This is true only while FireHeroPreKilled is walking its listeners. While it is set, Add
		/// and Remove go into toAdd and toRemove instead of heroPreKilled.
		/// </summary>
		private bool inEventLoop;

		/// <summary>
		/// The data passed here is the object handed to every listener. It is not reassigned
		/// anywhere in this class, so FireActiveDataLoaded also delivers this same instance.
		/// </summary>
		public ActiveCampaignEventDispatcher(ActiveCampaignData activeCampaignData)
		{
			this.activeCampaignData = activeCampaignData;
		}

		//when new data is assigned
		public event EventHandler ActiveDataLoaded;
		
		public void FireActiveDataLoaded()
		{
		    // The null check is needed because a C# event with no subscribers is null, and
		    // invoking it would throw. Every Fire method below follows this pattern.
		    if (Active && ActiveDataLoaded != null) {
				ActiveDataLoaded(activeCampaignData);
		    }
		}
		
		//when gold has changed
		public event EventHandler<double> GoldChanged;
		
		public void FireGoldChanged(double amount)
		{
		    if (Active && GoldChanged != null) {
				GoldChanged(activeCampaignData, amount);
		    }
		}
		
		//when monster kills had resulted in gold being gained
		//gainedAtCurrentTime specifies whether the gold was gained from the monster being killed presently
		//or monsters that had already been killed and the accumulated gold was collected later
		public event EventHandler<double, bool> GoldGained;
		
		/// <summary>
		/// gainedAtCurrentTime is forwarded untouched. The distinction between gold gained now and
		/// gold collected later is left to the caller and the listeners.
		/// </summary>
		public void FireGoldGained(double amount, bool gainedAtCurrentTime)
		{
		    if (Active && GoldGained != null) {
				GoldGained(activeCampaignData, amount, gainedAtCurrentTime);
		    }
		}
		
		//when hoarded gold has changed
		public event EventHandler<double> HoardedGoldChanged;
		
		public void FireHoardedGoldChanged(double amount)
		{
		    if (Active && HoardedGoldChanged != null) {
				HoardedGoldChanged(activeCampaignData, amount);
		    }
		}
				
		//when hero dps has changed
		public event EventHandler<bool> DPSChanged;
		
		public void FireDPSChanged(bool countUpNumbers)
		{
		    if (Active && DPSChanged != null) {
				DPSChanged(activeCampaignData, countUpNumbers);
		    }
		}
				
		//when click damage has changed
		public event EventHandler ClickDamageChanged;
		
		public void FireClickDamageChanged()
		{
		    if (Active && ClickDamageChanged != null) {
				ClickDamageChanged(activeCampaignData);
		    }
		}
		
		//when crit chance has changed
		public event EventHandler CritChanceChanged;
		
		public void FireCritChanceChanged()
		{
		    if (Active && CritChanceChanged != null) {
				CritChanceChanged(activeCampaignData);
		    }
		}
		
		//when crit multiplier has changed
		public event EventHandler CritMultiplierChanged;
		
		public void FireCritMultiplierChanged()
		{
		    if (Active && CritMultiplierChanged != null) {
				CritMultiplierChanged(activeCampaignData);
		    }
		}
		
		//when gold multiplier has changed
		public event EventHandler GoldMultiplierChanged;
		
		public void FireGoldMultiplierChanged()
		{
		    if (Active && GoldMultiplierChanged != null) {
				GoldMultiplierChanged(activeCampaignData);
		    }
		}
		
		// These values are updated and used by Campaign UI scripts. 
		public event EventHandler DisplayValuesUpdated;
		
		public void FireDisplayValuesUpdated()
		{
		    if (Active && DisplayValuesUpdated != null) {
				DisplayValuesUpdated(activeCampaignData);
		    }
		}
		
		//when the area has changed
		public event EventHandler<AreaLevel> AreaChanged;
		
		public void FireAreaChanged(AreaLevel areaLevel)
		{
		    if (Active && AreaChanged != null) {
				AreaChanged(activeCampaignData, areaLevel);
		    }
		}
		
		//when the area has been completed
		public event EventHandler<AreaLevel, int> AreaCompleted;
		
		public void FireAreaCompleted(AreaLevel areaLevel, int unlockLevels)
		{
		    if (Active && AreaCompleted != null) {
				AreaCompleted(activeCampaignData, areaLevel, unlockLevels);
		    }
		}
		
		//when an area has been unlocked
		public event EventHandler<AreaLevel> AreaUnlocked;
		
		public void FireAreaUnlocked(AreaLevel areaLevel)
		{
		    if (Active && AreaUnlocked != null) {
				AreaUnlocked(activeCampaignData, areaLevel);
		    }
		}
		
		//when an area could not be completed in the time
		public event EventHandler<AreaLevel> AreaFailed;
		
		public void FireAreaFailed(AreaLevel areaLevel)
		{
		    if (Active && AreaFailed != null) {
				AreaFailed(activeCampaignData, areaLevel);
		    }
		}
		
		//when an area quest has been updated
		public event EventHandler<AreaLevel> AreaQuestUpdated;
		
		public void FireAreaQuestUpdated(AreaLevel areaLevel)
		{
		    if (Active && AreaQuestUpdated != null) {
				AreaQuestUpdated(activeCampaignData, areaLevel);
		    }
		}

		// when a monster has been killed
		public event EventHandler<CrusadersGame.Defs.MonsterDef, Monster.MonsterDamageType> MonsterKilled;

		public void FireMonsterKilled (CrusadersGame.Defs.MonsterDef monsterDef, Monster.MonsterDamageType damage)
		{
		    if (Active && MonsterKilled != null) {
				MonsterKilled(activeCampaignData, monsterDef, damage);
		    }
		}

		/// <summary>
		/// This carries the live Monster instance, whereas MonsterKilled carries only its
		/// MonsterDef. Listeners that need the instance must use this event.
		/// </summary>
		public event EventHandler<Monster, Monster.MonsterDamageType> EarlyMonsterKilled;

		public void FireEarlyMonsterKilled (Monster monster, Monster.MonsterDamageType damage)
		{
		    if (Active && EarlyMonsterKilled != null) {
				EarlyMonsterKilled(activeCampaignData, monster, damage);
		    }
		}

		public event EventHandler<int> MonsterExplosionKills;

		public void FireMonsterExplosionKills (int numKills)
		{
		    if (Active && MonsterExplosionKills != null) {
				MonsterExplosionKills(activeCampaignData, numKills);
		    }
		}

		// when a monster has been clicked
		public event EventHandler<CrusadersGame.Defs.MonsterDef> MonsterClicked;

		public void FireMonsterClicked (CrusadersGame.Defs.MonsterDef monsterDef)
		{
		    if (Active && MonsterClicked != null) {
				MonsterClicked(activeCampaignData, monsterDef);
		    }
		}

		// when a monster has been spawned
		public event EventHandler<CrusadersGame.Defs.MonsterDef> MonsterSpawned;

		public void FireMonsterSpawned (CrusadersGame.Defs.MonsterDef monsterDef)
		{
		    if (Active && MonsterSpawned != null) {
				MonsterSpawned(activeCampaignData, monsterDef);
		    }
		}
		
		// when the number on monsters on screen has changed (which usually means died or entered)
		public event EventHandler<int> MonsterOnScreen;
		
		public void FireMonsterOnScreen (int countMonstersOnScreen)
		{
		    if (Active && MonsterOnScreen != null) {
				MonsterOnScreen(activeCampaignData, countMonstersOnScreen);
		    }
		}

		// when the formation has resumed walking because their is no monster ahead of them
		public event EventHandler FormationResumedWalking;

		public void FireFormationResumedWalking ()
		{
		    if (Active && FormationResumedWalking != null) {
				FormationResumedWalking(activeCampaignData);
		    }
		}

		// when the number of formation attackers has changed
		public event EventHandler<int> FormationAttackersChanged; 

		public void FireFormationAttackersChanged (int numAttackers)
		{
		    if (Active && FormationAttackersChanged != null) {
				FormationAttackersChanged(activeCampaignData, numAttackers);
		    }
		}

		// when a formation hero is clicked
		public event EventHandler<Hero> FormationHeroClicked;
		
		public void FireFormationHeroClicked (Hero hero)
		{
		    if (Active && FormationHeroClicked != null) {
				FormationHeroClicked(activeCampaignData, hero);
		    }
		}
				
		public event EventHandler<Hero> HeroChanged;
		
		public void FireHeroChanged (Hero hero)
		{
		    if (Active && HeroChanged != null) {
				HeroChanged(activeCampaignData, hero);
		    }
		}
		
		public event EventHandler<Hero> HeroPurchased;
		
		public void FireHeroPurchased (Hero hero)
		{
		    if (Active && HeroPurchased != null) {
				HeroPurchased(activeCampaignData, hero);
		    }
		}
				
		public event EventHandler<System.Collections.Generic.List<Hero>> AvailableHeroesChanged;
		
		public void FireAvailableHeroesChanged(System.Collections.Generic.List<Hero> heroes)
		{
		    if (Active && AvailableHeroesChanged != null) {
				AvailableHeroesChanged(activeCampaignData, heroes);
		    }
		}
		
		/// <summary>
		/// These hold (priority, listener) pairs that were registered or unregistered while
		/// FireHeroPreKilled was iterating. They are applied once that pass completes.
		/// </summary>
		private System.Collections.Generic.HashSet<Engine.Utilities.Pair<int, EventHandler<Hero, bool>>> toAdd = new System.Collections.Generic.HashSet<Engine.Utilities.Pair<int, EventHandler<Hero, bool>>>();
		private System.Collections.Generic.HashSet<Engine.Utilities.Pair<int, EventHandler<Hero, bool>>> toRemove = new System.Collections.Generic.HashSet<Engine.Utilities.Pair<int, EventHandler<Hero, bool>>>();
		/// <summary>
		/// TreeDictionary keeps its keys sorted, so iteration visits lower priority values first.
		/// For example, listeners at priority 1 run before those at priority 5. Within one
		/// priority, the order follows the HashSet and is not fixed.
		/// </summary>
		private C5.TreeDictionary<int, System.Collections.Generic.HashSet<EventHandler<Hero, bool>>> heroPreKilled = new C5.TreeDictionary<int, System.Collections.Generic.HashSet<EventHandler<Hero, bool>>>();
		
		public void AddHeroPreKilledListener(int priority, EventHandler<Hero, bool> listener)
		{
			// Queueing is used during dispatch, because inserting into heroPreKilled here would
			// break the running enumeration.
			if(inEventLoop)
			{
				Engine.Utilities.Pair<int, EventHandler<Hero, bool>> pair = new Engine.Utilities.Pair<int, EventHandler<Hero, bool>>(priority, listener);
				// Removing a pending removal of the same pair means the later add wins. Without
				// this, the replay would add the listener and then remove it again.
				if(toRemove.Contains(pair))
					toRemove.Remove(pair);
				toAdd.Add(pair);
			}
			else
			{
				// The set for a priority is created on first use. Because it is a set, the same
				// listener added twice at one priority is stored once. The same listener at two
				// different priorities runs once for each.
				if(!heroPreKilled.Contains(priority))		
					heroPreKilled[priority] = new System.Collections.Generic.HashSet<EventHandler<Hero, bool>>();
				heroPreKilled[priority].Add(listener);
			}
		}
		
		public void RemoveHeroPreKilledListener(int priority, EventHandler<Hero, bool> listener)
		{
			// Mirrors the add path, so a remove during dispatch cancels a queued add of the same
			// pair.
			if(inEventLoop)
			{
				Engine.Utilities.Pair<int, EventHandler<Hero, bool>> pair = new Engine.Utilities.Pair<int, EventHandler<Hero, bool>>(priority, listener);
				if(toAdd.Contains(pair))
					toAdd.Remove(pair);
				toRemove.Add(pair);
			}
			else
			{
				// Removing from an unknown priority, or removing a listener that was never added,
				// does nothing. A priority whose set becomes empty stays in the dictionary, and
				// iteration simply finds no listeners there.
				if(heroPreKilled.Contains(priority))		
					heroPreKilled[priority].Remove(listener);
			}
		}
		
		/// <summary>
		/// This switch gates every Fire method that checks it, and it defaults to true. The four
		/// mission Fire methods do not read it, so they still notify listeners when it is false. It
		/// is read once at the start of each Fire call, so changing it from inside a listener does
		/// not stop the current dispatch.
		/// </summary>
		public bool Active = true;
		/// <summary>
		/// Runs the "hero about to die" listeners in ascending priority order. Each listener may
		/// revive the hero, and once one does, no further listener is called. While the loop runs,
		/// add and remove requests are queued rather than applied, because changing a HashSet or
		/// the C5 TreeDictionary during enumeration makes the enumerator throw.
		/// </summary>
		public void FireHeroPreKilled(Hero hero, bool canRevive)
		{
			if(Active)
			{
				inEventLoop = true;
				
				foreach(C5.KeyValuePair<int, System.Collections.Generic.HashSet<EventHandler<Hero, bool>>> pair in heroPreKilled)
					foreach(EventHandler<Hero, bool> del in pair.Value)
					{
						// This is checked before every listener, including the first. A hero that
						// is already alive on entry notifies no one, and a revive stops the
						// remaining listeners, even those at the same priority. This early exit
						// still resets the flag and applies the toAdd and toRemove queues below.
						if(hero.Alive) // revive was used
						{
							// The flag must be reset and the queues replayed, or every later add
							// and remove would keep going into the queues.
							goto ReplayQueues;
						}

						// canRevive is passed unchanged to every listener. Only the hero's Alive
						// state, read before each call, reflects what earlier listeners did.
						del(activeCampaignData, hero, canRevive);
					}
			
				// This is cleared before replaying the queues, so the Add and Remove calls below
				// change heroPreKilled directly instead of queueing themselves again.
				ReplayQueues:
				inEventLoop = false;

				// Adds are replayed before removes. Each queueing call cancels the opposite
				// pending entry for the same pair, so the most recent request for a pair decides
				// the outcome.
				foreach(Engine.Utilities.Pair<int, EventHandler<Hero, bool>> pair in toAdd)
					AddHeroPreKilledListener(pair.First, pair.Second);
				foreach(Engine.Utilities.Pair<int, EventHandler<Hero, bool>> pair in toRemove)
					RemoveHeroPreKilledListener(pair.First, pair.Second);
				// Both queues are emptied only after the replay. Clearing them first would drop
				// the changes made during the loop.
				toAdd.Clear();
				toRemove.Clear();
			}
		}
		
		//When a hero is killed
		public event EventHandler<Hero> HeroKilled;
		
		public void FireHeroKilled (Hero hero)
		{
		    if (Active && HeroKilled != null) {
				HeroKilled(activeCampaignData, hero);
		    }
		}
		
		//When a hero is revived
		public event EventHandler<Hero> HeroRevived;
		
		public void FireHeroRevived (Hero hero)
		{
		    if (Active && HeroRevived != null) {
				HeroRevived(activeCampaignData, hero);
		    }
		}
		
		//When a hero is no longer on the battlefield
		public event EventHandler<Hero> HeroBenched;
		
		public void FireHeroBenched (Hero hero)
		{
		    if (Active && HeroBenched != null) {
				HeroBenched(activeCampaignData, hero);
		    }
		}
		
		//When a hero is put back on the battlefield
		public event EventHandler<Hero> HeroUnbenched;
		
		public void FireHeroUnbenched (Hero hero)
		{
		    if (Active && HeroUnbenched != null) {
				HeroUnbenched(activeCampaignData, hero);
		    }
		}
		
		//When a hero is healed
		public event EventHandler<Hero, double> HeroHealed;
		
		public void FireHeroHealed (Hero hero, double amount)
		{
		    if (Active && HeroHealed != null) {
				HeroHealed(activeCampaignData, hero, amount);
		    }
		}
		
		//When a hero accumulated damage is more than 0
		public event EventHandler<Hero> HeroDamaged;
		
		public void FireHeroDamaged (Hero hero)
		{
		    if (Active && HeroDamaged != null) {
				HeroDamaged(activeCampaignData, hero);
		    }
		}
				        
		//When a hero gains xp.
		public event EventHandler<Hero> HeroXpGained;
		
		public void FireHeroXpGained (Hero hero)
		{
		    if (Active && HeroXpGained != null) {
				HeroXpGained(activeCampaignData, hero);
		    }
		}
				
		//When a hero gains levels
		public event EventHandler<Hero> HeroLeveled;
		
		public void FireHeroLeveled (Hero hero)
		{
		    if (Active && HeroLeveled != null) {
				HeroLeveled(activeCampaignData, hero);
		    }
		}
		
		//When a hero gains an enchantment
		public event EventHandler<Hero> HeroEnchanted;
		
		public void FireHeroEnchanted (Hero hero)
		{
		    if (Active && HeroEnchanted != null) {
				HeroEnchanted(activeCampaignData, hero);
		    }
		}
		
		//When a seat has been changed
		public event EventHandler<int> SeatChanged;
		
		public void FireSeatChanged (int seatId)
		{
		    if (Active && SeatChanged != null) {
				SeatChanged(activeCampaignData, seatId);
		    }
		}
		
		//When upgrade has been purchased for the first time
		public event EventHandler<CrusadersGame.Defs.UpgradeDef> UpgradePurchased;
		
		public void FireUpgradePurchased (CrusadersGame.Defs.UpgradeDef def)
		{
		    if (Active && UpgradePurchased != null) {
				UpgradePurchased(activeCampaignData, def);
		    }
		}
		
		//When upgrade has been unlocked for the first time
		public event EventHandler<CrusadersGame.Defs.UpgradeDef> UpgradeUnlocked;
		
		public void FireUpgradeUnlocked (CrusadersGame.Defs.UpgradeDef def)
		{
		    if (Active && UpgradeUnlocked != null) {
				UpgradeUnlocked(activeCampaignData, def);
		    }
		}
		
		//When an achievement is unlocked
		public event EventHandler<CrusadersGame.Defs.AchievementDef> AchievementUnlocked;
		
		public void FireAchievementUnlocked (CrusadersGame.Defs.AchievementDef def)
		{
		    if (Active && AchievementUnlocked != null) {
				AchievementUnlocked(activeCampaignData, def);
		    }
		}
		
		//When a campaign stat changes
		public event EventHandler<string > StatChanged;
		
		public void FireStatChanged (string statName)
		{
		    if (Active && StatChanged != null) {
				StatChanged(activeCampaignData, statName);
		    }
		}
		
		//When a daily quest is finished
		public event EventHandler<CrusadersGame.Defs.DailyQuestDef> DailyQuestFinished;
		
		public void FireDailyQuestFinished (CrusadersGame.Defs.DailyQuestDef def)
		{
		    if (Active && DailyQuestFinished != null) {
				DailyQuestFinished(activeCampaignData, def);
		    }
		}
		
		//When a Daily Quest Reward Bonus has changed
		public event EventHandler DailyQuestRewardsBonusChanged;
		
		public void FireDailyQuestRewardsBonusChanged ()
		{
		    if (Active && DailyQuestRewardsBonusChanged != null) {
				DailyQuestRewardsBonusChanged(activeCampaignData);
		    }
		}
				
		//When the amount of hero levels changes
		public event EventHandler<int > HeroLevelAmount;
				
		public void FireHeroLevelAmount (int levelAmount)
		{
		    if (Active && HeroLevelAmount != null) {
				HeroLevelAmount(activeCampaignData, levelAmount);
		    }
		}

		//When max level changed
		public event EventHandler MaxHeroLevelChanged;
		
		public void FireMaxHeroLevelChanged ()
		{
		    if (Active && MaxHeroLevelChanged != null) {
				MaxHeroLevelChanged(activeCampaignData);
		    }
		}
		
		//When a monster gives bonus gold
		public event EventHandler<int> GotMonsterBonusGoldPercent;
		
		/// <summary>
		/// The bonus is passed as a whole-number percent, for example 25 for a 25 percent bonus.
		/// </summary>
		public void FireGotMonsterBonusGoldPercent (int bonusPercent)
		{
		    if (Active && GotMonsterBonusGoldPercent != null) {
				GotMonsterBonusGoldPercent(activeCampaignData, bonusPercent);
		    }
		}
		
		//When a hero become available or unavailable
		public event EventHandler HeroAvailabilityChanged;
		
		public void FireHeroAvailabilityChanged ()
		{
		    if (Active && HeroAvailabilityChanged != null) {
				HeroAvailabilityChanged(activeCampaignData);
		    }
		}
		
		//When a hero becomes equipped or unequipped.
		public event EventHandler<Hero> HeroSlotChanged;

		//When a hero becomes equipped or unequipped. For the stats screen.
		public event EventHandler<Hero> Stats_HeroSlotChanged;

		/// <summary>
		/// Two separate events carry the same notification. The general one fires first, then the
		/// stats screen one. Each is null-checked on its own, so either may have no subscribers.
		/// </summary>
		public void FireHeroSlotChanged(Hero hero)
		{
			if(Active)
			{
				if(HeroSlotChanged != null)
			    	HeroSlotChanged(activeCampaignData, hero);
				if(Stats_HeroSlotChanged != null)
					Stats_HeroSlotChanged (activeCampaignData, hero);
			}
		}
		
		//When a hero has gained a tag
		//used when a heroic is upgraded at the drill sergeant or when an override is set
		public event EventHandler<Hero> HeroTagsChanged;
		
		public void FireHeroTagsChanged (Hero hero)
		{
		    if (Active && HeroTagsChanged != null) {
				HeroTagsChanged(activeCampaignData, hero);
		    }
		}
		
		//When the player picks up a Goober
		public event EventHandler<Goobers.GooberPayload.PayloadType> GooberPickedUp;
		
		public void FireGooberPickedUp (Goobers.GooberPayload.PayloadType type)
		{
		    if (Active && GooberPickedUp != null) {
				GooberPickedUp(activeCampaignData, type);
		    }
		}
		
		//When the an objective in the objective panel becomes available, is completed, or is no longer available
		public event EventHandler<CrusadersGame.Defs.ObjectiveDef> ObjectiveStatusChanged;
		
		//Call when an objective becomes available, is completed, or is no longer available
		public void FireObjectiveStatusChanged (CrusadersGame.Defs.ObjectiveDef objectiveDef)
		{
		    if (Active && ObjectiveStatusChanged != null) {
				ObjectiveStatusChanged(activeCampaignData, objectiveDef);
		    }
		}
		
		//when an ability becomes unlocked based on hero tags or is upgraded by the player
		//does not include duration and cooldown tracking
      	public event EventHandler<CrusadersGame.Defs.AbilityDef> AbilityChanged;
		
		public void FireAbilityChanged (CrusadersGame.Defs.AbilityDef abilityDef)
		{
		    if (Active && AbilityChanged != null) {
				AbilityChanged(activeCampaignData, abilityDef);
		    }
		}

		//when an ability first becomes unlocked
		public event EventHandler<CrusadersGame.Defs.AbilityDef> AbilityUnlocked;
		
		public void FireAbilityUnlocked (CrusadersGame.Defs.AbilityDef abilityDef)
		{
		    if (Active && AbilityUnlocked != null) {
				AbilityUnlocked(activeCampaignData, abilityDef);
		    }
		}
		
		//when an ability has it's duration and cooldown timers started
		public event EventHandler<CrusadersGame.Defs.AbilityDef> AbilityActivated;
		
		public void FireAbilityActivated (CrusadersGame.Defs.AbilityDef abilityDef)
		{
		    if (Active && AbilityActivated != null) {
				AbilityActivated(activeCampaignData, abilityDef);
		    }
		}
		
		//when an ability's cooldown has become 0 instantly without the duration ending
		public event EventHandler<CrusadersGame.Defs.AbilityDef> AbilityInstantCooldown;
		
		public void FireAbilityInstantCooldown (CrusadersGame.Defs.AbilityDef abilityDef)
		{
		    if (Active && AbilityInstantCooldown != null) {
				AbilityInstantCooldown(activeCampaignData, abilityDef);
		    }
		}
		
		//when a talent becomes activated
		public event EventHandler<CrusadersGame.Defs.TalentDef> TalentActivated;
		
		public void FireTalentActivated (CrusadersGame.Defs.TalentDef talentDef)
		{
		    if (Active && TalentActivated != null) {
				TalentActivated(activeCampaignData, talentDef);
		    }
		}
		
		//when a talent becomes deactivated
		public event EventHandler<CrusadersGame.Defs.TalentDef> TalentDeactivated;
		
		public void FireTalentDeactivated (CrusadersGame.Defs.TalentDef talentDef)
		{
		    if (Active && TalentDeactivated != null) {
				TalentDeactivated(activeCampaignData, talentDef);
		    }
		}

		//when a buff enters player inventory
		public event EventHandler<CrusadersGame.Defs.BuffDef> BuffInventoryChanged;
		
		public void FireBuffInventoryChanged (CrusadersGame.Defs.BuffDef def)
		{
		    if (Active && BuffInventoryChanged != null) {
				BuffInventoryChanged(activeCampaignData, def);
		    }
		}
		
		//when a buff becomes available to activate and is activated
		public event EventHandler<CrusadersGame.Defs.BuffDef> BuffActivated;
		
		public void FireBuffActivated (CrusadersGame.Defs.BuffDef def)
		{
		    if (Active && BuffActivated != null) {
				BuffActivated(activeCampaignData, def);
		    }
		}

		//when a talent adds or removes a level
		public event EventHandler<CrusadersGame.Defs.TalentDef> TalentLeveled;
		
		public void FireTalentLeveled (CrusadersGame.Defs.TalentDef talentDef)
		{
		    if (Active && TalentLeveled != null) {
				TalentLeveled(activeCampaignData, talentDef);
		    }
		}
		
		//When a talent feature (01-99) becomes active
		public event EventHandler<string> TalentFeatureActivated;
		
		public void FireTalentFeatureActivated (string feature)
		{
		    if (Active && TalentFeatureActivated != null) {
				TalentFeatureActivated(activeCampaignData, feature);
		    }
		}
		
		//When a talent feature (01-99) becomes deactivated
		public event EventHandler<string> TalentFeatureDeactivated;
		
		public void FireTalentFeatureDeactivated (string feature)
		{
		    if (Active && TalentFeatureDeactivated != null) {
				TalentFeatureDeactivated(activeCampaignData, feature);
		    }
		}
		
		/*
		 * PSYCHOTEXT - Short Circuit Description
		 * UNITY - Stands for upgradeable talent, which is the way I think of Unity internally when programming short circuit,
		 *             however "SHORT CIRCUIT" is displayed to the player and "upgradeable talent" isn't.
		 */
		//When unity ability's upgrade tags change
		public event EventHandler<Hero> ShortCircuitChanged;

		public void FireShortCircuitChanged (Hero hero)
		{
		    if (Active && ShortCircuitChanged != null) {
				ShortCircuitChanged(activeCampaignData, hero);
		    }
		}
		
		
		//When a formation ability is activated
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityActivated;
		
		public void FireFormationAbilityActivated (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityActivated != null) {
				FormationAbilityActivated(activeCampaignData, ability);
		    }
		}
		
		//When a formation ability is deactivated
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityDeactivated;
		
		public void FireFormationAbilityDeactivated (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityDeactivated != null) {
				FormationAbilityDeactivated(activeCampaignData, ability);
		    }
		}
		
		//When a targets heroes changes
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityTargetsChanged;
		
		public void FireFormationAbilityTargetsChanged (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityTargetsChanged != null) {
				FormationAbilityTargetsChanged(activeCampaignData, ability);
		    }
		}
		//When a formation ability's stacks change
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityStacksChanged;
		
		public void FireFormationAbilityStacksChanged (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityStacksChanged != null) {
				FormationAbilityStacksChanged(activeCampaignData, ability);
		    }
		}
		
		//When a formation ability's stacks reach their maximum
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityStacksMaxed;
		
		public void FireFormationAbilityStacksMaxed (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityStacksMaxed != null) {
				FormationAbilityStacksMaxed(activeCampaignData, ability);
		    }
		}
		
		//When a formation ability's stacks are lost
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityStacksLost;
		
		public void FireFormationAbilityStacksLost (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityStacksLost != null) {
				FormationAbilityStacksLost(activeCampaignData, ability);
		    }
		}
		//When a formation ability's bonus changes
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityBonusChanged;
		
		public void FireFormationAbilityBonusChanged (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityBonusChanged != null) {
				FormationAbilityBonusChanged(activeCampaignData, ability);
		    }
		}
		
		//When an instanced effect is added or removed
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityEffectAddedOrRemoved;
		
		public void FireFormationAbilityEffectAddedOrRemoved (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityEffectAddedOrRemoved != null) {
				FormationAbilityEffectAddedOrRemoved(activeCampaignData, ability);
		    }
		}
		
		public event EventHandler<CrusadersGame.FormationAbilities.FormationAbility> FormationAbilityApplyTimer;
		
		public void FireFormationAbilityApplyTimer (CrusadersGame.FormationAbilities.FormationAbility ability)
		{
		    if (Active && FormationAbilityApplyTimer != null) {
				FormationAbilityApplyTimer(activeCampaignData, ability);
		    }
		}
		
		//When a mission block is started
		public event EventHandler<CrusadersGame.Defs.MissionDef> MissionStarted;

		public void FireMissionStarted (CrusadersGame.Defs.MissionDef def)
		{
			// There is no Active check here, unlike most events. A mission start is delivered even
			// while the dispatcher is switched off. The same holds for MissionCompleted,
			// HeroSentOnMission and MissionDataUpdated.
			if (MissionStarted != null) {
				MissionStarted (activeCampaignData, def);
			}
		}

		//When a mission block is completed
		public event EventHandler<CrusadersGame.Defs.MissionDef> MissionCompleted;

		public void FireMissionCompleted (CrusadersGame.Defs.MissionDef def)
		{
			if (MissionCompleted != null) {
				MissionCompleted (activeCampaignData, def);
			}
		}
		//When a hero is sent on a mission
		public event EventHandler<Hero > HeroSentOnMission;

		public void FireHeroSentOnMission (Hero def)
		{
			if (HeroSentOnMission != null) {
				HeroSentOnMission (activeCampaignData, def);
			}
		}
		
		//When the mission data is updated
		public event EventHandler MissionDataUpdated;
		
		public void FireMissionDataUpdated ()
		{
		    if (MissionDataUpdated != null) {
				MissionDataUpdated(activeCampaignData);
		    }
		}
				
		/// <summary>
		/// The backing type is int, so Added is 0 and Removed is 1. Reordering the members would
		/// change those values for any code that stores or compares them as numbers.
		/// </summary>
		public enum EffectChangedType : int {
			Added,
			Removed
		}
		
		//When an effect is added or removed
		public event EventHandler<CrusadersGame.Effects.Effect, EffectChangedType> EffectChanged; 
		
		/// <summary>
		/// The same event reports both additions and removals, so listeners must branch on type.
		/// </summary>
		public void FireEffectChanged(CrusadersGame.Effects.Effect effect, EffectChangedType type)
		{
		    if (Active && EffectChanged != null) {
				EffectChanged(activeCampaignData, effect, type);
		    }
		}

		//When the same formation ability is applied again, but to a different hero
		public event EventHandler<CrusadersGame.Effects.IEffectSource, Hero> NewHeroUnderDuplicateFormationAbilities;
		
		public void FireNewHeroUnderDuplicateFormationAbilities (CrusadersGame.Effects.IEffectSource source, Hero hero)
		{
		    if (Active && NewHeroUnderDuplicateFormationAbilities != null) {
				NewHeroUnderDuplicateFormationAbilities(activeCampaignData, source, hero);
		    }
		}
		
		//When the karl knockback punt particle effect should fire
		public event EventHandler KarlPuntOneShot;
		
		public void FireKarlPuntOneShot ()
		{
		    if (Active && KarlPuntOneShot != null) {
				KarlPuntOneShot(activeCampaignData);
		    }
		}
		
	}
}
