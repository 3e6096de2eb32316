/*
 * Drives a drawable's transform from a base transform plus a list of animations. SetDrawable
 * copies the drawable's current transform into the public base fields and registers Update with
 * EnterFrameManager. Each Update starts from that base, adds the x, y and rotation and multiplies
 * the scales of every active animation, prunes inactive ones and writes the result to the
 * drawable. Detaching with null writes the base back to the old drawable and unregisters.
 */
using System.Collections.Generic;
using Engine.Core;

namespace Engine.Display
{
	public class AnimationController
	{
		public float             X;
		public float             Y;
		public float             ScaleX   = 1f;
		public float             ScaleY   = 1f;
		public float             Rotation;
		public bool              cleanup;

		List<Animation> animations = new List<Animation>();
		Drawable        drawable;

		public AnimationController()
		{
		}

		public void SetDrawable( Drawable drawable )
		{
			// The base is written back only when an existing drawable is detached, so the offsets
			// from the last frame are removed from it.
			if ( this.drawable != null && drawable == null )
			{
				this.drawable.X        = X;
				this.drawable.Y        = Y;
				this.drawable.ScaleX   = ScaleX;
				this.drawable.ScaleY   = ScaleY;
				this.drawable.Rotation = Rotation;
			}

			this.drawable = drawable;

			if ( drawable != null )
			{
				X        = drawable.X;
				Y        = drawable.Y;
				ScaleX   = drawable.ScaleX;
				ScaleY   = drawable.ScaleY;
				Rotation = drawable.Rotation;

				EnterFrameManager.Instance.Add( this, Update );
			}
			else
			{
				EnterFrameManager.Instance.Remove( this );
			}
		}

		public void Update( float timeElapsed )
		{
			if ( drawable == null )
				return;

			// The sums start from the base copies each frame, so offsets never accumulate across
			// frames.
			float rotation    = this.Rotation;
			float x           = this.X;
			float y           = this.Y;
			float scalex      = this.ScaleX;
			float scaley      = this.ScaleY;
			for ( int i = 0; i < animations.Count; i++ )
			{
				Animation a = animations[ i ];
				if ( a.Active )
				{
					a.Update( timeElapsed );
					x += a.X;
					y += a.Y;
					// With a base X of 100, a shake x of 3 and a rattle x of 0, the drawable gets
					// X = 103; scales of 1.2 and 0.5 give 0.6.
					scalex *= a.ScaleX;
					scaley *= a.ScaleY;
					rotation += a.Rotation;
				}
			}
			// Pruning runs after summing, so an animation that completes during this frame still
			// applies its final values once. An inactive animation that has been added is removed
			// on the next Update.
			CleanUpAnimations();

			if ( drawable != null )
			{
				drawable.X        = x;
				drawable.Y        = y;
				drawable.ScaleX   = scalex;
				drawable.ScaleY   = scaley;
				drawable.Rotation = rotation;
			}
		}

		public void RemoveAllAnimations()
		{
			// Detaching first restores the base transform and unregisters from EnterFrameManager.
			SetDrawable( null );
			animations.Clear();
		}

		public void CleanUpAnimations()
		{
			// The loop walks backwards so that removing an entry does not shift the ones still to
			// be checked.
			for ( int i = animations.Count - 1; i >= 0; i-- )
			{
				if ( !animations[ i ].Active )
				{
					animations.Remove( animations[i] );
				}
			}
		}

		public void AddAnimation( Animation animation )
		{
			animations.Add( animation );
		}

		public void RemoveAnimation( Animation animation )
		{
			animations.Remove( animation );
		}
	}
}
