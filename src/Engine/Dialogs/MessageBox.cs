/*
 * A general confirmation dialog with a message and up to two buttons whose labels come from Show.
 * OK calls the callback with true and Cancel with false, then each hides the box. Box size, fonts
 * and button size come from virtual properties that subclasses override, and Show can also
 * override width and height for one call. If Show is given a controller whose tutorial is active,
 * the tutorial is paused there and resumed in Hide.
 */
using Engine.Display;
using UnityEngine;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace Engine.Dialogs
{
	public class MessageBox : Dialog
	{
		Drawable background;
		Drawable backgroundBounds;

		DrawableButton okButton = new DrawableButton("UI_GenericGreenButton", "OK");
		DrawableButton cancelButton = new DrawableButton("UI_GenericRedButton", "Cancel");
		CrusadersGameController controller;
		Drawable text = new Drawable();


		virtual protected int boxWidth 
		{ 
			get 
			{
				return 290;
			} 
		}
		virtual protected int boxHeight 
		{ 
			get {
				return 170;
			} 
		}
		
		virtual protected string fontSize { get { return "Verdana14"; } }
		virtual protected int buttonWidth { get { return 100; } }
		/// <summary>
		/// -1 means the default button height is kept. The constructor applies this only when it is
		/// above 0.
		/// </summary>
		virtual protected int buttonHeight { get { return -1; } }
		virtual protected string buttonFont { get { return "Grobold14"; } }

		public MessageBox (Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			background = new Drawable("UI_GeneralBox");
			name = "MessageBox";
			background.NineRect = new Rect(.4f, .4f, .6f, .6f);

			backgroundBounds = new Drawable();
			backgroundBounds.GetSprite().SetAsBox(boxWidth, boxHeight, null, false, new Rect(), new Color(0,0,0, 127), new Color(0,0,0, 127), true);

			addChild(background);
			addChild(text);
			okButton.MatchTextSize = false;
			cancelButton.MatchTextSize = false;
			okButton.SetWidth(buttonWidth);
			cancelButton.SetWidth(buttonWidth);
			if(buttonHeight > 0)
			{
				okButton.SetHeight(buttonHeight);
				cancelButton.SetHeight(buttonHeight);
			}
			addChild(okButton);
			addChild(cancelButton);
			
			cancelButton.OnClick += ClickedCancel;
			okButton.OnClick += ClickedOK;
		}

		public void ClickedCancel()
		{
			if(callbackFunction != null)
			{
				callbackFunction(false);
			}
			Hide();
		}

		public void ClickedOK()
		{
			if(callbackFunction != null)
			{
				callbackFunction(true);
			}
			Hide();
		}
		/// <summary>
		/// Receives true when OK was clicked and false for Cancel.
		/// </summary>
		public delegate void MessageBoxCallback(bool doSomething);
		MessageBoxCallback callbackFunction;
		public void Show(string message, string okText, string closeText, MessageBoxCallback callbackFunction, int? width = null, int? height = null, CrusadersGameController controller = null)
		{
			// Null arguments fall back to the properties, so the plain box is 290×170.
			int nWidth = width ?? boxWidth;
			int nHeight = height ?? boxHeight;
			background.Width = nWidth;
			background.Height = nHeight;
			text.TextAreaWidth = nWidth*.75f;
			text.TextAreaHeight = nHeight*.75f;
			DialogWidth = nWidth;
			DialogHeight = nHeight;
			this.controller = controller;
			if(controller != null && controller.TutorialActive)
			{
				controller.TutorialController.PauseForDialog();

			}

			// Splits the spare width into three equal gaps. With 290 - 100 - 100 = 90, each gap is
			// 30, so OK sits at X 30 and Cancel at 160.
			int xOffset = (int)(nWidth - okButton.Width - cancelButton.Width)/3;
			okButton.Y = nHeight - okButton.Height*1.5f;
			okButton.X = xOffset;
			cancelButton.Y = okButton.Y;
			cancelButton.X = okButton.X + okButton.Width + xOffset;

			Active = true;
			this.callbackFunction = callbackFunction;
			parentClip.addChild (this);
			text.SetText(message, fontSize);
			Rect messageRect = text.getRect();
			Vector2 dimensions = text.GetSprite().TextDimensions;
			// The text is centred horizontally by its measured width and placed at a fixed 30 px
			// from the top.
			text.X = (nWidth - dimensions.x)/2;
			text.Y = 30;

			// Init relabels both buttons in buttonFont. In the two-button case, positions are
			// worked out again afterwards from the current button widths.
			okButton.Init("UI_GenericGreenButton", okText, buttonFont);
			cancelButton.Init("UI_GenericRedButton", closeText, buttonFont);

			//if no text is sent in, do not show the button
			if(okText == string.Empty && closeText == string.Empty)
			{
				removeChild(okButton);
				removeChild(cancelButton);
			}
			else if(okText == string.Empty)
			{
				removeChild(okButton);
				addChild(cancelButton);
				cancelButton.X = (int) (nWidth/2 - cancelButton.Width/2);
			}
			else
			{
				addChild(okButton);
				addChild(cancelButton);
				xOffset = (int)(nWidth - okButton.Width - cancelButton.Width)/3;
				okButton.Y = nHeight - okButton.Height*1.5f;
				okButton.X = xOffset;
				cancelButton.Y = okButton.Y;
				cancelButton.X = okButton.X + okButton.Width + xOffset;
			}
			ShowDialog();
		}

		/// <summary>
		/// Back hides the box without calling the callback.
		/// </summary>
		public override void BackPressed ()
		{
			Hide();
		}

		/// <summary>
		/// Every hide path resumes a tutorial paused by Show before the base Hide runs.
		/// </summary>
		public override void Hide (bool instant = false)
		{
			if(controller != null && controller.TutorialActive)
			{
				controller.TutorialController.ResumeAfterDialog();
			}
			base.Hide (instant);
		}

	}
}
