/*
 * Shows an event's name and description in a fixed 560 by 400 box, adding a line on how often its
 * tokens are won when the event has a token. The constructor builds the layout once. Init fills in
 * the text, and Show puts the dialog up, so Init must come first for the text to match the event.
 */
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Event
{
	/// <summary>
	/// How an event works: its description, and how often its tokens are won.
	/// </summary>
	public class EventFAQDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable bodyText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		public EventFAQDialog(Drawable parentClip) : base(parentClip)
		{
			name = "EventFAQDialog";
			DialogWidth = 560;
			DialogHeight = 400;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 40;
			titleText.X = 20;
			titleText.Y = 20;
			addChild(titleText);

			bodyText.TextAreaWidth = DialogWidth - 60;
			bodyText.TextAreaHeight = 240;
			bodyText.X = 30;
			bodyText.Y = 80;
			addChild(bodyText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(140);
			// The button keeps its set width of 140 and is not resized to its text, which keeps
			// the centring below fixed.
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), "Grobold20", "left", 1f);
			// Centres the button: (560 - 140) / 2 = 210.
			okButton.X = (DialogWidth - okButton.Width) / 2;
			okButton.Y = DialogHeight - okButton.Height - 25;
			okButton.OnClick = ClickedOK;
			addChild(okButton);

			// A click outside the box also closes the dialog, as the OK button does.
			ClickBackgroundToClose = true;
		}

		public void Init(SpecialEventHandler specialEvent)
		{
			titleText.SetText(specialEvent.Name, "Grobold26", "center");

			string body = specialEvent.Description;
			// An event with no token gets its description alone. Otherwise a blank line and the
			// frequency text follow, with $(tokens) and $(time) filled from the token.
			if (specialEvent.EventToken != null)
			{
				body += "\n\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("event_faq_token_frequency").Replace("$(tokens)", specialEvent.EventToken.NamePlural).Replace("$(time)", Utils.FormatTime(specialEvent.EventToken.WinEvery));
			}
			bodyText.SetText(body, "Grobold20", "center");
		}

		public void Show()
		{
			ShowDialog();
		}

		private void ClickedOK()
		{
			Hide();
		}
	}
}
