using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Display;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// A button with the crafting materials it costs shown below or to its right; amounts the
	/// player cannot afford are red. A click hands the button to OnClicked.
	/// </summary>
	public class ButtonWithCosts : Drawable
	{
		public enum LayoutType
		{
			CostsBelow,
			CostsRight
		}

		public static readonly int CostPadding = 5;

		public Action<ButtonWithCosts> OnClicked;

		private CrusadersGameController controller;
		private DrawableButton button = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private List<CraftingCurrency> costIcons = new List<CraftingCurrency>();
		private LayoutType layoutType = LayoutType.CostsBelow;
		private CraftingCostDef costDef;

		public ButtonWithCosts(CrusadersGameController controller)
		{
			this.controller = controller;
			button.MatchTextSize = false;
			button.SetWidth(150);
			button.OnClick = Clicked;
			addChild(button);
		}

		public CraftingCostDef CostDef
		{
			get { return costDef; }
		}

		public bool Enabled
		{
			get { return button.Enabled; }
			set { button.Enabled = value; }
		}

		public void SetLayout(LayoutType layoutType)
		{
			this.layoutType = layoutType;
		}

		public void SetButtonText(string text, string font)
		{
			button.SetButtonText(text, font, "left", 1f);
		}

		public void SetButtonSize(int width, int height)
		{
			button.SetWidth(width);
			button.SetHeight(height);
		}

		/// <summary>
		/// One icon per material in the cost, with the amount, red when the player has less.
		/// </summary>
		public void SetCosts(CraftingCostDef costDef)
		{
			Clear();
			this.costDef = costDef;

			foreach (KeyValuePair<int, int> cost in costDef.MaterialCosts)
			{
				CraftingMaterialDef material = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(cost.Key);
				if (material == null)
				{
					continue;
				}
				CraftingCurrency icon = new CraftingCurrency();
				bool hasEnough = controller.UserData.CraftingHandler.GetCraftingMaterialCount(material) >= cost.Value;
				icon.Init(material.GraphicID, cost.Value, hasEnough);
				costIcons.Add(icon);
				addChild(icon);
			}
		}

		public void Clear()
		{
			foreach (CraftingCurrency icon in costIcons)
			{
				icon.RemoveFromParent();
			}
			costIcons.Clear();
			costDef = null;
		}

		/// <summary>
		/// The button at the origin; the costs in a row under it, or in a column to its right.
		/// </summary>
		public void Layout()
		{
			button.X = 0;
			button.Y = 0;

			for (int i = 0; i < costIcons.Count; i++)
			{
				if (layoutType == LayoutType.CostsBelow)
				{
					costIcons[i].X = i * (CraftingCurrency.CurrencyWidth + CostPadding);
					costIcons[i].Y = button.Height + CostPadding;
				}
				else
				{
					costIcons[i].X = button.Width + CostPadding;
					costIcons[i].Y = i * (CraftingCurrency.IconSize + CostPadding);
				}
			}
		}

		private void Clicked()
		{
			if (OnClicked != null)
			{
				OnClicked(this);
			}
		}
	}
}
