using UnityEngine;
using System;

namespace Engine.Utilities
{
	/*
	 * Utility helper class for making an action once multiple other ways have finished... a simplified version of writing delegates to achieve a group action
	 */
	public class CountWaiter
	{
		/// <summary>
		/// In Simple mode the callback fires as soon as the count reaches zero. In WaitForGo it
		/// also waits for Go(), so waits can be registered before any of them completes.
		/// </summary>
		public enum CountWaiterMode {Simple, WaitForGo};
		Action callback = null;
		
		int count = 0;
		bool started = false;
		CountWaiterMode mode;

		public CountWaiter(CountWaiterMode mode = CountWaiterMode.Simple)
		{
			this.mode = mode;
		}
		
		public void Init(Action callback, CountWaiterMode mode)
		{
			this.mode = mode;
			this.callback = callback;
			count = 0;
			// Only Init resets the state, so the constructor alone leaves callback null and any
			// completion does nothing.
			started = (mode == CountWaiterMode.Simple);
		}
		
		public void Init(Action callback)
		{
			Init(callback, mode);
		}
		
		public void Wait()
		{
			count++;
		}

		public void WaitMany(int num)
		{
			count += num;
		}

		public void WaitDone()
		{
			count--;
			
			if(started)
			{
				CheckDone();
			}
		}
		
		void CheckDone()
		{
			// The callback is cleared before it is invoked, so it runs at most once per Init. Only
			// an exact zero triggers it; extra WaitDone calls make the count negative and it never
			// fires.
			if(count == 0)
			{
				var cb = callback;
				callback = null;
				if(cb != null)
				{
					cb();
				}
			}
		}
	
		public void Go()
		{
			started = true;
			CheckDone();
		}
	}
}
