/*
 * Main help menu: a box with a title, intro text and seven topic buttons. Clicking a topic hides
 * this dialog and opens the guidebook message box with that topic's help text. The message box's
 * Continue callback reopens this menu through ShowMainGuidebookDialog. Topic text comes from
 * guidebookDefs, filled at construction with every text define whose key starts with "help", in
 * data-set order. Button index i, GuideBookDialogs value i and guidebookDefs[i] must therefore
 * line up. Layout sizes the box from the intro text's width and stacks the buttons below it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using Engine.Core;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	class GuidebookDialog : Dialog
	{
        Drawable background = new Drawable( "UI_GeneralBox" );
		Drawable title = new Drawable();
		Drawable text = new Drawable();
		
		DrawableButton close = new DrawableButton("UI_CloseButton", string.Empty);

        DrawableButton damageButton = new DrawableButton("UI_GenericBlueButton", "Damage");
        DrawableButton formationButton = new DrawableButton("UI_GenericBlueButton", "Formation");
        DrawableButton progressionButton = new DrawableButton("UI_GenericBlueButton", "Progression");
        DrawableButton lootButton = new DrawableButton("UI_GenericBlueButton", "Loot");
        DrawableButton softResetsButton = new DrawableButton("UI_GenericBlueButton", "Soft Resets");
        DrawableButton hotkeysButton = new DrawableButton("UI_GenericBlueButton", "Hotkeys");
        DrawableButton enchantmentPointsButton = new DrawableButton("UI_GenericBlueButton", "Enchantment Points");

        /// <summary>
        /// The order of the adds in the constructor sets each button's index, and so its topic.
        /// </summary>
        List<DrawableButton> guideBookButtons = new List<DrawableButton>();

        /// <summary>
        /// Help text defines in data-set order; index i feeds topic button i.
        /// </summary>
        List<TextDef> guidebookDefs = new List<TextDef>();

        public enum GuideBookDialogs
        {
            Damage,
            Formation,
            Progression,
            Loot,
            Soft_Resets,
            Hotkeys,
            Enchantment_Points,
        }

		public GuidebookDialog( Drawable parentClip ): base( parentClip )
		{
			name = "Guidebook Dialog";
			background.NineRect = new Rect( 0.4f, 0.4f, .6f, 0.6f );
             
            this.guideBookButtons.Add(damageButton);
            this.guideBookButtons.Add(formationButton);
            this.guideBookButtons.Add(progressionButton);
            this.guideBookButtons.Add(lootButton);
            this.guideBookButtons.Add(softResetsButton);
            this.guideBookButtons.Add(hotkeysButton);
            this.guideBookButtons.Add(enchantmentPointsButton);

			addChild( background );
			addChild( title );
			addChild( text );

            addChild( close );

            // Each button's index goes through a helper method, so each lambda captures its own
            // copy instead of the shared loop variable.
            for( int i = 0; i < guideBookButtons.Count; i++)
            {
                addChild (guideBookButtons[i]);
                AddButtonClickClosure (guideBookButtons[i], i);
            }

            close.OnClick += CloseClicked;

            PopulateGuidebookDefs();

		}
        void AddButtonClickClosure( DrawableButton button, int buttonIndex )
        {
            // Assignment, not +=, so any earlier click handler on the button is replaced.
            button.OnClick = () => { ButtonClicked( button, buttonIndex ); };
        }

        void ButtonClicked( DrawableButton button, int buttonIndex )
        {
            OpenMessageBox((GuideBookDialogs) buttonIndex);
        }

        /// <summary>
        /// Enum names become titles, so Soft_Resets shows as "Soft Resets". If there are fewer help
        /// defines than topics, indexing guidebookDefs throws.
        /// </summary>
        void OpenMessageBox(GuideBookDialogs button )
        {
            CloseClicked ();

            string desc = guidebookDefs[(int)button].Contents;
            string title = (button+string.Empty).Replace("_", " ");


            // Tabs in the help text are shown as single spaces.
            desc = desc.Replace("\t", " ");
            // The callback reopens this menu only when the message box reports true, which happens
            // on its Continue button.
            GameDialogs.Instance.ShowGuidebookMessageBox(title, desc, "Continue", ShowMainGuidebookDialog);

        }

        #region Handlers
        public void CloseClicked()
		{
			Hide( false );
		}
        #endregion

		/// <summary>
		/// The texts are set again on every show before Layout, because Layout sizes the box from
		/// their measured dimensions.
		/// </summary>
		public void Show()
		{
			Active = true;
			parentClip.addChild( this );

            title.SetTint( 255, 232, 66 );
            title.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("guidebook_dialog_title"), "Grobold19", "left" );
            text.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("guidebook_dialog_desc"), "Grobold14", "left" );
            Layout();

            ShowDialog();

            DialogManager.Instance.AddDialogToUpdate( this );
		}

        public override void ResolutionChanged( int width, int height )
        {
            base.ResolutionChanged( width, height );
            Layout();
        }

        public void Layout()
        {
            int centerX = GameSettings.ScreenWidth / 2;
            int centerY = GameSettings.ScreenHeight / 2;

            int leftPadding = 20;
            int topPadding = 10;
            float maxWidth = 0;


            // The box is the intro text's width plus 80 pixels, so a text 400 wide gives a box 480
            // wide.
            DialogWidth = (int) text.TextWidth + ( leftPadding * 4 );

            // Top Right
            close.X = DialogWidth - close.Width / 2f - close.Width;
            close.Y = close.Height / 2;

            // Title at the top
            Vector2 titleSize = title.GetSprite().TextDimensions;
            // Centers the title horizontally: a 200-wide title in a 480 box sits at X 140.
            title.X = (DialogWidth - titleSize.x ) / 2;
            title.Y = topPadding;

            // Desc just below title
            Vector2 descSize = text.GetSprite().TextDimensions;
            text.X = (DialogWidth - descSize.x ) / 2;
            text.Y = title.Y + title.TextHeight;


            // Find the widest button
            foreach (var button in this.guideBookButtons)
            {
                // The widest button sets a common width, so the column lines up.
                maxWidth = Math.Max( maxWidth, button.Width );
            }

            // Line up the buttons
            for (int i = 0; i < guideBookButtons.Count; i++)
            {

               
                guideBookButtons[i].SetWidth( (int) maxWidth);

                guideBookButtons[i].X = DialogWidth / 2 - guideBookButtons[i].Width / 2;
                // Rows start 10 pixels below the intro text and are spaced by button height plus
                // 10. With 40-high buttons and the text ending at 100, button 0 sits at 110 and
                // button 3 at 260.
                guideBookButtons[i].Y = (guideBookButtons[i].Height + topPadding) * i +(text.Y + text.TextHeight + topPadding);
            }

            // Height is taken from the Enchantment Points button because it is the last in the
            // list and so the lowest.
            DialogHeight = (int) ( this.enchantmentPointsButton.Y + this.enchantmentPointsButton.Height + topPadding * 2 );

            background.Width = DialogWidth;
            background.Height = DialogHeight;

            // Centers the box on the screen using the size just computed.
            X = centerX - DialogWidth / 2;
            Y = centerY - DialogHeight / 2;
        }

        public override void Update( float timeElapsed )
        {
            base.Update( timeElapsed );

        }

        /// <summary>
        /// Appends to the list and does not clear it, so it is meant to run once, which the
        /// constructor does.
        /// </summary>
        public void PopulateGuidebookDefs()
        {
            List<TextDef> textDefs = CrusadersGameDataSet.Instance.TextDefines;

            for(int i = 0; i < textDefs.Count; i++)
            {
                if ( textDefs[i].Key.StartsWith("help") )
                {
                    guidebookDefs.Add( textDefs[i] );
                }
            }

        }

        /// <summary>
        /// Message box callback: true reopens the menu, false leaves it closed.
        /// </summary>
        protected void ShowMainGuidebookDialog( bool show )
        {
            if (show)
            {
                Show();
            }
        }
	} // GuidebookDialog
}
