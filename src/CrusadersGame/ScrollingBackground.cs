using System;
using Engine.Core;
using Engine.Display;
using CrusadersGame.GameScreen;

namespace CrusadersGame
{
	/// <summary>
	/// The area's background picture, drawn twice side by side and scrolled to the left while the
	/// formation walks. It stops while monsters hold the formation up (Pause) and walks on again
	/// on Resume; OnPause and OnResume fire only when that state changes.
	/// </summary>
	public class ScrollingBackground : Drawable
	{
		/// <summary>
		/// Pixels per second, the same pace as items lying on the ground drift by.
		/// </summary>
		public static readonly float ScrollSpeed = 30f;

		public event Action OnPause;
		public event Action OnResume;

		private CrusadersGameController controller;
		private Drawable secondCopy = new Drawable();
		private Drawable precache = new Drawable();
		private int precachedGraphicID = -1;
		private bool paused;
		private float scrollOffset;

		public ScrollingBackground(CrusadersGameController controller)
			: base()
		{
			this.controller = controller;
			MouseEnabled = false;
			MouseChildren = false;
			addChild(secondCopy);
			OnGraphicLoaded += GraphicLoaded;
		}

		public bool Paused
		{
			get { return paused; }
		}

		/// <summary>
		/// Shows the background with that graphic id, starting unscrolled.
		/// </summary>
		public void Init(int graphicID)
		{
			scrollOffset = 0;
			if (Graphic == null || Graphic.ID != graphicID)
			{
				LoadFromGraphicID(graphicID);
				secondCopy.LoadFromGraphicID(graphicID);
			}
			if (precachedGraphicID == graphicID)
			{
				precachedGraphicID = -1;
			}
			FitToScreen();
		}

		/// <summary>
		/// Loads a background ahead of time (the next area's), so the change of area does not wait
		/// for it.
		/// </summary>
		public void PreCache(int graphicID)
		{
			precachedGraphicID = graphicID;
			precache.LoadFromGraphicID(graphicID);
		}

		public int GetPrecachedGraphicID()
		{
			return precachedGraphicID;
		}

		public void Pause()
		{
			if (!paused)
			{
				paused = true;
				if (OnPause != null)
				{
					OnPause();
				}
			}
		}

		public void Resume()
		{
			if (paused)
			{
				paused = false;
				if (OnResume != null)
				{
					OnResume();
				}
			}
		}

		/// <summary>
		/// Scrolls on while the formation walks; it stands still while paused here or while the
		/// game is paused.
		/// </summary>
		public void Update(float timeElapsed)
		{
			if (paused || timeElapsed <= 0 || (controller != null && controller.Paused))
			{
				return;
			}

			float copyWidth = secondCopy.X * ScaleX;
			if (copyWidth <= 0)
			{
				return;
			}

			// Wraps by one picture width, so the second copy takes the first one's place.
			scrollOffset = (scrollOffset + ScrollSpeed * timeElapsed) % copyWidth;
			X = -scrollOffset;
		}

		private void GraphicLoaded(Drawable d)
		{
			FitToScreen();
		}

		/// <summary>
		/// Scales the picture to cover the screen and puts the second copy right after the first.
		/// </summary>
		private void FitToScreen()
		{
			// The copy has no children, so its size is the picture's own size.
			float width = secondCopy.Width;
			float height = secondCopy.Height;
			if (width <= 0 || height <= 0)
			{
				return;
			}

			float scale = Math.Max(GameSettings.ScreenWidth / width, GameSettings.ScreenHeight / height);
			ScaleX = scale;
			ScaleY = scale;
			// The copy is a child, so it sits one unscaled picture width along.
			secondCopy.X = width;
			X = -scrollOffset;
		}
	}
}
