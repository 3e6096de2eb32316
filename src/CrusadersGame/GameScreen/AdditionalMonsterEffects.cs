using System.Collections.Generic;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Effects that the area puts on each monster as it comes on screen, on behalf of a source (an
	/// area effect, a protecting monster, ...). Remove takes back exactly the effects Apply gave
	/// that monster.
	/// </summary>
	public abstract class AdditionalMonsterEffects
	{
		private Dictionary<Monster, List<Effect>> effects = new Dictionary<Monster, List<Effect>>();

		protected abstract IEnumerable<Effect> GetMonsterEffects(IEffectSource source, Monster monster);

		public void Apply(CrusadersGameController controller, IEffectSource source, Monster monster)
		{
			if (!effects.ContainsKey(monster))
			{
				effects[monster] = new List<Effect>();
			}

			foreach (Effect effect in GetMonsterEffects(source, monster))
			{
				controller.ActiveCampaignData.AddEffect(effect, monster);
				effects[monster].Add(effect);
			}
		}

		public void Remove(CrusadersGameController controller, Monster monster)
		{
			if (effects.ContainsKey(monster))
			{
				foreach (Effect effect in effects[monster])
				{
					controller.ActiveCampaignData.RemoveEffect(effect);
				}
				effects.Remove(monster);
			}
		}
	}

	/// <summary>
	/// "additional_monster_effects": every monster gets each of the listed effects.
	/// </summary>
	public class AllMonsterAdditionalEffects : AdditionalMonsterEffects
	{
		private List<Dictionary<string, object>> effectsList;

		public AllMonsterAdditionalEffects(List<Dictionary<string, object>> effectsList)
		{
			this.effectsList = effectsList;
		}

		protected override IEnumerable<Effect> GetMonsterEffects(IEffectSource source, Monster monster)
		{
			foreach (Dictionary<string, object> effectData in effectsList)
			{
				yield return new Effect(source, null, effectData);
			}
		}
	}

	/// <summary>
	/// "protects_other_monsters": while the protecting monster is on screen, every other monster
	/// gets the effect given by the details (their "effect_string" and its values).
	/// </summary>
	public class MonsterEffectProtection : AdditionalMonsterEffects
	{
		private Dictionary<string, object> details;

		public MonsterEffectProtection(Dictionary<string, object> details)
		{
			this.details = details;
		}

		protected override IEnumerable<Effect> GetMonsterEffects(IEffectSource source, Monster monster)
		{
			if (source != monster)
			{
				yield return new Effect(source, null, details);
			}
		}
	}
}
