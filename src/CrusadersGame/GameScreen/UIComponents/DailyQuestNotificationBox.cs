using System;
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// Pop-up box for one daily quest: its name, goals and progress, with a redeem button once
	/// the quest is complete. The button hands over to the callback given to Init.
	/// </summary>
	public class DailyQuestNotificationBox : Drawable
	{
		protected Drawable background = new Drawable("BuffDropdown");
		protected UniformScaledGraphic icon = new UniformScaledGraphic(50, 50, 1f);
		protected Drawable nameText = new Drawable();
		protected Drawable goalText = new Drawable();
		protected Drawable progressText = new Drawable();
		protected DrawableButton redeemButton = new DrawableButton("UI_GenericGreenButton", string.Empty);

		protected string nameFont = "Grobold16";
		protected string textFont = "Verdana12";
		protected int boxWidth = 320;

		private Action redeemButtonCallback;

		public DailyQuestNotificationBox()
		{
			background.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			addChild(background);
			addChild(icon);
			addChild(nameText);
			addChild(goalText);
			addChild(progressText);
			redeemButton.OnClick = RedeemClicked;
		}

		public void Init(DailyQuestDef dailyQuestDef, CrusadersGameController controller, Action redeemButtonCallback)
		{
			this.redeemButtonCallback = redeemButtonCallback;

			icon.SetGraphicByID(dailyQuestDef.GraphicID);
			nameText.SetText(dailyQuestDef.Name, nameFont, "left", 1f);
			goalText.SetText(dailyQuestDef.GoalText, textFont, "left", 1f);
			progressText.SetText(Utils.FormatBigNumber(Math.Min(dailyQuestDef.Progress, dailyQuestDef.ProgressRequired)) + "/" +
				Utils.FormatBigNumber(dailyQuestDef.ProgressRequired), textFont, "left", 1f);

			removeChild(redeemButton);
			if (dailyQuestDef.Complete && redeemButtonCallback != null)
			{
				redeemButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("daily_quest_redeem_button"), "Grobold14", "left", 1f);
				addChild(redeemButton);
			}
			Layout();
		}

		public virtual void Layout()
		{
			int padding = 10;
			icon.X = padding;
			icon.Y = padding;
			nameText.X = icon.X + icon.MaxWidth + padding;
			nameText.Y = padding;
			goalText.TextAreaWidth = boxWidth - nameText.X - padding;
			goalText.X = nameText.X;
			goalText.Y = nameText.Y + nameText.TextHeight + 4;
			progressText.X = nameText.X;
			progressText.Y = goalText.Y + goalText.TextHeight + 4;
			redeemButton.X = boxWidth - redeemButton.Width - padding;
			redeemButton.Y = progressText.Y;

			background.Width = boxWidth;
			background.Height = Mathf.Max(icon.MaxHeight, progressText.Y + Mathf.Max(progressText.TextHeight, redeemButton.HasParent ? redeemButton.Height : 0) - padding) + padding * 2;
		}

		/// <summary>
		/// x and y are the box's top-left corner in the parent; the box is moved left as far as
		/// it takes to stay on the screen.
		/// </summary>
		public void Show(Drawable parentClip, int x, int y)
		{
			X = Mathf.Min(x, Engine.Core.GameSettings.ScreenWidth - boxWidth - 10);
			Y = y;
			parentClip.addChild(this);
		}

		public void Hide()
		{
			RemoveFromParent();
		}

		private void RedeemClicked()
		{
			Hide();
			if (redeemButtonCallback != null)
			{
				redeemButtonCallback();
			}
		}
	}
}
