/*
 * Extends the DPS display with a detail box that slides out beneath the background when the
 * background is clicked. The box holds a names column and, beside it, a counting click damage text
 * for the first row and a values column for the other three rows, which UpdateDisplay fills. One
 * tween moves the box's Y between 0, behind the background, and the background's height. Layout
 * snaps the box there only when no slide is running, and hiding removes the box once it is back at
 * 0.
 */
using CrusadersGame.Defs;
using System;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// The compact gold and DPS box; clicking it drops down the details below it (click damage,
	/// crit chance, crit damage and gold bonus) and clicking again folds them up.
	/// </summary>
	public class CondensedDpsDisplay : DpsDisplay
	{
		private Drawable detailBox = new Drawable("UIPhone_TopBar_Box");
		private Drawable detailNames = new Drawable();
		private Drawable detailValues = new Drawable();
		/// <summary>
		/// Kept apart from the other values so that click damage can count up through SetValue
		/// instead of jumping.
		/// </summary>
		private CountingText clickDamageText = new CountingText();
		private SimpleTween dropTween = new SimpleTween();
		private bool detailShown;

		public CondensedDpsDisplay(CrusadersGameController controller) : base(controller)
		{
			detailBox.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			detailBox.addChild(detailNames);
			detailBox.addChild(clickDamageText);
			detailBox.addChild(detailValues);
			clickDamageText.SetText("0", "Grobold14");

			detailNames.SetText(
				CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_click_damage_name") + "\n" +
				CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_crit_chance_name") + "\n" +
				CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_crit_damage_name") + "\n" +
				CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_gold_bonus_name"), "Grobold14");

			background.Events.MouseClick += BoxClicked;
		}

		public override void Layout(int boxWidth)
		{
			base.Layout(boxWidth);

			int padding = 15;
			detailNames.X = padding;
			detailNames.Y = padding;
			clickDamageText.X = detailNames.X + detailNames.TextWidth + padding;
			clickDamageText.Y = detailNames.Y;
			detailValues.X = clickDamageText.X;
			// The values start one row down, under the click damage.
			detailValues.Y = detailNames.Y + detailNames.TextHeight / 4;
			detailBox.Width = background.Width;
			detailBox.Height = detailNames.TextHeight + padding * 2;
			// During a slide the tween sets Y, so a layout pass leaves the box alone instead of
			// snapping it.
			if (!dropTween.Active)
			{
				detailBox.Y = detailShown ? background.Height : 0;
			}
		}

		public override void UpdateDisplay(ActiveCampaignData activeCampaignData)
		{
			base.UpdateDisplay(activeCampaignData);
			// For example, a CritChance of 0.125 reads 12.5%, a CritMultiplier of 2.5 reads 150%
			// and a GoldMultiplier of 1.3 reads 30%.
			string critChance = Math.Round(activeCampaignData.CritChance * 100, 2) + "%";
			string critDamage = Math.Round(activeCampaignData.CritMultiplier * 100 - 100, 0) + "%";
			string goldBonus = Utils.FormatBigNumber(activeCampaignData.GoldMultiplier * 100 - 100) + "%";
			detailValues.SetText(critChance + "\n" + critDamage + "\n" + goldBonus, "Grobold14");
		}

		public override void SetClickDamage(double clickDamage, bool animate = false)
		{
			clickDamageText.SetValue(clickDamage, animate);
		}

		public override Drawable GetClickDamageText()
		{
			return clickDamageText;
		}

		/// <summary>
		/// Drops the details down from behind the box; animate slides them, otherwise they jump.
		/// </summary>
		public void ShowDetailedDpsDisplay(bool animate)
		{
			detailShown = true;
			// Index 0 keeps the details behind the box they slide out of.
			addChildAt(detailBox, 0);
			// Starting from the current Y lets a show that interrupts a hide slide back from where
			// the box is.
			Slide(detailBox.Y, background.Height, animate, null);
		}

		public void HideDetailedDpsDisplay(bool animate)
		{
			detailShown = false;
			Slide(detailBox.Y, 0, animate, () => removeChild(detailBox));
		}

		private void Slide(float from, float to, bool animate, Action done)
		{
			// A running slide is stopped first so the new one replaces it instead of both setting
			// Y.
			dropTween.Stop();
			if (animate)
			{
				dropTween.Init(v => detailBox.Y = v, SimpleTween.QuadEaseOut, from, to, 0.3f);
				dropTween.OnFinish = () => { if (done != null) done(); };
			}
			else
			{
				detailBox.Y = to;
				if (done != null) done();
			}
		}

		private void BoxClicked(Drawable e)
		{
			if (detailShown)
			{
				HideDetailedDpsDisplay(true);
			}
			else
			{
				ShowDetailedDpsDisplay(true);
			}
		}
	}
}
