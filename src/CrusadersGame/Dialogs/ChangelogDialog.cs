/*
 * Shows a full-screen changelog dialog. The constructor picks phone or desktop art according to
 * MobileChangeLog and wires the close button; Init stores the user data; Show lays out the dialog,
 * sets and centers the title, registers the dialog for updates and records the newest changelog
 * entry as seen. Layout runs again on every resolution change.
 */
using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
    class ChangelogDialog : Dialog
    {
        private Drawable background;
        private DrawableButton close;

        private Drawable text = new Drawable();

        private UserData userData = null;

		ChangelogList changelogList = new ChangelogList();

        /// <summary>
        /// The cached title size that Show and Layout use to center the title horizontally.
        /// </summary>
        private Vector2 textDims = new Vector2();

        public ChangelogDialog(Drawable parentClip)
            : base(parentClip)
        {
            name = "Change Log Dialog";


            // The background and close-button art is chosen once here, so a later change to
            // MobileChangeLog does not swap the art.
            if (UISettings.MobileChangeLog)
            {
                background = new Drawable("UIPhone_TitledBackground");
                close = new DrawableButton("UIPhone_CloseButton", String.Empty);
            }
            else
            {
                background = new Drawable("UI_GeneralBox");
                close = new DrawableButton("UI_CloseButton", String.Empty);
            }

            // The same nine-slice rectangle applies to both backgrounds.
            background.NineRect = new Rect(0.45f, 0.79f, 0.46f, 0.8f);
            
            addChild(background);
            addChild(changelogList);
            addChild(text);
            addChild(close);

            close.OnClick += CloseClicked;
        }

        public void CloseClicked()
        {
            this.Hide();
        }

        /// <summary>
        /// Must be called before Show for the last-seen entry to be saved; otherwise Show skips
        /// that step.
        /// </summary>
        public void Init(UserData userData)
        {
            this.userData = userData;
        }

        public void Show()
        {
            Active = true;
            parentClip.addChild(this);

            // Layout centers the title using its old dimensions, so Show measures and centers it
            // again after setting the text.
            Layout();

            String textStyle = (!UISettings.MobileChangeLog) ? "Grobold19" : "Grobold26";
            text.SetTint(255, 232, 66);
            text.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("change_log_dialog_title"), textStyle, "left");

            textDims = text.GetSprite().TextDimensions;

            // For example, with a dialog width of 1024 and a title width of 200, X becomes 412.
            text.X = (DialogWidth - textDims.x) / 2f;
            text.Y = 15;


            ShowDialog(null);
            DialogManager.Instance.AddDialogToUpdate(this);


            // Update the User Data
            List<ChangeLogDef> ChangeLogList = CrusadersGameDataSet.Instance.ChangeLogDefines;
            if (userData != null)
            {
                // The last entry of ChangeLogDefines is treated as the newest, so the list must
                // contain at least one entry.
                userData.SetLastChangelogSeen(ChangeLogList[ChangeLogList.Count - 1].ID);
            }
        }

        public override void ResolutionChanged(int width, int height)
        {
            base.ResolutionChanged(width, height);

            Layout();
        }

        public void Layout()
        {
            int width = GameSettings.ScreenWidth;
            int height = GameSettings.ScreenHeight;
            int screenWidth = GameSettings.ScreenWidth / 2;
            int screenHeight = GameSettings.ScreenHeight / 2;

            DialogWidth = width;
            DialogHeight = height;

            // The phone layout places the list lower and centers the close button vertically in a
            // 70-pixel header; for example, a 50-high button gets Y 10.
            if (UISettings.MobileChangeLog)
            {
                changelogList.X = 25;
                changelogList.Y = 80;
                close.X = DialogWidth - ((close.Width * 3) / 2);
                close.Y = ((70 - close.Height) / 2);
            }
            else
            {
                changelogList.X = 30;
                changelogList.Y = 50;
                close.X = DialogWidth - ((close.Width * 3) / 2);
                close.Y = (close.Height / 2);
            }

            changelogList.Layout(DialogWidth, height);

            // The title is measured again so that it stays centered at the new width.
            textDims = text.GetSprite().TextDimensions;

            text.X = (DialogWidth - textDims.x) / 2f;

            background.Width = DialogWidth;
            background.Height = DialogHeight;
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
        }

        public delegate void MessageBoxCallback(bool doSomething);
    }
}
