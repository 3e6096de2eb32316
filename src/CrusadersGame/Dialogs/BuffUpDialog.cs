/*
 * Lays out a fixed 500 by 300 box once in the constructor: a title, a description, one watch
 * button centred near the bottom and a close button. Pressing watch checks ad availability again
 * at that moment. With no ad it shows a message box and closes; otherwise it starts the video with
 * VideoComplete as the callback and closes at once without waiting. The buff is granted in
 * VideoComplete, so it depends on the ads manager calling back after the video.
 */
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Offers the DPS ad buff once an ad is available: watching the video grants the buff,
	/// closing the box grants nothing.
	/// </summary>
	public class BuffUpDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable descText = new Drawable();
		private DrawableButton watchButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		public BuffUpDialog(Drawable parentClip) : base(parentClip)
		{
			name = "BuffUpDialog";
			DialogWidth = 500;
			DialogHeight = 300;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			// Leaves 30 on each side of the 500-wide box, so the description is 440 wide starting
			// at x 30.
			descText.TextAreaWidth = DialogWidth - 60;
			descText.TextAreaHeight = 140;
			descText.X = 30;
			descText.Y = 80;
			descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_multi_buff_desc"), "Grobold20", "center");
			addChild(descText);

			watchButton.MatchTextSize = false;
			watchButton.SetWidth(160);
			watchButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Grobold20", "left", 1f);
			watchButton.X = (DialogWidth - watchButton.Width) / 2;
			// Anchors the button 25 above the bottom edge, whatever its height.
			watchButton.Y = DialogHeight - watchButton.Height - 25;
			watchButton.OnClick = ClickedWatch;
			addChild(watchButton);

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);
		}

		public void Show()
		{
			ShowDialog();
		}

		private void ClickedWatch()
		{
			// Availability can change between opening the box and pressing the button, so it is
			// checked at the press.
			if (!IncentivizedAdsManager.Instance.AdAvailable)
			{
				GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_unavailable"), CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_unavailable_ok_button"), CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_unavailable_close_button"));
				Hide();
				return;
			}

			// The box hides right after asking for the video, not when the video ends.
			IncentivizedAdsManager.Instance.WatchAvailableVideo(VideoComplete, "Buff Up Dialog");
			Hide();
		}

		/// <summary>
		/// Runs when the ads manager reports the video done: it grants the DPS ad buff first, then
		/// records the watched ad for the user.
		/// </summary>
		private void VideoComplete()
		{
			UserData.Instance.BuffHandler.CreateDPSAdBuff();
			UserData.Instance.AdWatched();
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
