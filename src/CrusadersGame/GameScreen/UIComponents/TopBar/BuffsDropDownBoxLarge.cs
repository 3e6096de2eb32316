/*
 * Variant of the buff dropdown that lays buffs out as a two-column grid of large item boxes, with
 * no frame or arrow attached, and passes a use-button callback to each item. It overrides Init,
 * ClearBuffList and Layout. It keeps the base RemoveItem, keyDescriptions and PositionMenu, so
 * removing an item still rebuilds through this Init.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Display;
using UnityEngine;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	class BuffsDropDownBoxLarge : BuffsDropDownBox
	{
		public BuffsDropDownBoxLarge()
		{
			// The base constructor has already added the frame and arrow; removing them leaves
			// only the item boxes or the empty message as children.
			removeChild(buffMenu);
			removeChild(containerArrow);
		}
		
		private List<BuffsItemBoxLarge> buffItemsLarge = new List<BuffsItemBoxLarge>();
		
		private Drawable background = new Drawable();
		
		/// <summary>
		/// Hides the base field with a large box, so this Init shows and removes the large empty
		/// message rather than the base one.
		/// </summary>
		private BuffsItemBox emptyBuffItemBox = new BuffsItemBoxLarge();
		
		private ObjectPool<BuffsItemBoxLarge> buffLargePool = new ObjectPool<BuffsItemBoxLarge>();
		
		public override void Init(List<BuffDef> currentBuffs, CrusadersGameController controller, UserData userData, int tab, String effectKey, HashSet<BuffDef> newBuffDefs, Action<BuffDef> BuffButtonPressedCallback = null)
		{
			this.newBuffDefs = newBuffDefs;
			this.controller = controller;
			this.userData = userData;
			this.tab = tab;
			this.effectKey = effectKey;
			
			
			this.currentBuffs = currentBuffs;

			ClearBuffList();
			
			removeChild(emptyBuffItemBox);
			
			bool foundSomethingToShow = currentBuffs.Count > 0;
			bool canUseBuff = userData.BuffHandler.CanUseBuffType(effectKey);
			if(!foundSomethingToShow || !canUseBuff)
			{
				buffMenu.Width = 200;
				buffMenu.Height = 80;
				
				containerArrow.X = buffMenu.Width / 2;
				containerArrow.Y = 10;
				
				buffMenu.Y = containerArrow.Y + containerArrow.Height / 2 - 4;
				
				string emptyText = "buff_inventory_dropdown_item_none_available";
				
				if(!canUseBuff)
					emptyText = "buff_inventory_dropdown_item_cant_use";
					
				// The empty message is centered in an 800 by 290 area, not in the frame.
				emptyBuffItemBox.InitEmpty(800, 290, keyDescriptions[effectKey], emptyText);
				addChild(emptyBuffItemBox);
			}
			else
			{				
				for(int i=0; i < currentBuffs.Count; i++)
				{					
					BuffsItemBoxLarge b = buffLargePool.GetNextObject();
					
					bool hasNew = this.newBuffDefs.Contains(currentBuffs[i]);
					
					b.Init(currentBuffs[i], controller, userData, RemoveItem, hasNew);
					// Assigned on every rebuild, since pooled boxes keep whatever callback they
					// last received.
					b.UseButtonPressed = BuffButtonPressedCallback;
					addChild(b);
					
					buffItemsLarge.Add(b);
				}
				
				Layout();
			}
		}
		
		public override void ClearBuffList()
		{			
			foreach(BuffsItemBoxLarge i in buffItemsLarge)
			{
				buffLargePool.ReturnObject(i);
				removeChild(i);
			}
			buffItemsLarge.Clear();
		}
		
		/// <summary>
		/// Even indices go in column 0 and odd ones in column 1; the row is i / 2. Example: index 3
		/// gets X = width + 25 and Y = height + 15, using that item's own size.
		/// </summary>
		public override void Layout()
		{						
			for(int i=0; i < buffItemsLarge.Count; i++)
			{
				buffItemsLarge[i].X = (buffItemsLarge[i].Width + 25) * (i % 2);
				buffItemsLarge[i].Y = (buffItemsLarge[i].Height + 15) * (i / 2);		
			}
		}
	}
}
