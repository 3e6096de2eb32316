using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// The mouse events of one Drawable. MouseUpdater fires them on the Drawable it finds under
	/// the pointer; ContainerMouseClick is fired on that Drawable and every parent above it.
	/// Roll over and roll out are the enter and exit of a whole subtree, collapsed by Drawable.
	/// </summary>
	public class DrawableEventDispatcher : MonoBehaviour
	{
		public delegate void EventHandler(Drawable d);
		public delegate void FlickEventHandler(Drawable d, Vector2 velocity);

		public Drawable parentDrawable;

		public event EventHandler MouseClick;
		public event EventHandler ContainerMouseClick;
		public event EventHandler MouseDown;
		public event EventHandler MouseUp;
		public event EventHandler MouseEnter;
		public event EventHandler MouseExit;
		public event EventHandler MouseRollOver;
		public event EventHandler MouseRollOut;
		public event FlickEventHandler MouseFlick;

		/// <summary>
		/// Roll events need the Drawable to listen to its whole subtree, so adding one turns
		/// that on.
		/// </summary>
		public void AddMouseRollOver(EventHandler handler)
		{
			MouseRollOver += handler;
			parentDrawable.SetHasMouseRollListeners(true);
		}

		public void AddMouseRollOut(EventHandler handler)
		{
			MouseRollOut += handler;
			parentDrawable.SetHasMouseRollListeners(true);
		}

		public void FireMouseClick()
		{
			if (MouseClick != null)
				MouseClick(parentDrawable);
		}

		public void FireContainerMouseClick()
		{
			if (ContainerMouseClick != null)
				ContainerMouseClick(parentDrawable);
		}

		public void FireMouseDown()
		{
			if (MouseDown != null)
				MouseDown(parentDrawable);
		}

		public void FireMouseUp()
		{
			if (MouseUp != null)
				MouseUp(parentDrawable);
		}

		public void FireMouseOver()
		{
			if (MouseEnter != null)
				MouseEnter(parentDrawable);
		}

		public void FireMouseExit()
		{
			if (MouseExit != null)
				MouseExit(parentDrawable);
		}

		public void FireMouseRollOver()
		{
			if (MouseRollOver != null)
				MouseRollOver(parentDrawable);
		}

		public void FireMouseRollOut()
		{
			if (MouseRollOut != null)
				MouseRollOut(parentDrawable);
		}

		public void FireMouseFlick(Vector2 velocity)
		{
			if (MouseFlick != null)
				MouseFlick(parentDrawable, velocity);
		}
	}
}
