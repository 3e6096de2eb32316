/*
 * Shows achievements in a horizontally scrolling, masked pane. The first SetAchievements call
 * builds static per-stat buckets of achievement definitions, sorted by required value and shared
 * by every panel instance. Each call then lists the unlocked entries of each stat plus its next
 * locked goal. Init fills the pane and subscribes to unlock events, and Clear removes that
 * subscription; each unlock registers the achievement and its successor and rebuilds the pane from
 * the registered items in bucket order. Show and Hide attach and detach global mouse handlers, and
 * SortAchievementsByRecentlyUnlocked either moves recent unlocks into bucket 0 or restores the
 * stat-only order.
 */
using Engine.Display;
using Engine.Core;
using System.Collections.Generic;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    // Displays a maskable list of achievements that can toggle between total number of 
    // achievements and newly unlocked ones.
    public class AchievementsPanel : BottomBarPanel
    {
        /// <summary>
        /// Both arrows use the same art; the constructor rotates them in opposite directions and
        /// wires them to scroll left and right.
        /// </summary>
        protected DrawableButton leftArrowButton = new DrawableButton("YellowArrowButton", string.Empty);
        protected DrawableButton rightArrowButton = new DrawableButton("YellowArrowButton", string.Empty);
        /// <summary>
        /// Clipping mask on layer 14; list items set the same MaskLayer in GetAchievementListItem,
        /// so they are drawn only inside this box.
        /// </summary>
        protected Drawable panelMask = new Drawable();
        protected ScrollPaneVHRecycling<AchievementDef, AchievementsListItem> achievementScrollPane = new ScrollPaneVHRecycling<AchievementDef, AchievementsListItem>();
        protected ScrollBar scrollPaneController = new ScrollBar();
        /// <summary>
        /// Keyed by achievement ID; an entry means the achievement has a scroll item, whether or
        /// not it is on the pane right now. RebuildList and AchievementUnlocked treat these keys as
        /// the set of achievements to show.
        /// </summary>
        protected Dictionary<int, RecycledScrollItem<AchievementDef, AchievementsListItem>> paneItemsByAchievement = new Dictionary<int, RecycledScrollItem<AchievementDef, AchievementsListItem>>();
        /// <summary>
        /// Holds list item drawables that the pane checks out and returns through the two callbacks
        /// given to each RecycledScrollItem.
        /// </summary>
        ObjectPool<AchievementsListItem> achievementsListItemPool = new ObjectPool<AchievementsListItem>();

        // State management
        bool alreadySorted = false;
        /// <summary>
        /// Each flag stops its branch of SortAchievementsByRecentlyUnlocked from running twice in a
        /// row; running one branch clears the other's flag, and an unlock clears this one.
        /// </summary>
        bool alreadySortedByRecentlyUnlocked = false;

        // Required achievements should be unlocked in the order they appear, this keeps track of that
        protected static Dictionary<string, int> indexByStat = null;
        /// <summary>
        /// Static, so it is built once and shared with every instance, including
        /// AchievementsPanelLarge; each inner list is one stat's bucket, found through indexByStat,
        /// with bucket 0 reserved for recent unlocks.
        /// </summary>
        protected static List<List<AchievementDef>> sortedAchievements = new List<List<AchievementDef>>();
        
        // Recently unlocked achievements for display
        protected HashSet<AchievementDef> recentlyUnlockedAchievements = null;

        public AchievementsPanel(CrusadersGameController gameController) : base(gameController) 
        {
            addChild(panelMask);
            scrollPaneController.SetScrollPane(achievementScrollPane);
            scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);

            addChild(leftArrowButton);
            addChild(rightArrowButton);
            addChild(achievementScrollPane);

            // The arrow buttons only drive the scroll bar, which moves the pane it was given
            // above.
            leftArrowButton.OnClick += scrollPaneController.ScrollLeft;
            rightArrowButton.OnClick += scrollPaneController.ScrollRight;

            leftArrowButton.rotation = 90;
            rightArrowButton.rotation = -90;

            // The box spans the screen width less 60 and is offset by 30, leaving 30 on each side;
            // Layout sets the same box again.
            panelMask.GetSprite().SetAsBox((GameSettings.ScreenWidth - 60), 190, Color.blue, Color.blue);
            panelMask.SetAsMask(14);
            panelMask.X = 30;
        }

        /// <summary>
        /// Registered on the global MouseUpdater only while shown, so it sees flicks anywhere on
        /// screen; the current pointer position decides whether a flick belongs to this panel, and
        /// e is handed on to the scroll bar.
        /// </summary>
        private void GlobalMouseFlick(Vector2 e)
        {
            if (ScreenRect.Contains(MouseUpdater.MousePos))
            {
                scrollPaneController.Flicked(null, e);
            }
        }

        /// <summary>
        /// Starts touch scrolling only when the press lands inside the panel's screen rectangle.
        /// </summary>
        private void GlobalMouseDown(Vector2 e)
        {
            if (ScreenRect.Contains(e))
            {
                scrollPaneController.BeginTouchScroll(null);
            }
        }

        /// <summary>
        /// The achievements argument is read only on the first call, while indexByStat is null;
        /// later calls reuse the static buckets. showLocked and showUnlocked filter by unlock
        /// state, and with both false nothing is added, though items are still registered.
        /// </summary>
        public void SetAchievements(IEnumerable<AchievementDef> achievements, bool showLocked = true, bool showUnlocked = true)
        {
            // Both the pane and the registry are emptied, so afterwards only the items created
            // below remain.
            achievementScrollPane.ClearPane();
            paneItemsByAchievement.Clear();

            // Insert into the indexByStatList....this only presumes that the AchievementDefines Dictionary is immutable, at least during this single run
            if (indexByStat == null)
            {
                indexByStat = new Dictionary<string, int>();

                // This needs to go first so that it's index is 0
                indexByStat.Add("recentlyUnlocked", indexByStat.Count);

                // The fixed stats take indexes 1 to 13 in this order, which is also the order
                // their buckets appear in the pane; any other stat gets a later index when it is
                // first seen.
                indexByStat.Add("Clicks", indexByStat.Count);
                indexByStat.Add("GoldGainedAcrossAllResets", indexByStat.Count);
                indexByStat.Add("HighestGoldHoardedEver", indexByStat.Count);
                indexByStat.Add("HighestAreaCompletedEver", indexByStat.Count);
                indexByStat.Add("MonsterKills", indexByStat.Count);
                indexByStat.Add("BossKills", indexByStat.Count);
                indexByStat.Add("MostHeroesUnlocked", indexByStat.Count);
                indexByStat.Add("TotalHeroLevelsAcrossAllResets", indexByStat.Count);
                indexByStat.Add("TreasureChestsOpened", indexByStat.Count);
                indexByStat.Add("RareChestsOpened", indexByStat.Count);
                indexByStat.Add("Resets", indexByStat.Count);
                indexByStat.Add("AchievementsUnlocked", indexByStat.Count);
                indexByStat.Add("HighestDPSEver", indexByStat.Count);

                // One empty bucket per fixed index, so the loop below can index them directly; a
                // bucket stays empty if no definition uses its stat.
                while (sortedAchievements.Count < indexByStat.Count)
                {
                    sortedAchievements.Add(new List<AchievementDef>());
                }

                // Create a bunch of lists to hold a list of achievements sorted by stat
                foreach (AchievementDef def in achievements)
                {
                    // A new stat's index is the current bucket count, which stays equal to
                    // indexByStat.Count because the two grow together.
                    if (!indexByStat.ContainsKey(def.AchievementStatName))
                    {
                        indexByStat.Add(def.AchievementStatName, sortedAchievements.Count);
                        sortedAchievements.Add(new List<AchievementDef>());
                    }

                    sortedAchievements[indexByStat[def.AchievementStatName]].Add(def);
                }

                foreach (List<AchievementDef> defs in sortedAchievements) // Sort each sorted lists
                {
                    // Ascending by required value, so a bucket with goals 10, 100 and 1000 puts 10
                    // first; the stop at the first locked entry below relies on this order.
                    defs.Sort((AchievementDef a, AchievementDef b)=>{ return Utils.DoubleSort(a.RequiredAchievementValue, b.RequiredAchievementValue); });
                }
            }

            // Add the unlocked achievements and the next locked one of each stat; event achievements only show while their event is active.
            HashSet<int> activeEventIDs = this.activeCampaignData.UserData.SpecialEvents.GetActiveEventIds();
            // Buckets are walked in index order, so bucket 0 and then the fixed stats lead the
            // pane.
            foreach (var list in sortedAchievements)
            {
                foreach (var def in list)
                {
                    int? eventID = def.GetEventID();
                    // Skips only a locked achievement whose event is not active; unlocked event
                    // achievements and those with no event go on. A skipped entry does not end the
                    // bucket, so the goal after it may still be shown.
                    if (!(!gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID) && eventID.HasValue && !activeEventIDs.Contains(eventID.Value)))
                    {
                        // The item is registered even when the filters below keep it off the pane.
                        var item = GetScrollPaneItem(def);
                        if (showLocked && showUnlocked)
                        {
                            achievementScrollPane.AddItem(item);
                        }
                        else if (showLocked && !gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
                        {
                            achievementScrollPane.AddItem(item);
                        }
                        else if (showUnlocked && gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
                        {
                            achievementScrollPane.AddItem(item);
                        }

                        // Ends the bucket at its first locked entry: with goals 10, 100 and 1000
                        // where only 10 is unlocked, the stat shows 10 and 100 but not 1000.
                        if (!gameController.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used when dynamically adding an achievement
        /// </summary>
        protected void RebuildList()
        {
            // Re-adds every registered item in bucket order, reusing the existing items and
            // ignoring the showLocked and showUnlocked filters of SetAchievements.
            achievementScrollPane.ClearPane();
            foreach (List<AchievementDef> list in sortedAchievements)
            {
                foreach (AchievementDef def in list)
                {
                    if (paneItemsByAchievement.ContainsKey(def.ID))
                    {
                        achievementScrollPane.AddItem(paneItemsByAchievement[def.ID]);
                    }
                }
            }
        }

        /// <summary>
        /// Needs indexByStat built by SetAchievements first. A non-empty recent set moves its
        /// members from their stat buckets into bucket 0 so they lead the list; an empty set clears
        /// every bucket and refills them from all definitions, undoing the move.
        /// </summary>
        protected void SortAchievementsByRecentlyUnlocked()
        {
            if (recentlyUnlockedAchievements == null)
            {
                return;
            }

            if (recentlyUnlockedAchievements.Count > 0) // Live display
            {
                if (alreadySortedByRecentlyUnlocked)
                {
                    return;
                }

                List<AchievementDef> recentlyUnlockedList = sortedAchievements[indexByStat["recentlyUnlocked"]];
                foreach(List<AchievementDef> list in sortedAchievements)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Skipping bucket 0 keeps entries already moved there from being handled
                        // again.
                        if (list != recentlyUnlockedList && recentlyUnlockedAchievements.Contains(list[i]))
                        {
                            recentlyUnlockedList.Add(list[i]);
                            // RemoveAt shifts the following entries down, so i steps back to check
                            // the entry now at i; the bucket's own list is left as it is.
                            list.RemoveAt(i);
                            i--;
                        }
                    }
                }

                alreadySortedByRecentlyUnlocked = true;
                alreadySorted = false;
            }
            else // In achievements panel
            {
                if (alreadySorted)
                {
                    return;
                }

                alreadySorted = true;
                alreadySortedByRecentlyUnlocked = false;

                foreach(List<AchievementDef> list in sortedAchievements)
                {
                    // Clearing every bucket, bucket 0 included, sends moved entries back to their
                    // own stat bucket when the lists are refilled below.
                    list.Clear();
                }

                // Create a bunch of lists to hold a list of achievements sorted by stat
                foreach (AchievementDef def in CrusadersGameDataSet.Instance.AchievementDefines.Values)
                {
                    if (!indexByStat.ContainsKey(def.AchievementStatName))
                    {
                        indexByStat.Add(def.AchievementStatName, sortedAchievements.Count);
                        sortedAchievements.Add(new List<AchievementDef>());
                    }

                    sortedAchievements[indexByStat[def.AchievementStatName]].Add(def);
                }

                foreach (List<AchievementDef> defs in sortedAchievements) // Sort each sorted lists
                {
                    defs.Sort((AchievementDef a, AchievementDef b)=>{ return Utils.DoubleSort(a.RequiredAchievementValue, b.RequiredAchievementValue); });
                }
            }
        }

        /// <summary>
        /// Wraps the definition in a scroll item that gets its drawable only through the two
        /// callbacks; the 80 and 87 arguments differ from the 450 and 132 used by the large panel.
        /// Registering replaces any earlier item for the same ID.
        /// </summary>
        public virtual RecycledScrollItem<AchievementDef, AchievementsListItem> GetScrollPaneItem(AchievementDef def)
        {
            var item = new RecycledScrollItem<AchievementDef, AchievementsListItem>(def, 80, 87, GetAchievementListItem, ReturnAchievementListItem);
            paneItemsByAchievement[def.ID] = item;
            return item;
        }

        protected virtual AchievementsListItem GetAchievementListItem(AchievementDef def)
        {
            var item = achievementsListItemPool.GetNextObject();
            // Layer 14 matches panelMask.SetAsMask(14), which clips the item to the panel.
            item.MaskLayer = 14;
            item.Masked = true;
            // Pooled items are set up again on each checkout, with the current recent-unlock set.
            item.Init(def, this.gameController, recentlyUnlockedAchievements);
            return item;
        }

        protected virtual void ReturnAchievementListItem(Drawable returnItem)
        {
            // The cast expects a drawable from GetAchievementListItem; it is removed from its
            // parent before going back to the pool.
            var item = (AchievementsListItem)returnItem;
            item.Remove();
            achievementsListItemPool.ReturnObject(item);
        }

        public void InitUnlocked()
        {
            // showLocked false and showUnlocked true: only unlocked achievements, with each stat
            // still ending where its first locked goal would be.
            SetAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values, false);
        }

        public void InitLocked()
        {
            // Only locked achievements; because each bucket stops at its first locked entry, this
            // is at most one per stat.
            SetAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values, true, false);
        }

        public HashSet<AchievementDef> RecentlyUnlockedAchievements
        {
            get
            {
                return recentlyUnlockedAchievements;
            }

            set
            {
                recentlyUnlockedAchievements = value;
            }
        }

        #region BottomBarPanel implementation

        public override void Init(ActiveCampaignData activeCampaignData)
        {
            base.Init(activeCampaignData);
            // The pane is filled before subscribing, so an unlock event always finds the buckets
            // built.
            SetAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values);
            activeCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlocked;
        }

        public override void Clear()
        {
            // Undoes the subscription from Init, so a cleared panel stops reacting to unlocks.
            activeCampaignData.EventDispatcher.AchievementUnlocked -= AchievementUnlocked;
        }

        public override void Show(Drawable parentClip)
        {
            // Mouse handlers are attached only while shown, and Hide detaches them.
            MouseUpdater.Instance.MouseDown += GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            base.Show(parentClip);
        }

        public override void Hide()
        {
            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

            // With an empty recent set, hiding restores the per-stat order for the next display; a
            // null or non-empty set leaves the buckets as they are.
            if (recentlyUnlockedAchievements != null && recentlyUnlockedAchievements.Count == 0)
            {
                SortAchievementsByRecentlyUnlocked();
            }

            base.Hide();
        }

        public void SetScrollToTop()
        {
            achievementScrollPane.SetScrollPercent(0);
        }

        public override void Layout(int width, int height)
        {
		    int horizontalBorder = 10;
		    int buttonSize = (int)leftArrowButton.Width;
		    // Example: height 190 and a 40-high button give a left arrow Y of 115 and a right
		    // arrow Y of 75, with the right arrow at the far right of the screen.
		    leftArrowButton.Y = (leftArrowButton.Height + height) / 2;
		    leftArrowButton.X = horizontalBorder;
		    rightArrowButton.X = GameSettings.ScreenWidth - horizontalBorder;
		    rightArrowButton.Y = leftArrowButton.Y - leftArrowButton.Height;
		
		    // Example: width 800 with 40-wide buttons gives 800 - 20 - 80 = 700, which is used for
		    // both the scroll bar length and the pane.
		    int settingsPaneWidth = width - horizontalBorder * 2 - buttonSize * 2;
		    scrollPaneController.SetHeight(settingsPaneWidth);
		    achievementScrollPane.Init(settingsPaneWidth, 2);
		    achievementScrollPane.UpdateItemPositions();
		    achievementScrollPane.X = 40;
		    achievementScrollPane.Y = 20;

            panelMask.GetSprite().SetAsBox((GameSettings.ScreenWidth - 60), 190, Color.blue, Color.blue);
            panelMask.X = 30;
        }

        /// <summary>
        /// Runs on each unlock event: it clears the recent-sort flag so the next sort moves this
        /// achievement too, makes sure it and the next goal of its stat have items, and then
        /// rebuilds the pane.
        /// </summary>
        private void AchievementUnlocked(ActiveCampaignData activeCampaign, AchievementDef def)
        {
            alreadySortedByRecentlyUnlocked = false;

            // The panel reuses achievementListItem drawables, so an unlocked achievement gets a drawable only when it is not listed yet (the next goal of its stat always is)
            if (!paneItemsByAchievement.ContainsKey(def.ID))
            {
                GetScrollPaneItem(def);
            }
            // Example: in a bucket with goals 10, 100 and 1000 where 10 was listed as the next
            // goal, unlocking 10 finds index 0 and registers 100, so the pane then shows 10 and
            // 100.
            int index = indexByStat[def.AchievementStatName];
            List<AchievementDef> defList = sortedAchievements[index];
            int achievementIndex = defList.FindIndex((AchievementDef listDef) => {
                return listDef.ID == def.ID;
            });

            // This adds the first one that isn't already here, meaning that is the next higher one
            if (achievementIndex + 1 < defList.Count && !paneItemsByAchievement.ContainsKey(defList[achievementIndex + 1].ID))
            {
                GetScrollPaneItem(defList[achievementIndex + 1]);
            }

            // Rebuilding keeps bucket order, so the new goal appears next to its stat's earlier
            // entries rather than at the end.
            RebuildList();

            // No sound is played while a tutorial runs.
            if (!gameController.TutorialActive)
            {
                SoundPlayer.Instance.PlaySound(Sound.Achivement, 0.5f, true);
            }
        }

        public override void Update (float timeElapsed)
        {
        }
            
        #endregion
    }
}
