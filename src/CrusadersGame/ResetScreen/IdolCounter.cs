/*
 * Shows the reset reward summary as two counters, hero levels and idols, that tween up from zero
 * to the values in a ResetInfo. Below them is a line explaining how the idols were earned. Go
 * builds that explanation, starts both tweens over the same duration and hooks the idol tween's
 * finish to the completion callback. Each tween step rewrites its counter's text and plays a
 * sound.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.ResetScreen
{
	public class IdolCounter : Drawable
	{
		public bool Active = false;
		public Action OnComplete = null;
		
		Drawable levelBGBox = new Drawable( "ResetDialog_RewardsBoxBG" );
		Drawable idolBGBox = new Drawable( "ResetDialog_RewardsBoxBG" );
		
		Drawable idolIcon = new Drawable( "ResetDialog_GlowingIdol" );		
		Drawable levelText = new Drawable();
		Drawable idolText = new Drawable();		
		Drawable idolPerLevelText = new Drawable();
		
		UserResetHandler.ResetInfo resetInfo;
		
		public IdolCounter()
		{
			addChild( this.levelBGBox );
			addChild( this.idolBGBox );
			addChild( this.idolIcon );
			addChild( this.levelText );
			addChild( this.idolText );
			addChild( this.idolPerLevelText );
			this.levelBGBox.NineRect = new Rect( 0.4f, 0.4f, 0.6f, 0.6f );
			this.idolBGBox.NineRect = new Rect( 0.4f, 0.4f, 0.6f, 0.6f );

			this.levelBGBox.Width = 375;
			this.levelBGBox.Height = 59;
			this.levelText.TextAreaWidth = 375;
			this.levelText.Y = 10;
			this.levelText.SetText( "10,000 Levels", "Grobold26", "center" );

			this.idolText.TextAreaWidth = 183;
			this.idolText.Y = 96;
			this.idolText.SetText( "+3 Idols", "Grobold26", "center" );
			
			this.idolBGBox.Width = 231;
			this.idolBGBox.Height = 59;
			this.idolBGBox.X = 72;
			this.idolBGBox.Y = 82;
			// The idol text starts 50 px inside the box, and the icon sits at the box's left edge.
			this.idolText.X = this.idolBGBox.X + 50;
			this.idolIcon.X = this.idolBGBox.X;
			this.idolIcon.Y = 112;
			
			this.idolPerLevelText.X = 180;
			// Places the explanation 3 px below the idol box, so 82 + 59 + 3 = 144.
			this.idolPerLevelText.Y = this.idolBGBox.Y + this.idolBGBox.Height + 3;			
		}
		
		public void Go( float time, UserResetHandler.ResetInfo resetInfo, Action completeCallback )
		{
			// The first of the pre-boss, time and boss bonuses starts a new line, and later ones
			// follow on that line after a comma and a space. Buff and fatigue bonuses always start
			// their own line. For example, pre-boss 0.25 and time 0.104 give "1 Per N Levels,"
			// then a line break, then "plus 25% bonus, plus 10% time bonus".
			string idolBonus = ("1 Per "+resetInfo.LevelsPerResetCurrency+" Levels");
			string newline = "\n";
			if( resetInfo.IdolPercentBonusPreBoss > 0 ) {
				// The pre-boss percentage is floored while the others are rounded: 0.257 shows 25%
				// here but would show 26% in the rounded lines.
				idolBonus += (","+newline+"plus "+Math.Floor(resetInfo.IdolPercentBonusPreBoss*100)+"% bonus");
				newline = " "; //Second one happens on the same line
			}
			
			if( resetInfo.IdolTimeBonus > 0 ) {
				idolBonus += (","+newline+"plus "+Math.Round(resetInfo.IdolTimeBonus*100)+"% time bonus");
				newline = " "; //Second one happens on the same line				
			}

			if( resetInfo.BonusBossIdols > 0 ) {
				idolBonus += (","+newline+"plus "+Utils.FormatBigNumber(resetInfo.BonusBossIdols)+" Bonus Boss Idols");
				newline = " "; //Second one happens on the same line
			}
			
			if( resetInfo.IdolPercentBonusPostBoss > 0 ) {
				idolBonus += (",\nplus "+Math.Round(resetInfo.IdolPercentBonusPostBoss*100)+"% bonus from Buffs");
			}
			
			// The fatigue line appears only when the multiplier is below 1. For example, 0.8 shows
			// "at 80% rate".
			if( resetInfo.IdolDebuffMultiplier < 1.0 ) {
				idolBonus += (",\nat "+Math.Round(resetInfo.IdolDebuffMultiplier*100)+"% rate with Reset Fatigue");
			}
			
			this.idolPerLevelText.SetText( idolBonus, "Verdana20", "right" );
			// Right-aligns the text area so its right edge sits 8 px inside the idol box: X = 72 +
			// 231 − width − 8.
			this.idolPerLevelText.X = this.idolBGBox.X + this.idolBGBox.Width - this.idolPerLevelText.TextAreaWidth - 8;
			this.resetInfo = resetInfo;
			this.OnComplete = completeCallback;

			
			// Both tweens share the duration and easing, and only the idol tween's finish triggers
			// Complete.
			SimpleTween levelTween = new SimpleTween( ((float t) => {this.LevelCounterUpdate( t );}), SimpleTween.TweenType.QuadEaseIn, 0.0f, (float) resetInfo.HeroLevels, time, true );
			SimpleTween idolTween = new SimpleTween( ((float t) => {this.IdolCounterUpdate( t );}), SimpleTween.TweenType.QuadEaseIn, 0, (float) resetInfo.Idols, time, true );
			idolTween.OnFinish = this.Complete;
		}
		
		void Complete()
		{
			if( this.OnComplete != null ) {
				OnComplete();
			}
		}
		
		/// <summary>
		/// Casting to int truncates the tweened value, so the counter shows whole numbers only.
		/// </summary>
		void LevelCounterUpdate( float t )
		{
			string text = Utils.FormatNumber( (int) t );
			this.levelText.SetText( text+" Levels", "Grobold26", "center" );
			
			SoundPlayer.Instance.PlaySound( 20, 0.5f );
		}
		
		void IdolCounterUpdate( float t )
		{
			string text = Utils.FormatNumber( (int) t );
			this.idolText.SetText( "+"+text+" Idols", "Grobold26", "center" );

			SoundPlayer.Instance.PlaySound( 11, 0.5f );
		}
	}
}
