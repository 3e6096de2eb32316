using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "receive_self_healing": whenever the hero heals another hero, it heals itself by the
	/// effect's amount in percent of what it healed.
	/// </summary>
	public class ReceiveSelfHealingHandler : ActiveEffectHandler
	{
		private Hero hero;
		private Effect effect;

		public void Init(Hero hero, Effect effect)
		{
			this.hero = hero;
			this.effect = effect;
		}

		protected override void AddEffect()
		{
			hero.OnPerformedHeal += PerformedHeal;
		}

		protected override void RemoveEffect()
		{
			hero.OnPerformedHeal -= PerformedHeal;
		}

		private void PerformedHeal(Hero target, double triedAmount, double scaledAmount, double realAmount)
		{
			if (target == hero || hero.Benched || !hero.Alive || realAmount <= 0)
			{
				return;
			}

			double selfHeal = realAmount * effect.GetDefaultComputedAmount() / 100;
			controller.Formation.Slots[hero.SlotID].HealHero(selfHeal, effect.Source);
		}
	}
}
