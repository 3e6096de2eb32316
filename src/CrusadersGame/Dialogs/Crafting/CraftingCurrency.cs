/*
 * Shows a currency icon with a right-aligned count, red when the amount is short. The constructor
 * lays out both children, Init sets the graphic and count, and OnLoaded passes on the icon's load
 * event.
 */
using System;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.Dialogs.Crafting
{
    public class CraftingCurrency : Drawable
    {
        UniformScaledGraphic icon = new UniformScaledGraphic(128, 128);
		Drawable countText = new Drawable();

        public CraftingCurrency()
        {
			icon.OnUSGLoaded += GraphicLoaded;
			icon.SetSize(IconSize, IconSize);
			
            countText.TextAreaWidth = CountTextWidth;
            // Right edge of the 200-wide area sits at 84, so the text extends left over the icon.
            countText.X = (IconSize + 20) - CountTextWidth;
			// The count sits 20 units above the icon's bottom edge, overlapping its lower part.
			countText.Y = IconSize - 20;

			addChild(icon);
			addChild(countText);
        }
		
		public static readonly int CountTextWidth = 200;
		public static readonly int IconSize = 64;
		public static readonly int CurrencyWidth = 80;
		
		public Action OnLoaded;
		
		void GraphicLoaded(UniformScaledGraphic usg)
		{
			if (OnLoaded != null)
				OnLoaded();
		}

        public void Init(int graphicId, int amount, bool hasEnough = true, bool showCount = true)
        {
            icon.SetGraphicByID(graphicId);

            countText.Tint = hasEnough ? Color.white : Color.red;
			// The amount goes through Utils.FormatNumber and gets an "x" prefix.
			countText.SetText("x" + Utils.FormatNumber(amount), "Verdana16", "right");
            countText.Visible = showCount;
		}
		
		/// <summary>
		/// Replaces the count with arbitrary text and color and always makes it visible.
		/// </summary>
		public void SetTextCustom(string text, Color color)
		{
            countText.Tint = color;
			countText.SetText(text, "Verdana16", "right");
            countText.Visible = true;
		}
    }
}
