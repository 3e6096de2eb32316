/*
 * Shows a dropdown of the buffs the player holds for one effect type, or a single centered message
 * when there are none or the type can't be used. Init stores its arguments and returns any
 * previous item boxes to the pool. It then either sizes the frame for the message, or takes one
 * pooled BuffsItemBox per buff and calls Layout. Each item box gets RemoveItem as its callback:
 * when an item runs out, the dropdown drops that buff from currentBuffs, rebuilds itself through
 * Init and calls PositionMenu with the stored tab. Show and Hide attach the box to, and detach it
 * from, the parent it was last shown in.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	class BuffsDropDownBox : Drawable
	{
		protected List<String> buffItemsGraphics;
		protected CrusadersGameController controller;
		protected UserData userData;
		protected Drawable buffMenu = new Drawable("BuffDropdown");
		protected Drawable containerArrow = new Drawable("UI_Tooltip_Arrow");		
		/// <summary>
		/// One reusable box for the empty message; Init detaches it on every call and adds it back
		/// only in the empty case.
		/// </summary>
		private BuffsItemBox emptyBuffItemBox = new BuffsItemBox();
		/// <summary>
		/// Boxes currently shown; each one came from buffPool and goes back to it in ClearBuffList.
		/// </summary>
		private List<BuffsItemBox> buffItems = new List<BuffsItemBox>();
		protected Drawable parentClip;
		/// <summary>
		/// Called with the stored tab after an item is removed, so the owner can place the resized
		/// menu again; may be left null.
		/// </summary>
		public Action<int> PositionMenu;
		protected int tab;
		protected string effectKey;
		protected List<BuffDef> currentBuffs;
		/// <summary>
		/// Maps an effect key to the phrase put into the empty-message text. Init reads it only
		/// when it shows that message, so an effect key missing here throws KeyNotFoundException
		/// there.
		/// </summary>
		protected Dictionary<String, String> keyDescriptions = new Dictionary<string, string>();
		protected HashSet<BuffDef> newBuffDefs;
		private ObjectPool<BuffsItemBox> buffPool = new ObjectPool<BuffsItemBox>();
	
		public BuffsDropDownBox()
		{					
			buffMenu.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			buffMenu.gotoAndStop(0);
			addChild(buffMenu);
			
			addChild(containerArrow);
			
			// Some entries are fixed strings and others come from the data set's text defines;
			// both seconds_worth keys share one description.
			keyDescriptions["global_click_damage_multiplier_add"] = "Click Damage Buffs";
			keyDescriptions["global_click_damage_dps_percent"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_click_damage_dps_desc");
			keyDescriptions["critical_click_chance"] = "Critical Click Change Buffs";
			keyDescriptions["critical_click_damage_multiplier"] = "Critical Click Multiplier Buffs";
			keyDescriptions["global_dps_multiplier_mult"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_dps_desc");
			keyDescriptions["gold_multiplier_mult"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_gold_mult_desc");
			keyDescriptions["seconds_worth_of_gold"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_warps_desc");
			keyDescriptions["seconds_worth_of_rewards"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_warps_desc");
			keyDescriptions["increase_monster_spawn_time_mult"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_spawn_speed_desc");
			keyDescriptions["critical_click_chance_damage_mult"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_crit_desc");
			keyDescriptions["dps_to_all_monsters"] = CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_type_splash_dps_desc");														
		}
		
		/// <summary>
		/// Remembers the parent so Hide can later remove the box from the same drawable.
		/// </summary>
		public void Show(Drawable parentClip)
		{
			this.parentClip = parentClip;
			parentClip.addChild(this);
		}
		
		/// <summary>
		/// The parameter is not used; removal goes through the parent from the last Show and does
		/// nothing if Show was never called.
		/// </summary>
		public void Hide(Drawable c = null)
		{
			if(parentClip != null)
			{
				parentClip.removeChild(this);
			}
		}

		/// <summary>
		/// Safe to call again on the same instance: each call first returns the old item boxes to
		/// the pool, so the dropdown shows exactly the list passed in. The callback parameter is
		/// not used in this class.
		/// </summary>
		public virtual void Init(List<BuffDef> currentBuffs, CrusadersGameController controller, UserData userData, int tab, String effectKey, HashSet<BuffDef> newBuffDefs, Action<BuffDef> BuffButtonPressedCallback = null)
		{
			this.controller = controller;
			this.userData = userData;
			this.tab = tab;
			this.effectKey = effectKey;
			this.newBuffDefs = newBuffDefs;
			
			this.currentBuffs = currentBuffs;
			
			ClearBuffList();
			
			removeChild(emptyBuffItemBox);
			
			bool foundSomethingToShow = currentBuffs.Count > 0;
			// The message replaces the list when the list is empty or the buff handler refuses
			// this effect type; a refusal decides which message key is used.
			bool canUseBuff = userData.BuffHandler.CanUseBuffType(effectKey); 
			if(!foundSomethingToShow || !canUseBuff)
			{
				buffMenu.Width = 330;
				buffMenu.Height = 80;
				
				// Example: a width of 330 puts the arrow at X 165. The frame's top then sits 4
				// above the arrow's vertical midpoint.
				containerArrow.X = buffMenu.Width / 2;
				containerArrow.Y = 10;
				
				buffMenu.Y = containerArrow.Y + containerArrow.Height / 2 - 4;
												
				string emptyText = "buff_inventory_dropdown_item_none_available";
				
				if(!canUseBuff)
					emptyText = "buff_inventory_dropdown_item_cant_use";
					
				// The message is centered in the 330 by 80 frame, with this effect's description
				// put into the text.
				emptyBuffItemBox.InitEmpty(buffMenu.Width, buffMenu.Height, keyDescriptions[effectKey], emptyText);
				addChild(emptyBuffItemBox);
			}
			else
			{	 
				for(int i=0; i < currentBuffs.Count; i++)
				{
					BuffsItemBox b = buffPool.GetNextObject();
					
					// Flags the entry for a new-item star when this buff is in the set passed to
					// Init.
					bool hasNew = this.newBuffDefs.Contains(currentBuffs[i]);
					
					b.Init(currentBuffs[i], controller, userData, RemoveItem, hasNew); 
					
					addChild(b);
					
					buffItems.Add(b);
				}
				
				Layout();
			}
			
		}
		
		/// <summary>
		/// Stacks items 35 apart, starting at Y 25 and X 10. The frame height is the final running
		/// position, but at least 80. Example: three items sit at 25, 60 and 95 and leave
		/// runningPos at 130, so the frame is 130 high; one item leaves 60, which is raised to 80.
		/// The width comes from the last item's larger of Width and BoxWidth, and stays 200 when
		/// there are no items.
		/// </summary>
		public virtual void Layout()
		{
			float maxWidth = 200;
			float runningPos = 25;
			foreach(BuffsItemBox b in buffItems)
			{
				b.X = 10;
				b.Y = runningPos;
				
				runningPos += 35;
				
				maxWidth = Math.Max(b.Width, b.BoxWidth);			
			}
			
			buffMenu.Width = maxWidth;			
			buffMenu.Height = runningPos < 80 ? 80 : runningPos;
			
			containerArrow.X = buffMenu.Width / 2;
			containerArrow.Y = 10;
			
			buffMenu.Y = containerArrow.Y + containerArrow.Height / 2 - 4;		
		}
		
		/// <summary>
		/// Called by an item box when its buff runs out. Rebuilding through Init returns every box
		/// to the pool, including the caller, and recreates the rest; no callback is passed, so
		/// Init gets null.
		/// </summary>
		protected void RemoveItem(BuffsItemBox itemBox)
		{
			currentBuffs.Remove(itemBox.Def);
			Init(currentBuffs, controller, userData, tab, effectKey, newBuffDefs);
			
			if(PositionMenu != null)
				PositionMenu(tab);
		}
		
		/// <summary>
		/// Returns each box to the pool before detaching it, then empties the list so the next Init
		/// starts with no items.
		/// </summary>
		public virtual void ClearBuffList()
		{			
			foreach(BuffsItemBox i in buffItems)
			{
				buffPool.ReturnObject(i);
				removeChild(i);
			}
			buffItems.Clear();
		}
	}
}
