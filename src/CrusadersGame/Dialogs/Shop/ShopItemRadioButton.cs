using System;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Shop
{
	/// <summary>
	/// One item of the shop's list: its name, how many chests it gives and its price, as a
	/// radio button (only the selected one is lit). A click calls OnClick.
	/// </summary>
	public class ShopItemRadioButton : Drawable
	{
		public Action OnClick;

		protected Drawable background = new Drawable("UI_RoundedBrownAlphaBox");
		protected Drawable radio = new Drawable("UI_RadioButton");
		protected Drawable nameText = new Drawable();
		protected Drawable costText = new Drawable();

		private UserChestHandler.ChestData details;
		private bool selected;

		public ShopItemRadioButton()
		{
			background.NineRect = Drawable.DefaultNineRect;
			background.Width = 125;
			background.Height = 50;
			addChild(background);

			radio.X = 10;
			radio.Y = 12;
			addChild(radio);

			nameText.X = 40;
			nameText.Y = 5;
			addChild(nameText);

			costText.X = 40;
			costText.Y = 27;
			addChild(costText);

			MouseChildren = false;
			// The button draws nothing itself; its box is where it takes clicks.
			AdditionalMouseRect = new Rect(0, 0, background.Width, background.Height);
			Events.MouseClick += Clicked;
			Selected = false;
		}

		public UserChestHandler.ChestData Details
		{
			get { return details; }
		}

		public bool Selected
		{
			get { return selected; }
			set
			{
				selected = value;
				radio.gotoAndStop(selected ? 1 : 0);
				background.Tint = selected ? Color.yellow : Color.white;
			}
		}

		/// <summary>
		/// rareChestCount includes a sale's bonus chests; hasSale shows the count in green.
		/// </summary>
		public virtual void Init(UserChestHandler.ChestData details, int rareChestCount, bool hasSale)
		{
			this.details = details;

			string name = details.Name;
			if (rareChestCount > 0)
			{
				name += " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_item_chests_count").Replace("$(amount)", string.Empty + rareChestCount);
			}
			nameText.Tint = hasSale ? Color.green : Color.white;
			nameText.SetText(name, "Grobold16", "left", 1f);

			string cost;
			if (details.Rubies)
			{
				cost = CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_item_cost_rubies").Replace("$(amount)", Utils.FormatNumber(details.Cost));
			}
			else if (details.Tokens)
			{
				cost = CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_item_cost_tokens").Replace("$(amount)", Utils.FormatNumber(details.Cost));
			}
			else
			{
				cost = details.Description;
			}
			costText.SetText(cost, "Verdana14", "left", 1f);
			FitText(nameText);
			FitText(costText);
		}

		/// <summary>
		/// A text wider than the room right of the radio is scaled down to it, as DrawableButton
		/// does with ConstrainText, so the items beside each other do not overlap.
		/// </summary>
		private void FitText(Drawable text)
		{
			text.ScaleX = 1f;
			text.ScaleY = 1f;
			float room = background.Width - text.X - 5;
			float scale = text.TextWidth > room ? room / text.TextWidth : 1f;
			text.ScaleX = scale;
			text.ScaleY = scale;
		}

		private void Clicked(Drawable d)
		{
			if (OnClick != null)
			{
				OnClick();
			}
		}
	}
}
