using System;
using System.Collections.Generic;

namespace Engine.Utilities
{
	/// <summary>
	/// Hands out returned objects again before making new ones. A reused object comes back as it
	/// was returned; callers reset what they need.
	/// </summary>
	public class ObjectPool<T> where T : new()
	{
		private Stack<T> available = new Stack<T>();

		public T GetNextObject()
		{
			if (available.Count > 0)
				return available.Pop();
			return new T();
		}

		/// <summary>
		/// An object returned twice would be handed out twice, so it is kept only once.
		/// </summary>
		public void ReturnObject(T obj)
		{
			if (obj != null && !available.Contains(obj))
				available.Push(obj);
		}
	}

	/// <summary>
	/// The same pool for objects whose constructor takes one argument. The argument is used only
	/// when a new object has to be made.
	/// </summary>
	public class ObjectPool<T, TArg>
	{
		private Stack<T> available = new Stack<T>();

		public T GetNextObject(TArg arg)
		{
			if (available.Count > 0)
				return available.Pop();
			return (T)Activator.CreateInstance(typeof(T), new object[] { arg });
		}

		public void ReturnObject(T obj)
		{
			if (obj != null && !available.Contains(obj))
				available.Push(obj);
		}
	}
}
