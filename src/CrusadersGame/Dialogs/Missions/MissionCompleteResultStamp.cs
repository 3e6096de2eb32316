using System;
using Engine.Display;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// The stamp slammed onto a completed mission: Success in green or Failed in red, drawn
    /// around its centre so the dialog can scale it in place.
    /// </summary>
    public class MissionCompleteResultStamp : Drawable
    {
        private Drawable stampText = new Drawable();

        public MissionCompleteResultStamp()
        {
            stampText.TextAreaWidth = 300;
            stampText.X = -150;
            stampText.Y = -25;
            addChild(stampText);
        }

        /// <summary>
        /// ready is called once the stamp can be shown.
        /// </summary>
        public void Init(bool successful, Action ready)
        {
            stampText.Tint = successful ? Color.green : Color.red;
            stampText.SetText(successful ? CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_result_success") : CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_result_failed"), "Grobold36", "center", 1f);
            if (ready != null)
            {
                ready();
            }
        }
    }
}
