/*
 * Shows a buff offered through a get button, with the same large layout as BuffsItemBoxLarge but
 * as its own Drawable rather than a subclass. The constructor builds everything once: the
 * background, icon, texts, and a green button whose width follows its label. Init fills the texts
 * and rarity styling from a BuffDef, then calls UpdateCooldown and Layout. The duration line shows
 * the time remaining while the buff is active and its plain duration otherwise. Pressing get only
 * passes the BuffDef to OnGetButtonPressed.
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
	public class BuffsItemBoxLargeAd : Drawable
	{
		protected ToolTipData toolTipData;
		
		protected CrusadersGameController controller;
		
		protected BuffDef buffDef;		
		
		public BuffDef Def {get{return buffDef;}}
		
		protected Drawable buffGraphicBG = new Drawable("BuffDropdown_BuffIcon");
		protected UniformScaledGraphic buffGraphic = new UniformScaledGraphic(22, 22, 1.0f);
		protected Drawable nameText = new Drawable();
		protected Drawable effectText = new Drawable();
		protected Drawable amountText = new Drawable();
		
		protected float boxWidth = 300;
		
		public float BoxWidth {get{return boxWidth;}}				
		
		protected UserData userData;
		
		public Action<BuffDef> OnGetButtonPressed;
		
		public BuffsItemBoxLargeAd()
		{					
			buffGraphic.MouseEnabled = false;
			
			// The tooltip handlers sit on the icon background; the icon on top of it takes no
			// mouse events.
			buffGraphicBG.Events.MouseEnter += ShowCardToolTip;
			buffGraphicBG.Events.MouseExit += HideCardToolTip;
			
			background.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
			background.Width = 380;
			background.Height = 125;
						
			buffGraphicBG.LoadFromGraphicName("UIPhone_Buff_IconContainer");
			buffGraphic.SetSize(100, 100);			
			
			// The label and its shadow are children of the button and take no mouse events
			// themselves.
			getButton.addChild(buttonTextShadow);
			getButton.addChild(buttonText);
			buttonTextShadow.MouseEnabled = buttonText.MouseEnabled = false;
			getButton.SetHeight(61);			
			
			buttonText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_get_button"), "Grobold26", "left");
			
			// The width follows the label: a label 150 wide gives a button 180 wide, which leaves
			// 15 on each side once the label is centered.
			getButton.SetWidth((int)buttonText.TextWidth + 30);
			
			// The shadow copies the label's text after it is set, so the two always match.
			buttonTextShadow.SetText(buttonText.GetText(), "Grobold26", "left");
			
			// Tint used only for the shadow, with channels 38 and 140 out of 255 and no blue.
			Color grayColor = new Color(38.0f / 255.0f, 140.0f / 255.0f, 0);
			
			buttonTextShadow.Tint = grayColor;
			
			buttonText.X = (getButton.Width - buttonText.TextWidth) / 2;
			buttonText.Y = (getButton.Height - buttonText.TextHeight) / 2;
			
			// The shadow sits 2 pixels right of and below the centered label.
			buttonTextShadow.X = buttonText.X + 2;
			buttonTextShadow.Y = buttonText.Y + 2;
			
			getButton.OnClick += GetButtonClicked;
			
			effectText.TextAreaWidth = 205;
			
			rarityColors.Add(Color.white);
			rarityColors.Add(new Color(0.73f, 0.73f, 0.73f));
			rarityColors.Add(Color.green);
			rarityColors.Add(new Color(0.0f, 0.40f, 1.0f));
			rarityColors.Add(new Color(0.72f, 0.31f, 1.0f));
			rarityColors.Add(Color.red);
			
			durationText.Tint = Color.green;	
			
			// Children are added once here; Init only adds durationText.
			addChild(background);
			addChild(buffGraphicBG);
			addChild(buffGraphic);
			addChild(nameText);
			addChild(effectText);
			addChild(amountText);
			addChild(getButton);						
		}				
				
		private void ShowCardToolTip(Drawable e)
		{
			toolTipData.BuildFrom(buffDef, true, true);
			GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY);
		}
		
		private void HideCardToolTip(Drawable e)
		{
			GameDialogs.Instance.HideColoredToolTip();
		}
		
		int currentAmount = 0;
		
		private Drawable background = new Drawable("UIPhone_Buff_BuffContainerBox");
		
		private List<Color> rarityColors = new List<Color>();
		
		private Drawable durationText = new Drawable();
		
		private Drawable buttonText = new Drawable();
		
		private Drawable buttonTextShadow = new Drawable();
		
		private string nameTextSize = "Grobold26";
		private string amountTextSize = "Grobold22";
		private string effectTextSize = "Verdana14";
		
		private DrawableButton getButton = new DrawableButton("UIPhone_GenericGreenButton", String.Empty);
				
		protected void GetButtonClicked()
		{
			if(OnGetButtonPressed != null)
				OnGetButtonPressed(buffDef);
		}

		/// <summary>
		/// Can be called again to show another buff. The tooltip data is created on the first call
		/// and reused afterwards.
		/// </summary>
		public void Init(BuffDef def, CrusadersGameController controller, UserData userData)
		{					
			this.userData = userData;
			
			buffDef = def;
			
			this.controller = controller;
			
			if(toolTipData == null)
				toolTipData = new ToolTipData(controller);

			buffGraphic.SetGraphicByID(def.Graphic);
						
			nameText.SetText(def.Name, nameTextSize, "left");			
			
			EffectDescription ed = new EffectDescription(controller, def, EffectDescription.DescriptionType.Normal);			
			ed.InitFromEffectString(def.CurrentEffectString);
			
			effectText.SetText(ed.GetDescription(), effectTextSize, "left");
			effectText.SetTint(Color.yellow);
 
			buffGraphicBG.gotoAndStop((int)def.RarityValue - 1);
			background.gotoAndStop((int)def.RarityValue - 1);
			
			// Same rarity scheme as BuffsItemBoxLarge: the color index is RarityValue and the
			// frame is RarityValue - 1.
			nameText.Tint = rarityColors[(int)def.RarityValue];
			
			addChild(durationText);							

			UpdateCooldown();
			
			Layout();			
		}
		
		/// <summary>
		/// Looks for an active copy of this buff in the global UserData.Instance buff handler. If
		/// one exists, its RemainingTime countdown is shown instead of the def's Duration. With no
		/// active copy and a Duration of zero or less, the line is left empty.
		/// </summary>
		public void UpdateCooldown()
		{					
			BuffDef d = UserData.Instance.BuffHandler.GetActiveBuff(buffDef.ID, false);
			if(d != null)
			{				
				String remaining = Utils.FormatCountdown(d.RemainingTime);								
				
				durationText.SetText(remaining + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("remaining_text"), "Grobold14", "left");
	
			}
			else if(buffDef.Duration > 0)
			{				
				durationText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("duration_word") + ": " + Utils.FormatTime2(buffDef.Duration), "Grobold14", "left");
			}
			else
				durationText.SetText(String.Empty, "Verdana12", "left");
		}
		
		
		public void Layout()
		{		
			buffGraphicBG.X = 10;
			buffGraphicBG.Y = 10;
						
			buffGraphic.X = buffGraphicBG.X + (buffGraphicBG.Width - buffGraphic.MaxWidth) / 2;
			buffGraphic.Y = buffGraphicBG.Y + (buffGraphicBG.Height - buffGraphic.MaxHeight) / 2;
			
			nameText.X = buffGraphicBG.X + buffGraphicBG.Width + 10;
			nameText.Y = buffGraphicBG.Y;
												
			effectText.X = nameText.X;
			effectText.Y = nameText.Y + nameText.TextHeight;
			
			// The get button sits 5 pixels inside the background's bottom-right corner.
			getButton.X = background.Width - getButton.Width - 5;
			getButton.Y = background.Height - getButton.Height - 5;
									
			// The amount is centered horizontally under the icon container.
			amountText.X = buffGraphicBG.X + (buffGraphicBG.Width - amountText.TextWidth) / 2;
			amountText.Y = buffGraphicBG.Height + 10;
						
			durationText.X = nameText.X;
			durationText.Y = effectText.Y + effectText.TextHeight;
		}
	}
}
