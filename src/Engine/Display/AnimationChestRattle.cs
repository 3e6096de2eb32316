/*
 * Plays a fixed keyframe rattle through a MultiTransformTweener. Init clears the offsets, sets
 * Active and passes this instance, the shared keyframe table and both factors to the tweener. It
 * registers Done as the final callback, so the animation ends when the tweener calls Done, which
 * clears Active and fires OnComplete.
 */
using System.Collections.Generic;

namespace Engine.Display
{
	public class AnimationChestRattle : Animation
	{
		float moveFactor  = 1.0f;
		float speedFactor = 10;

		MultiTransformTweener tweener = new MultiTransformTweener();

		/// <summary>
		/// The constructor leaves Active false, so the animation contributes nothing until Init
		/// runs.
		/// </summary>
		public AnimationChestRattle()
		{
			x        = 0;
			y        = 0;
			rotation = 0;
		}

		public void Init( float moveFactor = 1.0f, float timeFactor = 1.0f )
		{
			x        = 0;
			y        = 0;
			rotation = 0;
			Active   = true;

			this.moveFactor  = moveFactor;
			// The timeFactor argument is stored in speedFactor and passed to the tweener as that
			// factor.
			this.speedFactor = timeFactor;

			tweener.Init( this, StaticChestTransforms, moveFactor, speedFactor );
			tweener.FinalCallback = Done;
		}

		public void Done()
		{
			Active = false;
			if ( OnComplete != null )
				OnComplete();
		}

		/// <summary>
		/// Update does nothing here; any change to the offsets comes from the tweener, which
		/// received this instance in Init.
		/// </summary>
		public override void Update( float timeElapsed ) { }

		/// <summary>
		/// The table is static, so every instance passes the same list. The first values rise from
		/// 0 to 20f/30f in steps of one thirtieth, and every row passes null for its fourth and
		/// fifth values.
		/// </summary>
		static List<MultiTransformTweener.Transform> StaticChestTransforms = new List<MultiTransformTweener.Transform>()
		{
			new MultiTransformTweener.Transform( 0,           0,  0,  ( float? ) null, ( float? ) null,  0  ),
			new MultiTransformTweener.Transform( 1f / 30f,    -1, -1, ( float? ) null, ( float? ) null, -3  ),
			new MultiTransformTweener.Transform( 2f / 30f,    0,  0,  ( float? ) null, ( float? ) null,  0  ),
			new MultiTransformTweener.Transform( 4f / 30f,    1,  -3, ( float? ) null, ( float? ) null,  3  ),
			new MultiTransformTweener.Transform( 5f / 30f,    0,  0,  ( float? ) null, ( float? ) null,  0  ),
			new MultiTransformTweener.Transform( 7f / 30f,    -2, -2, ( float? ) null, ( float? ) null, -4  ),
			new MultiTransformTweener.Transform( 8f / 30f,    -5, -7, ( float? ) null, ( float? ) null, -12 ),
			new MultiTransformTweener.Transform( 9f / 30f,    1,  -4, ( float? ) null, ( float? ) null,  4  ),
			new MultiTransformTweener.Transform( 10f / 30f,   0,  0,  ( float? ) null, ( float? ) null,  0  ),
			new MultiTransformTweener.Transform( 12f / 30f,   -1, -2, ( float? ) null, ( float? ) null, -3  ),
			new MultiTransformTweener.Transform( 13f / 30f,   0,  0,  ( float? ) null, ( float? ) null,  0  ),
			new MultiTransformTweener.Transform( 15f / 30f,   1,  3,  ( float? ) null, ( float? ) null,  2  ),
			new MultiTransformTweener.Transform( 17f / 30f,   -1, -2, ( float? ) null, ( float? ) null, -4  ),
			new MultiTransformTweener.Transform( 18f / 30f,   -5, -7, ( float? ) null, ( float? ) null, -12 ),
			new MultiTransformTweener.Transform( 19f / 30f,   1,  -4, ( float? ) null, ( float? ) null,  4  ),
			new MultiTransformTweener.Transform( 20f / 30f,   0,  0,  ( float? ) null, ( float? ) null,  0  )
		};
	}
}
