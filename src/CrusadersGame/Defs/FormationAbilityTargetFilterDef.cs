using System.Collections.Generic;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A filter on the targets of a formation ability effect: its "filter" type
	/// ("exclude_heroes", "by_tags", "has_formation_ability", ...) and its options.
	/// </summary>
	public class FormationAbilityTargetFilterDef
	{
		private Dictionary<string, object> data;

		public FormationAbilityTargetFilterDef(Dictionary<string, object> data)
		{
			this.data = data;
			FilterType = data.ContainsKey("filter") ? SafeRead.GetString(data, "filter") : null;
		}

		public string FilterType { get; private set; }

		public Dictionary<string, object> Data
		{
			get { return data; }
		}
	}
}
