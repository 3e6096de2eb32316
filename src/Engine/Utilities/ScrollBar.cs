using System;
using Engine.Core;
using Engine.Display;
using UnityEngine;

namespace Engine.Utilities
{
	/// <summary>
	/// Scrolls a scroll pane: by touch (a press on the pane's items starts a drag that moves the
	/// contents with the pointer, a flick throws them), by the up and down buttons, and by
	/// dragging the scroller along its track. The bar is laid out top to bottom; its scroller
	/// follows the pane's scroll position.
	/// </summary>
	public class ScrollBar : Drawable
	{
		private ScrollPaneBase pane;

		private DrawableButton upButton;
		private DrawableButton downButton;
		private Drawable track = new Drawable();
		private Drawable scroller = new Drawable();

		private int barHeight = 100;
		private int buttonHeight;

		private bool dragging;
		private bool draggingScroller;
		private Vector2 dragStart;
		private float dragStartPercent;

		/// <summary>
		/// Set to end the drag in progress, so the pointer can be used for something else.
		/// </summary>
		public bool StopDragging;

		public ScrollBar()
		{
			scroller.Events.MouseDown += BeginScrollerDrag;
		}

		public void SetScrollPane(ScrollPaneBase pane)
		{
			if (this.pane != null)
				this.pane.OnScroll -= PaneScrolled;
			this.pane = pane;
			pane.OnScroll += PaneScrolled;
		}

		/// <summary>
		/// The buttons (the down button is the up button turned over) sit at the ends of the
		/// track, the scroller on it. Without showButtons or showBar those parts are left off.
		/// </summary>
		public void Init(string buttonGraphic, string trackGraphic, string scrollerGraphic, bool showButtons = true, bool showBar = true)
		{
			RemoveAllChildren();
			upButton = null;
			downButton = null;
			if (showButtons && !string.IsNullOrEmpty(buttonGraphic))
			{
				upButton = new DrawableButton(buttonGraphic);
				downButton = new DrawableButton(buttonGraphic);
				downButton.Rotation = 180;
				upButton.OnClick = ScrollUp;
				downButton.OnClick = ScrollDown;
				addChild(upButton);
				addChild(downButton);
			}
			if (showBar)
			{
				track.LoadFromGraphicName(trackGraphic);
				scroller.LoadFromGraphicName(scrollerGraphic);
				addChild(track);
				addChild(scroller);
			}
			SetHeight(barHeight);
		}

		/// <summary>
		/// The bar's length. The buttons take buttonHeight at each end, or their own height when
		/// it is -1.
		/// </summary>
		public void SetHeight(int height, int buttonHeight = -1)
		{
			barHeight = height;
			this.buttonHeight = buttonHeight >= 0 ? buttonHeight : (upButton != null ? (int)upButton.Height : 0);
			if (upButton != null)
			{
				upButton.Y = 0;
				// Turned over, the down button hangs above its origin.
				downButton.X = downButton.Width;
				downButton.Y = height;
			}
			track.Y = this.buttonHeight;
			track.Height = Math.Max(0, height - this.buttonHeight * 2);
			PositionScroller();
		}

		public void SetScrollWidthScale(float scale)
		{
			track.ScaleX = scale;
			scroller.ScaleX = scale;
		}

		public void ScrollUp()
		{
			if (pane != null)
				pane.ScrollUp();
		}

		public void ScrollDown()
		{
			if (pane != null)
				pane.ScrollDown();
		}

		public void ScrollLeft()
		{
			if (pane != null)
				pane.ScrollLeft();
		}

		public void ScrollRight()
		{
			if (pane != null)
				pane.ScrollRight();
		}

		/// <summary>
		/// A flick up (or left on a sideways pane) throws the contents that way.
		/// </summary>
		public void Flicked(Drawable d, Vector2 velocity)
		{
			if (pane != null)
				pane.AddScrollVelocity(pane.Horz ? -velocity.x : velocity.y);
		}

		/// <summary>
		/// Starts moving the contents with the pointer until the button is let go.
		/// </summary>
		public void BeginTouchScroll(Drawable d)
		{
			BeginDrag(false);
		}

		private void BeginScrollerDrag(Drawable d)
		{
			BeginDrag(true);
		}

		private void BeginDrag(bool scrollerDrag)
		{
			if (pane == null)
				return;
			StopDragging = false;
			draggingScroller = scrollerDrag;
			dragStart = MouseUpdater.MousePos;
			dragStartPercent = ScrollPercent();
			pane.SetScrollVelocity(0);
			if (!dragging)
			{
				dragging = true;
				MouseUpdater.Instance.MouseMove += DragMoved;
				MouseUpdater.Instance.MouseUp += DragEnded;
			}
		}

		private void DragMoved(Vector2 pos)
		{
			if (StopDragging)
			{
				DragEnded(pos);
				return;
			}
			float moved = pane.Horz && !draggingScroller ? pos.x - dragStart.x : pos.y - dragStart.y;
			float percent;
			if (draggingScroller)
			{
				float travel = track.Height - scroller.Height;
				percent = travel > 0 ? dragStartPercent + moved / travel : dragStartPercent;
			}
			else
			{
				int scrollHeight = pane.GetScrollHeight();
				percent = scrollHeight > 0 ? dragStartPercent - moved / scrollHeight : dragStartPercent;
			}
			pane.SetScrollPercent(Mathf.Clamp01(percent));
		}

		private void DragEnded(Vector2 pos)
		{
			dragging = false;
			MouseUpdater.Instance.MouseMove -= DragMoved;
			MouseUpdater.Instance.MouseUp -= DragEnded;
		}

		private void PaneScrolled(ScrollPaneBase s)
		{
			PositionScroller();
		}

		/// <summary>
		/// The pane's percent, which is not a number while it cannot scroll.
		/// </summary>
		private float ScrollPercent()
		{
			if (pane == null || float.IsNaN(pane.ScrollPercent))
				return 0f;
			return Mathf.Clamp01(pane.ScrollPercent);
		}

		private void PositionScroller()
		{
			scroller.Y = track.Y + ScrollPercent() * Math.Max(0f, track.Height - scroller.Height);
		}
	}
}
