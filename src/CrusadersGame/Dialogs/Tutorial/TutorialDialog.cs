/*
 * Shows a tutorial speech bubble with a wizard portrait. Init sets the text and size and hides the
 * close button. Show puts the bubble on the tutorial layer, optionally with a pop-in scale
 * animation. The close button appears only after both the show has finished and ShowCloseButton
 * has been called, either directly or after a delay. Closing stops the breathing, removes the
 * bubble and runs OnClose. WizardPortrait loops a breathing effect by moving two vertices of the
 * wizard sprite.
 */
using System;
using CrusadersGame.GameScreen;
using Engine.Display;
using Engine.Utilities;
using Engine.Dialogs;

namespace CrusadersGame.Dialogs.Tutorial {
    public class TutorialDialog : Drawable {
        public static readonly int DefaultWidth = 425;
        public static readonly int DefaultHeight = 145;
        public Action OnClose;

        private Drawable background = new Drawable("UI_TutorialSpeechBubble");
        private Drawable bubbleArrow = new Drawable("UI_Tooltip_Arrow");
        private WizardPortrait wizard = new WizardPortrait();
        private DrawableButton closeButton = new DrawableButton("UI_CloseButtonLarge", string.Empty);
        private Drawable textDrawable = new Drawable();
        private int padding = 20;
        private int currentWidth;
        private int currentHeight;
        private CrusadersGameController controller;
        private UnityEngine.Color highlightColor;
        /// <summary>
        /// Starts true; Pop sets it false until the animation ends, and Hide clears it.
        /// </summary>
        private bool showDialogDone = true;
        private bool closeButtonShown;
        private SimpleTimer closeButtonTimer = new SimpleTimer();

        public TutorialDialog(CrusadersGameController controller) {
            this.controller = controller;

            closeButton.OnClick = CloseClicked;
            closeButton.MinimumClickRegionSize = 60;

            background.MouseEnabled = false;
            textDrawable.MouseEnabled = false;
            wizard.MouseEnabled = false;

            background.NineRect = Drawable.DefaultNineRect;

            bubbleArrow.Rotation = 90;

            addChild(background);
            addChild(bubbleArrow);
            addChild(wizard);
            addChild(textDrawable);
        }

        public float LeftBorderWizardSpace {
            get {
                // How far the wizard sticks out left of the bubble's origin, clamped to zero.
                // Layout places it at 20 minus its width, so this is usually positive.
                return Math.Max(0, -wizard.getBounds(true).xMin);
            }
        }

        public DrawableButton CloseButton {
            get { return closeButton; }
        }

        public int CurrentWidth {
            get { return currentWidth; }
        }

        public int CurrentHeight {
            get { return currentHeight; }
        }

        /// <summary>
        /// Resets the close button to hidden, cancels any pending delayed reveal and restarts the
        /// breathing. Width and height default to 425 and 145.
        /// </summary>
        public void Init(string text, UnityEngine.Color highlightColor, int? width = null, int? height = null) {
            this.highlightColor = highlightColor;
            closeButtonShown = false;
            removeChild(closeButton);
            Layout(width ?? DefaultWidth, height ?? DefaultHeight);
            textDrawable.SetTextWithHighlightFormating(text, highlightColor, "Grobold22", "center", 1f);
            closeButtonTimer.Stop();
            wizard.wizardAnimationBreathIn();
        }

        /// <summary>
        /// On the pop path, the close-button check waits for PopDone instead of running now.
        /// </summary>
        public void Show(bool pop) {
            DialogManager.Instance.GetTutorialLayer().addChild(this);
            if (pop) {
                Pop();
            } else {
                showDialogDone = true;
                CheckCloseButton();
            }
        }

        public void Hide() {
            RemoveFromParent();
            // Clearing this means a later ShowCloseButton will not add the button until the next
            // Show.
            showDialogDone = false;
        }

        public void ShowCloseButton() {
            closeButtonShown = true;
            CheckCloseButton();
        }

        public void ShowCloseButton(float waitSeconds) {
            closeButtonTimer.Stop();
            // Restarting the timer means only the most recent delay reveals the button.
            closeButtonTimer.Start(waitSeconds, ShowCloseButton);
        }

