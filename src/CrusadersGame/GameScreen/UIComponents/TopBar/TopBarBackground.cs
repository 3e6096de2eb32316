using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// Backdrop of the top bar in three boxes: a left side for the gold and DPS readout, a centre
	/// for the objective and quest, and a right side for the map. The sides share SideWidth.
	/// </summary>
	public class TopBarBackground : Drawable
	{
		/// <summary>
		/// Tallest the bar is drawn; a smaller height given to SetSize is used as it is.
		/// </summary>
		public const int BarHeight = 140;

		/// <summary>
		/// Narrowest a side is: the right one holds the map (292 wide with its arrows, placed 30 in).
		/// </summary>
		public const int MinSideWidth = 345;

		private Drawable left = new Drawable("UI_GeneralBox");
		private Drawable center = new Drawable("UI_GeneralBox");
		private Drawable right = new Drawable("UI_GeneralBox");

		private int sideWidth;
		private int centerWidth;
		private int barHeight = BarHeight;

		public TopBarBackground()
		{
			foreach (Drawable part in new Drawable[] { left, center, right })
			{
				part.NineRect = new Rect(0.4f, 0.6f, 0.6f, 0.7f);
				addChild(part);
			}
		}

		public int SideWidth
		{
			get { return sideWidth; }
		}

		public int CenterWidth
		{
			get { return centerWidth; }
		}

		/// <summary>
		/// Each side takes 27% of the width, at least MinSideWidth, the centre the rest. The height
		/// is capped at BarHeight, since the top bar passes the whole screen height.
		/// </summary>
		public void SetSize(int width, int height)
		{
			sideWidth = Mathf.Max((int)(width * 0.27f), MinSideWidth);
			centerWidth = width - sideWidth * 2;
			barHeight = Mathf.Min(height, BarHeight);

			left.X = 0;
			left.Width = sideWidth;
			center.X = sideWidth;
			center.Width = centerWidth;
			right.X = sideWidth + centerWidth;
			right.Width = sideWidth;
			left.Height = barHeight;
			center.Height = barHeight;
			right.Height = barHeight;
		}
	}
}
