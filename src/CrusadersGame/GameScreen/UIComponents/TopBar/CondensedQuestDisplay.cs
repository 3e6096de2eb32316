/*
 * Shrinks the top-bar quest display to an icon box with a drop-down description. Clicking the icon
 * border, or calling ShowQuestDescriptionPopup, adds a masked text box and an invisible blocker. A
 * press on the blocker, or the popup's 6-second timer, tweens the box back into the border;
 * QuestDecriptionDropDownAnimComplete then removes it. The show and hide paths share the three
 * tweens and two timers. Layout sizes the box from the quest text, so it runs after each text
 * change.
 */
using Engine.Display;
using Engine.Core;
using Engine.Utilities;
using UnityEngine;
using CrusadersGame.Defs;
using C5;

namespace CrusadersGame.GameScreen.UIComponents.TopBar {
	public class CondensedQuestDisplay: TopBarQuestDisplay {


		private Drawable downArrow = new Drawable("UIPhone_MiniArrow");
		private Drawable dropDownBackground = new Drawable("UIPhone_TopBar_Box");
		private Drawable mouseBlocker = new Drawable();
		private Drawable mask = new Drawable();

		private SimpleTween questDecriptionDropDownAnim = new SimpleTween();
		private SimpleTimer mouseBlockerTimer = new SimpleTimer();
		private SimpleTimer questBoxTimer = new SimpleTimer();

		private bool questBoxActive = false;
		private bool firstRun = true;



		private SimpleTween questDecriptionDropDownXAnim = new SimpleTween();
		private SimpleTween questDecriptionDropDownScaleXAnim = new SimpleTween();

		public CondensedQuestDisplay(CrusadersGameController controller) : base(controller) {

			questIconBorder.LoadFromGraphicName("UIPhone_Topbar_QuestContainer");
			questIcon.SetSize(96, 96, 1);
			questIconBorder.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			questIconBorder.Width = 96;
			questIconBorder.Height = 100;


			// The quest text moves from this display into the drop-down box, so it appears only
			// while that box is attached.
			removeChild(questText);
			addChild(downArrow);

			mouseBlocker.Events.MouseDown += HideQuestDescription;
			// The icon ignores the mouse, so clicks on it reach the border's MouseClick handler.
			questIcon.MouseEnabled = false;

			questIconBorder.Events.MouseClick += ShowQuestDescription;

			dropDownBackground.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);

			// The mask uses layer 6 and the box is drawn only inside it. Layout places the mask
			// below the border, so any part of the box above that edge stays hidden.
			mask.GetSprite().SetAsMask(6);
			dropDownBackground.MaskLayer = 6;
			dropDownBackground.Masked = true;

			questTextFont = "Grobold20";
			questProgressFont = "Grobold14";
			downArrow.Rotation = -90;

			dropDownBackground.addChild(questText);
		}

		private void HideQuestDescription(Drawable e = null) {
			mouseBlockerTimer.Stop();
			questBoxTimer.Stop();
			removeChild(mouseBlocker);

			// Target ScaleX that shrinks the box to the quest icon's width, e.g. an icon MaxWidth
			// of 96 and a box width of 384 give 0.25.
			float inverseScale = (float)questIcon.MaxWidth / (float)(dropDownBackground.Width);

			float time = 0.2f;

			questDecriptionDropDownXAnim.Init(v => dropDownBackground.X = v, SimpleTween.EaseLinear, dropDownBackground.X, questIconBorder.X, time);
			questDecriptionDropDownAnim.Init(v => dropDownBackground.Y = v, SimpleTween.EaseLinear, dropDownBackground.Y, questIconBorder.Y, time);
			questDecriptionDropDownScaleXAnim.Init(v => dropDownBackground.ScaleX = v, SimpleTween.EaseLinear, 1, inverseScale, time);

			// QuestDecriptionDropDownAnimComplete unsubscribes this handler again, so each hide
			// adds it only once.
			questDecriptionDropDownAnim.OnFinish += QuestDecriptionDropDownAnimComplete;
		}

		private void QuestDecriptionDropDownAnimComplete() {
			removeChild(mask);
			removeChild(dropDownBackground);
			questDecriptionDropDownAnim.OnFinish -= QuestDecriptionDropDownAnimComplete;
			downArrow.Rotation = -90;
		}

		private void ShowQuestDescription(Drawable e = null) {
			dropDownBackground.ScaleX = 1;
			dropDownBackground.ScaleY = 1;
			addChild(mask);

			addChild(dropDownBackground);
			dropDownBackground.Masked = true;


			addChild(mouseBlocker);
			// Removing before adding keeps a single subscription however often the description is
			// opened.
			mouseBlocker.Events.MouseDown -= HideQuestDescription;
			mouseBlocker.Events.MouseDown += HideQuestDescription;
			// The blocker is a fully transparent box moved to the screen's origin, so a press
			// anywhere outside the box closes it.
			mouseBlocker.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenWidth, Color.white, Color.white);
			mouseBlocker.Alpha = 0;
			mouseBlocker.X = -ScreenX;
			mouseBlocker.Y = -ScreenY;


			// Slides the box down from the top of the border to its bottom edge over 0.3 seconds,
			// revealing it through the mask.
			questDecriptionDropDownAnim.Init(v => dropDownBackground.Y = v, SimpleTween.EaseLinear, 0, questIconBorder.Height, 0.3f);

