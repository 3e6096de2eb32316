using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A crusader: its seat in the hero list, its cost and damage, its pictures and its tags.
	/// </summary>
	public class HeroDef : DataDef
	{
		/// <summary>
		/// Tags that describe what a hero is rather than what sets it apart, so they do not count
		/// as distinct tags.
		/// </summary>
		public static readonly HashSet<string> AutomaticTags = new HashSet<string> { "male", "female", "animal" };

		public string Name = string.Empty;
		public int Graphic;
		public int PortraitGraphic;
		public float PortraitOffsetY;
		/// <summary>
		/// Heroes in one seat take turns in the formation; the seat also orders the hero list.
		/// </summary>
		public int SeatID;
		/// <summary>
		/// Cost of the first level; each level after costs 7% more (Hero.GetCostOfLevelUpAtLevel).
		/// </summary>
		public double BaseCost;
		/// <summary>
		/// DPS and click damage each level adds.
		/// </summary>
		public double BaseDPS;
		public double BaseClickDamage;
		public HeroDamageType HeroDamage = HeroDamageType.DPS;
		public bool HasAttackAnimation;
		public HashSet<string> Tags = new HashSet<string>();

		public HeroDef() : base(null) { }

		public HeroDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public bool IsMale { get { return Tags.Contains("male"); } }
		public bool IsFemale { get { return Tags.Contains("female"); } }
		public bool IsAnimal { get { return Tags.Contains("animal"); } }

		/// <summary>
		/// "damage_type" is "dps", "click" or "all".
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("graphic_id"))
				Graphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("portrait_graphic_id"))
				PortraitGraphic = SafeRead.Int(data, "portrait_graphic_id");
			if (data.ContainsKey("portrait_offset_y"))
				PortraitOffsetY = (float)SafeRead.Double(data, "portrait_offset_y");
			if (data.ContainsKey("seat_id"))
				SeatID = SafeRead.Int(data, "seat_id");
			if (data.ContainsKey("base_cost"))
				BaseCost = SafeRead.Double(data, "base_cost");
			if (data.ContainsKey("base_dps"))
				BaseDPS = SafeRead.Double(data, "base_dps");
			if (data.ContainsKey("base_click_damage"))
				BaseClickDamage = SafeRead.Double(data, "base_click_damage");
			if (data.ContainsKey("damage_type"))
			{
				switch (SafeRead.GetString(data, "damage_type"))
				{
					case "click":
						HeroDamage = HeroDamageType.Click;
						break;
					case "all":
						HeroDamage = HeroDamageType.All;
						break;
					default:
						HeroDamage = HeroDamageType.DPS;
						break;
				}
			}
			if (data.ContainsKey("has_attack_animation"))
				HasAttackAnimation = SafeRead.Bool(data, "has_attack_animation");
			if (data.ContainsKey("tags"))
				Tags = new HashSet<string>(SafeRead.ListString(data, "tags"));
		}

		public double GetBaseDPSAtLevel(int level)
		{
			return BaseDPS * level;
		}

		public double GetBaseClickDamageAtLevel(int level)
		{
			return BaseClickDamage * level;
		}

		/// <summary>
		/// Whether the hero's own tags match a tag expression (see TagParser).
		/// </summary>
		public bool ParseTagExpression(string tagExpression, bool defaultVal)
		{
			return TagParser.Parse(tagExpression, Tags, defaultVal);
		}
	}
}
