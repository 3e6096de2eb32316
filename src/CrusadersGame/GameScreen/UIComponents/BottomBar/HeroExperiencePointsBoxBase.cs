using System;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// A hero's experience points (whole XP earned by time on the field): an icon with the count
	/// beside it, and the description in the coloured tooltip on hover; the Large variant shows
	/// it on click instead.
	/// </summary>
	internal class HeroExperiencePointsBoxBase : Drawable
	{
		protected UniformScaledGraphic experiencePointsGraphic = new UniformScaledGraphic(40, 40);
		protected Drawable experiencePointsText = new Drawable();
		protected Hero hero;
		protected CrusadersGameController controller;

		/// <summary>
		/// Handed the description of the points when the box is clicked (Large variant).
		/// </summary>
		public Action<string> OnClickCallback;

		public HeroExperiencePointsBoxBase()
		{
			experiencePointsGraphic.SetGraphicByName("Icon_ExperiencePoints");
			addChild(experiencePointsGraphic);
			addChild(experiencePointsText);

			experiencePointsGraphic.Events.MouseEnter += ShowToolTip;
			experiencePointsGraphic.Events.MouseExit += HideToolTip;
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public virtual void UpdateExpPoints(Hero hero)
		{
			this.hero = hero;
			experiencePointsText.SetText("x" + Utils.FormatBigNumber(hero.EXPPoints), "Grobold16", "left");
			Layout();
		}

		public virtual void SetSize(int width, int height)
		{
			experiencePointsGraphic.SetSize(width, height);
		}

		/// <summary>
		/// Icon at the origin, the count to its right, centred on it.
		/// </summary>
		public virtual void Layout()
		{
			experiencePointsGraphic.X = 0;
			experiencePointsGraphic.Y = 0;
			experiencePointsText.X = experiencePointsGraphic.MaxWidth;
			experiencePointsText.Y = (experiencePointsGraphic.MaxHeight - experiencePointsText.TextHeight) / 2f;
		}

		/// <summary>
		/// The points, what they multiply DPS by, and the time to the next point.
		/// </summary>
		protected string CreateExpDescription()
		{
			if (hero == null)
			{
				return string.Empty;
			}
			return hero.Def.Name + " has " + Utils.FormatBigNumber(hero.EXPPoints) + " experience points: x" + Utils.FormatBigNumber(hero.EXPMult) + " DPS.\nNext point in " + Utils.FormatTime(hero.NextXPTime) + " on the field.";
		}

		protected void ShowToolTip(Drawable e)
		{
			if (hero == null || controller == null)
			{
				return;
			}
			ToolTipData data = new ToolTipData(controller);
			data.BuildFromDescription(CreateExpDescription());
			Dialogs.GameDialogs.Instance.ShowColoredToolTip(data, ScreenX, ScreenY);
		}

		protected void HideToolTip(Drawable e)
		{
			Dialogs.GameDialogs.Instance.HideColoredToolTip();
		}
	}
}
