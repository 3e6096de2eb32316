using CrusadersGame.Defs;
using Engine.Display;

namespace CrusadersGame.Dialogs.PackageDeals
{
	/// <summary>
	/// One thing a package deal gives: an item's icon and name, or a chest type's icon with how
	/// many.
	/// </summary>
	public class PackageDealLootBox : Drawable
	{
		private Drawable background = new Drawable("UI_RoundedBrownAlphaBox");
		private UniformScaledGraphic icon = new UniformScaledGraphic(100, 100);
		private Drawable nameText = new Drawable();

		public PackageDealLootBox()
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			addChild(icon);
			addChild(nameText);
		}

		/// <summary>
		/// showName puts the item's name under its icon.
		/// </summary>
		public void Init(LootDef loot, int width, int height, bool showName)
		{
			icon.SetGraphicByID(loot.Graphic);
			SetText(showName ? loot.Name : string.Empty, width, height);
		}

		public void InitAsChests(int chestTypeId, int count, int width, int height)
		{
			ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeId);
			if (chestType != null)
			{
				icon.SetGraphicByID(chestType.GraphicID);
				SetText("x" + count + " " + chestType.Name, width, height);
			}
			else
			{
				icon.Clear();
				SetText("x" + count, width, height);
			}
		}

		private void SetText(string text, int width, int height)
		{
			background.Width = width;
			background.Height = height;
			icon.SetSize((int)(width * 0.7f), (int)(height * 0.7f));
			icon.X = width * 0.15f;
			icon.Y = 5;
			nameText.TextAreaWidth = width;
			nameText.SetText(text, "Grobold14", "center", 1f);
			nameText.Y = height - nameText.TextHeight - 5;
		}
	}
}
