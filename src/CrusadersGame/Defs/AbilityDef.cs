using System;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.User;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// An ability that heroes unlock through an "unlock_ability" upgrade. The shared defs hold the
	/// definition; the user's copies (UserAbilityHandler) also carry cooldown and use count.
	/// </summary>
	public class AbilityDef : DataDef, IEffectSource, ICrusadersObject
	{
		public const int AbilityRoyalCommand = 1;
		public const int AbilityStormRider = 4;

		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Graphic;
		public string EffectString = string.Empty;
		/// <summary>
		/// Cooldown in seconds before any reduction.
		/// </summary>
		public int BaseCooldown;
		/// <summary>
		/// Duration in seconds; 0 means the ability acts at once.
		/// </summary>
		public double Duration;

		/// <summary>
		/// Heroes whose upgrades unlock this ability. Filled by UpgradeDef.AllDataLoaded.
		/// </summary>
		public List<int> HeroIDs = new List<int>();

		public int UseCount;
		public bool DataDirty;

		/// <summary>
		/// Time (seconds, Utils.NowTime) at which the cooldown ends.
		/// </summary>
		private long cooldownEnd;

		public AbilityDef() : base(null) { }

		public AbilityDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public bool IsInstant
		{
			get { return Duration <= 0; }
		}

		/// <summary>
		/// Seconds left until the ability can be used again; never below 0.
		/// </summary>
		public int CooldownRemaining
		{
			get { return (int)Math.Max(0, cooldownEnd - Utils.NowTime()); }
			set { cooldownEnd = Utils.NowTime() + (long)value; }
		}

		public bool Active
		{
			get { return UserData.Instance.AbilityHandler.AbilityActive(this); }
		}

		public bool Ready
		{
			get { return UserData.Instance.AbilityHandler.AbilityReady(this); }
		}

		public bool Available
		{
			get { return UserData.Instance.AbilityHandler.AbilityAvailable(this); }
		}

		public bool AbilityUnlockedButHeroBenched
		{
			get { return UserData.Instance.AbilityHandler.AbilityUnlockedButHeroBenched(this); }
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("description"))
				Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "description"));
			if (data.ContainsKey("graphic_id"))
				Graphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("effect"))
				EffectString = SafeRead.GetString(data, "effect");
			if (data.ContainsKey("cooldown"))
				BaseCooldown = SafeRead.Int(data, "cooldown");
			if (data.ContainsKey("duration"))
				Duration = SafeRead.Double(data, "duration");
		}

		/// <summary>
		/// Reads the user's saved state for this ability: cooldown left and times used.
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("cooldown_remaining"))
				CooldownRemaining = SafeRead.Int(data, "cooldown_remaining");
			if (data.ContainsKey("use_count"))
				UseCount = SafeRead.Int(data, "use_count");
		}

		public Dictionary<string, object> GetSaveData()
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["ability_id"] = ID;
			data["cooldown_remaining"] = CooldownRemaining;
			data["use_count"] = UseCount;
			return data;
		}

		/// <summary>
		/// The hero list is copied; cooldown and use count start fresh.
		/// </summary>
		public AbilityDef Copy()
		{
			AbilityDef ret = new AbilityDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.Description = Description;
			ret.Graphic = Graphic;
			ret.EffectString = EffectString;
			ret.BaseCooldown = BaseCooldown;
			ret.Duration = Duration;
			ret.HeroIDs = new List<int>(HeroIDs);
			return ret;
		}
	}
}
