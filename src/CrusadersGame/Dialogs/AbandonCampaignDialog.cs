/*
 * Builds a fixed-size confirmation dialog for abandoning a campaign, with a warning strip, two
 * sign graphics, description text looked up by key, and Abandon and Cancel buttons. Show stores
 * the caller's callback and attaches the dialog to its parent. Either button reports the choice
 * through that callback, true for Abandon and false for Cancel, and then hides the dialog.
 */
using System;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using CrusadersGame.Defs;


namespace CrusadersGame.Dialogs
{
    public class AbandonCampaignDialog : Dialog
    {
        private Drawable background;
        /// <summary>
        /// The button labels given here are replaced by SetButtonText later in the constructor.
        /// </summary>
        private DrawableButton okButton = new DrawableButton("UI_GenericGreenButton", "OK");
        private DrawableButton cancelButton = new DrawableButton("UI_GenericRedButton", "Cancel");
        private Action<bool> callbackFunction;

        private Drawable warningBG = new Drawable("UI_RoughBGBox");
        private Drawable yeildSign = new Drawable("ResetYieldSign");
        private Drawable noRewardsSign = new Drawable("ResetNoRewardsSign");
        private Drawable text = new Drawable();

        private int boxWidth = 505;
        private int boxHeight = 353;

        public AbandonCampaignDialog(Drawable parentClip)
            : base(parentClip)
        {
            background = new Drawable("UI_GeneralBox");
            text.X = 24;
            text.Y = 129;
            // The text box spans 90% of the dialog width and 75% of its height, about 454 by 265.
            text.TextAreaWidth = boxWidth * .90f;
            text.TextAreaHeight = boxHeight * .75f;

            name = "Abandon Campaign Box";

            background.NineRect = new UnityEngine.Rect(0.4f, 0.4f, 0.6f, 0.6f);
            background.Width = boxWidth;
            background.Height = boxHeight;

            warningBG.NineRect = new UnityEngine.Rect(0.4f, 0.4f, 0.6f, 0.6f);
            warningBG.X = 24;
            warningBG.Y = 36;
            warningBG.Width = 453;
            warningBG.Height = 72;

            yeildSign.X = 163;
            yeildSign.Y = 67;

            noRewardsSign.X = 321;
            noRewardsSign.Y = 67;

            addChild(background);
            addChild(text);
            addChild(warningBG);
            addChild(yeildSign);
            addChild(noRewardsSign);

            okButton.SetWidth(100);
            cancelButton.SetWidth(100);

            // Splits the space left after both 100-wide buttons into three equal gaps: (505 − 100
            // − 100) / 3 = 101. This puts Abandon at x 101 and Cancel at 101 + 100 + 101 = 302.
            int horizOffset = (int)((boxWidth) - okButton.Width - cancelButton.Width) / 3;

            okButton.MatchTextSize = false;
            okButton.SetWidth(100);
            okButton.SetButtonText("Abandon", "Grobold14");
            cancelButton.MatchTextSize = false;
            cancelButton.SetWidth(100);
            cancelButton.SetButtonText("Cancel", "Grobold14");

            // Leaves a margin of half a button's height below the buttons.
            okButton.Y = boxHeight - (okButton.Height * 1.5f);
            okButton.X = horizOffset;

            cancelButton.Y = okButton.Y;
            cancelButton.X = okButton.X + okButton.Width + horizOffset;

            addChild(okButton);
            addChild(cancelButton);

            cancelButton.OnClick += ClickedCancel;
            okButton.OnClick += ClickedOK;

            DialogWidth = boxWidth;
            DialogHeight = boxHeight;

			text.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("abandon_campaign_dialog_desc"), "Grobold26", "center");
        }

        public void ClickedCancel()
        {
            // The callback is only set by Show, so a click before Show just hides the dialog.
            if (callbackFunction != null)
            {
                callbackFunction(false);
            }
            Hide();
        }

        public void ClickedOK()
        {
            if (callbackFunction != null)
            {
                callbackFunction(true);
            }
            Hide();
        }

        public void Show(Action<bool> callbackFunction)
        {
            // The callback is replaced on each call, so only the latest caller is notified.
            Active = true;
            this.callbackFunction = callbackFunction;
            parentClip.addChild(this);
            ShowDialog();
        }


    }
}
