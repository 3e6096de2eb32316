using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A kind of chest: its name, picture, how many cards it holds and its details
	/// ("premium", "gold_is_quantum", "only_for_crusaders", ...).
	/// </summary>
	public class ChestTypeDef : DataDef
	{
		public string Name = string.Empty;
		public int GraphicID;
		/// <summary>
		/// Cards one chest of this kind gives.
		/// </summary>
		public int LootCount = 1;
		public Dictionary<string, object> Details = new Dictionary<string, object>();

		public ChestTypeDef() : base(null) { }

		public ChestTypeDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// Chests bought with rubies rather than found.
		/// </summary>
		public bool IsPremium
		{
			get { return Details.ContainsKey("premium") && SafeRead.Bool(Details, "premium"); }
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("graphic_id"))
				GraphicID = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("loot_count"))
				LootCount = SafeRead.Int(data, "loot_count");
			if (data.ContainsKey("details"))
				Details = SafeRead.DictStrObj(data, "details");
		}

		/// <summary>
		/// The heroes whose gear alone this chest gives, or null when it gives any hero's.
		/// </summary>
		public List<int> GetOnlyForCrusaders()
		{
			if (!Details.ContainsKey("only_for_crusaders"))
				return null;
			return SafeRead.ListInt(Details, "only_for_crusaders");
		}
	}
}
