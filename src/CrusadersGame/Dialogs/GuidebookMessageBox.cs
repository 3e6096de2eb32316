/*
 * A help message box with a breathing wizard portrait. Show stores the message and callback, sets
 * the title and button text, restarts the breathing loop and runs Layout. Layout makes the box two
 * thirds of the screen width and as tall as its parts. Breathing alternates two tweens, each
 * starting the other when it finishes, shrinking and regrowing the portrait by 3 pixels. Both
 * buttons stop the current tween before reporting to the callback and hiding. FadeOut fades
 * everything out over half a second and then takes the cancel path.
 */
using System;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Core;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// Help message box with a breathing wizard portrait; it reports through OnDialogClosed whether
    /// its button or close was chosen.
    /// </summary>
    public class GuidebookMessageBox : Dialog
    {
        /// <summary>
        /// Replaced on every Show by the caller's callback.
        /// </summary>
        public Action<bool> OnDialogClosed = null;

        Drawable background = new Drawable( "UI_GeneralBox" );
        DrawableButton okButton = new DrawableButton( "UI_GenericGreenButton", "Continue" );
        DrawableButton close = new DrawableButton( "UI_CloseButton", string.Empty );
        Drawable wizard = new Drawable( "ProTipPortraitWizard" );
        Drawable wizardBackgroundCircle = new Drawable("ProTipPortraitCircle");

        Drawable title = new Drawable();
        Drawable text = new Drawable();

        int boxWidth = 290;
        int boxHeight = 170;

        /// <summary>
        /// Fixed bottom edge for the portrait: each tween step sets Y to wizardY minus the height,
        /// so only the top moves.
        /// </summary>
        private float wizardY = 120;
        private float wizardHeight;
        private string dialogContent;
        /// <summary>
        /// Pixels the portrait shrinks and regrows per breath.
        /// </summary>
        private float wizardHeightChange = 3;
        /// <summary>
        /// The tween currently running. Show must have run before either button is clicked, because
        /// both call Stop on it.
        /// </summary>
        SimpleTween wizardBreath;

        public GuidebookMessageBox( Drawable parentClip )
            : base( parentClip )
        {
            this.name = "GuidebookMessageBox";

            background.NineRect = new Rect( 0.4f, 0.4f, .6f, 0.6f );

            title.SetTint( 255, 232, 66 );

            // For a portrait 100 high, wizardY is 55, so at full height Y is -45, and at 97 high Y
            // is -42.
            wizardY = wizard.Height + 5 - 50;
            wizardHeight = wizard.Height;

            wizardBackgroundCircle.X = -30;
            wizardBackgroundCircle.Y = -50;

            wizard.X = wizardBackgroundCircle.X;
            wizard.NineRect = new Rect( 0f, 0.3f, 1.0f, 0.8f );

            // Gives the button 20 pixels of extra width.
            okButton.SetWidth((int)okButton.Width + 20);

            addChild( background );
            addChild( title );
            addChild( text );
            addChild( wizardBackgroundCircle );
            addChild( wizard );
            addChild( okButton );
            addChild( close );


            close.OnClick += ClickedCancel;
            okButton.OnClick += ClickedOK;
        }

        /// <summary>
        /// Stopping first keeps the breathing loop from starting another tween after the box is
        /// hidden.
        /// </summary>
        public void ClickedCancel()
        {
            wizardBreath.Stop();
            if ( OnDialogClosed != null )
            {
                OnDialogClosed( false );
            }
            Hide( false );

        }

        public void ClickedOK()
        {
            wizardBreath.Stop();

            if ( OnDialogClosed != null )
            {
                OnDialogClosed( true );
            }

            Hide( false );
	  }
	
	  /// <summary>
	  /// Fades every child's alpha from 1 to 0 in 0.5 seconds, then closes as a cancel with the
	  /// callback receiving false.
	  /// </summary>
	  public void FadeOut()
	  {
		  SimpleTween tween = null;

		  tween = new SimpleTween( 
			  ( float v ) =>
			  {
				  background.Alpha = v;
				  title.Alpha = v;
				  text.Alpha = v;
				  wizardBackgroundCircle.Alpha = v;
				  wizard.Alpha = v;
				  okButton.Alpha = v;
				  close.Alpha = v;
			  }
			  ,
			  SimpleTween.TweenType.EaseLinear,
			  1,
			  0,
			  0.5f,
			  false
			  );

		  tween.OnFinish += this.ClickedCancel;
	  }


        /// <summary>
        /// The portrait height is reset to its constructor value, so a new show starts breathing
        /// from full size and not from wherever the last loop stopped.
        /// </summary>
        public void Show( string title, string message, string okText, Action<bool> callbackFunction )
        {


            wizard.Height = wizardHeight;

            wizardY = wizard.Height + 5 - 50;
            wizardAnimationBreathIn (); //Start animating this puppy


            dialogContent = message;
            Active = true;

            this.OnDialogClosed = callbackFunction;
			    
			parentClip.addChild( this );
            this.title.SetText( title, "Grobold19", "left" );
            okButton.SetButtonText( okText, "Grobold14" );
            // Widens the button by 20 pixels after its text is set.
            okButton.SetWidth((int)okButton.Width + 20);
            Layout();

            ShowDialog();
        }

        /// <summary>
        /// Shrinks the portrait linearly by wizardHeightChange over one second, then hands off to
        /// the breath-out tween.
        /// </summary>
        public void wizardAnimationBreathIn()
        {
            wizardBreath = new SimpleTween( (float v) =>
                                            {
                                                wizard.Height = v;
                                                wizard.Y = (int)(wizardY - v);
                                            },
                                            SimpleTween.TweenType.EaseLinear,
                                            wizard.Height,
                                            wizard.Height - wizardHeightChange,
                                            1.0f,
                                            true);
            wizardBreath.OnFinish += wizardAnimationBreathOut;
        }

        /// <summary>
        /// Grows the portrait back by wizardHeightChange over one second with a quadratic ease-in,
        /// then starts breathing in again.
        /// </summary>
        public void wizardAnimationBreathOut()
        {

            wizardBreath = new SimpleTween( (float v) =>
                                            {
                                                wizard.Height = v;
                                                wizard.Y = (int)(wizardY - v);
                                            },
                                            SimpleTween.TweenType.QuadEaseIn,
                                            wizard.Height,
                                            wizard.Height + wizardHeightChange,
                                            1.0f,
                                            true);
            wizardBreath.OnFinish += wizardAnimationBreathIn;
        }

        public override void ResolutionChanged( int width, int height )
        {
            base.ResolutionChanged( width, height );
            Layout();
        }

        public void Layout()
        {
            // On a 1200-wide screen the box is 800 wide at X 200, and the text wraps at 760.
            boxWidth = GameSettings.ScreenWidth * 2 / 3; 
            int paddingHorizontal = 10;

            X = GameSettings.ScreenWidth / 2 - boxWidth / 2;

            text.TextAreaWidth = boxWidth - paddingHorizontal * 4;
            // The text is set again here so its wrapping follows the new width after a resolution
            // change.
            text.SetText( dialogContent, "Verdana14", "left");

            background.Width = boxWidth;

            //Title
            Vector2 titleSize = title.GetSprite().TextDimensions;
            title.X = ( boxWidth - titleSize.x ) / 2;
            title.Y = wizardBackgroundCircle.Height / 4 + 10;


            Vector2 textSize = text.GetSprite().TextDimensions;
            text.X = ( boxWidth - textSize.x ) / 2;
            text.Y = wizardBackgroundCircle.Height - 15;

                
                
            // Height is the sum of the title, text and button heights plus the portrait circle.
            // For example, 20 + 100 + 40 + 140 gives 300.
            boxHeight = (int)( title.TextHeight + text.TextHeight + okButton.Height + wizardBackgroundCircle.Height );

            Y = GameSettings.ScreenHeight / 2 - boxHeight / 2;


            background.Height = boxHeight;
            
            okButton.X = boxWidth / 2 - okButton.Width/2;
            // Leaves half a button height below the button: in a 300-high box a 40-high button
            // sits at Y 240.
            okButton.Y = boxHeight - okButton.Height*1.5f;

            close.Y = close.Height / 2;
            close.X = boxWidth - close.Width * 2;
            
			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
        }
    }
}
