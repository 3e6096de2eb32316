/*
 * Large version of a buff row, with a container background, bigger fonts, a rarity-colored name,
 * the full effect text and a duration line. The use button does not activate the buff itself. It
 * passes the BuffDef to UseButtonPressed and counts the use in the def's buffUseCount. The amount
 * shown is InventoryAmount minus that count, and at zero the button is disabled rather than the
 * row removed. Init repeats the base setup with these sizes and then reads the buffed duration
 * from the buff handler. AddAllChildren adds the background ahead of the base children.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Display;
using UnityEngine;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	class BuffsItemBoxLarge : BuffsItemBox
	{
		public Action<BuffDef> UseButtonPressed;
		
		public BuffsItemBoxLarge()
		{
			// C# runs field initializers before any constructor body, so background, rarityColors
			// and durationText, declared below, already exist here.
			background.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
			background.Width = 380;
			background.Height = 125;
			
			useButton.background.LoadFromGraphicName("UIPhone_Buff_BuffUseButton");
			
			buffGraphicBG.LoadFromGraphicName("UIPhone_Buff_IconContainer");
			buffGraphic.SetSize(100, 100);			
			
			effectText.TextAreaWidth = 205;
			
			// Indexed directly by RarityValue, while frames use RarityValue - 1. For example,
			// rarity 3 tints the name (0, 0.40, 1) and shows frame 2. The six entries cover values
			// 0 through 5.
			rarityColors.Add(Color.white);
			rarityColors.Add(new Color(0.73f, 0.73f, 0.73f));
			rarityColors.Add(Color.green);
			rarityColors.Add(new Color(0.0f, 0.40f, 1.0f));
			rarityColors.Add(new Color(0.72f, 0.31f, 1.0f));
			rarityColors.Add(Color.red);
			
			durationText.Tint = Color.green;
		}
		
		int currentAmount = 0;
		
		/// <summary>
		/// Reports the press before counting it, so the callback sees buffUseCount as it was before
		/// this use.
		/// </summary>
		protected override void OnUseButtonPressed()
		{			
			if(UseButtonPressed != null)
				UseButtonPressed(buffDef);
			
			buffDef.buffUseCount++;
			
			UpdateBuffCount();
		}
		
		private Drawable background = new Drawable("UIPhone_Buff_BuffContainerBox");
		
		private List<Color> rarityColors = new List<Color>();
		
		long buffDuration = 0;
		
		private Drawable durationText = new Drawable();
		
		private string nameTextSize = "Grobold26";
		private string amountTextSize = "Grobold22";
		private string effectTextSize = "Verdana14";
		
		public override void Init(BuffDef def, CrusadersGameController controller, UserData userData, Action<BuffsItemBox> removeItem, bool showNewItemStar = false)
		{		
					
			this.showNewItemStar = showNewItemStar;
			
			starItem.Hide();
			
			this.userData = userData;
			
			if(this.removeItem == null)
				this.removeItem = removeItem;
			
			buffDef = def;
			
			this.controller = controller;
			
			if(toolTipData == null)
				toolTipData = new ToolTipData(controller);
				
			removeChild(emptyMessageText);
			AddAllChildren();

			buffGraphic.SetGraphicByID(def.Graphic);
						
			nameText.SetText(def.Name, nameTextSize, "left");
			
			// Runs before the effect text is set; it calls Layout too, and Init runs Layout again
			// at the end once every text is in place.
			UpdateBuffCount();
			
			EffectDescription ed = new EffectDescription(controller, def, EffectDescription.DescriptionType.Normal);			
			ed.InitFromEffectString(def.CurrentEffectString);
			
			effectText.SetText(ed.GetDescription(), effectTextSize, "left");
			effectText.SetTint(Color.yellow);
 
			buffGraphicBG.gotoAndStop((int)def.RarityValue - 1);
			background.gotoAndStop((int)def.RarityValue - 1);
			
			nameText.Tint = rarityColors[(int)def.RarityValue];
			
			// Added on every Init, since InitEmpty removes all children.
			addChild(durationText);
			
			// Reads the duration through the controller's UserData; a positive result is shown as
			// a labeled time, and anything else leaves the line empty.
			int finalTime = controller.UserData.BuffHandler.GetBuffedDurationTime(buffDef);			
			
			if(finalTime > 0)
				durationText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("duration_word") + ": " + Utils.FormatTime2(finalTime), "Grobold14", "left");
			else
				durationText.SetText(String.Empty, "Verdana12", "left");					
			
			Layout();			
		}
		
		public override void InitEmpty(float width, float height, String keyDescription, String textKey)
		{
			RemoveAllChildren();			
				
			addChild(emptyMessageText);			
						
			String text = CrusadersGameDataSet.Instance.GetTextDefineByKey(textKey).Replace("$(type_desc)", keyDescription);
						
			emptyMessageText.SetText(text, "Grobold26", "left");
			
			emptyMessageText.X = (width - emptyMessageText.TextWidth) / 2;
			emptyMessageText.Y = (height - emptyMessageText.TextHeight) / 2;
		}
		
		protected override void AddAllChildren()
		{
			addChild(background);
			
			base.AddAllChildren();
		}
		
		public override void UpdateBuffCount()
		{			
			// Example: InventoryAmount 3 with buffUseCount 1 shows x2 and keeps the button
			// enabled; after the third use it shows x0 and disables the button. The removal
			// callback is not called here.
			useButton.Enabled = buffDef.InventoryAmount - buffDef.buffUseCount > 0;
			
			amountText.SetText("x" + (buffDef.InventoryAmount - buffDef.buffUseCount), amountTextSize, "left");				
						
			Layout();
		}
		
		public override void Layout()
		{		
			buffGraphicBG.X = 10;
			buffGraphicBG.Y = 10;
						
			buffGraphic.X = buffGraphicBG.X + (buffGraphicBG.Width - buffGraphic.MaxWidth) / 2;
			buffGraphic.Y = buffGraphicBG.Y + (buffGraphicBG.Height - buffGraphic.MaxHeight) / 2;
			
			nameText.X = buffGraphicBG.X + buffGraphicBG.Width + 10;
			nameText.Y = buffGraphicBG.Y;
												
			effectText.X = nameText.X;
			effectText.Y = nameText.Y + nameText.TextHeight;
			
			// The button sits 5 pixels inside the background's bottom-right corner, measured from
			// its 380 by 125 size.
			useButton.X = background.Width - useButton.Width - 5;
			useButton.Y = background.Height - useButton.Height - 5;
									
			// The amount is centered horizontally under the icon container.
			amountText.X = buffGraphicBG.X + (buffGraphicBG.Width - amountText.TextWidth) / 2;
			amountText.Y = buffGraphicBG.Height + 10;
			
			// The new-item star follows the name's measured width and starts 20 pixels past its
			// end.
			starItem.X = nameText.X + nameText.TextWidth + 20;
			starItem.Y = nameText.Y + nameText.TextHeight / 2;
			
			durationText.X = nameText.X;
			durationText.Y = effectText.Y + effectText.TextHeight;
		}
	}
}
