/*
 * Shows a confirmation dialog that asks the player whether to link the current game account with a
 * Kong account, and reports the answer through a callback. The dialog shows the Kong account name
 * and the idol count. Show stores the controller, both account info objects and the callback,
 * pauses a running tutorial, ticks the don't-show-again checkbox, lays everything out and opens
 * the dialog. Layout reads the stored account info, so it only works after Show has set it. Both
 * the confirm and the cancel button go through CloseDialog, which calls the callback with the
 * choice and the checkbox state before Hide resumes the tutorial.
 */
namespace CrusadersGame.Dialogs.KongLink
{
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.Kong;
    using Engine.Display;
    using Engine.Dialogs;
    using System;
    using UnityEngine;

    public class KongLinkDialog : Dialog
    {
        /// <summary>
        /// Receives first whether confirm was pressed, then the checkbox state. It may be null, in
        /// which case closing the dialog simply skips it.
        /// </summary>
        private Action<bool, bool> callbackFunction;
        /// <summary>
        /// Kept so Hide can resume the tutorial that Show paused. When it is null, both the pause
        /// and the resume are skipped.
        /// </summary>
        private CrusadersGameController controller;
        private Drawable description = new Drawable();
        private Drawable dontShowText = new Drawable();
        private Drawable kongAccountText = new Drawable();
        /// <summary>
        /// Set by Show. Layout reads Name from it, so it must not be null when Show runs.
        /// </summary>
        private KongAccountInfo kongInfo;
        private Drawable kongIdolsText = new Drawable();
        /// <summary>
        /// Set by Show. Layout reads its Idols count for the line under the account name.
        /// </summary>
        private KongInternalAccountInfo internalInfo;
        private Drawable title = new Drawable();
        private Drawable titleShadow = new Drawable();

        private DrawableButton cancelButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);
        private DrawableButton confirmButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        private DrawableButton dontShowButton = new DrawableButton("UI_CheckboxButton", string.Empty);
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        /// <summary>
        /// The confirm label and its black shadow copy are children of the button, so Layout
        /// positions them relative to the button and not to the dialog.
        /// </summary>
        private Drawable confirmButtonText = new Drawable();
        private Drawable confirmButtonTextShadow = new Drawable();

        public KongLinkDialog(Drawable parentClip)
            : base(parentClip)
        {
            // The width is 70% of the screen, truncated to an int; for example, a 1000-pixel
            // screen gives 700. Every other element is placed relative to this width.
            base.DialogWidth = (int)(Engine.Core.GameSettings.ScreenWidth * 0.7f);
            base.SetGameObjectName("Confirm Kong Link Dialog");

            this.background.NineRect = new Rect(0.4f, 0.7f, 0.6f, 0.8f);

            this.title.Tint = Color.yellow;
            this.titleShadow.Tint = Color.black;

            // The wrapping width leaves 50 pixels of margin. Layout centres this area, so at a
            // dialog width of 700 it is 650 wide and starts at X 25.
            this.description.TextAreaWidth = base.DialogWidth - 50;
            this.description.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_mobile_kong_desc"), "Verdana20", "center", 1f);

            // Text size matching is turned off so the fixed 400x200 size holds. The label is added
            // by hand and centred in Layout instead of being set with SetButtonText.
            this.confirmButton.MatchTextSize = false;
            this.confirmButton.SetWidth(400);
            this.confirmButton.SetHeight(200);
            // The shadow is added before the label it sits under; Layout offsets it by 2 pixels.
            this.confirmButton.addChild(this.confirmButtonTextShadow);
            this.confirmButton.addChild(this.confirmButtonText);
            this.confirmButtonText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("confirm_kong_link"), "Grobold26", "left", 1f);
            // The shadow copies the label's text after the label is set, so the two always match.
            this.confirmButtonTextShadow.SetText(this.confirmButtonText.GetText(), "Grobold26", "left", 1f);
            this.confirmButtonTextShadow.Tint = Color.black;
            this.confirmButton.OnClick += new ButtonCallback(this.ClickedConfirm);

