/*
 * Shows the player's play history, one server page at a time, in a full-screen dialog. Show lays
 * out the art, disables both arrows and calls ShowPage(0). ShowPage records the page and calls
 * LoadPage, which sets waitingForResponse and asks the server for that page. PlayHistoryCallback
 * clears the flag, rebuilds historyDefs, hands them to PlayHistoryList, and enables each arrow
 * from the page number and the raw entry count. While a request is pending, arrow clicks are
 * ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine;
using Engine.Core;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
	class PlayHistoryDialog : Dialog
	{
		public PlayHistoryDialog(Drawable parentClip) : base(parentClip)
		{
			name = "Play History Dialog";

			// MobileChangeLog picks the art set; the nine-slice rect below is applied to whichever
			// background was created.
			if (UISettings.MobileChangeLog)
			{
				background = new Drawable("UIPhone_TitledBackground");
				close = new DrawableButton("UIPhone_CloseButton", string.Empty);
			}
			else
			{
				background = new Drawable("UI_GeneralBox");
				close = new DrawableButton("UI_CloseButton", string.Empty);
			}
			background.NineRect = new Rect(.45f, .79f, .46f, .8f);
			addChild(background);

			addChild(playhistoryList);
			addChild(title);
			addChild(pagenumberDisplay);
			addChild(close);
			addChild(leftPageArrow);
			addChild(rightPageArrow);

			leftPageArrow.OnClick += ClickedPrevPage;
			rightPageArrow.OnClick += ClickedNextPage;
			close.OnClick += CloseClicked;
		}

		#region events

		#region click handlers

		public void CloseClicked()
		{
			Hide();
		}

		#endregion

		#region public interface

		public void Show()
		{
			// The dialog is attached and laid out before the title has any text, so the title is
			// centered again below once its text width is known.
			Active = true;
			parentClip.addChild(this);
			Layout();

			//Text init
			string msgFont = UISettings.MobileChangeLog ? "Grobold26" : "Grobold19";
			title.SetTint(255, 232, 66);
			title.SetText("Play History", msgFont);
			title.X = (DialogWidth - title.TextWidth) / 2;
			title.Y = 15;
			pagenumberDisplay.SetTint(245, 245, 245);
			pagenumberDisplay.SetText("Page " + (currentPage + 1), msgFont);

			// Both arrows use the same art turned 90 degrees; setting ScaleY to -1 on the right
			// one mirrors it.
			leftPageArrow.rotation = 90;
			rightPageArrow.rotation = 90;
			rightPageArrow.ScaleY = -1;
			positionPageArrows();
			// Both arrows stay disabled until PlayHistoryCallback sets them from the first
			// response.
			leftPageArrow.Enabled = false;
			rightPageArrow.Enabled = false;

			DialogManager.Instance.AddDialogToUpdate(this);

			ShowPage(0);

			ShowDialog();
		}

		#endregion

		#endregion

		#region internal methods

		/// <summary>
		/// Requests a page of play history from the server
		/// </summary>
		/// <param name="pageNum"></param>
		private void LoadPage(int pageNum)
		{
			// The shared PlayHistoryDefines list on the data set is replaced with an empty one
			// before each request.
			CrusadersGameDataSet.Instance.PlayHistoryDefines = new List<PlayHistoryDef>();
			waitingForResponse = true;
			// currentPage is zero-based but the request is one-based: page 0, labelled "Page 1",
			// asks the server for page 1.
			ServerRequests.Instance.GetPlayHistory((pageNum + 1), PlayHistoryCallback);
		}

		private void ClickedNextPage()
		{
			if (waitingForResponse)
			{
				return;
			}
			ShowPage(currentPage + 1);
		}

		private void ClickedPrevPage()
		{
			// Page 0 has no previous page, so a click there does nothing.
			if (currentPage == 0 || waitingForResponse)
			{
				return;
			}
			ShowPage(currentPage - 1);
		}

		private void ShowPage(int page)
		{
			// The page number and its label change at once, but the list keeps the old rows until
			// the callback arrives.
			currentPage = page;

			pagenumberDisplay.SetText("Page " + (currentPage + 1), UISettings.MobileChangeLog ? "Grobold26" : "Grobold19");

			LoadPage(page);
		}

		#endregion

		public void PlayHistoryCallback(Dictionary<string, object> details)
		{
			waitingForResponse = false;
			historyDefs.Clear();
			List<Dictionary<string, object>> entries = SafeRead.ListDictStrObj(details, "entries");
			// Reversing here, then reading the list from its end in SetPlayHistory, adds the rows
			// to the pane in the order the server sent them.
			entries.Reverse();
			foreach (Dictionary<string, object> curDict in entries)
			{
				PlayHistoryDef def = new PlayHistoryDef(curDict);
				// Entries with an empty display string are dropped, but they still count toward
				// the full-page test below, which uses entries.Count.
				if (def.displayString != string.Empty)
				{
					historyDefs.Add(def);
				}
			}
			playhistoryList.SetPlayHistory(historyDefs);

			Layout();

			leftPageArrow.Enabled = (currentPage != 0);
			// A full page of at least 45 server entries suggests there may be more. A shorter page
			// is treated as the last.
			rightPageArrow.Enabled = (entries.Count >= PAGESIZE);

		}

		#region Layout Methods

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout();
		}

		public void Layout()
		{
			// The dialog always takes the full screen size, and the background is stretched to
			// match at the end.
			int w = GameSettings.ScreenWidth;
			int h = GameSettings.ScreenHeight;
			int midW = GameSettings.ScreenWidth / 2;
			int midH = GameSettings.ScreenHeight / 2;

			DialogWidth = w;
			DialogHeight = h;

			if (UISettings.MobileChangeLog)
			{
				playhistoryList.X = 25;
				playhistoryList.Y = 80;

				close.X = DialogWidth - (close.Width * 1.5f);
				// On mobile the close button is centered in a 70-pixel top band: a 50-pixel-high
				// button sits at Y 10.
				close.Y = (70 - close.Height) / 2;
			}
			else
			{
				playhistoryList.X = 30;
				playhistoryList.Y = 50;

				close.X = DialogWidth - (close.Width * 1.5f);
				close.Y = close.Height / 2;
			}

			// The list gets the full dialog size and subtracts its own margins and scroll bar from
			// it.
			playhistoryList.Layout(DialogWidth, h);

			title.X = (DialogWidth - title.TextWidth) / 2;

			positionPageArrows();

			background.Width = DialogWidth;
			background.Height = DialogHeight;
		}

		private void positionPageArrows()
		{
			Vector2 pageDims = pagenumberDisplay.GetSprite().TextDimensions;
			// Arrow Y comes from the page label's current Y plus its text height plus 6; the label
			// itself is pinned 75 pixels above the dialog bottom.
			leftPageArrow.Y = rightPageArrow.Y = pagenumberDisplay.Y + pageDims.y + 6;
			pagenumberDisplay.X = (DialogWidth - pageDims.x) / 2;
			pagenumberDisplay.Y = (DialogHeight - pagenumberHeight);

			// The arrows sit 130 pixels to either side of the label's center.
			leftPageArrow.X = pagenumberDisplay.X + (pageDims.x / 2) - 130;
			rightPageArrow.X = pagenumberDisplay.X + (pageDims.x / 2) + 130;
		}
		#endregion
		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
		}

		#region delegates

		public delegate void MessageBoxCallback(bool doSomething);

		#endregion
		Drawable background;
		DrawableButton close;

		Drawable title = new Drawable();
		Drawable pagenumberDisplay = new Drawable();

		int currentPage = 0;
		/// <summary>
		/// Distance of the page label from the dialog bottom.
		/// </summary>
		int pagenumberHeight = 75;

		int PAGESIZE = 45;
		/// <summary>
		/// True from LoadPage until PlayHistoryCallback runs.
		/// </summary>
		bool waitingForResponse = false;
		DrawableButton leftPageArrow = new DrawableButton("YellowArrowButtonLarge", string.Empty);
		DrawableButton rightPageArrow = new DrawableButton("YellowArrowButtonLarge", string.Empty);
		List<PlayHistoryDef> historyDefs = new List<PlayHistoryDef>();
		PlayHistoryList playhistoryList = new PlayHistoryList();
	}
}
