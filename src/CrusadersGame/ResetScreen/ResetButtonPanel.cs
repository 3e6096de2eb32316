/*
 * Shows a planet and a boom button with two arrows that swing in and out. Clicking the button
 * removes the button and arrows and fades a full-size white flash in over one second. It then
 * fires OnWorldDestroyed, removes the flash and hides the panel. Show re-adds the removed pieces
 * and restarts the arrow loop, and Layout supplies the positions and flash size both steps rely
 * on.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.ResetScreen
{
	public class ResetButtonPanel : Drawable
	{
		public Action OnWorldDestroyed;
		public bool Active = false;

		/// <summary>
		/// Arrow rest positions recorded by Layout. The swing is measured from these.
		/// </summary>
		int leftArrowXStart = 0;
		int rightArrowXStart = 0;
		/// <summary>
		/// Kept so DestroyWorld can size the flash to the laid-out panel.
		/// </summary>
		int layoutWidht;
		int layoutHeight;

		/// <summary>
		/// Peak arrow swing in pixels.
		/// </summary>
		float arrowDelta = 50;
		
		Drawable pressButtonText = new Drawable("ResetDialog_PressButtonText");
		Drawable planet = new Drawable("ResetDialog_Planet");
		DrawableButton boomButton = new DrawableButton("ResetDialog_BoomButton");
		Drawable leftArrow = new Drawable("ResetDialog_ArrowLarge");
		Drawable rightArrow = new Drawable("ResetDialog_ArrowLarge");
		Drawable flash = new Drawable();

		public ResetButtonPanel()
		{
			addChild(this.pressButtonText);
			addChild(this.planet);
			addChild(this.boomButton);
			addChild(this.leftArrow);
			addChild(this.rightArrow);

			this.boomButton.OnClick = DestroyWorld;
		}

		/// <summary>
		/// The button is removed first, so a second click cannot start another flash.
		/// </summary>
		void DestroyWorld()
		{
			// boom button click
			this.removeChild(this.boomButton);
			this.removeChild(this.leftArrow);
			this.removeChild(this.rightArrow);

			this.addChild(this.flash);
			this.flash.GetSprite().SetAsBox(this.layoutWidht, this.layoutHeight, Color.white, Color.white);
			this.flash.Alpha = 0;

			SimpleTween destroyTween = new SimpleTween((float t) => {
				this.flash.Alpha = t;
			}, SimpleTween.TweenType.QuadEaseOut, 0f, 1.0f, 1.0f, false);
			// Once the flash reaches full white, FlashFinished notifies the listener before
			// removing the flash and hiding the panel.
			destroyTween.OnFinish = this.FlashFinished;
		}

		void FlashFinished()
		{
			if( this.OnWorldDestroyed != null ) {
				this.OnWorldDestroyed();
			}
			this.removeChild(this.flash);
			this.Hide();
		}

		
		/// <summary>
		/// Re-adds the button and arrows that DestroyWorld removed. Active must be set before
		/// StartArrowTween, or the loop does not start.
		/// </summary>
		public void Show(Drawable parentClip)
		{
			this.addChild(this.boomButton);
			this.addChild(this.leftArrow);
			this.addChild(this.rightArrow);
			Active = true;

			parentClip.addChild(this);

			StartArrowTween();
		}
		
		public void Hide()
		{
			Active = false;
			if( this.Parent != null ) {
				this.Parent.removeChild( this );
			}
		}

		/// <summary>
		/// Each tween runs one full sine cycle, 0 to 2π, in one second and then restarts this
		/// method. The loop ends at the first finish after Hide clears Active.
		/// </summary>
		public void StartArrowTween()
		{
			if( !Active ) return;
			
			SimpleTween arrowTween = new SimpleTween( (float t) => {this.UpdateArrowPositions(t);}, SimpleTween.TweenType.EaseLinear, 0.0f, (float)(2*Math.PI), 1.0f, false );
			arrowTween.OnFinish = this.StartArrowTween;
		}

		public void UpdateArrowPositions(float t)
		{
			// The arrows move as mirror images. At t = π/2 the left arrow is 50 px left of its
			// start and the right arrow 50 px right of its start; at 0, π and 2π both are at their
			// starts.
			this.leftArrow.X = this.leftArrowXStart-(float)Math.Sin(t) * this.arrowDelta;
			this.rightArrow.X = this.rightArrowXStart+(float)Math.Sin(t) * this.arrowDelta;
		}		
		
		/// <summary>
		/// Must run before Show and before the button is pressed, since it records the arrow rest
		/// positions and the flash size. For example, a width of 1000 puts the button at X 500 and
		/// the arrows at 325 and 675.
		/// </summary>
		public void Layout(int width, int height)
		{
			this.layoutWidht = width;
			this.layoutHeight = height;

			this.pressButtonText.X = (width/2);
			this.pressButtonText.Y = 50;

			this.planet.X = width/2;
			this.planet.Y = height/2;

			this.boomButton.X = width/2;
			this.boomButton.Y = height-100;

			this.leftArrow.X = this.boomButton.X-175;

			// Mirrors the shared arrow image so the right arrow points the other way.
			this.rightArrow.ScaleX = -1;
			this.rightArrow.X = this.boomButton.X+175;

			this.leftArrowXStart = (int)this.leftArrow.X;
			this.rightArrowXStart = (int)this.rightArrow.X;

			this.rightArrow.Y = this.boomButton.Y;
			this.leftArrow.Y = this.boomButton.Y;
		}

	}
}