            this.cancelButton.MatchTextSize = false;
            this.cancelButton.SetWidth(400);
            this.cancelButton.SetHeight(100);
            this.cancelButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_kong_link"), "Grobold26", "left", 1f);
            this.cancelButton.OnClick += new ButtonCallback(this.ClickedCancel);

            // A two-state toggle whose Toggled value is passed to the callback as the
            // don't-show-again flag.
            this.dontShowButton.BySequence = true;
            this.dontShowButton.IsTwoStateToggle = true;

            this.dontShowText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("dont_show_again"), "Grobold18", "left", 1f);

            this.kongIdolsText.Tint = Color.yellow;

            this.title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_title"), "Grobold36", "left", 1f);
            this.titleShadow.SetText(this.title.GetText(), "Grobold36", "left", 1f);

            // Children are added background first, and each shadow before the text it sits under.
            this.addChild(this.background);
            this.addChild(this.titleShadow);
            this.addChild(this.title);
            this.addChild(this.description);
            this.addChild(this.confirmButton);
            this.addChild(this.cancelButton);
            this.addChild(this.dontShowButton);
            this.addChild(this.dontShowText);
            this.addChild(this.kongAccountText);
            this.addChild(this.kongIdolsText);
        }

        private void ClickedConfirm()
        {
            this.CloseDialog(true);
        }

        private void ClickedCancel()
        {
            this.CloseDialog(false);
        }

        /// <summary>
        /// Runs the callback before Hide, so the callback reads the checkbox state while the dialog
        /// is still open. With no callback, the dialog just closes.
        /// </summary>
        private void CloseDialog(bool linkAccounts)
        {
            if (this.callbackFunction != null)
            {
                this.callbackFunction(linkAccounts, this.dontShowButton.Toggled);
            }

            this.Hide();
        }

        /// <summary>
        /// kongInfo and internalInfo must be non-null, because Layout dereferences both. controller
        /// may be null.
        /// </summary>
        public void Show(CrusadersGameController controller, KongAccountInfo kongInfo, KongInternalAccountInfo internalInfo, Action<bool, bool> callbackFunction)
        {
            this.controller = controller;
            this.kongInfo = kongInfo;
            this.internalInfo = internalInfo;
            this.callbackFunction = callbackFunction;

            // The tutorial is paused only when a controller is given and its tutorial is running;
            // Hide makes the same check before resuming.
            if (controller != null && controller.TutorialActive)
            {
                controller.TutorialController.PauseForDialog();
            }

            // The checkbox is reset to ticked on every show, so don't-show-again is the default
            // answer unless the player unticks it.
            this.dontShowButton.Toggled = true;

            // Layout must run after the fields above are set, because it measures the Kong name
            // and the idol text.
            this.Layout();
            this.ShowDialog(null);
        }

        public override void Hide(bool instant = false)
        {
            // Uses the controller stored by Show, so it resumes exactly the tutorial that Show
            // paused.
            if (this.controller != null && this.controller.TutorialActive)
            {
                this.controller.TutorialController.ResumeAfterDialog();
            }

            base.Hide(instant);
        }

        private void Layout()
        {
            // The title is centred across the dialog and vertically within the top 70 pixels; for
            // example, text 40 high gives Y 15.
            this.title.X = (base.DialogWidth - this.title.TextWidth) / 2f;
            this.title.Y = (70f - this.title.TextHeight) / 2f;
            this.titleShadow.X = this.title.X + 2f;
            this.titleShadow.Y = this.title.Y + 2f;

            this.description.X = (base.DialogWidth - this.description.TextAreaWidth) / 2f;
            this.description.Y = this.title.Y + this.title.TextHeight + 20f;

            // The name alone is set first only to measure its width. That width is used below to
            // centre the idol count under the name.
            this.kongAccountText.SetText(this.kongInfo.Name, "Grobold22", "left", 1f);
            float kongNameLength = this.kongAccountText.TextWidth;
            string label = "Kong Account: ";
            this.kongAccountText.SetText(label + this.kongInfo.Name, "Grobold22", "left", 1f);
            // Clearing the override colours first keeps an earlier name's colouring from carrying
            // over when the dialog is shown again.
            this.kongAccountText.GetSprite().ClearOverrideColors();
            // Only the name part is recoloured. The range starts after the 14-character label, so
            // for the name "Bob" it covers indices 14 to 17.
            this.kongAccountText.GetSprite().ChangeTextRangeColor(label.Length, (label + this.kongInfo.Name).Length, UnityEngine.Color.yellow);
            this.kongAccountText.GetSprite().UpdateVertexColors();
            this.kongAccountText.X = (base.DialogWidth - this.kongAccountText.TextWidth) / 2f;
            this.kongAccountText.Y = this.description.Y + this.description.TextHeight + 20f;

            this.kongIdolsText.SetText("(" + this.internalInfo.Idols + " Idols)", "Verdana16", "left", 1f);
            // The name ends the line, so it begins at X + TextWidth - kongNameLength, and the idol
            // text is centred on that span. For example, with the line at X 100 and 300 wide, a
            // name 120 wide and idols 80 wide, the name starts at 280 and the idol text at 280 +
            // 20 = 300. An idol text wider than the name extends to the left of it.
            this.kongIdolsText.X = this.kongAccountText.X + this.kongAccountText.TextWidth - kongNameLength + (kongNameLength - this.kongIdolsText.TextWidth) / 2f;
            this.kongIdolsText.Y = this.kongAccountText.Y + this.kongAccountText.TextHeight;

            // The confirm button is centred across the dialog, 25 pixels below the idol line.
            this.confirmButton.X = (base.DialogWidth - this.confirmButton.Width) / 2f;
            this.confirmButton.Y = this.kongIdolsText.Y + this.kongIdolsText.TextHeight + 25f;
            // The label is centred inside the fixed 400x200 button, in the button's own
            // coordinates.
            this.confirmButtonText.X = (this.confirmButton.Width - this.confirmButtonText.TextWidth) / 2f;
            this.confirmButtonText.Y = (this.confirmButton.Height - this.confirmButtonText.TextHeight) / 2f;
            this.confirmButtonTextShadow.X = this.confirmButtonText.X + 2f;
            this.confirmButtonTextShadow.Y = this.confirmButtonText.Y + 2f;

            // The cancel button shares the confirm button's X and its 400 width, so the two are
            // aligned, with 10 pixels of gap.
            this.cancelButton.X = this.confirmButton.X;
            this.cancelButton.Y = this.confirmButton.Y + this.confirmButton.Height + 10f;

            // The checkbox bounds are used so that its visible edges, not its origin, line up with
            // the cancel button.
            Rect toggleButtonBounds = this.dontShowButton.getBounds(false);
            // The checkbox's right edge lands on the cancel button's right edge.
            this.dontShowButton.X = this.cancelButton.X + this.cancelButton.Width - toggleButtonBounds.xMax;
            // The top of the checkbox sits 10 pixels below the bottom of the cancel button.
            this.dontShowButton.Y = this.cancelButton.Y + this.cancelButton.Height - toggleButtonBounds.yMin + 10f;
            // The label ends 10 pixels plus the checkbox width to the left of the cancel button's
            // right edge, which places it just left of the box.
            this.dontShowText.X = this.cancelButton.X + this.cancelButton.Width - toggleButtonBounds.width - 10f - this.dontShowText.TextWidth;
            // The label is centred vertically on the checkbox's Y.
            this.dontShowText.Y = this.dontShowButton.Y - this.dontShowText.TextHeight / 2f;

            // The height covers everything down to the bottom of the cancel button, plus the
            // taller of the checkbox and its label, plus 30 pixels. The background is then resized
            // to match.
            base.DialogHeight = (int)(this.cancelButton.Y + this.cancelButton.Height + Math.Max(toggleButtonBounds.height, this.dontShowText.TextHeight) + 30f);
            this.background.Width = base.DialogWidth;
            this.background.Height = base.DialogHeight;
        }
    }
}
