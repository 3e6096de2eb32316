using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Abilities tab: a tile per ability with its cooldown; a tile's use button activates the
	/// ability. Tiles are made on the first Init and kept.
	/// </summary>
	public class AbilitiesPanel : BottomBarPanel
	{
		private const int TileGap = 20;

		private List<AbilityPanelItem> items = new List<AbilityPanelItem>();
		private bool eventsAdded;

		public AbilitiesPanel(CrusadersGameController gameController) : base(gameController)
		{
		}

		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			if (!eventsAdded)
			{
				activeCampaignData.EventDispatcher.AbilityChanged += AbilityChanged;
				eventsAdded = true;
			}
			foreach (AbilityPanelItem item in items)
			{
				item.RemoveFromParent();
			}
			int i = 0;
			foreach (AbilityDef abilityDef in activeCampaignData.UserData.AbilityHandler.Abilities)
			{
				if (items.Count <= i)
				{
					// Tiles listen to the campaign from their constructor, so they are made here
					// once the campaign exists.
					AbilityPanelItem newItem = new AbilityPanelItem(gameController);
					newItem.OnAbility = AbilityClicked;
					items.Add(newItem);
				}
				items[i].Init(abilityDef);
				addChild(items[i]);
				i++;
			}
		}

		public override void Clear()
		{
			activeCampaignData.EventDispatcher.AbilityChanged -= AbilityChanged;
			eventsAdded = false;
		}

		/// <summary>
		/// An ability unlocked or locked again by an upgrade shows so on its tile.
		/// </summary>
		private void AbilityChanged(ActiveCampaignData e, AbilityDef abilityDef)
		{
			foreach (AbilityPanelItem item in items)
			{
				if (item.AbilityDef != null && item.AbilityDef.ID == abilityDef.ID)
				{
					item.Init(item.AbilityDef);
				}
			}
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			float x = TileGap;
			foreach (AbilityPanelItem item in items)
			{
				item.X = x;
				item.Y = 15;
				x += item.Width + TileGap;
			}
		}

		public override void Update(float timeElapsed)
		{
			foreach (AbilityPanelItem item in items)
			{
				item.Update(timeElapsed);
			}
		}

		private void AbilityClicked(AbilityPanelItem item, AbilityDef abilityDef)
		{
			activeCampaignData.UserData.AbilityHandler.ActivateAbility(abilityDef, gameController, new Vector2?(item.ScreenBounds.center));
			item.InstantCooldown();
		}
	}
}
