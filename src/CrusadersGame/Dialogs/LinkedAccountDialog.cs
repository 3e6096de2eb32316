/*
 * Lets the user link game accounts by code. The left column generates a code for this account and
 * shows it with a live countdown. The right column either accepts a code from another account or,
 * when the user is already linked, says so and offers the list of links. Init must supply the
 * controller before Show, Hide or either code button is used. Generating runs through
 * UserData.GetLinkCode to ShowLinkCode, while entering a code runs through an input box to
 * EnteredCode, ServerRequests.ValidateLinkCode and ValidateCallback. Show registers the dialog for
 * updates, and each Update refreshes the time-left text.
 */
namespace CrusadersGame.Dialogs
{
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using Engine.Core;
    using Engine.Display;
    using Engine.Dialogs;
    using Engine.Utilities;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal class LinkedAccountDialog : Dialog
    {


		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);

		private DrawableButton generateCodeButton = new DrawableButton("UI_GenericBlueButton", string.Empty);
		private DrawableButton pasteCodeButton = new DrawableButton("UI_GenericRedButton", string.Empty);
		private DrawableButton seeLinksButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
        /// <summary>
        /// The code the user typed, kept so that ValidateCallback can link with it once the server
        /// accepts it.
        /// </summary>
        private string lastLinkCode = null;
        /// <summary>
        /// Set while a generate or validate request is pending. OnGenerateCodeButtonPressed ignores
        /// presses while it is true.
        /// </summary>
        private bool waiting = false;

        private Drawable linkCodeBackground = new Drawable("InventoryItemBoxBG");

        private Drawable titleText = new Drawable();
        private Drawable descriptionText = new Drawable();
        private Drawable infoText = new Drawable();
        private Drawable accountAlreadyLinkedText = new Drawable();
        private Drawable linkCodeTitleText = new Drawable();
        private Drawable codeText = new Drawable();
        private Drawable linkCodeTimeLeftText = new Drawable();

        private Drawable test = new Drawable();

        private Drawable background = new Drawable("UI_GeneralBox");
        private Drawable titleBackground = new Drawable("InventoryItemBoxBG");
        private Drawable descriptionBackground = new Drawable("InventoryItemBoxBG");
        private CrusadersGameController controller;
        /// <summary>
        /// Filled with every text define whose key starts with "link", in data-set order. InitTexts
        /// reads entries 0 to 2 by position.
        /// </summary>
        private List<TextDef> linkedAccountsTexts = new List<TextDef>();


		public LinkedAccountDialog(Drawable parentClip)
            : base(parentClip)
        {
            this.addChild(this.background);
            this.addChild(this.titleBackground);
            this.addChild(this.descriptionBackground);
            this.addChild(this.closeButton);
            this.addChild(this.generateCodeButton);

            this.addChild(this.titleText);
            this.addChild(this.descriptionText);
            this.addChild(this.infoText);

            this.background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            // The background is 80% of the screen in each direction; for example, 1000x800 gives
            // 800x640, and each strip below is 75% of the screen width, 750.
            this.background.Width = GameSettings.ScreenWidth * 0.8f;
            this.background.Height = GameSettings.ScreenHeight * 0.8f;

            this.titleBackground.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
            this.titleBackground.Width = GameSettings.ScreenWidth * 0.75f;
            this.descriptionBackground.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
            this.descriptionBackground.Width = GameSettings.ScreenWidth * 0.75f;

            this.closeButton.MinimumClickRegionSize = 80;
            this.closeButton.OnClick += OnCloseButtonClicked;

            this.titleText.SetTint(new Color(1f, 0.917f, 0f));

            // The description wraps at 80% of its strip's width.
            this.descriptionText.TextAreaWidth = this.descriptionBackground.Width * 0.8f;

            this.infoText.TextAreaWidth = this.background.Width * 0.9f;

            this.accountAlreadyLinkedText.SetTint(new Color(1f, 0.917f, 0f));
            this.accountAlreadyLinkedText.TextAreaWidth = 200;

            this.generateCodeButton.SetWidth(220);
            this.generateCodeButton.SetHeight(130);
            this.generateCodeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_generate_code_button"), "Grobold26", "left", 1);
            this.generateCodeButton.OnClick += OnGenerateCodeButtonPressed;

            this.pasteCodeButton.SetWidth(220);
            this.pasteCodeButton.SetHeight(130);
            this.pasteCodeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_paste_code_button"), "Grobold26", "left", 1);
            this.pasteCodeButton.OnClick += OnPasteCodeButtonPressed;

            this.seeLinksButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_see_links"), "Grobold16", "left", 1);
            this.seeLinksButton.SetWidth(100);
            this.seeLinksButton.OnClick += SeeLinksButtonPressed;

            this.linkCodeTitleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_link_your_code_prompt"), "Grobold20", "left", 1);
            this.linkCodeTitleText.SetTint(new Color(1f, 0.917f, 0f));

            this.linkCodeBackground.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);

