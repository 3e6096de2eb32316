/*
 * Shows one buff in the top bar as an icon over a background, with a hover tooltip. A translucent
 * overlay grows wider as the buff's remaining time shrinks. Init binds the box to a real BuffDef.
 * InitFakeData instead gives it only a name and icon, and its tooltip then comes only from
 * UpdateFakeBuffTooltip. Hovering rebuilds and shows the tooltip, and a click reports the box's
 * screen position through buffBoxClicked.
 */
using System;
using CrusadersGame.Defs;
using Engine.Display;
using UnityEngine;
using Engine.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class ActiveBuffBox : Drawable
	{
		BuffDef buffDef;
		string buffName;

		Action<ActiveBuffBox> removeBuff;
		public Action<float, float> buffBoxClicked;
		
		Drawable activeBuffBG					= new Drawable("BuffIconBG");
		UniformScaledGraphic buffIcon 	= new UniformScaledGraphic(38,38);
		Drawable cooldownBox			= new Drawable();

		float cdWidth;
		/// <summary>
		/// Full width of the icon area; the overlay width is derived from it.
		/// </summary>
		float cdBoxWidth				= 38;

		CrusadersGameController controller;

		public string FakeBuffType = string.Empty;

		ToolTipData toolTipData;
		
		ColoredGameToolTip ColoredGameToolTip = new ColoredGameToolTip();

		public ActiveBuffBox()
		{   
			addChild( activeBuffBG );
			addChild( buffIcon );
			addChild( cooldownBox );
			// Only the background receives mouse events, which is why the hover and click handlers
			// are attached to it.
			cooldownBox.MouseEnabled = false;
			buffIcon.MouseEnabled = false;
			
			// cdWidth is still 0 here, so the overlay starts with zero width until SetPercent
			// runs.
			cooldownBox.GetSprite().SetAsBox( (int)cdWidth, 38, Color.white, Color.white );
			
			cooldownBox.Alpha = 0.3f;
			activeBuffBG.Events.MouseEnter += ShowCardToolTip;
			activeBuffBG.Events.MouseExit += HideCardToolTip;
			activeBuffBG.Events.MouseClick += ShowActiveBuffDetailsBox;
		}

		public BuffDef Def => buffDef;
		public string BuffName => buffName;

		public void Init( BuffDef def, CrusadersGameController controller, Action<ActiveBuffBox> removeBuff )
		{
			// Reset because a box taken from the pool may have been used as a fake box before.
			FakeBuffType = string.Empty;
			this.controller = controller;
			toolTipData = new ToolTipData(controller);
			this.removeBuff = removeBuff;

			buffDef = def;
			buffName = def.Name;

			buffIcon.SetGraphicByID( def.Graphic );
		}

		public void InitFakeData(string name, int graphicId, CrusadersGameController controller)
		{
			InitFakeData(name, controller);
			buffIcon.SetGraphicByID(graphicId);
		}

		public void InitFakeData(string name, string graphicName, CrusadersGameController controller)
		{
			InitFakeData(name, controller);
			buffIcon.SetGraphicByName(graphicName);
		}

		void InitFakeData(string name, CrusadersGameController controller)
		{
			buffName = name;
			// A null def marks the box as fake: Update returns early, and tooltip rebuilds from
			// the def are skipped.
			buffDef = null;
			toolTipData = new ToolTipData(controller);
		}
		public void UpdateFakeBuffTooltip(string description, int? timeRemaining, Rarity? rarity, string effect )
		{
			if( buffDef == null )
			{
				toolTipData.BuildFrom( buffName, description, timeRemaining, rarity, effect );
			}
		}

		public void Update()
		{
			if( buffDef == null )
			{
				return;
			}
			// The fraction is remaining time over total time, clamped to at most 1; 30 seconds
			// left of 120 gives 0.25.
			float percent = buffDef.RemainingTime / buffDef.TotalDuration;
			if( percent > 1 )
			{
				percent = 1;
			}
			SetPercent( percent );
		}

		public void SetPercent( float percent )
		{
			// The overlay covers the elapsed share. At 0.25 it is 38 - 9.5 = 28.5 wide, drawn as
			// 28.
			cdWidth = cdBoxWidth - (cdBoxWidth*percent);
			cooldownBox.GetSprite().SetAsBox( (int)cdWidth, 38, Color.blue, Color.blue );
			if( buffDef != null )
			{
				// The tooltip is rebuilt on each call so that its remaining time stays current.
				toolTipData.BuildFrom( buffDef, false, true );
			}
			this.ColoredGameToolTip.Init(toolTipData);
		}

		void RemoveBuffEvent( Drawable e )
		{
			if( removeBuff != null )
			{
				removeBuff( this );
			}
		}

		void ShowCardToolTip( Drawable e )
		{
			if( buffDef != null )
			{
				toolTipData.BuildFrom( buffDef, false, true );
			}

			this.ColoredGameToolTip.Init(toolTipData);
			ColoredGameToolTip.Show(DialogManager.Instance.GetUILayer(), ScreenX, ScreenY);
		}

		void HideCardToolTip( Drawable e )
		{
			ColoredGameToolTip.Hide();
		}

		void ShowActiveBuffDetailsBox( Drawable e )
		{
			if( buffBoxClicked != null )
			{
				buffBoxClicked( (float)this.ScreenX, (float)this.ScreenY);
			}
		}
	}
}
