/*
 * Spawns, tracks and retires the collectible goobers that pop or drop in the play area and fly to
 * their counters in the top bar or notification stack. Each public Add or Drop method splits an
 * amount into chunks. It takes a pooled Goober through GetNextGoober, fills a GooberData with
 * graphics, label, target position and payload, and gives the goober the GooberComplete and
 * GooberPickedUp callbacks. Update advances the active goobers each frame, triggers mouse-over and
 * past-the-formation pickups, and runs down the gold sound streak. GooberComplete applies the
 * payload, reveals a hidden goober if the on-screen cap was exceeded, and returns the goober to
 * the pool.
 */
using Engine.Core;
using Engine.Data;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.GameScreen.Goobers {
	public class GooberManager {
		/// <summary>
		/// Both layers are passed to every goober's Init; the manager draws nothing on them itself.
		/// </summary>
		private Drawable gooberLayer;
		private Drawable gooberFlyLayer;
		private CrusadersGameController gameController;

		/// <summary>
		/// Kept in spawn order: entries are only appended, removed or cleared, and the hide and
		/// reveal logic indexes into this order.
		/// </summary>
		private List<Goober> activeGoobers = new List<Goober>();
		private ObjectPool<Goober> goobers = new ObjectPool<Goober>();

		/// <summary>
		/// Past this many active goobers the older ones are hidden rather than refused;
		/// numHiddenGoobers counts those hidden this way.
		/// </summary>
		private const int MAX_GOOBERS_ON_SCREEN = 125;
		private int numHiddenGoobers = 0;

		/// <summary>
		/// goldIndex steps through goldSounds on successive gold pickups, stopping at the last
		/// entry; it is reset to -1 when goldCooldown runs out in Update.
		/// </summary>
		private int goldIndex = -1;
		private int[] goldSounds = { 1, 3, 5, 7, 9 };
		private float goldCooldown;

		public GooberManager( CrusadersGameController gameController, Drawable gooberLayer, Drawable gooberFlyLayer ) {
			this.gameController = gameController;
			this.gooberLayer = gooberLayer;
			this.gooberFlyLayer = gooberFlyLayer;
			this.MinPickupTime = null;
		}

		/// <summary>
		/// Shortest auto-pickup delay over all matching effects, or null when none is active.
		/// </summary>
		public double? MinPickupTime { get; private set; }

		/// <summary>
		/// Must be rerun whenever the auto-pickup effects or their upgrade buffs change, because it
		/// also starts or stops the timers on goobers already in play.
		/// </summary>
		public void CalculateMinPickupTime() {
			this.MinPickupTime = null;
			foreach( Effect e in this.gameController.ActiveCampaignData.Effects.GetEffectsByKey( "auto_quest_and_gold_goober_pickup", new EffectQueryParams( this.gameController, false, true, true, false, true ) ) ) {
				double time = e.GetDefaultComputedAmount( "time" );
				UpgradeDef upgradeDef = e.Source.GetThisAs<UpgradeDef>();
				if( upgradeDef != null ) {
					// Example: an effect time of 10 with a buff multiplier of 2 gives 5; a
					// multiplier of 0.5 is raised to 1 by Math.Max, so buffs can only shorten the
					// time.
					var buffEffect = this.gameController.UserData.HeroHandler.UpgradeBuffs.GetEffectsByDefID( upgradeDef.ID, true );
					double multiplier = buffEffect.Effects.GetSingleEffectValue( "buff_auto_goober_pickup_time", null, 1.0, EffectCombineMode.Multiplicative, new EffectQueryParams( this.gameController, false, true, true, false, true ) );
					time /= Math.Max( 1.0, multiplier );
				}

				// Keeps the smallest time over all effects; the first effect seen sets it from
				// null.
				if( ( this.MinPickupTime == null ) || ( time < this.MinPickupTime.Value ) ) {
					this.MinPickupTime = time;
				}
			}

			// Only grounded goobers get a timer; with no effect left, every active goober's timer
			// is stopped.
			if( this.MinPickupTime != null ) {
				foreach( var goober in this.activeGoobers ) {
					if( goober.OnGround ) {
						goober.SetPickupTimerIfNeeded();
					}
				}
			}
			else {
				foreach( var goober in this.activeGoobers ) {
					goober.StopPickupTimer();
				}
			}
		}

		/// <summary>
		/// Example: 10 gold over 3 goobers gives floor(10/3) = 3 for the first two and the
		/// remaining 4 to the last, so the total is kept exactly.
		/// </summary>
		public void AddGoldGoobers( double goldAmount, int x, int y, int numberOfGoobers = 3, int maxX = 25, int maxFlipHeight = 70, float delayPerGoober = 0, bool specialGoober = false ) {
			// Fewer goobers than requested when gold is small: 2.5 gold over 3 becomes 2 goobers
			// of 1 and 1.5; below 1 gold the count is 0 and nothing spawns.
			if( goldAmount < numberOfGoobers ) {
				numberOfGoobers = (int)goldAmount;
			}

			double goldPerGoober = Math.Floor( goldAmount / (double)numberOfGoobers );

			for( int i = 0; i < numberOfGoobers; i++ ) {
				// The last goober takes whatever remains, which absorbs the flooring remainder and
				// any fraction.
				if( i == ( numberOfGoobers - 1 ) ) {
					goldPerGoober = goldAmount;
				}

				// Chunks of zero are skipped, so a floored share of 0 spawns no empty goober.
				if( goldPerGoober > 0 ) {
					this.AddGoldGoober( goldPerGoober, x, y, maxX, maxFlipHeight, delayPerGoober * i, specialGoober );
					goldAmount -= goldPerGoober;
				}
			}
		}

		/// <summary>
		/// Covers from 30 units right of the formation to the right edge of the play area, in the
		/// lower half of the play area.
		/// </summary>
		private Rect GetDropAreaRect() {
			float xMin = gameController.Formation.FormationBounds.xMax + 30;
			float y = gameController.PlayAreaRect.PlayAreaRect.yMin;
			float width = gameController.PlayAreaRect.PlayAreaRect.xMax - xMin; // Go to Right side of screen
			Rect rect = new Rect( xMin, y, width, gameController.PlayAreaRect.PlayAreaRect.height );
			// Cover bottom half of screen
			rect.y += rect.height / 2f;
			rect.height /= 2f;
			// Move up to cover area above Ground
			rect.y -= 20;
			return rect;
		}

		/// <summary>
		/// Same chunking as AddGoldGoobers, but each goober starts at a random point inside the
		/// drop area and falls instead of popping out.
		/// </summary>
		public void DropGoldGoobers( double goldAmount, int numberOfGoobers = 20, int dropRangeX = 25, float delayPerGoober = 0 ) {
			Rect dropArea = GetDropAreaRect();

			if( goldAmount < numberOfGoobers ) {
				numberOfGoobers = (int)goldAmount;
			}

			double goldPerGoober = Math.Floor( goldAmount / (double)numberOfGoobers );

			for( int i = 0; i < numberOfGoobers; ++i ) {
				if( i == numberOfGoobers - 1 ) {
					goldPerGoober = goldAmount;
				}

				if( goldPerGoober > 0 ) {
					this.DropGoldGoober( goldPerGoober, (int)( Utils.RandomDouble() * dropArea.width + dropArea.x ), (int)( Utils.RandomDouble() * dropArea.height + dropArea.y ), dropRangeX, delayPerGoober * i );
					goldAmount -= goldPerGoober;
				}
			}
		}

		/// <summary>
		/// Each goober carries exactly one ruby, so numberOfGoobers is the total ruby count.
		/// </summary>
		public void DropRubyGoobers( int numberOfGoobers, int dropRangeX = 25, float delayPerGoober = 0 ) {
			Rect dropArea = GetDropAreaRect();

			for( int i = 0; i < numberOfGoobers; ++i ) {
				this.DropRubyGoober( 1, (int)( Utils.RandomDouble() * dropArea.width + dropArea.x ), (int)( Utils.RandomDouble() * dropArea.height + dropArea.y ), dropRangeX, delayPerGoober * i );
			}
		}

		public void DropBonusBossIdolGoobers( double idolAmount, int dropRangeX = 25, float delayPerGoober = 0 ) {
			Rect dropArea = GetDropAreaRect();
			
			// Roughly one goober per 140 idols, clamped to 5 to 15: 1000 idols give round(7.14) =
			// 7 goobers, six of 142 and a last one of 148.
			int numberOfGoobers = Math.Max( 5, Math.Min( 15, (int)Math.Round( idolAmount / 140.0 ) ) );
			
			double idolsPerGoober = Math.Floor( idolAmount / (double)numberOfGoobers );
			
			for( int i = 0; i < numberOfGoobers; ++i ) {
				double idolsInGoober = idolsPerGoober;
				if( i == numberOfGoobers - 1 ) {
					idolsInGoober = idolAmount;
				}
				
				this.DropBonusBossIdolGoober( idolsInGoober, (int)( Utils.RandomDouble() * dropArea.width + dropArea.x ), (int)( Utils.RandomDouble() * dropArea.height + dropArea.y ), dropRangeX, delayPerGoober * i );
				
				idolAmount -= idolsInGoober;
			}
		}

		/// <summary>
		/// specialGoober swaps in alternate graphics; the delegate lets the target be re-queried
		/// from the top bar rather than relying only on the position captured here.
		/// </summary>
		private void AddGoldGoober( double goldAmount, int x, int y, int xRange, int maxFlipHeight, float delay = 0, bool specialGoober = false ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.GoldIconPosition;
			Goober.GooberData data = new Goober.GooberData(
				(!specialGoober) ? 1274 : 5080,
				(!specialGoober) ? 4249 : 5080,
				goldAmount.FormatBigNumber( false ),
				(int)endPos.x,
				(int)endPos.y,
				24,
				24,
				() => { return gameController.GameScreen.UIController.TopBar.GoldIconPosition; } );
			data.InitPopOut( xRange, maxFlipHeight );
			data.FlashOnPickup = true;
			// Text carries the full "+amount name" label; GooberPayload.PickedUp rewrites it when
			// auto pickup scales the gold.
			data.Text = GetGoldGooberText( goldAmount );
			data.Payload.InitGold( goldAmount );
			data.GooberType = "gold";
			data.PickupPopScaleEnd = 0.5f;
			data.PickupPopScaleEnd = 1.0f;
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Static so GooberPayload can rebuild the label after changing the gold amount.
		/// </summary>
		public static string GetGoldGooberText( double goldAmount ) {
			return "+" + goldAmount.FormatBigNumber( true ) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey( "goober_gold_name" );
		}

		/// <summary>
		/// Flies to the buff's own slot in the active buff bar, and the payload hands the BuffDef
		/// to the buff handler.
		/// </summary>
		public void AddBuffGoober( BuffDef buff, int x, int y, int xRange, int maxFlipHeight, float delay = 0 ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.ActiveBuffBar.GetBuffTargetPosition( buff );
			Goober.GooberData data = new Goober.GooberData(
				buff.Graphic,
				buff.Graphic,
				buff.Name,
				(int)endPos.x,
				(int)endPos.y,
				30,
				30,
				() => { return gameController.GameScreen.UIController.TopBar.ActiveBuffBar.GetBuffTargetPosition( buff ); } );
			data.InitPopOut( xRange, maxFlipHeight );
			data.FlashOnPickup = true;
			data.GooberType = "buff";
			data.Payload.InitBuff( buff );
			data.PickupPopScaleEnd = 0.5f;
			data.PickupPopScaleEnd = 1.0f;
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Differs from AddGoldGoober in using InitDrop, so the goober falls from its random start
		/// point.
		/// </summary>
		private void DropGoldGoober( double goldAmount, int x, int y, int dropRangeX, float delay = 0 ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.GoldIconPosition;
			Goober.GooberData data = new Goober.GooberData(
				1274, 
				4249,
				goldAmount.FormatBigNumber( false ),
				(int)endPos.x,
				(int)endPos.y,
				24,
				24,
				() => { return gameController.GameScreen.UIController.TopBar.GoldIconPosition; } );
			data.InitDrop( dropRangeX );
			data.FlashOnPickup = true;
			data.Text = GetGoldGooberText( goldAmount );
			data.GooberType = "gold";
			data.Payload.InitGold( goldAmount );
			data.PickupPopScaleEnd = 0.5f;
			data.PickupPopScaleEnd = 1.0f;
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Targets the gold icon position and sets no pickup flash; the payload adds rubies to the
		/// user data.
		/// </summary>
		private void DropRubyGoober( double rubyAmount, int x, int y, int dropRangeX, float delay = 0 ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.GoldIconPosition;
			Goober.GooberData data = new Goober.GooberData(
				1582, 
				1582, 
				rubyAmount.FormatBigNumber( false ),
				(int)endPos.x,
				(int)endPos.y,
				24,
				24,
				() => { return gameController.GameScreen.UIController.TopBar.GoldIconPosition; } );
			data.InitDrop( dropRangeX );
			data.GooberType = "ruby";
			data.Text = "+" + rubyAmount.FormatBigNumber( true ) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey( "goober_ruby_name" );

			data.Payload.InitRuby( rubyAmount );
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Targets the buff bar slot keyed "bonus_boss_idols", which is queried both now and
		/// through the delegate.
		/// </summary>
		private void DropBonusBossIdolGoober( double idolAmount, int x, int y, int dropRangeX, float delay = 0 ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.ActiveBuffBar.GetBuffTargetPosition( "bonus_boss_idols" );
			Goober.GooberData data = new Goober.GooberData(
				UserResetHandler.BonusBossIdolsGraphicId, 
				UserResetHandler.BonusBossIdolsGraphicId,
				idolAmount.FormatBigNumber( false ),
				(int)endPos.x,
				(int)endPos.y,
				24,
				24,
				() => { return gameController.GameScreen.UIController.TopBar.ActiveBuffBar.GetBuffTargetPosition( "bonus_boss_idols" ); } );
			data.InitDrop( dropRangeX );
			data.GooberType = "bonus_boss_idol";
			data.Text = "+" + idolAmount.FormatBigNumber( true ) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey( "idols_word" );
			
			data.Payload.InitBonusBossIdols( idolAmount );
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// The payload adds one unit of quest progress; FlipCount 0 means no flips during the
		/// pop-out.
		/// </summary>
		public void AddQuestGoober( string questItemName, int questItemGraphic, int x, int y ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.TopBar.QuestDisplayPosition;
			Goober.GooberData data = new Goober.GooberData(
				questItemGraphic, 
				questItemGraphic, 
				questItemName,
				(int)endPos.x,
				(int)endPos.y,
				64,
				64,
				() => { return gameController.GameScreen.UIController.TopBar.QuestDisplayPosition; } );
			data.InitPopOut( 5, 5 );
			data.Payload.InitQuest( 1 );
			data.GooberType = "quest";
			data.FlipCount = 0;
			data.PickupPopScaleEnd = 1.0f;
			data.PickupPopScaleEnd = 2.0f;
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Flies to the centre of formation slot slotId, so slotId must index Formation.Slots; its
		/// payload changes nothing when executed.
		/// </summary>
		public void AddFakeQuestGoober( string questItemName, int questItemGraphic, int slotId, int x, int y ) {
			Goober goober = this.GetNextGoober();
			Goober.GooberData data = new Goober.GooberData(
				questItemGraphic,
				questItemGraphic,
				questItemName,
				(int)( this.gameController.Formation.Slots[ slotId ].X + FormationSlot.CenterOffsetX ),
				(int)( this.gameController.Formation.Slots[ slotId ].Y + FormationSlot.CenterOffsetY ),
				64,
				64 );
			data.InitPopOut( 5, 5 );
			data.Payload.InitFakeQuest();
			data.GooberType = "fake_quest";
			data.FlipCount = 0;
			data.PickupPopScaleEnd = 1.0f;
			data.PickupPopScaleEnd = 2.0f;
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Adds one event token, flying to the token position for eventId in the right notification
		/// stack.
		/// </summary>
		public void AddEventGoober( int eventId, string tokenName, int tokenGraphic, int x, int y ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.RightNotificationStack.GetEventTokenPosition( eventId );
			Goober.GooberData data = new Goober.GooberData(
				tokenGraphic, 
				tokenGraphic, 
				tokenName,
				(int)endPos.x,
				(int)endPos.y,
				64,
				64,
				() => { return gameController.GameScreen.UIController.RightNotificationStack.GetEventTokenPosition( eventId ); } );
			data.InitPopOut( 5, 5 );
			data.GooberType = "event";
			data.Payload.InitEventToken( 1 );
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete );
			goober.OnPickUp = GooberPickedUp;
		}

		/// <summary>
		/// Integer chunking: 45 tokens over 20 goobers gives 2 each to nineteen goobers (38) and
		/// the remaining 7 to the last.
		/// </summary>
		public void DropEventGoobers( int numEventTokens, SpecialEventTokenInfo token, int numberOfGoobers = 20, int dropRangeX = 25, float delayPerGoober = 0 ) {
			Rect dropArea = GetDropAreaRect();
			
			if( numEventTokens < numberOfGoobers ) {
				numberOfGoobers = numEventTokens;
			}

			// Guards the division below when there are no tokens or no goobers.
			if( numberOfGoobers <= 0 ) {
				return;
			}
			
			int tokensPerGoober = numEventTokens / numberOfGoobers;
			
			for( int i = 0; i < numberOfGoobers; ++i ) {
				if( i == ( numberOfGoobers - 1 ) ) {
					tokensPerGoober = numEventTokens;
				}
				
				if( tokensPerGoober > 0 ) {
					this.DropEventGoober( tokensPerGoober, token, (int)( Utils.RandomDouble() * dropArea.width + dropArea.x ), (int)( Utils.RandomDouble() * dropArea.height + dropArea.y ), dropRangeX, delayPerGoober * i );
					numEventTokens -= tokensPerGoober;
				}
			}
		}

		/// <summary>
		/// Targets event token position 0 with no delegate, so the target is fixed at spawn.
		/// </summary>
		private void DropEventGoober( int chunkAmount, SpecialEventTokenInfo token, int x, int y, int dropRangeX, float delay ) {
			Goober goober = this.GetNextGoober();
			Vector2 endPos = gameController.GameScreen.UIController.RightNotificationStack.GetEventTokenPosition( 0 );
			Goober.GooberData data = new Goober.GooberData(
				token.GraphicID,
				token.GraphicID,
				token.Name,
				(int)endPos.x,
				(int)endPos.y,
				64,
				64,
				null);
			data.InitPopOut(5, 5);
			data.GooberType = "event";
			data.Payload.InitEventToken( chunkAmount );
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay );
			goober.OnPickUp = GooberPickedUp;
		}

		public Goober AddChestGoober( ChestTypeDef chestType, int x, int y, Action clicked ) {
			Goober goober = GetNextGoober();
			// Example: on a 1280-wide screen with the formation ending at 700, xPos is max(640,
			// 750) = 750.
			int xPos = Math.Max( GameSettings.ScreenWidth / 2, (int)gameController.Formation.FormationBounds.xMax + 50 );
			Goober.GooberData data = new Goober.GooberData(
				chestType.GraphicID,
				chestType.GraphicID,
				chestType.Name,
				xPos,
				GameSettings.ScreenHeight / 2, 96, 96, null);
			// Uses a hop and a click handler instead of popping out; the goober is returned so the
			// caller can keep a reference to it.
			data.InitHop();
			data.InitClick( clicked );
			data.GooberType = "chest";
			data.Payload.InitChest( 1 );
			goober.Init( data, x, y, gooberLayer, gooberFlyLayer, GooberComplete );
			goober.OnPickUp = GooberPickedUp;

			return goober;
		}

		/// <summary>
		/// Every goober, pooled or new, is bound to this manager and controller before use and is
		/// counted as active at once.
		/// </summary>
		private Goober GetNextGoober() {
			Goober goober = this.goobers.GetNextObject();
			goober.Setup( this, gameController );
			this.activeGoobers.Add( goober );

			if( activeGoobers.Count > MAX_GOOBERS_ON_SCREEN ) {
				// Hides the oldest goober still shown: the 126th spawn hides index 0, the 127th
				// hides index 1, and so on.
				activeGoobers[activeGoobers.Count - (MAX_GOOBERS_ON_SCREEN + 1)].ShowOnScreen = false;
				numHiddenGoobers++;
			}

			return goober;
		}

		/// <summary>
		/// Runs once a goober finishes: the reward is applied first, and only then is the goober
		/// given back to the pool for reuse.
		/// </summary>
		private void GooberComplete( Goober goober ) {
			goober.GooberDataObj.Payload.Execute(this.gameController);

			this.activeGoobers.Remove( goober );

			// A visible goober leaving frees a slot, so the hidden goober with the highest index
			// at or below numHiddenGoobers - 1 is shown again.
			if( this.numHiddenGoobers > 0 ) {
				if( goober.ShowOnScreen ) {
					for( int i = numHiddenGoobers - 1; i >= 0; --i ) {
						if( activeGoobers.Count > i && !activeGoobers[i].ShowOnScreen ) {
							activeGoobers[i].ShowOnScreen = true;
							break;
						}
					}
				}

				// Decremented whether a hidden goober was revealed or the finished goober was
				// itself one of the hidden ones.
				numHiddenGoobers--;
			}

			this.goobers.ReturnObject( goober );
		}

		/// <summary>
		/// Forces pickup of every active goober, passing true as Update does for goobers past the
		/// formation.
		/// </summary>
		public void PickupAllActiveGoobers() {
			foreach( Goober goober in this.activeGoobers ) {
				goober.Pickup( true );
			}
		}

		/// <summary>
		/// Volume is read before GetDefaultGooberSoundID advances goldIndex, so it reflects the
		/// streak position before this pickup.
		/// </summary>
		private void GooberPickedUp( string gooberType ) {
			float volume = GetVolumeByGooberType(gooberType);
			int soundId = -1;

			if (soundId == -1) {
				soundId = GetDefaultGooberSoundID(gooberType);
			}

			// No sound plays while the game is paused, and unmatched goober types play none.
			if (soundId != -1 && !this.gameController.Paused) {
				SoundPlayer.Instance.PlaySound( soundId, volume, true );
			}
		}

		private int GetDefaultGooberSoundID(string gooberType) {
			int soundId = -1;

			switch (gooberType) {
				case "ruby":
				case "quest":
				case "generic":
					soundId = 17;
					break;
				case "gold":
					// Each gold pickup moves one step further through goldSounds and holds at the
					// last one; every gold pickup restarts the 0.75 second cooldown.
					goldIndex = Math.Min(goldSounds.Length - 1, goldIndex + 1);
					soundId = goldSounds[goldIndex];
					this.goldCooldown = 0.75f;
					break;
			}

			return soundId;
		}

		private float GetVolumeByGooberType(string gooberType) {
			float volume = 1.0f;

			// Example: from a fresh streak the first five gold pickups play at full volume, and
			// the sixth and later ones repeat the last sound at 0.7.
			if(gooberType.Equals("gold") && goldIndex + 1 >= goldSounds.Length) {
				volume = 0.7f;
			}

			return volume;
		}

		private Vector2 prevMousePos = new Vector2(0, 0);
		private bool shouldPickUp = true;

		/// <summary>
		/// Does nothing while paused, so goobers freeze and the gold streak does not time out.
		/// </summary>
		public void Update( float timeElapsed ) {
			if( this.gameController.Paused ) {
				return;
			}

			Vector2 mousePos = MouseUpdater.MousePos;
			// Mouse-over pickup needs the mouse to have moved since the last frame; a resting
			// cursor does not collect goobers.
			this.shouldPickUp = (prevMousePos.x != mousePos.x || (prevMousePos.y != mousePos.y));
			this.prevMousePos = mousePos;

			// Movement is frozen while the area is inactive or the background scroll is paused,
			// but the pickup checks below still run.
			bool shouldUpdate = gameController.Area.Active && !gameController.Area.ScrollingBackground.Paused;

			foreach( Goober goober in this.activeGoobers ) {
				if( shouldUpdate ) {
					goober.Update( timeElapsed );
				}

				// Only goobers on the ground within 100 units of the cursor are collected, and
				// they are made visible first so the pickup is seen.
				if( goober.GooberDataObj.ActivationType == Goober.GooberData.ActivateType.MouseOver && this.shouldPickUp && goober.OnGround && goober.DistanceTo( mousePos.x, mousePos.y ) < 100 ) {
					goober.ShowOnScreen = true;
					goober.Pickup( false );
				}

				// Goobers that end up left of the formation's right edge are collected
				// automatically.
				if( goober.X < gameController.Formation.FormationBounds.xMax ) {
					goober.ShowOnScreen = true;
					goober.Pickup( true );
				}
			}

			// Reset indices
			if(this.goldCooldown > 0) {
				// The streak resets once 0.75 seconds pass with no gold pickup.
				this.goldCooldown -= timeElapsed;
				if(this.goldCooldown <= 0) {
					this.goldIndex = -1;
				}
			}
		}

		/// <summary>
		/// Returns all goobers to the pool without running GooberComplete, so their payloads are
		/// never applied.
		/// </summary>
		public void Clear() {
			foreach( Goober goober in this.activeGoobers ) {
				goober.Clear();
				this.goobers.ReturnObject( goober );
			}
			this.activeGoobers.Clear();
		}
	}
}
