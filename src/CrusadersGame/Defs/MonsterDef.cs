/*
 * Holds one monster type's definition. ReadData takes the base stats from top-level keys, and
 * ProcessProperties then turns the free-form Properties dictionary into typed flags and optional
 * values; a nullable field left null means its property was absent. The protects_other_monsters
 * property becomes an AdditionalMonsterEffects entry exposed through GetOtherMonsterEffects. Copy
 * shares its source's Properties dictionary and derives the property fields again from it.
 * StartModifyProperties gives an instance its own shallow copy of that dictionary, so later edits
 * do not reach other definitions that share it.
 */
using Engine.Data;
using Engine.Utilities;
using System.Collections.Generic;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
	public class MonsterDef : DataDef
	{
		public string Name = string.Empty;
		public int Graphic;
		
		public double HealthMultiplier = 1;
		public double GoldMultiplier = 1;
		public double Speed = 50;

		/// <summary>
		/// Read from the "health_multiplier" key inside properties, which is separate from the
		/// top-level key of the same name that feeds HealthMultiplier.
		/// </summary>
		public double AdditionalHealthMultiplier = 1;
		
		public double DamageMod = 1;	//attack multiplier
		
		public int Level;
		public bool Boss;
		public double Scale = 1;		// multiply the graphics
		public double SpeedScale = 1;
		
		public double AttackRange = 64;

		public double MaxHealth;
		
		public double Gold;
		public bool PowerBoosts;

		public double AttackDamage;

		public bool Indestructible;

		public bool IsProjectile;
		/// <summary>
		/// Starts true and becomes false only when blocks_spawns is present and false.
		/// </summary>
		public bool BlocksSpawns = true;

		/// <summary>
		/// Stays null when insta_kill is absent. A bool true becomes "hero", a bool false leaves it
		/// null, and any other value is read as a string.
		/// </summary>
		public string InstaKill;
		public bool InstaWipe;

		public bool DieAfterDamageHero;
		public int? DieAfterDamageGraphicID;

		public bool DiesAtFormation;

		public Dictionary<string, object> InstantDamage;

		public bool ClickDamageOnly;
        public bool StartClickDamageOnly;
		public bool StartInvisible;

		public double? OverrideHealth;

		public double? HealsMonstersPercent;
		public List<string> HealsMonstersTargets;

		/// <summary>
		/// Cleared at the start of every ProcessProperties call, so repeated calls do not pile up
		/// effects.
		/// </summary>
		private List<AdditionalMonsterEffects> otherMonsterEffects = new List<AdditionalMonsterEffects>();

		public bool RangedDamage;
		public int? RangedDamagedBullet;
		public bool RangedDamagedBulletFlip = false;

		public bool IsObjectiveGeneratedMonster = false;

		public bool IsQuestCollectMonster = false;

		public double? MaxPercentDamagePerSecond;

		public int? AdditionalOverlayGraphic;

		public Dictionary<string, object> Properties;
		
		public Dictionary<string, object> SpawnsOnDeath;

		public bool TreasureMonster;

		/// <summary>
		/// True while Properties may still be a dictionary shared with the loaded data or with a
		/// Copy's source.
		/// </summary>
		private bool hasOriginalProperties = true;

		public MonsterDef() : base(){}
		
		public MonsterDef( Dictionary<string, object> data ) : base()
		{
			if ( data != null )
				ReadData( data );
		}
		
		/// <summary>
		/// The name is passed through localization. When properties is absent, Properties becomes
		/// an empty dictionary, so ProcessProperties can test keys without a null check.
		/// </summary>
		public override void ReadData( Dictionary<string, object> data )
		{
			if ( data.ContainsKey( "id" ) )
				ID = SafeRead.Int( data, "id");
			if ( data.ContainsKey( "name" ) )
				Name = CrusadersGameDataSet.LocalizeString( SafeRead.GetString( data, "name" ) );
			if ( data.ContainsKey( "graphic_id" ) )
				Graphic = SafeRead.Int( data, "graphic_id");
		    if ( data.ContainsKey( "health_multiplier" ) )
				HealthMultiplier = SafeRead.Double( data, "health_multiplier" );
			if ( data.ContainsKey( "gold_multiplier" ) )
				GoldMultiplier = SafeRead.Double( data, "gold_multiplier" );
			
			if ( data.ContainsKey( "damage_mod" ) )
				DamageMod = SafeRead.Double( data, "damage_mod");
			if ( data.ContainsKey( "speed" ) )
				Speed = SafeRead.Double( data, "speed");
			if ( data.ContainsKey( "scale" ) )
				Scale = SafeRead.Double( data, "scale");

			if ( data.ContainsKey("properties") )
				Properties = SafeRead.DictStrObj( data, "properties" );
			else{
                Properties = new Dictionary<string, object>();
            }


			ProcessProperties();
		}

        /// <summary>
        /// Assigns only the fields whose keys are present. A field set by an earlier call keeps its
        /// value after its key is removed; the effects list is the exception, since it is rebuilt.
        /// </summary>
        public void ProcessProperties()
        {
            if (Properties.ContainsKey("power_boosts"))
                PowerBoosts = SafeRead.Bool(Properties, "power_boosts");

            if (Properties.ContainsKey("indestructible"))
                Indestructible = SafeRead.Bool(Properties, "indestructible");
            if (Properties.ContainsKey("blocks_spawns"))
                BlocksSpawns = SafeRead.Bool(Properties, "blocks_spawns");

            if (Properties.ContainsKey("insta_kill"))
            {
                // may be bool
                if (Properties["insta_kill"] is bool)
                {
                    if ((bool)Properties["insta_kill"])
                        InstaKill = "hero";
                }
                else
                    InstaKill = SafeRead.GetString(Properties, "insta_kill");
            }
            if (Properties.ContainsKey("instant_damage"))
                InstantDamage = SafeRead.DictStrObj(Properties, "instant_damage");
            // The key's presence alone sets this flag, whatever its value, even false.
            if (Properties.ContainsKey("insta_wipe"))
                InstaWipe = true;

            if (Properties.ContainsKey("die_after_damage_hero"))
                DieAfterDamageHero = SafeRead.Bool(Properties, "die_after_damage_hero");
            if (Properties.ContainsKey("die_after_damage_graphic_id"))
                DieAfterDamageGraphicID = SafeRead.Int(Properties, "die_after_damage_graphic_id");

            if (Properties.ContainsKey("dies_at_formation"))
                DiesAtFormation = SafeRead.Bool(Properties, "dies_at_formation");
            if (Properties.ContainsKey("is_projectile"))
                IsProjectile = SafeRead.Bool(Properties, "is_projectile");

            if (Properties.ContainsKey("click_only"))
                ClickDamageOnly = SafeRead.Bool(Properties, "click_only");
            if (Properties.ContainsKey("start_click_only"))
                StartClickDamageOnly = SafeRead.Bool(Properties, "start_click_only");

            if (Properties.ContainsKey("override_health"))
                OverrideHealth = SafeRead.Double(Properties, "override_health");
            if (Properties.ContainsKey("start_invisible"))
                StartInvisible = SafeRead.Bool(Properties, "start_invisible");

            otherMonsterEffects.Clear();
            if (Properties.ContainsKey("protects_other_monsters"))
            {
                otherMonsterEffects.Add(new MonsterEffectProtection(SafeRead.DictStrObj(Properties, "protects_other_monsters")));
            }

            // Any value sets RangedDamage. Only a dictionary value can also supply the bullet
            // graphic and the flip flag.
            if (Properties.ContainsKey("ranged_damage"))
            {
                RangedDamage = true;
                if (Properties["ranged_damage"] is Dictionary<string, object>)
                {
                    Dictionary<string, object> rangedDamage = SafeRead.DictStrObj(Properties, "ranged_damage");
                    if (rangedDamage.ContainsKey("bullet_graphic_id"))
                        RangedDamagedBullet = SafeRead.Int(rangedDamage, "bullet_graphic_id");
                    if (rangedDamage.ContainsKey("flip"))
                        RangedDamagedBulletFlip = SafeRead.Bool(rangedDamage, "flip");
                }
            }
            // The targets are read only when a heal percent is present. Without a list, they
            // default to "all_but_self".
            if (Properties.ContainsKey("heal_monsters_percent"))
            {
                HealsMonstersPercent = SafeRead.Double(Properties, "heal_monsters_percent");
                if (Properties.ContainsKey("heal_monsters_targets"))
                    HealsMonstersTargets = SafeRead.ListString(Properties, "heal_monsters_targets");
                else
                    HealsMonstersTargets = new List< string > { "all_but_self" };
            }

            if (Properties.ContainsKey("max_percent_damage_per_second"))
                MaxPercentDamagePerSecond = SafeRead.Double(Properties, "max_percent_damage_per_second");

            if (Properties.ContainsKey("health_multiplier"))
                AdditionalHealthMultiplier = SafeRead.Double(Properties, "health_multiplier");

            if (Properties.ContainsKey("additional_graphic"))
                AdditionalOverlayGraphic = SafeRead.Int(Properties, "additional_graphic");

			if(Properties.ContainsKey("spawns_monster_on_death"))
			{
				SpawnsOnDeath = SafeRead.DictStrObj(Properties, "spawns_monster_on_death");
			}
        }

        /// <summary>
        /// Returns the list itself, not a snapshot, so a later ProcessProperties call changes what
        /// callers enumerate.
        /// </summary>
        public IEnumerable< AdditionalMonsterEffects > GetOtherMonsterEffects()
        {
            return otherMonsterEffects;
        }

        /// <summary>
        /// Copies the dictionary only once; later calls do nothing. The copy is shallow, so nested
        /// values such as the instant_damage dictionary stay shared.
        /// </summary>
        public void StartModifyProperties()
        {
            if (hasOriginalProperties)
            {
                Properties = new Dictionary<string, object>(Properties);
                hasOriginalProperties = false;
            }
        }
		
		/// <summary>
		/// Copies the top-level stats and IsObjectiveGeneratedMonster, then runs ProcessProperties
		/// on the shared Properties to derive the property fields again. Fields such as Level,
		/// Boss, SpeedScale, AttackRange, IsQuestCollectMonster and TreasureMonster keep their
		/// defaults. The new instance starts with hasOriginalProperties true, so
		/// StartModifyProperties will still copy the dictionary before any edit.
		/// </summary>
		public MonsterDef Copy()
		{
			MonsterDef copy = new MonsterDef();
			copy.ID = ID;
			copy.Name = Name;
			copy.Graphic = Graphic;
			copy.HealthMultiplier = HealthMultiplier;
			copy.GoldMultiplier = GoldMultiplier;
			copy.DamageMod = DamageMod;
			copy.Speed = Speed;
			copy.Scale = Scale;
			copy.Properties = Properties;

            copy.IsObjectiveGeneratedMonster = IsObjectiveGeneratedMonster;
			
			copy.ProcessProperties();
			
			return copy;
		}
	}
}