            // Texts are read from the data set at construction time, so the text defines must
            // already be loaded when the dialog is created.
            this.InitTexts();
        }

        private void OnPasteCodeButtonPressed()
        {
            // The input box hands its result to EnteredCode.
            GameDialogs.Instance.ShowSingleLineInputBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_enter_link_code_prompt"), this.EnteredCode);
        }

        private void HideSingleLineInputBox()
        {
        }

        private void EnteredCode(string code)
        {
            // A null result sends no request and leaves waiting unchanged.
            if (code == null)
            {
                return;
            }

            // Marks the validation as pending and keeps the code in lastLinkCode for
            // ValidateCallback.
            this.waiting = true;

            this.removeChild(this.test);
            this.addChild(this.test);
            this.test.SetText(code, "Grobold16", "left", 1);
            this.lastLinkCode = code;
            ServerRequests.Instance.ValidateLinkCode(code, this.ValidateCallback);
        }

        /// <summary>
        /// On success the account is linked with the code, and waiting stays true. A failure clears
        /// it and shows the server message. A missing "code_ok" key throws.
        /// </summary>
        private void ValidateCallback(Dictionary<string, object> details)
        {
            if ((details["code_ok"] != null) && ((bool)details["code_ok"]) == true)
            {
                // Links with the stored code, which is the one the server just validated.
                this.controller.UserData.LinkAccount(this.lastLinkCode);
                return;
            }
            else
            {
                this.waiting = false;
                GameDialogs.Instance.ShowPrettyMessageBox((string)details["message"], string.Empty, "OK", null, null);
                return;
            }
        }

        private void OnGenerateCodeButtonPressed()
        {
            // A pending request blocks repeat presses; ShowLinkCode clears the flag when the
            // result arrives.
            if (this.waiting)
            {
                return;
            }
            this.waiting = true;
            // ShowLinkCode is the callback and receives the code, or null, along with a time
            // value.
            this.controller.UserData.GetLinkCode(this.ShowLinkCode, true);
        }


        private void ShowLinkCode(string linkCode, int timeLeft)
        {
            // Cleared whatever the outcome, so a null code allows a new attempt.
            this.waiting = false;

            // A code swaps the generate button for the prompt, code box and countdown. A null code
            // removes those and restores the button.
            if (linkCode != null)
            {
                this.addChild(this.linkCodeBackground);
                this.addChild(this.linkCodeTitleText);
                this.addChild(this.codeText);
                this.addChild(this.linkCodeTimeLeftText);

                this.removeChild(this.generateCodeButton);

                this.codeText.SetText(linkCode, "Grobold16", "left", 1);
                this.codeText.X = this.generateCodeButton.X;
                this.codeText.Y = this.generateCodeButton.Y;

                this.linkCodeTimeLeftText.X = this.generateCodeButton.X;
                this.linkCodeTimeLeftText.Y = this.codeText.Y + this.codeText.TextHeight;
                // Centres the code inside the box that Layout placed.
                this.codeText.X = this.linkCodeBackground.X + (this.linkCodeBackground.Width - this.codeText.TextWidth) / 2;
                this.codeText.Y = this.linkCodeBackground.Y + (this.linkCodeBackground.Height - this.codeText.TextHeight) /2;

                // Sets the countdown text and places it under the code box.
                this.UpdateTimeLeft();
            }
            else
            {
                this.removeChild(this.codeText);
                this.removeChild(this.linkCodeTimeLeftText);
                this.removeChild(this.linkCodeBackground);
                this.removeChild(this.linkCodeTitleText);
                this.addChild(this.generateCodeButton);
            }
        }

        private void UpdateTimeLeft()
        {
            // The time is read from UserData.LinkCodeTimeLeft on every call, so the text follows
            // that value as it changes.
            int timeLeft = this.controller.UserData.LinkCodeTimeLeft;
            this.linkCodeTimeLeftText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_valid_time_prefix") + " " + Utils.FormatTime(timeLeft, true, false), "Grobold14", "left", 1);
            // Centred in the left column at a quarter of the dialog width; for example, a width of
            // 800 and text 120 wide give X 140.
            this.linkCodeTimeLeftText.X = this.background.Width / 4 - this.linkCodeTimeLeftText.TextWidth / 2;
            this.linkCodeTimeLeftText.Y = this.linkCodeBackground.Y + this.linkCodeBackground.Height + 10;

        }

        public void Init(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        private void SeeLinksButtonPressed()
        {
            GameDialogs.Instance.ShowLinkInfoDialog(this.controller.UserData);
        }




        private void OnCloseButtonClicked()
        {
            this.Hide();
        }

        private void InitTexts()
        {
            // Uses the first three link-prefixed defines, in data-set order, as the title,
            // description and info text. Fewer than three matching defines throws
            // ArgumentOutOfRangeException.
            this.PopulateLinkedAccountTexts();

            this.titleText.SetText(this.linkedAccountsTexts[0].Contents, "Grobold26", "left", 1);
            this.descriptionText.SetText(this.linkedAccountsTexts[1].Contents, "Grobold16", "center", 1);
            this.infoText.SetText(this.linkedAccountsTexts[2].Contents, "Verdana12", "left", 1);
            this.accountAlreadyLinkedText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_already_linked"), "Grobold20", "center", 1);
        }

        /// <summary>
        /// Appends without clearing, so a second call adds the same defines again after the first
        /// set while entries 0 to 2 stay the same.
        /// </summary>
        public void PopulateLinkedAccountTexts()
        {
            List<TextDef> originalTexts = CrusadersGameDataSet.Instance.TextDefines;
            for(int i = 0; i < originalTexts.Count; i++)
            {
                if (originalTexts[i].Key.StartsWith("link"))
                {
                    this.linkedAccountsTexts.Add(originalTexts[i]);
                }
            }
        }

        public object AreaManager
        {
            get;
            private set;
        }

        /// <summary>
        /// The controller must be set through Init before this. The paste option is shown while the
        /// user is not linked (plays on its own account, no other linked to it); once linked, the
        /// "already linked" text and the see-links button are shown.
        /// </summary>
        public void Show()
        {
            this.parentClip.addChild(this);
            // Pauses the tutorial while the dialog is open, and Hide resumes it. A null controller
            // throws here.
            if (this.controller.TutorialActive)
            {
                this.controller.TutorialController.PauseForDialog();
            }
            this.ShowDialog(null);

            if(GameSettings.UserID == GameSettings.UnlinkedUserID && controller.UserData.LinkedAccounts.Count <= 1)
            {
                // Each branch both adds one view and removes the other, so a later Show switches
                // views even if the other set was attached before.
                this.addChild(this.pasteCodeButton);
                this.removeChild(this.seeLinksButton);
                this.removeChild(this.accountAlreadyLinkedText);
            }
            else
            {
                this.removeChild(this.pasteCodeButton);
                this.addChild(this.seeLinksButton);
                this.addChild(this.accountAlreadyLinkedText);
            }

            // Layout runs after the view is chosen and positions every element, attached or not.
            this.Layout();
            // Registering for updates makes Update run, which refreshes the countdown.
            DialogManager.Instance.AddDialogToUpdate(this);
        }

        public override void Hide(bool instant = false)
        {
            // Mirrors the pause in Show; a null controller throws here as well.
            if (this.controller.TutorialActive)
            {
                this.controller.TutorialController.ResumeAfterDialog();
            }

            base.Hide(instant);
        }

        /// <summary>
        /// Lays out two columns: the generate side is centred at a quarter of the background width,
        /// and the paste or already-linked side at three quarters. For example, with a width of 800
        /// and a button 220 wide, generate X = 200 - 110 = 90 and paste X = 600 - 110 = 490.
        /// </summary>
        public void Layout()
        {
            int padding = 5;

            // Centres the title strip; for example, (800 - 750) / 2 = 25.
            this.titleBackground.X = (this.background.Width - this.titleBackground.Width) / 2;
            this.titleBackground.Y = 20;
            this.titleBackground.Height = this.titleText.TextHeight + padding * 2;
            this.titleText.X = this.titleBackground.X + (this.titleBackground.Width - this.titleText.TextWidth) / 2;
            this.titleText.Y = this.titleBackground.Y + (this.titleBackground.Height - this.titleText.TextHeight) / 2;

            this.descriptionBackground.X = this.titleBackground.X;
            this.descriptionBackground.Y = this.titleBackground.Y + this.titleBackground.Height +  10;
            // The description strip height is the text height plus 5 pixels above and below.
            this.descriptionBackground.Height = this.descriptionText.TextHeight + padding * 2;

            this.descriptionText.X = this.descriptionBackground.X + (this.descriptionBackground.Width - this.descriptionText.TextWidth) / 2;
            this.descriptionText.Y = this.descriptionBackground.Y + (this.descriptionBackground.Height - this.descriptionText.TextHeight) / 2;

            this.infoText.X = this.titleBackground.X;
            this.infoText.Y = this.descriptionBackground.Y + this.descriptionBackground.Height + 10;

            this.generateCodeButton.X = this.background.Width / 4 - this.generateCodeButton.Width / 2;
            // Both code buttons sit 20 pixels below the info text.
            this.generateCodeButton.Y = this.infoText.Y + this.infoText.TextHeight + 20;

            this.pasteCodeButton.X = this.background.Width * 3 / 4 - this.pasteCodeButton.Width / 2;
            this.pasteCodeButton.Y = this.infoText.Y + this.infoText.TextHeight + 20;

            this.accountAlreadyLinkedText.X = this.background.Width * 3 / 4 - this.accountAlreadyLinkedText.TextWidth / 2;
            // The already-linked text takes the paste button's column and sits 10 pixels below the
            // top of the button row.
            this.accountAlreadyLinkedText.Y = this.generateCodeButton.Y + 10f;

            this.seeLinksButton.X = this.background.Width * 3 / 4 - this.seeLinksButton.Width / 2;
            this.seeLinksButton.Y = this.accountAlreadyLinkedText.Y + this.accountAlreadyLinkedText.TextHeight + 10;

            this.closeButton.X = this.background.X + this.background.Width - this.closeButton.Width - 15f;
            this.closeButton.Y = this.background.Y + 12f;

            this.linkCodeTitleText.X = this.background.Width / 4 - this.linkCodeTitleText.TextWidth / 2;
            // The code prompt occupies the generate button's spot, 10 pixels lower, since
            // ShowLinkCode removes that button when a code is shown.
            this.linkCodeTitleText.Y = this.generateCodeButton.Y + 10f;

            // The code box takes the prompt's size, so a code wider than the prompt extends past
            // the box.
            this.linkCodeBackground.Width = this.linkCodeTitleText.TextWidth;
            this.linkCodeBackground.Height = this.linkCodeTitleText.TextHeight;
            this.linkCodeBackground.X = this.background.Width / 4 - this.linkCodeBackground.Width / 2;
            this.linkCodeBackground.Y = this.linkCodeTitleText.Y + this.linkCodeTitleText.TextHeight + 10;

            this.codeText.X = this.linkCodeBackground.X + (this.linkCodeBackground.Width - this.codeText.TextWidth) / 2;
            this.codeText.Y = this.linkCodeBackground.Y + (this.linkCodeBackground.Height - this.codeText.TextHeight) / 2;

            this.linkCodeTimeLeftText.X = this.background.Width / 4 - this.linkCodeTimeLeftText.TextWidth / 2;
            this.linkCodeTimeLeftText.Y = this.linkCodeBackground.Y + this.linkCodeBackground.Height + 10;
        }

        public override void Update(float timeElapsed)
        {
            // Refreshes the countdown on each update. The text is visible only once ShowLinkCode
            // has attached it.
            this.UpdateTimeLeft();
        }




    }
}
