using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// The current area's quest in the top bar: the quest item icon in a bordered box, the quest
	/// description beside it and the progress below, marked active or completed. While the
	/// tutorial runs a fake quest, that quest is shown instead.
	/// </summary>
	public class TopBarQuestDisplay : Drawable
	{
		protected CrusadersGameController controller;
		protected AreaLevel areaLevel;
		protected int lastProgress;

		protected Drawable questIconBorder = new Drawable("QuestDisplayIconBG");
		protected UniformScaledGraphic questIcon = new UniformScaledGraphic(64, 64, 1f);
		protected Drawable questGlowBox = new Drawable("GreenBoxOutline");
		protected Drawable questText = new Drawable();
		protected Drawable questRemainingText = new Drawable();
		protected Drawable questActive = new Drawable("QuestActiveIcon");
		protected Drawable questCompleted = new Drawable("QuestCompleteIcon");

		protected string questTextFont = "Grobold14";
		protected string questProgressFont = "Grobold14";

		private SimpleTween glowTween = new SimpleTween();

		public TopBarQuestDisplay(CrusadersGameController controller)
		{
			this.controller = controller;

			questGlowBox.NineRect = new Rect(0.2f, 0.2f, 0.8f, 0.8f);
			questGlowBox.MouseEnabled = false;
			questGlowBox.Alpha = 0;

			addChild(questIconBorder);
			addChild(questIcon);
			addChild(questGlowBox);
			addChild(questText);
			addChild(questRemainingText);
			addChild(questActive);
		}

		public UniformScaledGraphic QuestIcon
		{
			get { return questIcon; }
		}

		/// <summary>
		/// Centre of the quest icon on screen, where picked-up quest items fly to.
		/// </summary>
		public Vector2 QuestIconPosition
		{
			get
			{
				VectorD pos = LocalToGlobal(new VectorD(questIcon.X + questIcon.MaxWidth / 2, questIcon.Y + questIcon.MaxHeight / 2));
				return new Vector2((float)pos.x, (float)pos.y);
			}
		}

		public float BackgroundWidth
		{
			get { return questIconBorder.Width; }
		}

		public void Init(AreaLevel areaLevel)
		{
			if (controller.TutorialActive && controller.TutorialController.FakeArea != null)
			{
				areaLevel = controller.TutorialController.FakeArea;
			}
			if (this.areaLevel != areaLevel)
			{
				lastProgress = 0;
			}
			this.areaLevel = areaLevel;
			if (areaLevel == null)
			{
				return;
			}
			questIcon.SetGraphicByID(areaLevel.AreaDef.QuestItemGraphic);
			questText.SetText(areaLevel.AreaDef.BaseQuestDesc.Replace("$(amount)", areaLevel.QuestAmount.ToString()), questTextFont, "left", 1f);
			UpdateDisplay(areaLevel);
		}

		/// <summary>
		/// Lays the box out in the width the top bar leaves for it.
		/// </summary>
		public virtual void Layout(int sideWidth)
		{
			questIcon.X = (questIconBorder.Width - questIcon.MaxWidth) / 2;
			questIcon.Y = (questIconBorder.Height - questIcon.MaxHeight) / 2;
			questGlowBox.Width = questIconBorder.Width;
			questGlowBox.Height = questIconBorder.Height;

			questText.X = questIconBorder.Width + 10;
			questText.Y = 5;
			questText.TextAreaWidth = Mathf.Max(sideWidth - questText.X - 10, 50);
			questRemainingText.X = questText.X;
			questRemainingText.Y = questText.Y + questText.TextHeight + 5;
			questActive.X = questIconBorder.Width - questActive.Width;
			questActive.Y = 0;
			questCompleted.X = questActive.X;
			questCompleted.Y = questActive.Y;
		}

		/// <summary>
		/// Redraws the progress of the area from Init; the area passed in is the same one.
		/// </summary>
		public virtual void UpdateDisplay(AreaLevel currentArea)
		{
			if (areaLevel == null)
			{
				return;
			}

			int progress = areaLevel.QuestAmount - areaLevel.QuestRemaining;
			if (areaLevel.IsComplete)
			{
				questRemainingText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_info_box_complete"), questProgressFont, "left", 1f);
				questRemainingText.Tint = Color.yellow;
				removeChild(questActive);
				addChild(questCompleted);
			}
			else
			{
				questRemainingText.SetText(progress + "/" + areaLevel.QuestAmount, questProgressFont, "left", 1f);
				questRemainingText.Tint = Color.white;
				removeChild(questCompleted);
				addChild(questActive);
			}

			if (lastProgress > progress)
			{
				GlowFlash();
			}
			lastProgress = progress;
		}

		/// <summary>
		/// The full display always shows the description, so there is nothing to pop up; the
		/// condensed display overrides this.
		/// </summary>
		public virtual void ShowQuestDescriptionPopup()
		{
		}

		/// <summary>
		/// Flashes the glow outline over the icon and fades it out in half a second.
		/// </summary>
		protected void GlowFlash()
		{
			glowTween.Init(v => questGlowBox.Alpha = v, SimpleTween.QuadEaseOut, 1f, 0f, 0.5f);
		}
	}
}
