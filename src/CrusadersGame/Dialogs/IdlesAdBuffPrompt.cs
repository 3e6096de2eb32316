/*
 * Shows a modal prompt offering to watch an ad for more idols: an idol icon with a "+25%" label,
 * explanatory text, and Watch and Skip buttons, each with an idol count beneath it. Layout is
 * fixed once in the constructor for a 400 x 280 dialog. Show stores the caller's callback, fills
 * in both counts and opens the dialog. Watch passes true and Skip passes false to that callback
 * before the dialog hides.
 */
using UnityEngine;
using Engine.Utilities;
using Engine.Display;
using Engine.Dialogs;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs {
	public class IdlesAdBuffPrompt : Dialog
	{

		Drawable background;
		/// <summary>
		/// Set by each Show call; when null, the buttons only hide the dialog.
		/// </summary>
		System.Action<bool> callbackFunction;
		Engine.Display.UniformScaledGraphic idolIcon = new Engine.Display.UniformScaledGraphic(64,64, 2);
		Drawable idolPercentText = new Drawable();
		DrawableButton okButton = new DrawableButton("UI_GenericGreenButton", "Watch");
		DrawableButton cancelButton = new DrawableButton("UI_GenericRedButton", "Skip");
		Engine.Display.UniformScaledGraphic idolIconPass = new Engine.Display.UniformScaledGraphic(32,32, 1);
		Drawable idolCountPass = new Drawable();
		Engine.Display.UniformScaledGraphic idolIconWatch = new Engine.Display.UniformScaledGraphic(32,32, 1);
		Drawable idolCountWatch = new Drawable();
		Drawable text = new Drawable();
		Drawable title = new Drawable();



		public IdlesAdBuffPrompt(Drawable parentClip) : base(parentClip)
		{
			background = new Drawable("UIPhone_TitledBackground");

			DialogWidth = 400;
			DialogHeight = 280;
			text.TextAreaWidth = DialogWidth - 40;
			text.X = 20;

			name = "Idle Ad Prompt";
			background.NineRect = new Rect(0.5f, 0.6f, 0.6f, 0.7f);
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			this.addChild(background);
			addChild(text);

			addChild(title);
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_ad_title"), "Grobold36", "left", 1);
			title.SetTint(new Color(1.0f, 230/255f, 64/255f));
			// Centred horizontally, and vertically within the top 60-pixel title band.
			title.X = (DialogWidth - title.TextWidth)/2;
			title.Y = (60 - title.TextHeight)/2;


			okButton.SetWidth(100);
			cancelButton.SetWidth(100);
			// Despite its name, this is the horizontal gap: the int cast then integer division
			// gives (400 - 100 - 100) / 3 = 66, placing Watch at X 66 and Skip at 232.
			int yIndent = (int)(DialogWidth-okButton.Width - cancelButton.Width) / 3;
			// The buttons sit 2.5 button heights above the dialog bottom, which leaves room for
			// the idol-count rows below them.
			okButton.Y = DialogHeight - okButton.Height * 2.5f;
			okButton.X = yIndent;
			cancelButton.Y = okButton.Y;
			cancelButton.X = okButton.X + okButton.Width + yIndent;

			addChild(idolIcon);
			idolPercentText.SetText("+25%",  "Grobold36", "left", 1);
			idolIcon.SetGraphicByName("Icon_Idol_Monkey");
			idolIcon.X = (DialogWidth - (idolIcon.MaxWidth + idolPercentText.TextWidth/2))/2;
			idolIcon.Y = 70;
			idolPercentText.X = idolIcon.X + 60;
			idolPercentText.Y = idolIcon.Y + 15;
			text.Y = idolIcon.Y + idolIcon.MaxHeight + 10;
			text.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_ad_text"), "Verdana16", "left", 1);
			// The counts read "x0 Idols" until Show replaces them.
			addChild(idolIconPass);
			addChild(idolCountPass);
			addChild(idolIconWatch);
			addChild(idolCountWatch);
			idolIconPass.SetGraphicByName("Icon_Idol_Monkey");
			idolCountPass.SetText("x0 Idols", "Verdana16", "left", 1);
			// The Skip count goes under the cancel button and the Watch count under the OK button,
			// 3 pixels below, with text 3 pixels right of the icon.
			idolIconPass.X = cancelButton.X;
			idolIconPass.Y = cancelButton.Y + cancelButton.Height + 3;
			idolCountPass.X = idolIconPass.X + idolIconPass.MaxWidth + 3;
			idolCountPass.Y = idolIconPass.Y;

			idolIconWatch.SetGraphicByName("Icon_Idol_Monkey");
			idolCountWatch.SetText("x0 Idols", "Verdana16", "left", 1);
			idolIconWatch.X = okButton.X;
			idolIconWatch.Y = okButton.Y + okButton.Height + 3;
			idolCountWatch.X = idolIconWatch.X + idolIconWatch.MaxWidth + 3;
			idolCountWatch.Y = idolIconWatch.Y;

			idolIconWatch.SetGraphicByName("Icon_Idol_Monkey");
			idolCountWatch.SetText("x0 Idols", "Verdana16", "left", 1);

			addChild(idolPercentText);
			addChild(okButton);
			addChild(cancelButton);

			cancelButton.OnClick += ClickedCancel;
			okButton.OnClick += ClickedOK;
		}

		/// <summary>
		/// The callback runs before Hide, for both buttons.
		/// </summary>
		public void ClickedCancel()
		{
			if(callbackFunction != null)
				callbackFunction(false);
			Hide();
		}
		
		public void ClickedOK()
		{	
			if(callbackFunction != null)
				callbackFunction(true);
			Hide();
		}

		/// <summary>
		/// idols is the count shown for skipping and adIdols the count shown for watching; each
		/// call replaces any earlier callback.
		/// </summary>
		public void Show(int idols, int adIdols, System.Action<bool> callbackFunction)
		{
			this.callbackFunction = callbackFunction;
			idolCountWatch.SetText("x" + adIdols + " Idols","Verdana16", "left", 1);
			idolCountPass.SetText("x" + idols + " Idols", "Verdana16", "left", 1);
			ShowDialog();		
		}

	}
}
