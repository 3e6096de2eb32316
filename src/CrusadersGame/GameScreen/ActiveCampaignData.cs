/*
 * Tracks the running state of the active campaign: the game rules built from the objective, the
 * current and highest unlocked areas, gold, and combat stats derived from the effect system. Init
 * builds a fresh GameRules from the campaign's and then the objective's game changes and
 * subscribes to area completion. Clear reverses that subscription and drops rules and effects.
 * Stat recomputation is deferred: DisplayValuesUpdated raises a flag, and the next Update pushes
 * freshly calculated values through validating setters that fire dispatcher events. The class also
 * routes every added effect to the collections chosen by its def's owner kind, and estimates idle
 * DPS, kill rates and offline auto-progress.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.GameChanges;
using CrusadersGame.User;
using CrusadersGame.Effects;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Acts as both effect owner and effect source for campaign-wide effects, and forwards campaign
    /// state changes to listeners through its ActiveCampaignEventDispatcher.
    /// </summary>
    public class ActiveCampaignData : IEffectOwner, IEffectSource, ICrusadersObject
    {
        //================================================================================
        // Variables
        //================================================================================

        private static readonly double IdlingGoldFactor = 1.0;

        // Defines and restrictions for campaigns
        private CampaignDef campaignDef = null;
        private ObjectiveDef currentObjective;
        private GameRules currentRules = null;
        /// <summary>
        /// Starts at 1 and is set by Init; Clear sets it to -1, so a value of -1 means no campaign
        /// is loaded.
        /// </summary>
        private int currentAreaID = 1;
        /// <summary>
        /// Set only by Init and by its own property, never by the HighestAvailableAreaLevel setter,
        /// so it keeps the unlocked level as it was at load time.
        /// </summary>
        private int loadTimehighestAvailableAreaID = 1;
        /// <summary>
        /// The highest unlocked area. Writes through the property apply level-reduction rules,
        /// while Init and offline progress write the field directly and skip them.
        /// </summary>
        private int highestAvailableAreaID = 1;
        private AreaLevel currentArea;
        private ActiveCampaignEventDispatcher eventDispatcher = null;
        /// <summary>
        /// Buff source for formation-ability effects, looked up by def ID;
        /// DetermineCollectionOwners reaches it through DefEffectSource.
        /// </summary>
        protected DefBuffHandler<FormationAbilityDef> formationAbilityBuffs; 
        private ResurrectionHandler resurrectionHandler = new ResurrectionHandler();

        protected CrusadersGameController controller = null;

        private double goldMultiplier = 1.0;
        private double dps = 0.0;
        private double clickDamage = 0.0;
        /// <summary>
        /// Damage banked for clicks. AddStoredClick grows it, and ConsumeStoredClick drains it by
        /// the released percentage.
        /// </summary>
        private double storedClick = 0.0;
        /// <summary>
        /// Once a caller passes forceAnimateDPSValue, later DisplayValuesUpdated calls cannot
        /// change animateDPS until DoDisplayValuesUpdate clears this flag.
        /// </summary>
        private bool blockAnimateDPSChange = false;
        /// <summary>
        /// Matches what CalculateCritChance returns with no effects: a base of 1.0 percent divided
        /// by 100.
        /// </summary>
        private double critChance = 0.01;
        /// <summary>
        /// Matches the 2.0 base that CalculateCritMultiplier passes to the effect query.
        /// </summary>
        private double critMultiplier = 2.0;
        private bool animateDPS = true;

        /// <summary>
        /// Cached results of CalculateOfflineDPS, without and with buffs. Both are refreshed
        /// together when needsOfflineDPSUpdate is set.
        /// </summary>
        private double offlineDPS;
        private double offlineDPSWithBuffs;
        /// <summary>
        /// Set again after every display-value update, so the offline cache never outlives a stat
        /// recompute.
        /// </summary>
        private bool needsOfflineDPSUpdate = true;

        /// <summary>
        /// Starts true, so the first Update call computes every derived stat.
        /// </summary>
        private bool displayValuesNeedUpdate = true;

        /// <summary>
        /// The minimum number of seconds you will have to wait per level, when idling.
        /// </summary>
        public const double MinimumSecondsToFinishLevel = 40;
        
        //================================================================================
        // Accessors
        //================================================================================

        private EffectCollection effects;

        /// <summary>
        /// Changes only through SetGold, AddGold and SetGoldNoUpdates.
        /// </summary>
        private double gold = 0;
        
        /// <summary>
        /// The effect collection is given this object as both its owner and its source. Changes to
        /// the daily-quest ruby bonus key are forwarded as a dispatcher event, and
        /// formation-ability buffs resolve their defs by ID from the shared data set.
        /// </summary>
        public ActiveCampaignData()
        {
            this.eventDispatcher = new ActiveCampaignEventDispatcher(this);
            this.effects = new EffectCollection(this, this);

            effects.AddCallback("bonus_rubies_from_daily_quests", DailyQuestBonusEffectsChanged);

            this.formationAbilityBuffs = new DefBuffHandler<FormationAbilityDef>(this, CrusadersGameDataSet.Instance.GetFormationAbilityDefByID);
        }

        // Campaign Def
        public CampaignDef CampaignDef { get { return campaignDef; } }
        public ObjectiveDef CurrentObjective { get { return currentObjective; } }
        
        // Game Rules
        public GameRules CurrentRules
        {
            get { return this.currentRules; }
        }

        // Campaign Level
        public int CurrentAreaLevel
        {
            get { return this.currentAreaID; }
            set { this.currentAreaID = value; }
        }

        // Area Unlocked Level
        public int LoadTimeHighestAvailableAreaLevel { 
            get { return loadTimehighestAvailableAreaID; }
            set { loadTimehighestAvailableAreaID = value; }
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Level reductions run only when the value goes
        /// up and an objective is loaded. For example, going from 10 to 12 calls
        /// HighestUnlockedAreaIncreased(10, 12), while lowering the value only stores it.
        /// </summary>
        public int HighestAvailableAreaLevel
        {
            get { return this.highestAvailableAreaID; }
            set { 
                if( this.highestAvailableAreaID != value ) {
                    int old = this.highestAvailableAreaID;
                    bool increased = value > this.highestAvailableAreaID;
                    
                    this.highestAvailableAreaID = value;
                    
                    if( this.currentObjective != null && increased ) {
                        this.HighestUnlockedAreaIncreased( old, this.highestAvailableAreaID );
                    }
                }
            }
        }

        /// <summary>
        /// Removes the extra crusader levels the rule demands for the newly reached area. The
        /// amount is the difference between the cumulative removals at the new and old levels. For
        /// example, if the removal is 6 at area 12 and 5 at area 10, each owned hero loses 1 level,
        /// never dropping below 1. Expects currentRules to be set, which Init does.
        /// </summary>
        private void HighestUnlockedAreaIncreased( int oldAreaLevel, int newAreaLevel ) {
            if( this.currentRules.ReduceCrusaderLevelsByArea != null ) {
                int removedLevels = this.currentRules.ReduceCrusaderLevelsByArea.CalculateRemovedLevels( newAreaLevel ) -
                    this.currentRules.ReduceCrusaderLevelsByArea.CalculateRemovedLevels( oldAreaLevel );

                if( removedLevels != 0 ) {
                    foreach( Hero hero in HeroHandler.Heroes ) {
                        // Level 0 marks a hero that is not owned, so it is skipped and never
                        // raised to 1.
                        if( hero.Level != 0 ) {
                            int prevLevel = hero.Level;
                            hero.Level = System.Math.Max(1, hero.Level - removedLevels);

                            foreach( UpgradeDef upgrade in hero.AllUpgradesOrdered ) {
                                // Takes back only upgrades unlocked by the lost levels. For
                                // example, if a hero drops from 30 to 25, purchased upgrades
                                // requiring levels 26 to 30 are removed and one requiring 25
                                // stays.
                                if( upgrade.IsPurchased && upgrade.RequiredLevel > hero.Level && upgrade.RequiredLevel <= prevLevel ) {
                                    hero.RemoveUpgrade( upgrade, controller );
                                }
                            }
                        }
                    }

                    // Hero levels changed, so a recompute of DPS and the other stats is scheduled
                    // for the next Update.
                    this.DisplayValuesUpdated( true );
                }
            }
        }

        public AreaLevel CurrentArea
        {
            get { return currentArea; }
            set { currentArea = value; }
        }

        // User's heroes
        public UserHeroHandler HeroHandler
        {
            // Both accessors read the UserData singleton on each call rather than holding a
            // reference.
            get { return UserData.Instance.HeroHandler; }
        }
        
        // Player data
        public UserData UserData
        {
            get { return UserData.Instance; }
        }

        // Events for this campaign
        public ActiveCampaignEventDispatcher EventDispatcher
        {
            get { return this.eventDispatcher; }
        }

        public DefBuffHandler<FormationAbilityDef> FormationAbilityBuffs {
            get { return formationAbilityBuffs; }
        }
        
        public ResurrectionHandler ResurrectionHandler {
        	get { return resurrectionHandler; }
        }
        
        //================================================================================
        // Manipulators
        //================================================================================

        public void SetGameController(CrusadersGameController controller)
        {
            // The resurrection handler needs the controller. Init repeats this step when a
            // controller is already present, because Init clears the handler.
            this.controller = controller;
            this.resurrectionHandler.Init(controller);
        }
        
        // Call this to initialize this campaign with a new campaign def
        // and farthest campaign level
        public void Init(ObjectiveDef objectiveDef, int currentAreaID, int highestAvailableAreaID)
        {
            // A null objective returns early and leaves the previously loaded campaign state as it
            // was.
            if(objectiveDef == null)
            {
                return;
            }
            else
            {
                campaignDef = objectiveDef.CampaignDef;
                // Areas are reset before the new objective and area levels are applied to them.
                campaignDef.ResetAreas();
                currentObjective = objectiveDef;
            }

            loadTimehighestAvailableAreaID = highestAvailableAreaID;
            
            // Assigned to the field rather than the property, so loading a save does not trigger
            // level-reduction rules.
            this.highestAvailableAreaID = highestAvailableAreaID;

            this.currentRules = new GameRules();
            // Campaign game changes are read before the objective's changes, in that order, into a
            // fresh rules object.
            this.currentRules.ReadGameChanges( this.campaignDef.GameChanges, this.campaignDef.Name );
            this.currentRules.ReadGameChanges( objectiveDef.GameChanges, objectiveDef.Name );

            // Heroes are refreshed only after both sets of game changes are in the new rules.
            UserData.HeroHandler.UpdateFromGameRules();

            this.currentAreaID = currentAreaID;
            this.currentArea = this.campaignDef.GetAreaByLevel(this, this.currentAreaID);
            // Each Init adds one more AreaCompleted subscription and each Clear removes one, so
            // the two calls must be paired to avoid handling a completion twice.
            this.EventDispatcher.AreaCompleted += AreaCompleted;
            this.resurrectionHandler.Clear();
            
            if(controller != null) {
                this.resurrectionHandler.Init( controller );
            }
        }

        // Clears the campaign def
        public void Clear()
        {
            // Highest unlocked area, gold and stored click are left untouched here; only the
            // campaign, objective, rules, effects and formation buffs are dropped.
            campaignDef = null;
            currentObjective = null;
            this.EventDispatcher.AreaCompleted -= AreaCompleted;
            currentAreaID = -1;
            if( this.currentRules != null ) {
                this.currentRules.Clear();
                this.currentRules = null;
            }
            this.effects.ClearEffects();
            this.formationAbilityBuffs.Clear();
            
        }

        /// <summary>
        /// The new highest area is the completed level plus the levels it unlocks, so completing
        /// area 5 with 1 unlock gives 6. The assignment goes through the property, so level
        /// reductions apply.
        /// </summary>
        private void AreaCompleted(ActiveCampaignData e, AreaLevel area, int unlockedLevels) {
            this.HighestAvailableAreaLevel = area.Level + unlockedLevels;

            if(this.campaignDef != null) {
                // The unlock event fires even when the setter saw no change, for example on
                // replaying an already-passed area.
                eventDispatcher.FireAreaUnlocked(this.campaignDef.GetAreaByLevel(this, HighestAvailableAreaLevel));
            }
        }

        public FormationDef GetFormationDef()
        {
            // Returns the formation from the current rules; currentRules is null before Init and
            // after Clear.
            return currentRules.Formation;
        }

        //================================================================================
        // Interactors
        //================================================================================
        
        // Damage Per Second
        public double DPS
        {
            get { return dps; }
            // The value is stored only when it differs and passes Utils.IsNumberInvalid. An
            // invalid value is reported to UserData and the old DPS is kept. The change event
            // carries the current animateDPS flag.
            private set
            {
                if(dps != value)
                {
                    if (Utils.IsNumberInvalid(value))
                    {
                        CrusadersGame.User.UserData.Instance.BadValuesDetected();
                        return;
                    }
                    dps = value;

                    eventDispatcher.FireDPSChanged( animateDPS );
                }
            }
        }

        // Click Damage
        public double ClickDamage {
            get { return clickDamage; }
            // Follows the same pattern as DPS: invalid values are reported and dropped, and an
            // event fires only on a real change.
            private set {
                if (clickDamage != value) {
                    if (Utils.IsNumberInvalid(value)) {
                        CrusadersGame.User.UserData.Instance.BadValuesDetected();
                        return;
                    }
                    clickDamage = value;
                    eventDispatcher.FireClickDamageChanged();
                }
            }
        }

        public double StoredClick {
            get { return this.storedClick; }
        }

        /// <summary>
        /// Releases a share of the bank given by the released percentage. For example, 1000 stored
        /// with 25 percent released returns 250 and leaves 750. With no matching effect it returns
        /// 0.
        /// </summary>
        public double ConsumeStoredClick()
        {
            double amount = this.storedClick * this.GetPercentStoredCLKReleased();
            this.storedClick -= amount;

            return amount;
        }

        public void AddStoredClick( double amount ) {
            this.storedClick += amount;
        }

        public double GetPercentDPSStoredForCLK()
        {
            // The effect holds whole percents under its "stored" field, summed additively;
            // dividing by 100 gives a fraction.
            return this.effects.GetSingleEffectValue( "store_dps_for_clk_dmg", "stored", 0.0, EffectCombineMode.Additive, new EffectQueryParams( this.controller ) ) / 100.0;
        }

        public double GetPercentStoredCLKReleased()
        {
            return this.effects.GetSingleEffectValue( "store_dps_for_clk_dmg", "released", 0.0, EffectCombineMode.Additive, new EffectQueryParams( this.controller ) ) / 100.0;
        }
        
        // Gold Multiplier
        public double GoldMultiplier {
            get { return goldMultiplier; }
            // Gold multiplier, crit chance and crit multiplier each reject invalid numbers through
            // UserData.BadValuesDetected and fire their own change event only on a real change.
            set {
                if (goldMultiplier != value) {
                    if (Utils.IsNumberInvalid(value)) {
                        CrusadersGame.User.UserData.Instance.BadValuesDetected();
                        return;
                    }
                    goldMultiplier = value;
                    eventDispatcher.FireGoldMultiplierChanged();
                }
            }
        }

        // Crit Chance
        public double CritChance {
            get { return critChance; }
            set {
                if (critChance != value) {
                    if (Utils.IsNumberInvalid(value)) {
                        CrusadersGame.User.UserData.Instance.BadValuesDetected();
                        return;
                    }
                    critChance = value;
                    eventDispatcher.FireCritChanceChanged();
                }
            }
        }

        // Crit MUltiplier
        public double CritMultiplier {
            get { return critMultiplier; }
            set {
                if (critMultiplier != value) {
                    if (Utils.IsNumberInvalid(value)) {
                        CrusadersGame.User.UserData.Instance.BadValuesDetected();
                        return;
                    }
                    critMultiplier = value;
                    eventDispatcher.FireCritMultiplierChanged();
                }
            }
        }

        /// <summary>
        /// Runs the deferred recompute only when something has flagged it since the last run.
        /// </summary>
        public void Update(float timeElapsed)
        {
            if (displayValuesNeedUpdate)
            {
                DoDisplayValuesUpdate();
            }
        }

        /// <summary>
        /// Both variants are computed together on the first request after an invalidation, so
        /// asking for one also refreshes the other.
        /// </summary>
        public double GetOfflineDPS(bool includeBuffs)
        {
            if (needsOfflineDPSUpdate)
            {
                needsOfflineDPSUpdate = false;

                offlineDPS = CalculateOfflineDPS(false);
                offlineDPSWithBuffs = CalculateOfflineDPS(true);
            }

            return includeBuffs ? offlineDPSWithBuffs : offlineDPS;
        }

        /// <summary>
        /// Recomputes XP time, click damage, crit chance, crit multiplier and gold multiplier, then
        /// DPS last. Each value is assigned only when it changed, so each change event fires at
        /// most once.
        /// </summary>
        private void DoDisplayValuesUpdate()
        {
            UpdateXPTime();
            double cltD = CalculateClickDamage();
            if( cltD != clickDamage ) {
                this.ClickDamage = cltD;
            }

            double critC = CalculateCritChance();
            if( critC != critChance ) {
                this.CritChance = critC;
            }
            double critM = CalculateCritMultiplier();
            if( critM != critMultiplier ) {
                this.CritMultiplier = critM;
            }

            double glMulti = CalculateGoldMultiplier();
            if( glMulti != goldMultiplier ) {
                this.GoldMultiplier = glMulti;
            }

            double d = CalculateDPS();

            if(d != dps) {
                this.DPS = d;
            }

            // Marks offline DPS stale so the next offline query rebuilds it from the new hero
            // state.
            needsOfflineDPSUpdate = true;
            // The DPS change above has already used any non-animated setting; animation returns to
            // the default for the next change.
            animateDPS = true;

            eventDispatcher.FireDisplayValuesUpdated();

            // Both flags are cleared at the end, so a DisplayValuesUpdated call made during the
            // event handlers above is overwritten and has no effect.
            displayValuesNeedUpdate = false;
            blockAnimateDPSChange = false;
        }

        /// <summary>
        /// Only flags work for the next Update. For example, calling (false, true) and then (true)
        /// before that Update leaves animateDPS false, because the first call blocked further
        /// changes.
        /// </summary>
        public void DisplayValuesUpdated(bool animateDPS = true, bool forceAnimateDPSValue = false)
        {
            if(!this.blockAnimateDPSChange) {
                this.animateDPS = animateDPS;
                if( forceAnimateDPSValue ) {
                    this.blockAnimateDPSChange = true;
                }
            }
            
            displayValuesNeedUpdate = true;
        }

        public void ForceDisplayValuesUpdate() {
            this.DoDisplayValuesUpdate();
        }

        /// <summary>
        /// Every hero is marked for a DPS refresh before any hero's DPS is read and summed.
        /// </summary>
        private double CalculateDPS()
        {
            double totalDPS = 0;

            foreach (Hero hero in HeroHandler.HeroesByID.Values)
            {
                hero.SetNeedsDPSUpdate();
            }

            foreach( Hero hero in HeroHandler.HeroesByID.Values ) {
                totalDPS += hero.DPS;
            }

            return totalDPS;
        }

        /// <summary>
        /// Sums each hero's additive add_hero_percent_dps value. The optional filter is passed into
        /// the query, so callers can limit which effects count.
        /// </summary>
        public double CalculateAbsorbedDPS(System.Func<CrusadersGame.Effects.Effect, bool> filterFunc = null) {
             double totalDPS = 0;

            foreach( Hero hero in HeroHandler.HeroesByID.Values ) {
                totalDPS += hero.Effects.GetSingleEffectValue( "add_hero_percent_dps", null, 0.0, EffectCombineMode.Additive, new EffectQueryParams( this.controller, false, true, true, false, true, filterFunc ) );
            }

            return totalDPS;
        }

        /// <summary>
        /// The summed hero click damage is the base value that global_click_damage_mod then
        /// modifies.
        /// </summary>
        private double CalculateClickDamage() {
            double clkDmg = 0.0;
            
            foreach( Hero hero in HeroHandler.HeroesByID.Values ) {
                clkDmg += hero.ClickDamage;
            }
            
            clkDmg = this.effects.GetEffectValue("global_click_damage_mod", clkDmg, new EffectQueryParams(controller));
            
            return clkDmg;
        }

        private double CalculateCritChance()
        {
            // The effect works in percents from a base of 1.0, so no effects gives 0.01, and a
            // result of 5 gives 0.05.
            double critChance_ = effects.GetEffectValue("crit_chance_mod", 1.0, new EffectQueryParams(controller)) / 100.0f;
            return critChance_;
        }

        private double CalculateCritMultiplier()
        {
            double critMul_ = effects.GetEffectValue("crit_multiplier_mod", 2.0, new EffectQueryParams(controller));
            return critMul_;
        }
        
        /// <summary>
        /// For example, a Set value of 0.5 gives 1.5 whatever the gold effects are. With gold_mod
        /// at 3, a Multiplier of 2 gives 6 and a Divisor of 4 gives 0.75. Other adjustment types
        /// leave the effect result as it is.
        /// </summary>
        private double CalculateGoldMultiplier()
        {
            // A Set adjustment replaces the whole gold multiplier with 1 plus the value and
            // ignores gold effects; Multiplier and Divisor scale the effect result instead.
            if (currentRules.GoldBonusAdjustmentChange != null && currentRules.GoldBonusAdjustmentChange.Type == GameChanges.GameRules.GoldBonusAdjustment.AdjustmentType.Set)
            {
                return 1 + currentRules.GoldBonusAdjustmentChange.Value;
            }

            double goldMulti_ = Effects.GetEffectValue("gold_mod", 1.0, new EffectQueryParams(controller));
            
            if(currentRules.GoldBonusAdjustmentChange != null) {
                switch( currentRules.GoldBonusAdjustmentChange.Type ) {
                    case GameChanges.GameRules.GoldBonusAdjustment.AdjustmentType.Multiplier:
                    goldMulti_ *= currentRules.GoldBonusAdjustmentChange.Value;
                    break;
                    case GameChanges.GameRules.GoldBonusAdjustment.AdjustmentType.Divisor:
                    goldMulti_ /= currentRules.GoldBonusAdjustmentChange.Value;
                    break;
                }
            }
            
                
            return goldMulti_;
        }

        /// <summary>
        /// Defaults to 300, the same base that the xp_time_reduction query uses below.
        /// </summary>
        private int xpTime = 300;
        public int XPTime { get { return xpTime; } }
        private void UpdateXPTime() {
            // A fixed value from the rules wins outright. Otherwise the reduction effects are
            // combined multiplicatively against the base of 300 and rounded to the nearest
            // integer.
            if (currentRules.FixedXPMinutes != null) { xpTime = currentRules.FixedXPMinutes.Value; return; }
            xpTime = (int)System.Math.Round(effects.GetSingleEffectValue("xp_time_reduction", null, 5*60, EffectCombineMode.Multiplicative, new EffectQueryParams(controller)));
        }

        /// <summary>
        /// Sums each hero's DPS at its current level using offline stat parameters. Only
        /// includeBuffs varies between the two cached results.
        /// </summary>
        private double CalculateOfflineDPS(bool includeBuffs = false)
        {
            double totalDPS = 0;
            HeroStatParams heroStatParams = new HeroStatParams(true, false, true, includeBuffs, true);

            foreach (Hero hero in HeroHandler.HeroesByID.Values)
            {
                totalDPS += hero.GetDPSAtLevel(hero.Level, heroStatParams);
            }

            Debug.Log("OFFLINE DPS! ib? " + includeBuffs + " dps: " + totalDPS);

            return totalDPS;
        }

        public double CalculateOfflineGoldMultiplier(bool includeBuffs = false)
        {
            // Queries without a controller, using the same gold_mod key and base of 1.0 as the
            // live multiplier. Unlike CalculateGoldMultiplier, it does not apply the rules' gold
            // adjustment.
            EffectQueryParams eqp = new EffectQueryParams(null, true, includeBuffs, true, false, true);
            return this.Effects.GetEffectValue("gold_mod", 1.0, eqp);
        }
        
        /// <summary>
        /// Calculates the highest area in this campaign that the user can idle.
        /// Idling refers to when the user cannot kill a wave of monsters before the next wave spawns in.
        /// </summary>
        /// <param name="includeBuffs">if set to <c>true</c> [include buffs].</param>
        /// <returns>Returns the level of the highest area this player can idle on.</returns>
        public int CalculateHighestIdleArea(bool includeBuffs = true)
        {
            double dps = GetOfflineDPS(includeBuffs);

            if (CampaignDef == null)
                return 0;

            AreaLevel highestLevel = CampaignDef.GetAreaByLevel(this, HighestAvailableAreaLevel);
            if (highestLevel == null)
                return 0;

            for (AreaLevel area = highestLevel; area != null; area = area.PreviousArea)
            {
                int waveSize = area.GetAverageNumberOfMonstersPerWave();
                int entranceTime = (int)area.GetMonsterAverageTimeUntilAttack();

                double timeToKillWave = ((area.GetAverageMonsterHealth() / dps) * waveSize);

                if (timeToKillWave < area.SpawnTime)
                {
                    return area.Level;
                }
            }

            return 1;
        }

        /// <summary>
        /// Calculates the kills per second while idling.
        /// </summary>
        /// <param name="area">The area to calculate the kills per second for.</param>
        /// <param name="includeBuffs">if set to <c>true</c> [include buffs].</param>
        /// <returns></returns>
        protected double CalculateKillsPerSecond(AreaLevel area, bool includeBuffs)
        {
            double dps = GetOfflineDPS(includeBuffs);

            int waveSize = area.GetAverageNumberOfMonstersPerWave();
            
            double timeToKillWave = (area.GetAverageMonsterHealth() / dps) * waveSize;
                        
            double timePerWave = (Monster.MONSTER_SPAWN_X_OFFSCREEN + Monster.MONSTER_TRANSITION_THRESHOLD) / Monster.BaseSpawnSpeed;
            double insideSpawndelay = Area.MonsterSpawnStaggerDelay;

            //what spawn on and off the screen
            double spawnWaveTime = timePerWave + (insideSpawndelay * (waveSize - 1));

            double totalWaveTime = timeToKillWave + spawnWaveTime;
            double killsPerSecond = waveSize / totalWaveTime;

            return killsPerSecond;
        }

        /// <summary>
        /// Calculates the bonus percent (0-100) for all idol gains from idols_multiplier_pre_boss.
        /// </summary>
        /// <returns></returns>
        public double CalculateBonusIdolPercentPreBoss() {
            // Subtracts the neutral 1.0 from the combined multiplier, so 1.25 yields 0.25 and no
            // effects yield 0.
            return effects.GetEffectValue("idols_multiplier_pre_boss", 1.0, new EffectQueryParams(controller)) - 1.0;
        }

        /// <summary>
        /// Calculates the bonus percent (0-100) for all idol gains from idols_multiplier_post_boss.
        /// </summary>
        /// <returns></returns>
        public double CalculateBonusIdolPercentPostBoss() {
            return effects.GetEffectValue("idols_multiplier_post_boss", 1.0, new EffectQueryParams(controller)) - 1.0;
        }

        /// <summary>
        /// Each effect carrying an "hours" field adds its computed amount scaled by the fraction of
        /// those hours passed since the last objective choice. That fraction is not capped at 1.
        /// For example, an amount of 50 over 10 hours with 5 hours passed adds 25, returned as
        /// 0.25. Time before the reference point counts as 0.
        /// </summary>
        public double CalculateIdolTimeBonus() {
            double total_pc = 0.0;
            IEnumerable<Effect> ets = effects.GetEffectsByKey("idol_time_multiplier", null);
            foreach( Effect et in ets ) {
                if( et.Data.ContainsKey( "hours" ) ) {
                    int hours = et.Data.Int( "hours" );
                    double est = et.GetDefaultComputedAmount();
                    double percent = (float)System.Math.Max(0, UserData.Instance.ServerReferenceTime - UserData.StatHandler.LastChooseObjectiveTime) / 3600.0f / (float)hours;
                    total_pc += est * percent;
                }
            }
            return total_pc/100.0;
        }


        /// <summary>
        /// Applies the same wave-versus-spawn-time test as CalculateHighestIdleArea, for a single
        /// area.
        /// </summary>
        protected bool CanIdle(AreaLevel area, bool includeBuffs)
        {
            double dps = GetOfflineDPS(includeBuffs);

            int waveSize = area.GetAverageNumberOfMonstersPerWave();
            int entranceTime = (int)area.GetMonsterAverageTimeUntilAttack();

            double timeToKillWave = ((area.GetAverageMonsterHealth() / dps) * waveSize);

            return timeToKillWave < area.SpawnTime;
        }

        /// <summary>
        /// Spends offline seconds climbing areas from the current one while each area can still be
        /// idled, and returns the seconds left over. Returns 0 at once when there is no current
        /// area or auto-progress is off, which means the caller treats all the time as spent.
        /// </summary>
        public double RunOfflineAutoProgressCurrentIdleArea(double seconds, bool includeBuffs = true)
        {
            if (!(CurrentArea != null && User.UserOptions.AutoProgress))
            {
                return 0;
            }

            double gold = 0;
            double offlineDPS = CalculateOfflineDPS(includeBuffs);
            double goldMultiplier = CalculateOfflineGoldMultiplier(includeBuffs);
            double goldRate = 0;
            int currentArea = CurrentArea.Level;
            int area = currentArea;
            
            AreaLevel areaDef = CampaignDef.GetAreaByLevel(this, area);

            while (seconds > 0)
            {
                areaDef = CampaignDef.GetAreaByLevel(this, area);
                // The first area that cannot be idled ends the climb. If the loop already moved
                // above the start, it steps back to the last area that could be idled.
                if (!CanIdle(areaDef, includeBuffs))
                {
                    if (area > currentArea)
                    {
                        area--;
                        areaDef = CampaignDef.GetAreaByLevel(this, area);
                    }
                    break;
                }
                
                double killsPerSecond = this.CalculateKillsPerSecond(areaDef, includeBuffs);

                double goldPerMonster = areaDef.MonsterGold * goldMultiplier;

                goldRate = (goldPerMonster * killsPerSecond) * IdlingGoldFactor;

                // Time per area is the kill goal over kills per second, rounded up, at least the
                // 40-second minimum and at most the seconds left. For example, a goal of 25 at 0.5
                // kills per second takes 50 seconds, while at 2 kills per second it is 13, raised
                // to 40.
                double secondsToFinishLevel = System.Math.Ceiling(currentRules.QuestKillGoal / killsPerSecond);
                secondsToFinishLevel = System.Math.Max(secondsToFinishLevel, MinimumSecondsToFinishLevel);
                secondsToFinishLevel = System.Math.Min(seconds, secondsToFinishLevel);

                gold += goldRate * secondsToFinishLevel;
                seconds -= secondsToFinishLevel;

                // Only a fully finished area moves the climb up. Level-reduction rules are applied
                // one area at a time, and the finished area, not the next one, is marked
                // quest-complete.
                if( seconds > 0 ) {
                    this.HighestUnlockedAreaIncreased( area, (area + 1) );
                    area++;
                    areaDef.SetQuestComplete();
                }
            }

            // When progress passed the starting area, the fields are written directly because
            // reductions were already applied step by step. Highest becomes the next area if the
            // last one was completed, and the current area moves to it. Boss chests are then
            // checked up to the level below.
            if(areaDef.Level > currentArea) {
                this.highestAvailableAreaID = areaDef.IsComplete ? areaDef.Level + 1 : areaDef.Level;
                this.currentArea = CampaignDef.GetAreaByLevel(this, this.highestAvailableAreaID);
                this.currentAreaID = this.highestAvailableAreaID;
                UnityEngine.Debug.LogWarning( "Checking for boss chests after up to level " + areaDef.Level );
                this.UserData.ChestHandler.CheckBossCompleteChest( this.highestAvailableAreaID - 1, this.UpdateOfflineChestsEarned );
            }

            return System.Math.Max(0, seconds);
        }

        /// <summary>
        /// Callback from the boss-chest check. It sums chest counts across all types to decide
        /// whether to show the indicator, and records and announces any bonus boss idols.
        /// </summary>
        private void UpdateOfflineChestsEarned(Dictionary<int, int> chestCounts, double bonusBossIdols, bool blockingChest ) {
            int chestCount = 0;
            foreach( var kvp in chestCounts ) {
                chestCount += kvp.Value;
            }
            if( chestCount > 0 ) {
                this.controller.GameScreen.UIController.BottomBar.ShowNewChestIndicator();
            }
            if( bonusBossIdols > 0 ) {
                this.UserData.ResetHandler.AddBonusBossIdols( bonusBossIdols );
                this.UserData.GameRef.GetGameScreen().UIController.NotificationManager.BonusBossTokensGainedNotification(bonusBossIdols);
            }
        }

        /// <summary>
        /// Uses the highest area that can be idled, raised to minLevel when that is higher;
        /// minLevel itself is at least 1. For example, monster gold of 10 with a multiplier of 2 at
        /// 0.5 kills per second gives 10 gold per second. Returns 0 with no current area or no area
        /// that can be idled.
        /// </summary>
        public double CalculateIdleGoldRate(int minLevel = 1, bool includeBuffs = true)
        {
            double offlineDPS = GetOfflineDPS(includeBuffs);

            double goldMultiplier = CalculateOfflineGoldMultiplier(includeBuffs);
            double goldRate = 0;
            
            if (CurrentArea == null)
            {
                return 0;
            }

            int highestArea = CalculateHighestIdleArea(includeBuffs);
            if (highestArea == 0)
            {
                return 0;
            }

            minLevel = System.Math.Max(1, minLevel);
            highestArea = System.Math.Max(minLevel, highestArea);

            AreaLevel areaDef = CampaignDef.GetAreaByLevel(this, highestArea);

            int waveSize = areaDef.GetAverageNumberOfMonstersPerWave();

            double timeToKillWave = ((areaDef.GetAverageMonsterHealth() / offlineDPS) * waveSize);

            // it takes a little while for the monsters to spawn in and move on screen
            double timePerMonster = (Monster.MONSTER_SPAWN_X_OFFSCREEN + Monster.MONSTER_TRANSITION_THRESHOLD) / Monster.BaseSpawnSpeed;
            double insideSpawndelay = Area.MonsterSpawnStaggerDelay;

            //what time does the monster spawn on and off the screen
            double spawnWaveTime = timePerMonster + (insideSpawndelay * (waveSize - 1));

            //the total time that this wave will last.
            double totalWaveTime = timeToKillWave + spawnWaveTime;

            //how many kills per second we will get
            double killsPerSecond = waveSize / totalWaveTime;
            
            //gold per monster killed.
            double goldPerMonster = areaDef.MonsterGold * goldMultiplier;

            //avg gold per second
            goldRate = (goldPerMonster * killsPerSecond) * IdlingGoldFactor;
            
            return goldRate;
        }

        public double CalculateGlobalDPSMultiplier() {
            return this.Effects.GetEffectValue("stat_global_dps_multiplier", 1.0, new EffectQueryParams( this.controller ) );
        }

        public double CalculateClickDamageFromDPSMod() {
            // The effect is stored as a whole percent and is returned as a fraction.
            return this.Effects.GetEffectValue("stat_global_click_damage_from_dps_mod", 0.0, new EffectQueryParams( this.controller ) ) / 100.0;
        }

        public double CalculateDamageToAllMonstersFromDPS() {
            return this.Effects.GetEffectValue("damage_to_all_monsters_mod", 0.0, new EffectQueryParams( this.controller ) ) / 100.0;
        }
        
        public double CalculateGlobalAbilityCooldownMod() {
            // Reads from the ability buff collection rather than this object's own effects.
            return this.UserData.AbilityHandler.AbilityBuffs.Effects.GetEffectValue("global_ability_cooldown_mod", 1.0, new EffectQueryParams( this.controller ) );
        }
        
        #region IEffectOwner

        public EffectCollection Effects {
            get { return this.effects; }
        }

        /// <summary>
        /// Refreshes the effect's amount, then adds it to every collection chosen for its owner
        /// kind. If no owners are found, the effect is left without a target.
        /// </summary>
        public void AddEffect( Effect effect, IEffectOwner owner )
        {
            effect.UpdateAmountIfNeeded();
            var owners = this.DetermineCollectionOwners( effect, owner );
            if(owners.Count() == 0) {
                return;
            }

            effect.Target = owner;

            int addCount = 0;

            // Records each collection that accepted the effect so RemoveEffect can later take it
            // out of all of them.
            foreach( IEffectOwner colOwner in owners ) {
                if( colOwner.Effects.AddEffect( effect, this.controller ) ) {
                    effect.Collections.Add( colOwner );
                                        
                    ++addCount;
                }
            }

            // The controller is set, the Added hook runs and the event fires only when at least
            // one collection accepted the effect.
            if( addCount > 0 ) {
                effect.SetController(controller);

                effect.Added();

                this.EventDispatcher.FireEffectChanged( effect, ActiveCampaignEventDispatcher.EffectChangedType.Added );
            }
        }

        /// <summary>
        /// Depends on the collections recorded by AddEffect. An effect whose Collections is null
        /// gets no Removed call and no event.
        /// </summary>
        public void RemoveEffect( Effect effect ) {
            // remove from all collections!
            if( effect.Collections != null ) {
                foreach( IEffectOwner colOwner in effect.Collections ) {
                    colOwner.Effects.RemoveEffect( effect );
                }
                
                effect.Removed();

                this.EventDispatcher.FireEffectChanged( effect, ActiveCampaignEventDispatcher.EffectChangedType.Removed );
            }
        }

        /// <summary>
        /// Maps def-based owner kinds to their buff sources; every other kind gets null.
        /// </summary>
        private IEffectTargetFromDefID DefEffectSource( EffectDef.EffectOwner owner ) {
            switch( owner ) {
                case Defs.EffectDef.EffectOwner.FormationAbility: return this.formationAbilityBuffs;
                case Defs.EffectDef.EffectOwner.Ability: return this.UserData.AbilityHandler.AbilityBuffs;
                case Defs.EffectDef.EffectOwner.Upgrade: return this.UserData.HeroHandler.UpgradeBuffs;
            }

            return null;
        }

        /// <summary>
        /// Chooses target collections by the def's owner kind. For def-based kinds, ForceTargetID
        /// takes priority over an "id" field, which takes priority over an "ids" list; with none of
        /// these, the whole buff source is the target.
        /// </summary>
        public IEnumerable<IEffectOwner> DetermineCollectionOwners( Effect effect, IEffectOwner target ) {
            var def = effect.Def.Owner;

            switch(def) {
                case Defs.EffectDef.EffectOwner.Global:
                    return this.ToSingleEnumerable<IEffectOwner>();
                case Defs.EffectDef.EffectOwner.FormationAbility:
                case Defs.EffectDef.EffectOwner.Ability:
                case Defs.EffectDef.EffectOwner.Upgrade:
                    var source = this.DefEffectSource( effect.Def.Owner );
                    if(effect.Def.ForceTargetID.HasValue) {
                        return source.GetEffectsByDefID( effect.Def.ForceTargetID.Value ).ToSingleEnumerable();
                    }
                    else if(effect.Data.ContainsKey("id")) {
                        return source.GetEffectsByDefID( effect.Data.Int("id") ).ToSingleEnumerable();
                    }
                    else if(effect.Data.ContainsKey("ids")) {
                        return effect.Data.ListInt("ids").Select( (id) => source.GetEffectsByDefID(id) );
                    }
                    
                    return source.ToSingleEnumerable();
                case Defs.EffectDef.EffectOwner.Hero:
                    // A hero effect goes to the hero named by "id", otherwise to the target if it
                    // is a hero. Failing both, the empty result makes AddEffect drop the effect.
                    if(effect.Data.ContainsKey("id")) {
                        return this.HeroHandler.GetHeroByID( effect.Data.Int("id") ).ToSingleEnumerable();
                    }
                    
                    if( target.IsThis<Hero>() ) {
                        return target.GetThisAs<Hero>().ToSingleEnumerable();
                    }
                    
                    return Enumerable.Empty<IEffectOwner>();
                case Defs.EffectDef.EffectOwner.AreaDefault:
                    // Monster targets keep the effect themselves; any other target routes it to
                    // the controller's current area.
                    if(target is Monster) {
                        return target.ToSingleEnumerable();
                    } else {
                        return this.controller.Area.ToSingleEnumerable();
                    }
                case Defs.EffectDef.EffectOwner.AllHeroes:
                    // Copies the current hero set, so heroes added later do not receive this
                    // effect.
                    List<IEffectOwner> heroIColO = new List<IEffectOwner>();
                    foreach( Hero hero in this.HeroHandler.Heroes ) { heroIColO.Add( hero ); }
                    return heroIColO;
                case Defs.EffectDef.EffectOwner.Resurrect:
                    return this.resurrectionHandler.ToSingleEnumerable();
                case Defs.EffectDef.EffectOwner.Auto:
                default:
                    return target.ToSingleEnumerable();
                    
            }
        }

        #endregion

        #region Gold

        public double Gold {
            get { return this.gold; }
        }
        
        /// <summary>
        /// Use this to set gold without firing update events.
        /// Only use for when you need to manually sort the order of gold change event dispatching!
        /// </summary>
        /// <param name="val"></param>
        public void SetGoldNoUpdates(double val) {
            this.gold = val;
        }

        /// <summary>
        /// Re-sends the current value through SetGold, so the GoldChanged event carries a delta of
        /// 0. This is the event half of a SetGoldNoUpdates call made earlier.
        /// </summary>
        public void UpdateGoldWithEvents() {
            this.SetGold( gold );
        }

        /// <summary>
        /// Fires GoldChanged with the difference from the old value even when that difference is 0;
        /// no validity check is made here.
        /// </summary>
        public void SetGold(double value) {
            double old = this.gold;
            this.gold = value;

            this.EventDispatcher.FireGoldChanged( value - old );
        }

        /// <summary>
        /// GoldChanged fires before GoldGained, so listeners of the second event already see the
        /// new total.
        /// </summary>
        public void AddGold(double amount, bool gainedAtCurrentTime = true) {
            SetGold(gold + amount);
            this.EventDispatcher.FireGoldGained( amount, gainedAtCurrentTime );
        }
        #endregion


        /// <summary>
        /// Returns whether or not the user's 5 slots are all populated with heroes.
        /// </summary>
        /// <returns><c>true</c> if all slots have heroes; otherwise, <c>false</c>.</returns>
        public bool GetIsFormationFull()
        {
            // No controller means false. A formation with no slots at all passes the loop and
            // returns true.
            if (controller != null)
            {
                foreach (FormationSlot slot in controller.Formation.Slots)
                {
                    if (!slot.HasHero)
                        return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any change event for the daily-quest ruby bonus key fires the dispatcher event; the
        /// callback's arguments are not inspected.
        /// </summary>
        private void DailyQuestBonusEffectsChanged( EffectCollection.EventCallbackType type, Effects.Effect effect, EffectCollection collection ) {
            EventDispatcher.FireDailyQuestRewardsBonusChanged();
        }
    }
}
