using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The changelog entries, newest first: each entry's version and title, then its text.
	/// Entries that no longer fit in the height given are left off.
	/// </summary>
	class ChangelogList : Drawable
	{
		private List<Drawable> titles = new List<Drawable>();
		private List<Drawable> contents = new List<Drawable>();

		public void Layout(int width, int height)
		{
			foreach (Drawable d in titles.Concat(contents))
			{
				d.RemoveFromParent();
			}
			titles.Clear();
			contents.Clear();

			float textWidth = width - 60;
			float y = 0;
			foreach (ChangeLogDef def in CrusadersGameDataSet.Instance.ChangeLogDefines.OrderByDescending(d => d.Timestamp))
			{
				if (y >= height - 80)
				{
					break;
				}

				Drawable title = new Drawable();
				title.Tint = Color.yellow;
				title.TextAreaWidth = textWidth;
				title.SetText(def.Version + " " + def.Title, "Grobold20", "left", 1f);
				title.Y = y;
				addChild(title);
				titles.Add(title);
				y += title.TextHeight + 5;

				Drawable content = new Drawable();
				content.TextAreaWidth = textWidth;
				content.SetText(def.Content, "Verdana14", "left", 1f);
				content.Y = y;
				addChild(content);
				contents.Add(content);
				y += content.TextHeight + 20;
			}
		}
	}
}
