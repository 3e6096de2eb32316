using Engine.Core;
using Engine.Display;

namespace Engine.GameScreenController
{
	/// <summary>
	/// A full-screen view (loading, game, reset). Show puts it on top of the screens the
	/// ScreenController holds, which then updates and resizes it every frame until it hides.
	/// Subclasses set screenController and parentGame in their constructor.
	/// </summary>
	public class GameScreen : Drawable
	{
		protected ScreenController screenController;
		protected Game parentGame;

		protected int currentScreenWidth;
		protected int currentScreenHeight;

		public virtual void Show()
		{
			screenController.AddScreen(this);
		}

		/// <summary>
		/// Shows a screen again that stayed loaded while hidden.
		/// </summary>
		public virtual void ReShow()
		{
			Show();
		}

		/// <summary>
		/// Starts leaving; a screen with an exit animation calls Hide when it ends.
		/// </summary>
		public virtual void BeginHide()
		{
			Hide();
		}

		public virtual void Hide()
		{
			screenController.RemoveScreen(this);
		}

		public virtual void Update(float timeElapsed)
		{
		}

		public virtual void Resize(int width, int height)
		{
			currentScreenWidth = width;
			currentScreenHeight = height;
		}
	}
}
