namespace Engine.Core
{
	using System.Collections.Generic;

	/// <summary>
	/// Calls every registered object's callback once per frame with the seconds elapsed. Objects
	/// are keyed: adding one again replaces its callback. Callbacks run in the order their objects
	/// were first added; an object added during a frame first runs on the next frame, and one
	/// removed during a frame is not called again.
	/// </summary>
	public class EnterFrameManager
	{
		private static volatile EnterFrameManager _instance;
		private static object _lock = new object();

		private Dictionary<object, EnterFrameUpdate> updates = new Dictionary<object, EnterFrameUpdate>();
		private List<object> order = new List<object>();
		private List<object> running = new List<object>();

		private EnterFrameManager()
		{
		}

		public static EnterFrameManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new EnterFrameManager();
						}
					}
				}

				return _instance;
			}
		}

		public void Add(object obj, EnterFrameUpdate func)
		{
			if (!updates.ContainsKey(obj))
			{
				order.Add(obj);
			}
			updates[obj] = func;
		}

		public void Remove(object obj)
		{
			if (updates.Remove(obj))
			{
				order.Remove(obj);
			}
		}

		public void Update(float timeElapsed)
		{
			running.Clear();
			running.AddRange(order);

			for (int i = 0; i < running.Count; i++)
			{
				EnterFrameUpdate func;
				if (updates.TryGetValue(running[i], out func))
				{
					func(timeElapsed);
				}
			}
		}
	}
}
