using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using Engine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The hero info box's button for the formation buffs on its hero: it shows how many there
	/// are and, when clicked, asks the box to list them. It is hidden when there are none.
	/// </summary>
	public class HeroInfoFormationBuffs : Drawable
	{
		private DrawableButton button = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
		private bool hasFormationBuffs;

		public Action OnFormationBuffsClicked;

		public HeroInfoFormationBuffs()
		{
			button.MatchTextSize = false;
			button.SetWidth(160);
			button.OnClick = Clicked;
			addChild(button);
		}

		public bool HasFormationBuffs
		{
			get { return hasFormationBuffs; }
		}

		public void Init(Hero hero, List<FormationSlot> slots)
		{
			int count = hero.HeroEffectBubbles.Count();
			hasFormationBuffs = count > 0;
			button.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_formation_buffs_button").Replace("$(amount)", string.Empty + count), "Grobold14", "left", 1f);
			Visible = hasFormationBuffs;
		}

		private void Clicked()
		{
			if (OnFormationBuffsClicked != null)
			{
				OnFormationBuffsClicked();
			}
		}
	}
}
