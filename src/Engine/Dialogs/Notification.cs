/*
 * Shows a message centred in a fixed-size pop-up box. The constructor sizes the box and its
 * nine-sliced background. Show attaches the dialog to the parent clip, lays out the text, starts
 * the transition in, and creates a timer of showTime whose callback calls Hide(false).
 */
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Dialogs
{
	public class Notification : Dialog
	{
		Display.Drawable background = new Drawable( "GameList_PopUpBg" );
		Display.Drawable text       = new Drawable();

		int boxWidth  = 270;
		int boxHeight = 90;

		public Notification( Display.Drawable parentClip ) : base( parentClip )
		{
			PlayDialogSounds = false;
			// On a high-density display both sizes double before they are copied into the dialog
			// and background, so 270x90 becomes 540x180.
			if ( Engine.Core.Display.HighDensityDisplay )
			{
				boxHeight *= 2;
				boxWidth  *= 2;
			}
			DialogWidth  = boxWidth;
			DialogHeight = boxHeight;
			this.name = "Notification";
			background.NineRect = new Rect( 0.3f, 0.3f, 0.7f, 0.7f );
			background.Width    = boxWidth;
			background.Height   = boxHeight;
			this.addChild( background );
			this.addChild( text );
		}

		public void Show( string message, float showTime = 1.0f )
		{
			Active = true;
			parentClip.addChild( this );
			text.SetText( message, "Grobold14", "left", 1f );
			// Centring reads the measured text size, so SetText must run first; a text 200 wide in
			// a 270-wide box gets X = 35.
			text.X = ( boxWidth - text.TextWidth ) / 2f;
			text.Y = ( boxHeight - text.TextHeight ) / 2f;
			dt.TransitionIn( null );
			SimpleTimer timer = new SimpleTimer( showTime, () => { Hide( false ); }, false );
		}
	}
}
