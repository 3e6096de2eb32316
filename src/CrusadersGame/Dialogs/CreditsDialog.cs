/*
 * Credits dialog that builds its text from the "credits" text define and scrolls it in an endless
 * loop inside a masked area. Show lays out and, after 3 seconds, StartCreditScroll tweens the
 * content upward; 3 seconds after that ScrollOffScreen moves it half a background height further,
 * and CreditsFadeIn resets it, fires the credits-seen event and fades it back in before scrolling
 * again. UISettings.LargeCreditsDialog switches to a full-screen layout with larger fonts and a
 * glow behind the header. textPosY, set while populating, is the content height that drives both
 * the scroll distance and timing.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using UnityEngine;

using Engine;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;

using CrusadersGame.User;

using CrusadersGame.Defs;
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
	class CreditsDialog : Dialog
	{
		private Drawable background;
		private Drawable title;
		private Drawable titleShadow;
		private Drawable creditsContentHeader = new Drawable("CreditsContent");

		private Drawable creditsBlueBG = new Drawable();

		private Drawable gameCreditsText = new Drawable();
		private Drawable gameCreditsTextShadow = new Drawable();

		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		
		private SimpleTween creditsAnimation = new SimpleTween();
		private SimpleTimer timer = new SimpleTimer();
		private float textPosY;

		private Drawable content = new Drawable();
		private Drawable mask = new Drawable();
		
		private string headerTextFont = "Grobold20";
		private string bodyTextFont = "Verdana14";

		ObjectPool<Drawable> textPool = new ObjectPool<Drawable>();
		List<Drawable> textList = new List<Drawable>();
		Drawable glow = new Drawable("UIPhone_ReturnRewardBackground");

		float scrollSpeed = 80;

		public CreditsDialog(Drawable parentClip)
			: base(parentClip)
		{
			title = new Drawable();
			title.Tint = Color.yellow;
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_credits"), "Grobold36");

			titleShadow = new Drawable();
			titleShadow.Tint = Color.black;
			titleShadow.SetText(title.GetText(), "Grobold36");

			// Large mode fills the screen; otherwise a fixed 660 by 450 box.
			DialogWidth = UISettings.LargeCreditsDialog ? GameSettings.ScreenWidth : 660;
			DialogHeight = UISettings.LargeCreditsDialog ? GameSettings.ScreenHeight : 450;

			dt = new DialogTransitionerExpand(this);

			var dialogX = GameSettings.ScreenWidth / 2 - DialogWidth / 2;
			var dialogY = GameSettings.ScreenHeight / 2 - DialogHeight / 2;
			((DialogTransitionerExpand)dt).SetValues(GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, dialogX, dialogY, false);
			
			if (UISettings.LargeCreditsDialog)
			{
				headerTextFont = "Grobold26";
				bodyTextFont = "Grobold26";
				background = new Drawable();
				// Made now, as Layout makes it again, so the text placed from its width below finds it.
				background.GetSprite().SetAsBox(DialogWidth, DialogHeight, Color.red, new UnityEngine.Color(0.1f, 0.1f, 0.1f, 1.0f));
			}
			else
			{
				background = new Drawable("UIPhone_TitledBackground");
			}

			addChild(background);

			addChild(titleShadow);
			addChild(mask);

			addChild(content);
			addChild(closeButton);
			addChild(title);

			if (UISettings.LargeCreditsDialog)
			{
				content.addChild(glow);
				content.addChild(creditsContentHeader);
				creditsContentHeader.Y = 80;
			}
			else
			{
				Color fillColor = new Color(40.0f / 255.0f, 132.0f / 255.0f, 248.0f / 255.0f);
				Color outlineColor = new Color(165.0f / 255.0f, 58.0f / 255.0f, 28.0f / 255.0f);
				// The blue panel takes 95% of the dialog width and 85% of its height.
				creditsBlueBG.GetSprite().SetAsBox((int)(DialogWidth * 0.95f), (int)(DialogHeight * 0.85f), outlineColor, fillColor);
				creditsBlueBG.addChild(creditsContentHeader);
				creditsBlueBG.addChild(gameCreditsTextShadow);
				creditsBlueBG.addChild(gameCreditsText);
				creditsContentHeader.X = (creditsBlueBG.Width - creditsContentHeader.Width) / 2f;
				creditsContentHeader.Y = 40;
			}

			gameCreditsText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("credits_title"), "Grobold26");
			gameCreditsText.Tint = Color.yellow;
			gameCreditsText.X = (creditsBlueBG.Width - gameCreditsText.TextWidth) / 2f;
			gameCreditsText.Y = creditsBlueBG.Height * 0.75f;

			gameCreditsTextShadow.SetText(gameCreditsText.GetText(), "Grobold26");
			gameCreditsTextShadow.Tint = Color.black;
			gameCreditsTextShadow.X = gameCreditsText.X + 2f;
			gameCreditsTextShadow.Y = gameCreditsText.Y + 2f;

			closeButton.MinimumClickRegionSize = 80;

			background.NineRect = new Rect(0.49f, 0.79f, 0.50f, 0.80f);
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			closeButton.OnClick = OnCloseButtonClicked;
			ClickBackgroundToClose = true;
			// The mask covers the dialog below the title bar (Layout puts it at y 75), and content
			// drawn on mask layer 9 only shows inside it.
			mask.GetSprite().SetAsBox(DialogWidth, (DialogHeight - 90), UnityEngine.Color.blue, UnityEngine.Color.blue);
			mask.GetSprite().SetAsMask(9);

			content.MaskLayer = 9;
			content.Masked = true;

			// Centered within the width left of the close button.
			creditsContentHeader.X = (background.Width - closeButton.Width - creditsContentHeader.Width) / 2f;
			creditsBlueBG.X = (background.Width - closeButton.Width - creditsBlueBG.Width) / 2f;

			if (UISettings.LargeCreditsDialog)
			{
				background.NineRect = Drawable.DefaultNineRect;
			}
			else
			{
				content.addChild(creditsBlueBG);
			}
			PopulateContentDrawable();
		}

		void PopulateContentDrawable()
		{
			// splits the text into <h1> headers and the body text between them
			var textList = from l in Regex.Split(CrusadersGameDataSet.Instance.GetTextDefineByKey("credits"), @"(<h1>[\s\S]+?<\/h1>)")  where l != string.Empty select l;
			var textArray = textList.ToArray();

			if(UISettings.LargeCreditsDialog)
			{
				// textPosY starts below the header image and ends up as the bottom of the last
				// text block.
				textPosY = creditsContentHeader.Y + creditsContentHeader.Height + 80;
			}
			else
			{
				textPosY = creditsBlueBG.Height;
			}

			for (int i = 0; i < textArray.Length; i++)
			{
				Drawable note = textPool.GetNextObject();
				
				note.TextAreaWidth = background.Width * 0.8f;

				//Text for header of the tabs.
				if(i % 2 == 0)
				{
					string text = textArray[i].Replace("<h1>", string.Empty).Replace("</h1>", string.Empty);
					note.Tint = new Color(1f, 0.917f, 0f);
					note.SetText(text, headerTextFont);
					note.X = (background.Width - closeButton.Width - note.TextWidth)/2f;
					// Adds a 20 px gap above each header.
					textPosY += 20;
				}
				//Body text.
				else
				{
					note.Tint = Color.white;
					note.SetText(textArray[i], bodyTextFont, "center");
					note.X = (background.Width - closeButton.Width - note.TextAreaWidth)/2f;
				}

				note.Y = textPosY;
				// Advances by this block's height so the next block stacks directly under it.
				textPosY += note.TextHeight;
				content.addChild(note);
				this.textList.Add(note);
			}

			content.TextAreaWidth = background.Width * 0.8f;

		}

		/// <summary>
		/// Detaches every note, hands it back to the pool and empties the list.
		/// </summary>
		void ClearText()
		{
			foreach (var note in textList)
			{
				removeChild(note);
				textPool.ReturnObject(note);
			}
			textList.Clear();
		}

		void OnCloseButtonClicked()
		{
			Hide();
		}
		
		public override void Hide(bool instant = false)
		{
			base.Hide(false);
			// Stopping the tween and timer ends the scroll loop, which would otherwise keep
			// rescheduling itself.
			creditsAnimation.Stop();
			timer.Stop();
		}

		public void Show()
		{
			Layout();
			ShowDialog();

			content.Alpha = 1;
			timer.Start(3, StartCreditScroll);

		}

		void StartCreditScroll()
		{
			// Duration is distance over speed, e.g. textPosY 1600 at 80 px/s takes 20 s, and with
			// start 80 and background height 450 the end is 80-1600+180 = -1340.
			float time = textPosY / scrollSpeed;

			content.Y = 80;
			creditsAnimation.Init((float v) => {
				content.Y = v;
			}, SimpleTween.EaseLinear, content.Y, content.Y - textPosY + (background.Height * 0.4f), time);
			creditsAnimation.OnFinish = () => {
				timer.Start(3, ScrollOffScreen);
			};

		}

		void ScrollOffScreen()
		{
			
			// Half the background height at the same speed, e.g. 450/2/80 = 2.8125 s.
			var time = (float)background.Height / 2 / (float)scrollSpeed;

			creditsAnimation.Init((float v) => {
				content.Y = v;
			}, SimpleTween.EaseLinear, content.Y, content.Y - background.Height / 2f, time);
			creditsAnimation.OnFinish = CreditsFadeIn;
		}

		void CreditsFadeIn()
		{
			// Content is reset to the top, invisible, then faded in over 3 seconds before the
			// scroll restarts.
			content.Alpha = 0;
			content.Y = 80;
			creditsAnimation.Init((float v) => {
				content.Alpha = v;
			}, SimpleTween.EaseLinear, 0, 1, 3);
			creditsAnimation.OnFinish = StartCreditScroll;
			// a player has seen the credits
			UserData.Instance.EventDispatcher.FireCreditsSeen();
		}


		public void Layout()
		{
			// Uses the larger of the drawable width and text width so the title centers correctly
			// either way.
			title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2f;
			title.Y = 10;

			if (UISettings.LargeCreditsDialog)
			{
				creditsContentHeader.X = (background.Width - closeButton.Width - creditsContentHeader.Width) / 2f;
				
				glow.ScaleX = (2f);
				glow.ScaleY = (1.4f);
				glow.Alpha = 1f;
				glow.X = creditsContentHeader.X + creditsContentHeader.Width / 2f - glow.Width / 2f;
				glow.Y = creditsContentHeader.Y + creditsContentHeader.Height / 2f - glow.Height / 2f;

			}

			titleShadow.X = title.X + 2f;
			titleShadow.Y = title.Y + 2f;

			closeButton.X = background.Width - closeButton.Width - 15;
			closeButton.Y = 12;

			content.X = 25;

			content.Y = 80;

			mask.X = 0;
			mask.Y = 75;

			if (UISettings.LargeCreditsDialog)
			{
				// The large background's height becomes textPosY, the full height of the credits
				// text.
				background.GetSprite().SetAsBox(DialogWidth, (int)textPosY, Color.red, new UnityEngine.Color(0.1f, 0.1f, 0.1f, 1.0f));
			}
		}
	}
}
