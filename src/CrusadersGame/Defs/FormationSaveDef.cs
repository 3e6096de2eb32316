using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A formation the user saved for a campaign: its name and the hero in each slot.
	/// </summary>
	public class FormationSaveDef : DataDef
	{
		public string Name = string.Empty;
		/// <summary>
		/// Hero id by slot id.
		/// </summary>
		public Dictionary<int, int> HeroIDsBySlot = new Dictionary<int, int>();

		public FormationSaveDef() : base(null) { }

		public FormationSaveDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// Reads "id", "name" and "formation" (slot id, as a string, to hero id).
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = SafeRead.GetString(data, "name");
			if (data.ContainsKey("formation"))
			{
				HeroIDsBySlot = new Dictionary<int, int>();
				Dictionary<string, object> formation = SafeRead.DictStrObj(data, "formation");
				foreach (string slotID in formation.Keys)
				{
					HeroIDsBySlot[int.Parse(slotID)] = SafeRead.Int(formation, slotID);
				}
			}
		}

		/// <summary>
		/// The same shape ReadData reads.
		/// </summary>
		public Dictionary<string, object> GetSaveObject()
		{
			Dictionary<string, object> formation = new Dictionary<string, object>();
			foreach (KeyValuePair<int, int> slot in HeroIDsBySlot)
			{
				formation[slot.Key.ToString()] = slot.Value;
			}

			Dictionary<string, object> data = new Dictionary<string, object>();
			data["id"] = ID;
			data["name"] = Name;
			data["formation"] = formation;
			return data;
		}
	}
}
