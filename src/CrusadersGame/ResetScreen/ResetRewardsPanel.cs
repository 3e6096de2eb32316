/*
 * Shows the reset rewards step by step. Show starts a 5-second idol counter, whose finish adds a
 * 1-second objective box. That box's finish adds a reward box only when the last reset's objective
 * was complete and had rewards, and the close button appears last. Each step is started by the
 * previous step's callback, and the close button reports through OnClose.
 */
using System;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.ResetScreen
{
	public class ResetRewardsPanel : Drawable
	{
		public bool Active = false;
		public Action OnClose = null;
		
		/// <summary>
		/// Stored by Show for the later steps in the sequence.
		/// </summary>
		UserResetHandler.ResetInfo resetInfo = null;
		Defs.ObjectiveDef objectiveDef = null;
		
		IdolCounter idolCounter = new IdolCounter();
		ObjectiveBox objectiveBox = new ObjectiveBox();
		ObjectiveRewardBox objectiveRewardBox = new ObjectiveRewardBox();
		DrawableButton closeButton = new DrawableButton("UI_GenericRedButton");
		
		public ResetRewardsPanel()
		{
			addChild( this.idolCounter );
			addChild( this.closeButton );

			this.closeButton.SetButtonText("Close", "Grobold26", "left");
			this.closeButton.OnClick = this.CloseClicked;
		}
		
		void CloseClicked()
		{
			if( this.OnClose != null ) {
				OnClose();
			}
		}
		
		
		/// <summary>
		/// Removes the later-stage pieces first, so a repeated Show starts with only the idol
		/// counter visible.
		/// </summary>
		public void Show( UserResetHandler.ResetInfo resetInfo, Defs.ObjectiveDef objectiveDef  ,Drawable parentClip)
		{
			this.removeChild( this.closeButton );
			this.removeChild( this.objectiveBox );
			this.removeChild( this.objectiveRewardBox );

			this.resetInfo = resetInfo;
			this.objectiveDef = objectiveDef;
			Active = true;

			parentClip.addChild(this);

			this.Start();
		}
		
		public void Start()
		{
			idolCounter.Go(5.0f, resetInfo, CounterComplete);
		}
		
		public void CounterComplete()
		{
			addChild( this.objectiveBox );
			
			// Completion is read from the user's reset handler rather than from anything Show
			// received.
			objectiveBox.Go( 1.0f, objectiveDef, UserData.Instance.ResetHandler.WasLastResetObjectiveComplete(), ObjectiveComplete );
		}
		
		public void ObjectiveComplete()
		{
			var lastRewards = UserData.Instance.ResetHandler.GetLastResetObjectiveRewards();

			// Adds the reward box only when the objective was complete and has at least one
			// reward. Otherwise the close button appears right away.
			if( UserData.Instance.ResetHandler.WasLastResetObjectiveComplete() && lastRewards.Count > 0 ) {
				addChild( this.objectiveRewardBox );
				objectiveRewardBox.Go( 1.0f, lastRewards, RewardComplete );
			} else {
				RewardComplete();
			}
		}
		
		public void RewardComplete()
		{
			addChild( closeButton );
		}
		
		public void Hide()
		{
			Active = false;
			if( this.Parent != null ) {
				this.Parent.removeChild( this );
			}
		}

		/// <summary>
		/// The four fixed heights add up to 400, and the spare height is shared out as gaps of 30%,
		/// 20%, 20% and 10%. For a height of 800, the spare is 400, so the counter sits at Y 120,
		/// the objective box at 360, the reward box at 520 and the close button at 630. Heights
		/// below 400 make the gaps negative.
		/// </summary>
		public void Layout(int width, int height)
		{
			int idolCounterHeight = 160;
			int objectiveBoxHeight = 80;
			int objectiveRewardsBoxHeightMax = 70;
			int idolCounterHeightMax = 90;
			
			closeButton.SetWidth(200);
			// The close button's height reuses idolCounterHeightMax, which is 90.
			closeButton.SetHeight(idolCounterHeightMax);

			int slotHeight = height - (idolCounterHeight + objectiveBoxHeight + objectiveRewardsBoxHeightMax + idolCounterHeightMax);

			idolCounter.X = (width-375)/2;
			idolCounter.Y = (int) (slotHeight*.3f);
			
			objectiveBox.X = (width-430)/2;
			objectiveBox.Y = idolCounter.Y + idolCounterHeight + (int) (slotHeight*.2f);
			
			objectiveRewardBox.X = (width-340)/2;
			objectiveRewardBox.Y = objectiveBox.Y + objectiveBoxHeight + (int) (slotHeight*.2f);
			
			closeButton.X = (width - closeButton.Width)/2;
			closeButton.Y = objectiveRewardBox.Y + objectiveRewardsBoxHeightMax + (int) (slotHeight*.1f);			
		}
		
	}
}
