using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A map page of the top bar: its picture and the positions of its five area nodes, one for
	/// each level of a block of five.
	/// </summary>
	public class MapDef : DataDef
	{
		public string Name = string.Empty;
		public int GraphicID;
		public List<Vector2> MapNodes = new List<Vector2>();

		public MapDef() : base(null) { }

		public MapDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// "nodes" is a list of {"x", "y"} positions on the map picture.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("graphic_id"))
				GraphicID = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("nodes"))
			{
				MapNodes.Clear();
				foreach (Dictionary<string, object> node in SafeRead.ListDictStrObj(data, "nodes"))
				{
					MapNodes.Add(new Vector2((float)SafeRead.Double(node, "x"), (float)SafeRead.Double(node, "y")));
				}
			}
		}
	}
}
