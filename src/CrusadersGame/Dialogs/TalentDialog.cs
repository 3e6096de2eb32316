/*
 * Runs a full-screen talent dialog. The constructor builds the fixed widgets and loads and sorts
 * every talent definition. Show subscribes to idol changes and stores the controller, builds three
 * TalentTree panels on the first call, refreshes them and lays everything out at 960x640. The
 * currency label and the respec text and button are rewritten from UserData on show, on each idol
 * change and after a respec. A respec runs from button click to a confirmation box, then
 * TalentHandler.RespecTalents, then a callback that refreshes the trees. Hide removes the handler
 * Show added, so Show and Hide calls should pair up.
 */
using System.Collections.Generic;
using Engine.Display;
using System;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Utilities;
using CrusadersGame.Dialogs.Talent;
using CrusadersGame.GameScreen;
using Engine.Dialogs;
using Engine.Core;

namespace CrusadersGame.Dialogs {
    public class TalentDialog : Dialog {
        /// <summary>
        /// Assigned by every Show call before InitWithController runs, so the trees built there
        /// receive the controller from the first Show.
        /// </summary>
        private CrusadersGameController controller;
        protected Drawable title;

        protected Drawable bg = new Drawable("UIPhone_GeneralBackground");
        protected Drawable lighterBG = new Drawable("UIPhone_LightBackgroundBox");

        protected DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
        protected Drawable currencyBox = new Drawable("UIPhone_HeroBench_HeroBackground");
        protected UniformScaledGraphic currencyIcon = new UniformScaledGraphic(64, 64, 1);
        protected Drawable currencyText = new Drawable();
        protected DrawableButton respecButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        protected Drawable respecTestText = new Drawable();
        protected Drawable respecText = new Drawable();
        protected Drawable talentText = new Drawable();
        protected Drawable explainText = new Drawable();

        /// <summary>
        /// Keeps the trees and per-tree lists from being built twice; a second build would add
        /// three more trees and fill the lists with every talent again.
        /// </summary>
        private bool initController;
        private List<TalentTree> talentTrees = new List<TalentTree>();
        private List<TalentDef> talents = new List<TalentDef>();
        /// <summary>
        /// One list per tree, where index is TalentDef.Tree minus one. Each list is filled from the
        /// sorted talents, so it keeps that order.
        /// </summary>
        private List<List<TalentDef>> talentByTree = new List<List<TalentDef>>();
        private float topPadding = 7;
        private float botPadding = 17;
        /// <summary>
        /// Top edge of the lighter inner box, leaving room for the title row above it; lighXPadding
        /// is the side margin shared by the box, the close button and the trees.
        /// </summary>
        private float lighYPadding = 57;
        private float lighXPadding = 15;

        /// <summary>
        /// Tried largest first by SetRespecText until the button text fits.
        /// </summary>
        private string[] buttonFonts = {"Grobold22", "Grobold20", "Grobold18", "Grobold16"};

        public TalentDialog(Drawable parentClip) : base(parentClip) {
            //TALENT WILL BE A BITMAP TITLE SO ONLY NEED TO SHOW THE GRAPHIC, EXPECT IF LANGUAGE IS NOT ENGLISH
            if (GameSettings.LanguageID == (int) Language.English) {
                title = new Drawable("UIPhone_Talents_TalentTitle");
            } else {
                title = new Drawable();
                title.Tint = Color.yellow;
                title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_title"), "Grobold36");
            }

            addChild(bg);
            addChild(lighterBG);
            addChild(title);
            addChild(explainText);
            addChild(currencyBox);
            addChild(currencyIcon);
            addChild(currencyText);
            addChild(respecButton);
            addChild(respecText);
            addChild(talentText);

            addChild(closeButton);
            closeButton.MinimumClickRegionSize = 80;

            lighterBG.NineRect = new Rect(.25f, .25f, .75f, .75f);
            bg.NineRect = new Rect(.25f, .25f, .75f, .75f);
            currencyBox.NineRect = new Rect(.25f, .25f, .75f, .75f);
            currencyBox.Width = 252;
            currencyBox.Height = 64;

            currencyIcon.SetGraphicByName("Icon_Idol_Monkey");
            currencyText.TextAreaWidth = 180;

            explainText.TextAreaWidth = 900;
            explainText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_desc"), "Verdana14", "center", 1f);

            // Talents are copied and then sorted with TalentDef's own comparison; that order
            // carries into each tree's list.
            foreach (TalentDef def in CrusadersGameDataSet.Instance.TalentDefines) {
                talents.Add(def);
            }
            talents.Sort();

            respecButton.OnClick = RespecClicked;
            closeButton.OnClick = CloseDialog;

            respecButton.MatchTextSize = false;
            // Show calls SetRespecText before ShowDialog, which replaces this text and the
            // respecText text below with localized, computed values.
            respecButton.SetButtonText("Respec for 999 Idols", "Grobold22");
            respecButton.SetWidth(269);
            respecButton.SetHeight(64);

            respecText.SetText("You have 1 free Respec.", "Verdana14");

            talentText.TextAreaWidth = 250;
            talentText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_disclaimer"), "Verdana14");
        }

