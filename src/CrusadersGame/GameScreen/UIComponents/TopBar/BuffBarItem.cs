/*
 * A small buff-bar button for one effect key, drawing a background graphic with an icon centred on
 * it. Init picks the icon from the Epic-rarity buff define whose effect key matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class BuffBarItem : Drawable
	{
		private Drawable buffButtonBG				= new Drawable("BuffDropdown_BuffIcon");
		private UniformScaledGraphic buffButtonIcon = new UniformScaledGraphic(22,22);

		private string effectKey;

		public BuffBarItem(string effectKey)
		{
			this.effectKey = effectKey;
			buffButtonIcon.MouseEnabled = false;

			addChild( buffButtonBG );
			addChild( buffButtonIcon );
		}

		public Drawable BuffButtonBG => buffButtonBG;
		public string EffectKey => effectKey;

		public void SetAlternateBG(string alternateBG)
		{
			if(alternateBG != null)
			{
				buffButtonBG.LoadFromGraphicName(alternateBG, -1, -1);
			}
			// The icon is resized to 100 by 100 whether or not a new background was given.
			buffButtonIcon.SetSize(100,100);
		}

		public void Init( UserBuffHandler buffHandler )
		{
			List<BuffDef> defs = CrusadersGameDataSet.Instance.BuffDefines;
			// EffectKey is called on every buff define; a define whose effect key is null simply
			// does not match.
			List<BuffDef> filteredDefs = defs.Where( buff => string.Equals( CrusadersUtils.EffectKey( buff.CurrentEffectString ), effectKey ) ).ToList();
			BuffDef epicBuffDef = filteredDefs.Find( item => item.RarityValue == Rarity.Epic );
			// At least one matching Epic define must exist, because the search result is used
			// without a null check.
			buffButtonIcon.SetGraphicByID( epicBuffDef.Graphic );
			Layout();
		}

		public void Layout()
		{
			// Centres the icon on the background; a 40-wide background with a 22 maximum icon
			// width gives X = 9.
			buffButtonIcon.X = (buffButtonBG.Width - buffButtonIcon.MaxWidth) / 2;
			buffButtonIcon.Y = (buffButtonBG.Height - buffButtonIcon.MaxHeight) / 2;
		}
	}
}
