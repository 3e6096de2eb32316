/*
 * Prompts the player to complete all missions that are ready. Show stores the controller, shows
 * the dialog, writes the title with a count of zero and lays out the panel. When the slide-in
 * finishes, FinishSlide tweens the count from zero to the number of ready missions, and
 * UpdateString rebuilds the title at each step. The now button passes the ready missions to the
 * single-mission completion dialog and hides this one, while the later and close buttons only
 * hide. The controller field is set only in Show, so FinishSlide and CompleteMissions need Show to
 * run first.
 */
using System;
using System.Linq;

using UnityEngine;

using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Core;

using CrusadersGame.User;
using CrusadersGame.GameScreen;

using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Missions
{
    public class CompleteAllMissionsDialog : Dialog
    {
        private CrusadersGameController controller;

        private Drawable background = new Drawable("UIPhone_GeneralBackground");
        private Drawable textBackground = new Drawable("UIPhone_Event_DarkBox");

        private Drawable title = new Drawable();

        private DrawableButton nowButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
        private DrawableButton laterButton = new DrawableButton("UI_GenericRedButton", string.Empty);
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

        private float width = 365;
        private float height = 270;

        private SimpleTween countUpTween = new SimpleTween();

        public CompleteAllMissionsDialog(Drawable parentClip) : base(parentClip)
        {
            // The dialog area is 100 taller than the 270 background that Layout draws.
            this.DialogWidth = (int)width;
            this.DialogHeight = (int)height + 100;

            background.NineRect = Drawable.DefaultNineRect;

            this.addChild(background);

            this.addChild(title);
            this.addChild(closeButton);

            this.addChild(nowButton);
            this.addChild(laterButton);

            this.nowButton.MatchTextSize = false;
            this.laterButton.MatchTextSize = false;

            this.nowButton.SetWidth(175);
            this.laterButton.SetWidth(175);

            this.nowButton.SetHeight(75);
            // The now button is made taller than the later button, 75 against 50, at the same 175
            // width.
            this.laterButton.SetHeight(50);
                       
            this.nowButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_complete_now_button"), "Grobold18", "left", 1.0f);
            this.laterButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_complete_later_button"), "Grobold18", "left", 1.0f);            

            laterButton.OnClick = LaterClicked;
            closeButton.OnClick = CloseClicked;
            nowButton.OnClick = CompleteMissions;

            ClickBackgroundToClose = true;
        }

        private void CompleteMissions()
        {
            // The ready missions are collected again at click time, so the list matches the
            // current state rather than the counted title.
            var readyToCompleteMissions = controller.UserData.MissionHandler.ActiveMissions.Where(d => d.ReadyToComplete).ToList();

            GameDialogs.Instance.ShowCompleteMissionDialog(this.controller, readyToCompleteMissions);

            Hide(false);
        }


        private void CloseClicked()
        {
            Hide(false);
        }

        private void LaterClicked()
        {
            Hide(false);
        }

        public void Show(CrusadersGameController controller)
        {
            this.controller = controller;

            this.ShowDialog(null);

            // The title is 30 narrower than the panel, and Layout centers it, which leaves a 15
            // margin on each side.
            title.TextAreaWidth = width - 30;

            // The title starts at zero so the tween in FinishSlide can count up from there.
            UpdateString(0);

            Layout();
        }

        private void Layout()
        {
            background.Width = width;
            background.Height = height;

            closeButton.X = width - closeButton.Width - 10;
            closeButton.Y = 5;            

            title.X = (width - title.TextAreaWidth) / 2;
            title.Y = closeButton.Y + closeButton.Height;

            nowButton.X = (width - nowButton.Width) / 2;
            // The buttons follow the title's measured height, but Layout runs only once, with the
            // zero-count text, so title changes during the tween do not move them.
            nowButton.Y = title.Y + title.TextHeight + 10;

            laterButton.X = (width - laterButton.Width) / 2;
            laterButton.Y = nowButton.Y + nowButton.Height + 10;
        }

        public override void FinishSlide()
        {
            base.FinishSlide();

            int count = controller.UserData.MissionHandler.ActiveMissions.Count(d => d.ReadyToComplete);

            // The tween is linear from 0 to the ready count over 0.5 seconds and feeds each value
            // to UpdateString.
            countUpTween.Init(val => UpdateString(val), SimpleTween.EaseLinear, 0, count, 0.5f, true);
        }

        private void UpdateString(float val)
        {
            var titleString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_missions_ready_to_complete_message");
            // The float value is written in through string concatenation.
            titleString = titleString.Replace("$(amount)", val + string.Empty);

            // The singular word is used only when the value is exactly 1; every other value,
            // including 0, uses the plural.
            var missionsWord = CrusadersGameDataSet.Instance.GetTextDefineByKey(val == 1 ? "missions_word_capitolized_singular" : "missions_word_capitolized_plural");

            titleString = titleString.Replace("$(missions_word)", missionsWord);

            // The title is centered, and its highlighted parts are drawn in yellow.
            title.SetTextWithHighlightFormating(titleString, Color.yellow, "Grobold20", "center", 1f);
        }
    }
}
