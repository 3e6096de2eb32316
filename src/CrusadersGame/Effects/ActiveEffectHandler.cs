using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Game behaviour that an effect switches on while it is active (parrying, reviving, storms of
	/// flame, ...). Effects create one per type through GetActiveEffectHandler, call Init with
	/// their data and then Add; Remove switches it off again. Add and Remove only act once each, so
	/// a handler shared by several effects stays on until it is removed.
	/// </summary>
	public abstract class ActiveEffectHandler
	{
		protected CrusadersGameController controller;
		protected ActiveCampaignData activeCampaign;
		private bool added;

		public void Setup(CrusadersGameController controller)
		{
			this.controller = controller;
			this.activeCampaign = controller != null ? controller.ActiveCampaignData : null;
		}

		public bool IsAdded
		{
			get { return added; }
		}

		public void Add()
		{
			if (!added)
			{
				added = true;
				AddEffect();
			}
		}

		public void Remove()
		{
			if (added)
			{
				added = false;
				RemoveEffect();
			}
		}

		protected abstract void AddEffect();

		protected abstract void RemoveEffect();
	}
}
