/*
 * Rotates back and forth as a sine wave with amplitude maxRotation and the given frequency for
 * time seconds, then sets rotation to 0 and completes. Init does not set Active; the caller must
 * set it before Update has any effect.
 */
using System;
using Engine.Utilities;

namespace Engine.Display
{
	public class AnimationRattle : Animation
	{
		float time;
		float totalTime;
		float rattle;
		float maxRotation = 10;

		float frequency = 1;

		public AnimationRattle()
		{
			Active   = false;
			rotation = 0;
		}

		public override string Type { get { return "Rotation"; } }

		public void Init( float maxRotation, float time = 0.5f, float frequency = 2 )
		{
			totalTime         = 0f;
			rotation          = 0;
			this.maxRotation  = maxRotation;
			this.frequency    = frequency;
			this.time         = time;
		}

		public void Complete()
		{
			Active = false;
			if ( OnComplete != null )
				OnComplete();
		}

		/// <summary>
		/// Stop zeroes the rotation without firing OnComplete.
		/// </summary>
		public void Stop()
		{
			Active   = false;
			rotation = 0;
		}

		public override void Update( float timeElapsed )
		{
			if ( Active )
			{
				if ( totalTime < time )
				{
					totalTime += timeElapsed;
					// With maxRotation 10 and frequency 2, totalTime 0.125 gives sin(π/2) = 1, so
					// rotation is 10.
					rotation = maxRotation * ( float ) Math.Sin( 2 * Math.PI * totalTime * frequency );
				}
				else
				{
					// Completion comes on the first Update after totalTime reaches time.
					rotation = 0;
					Complete();
				}
			}
		}
	}
}
