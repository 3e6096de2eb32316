/*
 * A drawable panel that shows one effect source's name, its owner, a buff or debuff arrow and its
 * description for a hero, or else a single centered header line. Init subscribes to the source's
 * description-updated event and to the campaign's display-values event unless temp is true. Either
 * event re-reads the description, runs Layout again and then calls the optional updateLayout
 * callback, so a container can restack panels using BoxHeight. Hide removes those handlers and
 * clears the references, and both Init and InitHeader call it first so a reused panel drops the
 * handlers of its previous source.
 */
using System;
using UnityEngine;
using Engine.Display;
using CrusadersGame.Defs;
using Engine.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;

namespace CrusadersGame.Dialogs
{
	class FormationDescription : Drawable
	{
        public enum DescriptionType
        {
            IsSource,
            IsTarget,
        }

        /// <summary>
        /// Panel width; Layout uses it to center the divider line.
        /// </summary>
        int width;
        /// <summary>
        /// Full panel height, recomputed by Layout and InitHeader from the bottom of the last text
        /// plus 15 pixels.
        /// </summary>
        float boxHeight;
        /// <summary>
        /// Optional owner callback that runs after each event-driven relayout; it is null when the
        /// parameterless constructor is used.
        /// </summary>
        Action updateLayout;

        public FormationDescription() :this( null ){}
        public FormationDescription( Action updateLayout )
        {
            this.updateLayout = updateLayout;
            sourceText.Tint = new Color( 1.0f, .917f, 0 );
            titleText.Tint = new Color( 1.0f, .917f, 0 );
            line.NineRect = new Rect( .49f, .49f, 0.5f, 0.5f );
        }

        Drawable buffIcon = new Drawable();
        Drawable line = new Drawable( "LineFade" );
        Drawable titleText = new Drawable();
        Drawable sourceText = new Drawable();
        Drawable descText = new Drawable();
        Drawable headerText = new Drawable();


        IEffectSourceWithBubble source;
        DescriptionType type;
        Hero hero;
        CrusadersGameController controller;


		public float BoxHeight { get { return boxHeight; } }

        /// <summary>
        /// source must be non-null because source.Name is read unconditionally, and controller is
        /// needed only when temp is false. If hero is null the description stays empty.
        /// </summary>
        public void Init( IEffectSourceWithBubble source, DescriptionType type, CrusadersGameController controller, Hero hero, int width, string description = null, bool temp = false )
        {
            // Detaches any handlers left from a previous Init before new ones are added.
            Hide();

            addChild( buffIcon );
            addChild( line );
            addChild( titleText );
            addChild( sourceText );
            addChild( descText ); 
            // The panel may have been used as a header before, so the header child is swapped out
            // for the detail children.
            removeChild( headerText );

            this.source = source;
            this.type = type;
            this.controller = controller;
            this.hero = hero;


            // Temp panels show a snapshot and do not follow later description or value changes.
            if ( !temp )
            {
                source.OnDescriptionUpdated += UpdateDescription;
                controller.ActiveCampaignData.EventDispatcher.DisplayValuesUpdated += DisplayValuesUpdate;
            }

            this.width = width;

            // The divider spans 80% of the panel. For width 300 it is 240 wide, and Layout puts it
            // at X = (300 - 240) / 2 + 10 = 40.
            line.Width = width * .8f;
            
            titleText.SetText( source.Name, "Grobold16", "left" );
            if ( type == DescriptionType.IsTarget )
            {
                sourceText.SetText( "from " + source.OwnerName, "Grobold12", "left" );
            }
            else
            {
                sourceText.SetText( string.Empty, "Grobold12", "left" );
            }

            UpdateDescriptionText();


            string desc = string.Empty;

            if ( source != null && hero != null )
            {
                if( type == DescriptionType.IsSource )
                {
                    desc = source.GetDescription();
                }

                if ( type == DescriptionType.IsTarget )
                {
                    desc = source.GetActiveDescriptionForHero( hero );
                }
            }
                
            // The wrap width is set before SetText so the text wraps at 20 pixels less than the
            // panel, for example 280 for a 300-wide panel.
            descText.TextAreaWidth = width - 20;
            descText.SetText( desc, "Verdana14", "left" );

            // Any result other than Buff or Debuff leaves the icon's graphic as it was.
            switch ( source.GetBuffOrDebuffOn( hero ) )
            {
                case BubbleBuffType.Buff:
                    buffIcon.LoadFromGraphicName( "UIPhone_BuffGreenArrow" );
                    break;

                case BubbleBuffType.Debuff:
                    buffIcon.LoadFromGraphicName( "UIPhone_BuffRedArrow" );
                    break;
            }

            // Runs last because the positions and BoxHeight depend on the rendered text height and
            // the icon width.
            Layout();
        }


