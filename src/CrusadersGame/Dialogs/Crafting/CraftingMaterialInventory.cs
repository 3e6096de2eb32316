/*
 * Shows each entry of the crafting handler's AllMaterials as a CraftingCurrency on a background
 * box. UpdateCurrency reuses icons by index, drops any extras, then lays out again with the size
 * from the last Layout call. SetController must come first; until then UpdateCurrency does
 * nothing.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Display;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// The strip at the bottom of the crafting dialog: every crafting material the player holds,
	/// with the amount.
	/// </summary>
	public class CraftingMaterialInventory : Drawable
	{
		private CrusadersGameController controller;
		private Drawable background = new Drawable("UIPhone_LightBackgroundBox");
		private List<CraftingCurrency> currencies = new List<CraftingCurrency>();
		private int width;
		private int height;

		public CraftingMaterialInventory()
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public void UpdateCurrency()
		{
			if (controller == null)
			{
				return;
			}

			// i counts the materials shown; every icon at index i or above is left over from a
			// longer list.
			int i = 0;
			foreach (KeyValuePair<CraftingMaterialDef, int> material in controller.UserData.CraftingHandler.AllMaterials)
			{
				if (currencies.Count < i + 1)
				{
					currencies.Add(new CraftingCurrency());
				}
				currencies[i].Init(material.Key.GraphicID, material.Value);
				addChild(currencies[i]);
				i++;
			}
			for (int j = i; j < currencies.Count; j++)
			{
				currencies[j].RemoveFromParent();
			}
			currencies.RemoveRange(i, currencies.Count - i);

			// Before any Layout call, width and height are 0.
			Layout(width, height);
		}

		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;
			background.Width = width;
			background.Height = height;

			for (int i = 0; i < currencies.Count; i++)
			{
				// Each icon's slot is IconSize + CurrencyWidth wide, starting 10 px in: the third
				// icon sits at 10 + 2 * (IconSize + CurrencyWidth).
				currencies[i].X = 10 + i * (CraftingCurrency.IconSize + CraftingCurrency.CurrencyWidth);
				currencies[i].Y = (height - CraftingCurrency.IconSize) / 2f;
			}
		}
	}
}
