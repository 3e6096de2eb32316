using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// An achievement unlocks when the user's value of a stat compares with the required value as
	/// Comparison says. Its effect is then added to the campaign.
	/// </summary>
	public class AchievementDef : DataDef, IEffectSource, ICrusadersObject
	{
		public enum AchievementComparison
		{
			GreaterThanOrEqual,
			LessThan,
			Equal
		}

		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Graphic;
		public string EffectString = string.Empty;
		public string AchievementStatName = string.Empty;
		public double RequiredAchievementValue;
		public AchievementComparison Comparison = AchievementComparison.GreaterThanOrEqual;
		/// <summary>
		/// The special event this achievement belongs to, if any.
		/// </summary>
		public int? EventID;

		public AchievementDef() : base(null) { }

		public AchievementDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// "comparison" is one of "&gt;=", "&lt;" or "="; anything else is read as "&gt;=".
		/// </summary>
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
			if (data.ContainsKey("stat"))
				AchievementStatName = SafeRead.GetString(data, "stat");
			if (data.ContainsKey("value"))
				RequiredAchievementValue = SafeRead.Double(data, "value");
			if (data.ContainsKey("comparison"))
			{
				switch (SafeRead.GetString(data, "comparison"))
				{
					case "<":
						Comparison = AchievementComparison.LessThan;
						break;
					case "=":
						Comparison = AchievementComparison.Equal;
						break;
					default:
						Comparison = AchievementComparison.GreaterThanOrEqual;
						break;
				}
			}
			if (data.ContainsKey("event_id"))
				EventID = SafeRead.Int(data, "event_id");
		}

		public int? GetEventID()
		{
			return EventID;
		}
	}
}
