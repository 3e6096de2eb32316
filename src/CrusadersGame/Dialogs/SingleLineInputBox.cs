/*
 * Shows a title, a text field and OK and Cancel buttons, and collects typed keys into a string for
 * the caller's callback. Init runs before each showing: it stores the callback, sets the title and
 * clears the line. While the dialog is active, Update reads Input.inputString each frame, applying
 * backspaces, submitting on Return and appending other characters. OK and Return hide the dialog
 * and pass the trimmed line; Cancel and the back button hide it and pass null.
 */
using System;
using Engine.Dialogs;
using Engine.Display;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Asks for one line of text (a link code, an e-mail address). Typed characters come from
	/// Input.inputString each frame; OK or Return hands the line to the callback, Cancel hands it
	/// null.
	/// </summary>
	public class SingleLineInputBox : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable inputBackground = new Drawable("UI_GeneralBox");
		private Drawable inputText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton cancelButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);

		/// <summary>
		/// Set by Init; OK or Cancel passes a single answer through it.
		/// </summary>
		private Action<string> callbackFunction;
		private string input = string.Empty;

		public SingleLineInputBox(Drawable parentClip) : base(parentClip)
		{
			name = "SingleLineInputBox";
			DialogWidth = 500;
			DialogHeight = 250;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.TextAreaWidth = DialogWidth - 40;
			titleText.X = 20;
			titleText.Y = 25;
			addChild(titleText);

			inputBackground.NineRect = Drawable.DefaultNineRect;
			inputBackground.Width = DialogWidth - 60;
			inputBackground.Height = 50;
			inputBackground.X = 30;
			inputBackground.Y = 90;
			addChild(inputBackground);

			inputText.X = inputBackground.X + 10;
			inputText.Y = inputBackground.Y + 12;
			addChild(inputText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(120);
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), "Grobold20", "left", 1f);
			cancelButton.MatchTextSize = false;
			cancelButton.SetWidth(120);
			cancelButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), "Grobold20", "left", 1f);

			// Splits the room the two buttons leave into three equal gaps. If each button is 120
			// wide, gap is 260 / 3 = 86, so OK sits at 86 and Cancel at 86 + 120 + 86 = 292.
			int gap = (int)(DialogWidth - okButton.Width - cancelButton.Width) / 3;
			okButton.X = gap;
			okButton.Y = DialogHeight - okButton.Height - 25;
			cancelButton.X = okButton.X + okButton.Width + gap;
			cancelButton.Y = okButton.Y;
			addChild(okButton);
			addChild(cancelButton);

			okButton.OnClick = ClickedOK;
			cancelButton.OnClick = ClickedCancel;
		}

		/// <summary>
		/// Starts each showing with an empty line.
		/// </summary>
		public void Init(string title, Action<string> callbackFunction)
		{
			this.callbackFunction = callbackFunction;
			titleText.SetText(title, "Grobold20", "center");
			input = string.Empty;
			inputText.SetText(input, "Verdana14");
		}

		public void Show()
		{
			ShowDialog();
		}

		public override void Update(float timeElapsed)
		{
			// No typing is taken while the dialog is inactive or on its way out.
			if (!Active || hiding)
			{
				return;
			}

			string typed = Input.inputString;
			if (string.IsNullOrEmpty(typed))
			{
				return;
			}

			foreach (char c in typed)
			{
				// Backspace removes the last character; on an empty line it does nothing.
				if (c == '\b')
				{
					if (input.Length > 0)
					{
						input = input.Substring(0, input.Length - 1);
					}
				}
				else if (c == '\n' || c == '\r')
				{
					// Return submits at once, dropping any characters typed after it in the same
					// frame and skipping the redraw below.
					ClickedOK();
					return;
				}
				else
				{
					input += c;
				}
			}
			// Redrawn once per frame, after all of the frame's characters are applied.
			inputText.SetText(input, "Verdana14");
		}

		private void ClickedOK()
		{
			Hide();
			if (callbackFunction != null)
			{
				// Trimmed, so a line of only spaces arrives as an empty string.
				callbackFunction(input.Trim());
			}
		}

		private void ClickedCancel()
		{
			Hide();
			if (callbackFunction != null)
			{
				// Null tells the caller the box was cancelled, unlike an empty line.
				callbackFunction(null);
			}
		}

		public override void BackPressed()
		{
			ClickedCancel();
		}
	}
}
