/*
 * Builds one row of the settings panel: an icon, a title above a button, and a click handler that
 * flips the on/off look when the option is a toggle and then forwards the click through OnClick.
 * The constructor lays out the pieces and paints the starting state. By comparing the display name
 * with the localized sound and music texts, it also hooks icon presses to a counter that opens an
 * admin dialog or offers a DPS breakdown. Each option instance keeps its own counter.
 */
using Engine.Display;
using Engine.Dialogs;
using Engine.Core;
using System;

using CrusadersGame.Defs;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class SettingsPanelOption : Drawable 
	{

		#region Variables
		public Action OnClick;
		private DrawableButton button;
		private UniformScaledGraphic icon = new UniformScaledGraphic(50,50);
		private Drawable title = new Drawable();
		private bool isToggle;
		/// <summary>
		/// Presses left before a hidden icon handler acts. It starts at 7 and is never reset, so
		/// once it reaches zero every later press acts again.
		/// </summary>
		private int clickCount = 7;
		private bool selected;
		#endregion //Variables
		
		#region Constructor
		public SettingsPanelOption(	string name,
									string iconGraphic,
									bool toggle = true,
									string buttonText = "")
		{
			isToggle = toggle;
			title.TextAreaWidth = 160;
			title.SetText( name, "Grobold16", "center", 1f );
			button = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
			button.MatchTextSize = false;
			button.SetWidth( 160 );
			if (buttonText != string.Empty)
			{
				button.SetButtonText(buttonText, "Grobold14", "left", 1f);
			}
			icon.SetGraphicByName(iconGraphic);

			// The button sits 3 units right of the icon's widest extent. The title shares its X,
			// and the button is moved down 25 so the title sits above it.
			button.X = icon.MaxWidth+3;
			button.Y = 25;
			title.X = button.X;

			button.OnClick = Clicked;

			addChild(title);
			addChild(button);
			addChild(icon);

			// selected is still false here, so a toggle option starts red with the off text until
			// Selected is set.
			if( isToggle )
			{
				SetSelected( selected );
			}

			// Matching uses the localized display name, so the hook is only added when the caller
			// passes exactly that text define.
			if( name == CrusadersGameDataSet.Instance.GetTextDefineByKey( "button_text_sound" ) ){
				icon.Events.MouseDown += ShowAdmin;
			}
			if( name == CrusadersGameDataSet.Instance.GetTextDefineByKey( "button_text_music" ) ){
				icon.Events.MouseDown += ShowBreakdown;
			}
		}
		#endregion //Constructor

		#region Accessors
		public bool Selected
		{
			get{ return selected; }
			set{ SetSelected( value ); }
		}
		#endregion //Accessors
		
		#region Implementation
		/// <summary>
		/// Counts presses only when GameSettings.ADMIN is set. At zero it opens the admin dialog
		/// and hides any active settings dialog.
		/// </summary>
		private void ShowAdmin( Drawable d ){
			if( GameSettings.ADMIN )
			{
				clickCount--;
				if( clickCount <= 0 )
				{
					GameDialogs.Instance.ShowAdminDialog();
					var settingsDialog = DialogManager.Instance.GetActiveDialog( "CrusadersGame.Dialogs.SettingsDialog", DialogManager.UseLayer.Dialogs );
					if( settingsDialog != null )
					{
						settingsDialog.Hide( false );
					}
				}
			}
		}
		/// <summary>
		/// Unlike ShowAdmin, this counts every press. At zero it asks for confirmation only when
		/// the option's parent is a SettingsPanel, whose game controller the message box needs.
		/// </summary>
		private void ShowBreakdown( Drawable d ){
			clickCount--;
			if( clickCount <= 0 && Parent is SettingsPanel )
			{
				SettingsPanel parent = Parent as SettingsPanel;
				GameDialogs.Instance.ShowPrettyMessageBox("Show DPS Breakdown?", "OK","No", ConfirmBreakdown, parent.GameController );
			}
		}
		/// <summary>
		/// Answer from the confirmation box. On OK it builds the effect breakdown from the panel's
		/// controller and closes the settings dialog; on No nothing happens.
		/// </summary>
		private void ConfirmBreakdown( bool ok ){
			
			if( ok && Parent is SettingsPanel )
			{
				SettingsPanel parent = Parent as SettingsPanel;
				var breakdown = new EffectBreakdown( parent.GameController );
				breakdown.ProduceBreakdown();
				var settingsDialog = DialogManager.Instance.GetActiveDialog( "CrusadersGame.Dialogs.SettingsDialog", DialogManager.UseLayer.Dialogs );
				if( settingsDialog != null )
				{
					settingsDialog.Hide( false );
				}
			}
		}

		/// <summary>
		/// Stores the state and repaints the button: green with the on text for true, red with the
		/// off text for false.
		/// </summary>
		private void SetSelected( bool selected )
		{
			this.selected = selected;

			if( selected == true )
			{
				button.background.LoadFromGraphicName( "UIPhone_GenericGreenButton" );
				button.SetButtonText( CrusadersGameDataSet.Instance.GetTextDefineByKey( "button_text_on" ), "Grobold14", "left", 1f );
			}
			else
			{
				button.background.LoadFromGraphicName( "UIPhone_GenericRedButton" );
				button.SetButtonText( CrusadersGameDataSet.Instance.GetTextDefineByKey( "button_text_off" ), "Grobold14", "left", 1f );
			}
		}

		/// <summary>
		/// A toggle flips first, so an OnClick handler that reads Selected sees the new state.
		/// </summary>
		private void Clicked()
		{
			if( isToggle )
			{
				SetSelected( !selected );
			}

			if( OnClick != null )
			{
				OnClick();
			}
		}
		#endregion

	}
}
