/*
 * Shows trinkets in four boxes, one per loot group ID from 1 to 4, spaced evenly across the panel.
 * On Init it collects the loot defines with HeroID 0, splits them by group, and gives each box its
 * list, the user data and the controller. Each box reports changes in its count of new-item stars
 * through SetActiveStarCount. When the running total falls to zero or below, the panel calls
 * HideNewItemStarCallback.
 */
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class TrinketPanel : BottomBarPanel
	{
		private bool eventsAdded;

		private InventoryTrinketBoxLarge ringTrinketBox = new InventoryTrinketBoxLarge();
		private InventoryTrinketBoxLarge amuletsTrinketBox = new InventoryTrinketBoxLarge();
		private InventoryTrinketBoxLarge hornsAndCornucopiasTrinketBox = new InventoryTrinketBoxLarge();
		private InventoryTrinketBoxLarge coinsAndGoldBarsTrinketBox = new InventoryTrinketBoxLarge();

		/// <summary>
		/// Cache of loot defines with HeroID 0. It is filled on the first Init and reused
		/// afterwards.
		/// </summary>
		private List< LootDef > loot = new List< LootDef >();
		private List<InventoryTrinketBoxLarge> trinketBoxes = new List<InventoryTrinketBoxLarge>();
		public System.Action HideNewItemStarCallback;
		/// <summary>
		/// Sum of the deltas the boxes report, clamped back to zero whenever it reaches zero or
		/// below.
		/// </summary>
		private int numNewItemStars;
		
		public TrinketPanel( CrusadersGameController gameController ) : base( gameController )
		{
			addChild( ringTrinketBox );
			addChild( amuletsTrinketBox );
			addChild( hornsAndCornucopiasTrinketBox );
			addChild( coinsAndGoldBarsTrinketBox );

			trinketBoxes.Add( ringTrinketBox );
			trinketBoxes.Add( amuletsTrinketBox );
			trinketBoxes.Add( hornsAndCornucopiasTrinketBox );
			trinketBoxes.Add( coinsAndGoldBarsTrinketBox );
		}

		public override void Init( ActiveCampaignData activeCampaignData )
		{
			base.Init( activeCampaignData );
			InitTrinketBoxes();
		}

		private void InitTrinketBoxes()
		{
			// Filled only while empty, so repeated Init calls add no duplicates.
			if( loot.Count == 0)
			{
				List<LootDef> allTrinketLoot = CrusadersGameDataSet.Instance.LootDefines;

				foreach (LootDef l in allTrinketLoot)
				{
					if (l.HeroID != 0) {
						continue;
					}
					loot.Add(l);
				}
			}

			// Groups 1 to 4 feed the four boxes in order. Loot in any other group appears in no
			// box.
			List< LootDef > rings = loot.Where( l => l.GroupID == 1 ).ToList();
			List< LootDef > amulets = loot.Where( l => l.GroupID == 2 ).ToList();
			List< LootDef > hornsAndCornucopias = loot.Where( l => l.GroupID == 3 ).ToList();
			List< LootDef > coinsAndGoldBars = loot.Where( l => l.GroupID == 4 ).ToList();

			ringTrinketBox.Init( CrusadersGameDataSet.Instance.GetTextDefineByKey( "item_panel_rings_name" ), rings, activeCampaignData.UserData, gameController );
			amuletsTrinketBox.Init( CrusadersGameDataSet.Instance.GetTextDefineByKey( "item_panel_amulets_name" ), amulets, activeCampaignData.UserData, gameController );
			hornsAndCornucopiasTrinketBox.Init( CrusadersGameDataSet.Instance.GetTextDefineByKey( "item_panel_horns_and_cornucopias_name" ), hornsAndCornucopias, activeCampaignData.UserData, gameController );
			coinsAndGoldBarsTrinketBox.Init( CrusadersGameDataSet.Instance.GetTextDefineByKey( "item_panel_coins_and_gold_bars_name" ), coinsAndGoldBars, activeCampaignData.UserData, gameController );
			ringTrinketBox.SetActiveStarCountCallback = SetActiveStarCount;
			amuletsTrinketBox.SetActiveStarCountCallback = SetActiveStarCount;
			hornsAndCornucopiasTrinketBox.SetActiveStarCountCallback = SetActiveStarCount;
			coinsAndGoldBarsTrinketBox.SetActiveStarCountCallback = SetActiveStarCount;
		}
		
		/// <summary>
		/// Example: boxes report +2 then -2, the total hits 0, the callback fires and the total
		/// stays 0. A report of -1 from 0 also fires it.
		/// </summary>
		private void SetActiveStarCount( int num )
		{
			numNewItemStars += num;
			if( numNewItemStars <= 0)
			{
				if( HideNewItemStarCallback != null ){
					HideNewItemStarCallback();
				}
				numNewItemStars = 0;
			}
		}
		
		public override void Show( Drawable parentClip )
		{
			base.Show( parentClip );
		}

		public override void Layout( int width, int height )
		{
			base.Layout( width, height );

			int topMargin = 15;

			// Splits the spare width into five equal gaps, before each box and after the last,
			// using the first box's width for all four. For example, width 1000 with 200-wide
			// boxes gives (1000 - 800) / 5 = 40, placing the boxes at X 40, 280, 520 and 760.
			int interTrinketMargin = (int)((width - trinketBoxes[0].Width * 4) / 5);
			int x = interTrinketMargin;

			foreach ( Drawable t in trinketBoxes )
			{
				t.X = x;
				t.Y = topMargin;
				x += (int)t.Width + interTrinketMargin;
			}
		}
	}
}
