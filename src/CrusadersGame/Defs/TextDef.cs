/*
 * Holds one text entry: a numeric ID, a lookup key and its contents. ReadData changes only the
 * fields whose keys appear, so missing keys keep their earlier values, which are null on a new
 * def.
 */
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	public class TextDef : DataDef
	{
		public string Key;
		public string Contents;

        public TextDef()
            : base(null)
        {
        }

		public TextDef(Dictionary<string, object> readFrom)
			: base(null)
		{
			if (readFrom != null)
			{
				ReadData(readFrom);
			}
		}

		public override void ReadData(Dictionary<string, object> readFrom)
		{
            if (readFrom.ContainsKey("id"))
                ID = SafeRead.Int(readFrom, "id");
			if (readFrom.ContainsKey("key"))
				Key = SafeRead.GetString(readFrom, "key");
			if (readFrom.ContainsKey("contents"))
				Contents = SafeRead.GetString(readFrom, "contents");
		}
	}
}
