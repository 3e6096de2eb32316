using Engine.Display;
using UnityEngine;

namespace CrusadersGame
{
	/// <summary>
	/// The loading screen's bar: a dark track of the given width with a fill drawn over it from
	/// the left for the part done.
	/// </summary>
	public class LoadingScreenProgressBar : Drawable
	{
		private const int BarHeight = 16;

		private int barWidth;
		private Drawable track = new Drawable();
		private Drawable fill = new Drawable();

		public LoadingScreenProgressBar(int barWidth)
		{
			this.barWidth = barWidth;
			name = "LoadingScreenProgressBar";

			track.GetSprite().SetAsBox(barWidth, BarHeight, new Color(0.1f, 0.1f, 0.1f), new Color(0.2f, 0.2f, 0.2f));
			addChild(track);
			addChild(fill);
			UpdateBar(0);
		}

		/// <summary>
		/// progress runs from 0 (empty) to 1 (full); values outside are held to that range.
		/// </summary>
		public void UpdateBar(float progress)
		{
			progress = Mathf.Clamp01(progress);
			int fillWidth = (int)(barWidth * progress);

			fill.Visible = fillWidth > 0;
			if (fillWidth > 0)
			{
				fill.GetSprite().SetAsBox(fillWidth, BarHeight, new Color(1f, 0.8f, 0.2f), new Color(0.9f, 0.55f, 0.1f));
			}
		}
	}
}
