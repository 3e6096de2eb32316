/*
 * Two countdown helpers. SimpleTimeRemaining stores an absolute expiry from Utils.GetTimer and
 * reports the whole seconds left. SimpleTimer counts down a float on each EnterFrameManager tick,
 * sends changes in the rounded-up seconds to OnSecondsChanged, and calls OnFinish when it reaches
 * zero, restarting first if it loops.
 */
using Engine.Core;
using System;
using System.Collections.Generic;
namespace Engine.Utilities
{
	public class SimpleTimeRemaining
	{
		private long expireTimeMS;
		public int InitialSecondsRemaining;

		public SimpleTimeRemaining(int seconds = 0)
		{
			TimeRemaining = seconds;
		}

		public int TimeRemaining
		{
			get
			{
				// Integer division floors, so 2500 ms left reads 2; past expiry it reads 0.
				return (int)Math.Max(0, (expireTimeMS - Utils.GetTimer()) / 1000);
			}
			set
			{
				InitialSecondsRemaining = value;
				expireTimeMS = Utils.GetTimer() + value * 1000;
			}
		}

		public long BaseTime
		{
			// Sets the expiry relative to a given timestamp instead of now, reusing the seconds
			// last assigned.
			set { expireTimeMS = value + (InitialSecondsRemaining*1000); }
		}
	}

	public delegate void SimpleTimerTick();

	public class SimpleTimer
	{
		private bool hasTime = false;
		private float t;
		private int tSeconds;
		public bool Active = false;
		public SimpleTimerTick OnFinish;
		public Action<int> OnSecondsChanged;
		private float duration;
		/// <summary>
		/// Start sets it, so the first Update after starting does not count down.
		/// </summary>
		public bool IgnoreFirstUpdate = true;
        protected bool loop = false;
		private int pauseCount = 0;
		public SimpleTimer()
		{
		}

		public SimpleTimer(float time, SimpleTimerTick callback, bool loop = false)
		{
			Start(time, callback, loop);
		}

		public float TimeLeft
		{
			get { return t; }
		}

		public void Start(float time, SimpleTimerTick callback, bool loop = false)
		{
			hasTime = true;
            this.loop = loop;
			OnFinish = callback;

			this.duration = time;
			pauseCount = 0;
			this.t = time;
			SetTSeconds();
			EnterFrameManager.Instance.Add(this, delegate(float t) { Update(t); });
			Active = true;
			IgnoreFirstUpdate = true;
		}

		/// <summary>
		/// Rounds up, so 2.3 s left reports 3; the callback fires only when that number changes.
		/// </summary>
		private void SetTSeconds()
		{
			int oldTSeconds = tSeconds;
			tSeconds = Math.Max(0, (int)Math.Ceiling(t));
			if (oldTSeconds != tSeconds && OnSecondsChanged != null)
			{
				OnSecondsChanged(tSeconds);
			}
		}

		public void Stop()
		{
			if (!Active)
				return;
			EnterFrameManager.Instance.Remove(this);
			Active = false;
			OnFinish = null;
		}

		public bool Paused
		{
			get { return pauseCount > 0; }
		}

		/// <summary>
		/// Pauses nest: only the first unregisters, and Resume must be called as many times before
		/// the timer registers again.
		/// </summary>
		public void Pause()
		{
			if (!Active)
				return;

			this.pauseCount++;
			if (pauseCount == 1)
			{
				EnterFrameManager.Instance.Remove(this);
			}
		}

		public void Resume()
		{
			if (this.pauseCount == 0 || hasTime == false)
				return;
			this.pauseCount--;
			if (pauseCount == 0)
			{
				EnterFrameManager.Instance.Add(this, delegate(float t) { Update(t); });
			}
		}

		public void SetTime(float t)
		{
			this.t = t;
			SetTSeconds();
		}

		public void AddTime(float a)
		{
			this.t += a;
			SetTSeconds();
		}

		public void Update(float timeElapsed)
		{
			if (IgnoreFirstUpdate)
			{
				IgnoreFirstUpdate = false;
				return;
			}
			if (!Active)
				return;
			if (Paused)
				return;
			t -= timeElapsed;
			SetTSeconds();
			if (t <= 0)
			{
				if (loop)
				{
					// Adding the duration keeps the overshoot: t of -0.1 with duration 5 becomes
					// 4.9.
					t += duration;
					SetTSeconds();
				}
				else
				{
					t = 0;
					SetTSeconds();
					Active = false;
					EnterFrameManager.Instance.Remove(this);
				}
				// OnFinish runs after the timer is unregistered, so calling Start from it begins a
				// new run.
				if (OnFinish != null)
					OnFinish();
			}
		}
	}
}
