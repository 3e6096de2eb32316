/*
 * Shows a 700 by 100 dialog, closed by clicking its background, that announces doubled gold. Show
 * formats the amount and twice the amount into the BEFORE and AFTER placeholders of a localized
 * text, then centers that text vertically in the box.
 */
using UnityEngine;
using Engine.Display;

using Engine.Dialogs;

namespace CrusadersGame.Dialogs
{
	public class GoldDoubledMessage : Dialog
	{
        Drawable background = new Drawable();
        Drawable goldText = new Drawable();

		public GoldDoubledMessage( Drawable parentClip ): base( parentClip )
		{     
			DialogWidth = 700;
			DialogHeight = 100;
			
            // Replaces the instance created by the field initializer with a speech-bubble graphic
            // stretched to the dialog size.
            background = new Drawable( "UI_TutorialSpeechBubble" );
			background.NineRect = Drawable.DefaultNineRect;
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            goldText.TextAreaWidth = DialogWidth;

            addChild ( background );
            addChild ( goldText );

			ClickBackgroundToClose = true;

		}

        public void Show( double goldAmount )
        {
            // Both amounts go through the same big-number formatting. For 1500 gold the texts are
            // the formatted 1500 and 3000.
            string currentAmountString = Engine.Utilities.Utils.FormatBigNumber( goldAmount, false );
            string doubledAmountString = Engine.Utilities.Utils.FormatBigNumber( goldAmount * 2, false );

            string goldTextValue = Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey( "gold_doubled_text" );

            goldTextValue = goldTextValue.Replace( "BEFORE", currentAmountString );
            goldTextValue = goldTextValue.Replace( "AFTER", doubledAmountString );

            goldText.SetTextWithHighlightFormating( goldTextValue, new Color( 1.0f, 0.902f, 0.251f ), "Grobold36", "center"  );
            // The literal 100 matches DialogHeight. A text 40 high is placed at Y 30.
            goldText.Y = ( 100 - goldText.TextHeight ) / 2;

            ShowDialog();
        }

	} 
} 
