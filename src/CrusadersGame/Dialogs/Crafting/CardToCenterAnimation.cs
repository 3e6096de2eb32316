using CrusadersGame.GameScreen.Loot;
using Engine.Utilities;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// Moves a picked card to the middle of its panel, scaled to fill the panel's height less the
	/// padding (never above full size).
	/// </summary>
	public class CardToCenterAnimation : ChestCardAnimation
	{
		public void Go(ChestCard card, int width, int height, int padding, float time)
		{
			SetCard(card);

			float scale = System.Math.Min(1f, (height - padding * 2) / CardSlot.CardHeight);
			// Cards are drawn around their centre, so the centre of the panel is the target.
			TweenToPosition(width / 2f, height / 2f, scale, scale, SimpleTween.QuadEaseOut, time, Done);
		}
	}
}
