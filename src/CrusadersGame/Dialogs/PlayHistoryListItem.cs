/*
 * One row of play history text on a brown box. Init splits the date and the display string into
 * text chunks, then Layout stacks the chunks and sizes the box to their total height. A press and
 * release close together on the box count as a click.
 */
using System.Collections.Generic;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Class for PlayHistoryListItem. Uses recycled scroll item.
	/// </summary>
	class PlayHistoryListItem : Drawable
	{
		public Drawable background = new Drawable();
		int height = 0;
		int width = 200;
		string tempString;
		List<Drawable> contentTextList = new List<Drawable>();
		bool isTinted = false;
		/// <summary>
		/// Pointer position at the last MouseDown, compared against in MouseUp.
		/// </summary>
		Vector3 mDownLoc = new Vector2();

		#region actions
		public System.Action<PlayHistoryListItem> OnClick;
		#endregion
		public PlayHistoryDef Def;

		public PlayHistoryListItem()
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			background.Events.MouseDown += MouseDown;
			background.Events.MouseUp += MouseUp;
			// Layer 8 matches the mask set up in PlayHistoryList, which clips rows to the pane.
			Masked = true;
			MaskLayer = 8;
		}

		public void Init(PlayHistoryDef def)
		{
			Def = def;
			SetTexts(def);
			Layout(width, isTinted);
		}

		void SetTexts(PlayHistoryDef def)
		{
			int rightSidePadding = 20;
			tempString = def.displayDate + "\n" + def.displayString;
			// Pooled rows are reused, so the previous entry's chunks are removed before new ones
			// are built.
			foreach (Drawable d in contentTextList)
			{
				removeChild(d);
			}
			contentTextList.Clear();
			int cliplevel = tempString.Length / 10000;
			int startingpos = 0;
			for (int u = 0; u <= cliplevel; u++)
			{
				int length = (u == cliplevel) ? (tempString.Length - startingpos) : 10000;
				int skip = (u > 0) ? 1 : 0;
				if (u > 0 && u < cliplevel)
				{
					string temp = tempString.Substring(startingpos, length);
					// Later chunks other than the last are cut back to their last newline, when they have one. This stops text being split
					// mid-line, and the skip below passes over that newline.
					int nl = temp.LastIndexOf('\n');
					// Example: for 25000 characters where the middle chunk's last newline is at
					// 9500, the chunks are 10000 characters from 0, then 9500 from 10000, then the
					// remaining 5499 from 19501.
					if (nl >= 0) length = nl; else skip = 0;
				}

				Drawable tempDrawable = new Drawable();
				addChild(tempDrawable);
				tempDrawable.TextAreaWidth = width - rightSidePadding;
				tempDrawable.SetText(tempString.Substring(startingpos, length), "Verdana12");
				contentTextList.Add(tempDrawable);
				startingpos += (length + skip);
			}
		}

		public void Layout(int width, bool doTint)
		{
			isTinted = doTint;
			int spaceFromMargin = 10;
			this.width = width;
			float ycoord = 0;
			foreach (Drawable d in contentTextList)
			{
				d.X = spaceFromMargin;
				d.Y = ycoord;
				// Each chunk starts where the previous one's text height ends, and the running
				// total becomes the box height.
				ycoord += d.TextHeight;
			}

			// Untinted rows use the same brown multiplied by 0.8 on every channel, alpha included.
			Color barColor = new Color(111.00f / 255, 34.00f / 255, 8.00f / 255), lessBarColor = new Color(111.00f / 255, 34.00f / 255, 8.00f / 255) * .8f;
			background.GetSprite().SetAsBox(width, (int)ycoord, (!doTint) ? lessBarColor : barColor, (!doTint) ? lessBarColor : barColor);
		}


		public void MouseDown(Drawable c)
		{
			mDownLoc = Input.mousePosition;
		}

		public void MouseUp(Drawable c)
		{
			// Less than 15 pixels of movement counts as a tap, so drag-scrolling over a row does
			// not fire OnClick.
			if ((mDownLoc - Input.mousePosition).magnitude < 15)
			{
				if (OnClick != null)
				{
					OnClick(this);
				}
			}
		}

	}
}
