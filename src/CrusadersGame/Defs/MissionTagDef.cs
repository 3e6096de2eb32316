/*
 * Reads one mission tag definition from a dictionary, where every key is optional and an absent
 * key leaves its field unchanged.
 */
using UnityEngine;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	public class MissionTagDef : DataDef {
		public string Name;
		public string Tag;
		public int GraphicID;
		
		public Dictionary<string, object> Details;

		public MissionTagDef() : base(){}
		
		public MissionTagDef( Dictionary<string, object> details ) : base()
		{
			if ( details != null )
				ReadData( details );
		}
		
		/// <summary>
		/// The ID comes from "tag_id" here, not from "id" as in the other definitions.
		/// </summary>
		public override void ReadData( Dictionary<string, object> details )
		{
			if ( details.ContainsKey( "tag_id" ) )
				ID = SafeRead.Int( details, "tag_id");
			if ( details.ContainsKey( "tag" ) )
				Tag = SafeRead.GetString( details, "tag");
			if ( details.ContainsKey( "name" ) )
				Name = SafeRead.GetString( details, "name");
			if ( details.ContainsKey( "graphic_id" ) )
				GraphicID = SafeRead.Int( details, "graphic_id");
		}
	}
}
