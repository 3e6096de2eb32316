/*
 * Jitters the position randomly with an amplitude that grows linearly to the target, then falls
 * back to zero, then completes. Init does not set Active; the caller must set it.
 */
using System;
using Engine.Utilities;

namespace Engine.Display
{
	public class AnimationShake : Animation
	{
		float targetShake;
		float decreaseFactor = 0.1f;

		float shake;
		bool swelling;
		bool positiveYOnly;

		public AnimationShake()
		{
			Active = false;
			x      = 0;
			y      = 0;
		}

		public override string Type { get { return "Position"; } }

		public void Init( float amount, float time, bool positiveYOnly = false )
		{
			x         = 0;
			y         = 0;
			swelling  = true;
			shake     = 0;
			targetShake      = amount;
			// The rate is (amount / time) * 2, so rise and fall each take about half of time;
			// amount 10 over 1 second gives 20 per second, for 0.5 s each way.
			decreaseFactor   = amount / time * 2;
			this.positiveYOnly = positiveYOnly;
		}

		public void Complete()
		{
			Active = false;
			if ( OnComplete != null )
				OnComplete();
		}

		public void Stop()
		{
			Active = false;
			x      = 0;
			y      = 0;
		}

		public override void Update( float timeElapsed )
		{
			if ( Active )
			{
				if ( swelling )
				{
					shake += timeElapsed * decreaseFactor;
					// Swelling stops only after shake exceeds the target, so the peak can
					// overshoot it by up to one frame's step.
					if ( shake > targetShake )
					{
						swelling = false;
					}
				}
				if ( shake > 0 )
				{
					// A RandomDouble value r gives x = (2r − 1) * shake, which for r in [0,1]
					// spans −shake to shake.
					x = ( -1 + ( float ) Utils.RandomDouble() * 2 ) * shake;
					// With positiveYOnly set, y = −r * shake, which lies between −shake and 0.
					y = ( positiveYOnly ? ( float ) Utils.RandomDouble() * -shake : ( -1 + ( float ) Utils.RandomDouble() * 2 ) * shake );

					if ( !swelling )
					{
						shake -= timeElapsed * decreaseFactor;
					}
				}
				else
				{
					// Once the decay takes shake to zero or below, the offsets are zeroed before
					// Complete so the controller's last sum adds nothing.
					shake = 0;
					x     = 0;
					y     = 0;
					Complete();
				}
			}
		}
	}
}
