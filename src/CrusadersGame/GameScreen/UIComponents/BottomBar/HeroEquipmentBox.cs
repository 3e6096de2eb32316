using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// One of a hero's gear slots: a box holding the item's icon, framed in its rarity's colour,
	/// or an empty box. A click hands the item (null when empty) to OnIconClick; with tooltips on,
	/// hovering shows the item's tooltip.
	/// </summary>
	public class HeroEquipmentBox : Drawable
	{
		private CrusadersGameController controller;
		private Drawable background;
		private UniformScaledGraphic icon = new UniformScaledGraphic(40, 40);
		private LootDef loot;
		private bool showToolTip;
		private float boxWidth = 44;
		private float boxHeight = 44;

		public Action<LootDef> OnIconClick;

		public HeroEquipmentBox(CrusadersGameController controller, string backgroundGraphic = null, bool showToolTip = true)
		{
			this.controller = controller;
			this.showToolTip = showToolTip;

			background = string.IsNullOrEmpty(backgroundGraphic) ? new Drawable("UI_EquipmentBox") : new Drawable(backgroundGraphic);
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			addChild(icon);

			background.Events.MouseClick += Clicked;
			icon.Events.MouseClick += Clicked;
			if (showToolTip)
			{
				icon.Events.MouseEnter += ShowToolTip;
				icon.Events.MouseExit += HideToolTip;
			}

			// A box given its own background art takes that art's size.
			if (!string.IsNullOrEmpty(backgroundGraphic))
			{
				boxWidth = background.Width;
				boxHeight = background.Height;
			}
			SetBoxSize((int)boxWidth, (int)boxHeight);
		}

		public float EquipBoxWidth
		{
			get { return boxWidth; }
		}

		public float EquipBoxHeight
		{
			get { return boxHeight; }
		}

		public LootDef Loot
		{
			get { return loot; }
		}

		public void SetBoxSize(int width, int height)
		{
			boxWidth = width;
			boxHeight = height;
			background.Width = width;
			background.Height = height;
			// The icon fills the box less a 10% border.
			icon.SetSize((int)(width * 0.8f), (int)(height * 0.8f));
			icon.X = width * 0.1f;
			icon.Y = height * 0.1f;
		}

		/// <summary>
		/// Shows the item; with showRarity the box is tinted in the item's rarity colour.
		/// </summary>
		public void Init(LootDef loot, bool showRarity)
		{
			this.loot = loot;
			icon.Visible = true;
			icon.SetGraphicByID(loot.Graphic);
			background.Tint = showRarity ? ChestCardBG.GetRarityColor(loot.RarityValue) : UnityEngine.Color.white;
		}

		public void InitEmpty()
		{
			loot = null;
			icon.Clear();
			icon.Visible = false;
			background.Tint = UnityEngine.Color.white;
		}

		private void Clicked(Drawable d)
		{
			if (OnIconClick != null)
			{
				OnIconClick(loot);
			}
		}

		private void ShowToolTip(Drawable d)
		{
			if (loot == null || controller == null)
			{
				return;
			}
			ToolTipData data = new ToolTipData(controller);
			data.BuildFrom(loot);
			Dialogs.GameDialogs.Instance.ShowColoredToolTip(data, ScreenX, ScreenY);
		}

		private void HideToolTip(Drawable d)
		{
			Dialogs.GameDialogs.Instance.HideColoredToolTip();
		}
	}
}