        /// <summary>
        /// Called both when the show finishes and when the button is requested, so the button
        /// appears whichever happens last.
        /// </summary>
        private void CheckCloseButton() {
            if (showDialogDone && closeButtonShown) {
                addChild(closeButton);
                controller.TutorialEvents.FireTutorialClipAvailable("tutorial_close_button");
            }
        }

        private void CloseClicked() {
            wizard.StopBreathing();
            Hide();
            if (OnClose != null) {
                OnClose();
            }
        }

        public void Layout(int width, int height) {
            background.Width = width;
            background.Height = height;
            currentWidth = width;
            currentHeight = height;

            // The arrow, rotated 90 degrees in the constructor, straddles the left edge around x =
            // 5 and is centered vertically.
            bubbleArrow.X = 5 - bubbleArrow.Width / 2f;
            bubbleArrow.Y = (height - bubbleArrow.Height) / 2f;

            wizard.ScaleX = wizard.ScaleY = 1.3f;
            // The wizard overlaps the bubble by 20 with the rest hanging off the left, centered
            // vertically and raised by 20.
            wizard.X = 20 - wizard.Width;
            wizard.Y = -20 + (height - wizard.Height) / 2f;

            textDrawable.X = padding;
            textDrawable.Y = padding;
            textDrawable.TextAreaWidth = width - padding * 2;

            // Sits 20 in from the right edge and 10 above the top.
            closeButton.X = width - (closeButton.Width + 20);
            closeButton.Y = -10;

            MatchToSpriteWithChildren();
        }

        private SimpleTween scaleTween = new SimpleTween();

        /// <summary>
        /// Scales from 0 up to 1.1 over 0.1 seconds, then PopTop settles it back to 1 over another
        /// 0.1 seconds, and PopDone marks the show finished.
        /// </summary>
        private void Pop() {
            showDialogDone = false;
            ScaleY = ScaleX = 0f;
            scaleTween.Init((v) => { ScaleY = ScaleX = v; }, SimpleTween.EaseLinear, 0f, 1.1f, .1f);
            scaleTween.OnFinish = PopTop;
        }

        private void PopTop() {
            scaleTween.Init((v) => { ScaleY = ScaleX = v; }, SimpleTween.EaseLinear, 1.1f, 1f, .1f);
            scaleTween.OnFinish = PopDone;
        }

        private void PopDone() {
            showDialogDone = true;
            CheckCloseButton();
        }
    }

    public class WizardPortrait : Drawable {
        private Drawable wizard = new Drawable("ProTipPortraitWizard");
        private Drawable wizardBackgroundCircle = new Drawable("ProTipPortraitCircle");
        private SimpleTween wizardBreath = new SimpleTween();
        private float wizardHeightChange = 3;
        private float meshY;

        public WizardPortrait() {
            UnityEngine.Vector3[] wizardVerts = wizard.GetSprite().GetVertices();
            // The starting y of vertex 0 is stored so each breathing step offsets from a fixed
            // base instead of drifting.
            meshY = wizardVerts[0].y;

            addChild(wizardBackgroundCircle);
            addChild(wizard);
        }

        /// <summary>
        /// The linear rise from 0 to 3 and the QuadEaseIn fall back, each over 1 second, start each
        /// other on finish, so the loop runs until StopBreathing.
        /// </summary>
        public void wizardAnimationBreathIn() {
            wizardBreath.Init(WizardBreathingAdjustments, SimpleTween.EaseLinear, 0f, wizardHeightChange, 1f);
            wizardBreath.OnFinish = wizardAnimationBreathOut;
        }

        public void wizardAnimationBreathOut() {
            wizardBreath.Init(WizardBreathingAdjustments, SimpleTween.QuadEaseIn, wizardHeightChange, 0f, 1f);
            wizardBreath.OnFinish = wizardAnimationBreathIn;
        }

        private void WizardBreathingAdjustments(float diff) {
            UnityEngine.Vector3[] wizardVerts = wizard.GetSprite().GetVertices();
            // Vertices 0 and 3 move together by the same offset, both based on vertex 0's starting
            // y.
            wizardVerts[0].y = meshY + diff * 1f;
            wizardVerts[3].y = meshY + diff * 1f;
            wizard.GetSprite().SetVertices(wizardVerts);
        }

        public void StopBreathing() {
            wizardBreath.Stop();
        }
    }
}
