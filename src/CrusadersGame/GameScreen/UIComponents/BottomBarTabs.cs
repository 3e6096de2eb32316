/*
 * Builds one button per BottomBarTab value, each with an icon taken from a graphic list indexed
 * the same way, and reports clicks as tab selections. A button's index in tabButtons equals its
 * enum value, so the code casts freely between the two. The list given to SetVisibleTabs and to
 * the position lookups sets each visible tab's slot. SetTab disables the chosen button and then
 * calls OnTabChanged.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Utilities;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class BottomBarTabs : Drawable
	{
		/// <summary>
		/// Order matters: each value is used as an index into tabButtons and into both graphic
		/// lists.
		/// </summary>
		public enum BottomBarTab
		{
			Heros,
			Inventory,
			DailyQuests,
			Achievements,
			Stats,
			Trinkets,
			Chests,
			AchieveStats,
			Abilities,
		}

		List<string> tabGraphics = new List<string>()
		{ "UIPhone_TabIcon_Crusaders", "UIPhone_TabIcon_Inventory", "UIPhone_TabIcon_Quests", "UIPhone_TabIcon_Achieves", "TabIcon_Stats", "UIPhone_TabIcon_Trinket", "UIPhone_TabIcon_Inventory", "UIPhone_TabIcon_Achieves", "UIPhone_TabIcon_Abilities" };
		List<string> largeTabGraphics = new List<string>()
		{ "TabIcon_Crusaders", "TabIcon_Inventory", "TabIcon_Quests", "TabIcon_Achieves", "TabIcon_Stats", "TabIcon_Inventory", "ChestTabIcon", "TabIcon_Achieves", "TabIcon_Achieves" };
		List<System.Action> tabCallbacks;

		List<Engine.Display.DrawableButton> tabButtons;

		public System.Action<BottomBarTab> OnTabChanged;

		public BottomBarTabs()
		{
			tabButtons = new List<Engine.Display.DrawableButton>();
			// Buttons are created in graphic-list order, so index i matches enum value i; small
			// icons are 40-unit scaled graphics centred on the button.
			for (int i = 0; i < tabGraphics.Count; i++)
			{
				Engine.Display.DrawableButton tab = null;
				int yTranslation = 5;
				if (UISettings.LargeBottomBarTabs)
				{
					tab = new Engine.Display.DrawableButton("UIPhone_HeroBench_Tab", "");
					tab.MatchTextSize = false;
					yTranslation = 10;
				}
				else
				{
					tab = new Engine.Display.DrawableButton("UI_BrownTabBarTab", "");
					tab.MatchTextSize = false;
				}
				
				tabButtons.Add(tab);

				Drawable icon = null;
				if (UISettings.LargeBottomBarTabs)
				{
					icon = new Drawable(tabGraphics[i]);
					icon.Y = yTranslation;
					icon.X = tab.Width / 2.0f;
				}
				else
				{
					int iconSize = 40;
					var scaled = new UniformScaledGraphic(iconSize, iconSize, 1.0f);
					scaled.SetGraphicByName(tabGraphics[i]);
					icon = scaled;
					icon.Y = yTranslation - (iconSize / 2);
					icon.X = tab.Width / 2.0f - (iconSize / 2);
				}

				icon.MouseEnabled = false;

				tab.addChild(icon);
				addChild(tab);
				tab.X = tab.Width * i;

				AddTabClickClosure(tab, i);
			}
		}

		/// <summary>
		/// Detaches every button, then re-adds only the listed ones, placed at button width times
		/// list position.
		/// </summary>
		public void SetVisibleTabs(List<BottomBarTab> tabs)
		{
			for (int i = 0; i < tabButtons.Count; i++)
			{
				if (tabButtons[i].Parent != null)
				{
					tabButtons[i].Parent.removeChild(tabButtons[i]);
				}
			}

			for (int i = 0; i < tabs.Count; i++)
			{
				var tab = tabButtons[(int)tabs[i]];
				addChild(tab);
				tab.X = tab.Width * i;
			}
		}

		/// <summary>
		/// Returns the centre X of a tab's slot: with 60-wide buttons and the tab at list index 2,
		/// x = 120 + 30 = 150. A tab missing from the list gives the left edge of the last slot,
		/// and an empty list gives 0.
		/// </summary>
		public float GetXPositionOfTab(List<BottomBarTab> tabs, BottomBarTab tab)
		{
			float x = 0.0f;
			for (int i = 0; i < tabs.Count; i++)
			{
				var button = tabButtons[(int)tabs[i]];
				x = button.Width * i;
				if (tabs[i] == tab)
				{
					x += button.Width / 2.0f;
					break;
				}
				
			}

			return x;
		}
		
		public DrawableButton GetTab(List<BottomBarTab> tabs, BottomBarTab tab)
		{
			for (int i = 0; i < tabs.Count; i++)
			{
				var button = tabButtons[(int)tabs[i]];
				if (tabs[i] == tab)
				{
					return button;
				}
			}

			return null;
		}

		public float GetTabButtonWidth()
		{
			return tabButtons[0].Width;
		}
		
		/// <summary>
		/// Taking tab and tabIndex as parameters gives each delegate its own copy; capturing the
		/// constructor's loop variable directly would share one i across all buttons.
		/// </summary>
		public void AddTabClickClosure(Engine.Display.DrawableButton tab, int tabIndex)
		{
			tab.OnClick = delegate()
			{
				TabClicked(tab, tabIndex);
			};
		}

		public void TabClicked(Engine.Display.DrawableButton tab, int tabIndex)
		{
			SetTab((BottomBarTab)tabIndex);
		}

		public void EnableAllTabs()
		{
			for (int i = 0; i < tabButtons.Count; i++)
			{
				tabButtons[i].Enabled = true;
			}
		}

		/// <summary>
		/// The active button is disabled so it can't be clicked again until EnableAllTabs runs.
		/// </summary>
		public void SetTab(BottomBarTab tab)
		{
			Engine.Display.DrawableButton activeTab = tabButtons[(int)tab];
			for (int i = 0; i < tabButtons.Count; i++)
			{
				tabButtons[i].Enabled = !(activeTab == tabButtons[i]);
			}
			if (OnTabChanged != null)
			{
				OnTabChanged(tab);
			}
		}
	}
}
