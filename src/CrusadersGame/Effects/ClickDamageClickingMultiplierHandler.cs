using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "click_damage_clicking_multiplier": the effect's amount grows with the clicking speed; it
	/// is the base amount times the clicks of the last second, checked twice a second.
	/// </summary>
	public class ClickDamageClickingMultiplierHandler : ActiveEffectHandler
	{
		private const float CheckInterval = 0.5f;

		private Effect effect;
		private double baseAmount;
		private SimpleTimer timer = new SimpleTimer();

		public void Init(Effect effect)
		{
			this.effect = effect;
			this.baseAmount = effect.Amount;
		}

		protected override void AddEffect()
		{
			UpdateAmount();
			timer.Start(CheckInterval, UpdateAmount, true);
		}

		protected override void RemoveEffect()
		{
			timer.Stop();
			effect.SetAmount(baseAmount, false);
		}

		private void UpdateAmount()
		{
			double amount = baseAmount * controller.Area.ClickRate;
			if (amount != effect.Amount)
			{
				effect.Amount = amount;
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}
	}
}
