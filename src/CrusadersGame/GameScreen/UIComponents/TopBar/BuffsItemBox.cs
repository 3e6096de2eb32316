/*
 * Draws one buff row in the dropdown: a rarity-framed icon, the name, short effect text, the
 * remaining count and a use button. Init fills these from a BuffDef and calls Layout. InitEmpty
 * instead clears the box down to one centered message, and a later Init restores the normal
 * children, so a pooled box can switch between the two modes. Pressing use activates the buff
 * through the user's buff handler and refreshes the count; when the amount is zero or less, the
 * removal callback from Init is invoked. Hovering the icon background shows a tooltip built from
 * the current buff.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class BuffsItemBox : Drawable
	{
		protected ToolTipData toolTipData;
		
		/// <summary>
		/// Taken from the first non-null callback given to Init; later Init calls don't replace it.
		/// </summary>
		protected Action<BuffsItemBox> removeItem;
		
		protected CrusadersGameController controller;
		
		protected BuffDef buffDef;
		
		public BuffDef Def {get{return buffDef;}}
		
		protected Drawable buffGraphicBG = new Drawable("BuffDropdown_BuffIcon");
		protected UniformScaledGraphic buffGraphic = new UniformScaledGraphic(22, 22, 1.0f);
		protected Drawable nameText = new Drawable();
		protected Drawable effectText = new Drawable();
		protected Drawable amountText = new Drawable();
		protected Drawable emptyMessageText = new Drawable();
		
		protected DrawableButton useButton = new DrawableButton("UseButton", String.Empty);
		/// <summary>
		/// Right edge that Layout uses to place the use button.
		/// </summary>
		protected float boxWidth = 300;
		
		public float BoxWidth {get{return boxWidth;}}
		
		protected UserData userData;
		
		protected StarItem starItem = new StarItem(false);

		protected bool showNewItemStar;

		public BuffsItemBox()
		{					
			// The icon takes no mouse events; the tooltip handlers are attached to the background
			// behind it.
			buffGraphic.MouseEnabled = false;
			
			buffGraphicBG.Events.MouseEnter += ShowCardToolTip;
			buffGraphicBG.Events.MouseExit += HideCardToolTip;
			
			useButton.OnClick = OnUseButtonPressed;		
		}		
		
		/// <summary>
		/// UpdateBuffCount then reads the def's InventoryAmount to choose between refreshing the
		/// label and removing the row.
		/// </summary>
		protected virtual void OnUseButtonPressed()
		{
			userData.BuffHandler.UserActivateBuff(controller, buffDef.ID);
			
			UpdateBuffCount();
		}		
		
		private void ShowCardToolTip(Drawable e)
		{
			// Built again on every hover from the buff set by the latest Init; the data object
			// itself is created once in Init and reused.
			toolTipData.BuildFrom(buffDef, true, true);
			GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY);
		}
		
		private void HideCardToolTip(Drawable e)
		{
			GameDialogs.Instance.HideColoredToolTip();
		}

		public virtual void Init(BuffDef def, CrusadersGameController controller, UserData userData, Action<BuffsItemBox> removeItem, bool showNewItemStar = false)
		{		
					
			this.showNewItemStar = showNewItemStar;
			
			// The star is hidden first and shown again by AddAllChildren only when this buff is
			// flagged new, so a reused box loses any star from earlier.
			starItem.Hide();
			
			this.userData = userData;
			
			if(this.removeItem == null)
				this.removeItem = removeItem;
			
			buffDef = def;
			
			this.controller = controller;
			
			if(toolTipData == null)
				toolTipData = new ToolTipData(controller);
				
			// Removes the message child that an earlier InitEmpty may have added, before the
			// regular children are added.
			removeChild(emptyMessageText);
			AddAllChildren();

			buffGraphic.SetGraphicByID(def.Graphic);
						
			string nameSize = "Verdana10";
			string amountSize = "Verdana9";
			string descSize = "Verdana9";
			
			nameText.SetText(def.Name, nameSize, "left");
			amountText.SetText("x" + def.InventoryAmount, amountSize, "left");
												
			EffectDescription ed = new EffectDescription(controller, def, EffectDescription.DescriptionType.Short);			
			ed.InitFromEffectString(def.CurrentEffectString);
			
			effectText.SetText(ed.GetDescription(), descSize, "left");
			effectText.SetTint(Color.yellow);
			
			// Rarity values start at 1 and frames at 0; for example, rarity 3 shows frame 2.
			buffGraphicBG.gotoAndStop((int)def.RarityValue - 1);
			
			Layout();			
		}
		
		public virtual void UpdateBuffCount()
		{
			// At zero or less the box is handed to the owner's removal callback instead of showing
			// x0.
			if(buffDef.InventoryAmount <= 0)
			{
				if(removeItem != null)
					removeItem(this);
			}
			else
			{
				amountText.SetText("x" + buffDef.InventoryAmount, "Verdana9", "left");				
				
				Layout();
			}						
		}
		
		public virtual void InitEmpty(float width, float height, String keyDescription, String textKey)
		{
			RemoveAllChildren();			
				
			addChild(emptyMessageText);			
						
			// The text define's $(type_desc) placeholder receives the effect description.
			String text = CrusadersGameDataSet.Instance.GetTextDefineByKey(textKey).Replace("$(type_desc)", keyDescription);
						
			emptyMessageText.SetText(text, "Grobold14", "left");
			
			// Centers the message; for example, a width of 330 and a text 250 wide give X 40.
			emptyMessageText.X = (width - emptyMessageText.TextWidth) / 2;
			emptyMessageText.Y = (height - emptyMessageText.TextHeight) / 2;
		}
		
		protected virtual void AddAllChildren()
		{			
			addChild(buffGraphicBG);
			addChild(buffGraphic);
			addChild(nameText);
			addChild(effectText);
			addChild(amountText);
			addChild(useButton);
			
			if(showNewItemStar)
			{
				starItem.Show(this, null);
			}
		}
		
		public virtual void Layout()
		{			
			// Centers the icon's maximum size inside its background.
			buffGraphic.X = buffGraphicBG.X + (buffGraphicBG.Width - buffGraphic.MaxWidth) / 2;
			buffGraphic.Y = buffGraphicBG.Y + (buffGraphicBG.Height - buffGraphic.MaxHeight) / 2;
			
			nameText.X = buffGraphicBG.X + buffGraphicBG.Width + 5;
												
			effectText.X = nameText.X;
			effectText.Y = nameText.Y + nameText.TextHeight;
			
			useButton.X = boxWidth - useButton.Width;
			useButton.Y = useButton.Height / 2;
									
			// The amount ends 5 pixels left of the point half a button width before the button's
			// X, and is vertically centered on the button's Y.
			amountText.X = useButton.X - useButton.Width / 2 - 5 - amountText.TextWidth;
			amountText.Y = useButton.Y - amountText.TextHeight / 2;
		}
	}
}
