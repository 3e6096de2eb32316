using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// Row of buff type buttons in the top bar, one per effect kind. Clicking a button drops down
	/// the buffs of that kind from the inventory, where they can be used; clicking it again, or
	/// another button, closes it.
	/// </summary>
	public class BuffsQuickMenu : Drawable
	{
		private const int ButtonGap = 4;

		/// <summary>
		/// Effect kind of each button, in screen order.
		/// </summary>
		private static readonly string[] EffectKeys =
		{
			"global_dps_multiplier_mult",
			"gold_multiplier_mult",
			"global_click_damage_dps_percent",
			"critical_click_chance_damage_mult",
			"increase_monster_spawn_time_mult",
			"seconds_worth_of_gold",
			"dps_to_all_monsters"
		};

		private Drawable dropDownParent;
		private BuffsDropDownBox dropDown;
		private List<DrawableButton> buttons = new List<DrawableButton>();
		private int openTab = -1;

		private UserData userData;
		private CrusadersGameController controller;
		private HashSet<BuffDef> newBuffDefs;
		private Action<BuffDef> buffButtonPressedCallback;

		/// <summary>
		/// The drop-down is shown in dropDownParent, or in this menu when it is null; large picks
		/// the large drop-down.
		/// </summary>
		public BuffsQuickMenu(Drawable dropDownParent, bool large)
		{
			this.dropDownParent = dropDownParent;
			dropDown = large ? new BuffsDropDownBoxLarge() : new BuffsDropDownBox();
			dropDown.PositionMenu = PositionMenu;

			for (int i = 0; i < EffectKeys.Length; i++)
			{
				DrawableButton button = new DrawableButton("BuffQuickMenuButton", string.Empty);
				// The background frame picks the icon of the effect kind.
				button.background.gotoAndStop(i);
				int tab = i;
				button.OnClick = delegate { TabClicked(tab); };
				buttons.Add(button);
				addChild(button);
			}
		}

		/// <summary>
		/// A null newBuffDefs stars nothing.
		/// </summary>
		public void Init(UserData userData, CrusadersGameController controller, HashSet<BuffDef> newBuffDefs, Action<BuffDef> buffButtonPressedCallback)
		{
			this.userData = userData;
			this.controller = controller;
			this.newBuffDefs = newBuffDefs ?? new HashSet<BuffDef>();
			this.buffButtonPressedCallback = buffButtonPressedCallback;
			CloseDropDown();
			Layout();
		}

		public void Layout()
		{
			float x = 0;
			foreach (DrawableButton button in buttons)
			{
				button.X = x;
				button.Y = 0;
				x += button.Width + ButtonGap;
			}
		}

		private void TabClicked(int tab)
		{
			if (openTab == tab)
			{
				CloseDropDown();
				return;
			}
			openTab = tab;
			string effectKey = EffectKeys[tab];
			dropDown.Init(userData.BuffHandler.GetBuffsByType(effectKey), controller, userData, tab, effectKey, newBuffDefs, buffButtonPressedCallback);
			dropDown.Show(dropDownParent ?? this);
			PositionMenu(tab);
		}

		/// <summary>
		/// Centres the drop-down under the button of the open tab.
		/// </summary>
		private void PositionMenu(int tab)
		{
			DrawableButton button = buttons[tab];
			Vector2 below = new Vector2(button.X + button.Width / 2, button.Y + button.Height);
			if (dropDownParent != null)
			{
				Engine.Utilities.VectorD global = LocalToGlobal(new Engine.Utilities.VectorD(below.x, below.y));
				Engine.Utilities.VectorD local = dropDownParent.GlobalToLocal(global);
				below = new Vector2((float)local.x, (float)local.y);
			}
			dropDown.X = below.x - dropDown.Width / 2;
			dropDown.Y = below.y;
		}

		private void CloseDropDown()
		{
			openTab = -1;
			dropDown.Hide();
		}
	}
}
