/*
 * Shows a full-screen error overlay when loading fails. The constructor creates, sizes and
 * attaches the child drawables once, and the support button opens the game's support URL. Show
 * then fills in the localized message and the raw exception text. It positions everything from the
 * measured text sizes, so layout happens only after each SetText call. It also reports the
 * exception to the server and displays the dialog.
 */
using System;

using UnityEngine;

using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Core;

using CrusadersGame.User;
using CrusadersGame.GameScreen;

using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
    public class LoadingExceptionDialog : Dialog
    {
        private Engine.Display.Drawable background;
        private Engine.Display.Drawable backgroundBounds;

        private Drawable text = new Drawable();
        private Drawable errorText = new Drawable();

        private Drawable sadFeng = new Drawable("SadFeng");

        private DrawableButton supportButton = new DrawableButton("UI_GenericGreenButton", string.Empty);

        public LoadingExceptionDialog( Engine.Display.Drawable parentClip) : base(parentClip)
        {

            PlayDialogSounds = false;

            this.DialogWidth = Engine.Core.GameSettings.ScreenWidth;

            this.DialogHeight = Engine.Core.GameSettings.ScreenHeight;

            this.BlockerInfo.BlockerColor = new Color(0, 0, 0, 0.8f);

            // The raw exception text gets 90% of the screen in each direction, which leaves room
            // for long stack traces.
            this.text.TextAreaWidth = this.DialogWidth * 0.9f;
            this.text.TextAreaHeight = this.DialogHeight * 0.9f;

            name = "Exception Log";

            this.addChild(this.text);
            this.addChild(this.errorText);

            this.addChild(this.sadFeng);

            this.addChild(supportButton);

            // The fixed 400 width makes the message wrap, so its measured TextWidth stays bounded
            // for the centering done in Show.
            errorText.TextAreaWidth = 400;

            var buttonText = CrusadersGameDataSet.Instance.GetTextDefineByKey("get_support_button_text");
            supportButton.SetButtonText(buttonText, "Grobold14", "left", 1f);

            ClickBackgroundToClose = true;
            supportButton.OnClick = SupportClicked;
        }

        private void SupportClicked()
        {
            CrusadersGame.User.UserData.Instance.GameRef.OpenSupportURL();
        }

        public void Show(string exception)
        {
            this.Active = true;
            this.parentClip.addChild(this);

            var errorString = CrusadersGameDataSet.Instance.GetTextDefineByKey("loading_error_text");
            // The lookup returns the literal "Text not found" when the key is missing, so a
            // built-in English message is used instead.
            if (errorString == "Text not found")
            {
                errorString = "An error has occured during loading. Click support below, or email us at support@game.example. Please include your game id $(game_id) or a screenshot of this message.";
            }
            // The game id placeholder is replaced with the user id, and concatenating an empty
            // string turns that id into text.
            errorString = errorString.Replace("$(game_id)",  GameSettings.UserID + string.Empty);          

            errorText.SetText(errorString, "Grobold16", "left", 1f);

            var spaceSize = 25;
            // The image, a 25-unit gap and the message are centered as one row, for example on a
            // 1000-wide screen with a 100-wide image and 375-wide text: total 500, image X 250,
            // text X 375.
            var totalWidth = sadFeng.Width + errorText.TextWidth + spaceSize;

            sadFeng.X = (this.DialogWidth - totalWidth) / 2;
            errorText.X = sadFeng.X + sadFeng.Width + spaceSize;

            sadFeng.Y = this.DialogHeight * .05f;
            // The message's vertical midpoint is aligned with the image's midpoint.
            errorText.Y = sadFeng.Y + sadFeng.Height / 2 - errorText.TextHeight / 2;

            // The button's right edge lines up with the end of the message, and its bottom lines
            // up with the bottom of the image.
            supportButton.X = errorText.X + errorText.TextWidth - supportButton.Width;
            supportButton.Y = sadFeng.Y + sadFeng.Height - supportButton.Height;

            text.SetText(exception, "Verdana14", "left", 1f);
            text.X = this.DialogWidth * 0.05f;
            // The raw exception starts 60 units below the image, at the 5% left margin.
            text.Y = sadFeng.Y + sadFeng.Height + 60;

            // The report is sent on every call to Show, not only the first one.
            ServerRequests.Instance.ReportException(exception, null);

            this.ShowDialog(null);
        }
    }
}
