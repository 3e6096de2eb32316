/*
 * Shows the player's gold and DPS in a top-bar box. The constructor builds and stacks the child
 * drawables, and Layout places them against the background's size. UpdateDisplay passes campaign
 * values through SetGold, SetDPS and SetClickDamage. Subclasses override these virtual methods and
 * can change DPSFont, then set the text again.
 */
using Engine.Display;
using CrusadersGame.Defs;
using UnityEngine;
using Engine.Utilities;
using Engine.Core;

namespace CrusadersGame.GameScreen.UIComponents {
	public class DpsDisplay : Drawable {
		protected CrusadersGameController controller;
		protected Drawable background = new Drawable("UIPhone_Topbar_GoldDPSContainer");
		protected Drawable goldIcon;
		protected Drawable downArrow = new Drawable("UIPhone_MiniArrow");
		protected Drawable dpsIcon;
		protected CountingText dpsText = new CountingText();
		protected Drawable goldText = new Drawable();

		protected string DPSFont = "Grobold36";

		protected int paddingX = 25;
		protected int paddingY = 10;

		public DpsDisplay(CrusadersGameController controller) {

			this.controller = controller;


			background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			background.Width = 418;
			background.Height = 76;
			goldIcon = new Drawable("UIPhone_GoldIcon");
			dpsIcon = new Drawable("UIPhoneDPSIcon");


			// Add children
			addChild(background);
			addChild(goldIcon);
			addChild(dpsIcon);
			addChild(dpsText);
			addChild(goldText);
			addChild(downArrow);

			dpsText.SetText("0", DPSFont);
			goldText.SetText("0", DPSFont);

			dpsText.EnableDynamicResizing( 120, "Grobold26" );
		}

		public CountingText DPSText {
			get { return dpsText; }
		}

		/// <summary>
		/// Centre of the gold icon in the parent's coordinates: this display's X/Y plus the icon's
		/// offset plus half the icon's size.
		/// </summary>
		public Vector2 GoldIconPosition {
			get {
				return new Vector2(X + goldIcon.X + goldIcon.Width / 2, Y + goldIcon.Y + goldIcon.Height / 2);
			}
		}


		/// <summary>
		/// boxWidth is not read here. Positions come from fixed offsets and the 76-pixel background
		/// height, e.g. dpsIcon.Y = 76 / 2 = 38.
		/// </summary>
		public virtual void Layout(int boxWidth) {
			int goldIconWidth = 21;
			goldIcon.X = 10;
			goldIcon.Y = (background.Height - goldIcon.Height) / 2;
			dpsIcon.X = 230;
			dpsIcon.Y = background.Height / 2;
			goldText.X = goldIcon.X + paddingX + goldIconWidth;
			goldText.Y = goldIcon.Y;
			dpsText.X = dpsIcon.X + paddingX + dpsIcon.Width / 3;
			dpsText.SetY( goldText.Y );
			downArrow.X = background.Width - 10;
			downArrow.Y = background.Height / 2;
			downArrow.Rotation = -90;
		}




		public virtual void UpdateDisplay(ActiveCampaignData activeCampaignData) {
			SetGold(activeCampaignData.Gold);
			SetDPS(activeCampaignData.DPS);
			SetClickDamage(activeCampaignData.ClickDamage);
		}

		/// <summary>
		/// With flash set, the gold icon's animation restarts from frame 0 and stops on its last
		/// frame instead of looping.
		/// </summary>
		public virtual void SetGold(double gold, bool flash = false) {
			goldText.SetText(Utils.FormatBigNumber(gold), DPSFont);

			if ( flash ) {
				goldIcon.gotoAndPlay(0);
				goldIcon.StopAtEnd = true;
			}
		}


		public virtual void SetDPS(double dps, bool animate = false) {
			dpsText.SetValue( dps, animate, DPSFont );
		}

		/// <summary>
		/// Does nothing here, and GetClickDamageText returns null. DpsDisplayLarge overrides both
		/// to show click damage.
		/// </summary>
		public virtual void SetClickDamage(double clickDamage, bool animate = false) { }

		public virtual Drawable GetClickDamageText() { return null; }
		public virtual Drawable GetDPSText() { return dpsText; }
	}
}
