/*
 * Runs the same tween lifecycle as SimpleTween with double values. Init registers Update with
 * EnterFrameManager, and each tick advances, clamps, evaluates, optionally truncates and reports
 * through OnUpdate, then loops or unregisters before OnFinish. Tween types map through a switch
 * with no SineWaveIn case. endValue, finish and SetToEnd expose or jump to start plus change.
 * Active and IgnoreFirstUpdate are public fields, and Init does not reset the pause count.
 */
using Engine.Core;
using System;

namespace Engine.Utilities
{
	public delegate void SimpleTweenDoubleUpdate(double value);

	public class SimpleTweenDouble
	{
		public delegate double TweenFunction(double t, double b, double c, double d);

		protected TweenFunction thisTween;
		private double t;
		private double c;
		private double b;
		private double d;
		public double tweenValue;
		/// <summary>
		/// Per-frame cap on elapsed seconds, -1 turning it off.
		/// </summary>
		public float MaxTime = -1;

		private bool toInt;
		/// <summary>
		/// Public, so a caller can clear it to let the first frame count.
		/// </summary>
		public bool IgnoreFirstUpdate = true;
		private bool instant = false;
		protected int InstanceID;
		protected static int NextID = 0;
		/// <summary>
		/// A plain field: setting it false stops Update advancing but leaves the instance
		/// registered.
		/// </summary>
		public bool Active;
		public SimpleTweenFinish OnFinish;
		public SimpleTweenDoubleUpdate OnUpdate;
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
			StrongEaseInOut
		}

		public SimpleTweenDouble()
		{
			InstanceID = NextID++;
			Active = false;
		}

		public SimpleTweenDouble(SimpleTweenDoubleUpdate onUpdate, TweenType tType, double start, double end, float time, bool toInt = false)
		{
			InstanceID = NextID++;
			// Starts as EaseLinear, so a type without a case stays linear.
			TweenFunction tFunc = EaseLinear;
			switch (tType)
			{
				case TweenType.EaseLinear:
					tFunc = EaseLinear;
					break;
				case TweenType.QuadEaseIn:
					tFunc = QuadEaseIn;
					break;
				case TweenType.QuadEaseInOut:
					tFunc = QuadEaseInOut;
					break;
				case TweenType.QuadEaseOut:
					tFunc = QuadEaseOut;
					break;
				case TweenType.StrongEaseIn:
					tFunc = StrongEaseIn;
					break;
				case TweenType.StrongEaseInOut:
					tFunc = StrongEaseInOut;
					break;
				case TweenType.StrongEaseOut:
					tFunc = StrongEaseOut;
					break;

			}

			Init(onUpdate, tFunc, start, end, time, toInt);
		}

		public SimpleTweenDouble(SimpleTweenDoubleUpdate onUpdate, TweenFunction tweenFunc, double start, double end, float time, bool toInt = false)
		{
			InstanceID = NextID++;
			Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		/// <summary>
		/// Only overwrites tweenValue: no OnUpdate is sent and the tween keeps running, so the next
		/// Update replaces the value.
		/// </summary>
		public void SetToEnd()
		{
			tweenValue = endValue;
		}

		public double endValue
		{
			get { return this.b + this.c; }
		}

		/// <summary>
		/// Same value as endValue, start plus change.
		/// </summary>
		public double finish
		{
			get { return this.b + this.c; }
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
			this.Active = false;
			OnFinish = null;
			OnUpdate = null;
			EnterFrameManager.Instance.Remove(this);
		}

		/// <summary>
		/// The pause count is left as it was, so a paused instance stays paused after Init.
		/// </summary>
		public void Init(SimpleTweenDoubleUpdate onUpdate, TweenFunction tweenFunc, double start, double end, float time, bool toInt = false)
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
			EnterFrameManager.Instance.Add(this, delegate(float timeElapsed) { Update(timeElapsed); });
			this.Active = true;
		}
		public void Update(float timeElapsed)
		{
			if (IgnoreFirstUpdate)
			{
				IgnoreFirstUpdate = false;
				return;
			}
			if (MaxTime != -1)
				timeElapsed = Math.Min(timeElapsed, MaxTime);
			if (this.paused > 0)
				return;
			if (!Active)
				return;
			t += timeElapsed;
			// Clamping lets the equality test below find completion, with the last value taken at
			// t = d.
			if (t >= d)
				t = d;
			double val = 0;
			// A zero duration evaluates at t=1, d=1, the completion value, with no division by
			// zero.
			val = thisTween(instant ? 1 : t, b, c, instant ? 1 : d);
			int val_int = (int)val;
			// The cast truncates toward zero: -2.7 becomes -2.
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
					Active = false;
					EnterFrameManager.Instance.Remove(this);
				}
				if (OnFinish != null)
					OnFinish();
			}
		}

		/// <summary>
		/// Start 10, end 20 gives c=10, so halfway yields 15.
		/// </summary>
		public static double EaseLinear(double t, double b, double c, double d)
		{
			return c * t / d + b;
		}
		// quadratic easing


		public static double QuadEaseIn(double t, double b, double c, double d)
		{
			double scale = c;
			return scale * (t /= d) * t + b;
		}

		public static double QuadEaseOut(double t, double b, double c, double d)
		{
			double scale = -c;
			return scale * (t /= d) * (t - 2) + b;
		}

		public static double QuadEaseInOut(double t, double b, double c, double d)
		{
			// The .5f literals are exactly 0.5, so mixing them with doubles changes no result; t
			// counts half-durations.
			if ((t /= d * .5f) < 1)
			{
				return c * .5f * t * t + b;
			}
			double halfScale = -c * .5f;
			return halfScale * (((t -= 1) * (t - 2)) - 1) + b;
		}

		// strong easing
		public static double StrongEaseIn(double t, double b, double c, double d)
		{
			// Fifth power of the fraction done, 3.125% of the change at halfway.
			double scale = c;
			return scale * (t /= d) * t * t * t * t + b;
		}

		public static double StrongEaseOut(double t, double b, double c, double d)
		{
			// Mirror of StrongEaseIn, 96.875% of the change at halfway.
			double scale = c;
			return scale * ((t = t / d - 1) * t * t * t * t + 1) + b;
		}

		public static double StrongEaseInOut(double t, double b, double c, double d)
		{
			// Quintic rise in the first half and its mirror in the second, meeting at c/2 halfway.
			if ((t /= d * .5f) < 1)
			{
				return c * .5f * t * t * t * t * t + b;
			}
			double halfScale = c * .5f;
			return halfScale * ((t -= 2) * t * t * t * t + 2) + b;
		}
	}
}
