using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;

namespace CrusadersGame.Dialogs.Shop
{
	/// <summary>
	/// The bonus item that a real-money purchase adds: its card face up with the offer's text
	/// under it.
	/// </summary>
	public class ShopBonusLootCard : Drawable
	{
		private ChestCard card = new ChestCard();
		private Drawable text = new Drawable();

		public ShopBonusLootCard()
		{
			addChild(card);
			addChild(text);
		}

		public void Init(ChestCardDef cardDef, string description)
		{
			card.Init(cardDef, true);
			text.SetText(description, "Grobold14", "center", 1f);
		}

		/// <summary>
		/// Fits the card into width by height, the text below it.
		/// </summary>
		public void Layout(int width, int height)
		{
			float scale = System.Math.Min(1f, System.Math.Min(width / Crafting.CardSlot.CardWidth, height / Crafting.CardSlot.CardHeight));
			card.ScaleX = card.ScaleY = scale;
			card.X = width / 2f;
			card.Y = height / 2f;
			text.TextAreaWidth = width * 2;
			text.X = -width / 2f;
			text.Y = height;
		}
	}
}
