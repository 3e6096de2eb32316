using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// One slot of a formation: where it stands, its column (0 is the front) and the slots next
	/// to it. Its id is its index in the formation, which FormationDef sets.
	/// </summary>
	public class FormationSlotDef : DataDef
	{
		public Vector2 Location;
		public int Column = -1;
		public List<int> Adjacent = new List<int>();

		public FormationSlotDef() : base(null) { }

		public FormationSlotDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public int SlotID
		{
			get { return ID; }
			set { ID = value; }
		}

		/// <summary>
		/// Reads "x", "y", "col" and "adj" (the ids of the slots next to it).
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("x") || data.ContainsKey("y"))
				Location = new Vector2(data.ContainsKey("x") ? (float)SafeRead.Double(data, "x") : 0f, data.ContainsKey("y") ? (float)SafeRead.Double(data, "y") : 0f);
			if (data.ContainsKey("col"))
				Column = SafeRead.Int(data, "col");
			if (data.ContainsKey("adj"))
				Adjacent = SafeRead.ListInt(data, "adj");
		}
	}
}
