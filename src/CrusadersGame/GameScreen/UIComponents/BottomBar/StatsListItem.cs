/*
 * Shows one stat as a single line of text, "localized name : value", and keeps that line current.
 * The owner must call AttachChangeListener before Init, because Init reads the value through the
 * campaign data that call stores. After that, gold, stat and DPS change events from that
 * campaign's dispatcher call UpdateText when they concern the shown stat. StatsListItemData is a
 * plain pair of names; ItemData adds the time flag.
 */
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class StatsListItemData
	{
		public string displayString;
		public string statName;
		
		public StatsListItemData( string displayString, string statName )
		{
			this.displayString = displayString;
			this.statName = statName;
		}
	}
	/// <summary>
	/// One stat row: displayString is the text key of its name, statName is looked up in the stat
	/// handler, and isTime formats the value as a duration.
	/// </summary>
	public struct ItemData
	{
		public string displayString;
		public string statName;
		public bool isTime;
		
		public ItemData( string displayString, string statName, bool isTime = false )
		{

			this.displayString = displayString;
			this.statName = statName;
			this.isTime = isTime;
		}
	}
	public class StatsListItem : Drawable
	{
		private ItemData statData;
		/// <summary>
		/// Set by AttachChangeListener. StatsPanel treats null here as a freshly pooled item.
		/// </summary>
		public ActiveCampaignData activeCampaignData;
		Drawable statText = new Drawable();
		/// <summary>
		/// Prevents double subscription. Handlers stay on the dispatcher of the first campaign data
		/// passed, even when later calls replace activeCampaignData.
		/// </summary>
		bool eventsAdded;
		
		public StatsListItem(){
			addChild( statText );
		}

		/// <summary>
		/// Time stats are truncated to long and shown with FormatTime; all other stats go through
		/// FormatBigNumber.
		/// </summary>
		public void Init( ItemData statData )
		{
			this.statData = statData;
			double numValue;
			
			numValue = activeCampaignData.UserData.StatHandler.GetStatValue( statData.statName );
			
			statText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey( statData.displayString ) + " : " + ( statData.isTime ? Engine.Utilities.Utils.FormatTime( (long)numValue ) : Engine.Utilities.Utils.FormatBigNumber( numValue ) ), "Grobold14", "left", 1f );
		}
		
		/// <summary>
		/// Lets flicks and presses on the text reach the owning scroll pane, so touching a row
		/// still scrolls the list.
		/// </summary>
		public void AddScrollPaneEvents( DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch ){
			statText.Events.MouseFlick += flicked;
			statText.Events.MouseDown += beginTouch;
		}
		
		public void AttachChangeListener( ActiveCampaignData activeCampaignData )
		{
			this.activeCampaignData = activeCampaignData;
			if( !eventsAdded )
			{
				activeCampaignData.EventDispatcher.GoldChanged += GoldChangedEvent;
				activeCampaignData.EventDispatcher.StatChanged += StatChangedEvent;
				activeCampaignData.EventDispatcher.DPSChanged += DPSChangedEvent;
				eventsAdded = true;
			}
		}

		/// <summary>
		/// Only the HighestDPSEver row reacts to DPS changes; the countUpNumbers flag is ignored.
		/// </summary>
		private void DPSChangedEvent(ActiveCampaignData e, bool countUpNumbers)
		{
			if( statData.statName.Equals("HighestDPSEver") )
			{
				UpdateText();
			}
		}

		/// <summary>
		/// The switch tests the name of the stat that changed, not the shown one. A change to any
		/// of these four names therefore refreshes every item, whatever it displays.
		/// </summary>
		private void StatChangedEvent(ActiveCampaignData activeCampaign, string statName)
		{
			switch( statName )
			{
				case "HighestAreaCompletedEver":
				case "GoldGainedInLastMinuteEstimate":
				case "HighestAreaCanIdle":
				case "HighestAreaCompletedOverAllCampaigns": UpdateText(); break;
			}
		}

		/// <summary>
		/// Ignores the amount and refreshes only when the shown stat is one of the gold stats.
		/// </summary>
		private void GoldChangedEvent(ActiveCampaignData e, double amount)
		{
			switch( statData.statName )
			{
				case "GoldGained":
				case "GoldGainedAcrossAllResets":
				case "HighestGoldHoarded":
				case "HighestGoldHoardedEver":
				case "GoldGainedInLastMinute": UpdateText(); break;
			}
		}
		
		/// <summary>
		/// Uses the same lookup and formatting as Init, against the current activeCampaignData.
		/// </summary>
		private void UpdateText()
		{
			double numValue;
			numValue = activeCampaignData.UserData.StatHandler.GetStatValue( statData.statName );
			
			statText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey( statData.displayString ) + " : " + ( statData.isTime ? Engine.Utilities.Utils.FormatTime( (long)numValue ) : Engine.Utilities.Utils.FormatBigNumber( numValue ) ), "Grobold14", "left", 1f );
		}
	
	}
}
