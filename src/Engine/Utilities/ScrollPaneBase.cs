/*
 * Serves as a base for scrolling Drawables, holding scroll state fields and an OnScroll event.
 * Every scroll operation is a virtual no-op for subclasses to override, and GetScrollHeight
 * returns 0.
 */
using Engine.Display;
using UnityEngine;

namespace Engine.Utilities
{
	public class ScrollPaneBase : Drawable
	{
		public delegate void ScrollEvent(ScrollPaneBase s);
		public event ScrollEvent OnScroll;
		
		// Scroll bar
		public float ScrollPercent;
		public bool Horz;
		
		public float ScrollAreaHeight;
		public float ScrollAreaWidth;
		
		/// <summary>
		/// Invokes OnScroll if at least one handler is attached; otherwise does nothing.
		/// </summary>
		public void ThrowOnScroll()
		{
			// Copying the event to a local first means a handler removed by another thread between
			// the null check and the call cannot cause a NullReferenceException.
			ScrollEvent handler = OnScroll;
			if (handler != null)
				handler(this);
		}
		
		public virtual void AddScrollVelocity(float vel)
		{
		}
		
		public virtual void SetScrollVelocity(float vel)
		{
			
		}
		
		public virtual void SetScrollPercent(float percent)
		{
			
		}
		
		public virtual int GetScrollHeight()
		{
			return 0;
		}
		
		public virtual void ScrollUp()
		{
		}
		
		public virtual void ScrollDown()
		{
		}
		
		public virtual void ScrollLeft()
		{
		}
		
		public virtual void ScrollRight()
		{
		}
		
		public virtual void EnsureScrollPositionValid()
		{
			
		}
	}
}