        /// <summary>
        /// Rebuilds only the description text and reuses the wrap width set in Init. If source or
        /// hero is null, the text is left unchanged.
        /// </summary>
        private void UpdateDescriptionText()
        {
            if ( source != null && hero != null )
            {
                string desc = string.Empty;

                if( this.type == DescriptionType.IsSource )
                {
                    desc = source.GetDescription();
                }
                if ( this.type == DescriptionType.IsTarget )
                {
                    desc = source.GetActiveDescriptionForHero( hero ); 

                }

                descText.SetText( desc, "Verdana14", "left" );
            }
        }



        /// <summary>
        /// Detaches from events and clears references but does not remove children. controller must
        /// still be set whenever source is non-null.
        /// </summary>
        public void Hide()
        {
            if ( source != null )
            {
                source.OnDescriptionUpdated -= UpdateDescription;
                controller.ActiveCampaignData.EventDispatcher.DisplayValuesUpdated -= DisplayValuesUpdate;
                source = null;
            }
            hero = null;
            controller = null;
        }

        public void InitAsSourceHeader( int width )
        {
            InitHeader( width, CrusadersGameDataSet.Instance.GetTextDefineByKey( "formation_description_outgoing_text" ) );
        }

        public void InitAsTargetHeader( int width )
        {
            InitHeader( width, CrusadersGameDataSet.Instance.GetTextDefineByKey( "formation_description_incoming_text" ) );
        }

        /// <summary>
        /// Header mode: the detail children are removed and headerText is centered across the full
        /// width. With headerText at Y 0 and a text height of 20, BoxHeight becomes 35.
        /// </summary>
        private void InitHeader( int width, string text )
        {
            Hide();

            this.width = width;
            source = null;
            removeChild( buffIcon );
            removeChild( line );
            removeChild( titleText );
            removeChild( sourceText );
            removeChild( descText );
            addChild( headerText );

            headerText.TextAreaWidth = width;
            headerText.SetText( text, "Grobold16", "center" );

            boxHeight = headerText.Y + headerText.TextHeight + 15;
        }




        #region Layout
        public void Layout()
        {
            titleText.X = buffIcon.Width + 15;
            
            sourceText.X = buffIcon.Width + 15;
            sourceText.Y = titleText.Y + 20;

            buffIcon.Y = 5;

            line.X = ( width - line.Width ) / 2 + 10;
            line.Y = sourceText.Y + 20;

            descText.Y = line.Y + 5;

            boxHeight = descText.Y + descText.TextHeight + 15;
        }
        #endregion

        /// <summary>
        /// Matches the dispatcher's event signature and passes on to the shared refresh path.
        /// </summary>
        private void DisplayValuesUpdate( ActiveCampaignData activeCampaign )
        {
            UpdateDescription( null );
        }

        /// <summary>
        /// The src argument is ignored. The refresh always re-reads the stored source, then runs
        /// Layout, then runs the owner callback, so the owner sees the new BoxHeight.
        /// </summary>
        private void UpdateDescription( IEffectSourceWithBubble src = null )
        {
            UpdateDescriptionText();

            Layout();

            if ( updateLayout != null )
            {
                updateLayout();
            }
        }
	} // class FormationDescription
} // namespace CrusadersGame.Dialogs
