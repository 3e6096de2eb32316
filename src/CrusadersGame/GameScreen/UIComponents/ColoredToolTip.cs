/*
 * Builds tooltip text as a column of text lines. Build detaches every line from the previous build
 * and resets the size, then calls AddLine once per filled field in a fixed order. AddLine reuses
 * Drawables from a pool, stacks each one under the last with lineGap between them, and grows the
 * tracked height and width, which ToolTipWidth and ToolTipHeight expose afterwards. MinWidth sets
 * the starting width before any line is added, and MinHeight is applied after the last line.
 */
using CrusadersGame.Defs;
using System.Collections.Generic;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// The text of a tooltip, one block per field the ToolTipData has: the name in its rarity's
	/// colour, then description, hero stats, effect, cost, required level, time left, progress,
	/// talent levels and unmet requirements. Costs and requirements show green when met and red
	/// when not.
	/// </summary>
	public class ColoredToolTip : Drawable
	{
		private static readonly Color MetColor = Color.green;
		private static readonly Color UnmetColor = Color.red;
		private static readonly Color EffectColor = Color.yellow;

		/// <summary>
		/// Pool of line Drawables kept across builds. It only grows, and entries past usedLines
		/// stay detached.
		/// </summary>
		private List<Drawable> lines = new List<Drawable>();
		/// <summary>
		/// Number of pool entries filled in the current build, which is also the index AddLine
		/// fills next.
		/// </summary>
		private int usedLines;
		private float toolTipWidth;
		private float toolTipHeight;

		private int lineGap = 4;
		private string nameFont = "Grobold16";
		private string textFont = "Verdana12";
		private float spacing = 1f;
		private int textAreaWidth = 250;

		public float ToolTipWidth
		{
			get { return toolTipWidth; }
		}

		public float ToolTipHeight
		{
			get { return toolTipHeight; }
		}

		public void Init(ToolTipData data)
		{
			Build(data);
		}

		/// <summary>
		/// The fonts, gap and spacing set here also stay in effect for later calls to Init.
		/// </summary>
		public void InitWithFont(ToolTipData data, int lineGap, string nameFont, string textFont, float spacing)
		{
			this.lineGap = lineGap;
			this.nameFont = nameFont;
			this.textFont = textFont;
			this.spacing = spacing;
			Build(data);
		}

		private void Build(ToolTipData data)
		{
			// Every line is detached first so that lines from a longer earlier tooltip do not stay
			// on show. AddLine re-adds only the lines it fills.
			foreach (Drawable line in lines)
			{
				line.RemoveFromParent();
			}
			usedLines = 0;
			toolTipWidth = 0;
			toolTipHeight = 0;

			if (data.MinWidth.HasValue)
			{
				// The width starts at the minimum, and AddLine only ever raises it with Max.
				toolTipWidth = data.MinWidth.Value;
			}

			Color nameColor = data.ItemRarity.HasValue ? ChestCardBG.GetRarityColor(data.ItemRarity.Value) : Color.white;
			AddLine(data.Name, nameFont, nameColor);
			AddLine(data.BigDescription, data.OverrideFont ?? textFont, Color.white);
			AddLine(data.Description, textFont, Color.white);
			AddLine(data.HeroProperties, textFont, Color.white);
			AddLine(data.CurrentLevelDescription, textFont, Color.white);
			if (data.NextLevelDescription != null)
			{
				AddLine(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_next_level") + ": " + data.NextLevelDescription, textFont, Color.white);
			}
			AddLine(data.Effect, textFont, EffectColor);
			if (data.Cost.HasValue)
			{
				// Comparing to false makes a null CostMet count as met, so the cost shows green.
				AddLine(Utils.FormatBigNumber(data.Cost.Value) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("gold_word"), textFont, data.CostMet == false ? UnmetColor : MetColor);
			}
			if (data.IdolCost.HasValue)
			{
				AddLine(Utils.FormatBigNumber(data.IdolCost.Value) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("idols_word"), textFont, data.IdolCostMet == false ? UnmetColor : MetColor);
			}
			if (data.RequiredLevel.HasValue && data.RequiredLevel.Value > 0)
			{
				// Unlike the costs, an unknown RequiredLevelMet shows the line in white.
				Color levelColor = data.RequiredLevelMet.HasValue ? (data.RequiredLevelMet.Value ? MetColor : UnmetColor) : Color.white;
				AddLine(CrusadersGameDataSet.Instance.GetTextDefineByKey("required_level_word") + ": " + data.RequiredLevel.Value, textFont, levelColor);
			}
			if (data.BuffTimeRemaining.HasValue && data.BuffTimeRemaining.Value > 0)
			{
				AddLine(Utils.FormatTime(data.BuffTimeRemaining.Value), textFont, Color.white);
			}
			if (data.UserAmount.HasValue && data.RequiredAmount.HasValue)
			{
				// The shown amount is capped at the required one, so 150 of 100 reads 100/100, in
				// green.
				AddLine(Utils.FormatBigNumber(System.Math.Min(data.UserAmount.Value, data.RequiredAmount.Value)) + "/" + Utils.FormatBigNumber(data.RequiredAmount.Value), textFont,
					data.UserAmount.Value >= data.RequiredAmount.Value ? MetColor : Color.white);
			}
			if (data.FailedRequirements != null)
			{
				foreach (string requirement in data.FailedRequirements)
				{
					AddLine(requirement, textFont, UnmetColor);
				}
			}

			// This is applied last, so only a tooltip shorter than MinHeight is padded out.
			if (data.MinHeight.HasValue && toolTipHeight < data.MinHeight.Value)
			{
				toolTipHeight = data.MinHeight.Value;
			}
		}

		/// <summary>
		/// Empty text adds no line.
		/// </summary>
		private void AddLine(string text, string font, Color color)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			if (lines.Count <= usedLines)
			{
				lines.Add(new Drawable());
			}
			Drawable line = lines[usedLines];
			usedLines++;

			line.TextAreaWidth = textAreaWidth;
			line.SetText(text, font, "left", spacing);
			line.Tint = color;
			line.X = 0;
			line.Y = toolTipHeight + (usedLines > 1 ? lineGap : 0);
			addChild(line);

			toolTipHeight = line.Y + line.TextHeight;
			toolTipWidth = Mathf.Max(toolTipWidth, line.TextWidth);
		}
	}
}
