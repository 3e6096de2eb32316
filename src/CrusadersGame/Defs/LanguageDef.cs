using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A language the server has the game's texts in; its id is what GameSettings.LanguageID
	/// holds.
	/// </summary>
	public class LanguageDef : DataDef
	{
		public string Name = string.Empty;
		public string Code = string.Empty;

		public LanguageDef() : base(null) { }

		public LanguageDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = SafeRead.GetString(data, "name");
			if (data.ContainsKey("code"))
				Code = SafeRead.GetString(data, "code");
		}
	}
}
