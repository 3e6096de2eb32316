using System;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Speech-box badge above a bottom bar tab with a star and a short message, such as a new
	/// chest or a mission being ready. Clicking it raises OnClick.
	/// </summary>
	public class StarBoxIndicator : Drawable
	{
		public event Action OnClick;

		private Drawable background = new Drawable("BuffDropdown");
		private Drawable star = new Drawable("NewIcon");
		private Drawable text = new Drawable();

		private int padding = 10;

		public StarBoxIndicator()
		{
			background.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			addChild(background);
			addChild(star);
			addChild(text);
			star.MouseEnabled = false;
			text.MouseEnabled = false;

			background.Events.MouseClick += Clicked;
		}

		public void Init(string message)
		{
			Alpha = 1;
			text.SetText(message, "Grobold14", "left", 1f);

			star.X = padding;
			star.Y = padding;
			text.X = star.X + star.Width + padding;
			text.Y = padding;
			background.Width = text.X + text.TextWidth + padding;
			background.Height = Math.Max(star.Height, text.TextHeight) + padding * 2;
		}

		private void Clicked(Drawable e)
		{
			if (OnClick != null)
			{
				OnClick();
			}
		}
	}
}
