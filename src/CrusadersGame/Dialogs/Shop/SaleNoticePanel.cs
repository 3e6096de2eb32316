/*
 * Shows a running sale's description and, beneath it, the time the sale has left, on a rounded
 * box. Init stores the sale and draws both texts. UpdateSaleTime redraws only the countdown.
 * Layout sizes the box to the given width and height and moves the countdown to its bottom edge.
 */
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Shop
{
	/// <summary>
	/// Under the shop while a sale runs: the sale's description and the time it has left.
	/// </summary>
	public class SaleNoticePanel : Drawable
	{
		private Drawable background = new Drawable("UI_RoundedBrownAlphaBox");
		private Drawable descText = new Drawable();
		private Drawable timeText = new Drawable();
		private UserSaleHandler.Sale sale;

		public SaleNoticePanel()
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			descText.X = 15;
			descText.Y = 10;
			addChild(descText);
			addChild(timeText);
		}

		public Drawable Background
		{
			get { return background; }
		}

		public void Init(UserSaleHandler.Sale sale)
		{
			this.sale = sale;
			descText.SetText(sale.Description, "Grobold16", "left", 1f);
			UpdateSaleTime();
		}

		public void UpdateSaleTime()
		{
			// Before Init there is no sale, so calls do nothing.
			if (sale == null)
			{
				return;
			}
			// The define's $(time) placeholder is replaced by the sale's formatted remaining time.
			timeText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ends_in_text").Replace("$(time)", Utils.FormatTime(sale.TimeLeft)), "Grobold16", "left", 1f);
		}

		public void Layout(float width, float height)
		{
			background.Width = width;
			background.Height = height;
			descText.TextAreaWidth = width - 30;
			timeText.X = 15;
			// Placed 30 above the bottom edge, so a height of 100 puts the countdown at Y 70.
			timeText.Y = height - 30;
		}
	}
}
