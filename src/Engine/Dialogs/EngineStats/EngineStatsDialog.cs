/*
 * A full-screen debug dialog with the graphic definitions listed on the left and a preview of the
 * selected one on the right. It also has a close button and a button that clears the local file
 * cache. Show lays the dialog out, fills the list from GraphicFactory's current definition list,
 * shows it and registers it for updates. Picking a list item passes its GraphicDef to the preview
 * box through GraphicSelected.
 */
using UnityEngine;
using Engine.Core;
using Engine.Utilities;
using Engine.Display;

namespace Engine.Dialogs.EngineStats
{
	public class EngineStatsDialog : Dialog
	{
		Drawable background = new Drawable();

		DrawableButton close = new DrawableButton("UI_CloseButton","");
		DrawableButton clearLocalCacheButton = new DrawableButton("UI_GenericRedButton", "Clear Local Cache");

		GraphicFileList graphicFileList = new GraphicFileList();
		GraphicPreviewBox previewBox = new GraphicPreviewBox();

		GraphicDef selectedDef;
		
		public EngineStatsDialog(Drawable parentClip) : base(parentClip)
		{
			DialogWidth = GameSettings.ScreenWidth;
			DialogHeight = GameSettings.ScreenHeight;
			name = "Engine Stats Dialog";

			addChild (close);
			close.OnClick += CloseClicked;

			clearLocalCacheButton.SetWidth(160);
			addChild(clearLocalCacheButton);
			clearLocalCacheButton.OnClick += ClearLocalCacheClicked;

			graphicFileList.OnItemSelected = GraphicSelected;
			addChild(graphicFileList);
			addChild(previewBox);
		}
		
		public void ClearLocalCacheClicked()
		{
			// The confirmation box is opened before ClearCache runs.
			DialogManager.Instance.ShowMessageBox("Cache Cleared!", "OK", "Cool");
			LocalFiles.Instance.ClearCache();
		}

		public void GraphicSelected(GraphicDef def)
		{
			// The selection is kept here as well as handed to the preview box.
			selectedDef = def;
			previewBox.SetGraphic(def);
		}


		public void CloseClicked()
		{
			Hide();
		}

		public void Show()
		{
			Active = true;
			Layout();
			// The list is refilled on every Show, so it reflects definitions loaded or unloaded
			// since the last time it was open.
			graphicFileList.SetGraphics(GraphicFactory.Instance.GetGraphicDefList());
			ShowDialog ();
			DialogManager.Instance.AddDialogToUpdate(this);
		}

		/// <summary>
		/// Layout reads the screen size from GameSettings, so re-running it refits the panels to
		/// the new resolution.
		/// </summary>
		public override void ResolutionChanged (int width, int height)
		{
			base.ResolutionChanged (width, height);
			Layout();
		}

		/// <summary>
		/// The list gets 260 px of width at full height. The 600-wide preview starts at X 270,
		/// leaving a 10 px gap. The close button sits at the right edge, one button-height down.
		/// </summary>
		public void Layout()
		{
			int nWidth = GameSettings.ScreenWidth;
			int nHeight = GameSettings.ScreenHeight;
			DialogWidth = nWidth;
			DialogHeight = nHeight;
			
			int graphicListWidth = 260;
			graphicFileList.SetSize(graphicListWidth, nHeight);
			previewBox.SetSize (600, nHeight);

			background.GetSprite().SetAsBox(nWidth, nHeight, Color.black, Color.black);
			close.X = nWidth - close.Width;
			close.Y = close.Height;
			previewBox.X = graphicListWidth + 10;
		}

		public override void Update (float timeElapsed)
		{
			base.Update (timeElapsed);
		}
	}
}
