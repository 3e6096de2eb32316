/*
 * Keeps one shared registry of objects and their GUI callbacks, which GUIEvent runs together. Add
 * and Remove only queue changes. GUIEvent applies those changes, removals first and then
 * additions, before calling every registered callback. This lets callbacks add or remove entries
 * without altering the table while it is being enumerated.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace Engine.Display
{
	public delegate void GUIUpdate();

	public class GUIManager
	{
        // Properly Lock the Singelton in a threaded sense
        private static volatile GUIManager _instance;
        private static object _lock;

        static GUIManager()
        {
            _lock = new object();
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists yet.
        /// </summary>
        public static GUIManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new GUIManager();
                        }
                    }
                }
                return _instance;
            }
        }

		/// <summary>
		/// Maps each registered object to its callback; adding the same object again through the
		/// queue replaces its callback.
		/// </summary>
		private Hashtable d = new Hashtable();
		/// <summary>
		/// addQue and addQueFuncs are parallel lists kept at matching indices.
		/// </summary>
		private List<object> addQue = new List<object>();
		private List<GUIUpdate> addQueFuncs = new List<GUIUpdate>();
		private List<object> removeQue = new List<object>();

		bool midUpdate = false;

		public int LastItemsUpdated = 0;
		public float LastTimeUpdated = 0f;

		private GUIManager ()
		{
		}

		public void Add(object obj, GUIUpdate func)
		{
			// Adding an object that is queued for removal only cancels the removal; the new func
			// is not stored, so the old callback stays.
			if(removeQue.Contains(obj))
			{
				removeQue.Remove(obj);
				return;
			}

			addQue.Add(obj);
			addQueFuncs.Add(func);
		}

		public void Remove(object obj)
		{
			// Removing an object that is still queued for adding drops it and its func from both
			// parallel lists at the same index.
			if (addQue.Contains(obj))
            {
                int index = addQue.IndexOf(obj);
                addQue.RemoveAt(index);
                addQueFuncs.RemoveAt(index);

				return;
            }

			removeQue.Add(obj);

		}

		public void GUIEvent()
		{
			while(removeQue.Count > 0)
			{
				d.Remove(removeQue[0]);
				removeQue.RemoveAt(0);
			}

			while(addQue.Count > 0) {
				d[addQue[0]] = addQueFuncs[0];
				addQue.RemoveAt(0);
				addQueFuncs.RemoveAt(0);
			}

			midUpdate = true;

			LastItemsUpdated = 0;
			foreach (DictionaryEntry de in d)
            {
				GUIUpdate func = (GUIUpdate)d[de.Key];
				func();

				++LastItemsUpdated;
            }

			midUpdate = false;
		}
    }
}
