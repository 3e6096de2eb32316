/*
 * Arranges the active buff boxes in the top bar, grouped by a type derived from each buff's effect
 * key. Each group is a column extending leftward, with its boxes stacked inside it. Init rebuilds
 * everything from the user's active buffs and subscribes to buff events. The activation, cooldown
 * and expiry events then add, refresh and remove boxes. Boxes are taken from a pool and returned
 * to it, and fake boxes can be added per type for things that have no BuffDef.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class ActiveBuffsBar : Drawable
	{
		private UserData userData;
		private CrusadersGameController controller;
		/// <summary>
		/// Maps each group type to its boxes. A group is removed once it is empty, so the key count
		/// equals the number of columns.
		/// </summary>
		Dictionary<string, List<ActiveBuffBox>> buffBoxes = new Dictionary<string, List<ActiveBuffBox>>();


		/// <summary>
		/// Prevents subscribing twice, and lets Clear unsubscribe only when a subscription exists.
		/// </summary>
		bool eventsAdded;
		ObjectPool<ActiveBuffBox> activeBuffBoxPool = new ObjectPool<ActiveBuffBox>();
		private int index;


		public ActiveBuffsBar()
		{
		}

		public Vector2 GetBuffTargetPosition(BuffDef def)
		{
			foreach(var key in buffBoxes.Keys)
			{
				foreach(var box in buffBoxes[key])
				{
					// Boxes without a def, the fake ones, are skipped.
					if(box.Def != null && box.Def.ID == def.ID)
					{
						return new Vector2(box.ScreenRect.xMin + box.ScreenRect.width/2, box.ScreenRect.yMin + box.ScreenRect.height/2);
					}
				}
			}
			// When no box shows the buff, the local point is x = 25 - 50 * group count. With two
			// groups that is -75, which is 25 units into the column at -100 that a new group would
			// take under Layout.
			VectorD pos = LocalToGlobal(new VectorD(25 + buffBoxes.Count * -50, 25));
			return new Vector2((float)pos.x, (float)pos.y);
		}

		public Vector2 GetBuffTargetPosition(string key)
		{
			if(buffBoxes.ContainsKey(key))
			{
				foreach(var box in buffBoxes[key])
					{
						// Returns the centre of the group's first box.
						return new Vector2(box.ScreenRect.xMin + box.ScreenRect.width/2, box.ScreenRect.yMin + box.ScreenRect.height/2);
					}
			}
			VectorD pos = LocalToGlobal(new VectorD(25 + buffBoxes.Count * -50, 25));
			return new Vector2((float)pos.x, (float)pos.y);
		}

		public void Init( UserData userData, CrusadersGameController controller )
		{
			this.userData = userData;
			this.controller = controller;
			// Clear runs after userData is set because it unsubscribes from that user's
			// dispatcher.
			Clear();

			List<BuffDef> activeBuffs = userData.BuffHandler.ActiveBuffs;
			foreach( BuffDef buff in activeBuffs )
			{
				if( !buff.ShowOnActiveBuffDisplay ) { continue; }

				var buffType = GetBuffType( buff );
				if( !buffBoxes.ContainsKey( buffType ) ) { buffBoxes.Add( buffType, new List<ActiveBuffBox>() ); }
				ActiveBuffBox newBuffBox = activeBuffBoxPool.GetNextObject();
				newBuffBox.Init( buff, controller, RemoveBuff );
				newBuffBox.buffBoxClicked = BuffBoxClicked;
				buffBoxes[buffType].Add( newBuffBox );
				addChild( newBuffBox );
			}
			Layout();
			SetListeners();
		}

		public void SetListeners()
		{
			if( !eventsAdded )
			{
				userData.EventDispatcher.BuffActivated += BuffActivatedEvent;
				userData.EventDispatcher.BuffCooldown += BuffCooldownEvent;
				userData.EventDispatcher.BuffExpired += BuffExpiredEvent;
				eventsAdded = true;
			}
		}

		public void Clear()
		{
			foreach( List<ActiveBuffBox> buffs in buffBoxes.Values )
			{
				foreach( ActiveBuffBox box in buffs )
				{
					removeChild( box );
					activeBuffBoxPool.ReturnObject( box );
				}
			}
			buffBoxes.Clear();
			if( eventsAdded )
			{
				userData.EventDispatcher.BuffActivated -= BuffActivatedEvent;
				userData.EventDispatcher.BuffCooldown -= BuffCooldownEvent;
				userData.EventDispatcher.BuffExpired -= BuffExpiredEvent;
				eventsAdded = false;
			}
		}

		void BuffExpiredEvent( UserData e )
		{
			foreach( List<ActiveBuffBox> buffs in buffBoxes.Values )
			{
				foreach( ActiveBuffBox box in buffs )
				{
					// Only the first expired box is removed per event. Returning at once also
					// stops enumeration over lists that RemoveBuff has just changed.
					if( box.Def != null && box.Def.RemainingTime <= 0 )
					{
						RemoveBuff( box );
						return;
					}
				}
			}
		}

		void BuffCooldownEvent( UserData e )
		{
			foreach( List<ActiveBuffBox> buffs in buffBoxes.Values )
			{
				foreach( ActiveBuffBox box in buffs )
				{
					box.Update();
				}
			}
		}

		void BuffActivatedEvent( UserData e, BuffDef def )
		{
			if( !def.ShowOnActiveBuffDisplay ) { return; }
			var buffType = GetBuffType( def );
			if( !buffBoxes.ContainsKey( buffType ) ) { buffBoxes.Add( buffType, new List<ActiveBuffBox>() ); }
			// A buff already shown under the same name is not added again, but Layout still runs.
			var newBuffBox = buffBoxes[buffType].Find(buff => buff.BuffName.Equals(def.Name));
			if(newBuffBox == null)
			{
				var box = activeBuffBoxPool.GetNextObject();
				box.Init( def, controller, RemoveBuff );
				box.buffBoxClicked = BuffBoxClicked;
				buffBoxes[buffType].Add( box );
				addChild( box );
			}
			Layout();
		}

		public ActiveBuffBox AddFakeBuffBox(string type)
		{
			if( !buffBoxes.ContainsKey( type ) ) { buffBoxes.Add( type, new List<ActiveBuffBox>() ); }
			ActiveBuffBox newBuffBox = null;
			// This method keeps at most one fake box per type: an existing first box is reused and
			// relabelled.
			if(buffBoxes[type].Count == 0)
			{
				newBuffBox = activeBuffBoxPool.GetNextObject();
				buffBoxes[type].Add(newBuffBox);
				newBuffBox.buffBoxClicked = BuffBoxClicked;
			}
			else
			{
				newBuffBox = buffBoxes[type][0];
			}

			newBuffBox.FakeBuffType = type;
			addChild(newBuffBox);
			Layout();
			return buffBoxes[type][0];
		}

		void BuffBoxClicked(float x, float y)
		{
			if(UISettings.LargeBuffDialog)
			{
				GameDialogs.Instance.ShowBuffDetailsDialog(controller, buffBoxes, x,y);
			}
		}

		string GetBuffType( BuffDef def )
		{
			// Buffs whose effect key is null or not listed fall into the empty-string group.
			string effectKey = CrusadersUtils.EffectKey( def.CurrentEffectString );
			if( effectKey != null )
			{
				switch( effectKey )
				{
					case "dps_to_all_monsters":
					case "global_dps_multiplier_add":
					case "global_dps_multiplier_mult":
					case "target_hero_dps_multiplier_mult":
						return "dps";
					case "base_click_damage":
					case "global_click_damage_dps_percent":
					case "global_click_damage_multiplier_add":
					case "critical_click_chance":
					case "critical_click_damage_multiplier":
					case "critical_click_chance_damage_mult":
						return "click";
					case "increase_monster_spawn_time_mult":
						return "critical";
					case "gold_multiplier_add":
					case "gold_multiplier_mult":
					case "gold_clicks_percent":
						return "gold";
				}
			}

			return string.Empty;
		}

		public void RemoveBuff( ActiveBuffBox buffBox )
		{
			removeChild( buffBox );

			string buffType = string.Empty;
			if( buffBox.Def != null )
			{
				buffType = GetBuffType( buffBox.Def );
			}
			else
			{
				buffType = buffBox.FakeBuffType;
			}
			// The box's group must exist here, because the indexer throws for a missing key.
			var buffs = buffBoxes[buffType];

			activeBuffBoxPool.ReturnObject( buffBox );
			buffs.Remove( buffBox );
			
			// Dropping an empty group lets Layout close the gap among the columns.
			if( buffs.Count == 0 )
			{
				buffBoxes.Remove( buffType );
			}
			Layout();
		}

		public object GameDialog { get; private set; }

		public void Layout()
		{
			// Each group becomes a column at X = -50 * index, in dictionary enumeration order, and
			// its boxes sit 20 apart vertically; the third box of the second group lands at (-50,
			// 40).
			index = 0;
			foreach(string key in buffBoxes.Keys)
			{
				int y = 0;
				foreach(ActiveBuffBox buffBox in buffBoxes[key])
				{
					buffBox.X = -(index * 50);
					buffBox.Y = y;
					y += 20;
				}
				index++;
			}
		}
	}
}
