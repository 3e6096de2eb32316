using System.Collections.Generic;
using Engine.Display;

namespace CrusadersGame.FormationAbilities
{
	/// <summary>
	/// The effect bubbles shown on a formation slot, laid out by the web or mobile variant. Added
	/// bubbles bounce into their place; the rest move up to close a gap left by a removed one.
	/// </summary>
	public abstract class FormationBubbleStack : Drawable
	{
		protected List<FormationAbilityEffectBubble> bubbles = new List<FormationAbilityEffectBubble>();

		public FormationBubbleStack()
		{
			SetGameObjectName("FormationBubbleStack");
		}

		public void AddBubble(FormationAbilityEffectBubble bubble)
		{
			if (bubbles.Contains(bubble))
			{
				return;
			}

			bubbles.Add(bubble);
			addChild(bubble);

			float x, y;
			GetBubblePosition(bubbles.Count - 1, out x, out y);
			bubble.X = x;
			bubble.Y = y;
			Layout();
		}

		public void RemoveBubble(FormationAbilityEffectBubble bubble)
		{
			if (bubbles.Remove(bubble))
			{
				removeChild(bubble);
				Layout();
			}
		}

		/// <summary>
		/// Takes every bubble off the stack; the slot returns them to its pool.
		/// </summary>
		public void Clear()
		{
			foreach (FormationAbilityEffectBubble bubble in bubbles)
			{
				removeChild(bubble);
			}
			bubbles.Clear();
		}

		private void Layout()
		{
			for (int i = 0; i < bubbles.Count; i++)
			{
				float x, y;
				GetBubblePosition(i, out x, out y);
				bubbles[i].BubbleIndex = i;
				bubbles[i].BounceTo(x, y);
			}
		}

		/// <summary>
		/// Where the bubble at the given place in the stack sits, relative to the slot.
		/// </summary>
		protected abstract void GetBubblePosition(int index, out float x, out float y);
	}

	/// <summary>
	/// Web layout: rows of bubbles above the hero's head, filling from the left.
	/// </summary>
	public class FormationBubbleStackWeb : FormationBubbleStack
	{
		private const int BubblesPerRow = 4;
		private const float Spacing = 22f;

		protected override void GetBubblePosition(int index, out float x, out float y)
		{
			x = 32f - Spacing * (BubblesPerRow - 1) / 2 + (index % BubblesPerRow) * Spacing;
			y = -20f - (index / BubblesPerRow) * Spacing;
		}
	}

	/// <summary>
	/// Mobile layout: a column of small buff and debuff arrows beside the hero, growing upwards.
	/// </summary>
	public class FormationBubbleStackMobile : FormationBubbleStack
	{
		private const float Spacing = 14f;

		protected override void GetBubblePosition(int index, out float x, out float y)
		{
			x = 56f;
			y = 48f - index * Spacing;
		}
	}
}
