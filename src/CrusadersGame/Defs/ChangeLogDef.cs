/*
 * Holds one changelog entry read from a string-keyed data dictionary. The constructor passes
 * non-null data to ReadData, which copies the id, version, timestamp, title and content one key at
 * a time. With null data, every field keeps its default.
 */
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// One changelog entry; keys that are absent leave the field defaults in place.
	/// </summary>
	public class ChangeLogDef : DataDef
	{
		public string Version = string.Empty;
		public int Timestamp;
		public string Title = string.Empty;
		public string Content = string.Empty;

		public ChangeLogDef() : base(null) { }

		public ChangeLogDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			// Version, title and content are stored exactly as read. Unlike the names and
			// descriptions in the other defs, they are not passed through LocalizeString.
			if (data.ContainsKey("version"))
				Version = SafeRead.GetString(data, "version");
			if (data.ContainsKey("timestamp"))
				Timestamp = SafeRead.Int(data, "timestamp");
			if (data.ContainsKey("title"))
				Title = SafeRead.GetString(data, "title");
			if (data.ContainsKey("content"))
				Content = SafeRead.GetString(data, "content");
		}
	}
}
