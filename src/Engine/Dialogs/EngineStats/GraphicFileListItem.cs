/*
 * One row of the graphic list: a coloured bar with the def's ID, name and version. The bar is
 * tinted dark blue when unloaded, lighter blue when loaded and red when loading failed. The row
 * listens to its def's OnChange and redraws itself through Init. It raises OnClick only when the
 * mouse is released close to where it was pressed, so dragging to scroll doesn't select.
 */
using System;
using UnityEngine;
using Engine.Display;

namespace Engine.Dialogs.EngineStats
{
	public class GraphicFileListItem : Engine.Display.Drawable
	{
		public GraphicDef Def = null;
		public Action<GraphicFileListItem> OnClick = null;
		public Drawable background = new Drawable();
		Drawable nameText = new Drawable();
		
		int width = 200;
		int height = 20;

		Color activeColor = new Color(53/255f, 127/255f, 201/255f);
		Color loadedColor = new Color(53/255f, 127/255f, 201/255f);
		Color unloadedColor = new Color(30/255f, 60/255f, 100/255f);
		Color errorColor = new Color(230/255f, 60/255f, 60/255f);
		Color color;

		public GraphicFileListItem ()
		{
			addChild(background);
			addChild (nameText);
			background.Events.MouseDown += MouseDown;
			background.Events.MouseUp += MouseUp;
		}
		
		
		public void DefChanged(GraphicDef def)
		{
			Init (def);
		}

		public void Init(GraphicDef def)
		{
			// Unsubscribes from the previous def so a recycled row reacts only to the def it
			// currently shows.
			if(Def != null)
			{
				Def.OnChange -= DefChanged;
			}
			Def = def;
			Def.OnChange += DefChanged;

			// The unloaded colour is the default. Only Loaded and Failed replace it, so any other
			// load state keeps it.
			color = unloadedColor;  
			if(def.LoadStatus == GraphicDef.LoadState.Loaded)
			{
				color = loadedColor;
			}
			if(def.LoadStatus == GraphicDef.LoadState.Failed)
			{
				color = errorColor;
			}
			nameText.SetText(def.ID + ": " + def.Name + " v" + def.Version, "Verdana12");
			// SetWidth redraws the background with the new colour, so it must run after the colour
			// is chosen.
			SetWidth (width);
		}

		public void SetWidth(int width)
		{
			this.width = width;
			background.GetSprite().SetAsBox(width, height, color, color);
			nameText.X = 5;
			nameText.Y = (height - nameText.TextHeight)/2;
		}



		Vector3 mDownLoc = new Vector2();
		public void MouseDown(Drawable c)
		{
			mDownLoc = Input.mousePosition;
		}
		
		public void MouseUp(Drawable c)
		{
			// Presses that move less than 15 px count as clicks: down at (100,200) and up at
			// (110,205) gives about 11.2, which counts as a click.
			if((mDownLoc - Input.mousePosition).magnitude < 15)
			{
				if(OnClick != null)
				{
					OnClick(this);
				}
			}
		}
	}
}
