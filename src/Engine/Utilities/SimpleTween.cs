/*
 * Animates a float from a start to an end value over a duration, one EnterFrameManager tick at a
 * time. Init registers Update. Each Update advances elapsed time, clamps it to the duration,
 * evaluates an easing function of elapsed t, start b, change c and duration d, optionally
 * truncates, and passes the value to OnUpdate. At the end it either restarts from zero when Loop
 * is set or unregisters, then calls OnFinish. The static easing functions also work on their own.
 */
using Engine.Core;
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Engine.Utilities
{
	public delegate void SimpleTweenUpdate(float value);
	public delegate void SimpleTweenFinish();

	public class SimpleTween
	{
		public bool Active
		{
			get { return active; }
		}

		public delegate float TweenFunction(float t, float b, float c, float d);
		protected TweenFunction thisTween;

		private float t;
		private float c;
		private float b;
		private float d;

		public float tweenValue = 0;
		/// <summary>
		/// Per-frame cap on elapsed seconds, -1 turning it off; with 0.05, a 0.2 s frame advances
		/// only 0.05.
		/// </summary>
		public float MaxTime = -1;

		private bool toInt;
		/// <summary>
		/// Only the first Update after construction is skipped; Init does not set it again.
		/// </summary>
		private bool ignoreFirstUpdate = true;
		/// <summary>
		/// A zero duration evaluates the function at t=1, d=1, its value at completion, avoiding a
		/// division by zero.
		/// </summary>
		private bool instant = false;
		protected int InstanceID;
		protected static int NextID = 0;
		private bool active;

		public SimpleTweenFinish OnFinish;
		public SimpleTweenUpdate OnUpdate;

		public bool Loop;
		protected int paused;

		public enum TweenType
		{
			EaseLinear,
			QuadEaseIn,
			QuadEaseOut,
			QuadEaseInOut,
			StrongEaseIn,
			StrongEaseOut,
			StrongEaseInOut,
			SineWaveIn
		}

		public SimpleTween()
		{
			InstanceID = NextID++;
			active = false;
		}

		public SimpleTween(SimpleTweenUpdate onUpdate, TweenType tType, float start, float end, float time, bool toInt = false)
		{
			InstanceID = NextID++;
			TweenFunction tFunc = GetTweenFunction(tType);
			Init(onUpdate, tFunc, start, end, time, toInt);
		}

		public SimpleTween(SimpleTweenUpdate onUpdate, TweenFunction tweenFunc, float start, float end, float time, bool toInt = false)
		{
			InstanceID = NextID++;
			Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		public void Pause()
		{
			this.paused++;
		}

		public void Resume()
		{
			if (this.paused > 0)
				this.paused--;
		}

		public bool Paused
		{
			get { return paused > 0; }
		}

		public void Stop()
		{
			this.active = false;
			OnFinish = null;
			OnUpdate = null;
			EnterFrameManager.Instance.Remove(this);
		}

		/// <summary>
		/// Stops a running tween first, clearing its callbacks, before registering again; c is
		/// stored as end minus start.
		/// </summary>
		public void Init(SimpleTweenUpdate onUpdate, TweenFunction tweenFunc, float start, float end, float time, bool toInt = false)
		{
			if (Active)
				Stop();
			OnUpdate = onUpdate;
			this.toInt = toInt;
			this.tweenValue = start;
			this.thisTween = tweenFunc;
			this.t = 0;
			this.c = end - start;
			this.b = start;
			this.d = time;
			this.instant = this.d == 0;
			this.paused = 0;
			EnterFrameManager.Instance.Add(this, delegate(float timeElapsed) { Update(timeElapsed); });
			this.active = true;
		}

		public void Update(float timeElapsed)
		{
			if (ignoreFirstUpdate)
			{
				ignoreFirstUpdate = false;
				return;
			}
			if (MaxTime != -1)
				timeElapsed = Math.Min(timeElapsed, MaxTime);
			if (this.paused > 0)
				return;
			if (!Active)
				return;
			t += timeElapsed;
			// Clamping to d makes the last call evaluate at completion and lets the equality test
			// below find the end. Start 0, end 100, time 2, EaseLinear: a 0.5 s frame gives t=0.5
			// and 25.
			if (t >= d)
				t = d;
			float val = 0;
			val = thisTween(instant ? 1 : t, b, c, instant ? 1 : d);
			int val_int = (int)val;
			if (toInt)
				val = val_int;
			tweenValue = val;
			if (OnUpdate != null)
				OnUpdate(tweenValue);
			if (t == d)
			{
				if (Loop)
				{
					t = 0;
				}
				else
				{
					active = false;
					EnterFrameManager.Instance.Remove(this);
				}
				if (OnFinish != null)
					OnFinish();
			}
		}

		/// <summary>
		/// Resends the current value without advancing time.
		/// </summary>
		public void ForceUpdateCall()
		{
			if (active && OnUpdate != null)
				OnUpdate(tweenValue);
		}

		private static Dictionary<TweenType, TweenFunction> typesToFunctions = new Dictionary<TweenType, TweenFunction>()
		{
			{ TweenType.EaseLinear, new TweenFunction(EaseLinear) },
			{ TweenType.QuadEaseIn, new TweenFunction(QuadEaseIn) },
			{ TweenType.QuadEaseInOut, new TweenFunction(QuadEaseInOut) },
			{ TweenType.QuadEaseOut, new TweenFunction(QuadEaseOut) },
			{ TweenType.StrongEaseIn, new TweenFunction(StrongEaseIn) },
			{ TweenType.StrongEaseInOut, new TweenFunction(StrongEaseInOut) },
			{ TweenType.StrongEaseOut, new TweenFunction(StrongEaseOut) },
			{ TweenType.SineWaveIn, new TweenFunction(SineWaveIn) }
		};

		public static TweenFunction GetTweenFunction(TweenType tweenType)
		{
			if (typesToFunctions.ContainsKey(tweenType))
				return typesToFunctions[tweenType];
			// Types missing from the table fall back to linear.
			return EaseLinear;
		}

		/// <summary>
		/// A parabola in the fraction done, peaking at 1.1 times the change at 77.4% and ending
		/// near 1.0; at the start it is about -0.074, slightly past the start value away from the
		/// end.
		/// </summary>
		public static float SineWaveIn(float t, float b, float c, float d)
		{
			float per = t / d;
			float tweenPer = -((float)Math.Pow((per - .774f) * 1.4f, 2) * 1) + 1.1f;
			return c * tweenPer + b;
		}

		public static float EaseLinear(float t, float b, float c, float d)
		{
			return c * t / d + b;
		}
		// quadratic easing


		public static float QuadEaseIn(float t, float b, float c, float d)
		{
			float scale = c;
			return scale * (t /= d) * t + b;
		}

		/// <summary>
		/// Equals c*(2p - p*p) for fraction p, so halfway gives 75% of the change.
		/// </summary>
		public static float QuadEaseOut(float t, float b, float c, float d)
		{
			float scale = -c;
			return scale * (t /= d) * (t - 2) + b;
		}

		/// <summary>
		/// t counts half-durations; the first half rises quadratically to c/2, the second mirrors
		/// it, so at three quarters (t=1.5) the result is 0.875c.
		/// </summary>
		public static float QuadEaseInOut(float t, float b, float c, float d)
		{
			if ((t /= d * .5f) < 1)
			{
				return c * .5f * t * t + b;
			}
			float halfScale = -c * .5f;
			return halfScale * (((t -= 1) * (t - 2)) - 1) + b;
		}

		// strong easing
		public static float StrongEaseIn(float t, float b, float c, float d)
		{
			float scale = c;
			return scale * (t /= d) * t * t * t * t + b;
		}

		/// <summary>
		/// Mirror of StrongEaseIn: halfway already gives 96.875%.
		/// </summary>
		public static float StrongEaseOut(float t, float b, float c, float d)
		{
			float scale = c;
			return scale * ((t = t / d - 1) * t * t * t * t + 1) + b;
		}

		/// <summary>
		/// Quintic in the first half and its mirror in the second, meeting at c/2 halfway.
		/// </summary>
		public static float StrongEaseInOut(float t, float b, float c, float d)
		{
			if ((t /= d * .5f) < 1)
			{
				return c * .5f * t * t * t * t * t + b;
			}
			float halfScale = c * .5f;
			return halfScale * ((t -= 2) * t * t * t * t + 2) + b;
		}



	}
}
