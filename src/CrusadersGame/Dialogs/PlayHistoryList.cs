/*
 * Scrollable list that turns PlayHistoryDef entries into rows of varying height. SetPlayHistory
 * measures each entry's text to size a recycled scroll item. The pane asks GetPlayHistoryListItem
 * for a pooled row only when it needs one and hands it back through ReturnPlayHistoryListItem.
 * Layout sizes the pane, the scroll bar and the mask from the dialog size, then rebuilds the items
 * for the new width.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	class PlayHistoryList : Drawable 
	{
		public Action<GraphicDef> OnItemSelected;
		bool doTint = false;
		private int height = 10;
		private int width = 10;

		private List<PlayHistoryDef> defs = new List<PlayHistoryDef>();
		ScrollPaneVHRecycling<PlayHistoryDef, PlayHistoryListItem> playHistoryPane = new ScrollPaneVHRecycling<PlayHistoryDef, PlayHistoryListItem>();
		ScrollBar scrollBar = new ScrollBar();

		//A mask that covers the scroll pane, used because scissor doesn't work.
		Drawable mask = new Drawable();

		#region drawableobjectpool
		private ObjectPool<PlayHistoryListItem> playHistoryListItemPool = new ObjectPool<PlayHistoryListItem>();
		#endregion
		public PlayHistoryList()
		{
			scrollBar.SetScrollPane(playHistoryPane);
			scrollBar.Init("YellowArrowButton", "InventoryScrollBG", "InventoryScroller", false, false);
			scrollBar.SetScrollWidthScale(.5f);

			// Mask layer 8 matches the MaskLayer set on each PlayHistoryListItem. The mask sits at
			// child index 0 and forwards flicks and presses to the scroll bar.
			mask.GetSprite().SetAsMask(8);
			addChild(mask);
			setChildIndex(mask, 0);
			mask.Events.MouseFlick += scrollBar.Flicked;
			mask.Events.MouseDown += scrollBar.BeginTouchScroll;
			addChild(playHistoryPane);
			addChild(scrollBar);
		}

		public void Layout(int width, int height)
		{
			int topspacing = 70;
			int scrollbarspacing = 30;
			int bottomspacing = 50;
			this.height = height;
			// Usable height loses 70 at the top and twice 50 at the bottom: a 768-pixel-high
			// dialog gives 598 for the bar, the mask and the pane.
			scrollBar.SetHeight(height - topspacing - (bottomspacing * 2), 0);
			scrollBar.X = width - (scrollBar.Width / 2) - (scrollbarspacing * 2);       //This is for the scroll wheel
			// Row width is the given width less 60 pixels of spacing and the scroll bar's width.
			this.width = width - (scrollbarspacing * 2) - (int)scrollBar.Width;
			mask.GetSprite().SetAsBox(this.width, height - topspacing - (bottomspacing * 2), Color.black, Color.black);
			mask.X = 0;
			playHistoryPane.Init(height - topspacing - (bottomspacing * 2), 1, false);
			playHistoryPane.UpdateItemPositions();
			// The current defs are rebuilt so item sizes follow the new width.
			SetPlayHistory(defs);


		}

		public void SetPlayHistory(List<PlayHistoryDef> playHistoryDefs)
		{
			defs = playHistoryDefs;
			// tempItem is never added to the display; it only measures text height.
			Drawable tempItem = new Drawable();
			float totalsum = 0;
			tempItem.TextAreaWidth = width - 20;
			playHistoryPane.ClearPane();
			for (int i = playHistoryDefs.Count - 1; i >= 0; i--)
			{
				string temp = playHistoryDefs[i].displayDate + "\n" + playHistoryDefs[i].displayString;
				// Text is measured in 10000-character pieces and their heights are summed: 25000
				// characters gives pieces of 10000, 10000 and 5000.
				int cliplevel = temp.Length / 10000;
				int startingpos = 0;
				for (int u = 0; u <= cliplevel; u++)
				{
					int length = (u == cliplevel) ? (temp.Length - startingpos) : 10000;
					tempItem.SetText(temp.Substring(startingpos, length), "Verdana12");
					startingpos += 10000;
					totalsum += tempItem.TextHeight;
				}
				playHistoryPane.AddItem(new RecycledScrollItem<PlayHistoryDef, PlayHistoryListItem>(playHistoryDefs[i], width, (int)totalsum, GetPlayHistoryListItem, ReturnPlayHistoryListItem));
				totalsum = 0;
			}

		}

		#region drawableobjectpool helpers
		public PlayHistoryListItem GetPlayHistoryListItem(PlayHistoryDef def)
		{
			PlayHistoryListItem phi = playHistoryListItemPool.GetNextObject();
			if (phi.Def == null)
			{
				//First pull.
				phi.background.Events.MouseFlick += scrollBar.Flicked;
				phi.background.Events.MouseDown += scrollBar.BeginTouchScroll;
			}
			// The tint flips on every fetch, so row shading alternates in the order rows are
			// fetched.
			doTint = !doTint;
			// Layout runs before Init so that the row's width is set when SetTexts sizes its text
			// areas.
			phi.Layout(width, doTint);
			phi.Init(def);
			return phi;
		}

		public void ReturnPlayHistoryListItem(Drawable returnItem)
		{
			playHistoryListItemPool.ReturnObject((PlayHistoryListItem)returnItem);
		}
		#endregion
	}
}
