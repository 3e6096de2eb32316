using System.Collections.Generic;

namespace Engine.Utilities
{
	/// <summary>
	/// Plays a list of SimpleTween segments one after the other on one value, optionally looping
	/// back to the first segment after the last.
	/// </summary>
	public class MultiTween
	{
		private class Segment
		{
			public SimpleTween.TweenType Type;
			public float Start;
			public float End;
			public float Time;
			public bool ToInt;
		}

		private List<Segment> segments = new List<Segment>();
		private SimpleTween current;
		private int index;
		private int paused;
		private bool active;

		public SimpleTweenFinish OnFinish;
		public SimpleTweenUpdate OnUpdate;
		public bool Loop;
		public float TweenValue;

		public MultiTween(SimpleTweenFinish onFinish, SimpleTweenUpdate onUpdate)
		{
			OnFinish = onFinish;
			OnUpdate = onUpdate;
		}

		public bool Active
		{
			get { return active; }
		}

		public void AddSimpleTween(SimpleTween.TweenType type, float start, float end, float time, bool toInt = false)
		{
			segments.Add(new Segment { Type = type, Start = start, End = end, Time = time, ToInt = toInt });
		}

		/// <summary>
		/// Stops and drops every segment; the callbacks stay.
		/// </summary>
		public void Clear()
		{
			StopCurrent();
			active = false;
			segments.Clear();
		}

		/// <summary>
		/// Starts from the first segment. TweenValue is its start value right away.
		/// </summary>
		public void Start()
		{
			StopCurrent();
			paused = 0;
			if (segments.Count == 0)
				return;
			active = true;
			StartSegment(0);
		}

		/// <summary>
		/// Like SimpleTween.Stop, this also drops both callbacks.
		/// </summary>
		public void Stop()
		{
			StopCurrent();
			active = false;
			OnFinish = null;
			OnUpdate = null;
		}

		public void Pause()
		{
			paused++;
			if (current != null)
				current.Pause();
		}

		public void Resume()
		{
			if (paused == 0)
				return;
			paused--;
			if (current != null)
				current.Resume();
		}

		public void ForceUpdateCall()
		{
			if (active && OnUpdate != null)
				OnUpdate(TweenValue);
		}

		private void StartSegment(int i)
		{
			index = i;
			Segment s = segments[i];
			TweenValue = s.Start;
			current = new SimpleTween(SegmentUpdate, s.Type, s.Start, s.End, s.Time, s.ToInt);
			current.OnFinish = SegmentFinished;
			for (int p = 0; p < paused; p++)
				current.Pause();
		}

		private void StopCurrent()
		{
			if (current != null)
			{
				current.Stop();
				current = null;
			}
		}

		private void SegmentUpdate(float value)
		{
			TweenValue = value;
			if (OnUpdate != null)
				OnUpdate(value);
		}

		private void SegmentFinished()
		{
			current = null;
			if (index + 1 < segments.Count)
			{
				StartSegment(index + 1);
				return;
			}
			if (Loop)
			{
				StartSegment(0);
				return;
			}
			active = false;
			if (OnFinish != null)
				OnFinish();
		}
	}
}
