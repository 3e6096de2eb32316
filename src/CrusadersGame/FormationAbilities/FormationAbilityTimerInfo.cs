using System;
using System.Collections.Generic;
using Engine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities
{
	/// <summary>
	/// The repeating timer of a formation ability or of one of its effects, read from the "timer"
	/// key (seconds between applications). Without that key there is no timer.
	/// </summary>
	public class FormationAbilityTimerInfo
	{
		private FormationAbilityDef parentAbility;

		public float Time;

		public FormationAbilityTimerInfo(FormationAbilityDef parentAbility)
		{
			this.parentAbility = parentAbility;
		}

		public bool HasTimer
		{
			get { return Time > 0; }
		}

		public FormationAbilityDef ParentAbility
		{
			get { return parentAbility; }
		}

		public void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("timer"))
			{
				Time = (float)SafeRead.Double(data, "timer");
			}
		}

		/// <summary>
		/// The time between applications as text, e.g. "1m 30s".
		/// </summary>
		public string Describe(CrusadersGameController controller)
		{
			return Utils.FormatTime((long)Math.Round(Time));
		}
	}
}
