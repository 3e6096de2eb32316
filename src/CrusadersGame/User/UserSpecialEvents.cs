/*
 * Holds the user's special event handlers. They are built once from "event_details", and later
 * reads only reset token timers. Events can be looked up by ID and instance, and the active event
 * is chosen with a preference for events holding a token. Per-frame updates are forwarded to every
 * event, the list is cut to mini events before the first reset, and event state is gathered for
 * saving. A dataChanged flag controls whether partial saves include events, and SaveFinished
 * clears it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame;
using CrusadersGame.Defs;
using Engine.Utilities;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Dialogs;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.User
{
	public class UserSpecialEvents : UserDataHandler
	{
		bool dataChanged;
		protected uint readTime;
		
		public UserSpecialEvents(UserData parentUser) : base(parentUser) { }

		public bool Active = true;
		
		protected List<SpecialEventHandler> events = new List<SpecialEventHandler>();
		public List<SpecialEventHandler> Events { get { return events; } }
		
		public bool DataChanged { get { return dataChanged; } }
		
		/// <summary>
		/// With instance -1, returns the matching event with the highest EventInstance; otherwise
		/// it returns the exact instance, or null when none matches.
		/// </summary>
		public SpecialEventHandler GetEvent(int eventId, int eventInstance = -1)
		{
			SpecialEventHandler item = null;
			for (int i = 0; i < events.Count; i++)
			{
				if (events[i].EventID == eventId)
				{
					if (eventInstance == -1)
					{
						if (item == null || events[i].EventInstance > item.EventInstance)
						{
							item = events[i];
						}	
					}
					else if (events[i].EventInstance == eventInstance)
					{
						return events[i];
					}
				}
			}
			return item;
		}

		public SpecialEventHandler GetActiveEvent()
		{
			// Moves events that have a token ahead of those without, so the first active event
			// found prefers token holders; this reorders the shared list in place, and List.Sort
			// does not keep order within each group.
			events.Sort((a, b)=>
			{
				int aLocked = (a.EventToken != null ? 0 : 1);
				int bLocked = (b.EventToken != null ? 0 : 1);
				return aLocked - bLocked;
			});
			
			for(int i = 0; i < events.Count; i++)
			{
				if(events[i].Active)
				{
					return events[i];
				}
			}
			return null;
		}
		
		public HashSet<int> GetActiveEventIds()
		{
			var result = new HashSet<int>();
			for(int i = 0; i < events.Count; i++)
			{
				if(events[i].Active)
				{
					result.Add(events[i].EventID);
				}
			}
			return result;
		}
		
		public override void Update(float timeElapsed, bool isPaused)
		{
			for (int i = 0; i < events.Count; i++)
				events[i].Update(timeElapsed);
		}
		
	#region Read Data

		public void SetReadTime(uint readTime)
		{
			this.readTime = readTime;
		}

		public override void ReadData(Dictionary<string, object> details)
		{
			// Once events exist, a later read does not rebuild them; it only zeroes the token
			// timer of each event that holds a token, then returns.
			if (events.Count > 0)
			{
				for (int i = 0; i < events.Count; i++)
				{
					if (events[i].EventToken != null)
					{
						events[i].SetTokenTimer(0L);
					}
				}
				return;
			}
			events.Clear();
			List<Dictionary<string, object>> tempEvents = SafeRead.ListDictStrObj(details, "event_details");
			// The read time is stamped before any handler is built, so every handler gets the same
			// read time.
			SetReadTime(Utils.NowTime());
			for (int i = 0; i < tempEvents.Count; i++)
			{
				SpecialEventHandler handler = new SpecialEventHandler(parentUser.ActiveCampaignData, tempEvents[i], readTime);

				events.Add(handler);
			}

		}

		public override void InitActive(CrusadersGameController controller)
		{
			base.InitActive(controller);
			// Before the first reset, only mini events are kept; replacing the list also drops the
			// others from lookups, updates and saves.
			if (parentUser.StatHandler.Resets == 0)
			{
				events = events.Where(e => e.IsMiniEvent).ToList();
			}
			foreach (SpecialEventHandler item in events)
			{
				item.InitActive(controller);
			}
		}

		public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
		{
			// A partial save leaves events out unless something marked them as changed.
			if (!includeAllData && !dataChanged)
				return;
			
			List<Dictionary<string, object>> saveData = new List<Dictionary<string, object>>();
			for (int i = 0; i < events.Count; i++)
			{
				saveData.Add(events[i].GetSaveData());
			}
			// Dictionary.Add throws if allData already holds an "events" key.
			allData.Add("events", saveData);
		}

		public override void SaveFinished(Dictionary<string, object> details)
		{
			dataChanged = false;
		}

		public override void ResetActive(CrusadersGameController controller)
		{

			// Stops each event but keeps it in the list, so its saved state and lookups stay
			// available.
			foreach (SpecialEventHandler item in events)
			{
				item.StopActiveEvent();
			}
		}

		#endregion
	}
}
