/*
 * Shows a settings drop-down that slides a column of toggle buttons down from behind a mask and
 * back up again, turning presses into changes to User.UserOptions and into OnDropDownButtonPressed
 * notifications. The constructor builds one button per DropDownButtons value, stacked in enum
 * order. Show and Hide animate buttonsContainer.Y between -menuHeight and 0 with a SimpleTween. A
 * transparent screen-sized box calls Hide on mouse-down, and Hide detaches the menu from its
 * parent once the slide-up ends. SetController hooks area changes so that Init can refresh the
 * four option toggles from the saved user options.
 */
using UnityEngine;
using System.Collections.Generic;
using Engine.Display;
using Engine.Utilities;
using System;
using Engine.Core;
using CrusadersGame;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class SettingsDropDownMenu : Drawable
	{
		/// <summary>
		/// Declaration order matters: each value's integer is the index of its graphic and its
		/// button, and ButtonClicked casts a button's index back to this enum.
		/// </summary>
		public enum DropDownButtons
		{
			Sound,
			Music,
			AutoPause,
			AutoProgress,
			Credits,
			LowQuality,
			Fullscreen,
			Link,
			Newsletter,
			Admin
		}

		/// <summary>
		/// Raised after SetButton has applied any built-in option change, so handlers already see
		/// the flipped User.UserOptions value.
		/// </summary>
		public Action<DropDownButtons> OnDropDownButtonPressed;

		private Drawable closeDialogOutOfBounds = new Drawable();

		private Drawable buttonsContainer;
		
		private List<string> dropDownGraphics;
		
		private List<DrawableButton> dropDownButtons;

		/// <summary>
		/// Stencil mask with id 1, sized to the full column; the buttons are drawn masked against
		/// id 1, so only the part of the column inside this box shows while it slides.
		/// </summary>
		private Drawable mask = new Drawable();

		private List<Action> itemCallbacks;

		/// <summary>
		/// active turns true as soon as Show starts its slide and false as soon as Hide starts;
		/// fullyShown is true only from the end of the slide-down until the next Hide.
		/// </summary>
		private bool active = false;
		public  bool Active { get { return active; } }

		private bool fullyShown = false;
		public bool FullyShown { get { return fullyShown; } }
		
		public Action<bool> OnFullyShownChanged;
		
		/// <summary>
		/// Total height of the buttons now in the column; -menuHeight is both the hidden Y of
		/// buttonsContainer and the start of the slide.
		/// </summary>
		private float menuHeight = 0;
		
		private float buttonWidth;
		public float ButtonWidth { get { return buttonWidth; } }
		
		private float buttonHeight;
		public float ButtonHeight { get { return buttonHeight; } }

		public Drawable ButtonsContainer { get { return buttonsContainer; } }
				
		private CrusadersGameController controller;

		/// <summary>
		/// Keeps SetController from subscribing OnAreaChanged more than once.
		/// </summary>
		private bool eventsAdded;

		private SimpleTween ty;

		public SettingsDropDownMenu ()
		{	
			buttonsContainer = new Drawable();

			// One graphic name per enum value, in the same order.
			dropDownGraphics = new List<string>{"QuickButton_Dropdown_Sound", "QuickButton_Dropdown_Music", "QuickButton_Dropdown_Auto", "QuickButton_Dropdown_AutoProgress", 
												"QuickButton_Dropdown_Credits", "QuickButton_Dropdown_LowQuality", "QuickButton_FullScreen", "QuickButton_Link", "QuickButton_Dropdown_Newsletter", "QuickButton_Dropdown_Newsletter"};

			dropDownButtons = new List<DrawableButton>();
						
			for(int i = 0; i < dropDownGraphics.Count; i++)
			{
				DrawableButton btn = new DrawableButton(dropDownGraphics[i], ""); 
				dropDownButtons.Add(btn);
				btn.X = 0;
				// Buttons stack downward in index order: with 50-pixel buttons, button 3 sits at
				// Y=150 and the ten buttons give menuHeight 500.
				btn.Y = btn.Height * i;
				buttonsContainer.addChild(btn);
			
				btn.background.GetSprite().SetMasked(1, SimpleSprite.MaskedMode.Masked);
				btn.IsToggle = true;
				menuHeight += btn.Height;
				AddButtonClickClosure(btn, i);
				
			}
		
			// The first button's size stands for every button in ButtonWidth, ButtonHeight and the
			// mask width; with no buttons both stay 0.
			if(dropDownButtons.Count > 0)
			{
				buttonWidth = dropDownButtons[0].Width;
				buttonHeight = dropDownButtons[0].Height;
			}
			
			addChild(mask);
			mask.GetSprite().SetAsMask(1);
			mask.GetSprite().SetAsBox((int) buttonWidth, (int) menuHeight, UnityEngine.Color.black, UnityEngine.Color.black);
			
			addChild (closeDialogOutOfBounds);
			closeDialogOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, UnityEngine.Color.white, UnityEngine.Color.white);
			closeDialogOutOfBounds.Alpha = 0;
			closeDialogOutOfBounds.Events.MouseDown += this.Hide;
			
			addChild(buttonsContainer);
			
			// Sets the first four toggles from saved options before the menu is ever shown.
			Init ();			
		}
		
		/// <summary>
		/// Only the first controller passed is kept, and the AreaChanged subscription is made once,
		/// on the campaign data of the controller given in that first call.
		/// </summary>
		public void SetController(CrusadersGameController controller)
		{
			if(this.controller == null)
			{
				this.controller = controller;
			}
			
			if(!eventsAdded)
			{
				controller.ActiveCampaignData.EventDispatcher.AreaChanged += OnAreaChanged;
				eventsAdded = true;
			}
		}

		private void OnAreaChanged(ActiveCampaignData e, AreaLevel data)
		{
			Init();
		}

		/// <summary>
		/// Indices 0 to 3 match Sound, Music, AutoPause and AutoProgress; the other buttons keep
		/// their current toggle state.
		/// </summary>
		public void Init()
		{
			dropDownButtons[0].Toggled = User.UserOptions.Sound;
			dropDownButtons[1].Toggled = User.UserOptions.Music;
			dropDownButtons[2].Toggled = User.UserOptions.AutoPause;
			dropDownButtons[3].Toggled = User.UserOptions.AutoProgress;

		}

		/// <summary>
		/// Removes every button, then re-adds only the listed ones in list order, stacking from Y=0
		/// and recomputing menuHeight. For [Sound, Credits] with 50-pixel buttons, Sound goes to
		/// Y=0, Credits to Y=50, and menuHeight becomes 100. An empty list leaves the column empty
		/// with menuHeight 0.
		/// </summary>
		public void SetAvailableButtons(List<DropDownButtons> newGraphicList)
		{
			for(int i = 0; i < dropDownButtons.Count; i++)
			{
				buttonsContainer.removeChild(dropDownButtons[i]);
			}

			menuHeight = 0;
		
			for(int i = 0; i < newGraphicList.Count; i++)
			{
				DrawableButton btn = dropDownButtons[(int) newGraphicList[i]]; 
				btn.Y = btn.Height * i;
				menuHeight += btn.Height;
				buttonsContainer.addChild(btn);
			}
		}

		/// <summary>
		/// The optional Drawable parameter lets this serve directly as the MouseDown handler. It
		/// does nothing unless active. Otherwise it clears both flags, reports false at once, and
		/// slides up from the current Y, so a Hide during the slide-down reverses from wherever the
		/// column is.
		/// </summary>
		public void Hide(Drawable c = null)
		{
			if(active)
			{
				active = false;
				fullyShown = false;
				
				if(OnFullyShownChanged != null)
				{
					OnFullyShownChanged(false);
				}

                ty = new SimpleTween(
                        delegate (float value) { 
                            buttonsContainer.Y = value; 
                        }, 
                        SimpleTween.TweenType.EaseLinear,
                        buttonsContainer.Y, 
                        -menuHeight, 
                        0.3f,
                        true
                        );
                ty.OnFinish += TransitionUpFinished;
			}
		
		}

		public void Show (Drawable parentClip)
		{
			// The menu must be in parentClip before its global position is read below.
			parentClip.addChild (this);
			
			//need to account for any scaling - especially important when this is sharing a parent with things doesn't scale
			
			VectorD pos = this.LocalToGlobal(new VectorD(0, 0));
			// Shifting the box by minus the menu's global origin pins it to the screen's top-left:
			// a menu at global (300, 40) puts the box at (-300, -40). Casting to int drops any
			// fraction.
			closeDialogOutOfBounds.X = -(int)pos.x;
			closeDialogOutOfBounds.Y = -(int)pos.y;
			
			
			// Only a hidden menu restarts the slide: it snaps to -menuHeight and tweens linearly
			// to 0 over 0.3. active turns true now, and fullyShown turns true only when
			// FinishedShow runs.
			if(!active)
			{
				buttonsContainer.Y = -menuHeight;
							
				ty = new SimpleTween(
                        delegate (float value) { 
                            buttonsContainer.Y = value; 
                        }, 
                        SimpleTween.TweenType.EaseLinear,
                        -menuHeight, 
                        0,
                        0.3f,
                        true
                        );
				ty.OnFinish += FinishedShow;
				active = true;
			}
		}

		private void FinishedShow()
		{
			fullyShown = true;
			if(OnFullyShownChanged != null)
			{
				OnFullyShownChanged(true);
			}
		}
	
		/// <summary>
		/// Rebuilds the mouse-down box at the current GameSettings screen size; the menu itself is
		/// not moved.
		/// </summary>
		public void Layout(float x, float y)
		{
			closeDialogOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, UnityEngine.Color.white, UnityEngine.Color.white);
		}

		/// <summary>
		/// Runs when the slide-up tween finishes; Parent must still be set at that point.
		/// </summary>
		private void TransitionUpFinished()
		{
			Parent.removeChild(this);
		}
		
		/// <summary>
		/// Passing button and index as parameters gives each delegate its own copies; a lambda
		/// written inside the constructor's for loop would share one i and see its final value.
		/// </summary>
		private void AddButtonClickClosure(DrawableButton button, int index)
		{	
			button.OnClick = delegate {this.ButtonClicked(button, index); } ;
		}
		
		private void ButtonClicked(DrawableButton button, int index)
		{		
			SetButton((DropDownButtons)index);  
			if(OnDropDownButtonPressed != null)
			{
				OnDropDownButtonPressed((DropDownButtons)index);
			}
									
		}
		
		/// <summary>
		/// Flips the matching User.UserOptions flag for the four toggle buttons, and Admin opens
		/// the admin dialog. The other values change nothing here, so only OnDropDownButtonPressed
		/// listeners act on them.
		/// </summary>
		private void SetButton(DropDownButtons button)
		{
			switch(button)
			{
				case DropDownButtons.Sound:
										
					User.UserOptions.Sound = !User.UserOptions.Sound;
				break;
				
				case DropDownButtons.Music:
					User.UserOptions.Music = !User.UserOptions.Music;
				break;
				
				case DropDownButtons.AutoPause:
					User.UserOptions.AutoPause = !User.UserOptions.AutoPause;
				break;
				
				case DropDownButtons.AutoProgress:
					User.UserOptions.AutoProgress = !User.UserOptions.AutoProgress;
                    // Turning AutoProgress on while in a completed area jumps straight to the
                    // highest available area; turning it off never moves. This reads controller,
                    // so SetController must have run.
                    if(User.UserOptions.AutoProgress && controller.ActiveCampaignData.CurrentArea.IsComplete)
                    {
                        controller.SetActiveAreaByID(controller.ActiveCampaignData.HighestAvailableAreaLevel);
                    }
                break;
                
			    case DropDownButtons.Credits:
					break;
					
				case DropDownButtons.LowQuality:
				break;
				
				case DropDownButtons.Fullscreen:
				break;
				
				case DropDownButtons.Link:
				break;
				
				case DropDownButtons.Newsletter:
				break;

				case DropDownButtons.Admin:
				GameDialogs.Instance.ShowAdminDialog();
				break;
			}			
		}
	}
}
