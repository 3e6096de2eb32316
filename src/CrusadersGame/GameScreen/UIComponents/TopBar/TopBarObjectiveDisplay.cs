using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// Icon of the current objective in the top bar, with the time left for a timed objective.
	/// Clicking it drops down the objective's details, whose "see all" opens campaign select.
	/// </summary>
	public class TopBarObjectiveDisplay : Drawable
	{
		private CrusadersGameController controller;
		private Drawable background;
		private UniformScaledGraphic objectiveIcon = new UniformScaledGraphic(64, 64, 1f);
		private Drawable timeText = new Drawable();
		private ObjectiveToolTip toolTip;
		private ObjectiveDef objectiveDef;
		private int iconOffsetY;
		private float timeTick;

		public TopBarObjectiveDisplay(CrusadersGameController controller, string backgroundGraphic)
		{
			this.controller = controller;
			background = new Drawable(backgroundGraphic);
			background.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			toolTip = new ObjectiveToolTip(controller);
			toolTip.OnSeeAll = SeeAllClicked;

			addChild(background);
			addChild(objectiveIcon);
			addChild(timeText);
			objectiveIcon.MouseEnabled = false;
			timeText.MouseEnabled = false;

			background.Events.MouseClick += Clicked;
		}

		public float BackgroundWidth
		{
			get { return background.Width; }
		}

		/// <summary>
		/// Sizes the box and moves the icon up or down by iconOffsetY inside it.
		/// </summary>
		public void SetSize(int width, int height, int iconOffsetY = 0)
		{
			background.Width = width;
			background.Height = height;
			this.iconOffsetY = iconOffsetY;
			Layout();
		}

		public void Layout()
		{
			objectiveIcon.X = (background.Width - objectiveIcon.MaxWidth) / 2;
			objectiveIcon.Y = (background.Height - objectiveIcon.MaxHeight) / 2 + iconOffsetY;
			timeText.X = (background.Width - timeText.TextWidth) / 2;
			timeText.Y = background.Height - timeText.TextHeight - 4;
		}

		/// <summary>
		/// Shows def; force redraws even when it is the objective shown already.
		/// </summary>
		public void UpdateDisplay(ObjectiveDef def, bool force)
		{
			if (def == null || (def == objectiveDef && !force))
			{
				return;
			}
			objectiveDef = def;
			objectiveIcon.SetGraphicByID(def.GraphicID);
			UpdateTimeText();
			Layout();
		}

		/// <summary>
		/// The time left is redrawn once a second.
		/// </summary>
		public void Update(float timeElapsed)
		{
			timeTick += timeElapsed;
			if (timeTick >= 1f)
			{
				timeTick = 0;
				UpdateTimeText();
			}
		}

		private void UpdateTimeText()
		{
			uint? timeRemaining = objectiveDef == null ? null : objectiveDef.GetTimeRemaining();
			if (timeRemaining.HasValue)
			{
				TimeSpan span = TimeSpan.FromSeconds(timeRemaining.Value);
				timeText.SetText(string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds), "Grobold14", "left", 1f);
				timeText.X = (background.Width - timeText.TextWidth) / 2;
			}
			else
			{
				timeText.SetText(string.Empty, "Grobold14", "left", 1f);
			}
		}

		private void Clicked(Drawable e)
		{
			if (objectiveDef != null)
			{
				toolTip.Show((int)(ScreenX + background.Width / 2), (int)(ScreenY + background.Height), objectiveDef);
			}
		}

		private void SeeAllClicked()
		{
			toolTip.Hide();
			GameDialogs.Instance.ShowCampaignSelectDialog(controller.UserData.ObjectiveHandler.ObjectiveStatus, null, true);
		}
	}
}
