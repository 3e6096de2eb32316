/*
 * Turns the DPS display into a wider stats panel. It drops the background and arrow, swaps the
 * icons and font, and adds a faded divider, a four-line label column and a value column. Layout
 * runs the base placement and then overrides it. UpdateDisplay runs the base gold, DPS and click
 * damage update, then adds crit chance, crit damage and gold bonus text.
 */
using System;
using UnityEngine;

using Engine.Display;
using CrusadersGame.Defs;
using C5;
using Engine.Utilities;
using Engine.Core;

namespace CrusadersGame.GameScreen.UIComponents {
	class DpsDisplayLarge : DpsDisplay {
		private Drawable lineFade = new Drawable("LineFade");
		private Drawable dpsParamsText = new Drawable();
		private Drawable dpsParamsValues = new Drawable();
		private string critChance;
		private string critDmgBonus;
		private string goldBonus;
		private CountingText clickDamageText = new CountingText();

		public DpsDisplayLarge(CrusadersGameController controller) : base(controller) {
			lineFade.NineRect = new Rect(0.05f, 0.1f, 0.9f, 0.95f);
			removeChild(background);
			removeChild(downArrow);

			// load in new icons
			dpsIcon.LoadFromGraphicName("Crusaders_DPSIcon");
			goldIcon.LoadFromGraphicName("Crusaders_GoldIcon");

			addChild(lineFade);
			addChild(dpsParamsText);
			addChild(dpsParamsValues);
			addChild(clickDamageText);
			clickDamageText.SetText("0", null);

			// The base constructor already set both texts in its own font, so they are set again
			// after the font changes.
			DPSFont = "Grobold20";

			dpsText.SetText("0", DPSFont);
			goldText.SetText("0", DPSFont);

			string clickDamageName = CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_click_damage_name");
			string critChanceName = CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_crit_chance_name");
			string critDmgName = CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_crit_damage_name");
			string goldBonusName = CrusadersGameDataSet.Instance.GetTextDefineByKey("primary_stats_display_gold_bonus_name");

			// There are four labels but dpsParamsValues holds only three lines. The click damage
			// value is drawn separately by clickDamageText.
			dpsParamsText.SetText(clickDamageName + "\n" + critChanceName + "\n" + critDmgName + "\n" + goldBonusName, "Verdana12");
		}

		public override void Layout(int sideWidth) {
			base.Layout(sideWidth);

			int iconWidth = 21;
			goldIcon.X = 10;
			goldIcon.Y = 5;
			dpsIcon.X = 130;
			dpsIcon.Y = goldIcon.Y + dpsIcon.Height / 2;
			goldText.X = goldIcon.X + paddingX + iconWidth;
			goldText.Y = goldIcon.Y;
			dpsText.X = dpsIcon.X + paddingX;
			dpsText.Y = goldText.Y;

			int lineFadeHeight = 21;
			// With sideWidth 400 the line is 340 wide and X = (60 + dpsIcon.Width) * 0.5. That
			// centres it in the side, then shifts it right by half the DPS icon's width.
			lineFade.Width = sideWidth * 0.85f;
			lineFade.X = (sideWidth - lineFade.Width + dpsIcon.Width) * 0.5f;
			lineFade.Y = goldIcon.Y + lineFadeHeight + paddingY;

			dpsParamsText.X = goldIcon.X;
			dpsParamsText.Y = lineFade.Y + paddingY;

			dpsParamsValues.X = dpsText.X;
			// A quarter of the four-line label height is about one line. The first value (crit
			// chance) therefore sits beside the second label, while clickDamageText takes the
			// first row.
			dpsParamsValues.Y = dpsParamsText.Y + dpsParamsText.TextHeight / 4;

			clickDamageText.X = dpsParamsValues.X;
			clickDamageText.Y = dpsParamsText.Y;
		}

		public override void UpdateDisplay(ActiveCampaignData acd) {
			base.UpdateDisplay(acd);
			// update the other info that is specific 
			critChance = "" + Math.Round(acd.CritChance * 100, 2);
			critDmgBonus = "" + Math.Round(acd.CritMultiplier * 100 - 100, 0);
			var goldBonusAsNumber = acd.GoldMultiplier * 100 - 100;
			// Below a 100 percent bonus the bonus percentage is printed with two decimals, e.g. 1.25
			// gives 25.00, and the line ends in a percent sign.
			if (goldBonusAsNumber < 100) {
				goldBonus = goldBonusAsNumber.ToString("0.00");
			} else {
				goldBonus = Utils.FormatBigNumber(goldBonusAsNumber);
			}
			string finalString = critChance + "%\n" + critDmgBonus + "%\n" + goldBonus + "%\n";
			dpsParamsValues.SetText(finalString, "Verdana12");
		}

		public override void SetClickDamage(double clickDamage, bool animate = false) {
			clickDamageText.SetValue( clickDamage, animate );
		}

		public override Drawable GetClickDamageText() { return clickDamageText; }
	}
}
