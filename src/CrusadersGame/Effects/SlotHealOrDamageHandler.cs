using System;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// A timed action that heals or damages the hero in one formation slot by a share of that
	/// hero's maximum health each time it runs. Percent is a fraction: 0.05 with MaxHealth 500 is
	/// 25.
	/// </summary>
	public class SlotHealOrDamageHandler : FormationTimedAction
	{
		public enum Mode
		{
			Heal,
			Damage
		}

		private Mode mode;
		private IEffectSource source;
		private FormationSlot slot;
		private Func<double, double> percentModifier;

		public SlotHealOrDamageHandler(Mode mode, IEffectSource source, double percent, FormationSlot slot, Func<double, double> percentModifier)
		{
			this.Active = true;
			this.mode = mode;
			this.source = source;
			this.Percent = percent;
			this.slot = slot;
			this.percentModifier = percentModifier;
		}

		public double Percent { get; set; }

		/// <summary>
		/// Empty slots, escorts and dead heroes are skipped. Always returns true.
		/// </summary>
		public override bool Execute(CrusadersGameController controller)
		{
			if (slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive && slot.GetHero().MaxHealth != 0)
			{
				double percent = Percent;
				if (percentModifier != null)
				{
					percent = percentModifier(percent);
				}

				double amount = slot.GetHero().MaxHealth * percent;
				if (mode == Mode.Heal)
				{
					slot.HealHero(amount, source);
				}
				else
				{
					slot.DamageHero(amount, true);
				}
			}
			return true;
		}
	}
}
