namespace CrusadersGame.Abilities
{
	using System.Collections.Generic;
	using CrusadersGame.Effects;
	using CrusadersGame.GameScreen;
	using Engine.Utilities;

	/// <summary>
	/// An ability whose effect string is a plain effect: the effect (with the extra effects the
	/// ability's buffs add) is given to the campaign for the ability's duration.
	/// </summary>
	public class BasicEffectAbility : Ability
	{
		private List<Effect> effects = new List<Effect>();
		private SimpleTimer timer = new SimpleTimer();

		public override bool Execute(CrusadersGameController controller)
		{
			double bonus = Bonus;

			Effect effect = new Effect(def, def.EffectString);
			effect.Bonus = bonus;
			effects.Add(effect);

			foreach (string effectString in activeCampaign.UserData.AbilityHandler.GetAdditionalEffectStrings(controller, def))
			{
				effects.Add(new Effect(def, effectString));
			}

			foreach (Effect e in effects)
			{
				activeCampaign.AddEffect(e, activeCampaign);
			}

			float duration = Duration;
			if (duration > 0)
			{
				timer.Start(duration, Finished);
			}
			else
			{
				Finished();
			}
			return true;
		}

		private void Finished()
		{
			timer.Stop();
			foreach (Effect e in effects)
			{
				activeCampaign.RemoveEffect(e);
			}
			effects.Clear();
			activeCampaign.DisplayValuesUpdated(true);
			Done();
		}
	}
}
