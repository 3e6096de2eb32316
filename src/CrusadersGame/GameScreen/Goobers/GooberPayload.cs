/*
 * Holds the reward a goober grants and applies it to the game state. A GooberManager factory
 * method calls one Init method to set the kind and amount. GooberManager.GooberComplete calls
 * Execute to credit the reward. PickedUp fires the pickup event and, for gold collected
 * automatically, scales the amount and relabels the goober.
 */
using Engine.Data;
using CrusadersGame.Defs;
using CrusadersGame.Actions;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
namespace CrusadersGame.GameScreen.Goobers {
	public class GooberPayload : GameAction {
		public enum PayloadType {
			Gold,
			QuestItem,
			Chest,
			Ruby,
			Event,
			Buff,
			FakeQuestItem,
			BonusBossIdols,
		}

		/// <summary>
		/// Only one Init call is expected per payload; amount stays 0 for fake quest and buff
		/// payloads, and def is used only for buffs.
		/// </summary>
		private PayloadType type;
		private Goober.GooberData gooberData;

		private double amount = 0;
		private DataDef def;

		public GooberPayload( Goober.GooberData gooberData ) {
			this.gooberData = gooberData;
		}

		public void InitGold( double amount ) {
			this.amount = amount;
			this.type = PayloadType.Gold;
		}

		public void InitQuest( int amount ) {
			this.amount = amount;
			this.type = PayloadType.QuestItem;
		}

		public void InitFakeQuest() {
			this.type = PayloadType.FakeQuestItem;
		}

		public void InitChest( int amount ) {
			this.amount = amount;
			this.type = PayloadType.Chest;
		}

		public void InitRuby( double amount ) {
			this.amount = amount;
			this.type = PayloadType.Ruby;
		}

		public void InitEventToken( int amount ) {
			this.amount = amount;
			this.type = PayloadType.Event;
		}

		public void InitBuff( BuffDef def ) {
			this.type = PayloadType.Buff;
			this.def = def;
		}

		public void InitBonusBossIdols( double amount ) {
			this.amount = amount;
			this.type = PayloadType.BonusBossIdols;
		}

		/// <summary>
		/// Returns true for every known type; chest and fake quest payloads change no data here.
		/// </summary>
		public bool Execute( CrusadersGameController controller ) {
			ActiveCampaignData ad = controller.ActiveCampaignData;
			switch( this.type ) {
				case PayloadType.Gold:
					ad.AddGold( amount, true );
					return true;
				case PayloadType.QuestItem:
					ad.CurrentArea.AddQuestProgress( controller, (int)amount, false );
					return true;
				case PayloadType.Chest:
					return true;
				case PayloadType.Ruby:
					// The amount is cast to int, so any fractional ruby amount is dropped.
					int rubies = ad.UserData.RedRubies;
					ad.UserData.RedRubies = rubies + (int)amount;
					return true;
				case PayloadType.Event:
					// Tokens are released from the event's buffer only when an event is active;
					// otherwise they are dropped, though Execute still reports success.
					SpecialEventHandler activeEvent = ad.UserData.SpecialEvents.GetActiveEvent();
					if( activeEvent != null ) {
						activeEvent.EventToken.UnBufferTokens( (int)amount );
					}

					return true;
				case PayloadType.Buff:
					ad.UserData.BuffHandler.BuffPickedUp( (BuffDef)def );
					return true;
				case PayloadType.FakeQuestItem:
					return true;
				case PayloadType.BonusBossIdols:
					ad.UserData.ResetHandler.AddBonusBossIdols(this.amount);
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Example: with a multiplier of 0.5, 100 gold becomes 50, and since amount is overwritten,
		/// Execute adds 50 from then on.
		/// </summary>
		public void PickedUp(CrusadersGameController controller, bool wasAutoPickup) {
			controller.ActiveCampaignData.EventDispatcher.FireGooberPickedUp(this.type);

			if(this.type == PayloadType.Gold) {
				if(wasAutoPickup) {
					this.amount *= controller.ActiveCampaignData.CurrentRules.AutomaticallyPickedUpGoldMultiplier;
					if(controller.ActiveCampaignData.CurrentRules.AutoGoldDebuffIconID != 0) {
						this.gooberData.PickupGraphic = Engine.Display.GraphicFactory.Instance.GetGraphicDefByID(controller.ActiveCampaignData.CurrentRules.AutoGoldDebuffIconID);
					}
					this.gooberData.Text = GooberManager.GetGoldGooberText(this.amount);
				}
			}
		}
	}
}
