using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Display;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// The chosen hero's gear slots side by side, each with its item's card or empty. Clicking a
	/// slot hands it to OnCardClicked; the picked slot's card is popped up until UnpopCards.
	/// </summary>
	public class CardSlotDisplay : Drawable
	{
		public static readonly int SlotPadding = 20;
		public static readonly float PopHeight = 20;

		public event Action<CardSlot> OnCardClicked;

		private CrusadersGameController controller;
		private List<CardSlot> slots = new List<CardSlot>();
		private CardSlot poppedSlot;
		private int width;
		private int height;

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		/// <summary>
		/// One slot for each gear slot that the hero's items use, in slot order.
		/// </summary>
		public void Init(Hero hero)
		{
			foreach (CardSlot slot in slots)
			{
				slot.RemoveFromParent();
			}

			List<LootDef> equipped = hero.Loot;
			List<int> slotIds = LootDef.GetLootForHero(hero.Def.ID).Where(def => !def.IsTrinket).Select(def => def.SlotID).Distinct().OrderBy(id => id).ToList();

			for (int i = 0; i < slotIds.Count; i++)
			{
				if (slots.Count < i + 1)
				{
					CardSlot newSlot = new CardSlot();
					// The slot takes the clicks on its card too.
					newSlot.MouseChildren = false;
					newSlot.Events.MouseClick += d => SlotClicked(newSlot);
					slots.Add(newSlot);
				}
				CardSlot slot = slots[i];
				slot.Init(controller, slotIds[i], equipped.FirstOrDefault(loot => loot.SlotID == slotIds[i]));
				addChild(slot);
			}
			slots.RemoveRange(slotIds.Count, slots.Count - slotIds.Count);

			if (poppedSlot != null && !slots.Contains(poppedSlot))
			{
				poppedSlot = null;
			}
			Layout(width, height);
		}

		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;
			if (slots.Count == 0)
			{
				return;
			}

			// The cards share the width and fit the height, never above full size.
			float cardWidth = (width - SlotPadding * (slots.Count + 1)) / (float)slots.Count;
			float scale = Math.Min(1f, Math.Min(cardWidth / CardSlot.CardWidth, (height - SlotPadding * 2 - PopHeight) / CardSlot.CardHeight));
			float totalWidth = slots.Count * CardSlot.CardWidth * scale + (slots.Count - 1) * SlotPadding;
			float x = (width - totalWidth) / 2f;

			foreach (CardSlot slot in slots)
			{
				slot.SetCardScale(scale);
				slot.X = x;
				slot.Y = (height - CardSlot.CardHeight * scale) / 2f + (slot == poppedSlot ? -PopHeight : 0);
				x += CardSlot.CardWidth * scale + SlotPadding;
			}
		}

		private void SlotClicked(CardSlot slot)
		{
			if (OnCardClicked != null)
			{
				OnCardClicked(slot);
			}
		}

		public void PopCard(CardSlot slot)
		{
			poppedSlot = slot;
			Layout(width, height);
		}

		public void UnpopCards()
		{
			poppedSlot = null;
			Layout(width, height);
		}

		public void BlockMaskedCards()
		{
			foreach (CardSlot slot in slots)
			{
				slot.Card.StopGoldCardSheen();
			}
		}

		public void AllowMaskedCards()
		{
			foreach (CardSlot slot in slots)
			{
				if (slot.LootDef != null)
				{
					slot.Card.StartSheenIfGoldCard();
				}
			}
		}
	}
}
