/*
 * Variant of the achievements panel that takes the arrow buttons off the display, draws larger
 * list items from its own pool and fits the pane and mask to the size it is given. It shares the
 * base class's registry and the static buckets. UpdateList redisplays the already registered items
 * after applying the recent-unlock sort, filtered by unlock state.
 */
using Engine.Display;
using Engine.Core;
using System.Collections.Generic;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    // A version of the achievements panel that does not have the scroll arrows and has different UIs for the sortable list of achievements
    public class AchievementsPanelLarge : AchievementsPanel
    {
        ObjectPool<AchievementsListItemLarge> achievementsListItemPoolLarge = new ObjectPool<AchievementsListItemLarge>();

        public AchievementsPanelLarge(CrusadersGameController gameController) : base(gameController) 
        {
            // The base constructor added and wired the arrows; here they are only taken off the
            // display.
            removeChild(leftArrowButton);
            removeChild(rightArrowButton);
        }

        public void Init()
        {
        }

        /// <summary>
        /// Same registration as the base, with 450 and 132 in place of 80 and 87.
        /// </summary>
        public override RecycledScrollItem<AchievementDef, AchievementsListItem> GetScrollPaneItem(AchievementDef def)
        {
            var item = new RecycledScrollItem<AchievementDef, AchievementsListItem>(def, 450, 132, GetAchievementListItem, ReturnAchievementListItem);
            paneItemsByAchievement[def.ID] = item;
            return item;
        }

        /// <summary>
        /// Draws from this class's own pool, so large items come from and go back to that pool
        /// only; layer 14 ties them to the same mask.
        /// </summary>
        protected override AchievementsListItem GetAchievementListItem(AchievementDef def)
        {
            var item = achievementsListItemPoolLarge.GetNextObject();
            item.MaskLayer = 14;
            item.Masked = true;
            item.Init(def, this.gameController, recentlyUnlockedAchievements);
            return item;
        }

        protected override void ReturnAchievementListItem(Drawable returnItem)
        {
            // The cast requires an item created by this class's GetAchievementListItem.
            var item = (AchievementsListItemLarge)returnItem;
            item.Remove();
            achievementsListItemPoolLarge.ReturnObject(item);
        }

        public override void Layout(int width, int height)
        {
		    // Base Layout is not called, so arrow and scroll bar placement is skipped; the mask
		    // covers the full width and height from X 0.
		    achievementScrollPane.Init(height, 2, false);
		    achievementScrollPane.UpdateItemPositions();
            panelMask.X = 0;
            panelMask.GetSprite().SetAsBox(width, height, Color.blue, Color.blue);
        }

        /// <summary>
        /// Creates no items: only achievements already registered by SetAchievements or an unlock
        /// appear, in bucket order after the recent-unlock sort, filtered like SetAchievements but
        /// without stopping at a locked goal.
        /// </summary>
        public void UpdateList(bool showLocked = true, bool showUnlocked = true)
        {
            achievementScrollPane.ClearPane();
            SortAchievementsByRecentlyUnlocked();

            foreach (var list in AchievementsPanel.sortedAchievements)
            {
                foreach (var def in list)
                {
                    if (paneItemsByAchievement.ContainsKey(def.ID))
                    {
                        if (showLocked && showUnlocked)
                        {
                            achievementScrollPane.AddItem(paneItemsByAchievement[def.ID]);
                        }
                        else if (showLocked && !gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
                        {
                            achievementScrollPane.AddItem(paneItemsByAchievement[def.ID]);
                        }
                        else if (showUnlocked && gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
                        {
                            achievementScrollPane.AddItem(paneItemsByAchievement[def.ID]);
                        }
                    }
                }
            }
        }
    }
}
