using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// One gear slot of the chosen hero: a slot box with the card of the item in it face up, or
	/// an empty box. The card is drawn around its centre, at the middle of the box.
	/// </summary>
	public class CardSlot : Drawable
	{
		public static readonly float CardWidth = 160f;
		public static readonly float CardHeight = 220f;

		private Drawable slotBackground = new Drawable("UIPhone_LightBackgroundBox");
		private Drawable emptyText = new Drawable();
		private ChestCard card = new ChestCard();
		private LootDef lootDef;
		private int slotId;
		private float cardScale = 1;

		public CardSlot()
		{
			slotBackground.NineRect = Drawable.DefaultNineRect;
			slotBackground.Tint = Color.black;
			slotBackground.Alpha = 0.2f;
			addChild(slotBackground);

			emptyText.TextAreaWidth = CardWidth;
			emptyText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("card_slot_empty_text"), "Grobold20", "center", 1f);
		}

		public ChestCard Card
		{
			get { return card; }
		}

		/// <summary>
		/// The item in the slot, or null for an empty slot.
		/// </summary>
		public LootDef LootDef
		{
			get { return lootDef; }
		}

		public int SlotId
		{
			get { return slotId; }
		}

		public void Init(CrusadersGameController controller, int slotId, LootDef lootDef)
		{
			this.slotId = slotId;
			this.lootDef = lootDef;

			card.RemoveFromParent();
			emptyText.RemoveFromParent();
			card.Visible = true;

			if (lootDef != null)
			{
				card.Init(lootDef.GetChestCardDef(controller.ActiveCampaignData), true);
				addChild(card);
			}
			else
			{
				addChild(emptyText);
			}
			PlaceCard();
		}

		/// <summary>
		/// Sizes the box to the card at the given scale.
		/// </summary>
		public void SetCardScale(float scale)
		{
			cardScale = scale;
			slotBackground.Width = CardWidth * scale;
			slotBackground.Height = CardHeight * scale;
			PlaceCard();
		}

		private void PlaceCard()
		{
			card.ScaleX = card.ScaleY = cardScale;
			VectorD center = LocalCardLocation();
			card.X = (float)center.x;
			card.Y = (float)center.y;
			emptyText.TextAreaWidth = CardWidth * cardScale;
			AdditionalMouseRect = GetCardLocation();
			emptyText.X = 0;
			emptyText.Y = (CardHeight * cardScale - emptyText.TextHeight) / 2f;
		}

		/// <summary>
		/// Where the card sits in the slot's own space.
		/// </summary>
		public Rect GetCardLocation()
		{
			return new Rect(0, 0, CardWidth * cardScale, CardHeight * cardScale);
		}

		/// <summary>
		/// The card's centre in the slot's own space.
		/// </summary>
		public VectorD LocalCardLocation()
		{
			Rect r = GetCardLocation();
			return new VectorD(r.center.x, r.center.y);
		}
	}
}
