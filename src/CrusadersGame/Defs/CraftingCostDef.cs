using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// What crafting something costs: an amount of each crafting material, by material id.
	/// </summary>
	public class CraftingCostDef : DataDef
	{
		public Dictionary<int, int> MaterialCosts = new Dictionary<int, int>();

		public CraftingCostDef() : base(null) { }

		public CraftingCostDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// "costs" maps material ids (as strings) to amounts.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("costs"))
			{
				MaterialCosts = new Dictionary<int, int>();
				Dictionary<string, object> costs = SafeRead.DictStrObj(data, "costs");
				foreach (string materialID in costs.Keys)
				{
					MaterialCosts[int.Parse(materialID)] = SafeRead.Int(costs, materialID);
				}
			}
		}

		/// <summary>
		/// Whether the user has enough of every material.
		/// </summary>
		public bool CanAfford(ActiveCampaignData activeCampaign)
		{
			return activeCampaign.UserData.CraftingHandler.CanAfford(this);
		}
	}
}
