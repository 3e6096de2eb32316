/*
 * Maps one sound record to a definition holding its ID, name, stream flag, pack and playback
 * volume, setting each field only when its key is present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
    public class SoundDef : DataDef
    {
        public string Name;
        public bool Stream;
        public int PackID;
        public double Volume;

        public SoundDef()
            : base(null)
        {
        }

        public SoundDef(Dictionary<string, object> details)
            : base(null)
        {
            if (details != null)
            {
                ReadData(details);
            }
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            if (details.ContainsKey("sound_id"))
                ID = SafeRead.Int(details, "sound_id");
            if (details.ContainsKey("name"))
                Name = SafeRead.GetString(details, "name");
            // Only the integer 1 turns streaming on.
            if (details.ContainsKey("stream"))
                Stream = SafeRead.Int(details, "stream") == 1;
            if (details.ContainsKey("pack_id"))
                PackID = SafeRead.Int(details, "pack_id");
            // vol is stored as a percentage and scaled to a fraction, so 50 gives 0.5. A missing
            // vol means full volume, 1.0, rather than keeping the previous value.
            if (details.ContainsKey("vol"))
                Volume = (SafeRead.Double(details, "vol")) / 100;
            else
                Volume = 1.0;

    }
    }
}
