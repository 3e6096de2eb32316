/*
 * Shows one objective's name and whether it was completed on the reset, then calls the completion
 * callback when a timer of the given length runs out. A title that wraps is redrawn in a smaller
 * font, and the status line moves down beneath it.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.ResetScreen
{
	public class ObjectiveBox : Drawable
	{
		public bool Active = false;
		public Action OnComplete = null;
		
		Drawable backgroundBox = new Drawable( "ResetDialog_RewardsBoxBG" );
		Drawable titleText = new Drawable();
		Drawable completeText = new Drawable();
		
		public ObjectiveBox()
		{
			addChild( this.backgroundBox );
			addChild( this.titleText );
			addChild( this.completeText );
			this.backgroundBox.NineRect = new Rect( 0.4f, 0.4f, 0.6f, 0.6f );
			this.backgroundBox.Width = 425;
			this.backgroundBox.Height = 76;

			this.titleText.TextAreaWidth = 433;
			this.titleText.Y = 6;
			this.titleText.X = -8;
			this.titleText.SetText( "Objective Title Here!", "Grobold26", "center" );

			this.completeText.TextAreaWidth = 349;
			this.completeText.Y = 43;
			this.completeText.X = 34;
			this.completeText.SetText( "Incomplete! :(", "Grobold20", "center" );
		}
		
		public void Go( float time, ObjectiveDef objectiveDef, bool wasCompleted, Action completeCallback )
		{
			this.OnComplete = completeCallback;
			
			// The timer starts before any text is set, so OnComplete fires after time seconds
			// whatever is shown.
			SimpleTimer textTimer = new SimpleTimer( time, Complete, false );

			this.titleText.SetText( objectiveDef.Name, "Grobold26", "center" );
			// Reset on each call so that a multiline title from an earlier call does not leave the
			// status line lowered.
			completeText.Y = 43;
			if( this.titleText.NumTextLines > 1 ) {
				this.titleText.SetText( objectiveDef.Name, "Grobold22", "center" );
				// For example, a two-line title 52 px tall at Y 6 puts the status at 61. The
				// status never sits above 43.
				completeText.Y = Math.Max(43, this.titleText.Y + this.titleText.TextHeight + 3); //Incase multiline
			}
			
			// An objective with no rewards shows "No Rewards" in white, whatever wasCompleted
			// says.
			if( objectiveDef.Rewards.Count > 0 ) {
				if( !wasCompleted ) {
					this.completeText.SetText( "Incomplete", "Grobold20", "center" );
					this.completeText.SetTint( Color.red );
				} else {
					this.completeText.SetText( "Complete", "Grobold20", "center" );
					this.completeText.SetTint( Color.green );
				}
			} else {
				this.completeText.SetText( "No Rewards", "Grobold20", "center" );
				this.completeText.SetTint( Color.white );
			}
		}
		
		void Complete()
		{
			if( this.OnComplete != null ) {
				OnComplete();
			}
		}
		
	}
}
