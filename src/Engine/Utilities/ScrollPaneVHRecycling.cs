/*
 * Lays out RecycledScrollItem entries in a grid and keeps attached to itemClip only the drawables
 * that overlap the viewport. Items wrap after numColumns per row, or per column when Horz. Their
 * positions are in itemClip's coordinates, so scrolling only offsets itemClip by minus the scroll
 * amount. Update is registered with EnterFrameManager by both constructors; it either eases
 * currentScrollAmount toward destinationScrollAmount or applies a decaying velocity, then reruns
 * UpdateVisible and calls ThrowOnScroll. AddItem places one item after the existing ones, while
 * RemoveItem lays out every remaining item again.
 */
using Engine.Core;
using Engine.Display;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Engine.Utilities
{
	// A scroll pane for scrolling through text and buttons and things.
	public class ScrollPaneVHRecycling<TData, TClip> : ScrollPaneBase
		where TClip : Drawable
	{
		/// <summary>
		/// Length of the viewport along the scroll axis: its height normally, its width when Horz.
		/// </summary>
		protected int visibleHeight;
		private int scrollHeight;
		/// <summary>
		/// Items placed before the layout wraps; with 3, items 0 to 2 share a row and item 3 starts
		/// the next.
		/// </summary>
		private int numColumns=1;
		protected Drawable itemClip = new Drawable();
		
		/// <summary>
		/// Offset now shown, in pixels along the scroll axis, normally between 0 and
		/// GetScrollHeight().
		/// </summary>
		protected float currentScrollAmount = 0f;
		protected int destinationScrollAmount = 0;
		/// <summary>
		/// While set, Update uses scrollAmount as its speed instead of 200 px/s; scrollAmount is
		/// five times the distance, so a ScrollToPercent move lasts about 0.2 s whatever its
		/// length.
		/// </summary>
		private bool isScrollToPercent = false;
		private float scrollAmount = 0f;

		/// <summary>
		/// Kept in layout order; GetScrollHeight reads only the last entry, so that item must reach
		/// farthest along the scroll axis.
		/// </summary>
		protected List<RecycledScrollItem<TData, TClip>> scrollItems = new List<RecycledScrollItem<TData, TClip>>();
		/// <summary>
		/// Entry i holds the position of item i, plus one trailing entry for the next item to be
		/// added.
		/// </summary>
		public List<Vector2> scrollPositionsByIndex = new List<Vector2>();

		/// <summary>
		/// Makes the easing branch of Update run for one frame even at the destination, so a new
		/// offset or layout is applied.
		/// </summary>
		private bool needsUpdate = false;

		public ScrollPaneVHRecycling() : base()
		{
			addChild(itemClip);
			EnterFrameManager.Instance.Add(this, Update);
		}

		public ScrollPaneVHRecycling(int visibleHeight, int numColumns = 1, bool horz = false)
			: base()
		{
			Horz = horz;
			this.numColumns = numColumns;
			this.visibleHeight = visibleHeight;
			this.ScrollAreaHeight = visibleHeight;
			addChild(itemClip);
			EnterFrameManager.Instance.Add(this, Update);
		}

        public int VisibleSize
        {
            get { return this.visibleHeight; }
        }

		public List<RecycledScrollItem<TData, TClip>> Items
		{
			get { return scrollItems; }
		}

		/// <summary>
		/// Far edge of the last item minus the viewport, never below 0: last item at Y=900 with
		/// Height=100 and visibleHeight=400 gives 600; if everything fits it gives 0.
		/// </summary>
		public override int GetScrollHeight()
		{
			if (scrollItems.Count == 0)
				return 0;
			RecycledScrollItem<TData, TClip> lastItem = scrollItems[scrollItems.Count - 1];
			if (Horz)
			{
				return Math.Max(0, (int)(lastItem.X + lastItem.Width - visibleHeight));
			}
			return Math.Max(0, (int)(lastItem.Y + lastItem.Height - visibleHeight));
		}

		/// <summary>
		/// For use after the parameterless constructor; positions already given to items are not
		/// recomputed.
		/// </summary>
		public void Init(int visibleHeight, int numColumns = 1, bool horz = false)
		{
			Horz = horz;
			this.numColumns = numColumns;
			this.visibleHeight = visibleHeight;
			this.ScrollAreaHeight = visibleHeight;
			UpdateVisible();
		}

		// This removes all items and visible clips from the screen
		// This should only be called when you're total total finished using the component. We don't call TClip.Dispose.
		public virtual void ClearPane()
		{
			for (int i = 0; i < scrollItems.Count; i++)
			{
				scrollItems[i].Remove();
			}
			scrollItems.Clear();
		}

		/// <summary>
		/// Unless force is set, returns the last cached entry when the cache holds one more entry
		/// than there are items; otherwise rebuilds all entries. Vertical, numColumns 2, 100x50
		/// items: (0,0), then (100,0) after item 0, then item 1 completes the row and the result is
		/// (0,50).
		/// </summary>
		public Vector2 CalculateNextAvailablePosition(bool force = false)
		{
			if (scrollPositionsByIndex.Count + 1 == scrollItems.Count && !force)
				return scrollPositionsByIndex[scrollPositionsByIndex.Count - 1];
			scrollPositionsByIndex.Clear();
			int currentIter = 0;
			int currentRow = 0;
			scrollPositionsByIndex.Add(new Vector2(0, 0));
			if (Horz)
			{
				for (int i = 0; i < scrollItems.Count; i++)
				{
					// When Horz, items stack downward in a column, and a full column moves the
					// next one right by the width of its last item.
					currentIter += (int)scrollItems[i].Height;
					if ((i + 1) % numColumns == 0)
					{
						currentRow += (int)scrollItems[i].Width;
						currentIter = 0;
					}
					scrollPositionsByIndex.Add(new Vector2(currentRow, currentIter));
				}

			}
			else
			{
				for (int i = 0; i < scrollItems.Count; i++)
				{
					currentRow += (int)scrollItems[i].Width;
					if ((i + 1) % numColumns == 0)
					{
						currentIter += (int)scrollItems[i].Height;
						currentRow = 0;
					}
					scrollPositionsByIndex.Add(new Vector2(currentRow, currentIter));
				}
			}
			return scrollPositionsByIndex[scrollPositionsByIndex.Count - 1];
		}

		/// <summary>
		/// The position is computed before the item joins the list, so it comes from the items
		/// already present.
		/// </summary>
		public virtual void AddItem(RecycledScrollItem<TData, TClip> item)
		{
			Vector2 next = CalculateNextAvailablePosition();
			item.Y = next.y;
			item.X = next.x;
			scrollItems.Add(item);
			UpdateVisible();
		}

		public float CurrentScrollAmount
		{
			get { return currentScrollAmount; }
		}

		/// <summary>
		/// These only add velocity; Update does the moving. Horizontal steps are 500 px/s, vertical
		/// ones 100.
		/// </summary>
		public override void ScrollUp()
		{
			AddScrollVelocity(-100);
		}
		public override void ScrollDown()
		{
			AddScrollVelocity(100);	
		}
		public override void ScrollLeft()
		{
			AddScrollVelocity(-500);   
		}
		public override void ScrollRight()
		{
			AddScrollVelocity(500);
		}

		/// <summary>
		/// Places every item again from the origin: each takes the cursor, which then advances by
		/// its width (height when Horz) and wraps after numColumns items.
		/// </summary>
		public void UpdateItemPositions()
		{
			int currentIter = 0;
			int currentRow = 0;
			if (Horz)
			{
				for (int i = 0; i < scrollItems.Count; i++)
				{
					scrollItems[i].Y = currentIter;
					scrollItems[i].X = currentRow;
					currentIter += (int)scrollItems[i].Height;
					if ((i + 1) % numColumns == 0 || numColumns == 0)
					{
						currentRow += (int)scrollItems[i].Width;
						currentIter = 0;
					}
				}
			}
			else
			{
				for (int i = 0; i < scrollItems.Count; i++)
				{
					scrollItems[i].Y = currentIter;
					scrollItems[i].X = currentRow;
					currentRow += (int)scrollItems[i].Width;
					if ((i + 1) % numColumns == 0 || numColumns == 0)
					{
						currentIter += (int)scrollItems[i].Height;
						currentRow = 0;
					}
				}
			}
			UpdateVisible();
			needsUpdate = true;
		}

		/// <summary>
		/// Compares each item's span with the window from currentScrollAmount to
		/// currentScrollAmount + visibleHeight. At scroll 250 and visibleHeight 400, an item at
		/// Y=600 is attached (600 &lt; 650), while one at Y=100 with Height 100 is removed (bottom
		/// 200 is not above 250). An item only touching an edge counts as offscreen.
		/// </summary>
		public virtual void UpdateVisible()
		{
			for (int i = 0; i < scrollItems.Count; i++)
			{
				int itemHeight = (int)scrollItems[i].Height;
				int itemTop = (int)scrollItems[i].Y;
				int itemBottom = itemTop + itemHeight;

				// A positive value would keep clips attached that many pixels beyond both edges.
				int offscreenPadding = 0;

				int vissizePadding = (int)(currentScrollAmount + visibleHeight + offscreenPadding);
				int topPadding = (int)(currentScrollAmount - offscreenPadding);

				int itemWidth = (int)scrollItems[i].Width;
				int itemLeft = (int)scrollItems[i].X;
				int itemRight = itemLeft + itemWidth;

				bool isOffscreen = false;

				if (Horz)
				{
					if (itemRight > topPadding && itemLeft < vissizePadding)
					{
						// Horz
						TClip clip = scrollItems[i].GetDrawable();
						if (clip.Parent != itemClip)
						{
							scrollItems[i].AddTo(itemClip);
						}
					}
					else
					{
						isOffscreen = true;
					}
				}
				else
				{
					if (itemBottom > topPadding && itemTop < vissizePadding)
					{
						// Vert
						TClip clip = scrollItems[i].GetDrawable();
						if (clip.Parent != itemClip)
						{
							scrollItems[i].AddTo(itemClip);
						}
					}
					else
					{
						isOffscreen = true;
					}
				}
				if (isOffscreen)
				{
					scrollItems[i].Remove();
				}
			}
		}

		/// <summary>
		/// Converts one item into a fraction of the range, using the first item's height: 20 items
		/// of height 50 with visibleHeight 400 gives 8 visible and a step of 1/12. Max with 1 keeps
		/// the step at most 1 when everything fits.
		/// </summary>
		public void ScrollDownOneItem()
		{
			if (Items.Count == 0)
				return;
			float visibleItemCount = (float)Math.Ceiling(visibleHeight / Items[0].Height);
			ScrollToPercent(ScrollPercent + (1f / Math.Max(1f, Items.Count - visibleItemCount)));
		}

		public void ScrollUpOneItem()
		{
			if (Items.Count == 0)
				return;
			float visibleItemCount = (float)Math.Ceiling(visibleHeight / Items[0].Height);
			ScrollToPercent(ScrollPercent - (1f / Math.Max(1f, Items.Count - visibleItemCount)));
		}

		/// <summary>
		/// Clamps the pixel target to 0..GetScrollHeight(), but ScrollPercent keeps p as passed.
		/// After the first frame the easing continues only while vel is zero.
		/// </summary>
		public void ScrollToPercent(float p)
		{
			float maxScrollAmount = GetScrollHeight();
			destinationScrollAmount = (int)(maxScrollAmount * p);
			if (destinationScrollAmount > maxScrollAmount)
			{
				destinationScrollAmount = (int)maxScrollAmount;
			}
			if (destinationScrollAmount < 0)
			{
				destinationScrollAmount = 0;
			}
			isScrollToPercent = true;
			scrollAmount = (float)Math.Abs(destinationScrollAmount - currentScrollAmount) * 5;
			needsUpdate = true;
			this.ScrollPercent = p;
		}

		/// <summary>
		/// Jumps at once, without animation or clamping; the next Update applies the offset.
		/// </summary>
		public override void SetScrollPercent(float p)
		{
			float maxScrollAmount = GetScrollHeight();
			destinationScrollAmount = (int)(maxScrollAmount * p);
			currentScrollAmount = destinationScrollAmount;
			needsUpdate = true;
			this.ScrollPercent = p;
		}

		public override void EnsureScrollPositionValid()
		{
			float maxScrollAmount = GetScrollHeight();
			float d = Math.Max(0, Math.Min(maxScrollAmount, destinationScrollAmount));
			destinationScrollAmount = (int)d;
			currentScrollAmount = destinationScrollAmount;
			needsUpdate = true;
			ScrollPercent = d / maxScrollAmount;
		}
		/// <summary>
		/// Speed in px/s, positive toward the end. decelleration is a magnitude that
		/// AddScrollVelocity signs to match vel.
		/// </summary>
		private float vel = 0;
		private float decelleration = 100;

		public override void SetScrollVelocity(float vel)
		{
			this.vel = vel;
		}
		/// <summary>
		/// Velocity is clamped to ±1600 px/s. Deceleration takes the sign of the resulting velocity so
		/// that Update pulls it back toward zero.
		/// </summary>
		public override void AddScrollVelocity(float vel)
		{
			this.vel += vel;
			if (this.vel < -1600)
				this.vel = -1600f;
			if (this.vel > 1600)
				this.vel = 1600f;
			if (this.vel > 0)
				decelleration = 600;
			if (this.vel < 0)
				decelleration = -600;

			Debug.Log(vel);
		}

		/// <summary>
		/// Easing mode runs when vel is zero and the target differs, or needsUpdate is set, and
		/// snaps on overshoot. Velocity mode shrinks vel toward zero without crossing it, moves by
		/// it and stops at either end: vel 600 with decelleration 600 stops after 1 s, having moved
		/// 300 px.
		/// </summary>
		public void Update(float timeElapsed)
		{
			float maxScrollAmount = GetScrollHeight();
			if ((vel == 0 && currentScrollAmount != destinationScrollAmount) || needsUpdate)
			{
				if (currentScrollAmount > destinationScrollAmount)
				{
					currentScrollAmount -= timeElapsed * (isScrollToPercent ? scrollAmount : 200.0f);
					if (currentScrollAmount < destinationScrollAmount)
					{
						isScrollToPercent = false;
						currentScrollAmount = destinationScrollAmount;
					}
				}
				if (currentScrollAmount < destinationScrollAmount)
				{
					currentScrollAmount += timeElapsed * (isScrollToPercent ? scrollAmount : 200.0f);
					if (currentScrollAmount > destinationScrollAmount)
					{
						isScrollToPercent = false;
						currentScrollAmount = destinationScrollAmount;
					}
				}

				ScrollPercent = currentScrollAmount / maxScrollAmount;
				if (Horz)
					itemClip.X = -(int)(currentScrollAmount);
				else
					itemClip.Y = -(int)(currentScrollAmount);
				UpdateVisible();
				ThrowOnScroll();
				needsUpdate = false;
			}
			else if (vel != 0)
			{
				if (decelleration > 0 && vel > 0)
				{
					vel -= decelleration * timeElapsed;
					if (vel < 0)
					{
						vel = 0;
					}
				}
				else if (decelleration < 0 && vel < 0)
				{
					vel -= decelleration * timeElapsed;
					if (vel > 0)
					{
						vel = 0;
					}
				}
				currentScrollAmount += vel * timeElapsed;
				if (currentScrollAmount <= 0)
				{
					currentScrollAmount = 0;
					vel = 0;
				}
				else if (currentScrollAmount > maxScrollAmount)
				{
					currentScrollAmount = maxScrollAmount;
					vel = 0;
				}

				// The target follows the offset, so once vel reaches zero the easing mode does not
				// pull the view back.
				destinationScrollAmount = (int)currentScrollAmount;

				ScrollPercent = currentScrollAmount / maxScrollAmount;
				if (Horz)
					itemClip.X = -(int)(currentScrollAmount);
				else
					itemClip.Y = -(int)(currentScrollAmount);
				UpdateVisible();
				ThrowOnScroll();
			}
		}

		/// <summary>
		/// Items not in the list are ignored; otherwise the rest are laid out again, closing the
		/// gap.
		/// </summary>
		public void RemoveItem (RecycledScrollItem<TData, TClip> item)
		{
			if(Items.Contains(item))
			{
				item.Remove();
				Items.Remove(item);
				UpdateItemPositions();
				UpdateVisible();
			}
		}
	}
}
