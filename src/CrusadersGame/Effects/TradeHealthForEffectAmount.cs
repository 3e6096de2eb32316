using System;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "health_for_..._dps_multiplier_mult": the hero pays for its bonus with health. While it is
	/// fielded and alive it loses the given share of its maximum health every interval, but never
	/// its last point of health.
	/// </summary>
	public class TradeHealthForEffectAmount : ActiveEffectHandler
	{
		private IEffectSource source;
		private Hero hero;
		private double healthFraction;
		private double interval;
		private SimpleTimer timer = new SimpleTimer();

		public void Init(IEffectSource source, Hero hero, double healthFraction, double interval)
		{
			this.source = source;
			this.hero = hero;
			this.healthFraction = healthFraction;
			this.interval = interval;
		}

		protected override void AddEffect()
		{
			if (interval > 0)
			{
				timer.Start((float)interval, PayHealth, true);
			}
		}

		protected override void RemoveEffect()
		{
			timer.Stop();
		}

		private void PayHealth()
		{
			if (hero.Benched || !hero.Alive)
			{
				return;
			}

			double cost = Math.Min(hero.MaxHealth * healthFraction, hero.Health - 1);
			if (cost > 0)
			{
				controller.Formation.Slots[hero.SlotID].DamageHero(cost, true);
			}
		}
	}
}
