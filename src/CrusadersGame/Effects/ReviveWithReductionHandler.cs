using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "revive_with_dps_reduction": the hero in the slot comes back to life each time it dies, up
	/// to the limit. NumDeaths counts the revives; amount functions turn it into the DPS
	/// reduction.
	/// </summary>
	public class ReviveWithReductionHandler : ActiveEffectHandler
	{
		private const int PreKilledPriority = 10;

		private Effect effect;
		private FormationSlot slot;
		private int limit;

		public int NumDeaths { get; private set; }

		public void Init(Effect effect, FormationSlot slot, int limit)
		{
			this.effect = effect;
			this.slot = slot;
			this.limit = limit;
		}

		protected override void AddEffect()
		{
			activeCampaign.EventDispatcher.AddHeroPreKilledListener(PreKilledPriority, HeroPreKilled);
		}

		protected override void RemoveEffect()
		{
			activeCampaign.EventDispatcher.RemoveHeroPreKilledListener(PreKilledPriority, HeroPreKilled);
		}

		private void HeroPreKilled(ActiveCampaignData e, Hero hero, bool canRevive)
		{
			if (!canRevive || slot == null || slot.GetHero() != hero || NumDeaths >= limit)
			{
				return;
			}

			NumDeaths++;
			slot.RestoreHeroHealth();
			effect.AmountUpdated();
			activeCampaign.DisplayValuesUpdated(true, false);
		}
	}
}
