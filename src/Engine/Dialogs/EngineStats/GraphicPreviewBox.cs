/*
 * A preview panel for one GraphicDef. It draws an animation preview that is shrunk to fit and
 * centred in a square area, and shows the def's name and its current sequence as a 1-based index.
 * Two arrow buttons step through sequences with wrap-around, and another button asks
 * GraphicFactory to unload the def. SetGraphic hands the def to the preview drawable. When that
 * drawable raises OnGraphicChanged, the labels are refreshed, the preview is re-fitted and its
 * animation restarts. SetSize rebuilds the layout and re-fits the preview.
 */
using UnityEngine;
using Engine.Display;
using System;
using Engine.Utilities;




namespace Engine.Dialogs.EngineStats
{
	public class GraphicPreviewBox : Drawable
	{
		
		int height = 200;
		int width = 400;

		DrawableButton unloadSelected = new DrawableButton("UI_GenericRedButton", "Unload Graphic");
		Drawable background = new Drawable();
		Drawable previewBackground = new Drawable();
		Drawable preview = new Drawable();
		/// <summary>
		/// A 4×4 white marker placed on the preview's origin point.
		/// </summary>
		Drawable previewCenter = new Drawable();
		GraphicDef def = null;
		Drawable nameText = new Drawable();

		DrawableButton nextSequenceButton = new DrawableButton("UI_GenericBlueButton", "->");
		DrawableButton prevSequenceButton = new DrawableButton("UI_GenericBlueButton", "<-");
		Drawable sequenceText = new Drawable();

		public GraphicPreviewBox ()
		{
			sequenceText.SetText("0/0", "Verdana12");

			addChild(background);
			addChild(previewBackground);
			nameText.SetText("Graphic Name", "Verdana12");
			addChild(nameText);
			addChild(nextSequenceButton);
			addChild(prevSequenceButton);
			addChild(sequenceText);
			addChild(preview);
			addChild(previewCenter);
			addChild(unloadSelected);
			
			// Sizes the panel to its 400×200 defaults before any graphic is set.
			SetSize(width, height);

			nextSequenceButton.OnClick += NextSequence;
			prevSequenceButton.OnClick += PrevSequence;
			preview.OnGraphicChanged += PreviewGraphicChanged;
			unloadSelected.OnClick += UnloadSelectedClicked;
		}

		public void UnloadSelectedClicked()
		{
			if(def != null)
			{
				GraphicFactory.Instance.UnloadGraphicDef(def);
			}
		}

		public void NextSequence() 
		{
			// Does nothing until a def has been chosen.
			if(def == null) {return; }
			int next = preview.GetSequence() + 1;
			// Wraps forward: with 3 sequences, stepping from index 2 gives 3, which equals the
			// count, so it goes back to 0.
			if(next == preview.NumSequences())
			{
				next = 0;
			}
			preview.SetSequence(next, 0);
			preview.gotoAndPlay (0);
			// Shows the 1-based position over the def's sequence count, for example "1/3".
			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12");
		}

		public void PrevSequence() 
		{
			if(def == null) {return; }
			int next = preview.GetSequence() - 1;
			// Wraps backward: stepping from 0 to -1 jumps to the last index, count - 1.
			if(next == -1)
			{
				next = preview.NumSequences() - 1;
			}
			preview.SetSequence(next, 0);
			preview.gotoAndPlay (0);
			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12");
		}

		public void SetSize(int width, int height) 
		{
			this.width = width;
			this.height = height;
			int centerBoxSize = 160;
			// The preview square may be at most the width minus 160: 240 for the default 400
			// width.
			int previewSize = width - centerBoxSize;
			float colorDenom = 255;
			Color centerColor = new Color(1,1,1);
			previewCenter.GetSprite().SetAsBox(4,4, centerColor, centerColor);
			
			Color bgColor = new Color(53/colorDenom, 127/colorDenom, 201/colorDenom);
			background.GetSprite().SetAsBox(width, height, bgColor, bgColor);
			int titleBarHeight = 20;
			int textBarHeight = 16 + 10;
			//draw portion
			int previewMargin = 5;
			// The height left after the 20 px title bar, the 26 px sequence bar and two 5 px
			// margins. For height 200 that is 144; the smaller of this and 240 gives a 144×144
			// square.
			int previewHeight = height - (textBarHeight + titleBarHeight + previewMargin*2);
			previewHeight = Math.Min(previewSize, previewHeight);
			previewBackground.GetSprite().SetAsBox(previewHeight, previewHeight, new Color(53/colorDenom, 50/colorDenom, 100/colorDenom), new Color(53/colorDenom, 50/colorDenom, 100/colorDenom));
			previewBackground.X = previewMargin;
			previewBackground.Y = titleBarHeight + previewMargin;
			nameText.X = previewMargin;
			nameText.Y = (titleBarHeight - nameText.TextHeight)/2;
			prevSequenceButton.X = previewMargin;
			// The sequence controls sit 2 px below the preview square, with the next button
			// aligned to the square's right edge.
			prevSequenceButton.Y = previewBackground.Y + previewBackground.Height + 2;
			
			sequenceText.X = prevSequenceButton.X + prevSequenceButton.Width + previewMargin;
			sequenceText.Y = prevSequenceButton.Y;

			nextSequenceButton.Y = prevSequenceButton.Y;
			nextSequenceButton.X = previewBackground.X + previewBackground.Width - nextSequenceButton.Width;

			// The unload button is pinned to the panel's bottom-right corner.
			unloadSelected.X = width - unloadSelected.Width;
			unloadSelected.Y = height - unloadSelected.Height;

			PositionPreviewGraphic();
		}

		public void SetGraphic(GraphicDef def)
		{
			this.def = def;
			preview.SetGraphicDef(def);
		}

		public void PositionPreviewGraphic()
		{
			// Scale is reset to 1 first so the fit is worked out from the graphic's unscaled size
			// rather than from a previous fit.
			preview.ScaleX = 1;
			preview.ScaleY = 1;
			float scaleAmount = 1f;
			// Only shrinks, never enlarges. A 288×144 graphic in a 144×144 square gives min(0.5,
			// 1) = 0.5.
			if(preview.Width > previewBackground.Width || preview.Height > previewBackground.Height)
			{
				scaleAmount = Math.Min (previewBackground.Width/preview.Width, previewBackground.Height/preview.Height);
			}
			preview.ScaleX = scaleAmount;
			preview.ScaleY = scaleAmount;
			// Position is zeroed so getRect's x and y give the graphic's offset from its own
			// origin. The next lines subtract that offset so the visible bounds, not the origin,
			// are centred in the square.
			preview.X = 0;
			preview.Y = 0;
			Rect previewRect = preview.getRect ();
			preview.X = previewBackground.X + (previewBackground.Width - previewRect.width)/2 - previewRect.x;
			preview.Y = previewBackground.Y + (previewBackground.Height - previewRect.height)/2 - previewRect.y;
			// Shifting by 2 centres the 4×4 marker on the preview's origin.
			previewCenter.X = preview.X - 2;
			previewCenter.Y = preview.Y - 2;
		}

		public void PreviewGraphicChanged(Drawable preview)
		{
			// Uses the def last passed to SetGraphic for the title. The sequence is read from the
			// drawable that raised the event.
			nameText.SetText(def.ID + ": " + def.Name + " v" + def.Version, "Verdana12");
			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12");
			PositionPreviewGraphic();
			preview.gotoAndPlay(0);
		}
	}
}
