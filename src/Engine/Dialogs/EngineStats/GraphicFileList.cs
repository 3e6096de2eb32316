/*
 * A scrolling list of GraphicDefs built on a recycling scroll pane. Each def becomes a
 * RecycledScrollItem with row size 120×21. The pane takes row visuals from an object pool through
 * GetGraphicFileListItem and hands them back through ReturnGraphicFileListItem. Rows forward
 * clicks to OnItemSelected and pass flicks and presses on their background to the scroll bar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Utilities;
using Engine.Display;





namespace Engine.Dialogs.EngineStats
{
	public class GraphicFileList : Drawable
	{
		public Action<GraphicDef> OnItemSelected = null;
		
		ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem> filePane = new ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem>();
		ScrollBar scrollBar = new ScrollBar();
		
		int height = 400;
		int width = 230;
		
		ObjectPool<GraphicFileListItem> fileListItemPool = new ObjectPool<GraphicFileListItem>();

		public GraphicFileList ()
		{
			scrollBar.SetScrollPane (filePane);
			scrollBar.Init ("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false);

			SetSize (width, height);

			addChild (filePane);
			addChild (scrollBar);
		}

		/// <summary>
		/// A 50 px margin is kept top and bottom: a height of 400 gives a 300-high pane and scroll
		/// bar.
		/// </summary>
		public void SetSize(int width, int height)
		{
			this.width = width;
			this.height = height;

			int playMarginTop = 50;
			scrollBar.SetHeight (height - playMarginTop * 2);
			filePane.Init (height - playMarginTop * 2, 1, false);
			filePane.UpdateItemPositions();
			// Right-aligns the scroll bar inside the list's width.
			scrollBar.X = filePane.X + width - scrollBar.Width;
			scrollBar.Y = playMarginTop;
			filePane.Y = playMarginTop;
		}

		public void SetGraphics(List<GraphicDef> graphicDefs)
		{
			// The pane is cleared first, so each call replaces the list rather than appending to
			// it.
			filePane.ClearPane();
			for(int i=0; i < graphicDefs.Count; i++)
			{
				filePane.AddItem(new RecycledScrollItem<GraphicDef, GraphicFileListItem>(graphicDefs[i], 120, 21, GetGraphicFileListItem, ReturnGraphicFileListItem));
			}
		}

		public GraphicFileListItem GetGraphicFileListItem(GraphicDef def)
		{
			GraphicFileListItem item = fileListItemPool.GetNextObject();
			// A null Def marks a pooled row whose Init has never run. Handlers are attached only
			// then, so reused rows don't pile up duplicate subscriptions.
			if(item.Def == null)
			{
				item.OnClick += SelectItem;
				item.background.Events.MouseFlick += scrollBar.Flicked;
				item.background.Events.MouseDown += scrollBar.BeginTouchScroll;
			}
			item.Init (def);
			// Rows are stretched to the list's current width, not their own default of 200.
			item.SetWidth (width);

			return item;
		}

		public void ReturnGraphicFileListItem(Drawable returnItem)
		{
			fileListItemPool.ReturnObject((GraphicFileListItem)returnItem);
		}
		
		public void SelectItem(GraphicFileListItem item)
		{
			if(OnItemSelected != null)
			{
				OnItemSelected(item.Def);
			}
		}
	}
}
