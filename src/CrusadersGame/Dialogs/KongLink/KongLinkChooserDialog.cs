/*
 * Lets the player choose how to link a Kong account and the mobile account, or cancel. The
 * constructor builds two 250 x 140 choice buttons with shadowed labels, a description above each,
 * a cancel button and an "OR" label. Show stores the controller, account info and callback, pauses
 * an active tutorial, runs Layout and opens the dialog. Layout branches on
 * internalInfo.CanLinkKongToMobile: when it is true the right column holds the Kong-to-mobile
 * button; otherwise it shows an explanation plus a stack of pooled LinkInfoItem entries, one per
 * linked account. Every choice passes a LinkChoice to the callback and then hides, which resumes
 * the tutorial.
 */
using UnityEngine;
using System.Collections.Generic;

using Engine.Utilities;
using Engine.Dialogs;
using Engine.Display;

using CrusadersGame.Defs;
using CrusadersGame.Kong;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs.KongLink
{
	public class KongLinkChooserDialog : Dialog
	{
		/// <summary>
		/// Passed to the Show callback to report which button closed the dialog.
		/// </summary>
		public enum LinkChoice
		{
			Cancel,
			LinkKongToMobile,
			LinkMobileToKong
		}
		
		System.Action<LinkChoice> callbackFunction;
		CrusadersGame.GameScreen.CrusadersGameController controller;
		
		KongAccountInfo kongInfo;
		KongInternalAccountInfo internalInfo;
		
		Drawable background = new Drawable("UIPhone_GeneralBackground");

		Drawable description = new Drawable();
		
		Drawable linkKongToMobileDesc = new Drawable();
		Drawable linkMobileToKongDesc = new Drawable();
		
		DrawableButton linkKongToMobile = new DrawableButton("UIPhone_GenericGreenButton", "");
		DrawableButton linkMobileToKong = new DrawableButton("UIPhone_GenericGreenButton", "");
		Drawable linkMobileToKongText = new Drawable();
		Drawable linkMobileToKongTextShadow = new Drawable();
		Drawable linkKongToMobileText = new Drawable();
		Drawable linkKongToMobileTextShadow = new Drawable();
		
		DrawableButton cancelButton = new DrawableButton("UIPhone_GenericRedButton", "");
		
		Drawable orText = new Drawable();
		
		/// <summary>
		/// Items from the previous Layout are returned here and detached at the start of the next
		/// one, so repeated Show calls reuse items instead of stacking them.
		/// </summary>
		ObjectPool<LinkInfoItem> linkItemsPool = new ObjectPool<LinkInfoItem>();
		List<LinkInfoItem> linkItems = new List<LinkInfoItem>();
		
		public KongLinkChooserDialog(Drawable parentClip) : base(parentClip)
		{
			DialogWidth = 650;
			SetGameObjectName("Choose Kong Link Direction Dialog");
			
			// set up backgrounds
			background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			
			linkMobileToKongDesc.TextAreaWidth = 250;
			linkMobileToKongDesc.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("link_mobile_to_kong_desc"), "Verdana16", "center", 1.0f);
			// Its text is set in Layout, since it depends on whether Kong-to-mobile linking is
			// allowed.
			linkKongToMobileDesc.TextAreaWidth = 250;
			
			linkMobileToKong.MatchTextSize = false;
			linkMobileToKong.ConstrainText = true;
			linkMobileToKong.SetWidth(250);
			linkMobileToKong.SetHeight(140);
			// The shadow is added before its label so it draws beneath it; Layout offsets it by 2
			// pixels.
			linkMobileToKongTextShadow.Tint = Color.black;
			linkMobileToKong.addChild(linkMobileToKongTextShadow);
			linkMobileToKong.addChild(linkMobileToKongText);
			// 95% of the 250-pixel button gives a 237.5-pixel text area.
			linkMobileToKongText.TextAreaWidth = linkMobileToKong.Width * 0.95f;
			linkMobileToKongTextShadow.TextAreaWidth = linkMobileToKong.Width * 0.95f;
			linkMobileToKongText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("link_mobile_to_kong_button"), "Grobold22", "center", 1.0f);
			linkMobileToKongTextShadow.SetText( linkMobileToKongText.GetText(), "Grobold22", "center", 1.0f);
			linkMobileToKong.OnClick += ClickedLinkMobileToKong;
			
			
			linkKongToMobile.MatchTextSize = false;
			linkKongToMobile.ConstrainText = true;
			linkKongToMobile.SetWidth(250);
			linkKongToMobile.SetHeight(140);		
			linkKongToMobile.OnClick += ClickedLinkKongToMobile;
			linkKongToMobileTextShadow.Tint = Color.black;
			linkKongToMobile.addChild(linkKongToMobileTextShadow);
			linkKongToMobile.addChild(linkKongToMobileText);
			linkKongToMobileText.TextAreaWidth = linkKongToMobile.Width * 0.95f;
			linkKongToMobileTextShadow.TextAreaWidth = linkKongToMobile.Width * 0.95f;
			linkKongToMobileText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("link_kong_to_mobile_button"), "Grobold22", "center", 1.0f);
			linkKongToMobileTextShadow.SetText( linkKongToMobileText.GetText(), "Grobold22", "center", 1.0f);
			
			
			cancelButton.MatchTextSize = false;
			cancelButton.SetWidth(350);
			cancelButton.SetHeight(75);
			cancelButton.SetButtonText("Cancel","Grobold18", "left", 1.0f);
			cancelButton.OnClick += ClickedCancel;
			
			orText.Tint = Color.yellow;
			orText.SetText("OR", "Grobold26", "left", 1.0f);
			// add children
			addChild(background);
			addChild(description);
			addChild(linkKongToMobileDesc);
			addChild(linkMobileToKongDesc);
			addChild(linkKongToMobile);
			addChild(linkMobileToKong);
			addChild(cancelButton);
			addChild(orText);
			
		}
		
		public void Show(CrusadersGame.GameScreen.CrusadersGameController controller, 
		                 KongAccountInfo kongInfo, KongInternalAccountInfo internalInfo, 
		                 System.Action<LinkChoice> callbackFunction)
		{
			
			this.callbackFunction = callbackFunction;
			this.controller = controller;
			this.kongInfo = kongInfo;
			this.internalInfo = internalInfo;
			
			// Pauses the tutorial while the dialog is open; the Hide override resumes it, and a
			// null controller skips both steps.
			if(controller != null && controller.TutorialActive)
			{
				controller.TutorialController.PauseForDialog();
			}
			
			Layout();
			ShowDialog();
		}
		
		/// <summary>
		/// Every close path, including CloseDialog, goes through this override, so the tutorial is
		/// resumed however the dialog closes.
		/// </summary>
		public override void Hide(bool instant = false)
		{
			if(controller != null && controller.TutorialActive)
			{
				controller.TutorialController.ResumeAfterDialog();
			}
			base.Hide(instant);
		}
		
		/// <summary>
		/// Invokes the callback before hiding.
		/// </summary>
		private void CloseDialog(LinkChoice choice)
		{
			if(callbackFunction != null)
				callbackFunction(choice);
			
			
			Hide();
			
		}
		
		private void ClickedLinkMobileToKong()
		{
			CloseDialog(LinkChoice.LinkMobileToKong);
		}
		
		private void ClickedLinkKongToMobile()
		{
			CloseDialog(LinkChoice.LinkKongToMobile);
		}
		
		private void ClickedCancel()
		{
			CloseDialog(LinkChoice.Cancel);
		}
		
		private void Layout()
		{
			foreach(LinkInfoItem item in linkItems)
			{
				linkItemsPool.ReturnObject(item);
				removeChild(item);
			}
			linkItems.Clear();
			
			const float padding = 35;
			
			// With width 650 and padding 35: totalWidth 580, spacing 580 - 500 = 80, leftX 35,
			// rightX 35 + 250 + 80 = 365, so the right column ends at 615.
			float totalWidth = DialogWidth - padding * 2;
			float totalHeight = 0;
			float spacing = (totalWidth - linkMobileToKong.Width * 2);
			float leftX = padding;
			float rightX = leftX + linkMobileToKong.Width + spacing;
			if(internalInfo.CanLinkKongToMobile)
			{
				this.addChild(linkKongToMobile);	
				linkKongToMobileDesc.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("link_kong_to_mobile_desc"), "Verdana16", "center", 1.0f);
			}
			else
			{
				this.removeChild(linkKongToMobile);
				linkKongToMobileDesc.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("cant_link_kong_to_mobile_desc"), "Verdana16", "center", 1.0f);
			}
			linkMobileToKongDesc.X = leftX;
			linkMobileToKongDesc.Y = padding;
			// Centres the text area inside the button: (250 - 237.5) / 2 = 6.25.
			linkMobileToKongText.X = (linkMobileToKong.Width - linkMobileToKongText.TextAreaWidth)*0.5f;
			linkMobileToKongText.Y = (linkMobileToKong.Height - linkMobileToKongText.TextHeight)*0.5f;
			linkMobileToKongTextShadow.X = linkMobileToKongText.X + 2;
			linkMobileToKongTextShadow.Y = linkMobileToKongText.Y + 2;
			linkKongToMobileText.X = (linkKongToMobile.Width - linkKongToMobileText.TextAreaWidth)*0.5f;
			linkKongToMobileText.Y = (linkKongToMobile.Height - linkKongToMobileText.TextHeight)*0.5f;
			linkKongToMobileTextShadow.X = linkKongToMobileText.X + 2;
			linkKongToMobileTextShadow.Y = linkKongToMobileText.Y + 2;
			linkKongToMobileDesc.X = rightX;
			linkKongToMobileDesc.Y = padding;
			
			linkMobileToKong.X = leftX;
			// Both columns start 5 pixels below the taller of the two descriptions, so the buttons
			// line up.
			linkMobileToKong.Y = padding + System.Math.Max(linkMobileToKongDesc.TextHeight, linkKongToMobileDesc.TextHeight) + 5;
			
			if(internalInfo.CanLinkKongToMobile)
			{
				linkKongToMobile.X = rightX;
				linkKongToMobile.Y = linkMobileToKong.Y;
			}
			else
			{
				// Linked-account items stack down from the button top with 5-pixel gaps;
				// totalHeight ends as the span from that top to the last item's bottom, and stays
				// 0 when there are no items.
				float innerY = linkMobileToKong.Y;
				foreach(Dictionary<string, object> linkedAccount in internalInfo.GetLinkedAccounts())
				{
					LinkInfoItem item = linkItemsPool.GetNextObject();
					// UserID goes through int.Parse, so a non-numeric ID throws a FormatException
					// here.
					item.Init(linkedAccount, linkMobileToKong.Width, int.Parse(internalInfo.UserID));	
					item.X = rightX;
					item.Y = innerY;
					
					innerY += item.Height + 5;
					totalHeight = item.Y + item.Height - linkMobileToKong.Y;
					
					addChild(item);
					linkItems.Add(item);
				}
			}
			
			
			cancelButton.X = (DialogWidth - cancelButton.Width) / 2;
			// The cancel button sits 20 pixels below whichever is taller, the 140-pixel button or
			// the item stack.
			cancelButton.Y = linkMobileToKong.Y + System.Math.Max(totalHeight, linkMobileToKong.Height) + 20;
			
			orText.X = (DialogWidth - orText.TextWidth) / 2f;
			// "OR" is centred at X 325, inside the 285–365 gap between the columns, and vertically
			// between the dialog top and the cancel button.
			orText.Y = (cancelButton.Y - orText.TextHeight) / 2f;
			
			
			// The height grows to fit: with 60-pixel descriptions, buttons at Y 100 and cancel at
			// Y 260 give 260 + 75 + 35 = 370.
			DialogHeight = (int)(cancelButton.Y + cancelButton.Height + padding);
			
			background.Width = DialogWidth;
			background.Height = DialogHeight;
		}
		
	}
}
