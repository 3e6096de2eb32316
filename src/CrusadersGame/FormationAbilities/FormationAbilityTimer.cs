using System;
using Engine.Utilities;

using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities
{
	/// <summary>
	/// Runs a formation ability timer: once started, OnApplyEffects is called every time the
	/// timer's time passes, until it is stopped.
	/// </summary>
	public class FormationAbilityTimer
	{
		private CrusadersGameController controller;
		private FormationAbilityTimerInfo info;
		private SimpleTimer timer = new SimpleTimer();

		public Action OnApplyEffects;

		public FormationAbilityTimer(CrusadersGameController controller, FormationAbilityTimerInfo info)
		{
			this.controller = controller;
			this.info = info;
		}

		public bool Running
		{
			get { return timer.Active; }
		}

		public float TimeLeft
		{
			get { return timer.TimeLeft; }
		}

		/// <summary>
		/// Starting a running timer starts its countdown over.
		/// </summary>
		public void Go()
		{
			timer.Start(info.Time, TimerHit, true);
		}

		public void Stop()
		{
			timer.Stop();
		}

		private void TimerHit()
		{
			if (OnApplyEffects != null)
			{
				OnApplyEffects();
			}
		}
	}
}
