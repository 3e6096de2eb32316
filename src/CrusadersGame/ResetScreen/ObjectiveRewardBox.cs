/*
 * Shows the first reward of an objective, centered in a 340-wide box, and calls the completion
 * callback when a timer of the given length runs out.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.GameScreen;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.ResetScreen
{
	public class ObjectiveRewardBox : Drawable
	{
		public Action OnComplete = null;
		
		Drawable backgroundBox = new Drawable( "ResetDialog_RewardsBoxBG" );
		ObjectiveRewardItem rewardItem = new ObjectiveRewardItem();
		
		public ObjectiveRewardBox()
		{
			addChild( this.backgroundBox );
			addChild( this.rewardItem );
			this.backgroundBox.NineRect = new Rect( 0.4f, 0.4f, 0.6f, 0.6f );
			this.backgroundBox.Width = 340;
			this.backgroundBox.Height = 55;

			this.rewardItem.X = 50;
			this.rewardItem.Y = 0;
		}
		
		public void Go( float time, List<ObjectiveDef.RewardsData> rewards, Action completeCallback )
		{
			this.OnComplete = completeCallback;
			SimpleTimer textTimer = new SimpleTimer( time, Complete, false );

			// Only rewards[0] is shown. An empty list leaves the item as it was.
			if( rewards.Count > 0 ) {
				this.rewardItem.Init( rewards[0] );
			}

			// Centers the item: a width of 200 gives X = 70.
			this.rewardItem.X = (340-this.rewardItem.GetWidth())/2;
		}
		
		void Complete()
		{
			if( this.OnComplete != null ) {
				OnComplete();
			}
		}
		
	}
}
