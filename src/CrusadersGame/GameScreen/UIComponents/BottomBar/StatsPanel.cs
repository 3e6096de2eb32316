/*
 * Lists the game's stats in a recycling scroll pane, with a scroll bar, a transparent touch box
 * and a mask that clips the rows. The constructor fixes the list of stat rows. Init passes the
 * campaign data to the base panel and then fills the pane with one entry per row. When the pane
 * needs a visible row, GetStatListItem takes a StatsListItem from a pool, wires it to the scroll
 * bar and the campaign, and fills it. Rows leaving view go back through ReturnStatListItem. Layout
 * sets the sizes and positions the pane works with.
 */
using System.Collections.Generic;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class StatsPanel : BottomBarPanel
	{
		#region Variables
		private Drawable scrollBox = new Drawable();
		private Drawable panelMask = new Drawable();
		/// <summary>
		/// Creates StatsListItem views only on demand, through GetStatListItem and
		/// ReturnStatListItem, so the pool stays small even with many rows.
		/// </summary>
		private ScrollPaneVHRecycling<ItemData, StatsListItem> statScrollPane = new ScrollPaneVHRecycling<ItemData, StatsListItem>();
		ScrollBar scrollPaneController = new ScrollBar();
		/// <summary>
		/// Row definitions, added to the pane in this order.
		/// </summary>
		private List<ItemData> statItems = new List<ItemData>();
		ObjectPool<StatsListItem> statsItemPool = new ObjectPool<StatsListItem>();
		#endregion //Variables
		
		#region Constructor
		public StatsPanel( CrusadersGameController gameController ) : base( gameController )
		{
			scrollPaneController.SetScrollPane(statScrollPane);
			scrollPaneController.Init( "", "InventoryScrollBG", "InventoryScroller", false, false );
			addChild( panelMask );
			
			addChild(scrollBox);
			addChild(statScrollPane);
			addChild(scrollPaneController);

			// Each entry pairs a text key for the label with the stat handler's name for the
			// value. The third argument true marks the two time stats.
			statItems.Add( new ItemData( "stat_total_clicks_name", "Clicks" ) );
			statItems.Add( new ItemData( "stat_common_loot_gained_name", "CommonLootGained" ) );
			statItems.Add( new ItemData( "stat_gold_gained_name", "GoldGained" ) );
			statItems.Add( new ItemData( "stat_highest_dps_ever_name", "HighestDPSEver" ) );
			statItems.Add( new ItemData( "stat_uncommon_loot_gained_name", "UncommonLootGained" ) );
			statItems.Add( new ItemData( "stat_gold_gained_across_all_resets_name", "GoldGainedAcrossAllResets" ) );
			statItems.Add( new ItemData( "stat_global_dps_multiplier_name", "GlobalDPSMultiplier" ) );
			statItems.Add( new ItemData( "stat_rare_loot_gained_name", "RareLootGained" ) );
			statItems.Add( new ItemData( "stat_highest_gold_hoarded_name", "HighestGoldHoarded" ) );
			statItems.Add( new ItemData( "stat_global_click_damage_dps_percent_name", "GlobalClickDamageDPSPercent" ) );
			statItems.Add( new ItemData( "stat_epic_loot_gained_name", "EpicLootGained" ) );
			statItems.Add( new ItemData( "stat_highest_gold_hoarded_event_name", "HighestGoldHoardedEver" ) );
			statItems.Add( new ItemData( "stat_monster_kills_name", "MonsterKills" ) );
			statItems.Add( new ItemData( "stat_loot_gained_name", "LootGained" ) );
			statItems.Add( new ItemData( "stat_total_hero_levels_name", "TotalHeroLevels" ) );
			statItems.Add( new ItemData( "stat_boss_kills_name", "BossKills" ) );
			statItems.Add( new ItemData( "stat_normal_chests_opened_name", "NormalChestsOpened" ) );
			statItems.Add( new ItemData( "stat_total_hero_levels_across_all_resets_name", "TotalHeroLevelsAcrossAllResets" ) );
			statItems.Add( new ItemData( "stat_resets_name", "Resets" ) );
			statItems.Add( new ItemData( "stat_rare_chests_opened_name", "RareChestsOpened" ) );
			statItems.Add( new ItemData( "stat_hero_upgrades_purchased_this_reset_name", "HeroUpgradesPurchasedThisReset" ) );
			statItems.Add( new ItemData( "stat_highest_area_completed_over_all_campaigns_name", "HighestAreaCompletedOverAllCampaigns" ) );
			statItems.Add( new ItemData( "stat_achievements_unlocked_name", "AchievementsUnlocked" ) );
			statItems.Add( new ItemData( "stat_total_hero_upgrades_purchased_across_all_resets_name", "TotalHeroUpgradesPurchasedAcrossAllResets" ) );
			statItems.Add( new ItemData( "stat_num_heroes_benched_name", "NumHeroesBenched" ) );
			statItems.Add( new ItemData( "stat_heroes_killed_name", "HeroesKilled" ) );
			statItems.Add( new ItemData( "stat_recoveries_normal_name", "RecoveriesNormal" ) );
			statItems.Add( new ItemData( "stat_recoveries_boss_name", "RecoveriesBoss" ) );
			statItems.Add( new ItemData( "stat_recoveries_total_name", "RecoveriesTotal" ) );
			statItems.Add( new ItemData( "stat_total_defeats_name", "TotalDefeats" ) );
			statItems.Add( new ItemData( "stat_normal_defeats_name", "NormalDefeats" ) );
			statItems.Add( new ItemData( "stat_boss_defeats_name", "BossDefeats" ) );
			statItems.Add( new ItemData( "stat_gold_gained_in_last_minute_name", "GoldGainedInLastMinute" ) );
			statItems.Add( new ItemData( "stat_seconds_played_name", "SecondsPlayed", true ) );
			statItems.Add( new ItemData( "stat_seconds_played_since_reset_name", "SecondsSinceReset", true ) );

			// A full-width box made transparent by Alpha 0. It still catches flicks and presses
			// between rows and forwards them to the scroll bar.
			scrollBox.GetSprite().SetAsBox( GameSettings.ScreenWidth, 180, UnityEngine.Color.blue, UnityEngine.Color.blue );
			scrollBox.Alpha = 0f;

			scrollBox.Events.MouseFlick += scrollPaneController.Flicked;
			scrollBox.Events.MouseDown += scrollPaneController.BeginTouchScroll;

			
			// Mask layer 3 matches the MaskLayer set on every pooled item, so this box clips them.
			// Layout later resizes it to height 160 at Y 20.
			panelMask.GetSprite().SetAsBox( GameSettings.ScreenWidth - 60, 190, UnityEngine.Color.blue, UnityEngine.Color.red );
			panelMask.GetSprite().SetAsMask( 3 );
			panelMask.X = 30;
		}

		/// <summary>
		/// Clears the pane and adds one recycled entry per stat, each 24 high. Width uses integer
		/// division: on a 1024-wide screen each entry is 1024/3 - 20 = 341 - 20 = 321 wide.
		/// </summary>
		public void SetStats( List<ItemData> stats )
		{
			statScrollPane.ClearPane();
			int itemWidth = GameSettings.ScreenWidth/3 - 20;
			foreach (ItemData stat in stats )
			{
				statScrollPane.AddItem(  new RecycledScrollItem< ItemData, StatsListItem >( stat, itemWidth, 24, GetStatListItem, ReturnStatListItem ) );
			}
		}
		
		/// <summary>
		/// The cast relies on the pane returning only items that GetStatListItem produced.
		/// </summary>
		private void ReturnStatListItem( Drawable returnItem ){
			statsItemPool.ReturnObject( (StatsListItem)returnItem );
		}
		private StatsListItem GetStatListItem( ItemData stat )
		{
			StatsListItem item = statsItemPool.GetNextObject();
			
			item.MaskLayer = 3;
			item.Masked = true;
			
			// A null activeCampaignData marks a new pooled item, so scroll events are added once
			// and not again when it is reused; the change listener follows the current campaign data.
			if( item.activeCampaignData == null )
			{
				item.AddScrollPaneEvents( scrollPaneController.Flicked, scrollPaneController.BeginTouchScroll );
			}
			// The listener must be attached before Init, because Init reads the value through the
			// item's activeCampaignData.
			if( item.activeCampaignData != activeCampaignData )
			{
				item.AttachChangeListener( activeCampaignData );
			}
			item.Init( stat );
			
			return item;
		}
		#endregion //Constructor
		
		#region Implementation
		/// <summary>
		/// base.Init runs first so activeCampaignData is set before the pane asks for any items.
		/// </summary>
		public override void Init( ActiveCampaignData activeCampaignData )
		{
			base.Init( activeCampaignData );
			SetStats( statItems );
		}
		
		public override void Show( Drawable parentClip )
		{
			base.Show( parentClip );
		}
		
		/// <summary>
		/// The scroll bar, pane, touch box and mask all start at Y 20, and the scroll bar and mask
		/// both use height 160. statScrollPane.Init runs before UpdateItemPositions so positions
		/// use the new size.
		/// </summary>
		public override void Layout( int width, int height )
		{
			base.Layout( width, height );
			scrollPaneController.SetHeight( 160, 17 );
			scrollPaneController.X = GameSettings.ScreenWidth - 30;
			scrollPaneController.Y = 20;
			statScrollPane.Init( 160, 3 );
			statScrollPane.UpdateItemPositions();
			statScrollPane.X = 30;
			statScrollPane.Y = 20;
			scrollBox.Y = 20;
			
			panelMask.GetSprite().SetAsBox( GameSettings.ScreenWidth - 60, 160, UnityEngine.Color.blue, UnityEngine.Color.blue );
			panelMask.Y = 20;
			panelMask.X = 30;
		}
		#endregion
	}
}