        public void InitWithController() {
            // Exactly three trees are built, so every talent's Tree value must be 1, 2 or 3, or
            // the index in the loop below falls out of range.
            for (int i = 0; i < 3; i++) {
                talentTrees.Add(new TalentTree(controller));
                addChild(talentTrees[i]);
                talentByTree.Add(new List<TalentDef>());
            }

            foreach (TalentDef talent in talents) {
                // Tree is 1-based, so a talent with Tree 1 goes into talentByTree[0].
                talentByTree[talent.Tree - 1].Add(talent);
            }

            initController = true;
        }

        public void Layout(int width, int height) {
            bg.Width = width + 4;
            bg.Height = height;

            // The title is either a bitmap or a text drawable depending on language, so the larger
            // of Width and TextWidth is used to center it.
            title.X = (width - Math.Max(title.Width, title.TextWidth)) / 2f;
            title.Y = topPadding;

            closeButton.X = width - closeButton.Width - lighXPadding;
            closeButton.Y = topPadding;

            lighterBG.Width = width - lighXPadding * 2;
            lighterBG.Height = height - lighYPadding - botPadding;
            lighterBG.X = lighXPadding;
            lighterBG.Y = lighYPadding;

            explainText.X = (width - explainText.TextAreaWidth) / 2f;
            explainText.Y = lighterBG.Y + 2;

            // The space left after both side margins and the trees (all sized as the first tree)
            // is split into Count+1 equal gaps. With width 960 and trees 280 wide, the gap is
            // (960-30-840)/4 = 22.5, and trees land at x 37.5, 340 and 642.5. It needs at least
            // one tree, which Show ensures by building the trees before calling Layout.
            float gap = (width - lighXPadding * 2 - (talentTrees[0].Width * talentTrees.Count)) / (talentTrees.Count + 1f);
            float xx = lighXPadding + gap;
            // Trees start directly under the explanation text.
            float yy = explainText.Y + explainText.TextHeight;

            foreach (TalentTree tree in talentTrees) {
                tree.X = xx;
                tree.Y = yy;
                xx += tree.Width + gap;
            }

            currencyBox.X = lighXPadding + 2;
            currencyBox.Y = height - (botPadding + 2 + currencyBox.Height);
            currencyIcon.X = currencyBox.X + 5;
            currencyIcon.Y = currencyBox.Y + 2;
            currencyText.X = currencyIcon.X + currencyIcon.MaxWidth + 10;
            currencyText.Y = currencyBox.Y + 5;

            respecButton.X = (width - respecButton.Width) / 2;
            respecButton.Y = height - (respecButton.Height + botPadding + 2);

            // The two notes share a left edge, taken from the wider one so both stay inside the
            // right margin. respecText is stacked directly above talentText.
            int maxWidth = (int) Math.Max(talentText.TextWidth, respecText.TextWidth);
            talentText.X = width - maxWidth - lighXPadding - 10;
            talentText.Y = height - talentText.TextHeight - botPadding - 5;

            respecText.X = talentText.X;
            respecText.Y = talentText.Y - respecText.TextHeight;
        }

