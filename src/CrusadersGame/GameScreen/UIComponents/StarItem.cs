using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// The "new" star badge put on a tab, button or box that has something unseen. Show attaches
	/// it to a parent, optionally at a position; Hide detaches it.
	/// </summary>
	public class StarItem : Drawable
	{
		private Drawable star = new Drawable("NewIcon");

		/// <summary>
		/// A large star is drawn at one and a half times the normal size.
		/// </summary>
		public StarItem(bool large)
		{
			addChild(star);
			MouseEnabled = false;
			MouseChildren = false;
			if (large)
			{
				ScaleX = 1.5f;
				ScaleY = 1.5f;
			}
		}

		/// <summary>
		/// Adding again to the same parent moves the star on top of its siblings. A null position
		/// keeps the current X and Y.
		/// </summary>
		public void Show(Drawable parentClip, Vector2? position = null)
		{
			parentClip.removeChild(this);
			parentClip.addChild(this);
			if (position.HasValue)
			{
				X = position.Value.x;
				Y = position.Value.y;
			}
		}

		public void Hide()
		{
			RemoveFromParent();
		}
	}
}