			dropDownBackground.X = questIconBorder.Width - dropDownBackground.Width;
			Layout(0);
			downArrow.Rotation = 90;
		}

		public override void ShowQuestDescriptionPopup() {
			questBoxActive = true;
			dropDownBackground.ScaleX = 1;
			dropDownBackground.ScaleY = 1;

			Layout(0);
			addChild(mask);

			addChild(dropDownBackground);
			dropDownBackground.Masked = true;

			addChild(mouseBlocker);
			mouseBlocker.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenWidth, Color.white, Color.white);
			mouseBlocker.Alpha = 0;
			mouseBlocker.X = -ScreenX;
			mouseBlocker.Y = -ScreenY;

			downArrow.Rotation = 90;

			if (firstRun) {
				// Centred across the screen and 50 pixels above the vertical centre. Only calls
				// after the first also offset Y by -ScreenY.
				dropDownBackground.X = -ScreenX + (GameSettings.ScreenWidth - dropDownBackground.Width) / 2;
				dropDownBackground.Y = (GameSettings.ScreenHeight - dropDownBackground.Height) / 2 - 50;
			} else {
				dropDownBackground.X = -ScreenX + (GameSettings.ScreenWidth - dropDownBackground.Width) / 2;
				dropDownBackground.Y = -ScreenY + (GameSettings.ScreenHeight - dropDownBackground.Height) / 2 - 50;
			}
			firstRun = false;

			// After 6 seconds the popup collapses on its own.
			questBoxTimer.Start(6, HideQuestDescriptionVacuumAnimation);

			// Presses are ignored for the first 2 seconds so the popup is not dismissed straight
			// away.
			mouseBlocker.Events.MouseDown -= HideQuestDescription;
			mouseBlockerTimer.Start(2, () => {
				mouseBlocker.Events.MouseDown += HideQuestDescription;
			});
		}

		/// <summary>
		/// Performs the same collapse as HideQuestDescription, but over 0.4 seconds with quadratic
		/// easing.
		/// </summary>
		public void HideQuestDescriptionVacuumAnimation() {
			mouseBlockerTimer.Stop();
			questBoxTimer.Stop();
			removeChild(mouseBlocker);

			float inverseScale = (float)questIcon.MaxWidth / (float)(dropDownBackground.Width);

			float time = 0.4f;

			questDecriptionDropDownXAnim.Init(v => dropDownBackground.X = v, SimpleTween.QuadEaseInOut, dropDownBackground.X, questIconBorder.X, time);
			questDecriptionDropDownAnim.Init(v => dropDownBackground.Y = v, SimpleTween.QuadEaseInOut, dropDownBackground.Y, questIconBorder.Y, time);
			questDecriptionDropDownScaleXAnim.Init(v => dropDownBackground.ScaleX = v, SimpleTween.QuadEaseInOut, 1, inverseScale, time);

			questDecriptionDropDownAnim.OnFinish += QuestDecriptionDropDownAnimComplete;
		}

		public override void Layout(int sideWidth) {
			base.Layout(sideWidth);
			questGlowBox.Width = questIconBorder.Width;
			questGlowBox.Height = questIconBorder.Height;

			downArrow.X = questIconBorder.Width / 2;
			downArrow.Y = questIconBorder.Height - 7;

			int padding = 50;
			questText.TextAreaWidth = 360;
			// The box is the text plus 50 pixels in each direction: text 300 wide gives a box 350
			// wide with the text at X 25.
			dropDownBackground.Width = questText.TextWidth + padding;
			dropDownBackground.Height = questText.TextHeight + padding;

			questText.X = (dropDownBackground.Width - questText.TextWidth) / 2;
			questText.Y = (dropDownBackground.Height - questText.TextHeight) / 2;

			mask.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.red, Color.red);
			mask.X = -ScreenX;
			mask.Y = questIconBorder.Height;
		}


		/// <summary>
		/// The parameter is not read. The areaLevel field is used instead, and nothing happens
		/// while it is null.
		/// </summary>
		public override void UpdateDisplay(AreaLevel currentAreaNotUsed) {
			if (areaLevel != null) {
				// QuestAmount 10 with 3 remaining gives progress 7 and the text "7/10". Tutorial
				// quests show no count.
				int progress = areaLevel.QuestAmount - areaLevel.QuestRemaining;

				questRemainingText.Tint = Color.white;
				if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.Tutorial) {
					questRemainingText.SetText(string.Empty, "Verdana12");
				} else {
					questRemainingText.SetText(progress + "/" + areaLevel.QuestAmount, questProgressFont, "left");
				}

				// The glow flashes when progress is lower than on the previous call.
				if (lastProgress > progress) {
					GlowFlash();
				}
				lastProgress = progress;

				// A completed area replaces the count with the localized completion text in yellow
				// and swaps the active marker for the completed one.
				if (areaLevel.IsComplete) {
					questRemainingText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_info_box_complete"), questProgressFont, "left");
					questRemainingText.Tint = Color.yellow;
					removeChild(questActive);
					addChild(questCompleted);
				} else {
					removeChild(questCompleted);
					addChild(questActive);
				}

				questRemainingText.X = (questIconBorder.Width - questRemainingText.TextWidth) / 2;

				questRemainingText.Y = (questIconBorder.Height - questRemainingText.TextHeight - 14);

				questIcon.X = ((questIconBorder.Width - questIcon.MaxWidth) / 2);
				questIcon.Y = -5;

				// Resizes the drop-down box to fit any change in the quest text.
				Layout(0);
			}
		}
	}
}