        /// <summary>
        /// Puts the formatted idol balance into the "$(amount)" placeholder. If Grobold20 wraps
        /// taller than 55 inside the 64-high box, it retries once with Grobold18.
        /// </summary>
        public void SetCurrencyText() {
            int idols = UserData.Instance.ResetCurrency;
            string text = CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_idol_count");
            text = text.Replace("$(amount)", string.Empty + Utils.FormatNumber(idols));
            currencyText.SetText(text, "Grobold20");
            if (currencyText.TextHeight > 55) {
                currencyText.SetText(text, "Grobold18");
            }
        }

        public void SetRespecText() {
            int free = UserData.Instance.TalentHandler.FreeTalentRespecs;
            int cost = UserData.Instance.TalentHandler.GetRespecCost();
            string text;

            // The free-respec note is shown only while free respecs remain and is taken off the
            // display otherwise.
            if (free > 0) {
                addChild(respecText);
                text = CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_respec_notes");
                text = text.Replace("$(amount)", string.Empty + free);
                respecText.SetText(text + ".", "Verdana14");
            } else {
                removeChild(respecText);
            }

            text = CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_respec_button");
            text = text.Replace("$(amount)", string.Empty + Utils.FormatBigNumber(cost, false));
            // i is declared outside the loop so that afterwards it shows whether a font fit. For a
            // 269-wide button the text must be under 259 wide; if Grobold22 is too wide but
            // Grobold20 fits, the loop breaks at i = 1. If none fit, i equals the array length and
            // the smallest font is used anyway.
            int i = 0;
            for (; buttonFonts.Length > i; i++) {
                string font = buttonFonts[i];
                respecTestText.SetText(text, font);
                if (respecTestText.TextWidth < respecButton.Width - 10) {
                    respecButton.SetButtonText(text, font);
                    break;
                }
            }
            if (i >= buttonFonts.Length) {
                respecButton.SetButtonText(text, buttonFonts[buttonFonts.Length - 1]);
            }

            // Enabled only while the idol balance covers GetRespecCost; this check reruns on every
            // idol change.
            respecButton.Enabled = (UserData.Instance.ResetCurrency >= cost);
        }

        public void Show(CrusadersGameController controller) {
            // Subscribes on every call; Hide is what unsubscribes.
            UserData.Instance.EventDispatcher.IdolsChanged += IdolsChanged;
            this.controller = controller;
            if (!initController) {
                InitWithController();
            }
            // Runs before Layout, which reads each tree's Width and the text sizes.
            UpdateDisplay();
            Layout(960, 640);

            SetCurrencyText();
            SetRespecText();

            ShowDialog();
        }

        private void CloseDialog() {
            Hide();
        }

        /// <summary>
        /// Removes the idol handler so a hidden dialog stops updating; the close button reaches
        /// this through CloseDialog.
        /// </summary>
        public override void Hide(bool instant = false) {
            base.Hide(instant);
            UserData.Instance.EventDispatcher.IdolsChanged -= IdolsChanged;
        }

        /// <summary>
        /// Only asks for confirmation with the cost filled in; nothing changes unless the player
        /// agrees.
        /// </summary>
        private void RespecClicked() {
            int cost = UserData.Instance.TalentHandler.GetRespecCost();
            string text = CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_confirm_respec");
            text = text.Replace("$(amount)", string.Empty + Utils.FormatBigNumber(cost, false));
            GameDialogs.Instance.ShowPrettyMessageBox(
                text, CrusadersGameDataSet.Instance.GetTextDefineByKey("yes_button"), CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), RespecConfirmed);
        }

        private void RespecConfirmed(bool agree) {
            if (agree) {
                UserData.Instance.TalentHandler.RespecTalents(controller, RespecCallback);
            }
        }

        /// <summary>
        /// The success flag is ignored; the display is refreshed either way.
        /// </summary>
        private void RespecCallback(bool success) {
            UpdateDisplay();
        }

        private void UpdateDisplay() {
            SetRespecText();
            SetCurrencyText();
            // Tree i is re-initialized from talentByTree[i], the same index pairing set up in
            // InitWithController.
            for (int i = 0; i < talentTrees.Count; i++) {
                TalentTree tree = talentTrees[i];
                tree.Init(talentByTree[i]);
            }
        }

        /// <summary>
        /// Refreshes the labels and the button's enabled state only; the trees are not rebuilt on
        /// idol changes.
        /// </summary>
        private void IdolsChanged(UserData e) {
            SetRespecText();
            SetCurrencyText();
        }
    }
}
