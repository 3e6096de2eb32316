using System.Collections.Generic;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Keeps the active effect handlers of a persistent owner (a formation ability effect, a
	/// talent), at most one of each type, until the owner removes them all.
	/// </summary>
	public class ActiveEffectHandlerSource
	{
		private List<ActiveEffectHandler> handlers = new List<ActiveEffectHandler>();

		public T GetActiveEffectHandler<T>(CrusadersGameController controller, bool createIfNotFound = true) where T : ActiveEffectHandler, new()
		{
			T ret = GetExistingActiveEffectHandler<T>();
			if (ret == null && createIfNotFound)
			{
				ret = new T();
				ret.Setup(controller);
				handlers.Add(ret);
			}
			return ret;
		}

		public T GetExistingActiveEffectHandler<T>() where T : ActiveEffectHandler
		{
			foreach (ActiveEffectHandler handler in handlers)
			{
				if (handler is T)
				{
					return (T)handler;
				}
			}
			return null;
		}

		/// <summary>
		/// Forgets the first handler of type T without calling its Remove.
		/// </summary>
		public void RemoveActiveEffectHandler<T>() where T : ActiveEffectHandler
		{
			for (int idx = 0; idx < handlers.Count; ++idx)
			{
				if (handlers[idx] is T)
				{
					handlers.RemoveAt(idx);
					break;
				}
			}
		}

		/// <summary>
		/// Switches every handler off and forgets it.
		/// </summary>
		public void RemoveActiveEffectHandlers()
		{
			foreach (ActiveEffectHandler handler in handlers)
			{
				handler.Remove();
			}
			handlers.Clear();
		}
	}
}
