using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// The arrow shown while an effect bubble is hovered: from the slot of the bubble's source
	/// (the hero whose ability it is) to the bubble.
	/// </summary>
	public class EffectBubbleArrowGenerator : ArrowGenerator
	{
		private FormationAbilityEffectBubble bubble;

		public void Init(FormationAbilityEffectBubble bubble)
		{
			this.bubble = bubble;
		}

		protected override void GenerateArrows()
		{
			if (bubble.Owner == null)
			{
				return;
			}

			FormationSlot sourceSlot = CrusadersObjects.GetThisAs<FormationSlot>(bubble.Owner);
			if (sourceSlot != null && sourceSlot != bubble.Slot)
			{
				container.AddArrow(sourceSlot, bubble);
			}
		}
	}
}
