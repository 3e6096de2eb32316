/*
 * Shows a tooltip either as a chest card or as text on a background whose frame follows the item
 * rarity. Init swaps in the needed children and records which kind is shown. Show adds the tooltip
 * to a parent and calls Layout. Layout places it near the given point only when both coordinates
 * are given, and pulls it back inside the screen.
 */
using Engine.Core;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class ColoredGameToolTip: Drawable 
	{
		private ColoredToolTip toolTipContents;
		private Drawable toolTipBG = new Drawable("BuffDropdown");
		private GameScreen.Loot.ChestCard card;
		private Drawable parentClip;
		private bool isCard;
		
		public ColoredGameToolTip()
		{
			toolTipBG.NineRect = new UnityEngine.Rect( .5f, .55f, .5f, .55f );
		}

		public void Init( ToolTipData data )
		{
			// All three children are removed first, so a reused tooltip shows only the kind now
			// asked for. The card and the text view are created lazily and kept for reuse.
			removeChild( toolTipBG );
			removeChild( toolTipContents );
			removeChild( card );
			if( data.IsCard ){
				isCard = true;
				if( card == null ){
					card = new GameScreen.Loot.ChestCard();
				}
				addChild( card );
				card.Init( data.CardDef, true );
			}else{
				if( toolTipContents == null ){
					toolTipContents = new ColoredToolTip();
				}
				isCard = false;
				addChild( toolTipBG );
				addChild( toolTipContents );
				toolTipContents.Init( data );
				// Rarity picks the background frame; with no rarity, frame 0 is used.
				toolTipBG.gotoAndStop( (int)( data.ItemRarity == null ? 0 : data.ItemRarity ) );
			}
			}

		public void Layout( int x, int y )
		{
			if( !isCard ){
				int hpadding = 15;
				int vpadding = 15;
				
				toolTipContents.X = hpadding;
				toolTipContents.Y = vpadding;
				toolTipBG.Width = toolTipContents.ToolTipWidth + hpadding * 2;
				toolTipBG.Height = toolTipContents.ToolTipHeight + vpadding * 2;
				
				// The box is centred above the point with 25 spare; if it would go above the
				// screen it drops to 40 below the point. It is then kept at least 20 from the
				// left, right and bottom edges.
				if( x != -1 && y != -1 ){
					X = x - toolTipBG.Width / 2;
					Y = y - toolTipBG.Height - 25;
					if( X < 0 ){
						X = 20;
					}
					
					if( Y < 0 ){
						Y = y + 40;
					}
					
					if( X + toolTipBG.Width > GameSettings.ScreenWidth ){
						X = GameSettings.ScreenWidth - toolTipBG.Width - 20;
					}
					
					if( Y + toolTipBG.Height > GameSettings.ScreenHeight ){
						Y = GameSettings.ScreenHeight - toolTipBG.Height - 20;
					}
				}
				}else
					if( x != -1 && y != -1 ){
						X = x;
						Y = y - card.FullHeight / 2;
						if( Y - card.FullHeight / 2 < 0){
							X = x - card.FullWidth / 2;
							Y = 10 + card.FullHeight / 2;
						}
						if( X - card.FullWidth / 2 < 0){
							X = 10 + card.FullWidth / 2;
						}
						if( X + card.FullWidth / 2 > GameSettings.ScreenWidth ){
							X = GameSettings.ScreenWidth - card.FullWidth/2 - 10;
						}
					}
		}
		
		/// <summary>
		/// The -1 defaults make Layout skip positioning, so the tooltip keeps its previous X and Y.
		/// </summary>
		public void Show(Drawable parentClip, int x = -1, int y = -1 ){
			this.parentClip = parentClip;
			parentClip.addChild(this);
			Layout( x, y );
		}
		
		/// <summary>
		/// Does nothing if Show was never called.
		/// </summary>
		public void Hide(){
			if( parentClip != null )
			{
				parentClip.removeChild(this);
			}
		}
	}
}
