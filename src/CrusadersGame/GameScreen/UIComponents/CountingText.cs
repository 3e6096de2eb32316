using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// Text showing a big number that can count up (or down) to a new value instead of jumping.
	/// With dynamic resizing on, a number wider than the limit is drawn in a smaller font and kept
	/// centred on the row set by SetY.
	/// </summary>
	public class CountingText : Drawable
	{
		private const float CountTime = 1.0f;

		private string font = "Verdana12";
		private double displayedValue;
		private double finalValue;
		private SimpleTweenDouble countTween = new SimpleTweenDouble();

		private bool dynamicResizing;
		private int maxWidth;
		private string smallFont;
		private float? baseY;

		/// <summary>
		/// A null font keeps the font set before.
		/// </summary>
		public override void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1.0f)
		{
			if (font != null)
			{
				this.font = font;
			}
			base.SetText(text, this.font, align, spacing);
			if (dynamicResizing)
			{
				FitWidth(text, align, spacing);
			}
		}

		public void EnableDynamicResizing(int maxWidth, string smallFont)
		{
			dynamicResizing = true;
			this.maxWidth = maxWidth;
			this.smallFont = smallFont;
		}

		public void DisableDynamicResizing()
		{
			dynamicResizing = false;
		}

		public bool DynamicResizing
		{
			get { return dynamicResizing; }
		}

		public int MaxWidth
		{
			get { return maxWidth; }
		}

		public string SmallerFont
		{
			get { return smallFont; }
		}

		/// <summary>
		/// Places the text row. Text in the smaller font is moved down to stay centred on it; text
		/// placed by setting Y directly is not moved.
		/// </summary>
		public void SetY(float y)
		{
			baseY = y;
			Y = y;
		}

		/// <summary>
		/// Shows value, counting to it from the value shown now when animate is set.
		/// </summary>
		public void SetValue(double value, bool animate = false, string font = null)
		{
			if (font != null)
			{
				this.font = font;
			}
			finalValue = value;
			if (animate && value != displayedValue)
			{
				countTween.Init(ShowValue, SimpleTweenDouble.QuadEaseOut, displayedValue, value, CountTime);
			}
			else
			{
				countTween.Stop();
				ShowValue(value);
			}
		}

		public double Value
		{
			get { return finalValue; }
		}

		/// <summary>
		/// Shows the value being counted to, so the text can be measured at its final size.
		/// RestoreOriginalValue puts the counting value back.
		/// </summary>
		public void SetTempFinalValueForSizing()
		{
			SetText(Utils.FormatBigNumber(finalValue), font);
		}

		public void RestoreOriginalValue()
		{
			SetText(Utils.FormatBigNumber(displayedValue), font);
		}

		private void ShowValue(double value)
		{
			displayedValue = value;
			SetText(Utils.FormatBigNumber(value), font);
		}

		private void FitWidth(string text, string align, float spacing)
		{
			if (baseY.HasValue)
			{
				Y = baseY.Value;
			}
			if (TextWidth > maxWidth)
			{
				float fullHeight = TextHeight;
				base.SetText(text, smallFont, align, spacing);
				if (baseY.HasValue)
				{
					Y = baseY.Value + (fullHeight - TextHeight) / 2;
				}
			}
		}
	}
}
