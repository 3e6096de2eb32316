using System;
using System.Collections.Generic;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// An effect source that shows a bubble on the heroes it affects, with a description of what
	/// it does to them.
	/// </summary>
	public interface IEffectSourceWithBubble : IEffectSource
	{
		string Name { get; }
		string OwnerName { get; }
		int BubbleGraphicId { get; }
		BubbleBuffType BuffType { get; }
		bool HasArrows { get; }
		bool IsApplied { get; }

		Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }
		Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }

		string GetDescription();
		string GetActiveDescriptionForHero(Hero target);
	}

	/// <summary>
	/// Shared parts of the bubble sources.
	/// </summary>
	public static class IEffectSourceWithBubbleHelpers
	{
		/// <summary>
		/// Whether the source is a buff or a debuff on the given hero or slot.
		/// </summary>
		public static BubbleBuffType GetBuffOrDebuffOn(this IEffectSourceWithBubble source, IEffectOwner target)
		{
			return source.BuffType;
		}

		/// <summary>
		/// The bonus line of the first of the effects that shows one (only effects on the target
		/// hero or its slot when a target is given), or null when none does.
		/// </summary>
		public static string GetBonusDescription(this IEffectSourceWithBubble source, CrusadersGameController controller, IEnumerable<Effect> effects, Hero target = null)
		{
			foreach (Effect effect in effects)
			{
				double appliedRate = 1;
				if (target != null)
				{
					if (CrusadersObjects.GetThisAs<Hero>(effect.Target) != target)
					{
						continue;
					}

					FormationAbilityEffectHandler handler = CrusadersObjects.GetThisAs<FormationAbilityEffectHandler>(effect.Source);
					FormationSlot slot = CrusadersObjects.GetThisAs<FormationSlot>(effect.Target);
					if (handler != null && slot != null)
					{
						appliedRate = handler.GetAbilityAmountOnTarget(slot);
					}
				}

				string bonus = effect.GetBonusString(controller, source.IsApplied, appliedRate);
				if (bonus != null)
				{
					return bonus;
				}
			}
			return null;
		}
	}
}
