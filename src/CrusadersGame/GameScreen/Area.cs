/*
 * Runs one play area: it spawns regular and boss waves of pooled monsters, sends click and
 * per-frame DPS damage to chosen targets, and on each kill hands out gold, quest loot, event
 * tokens and boss chests before moving between areas. The constructor hooks mouse and pause
 * events, but Setup must run before any click, kill or damage path, because those read
 * areaEffects, which only Setup creates. Init prepares a level and Activate starts its waves.
 * Update then drives DPS, monster updates, failure checks and the farthest and frontmost markers
 * each frame. Monsters removed inside that update are queued in deactivateMonsterQueue and removed
 * after the loop, so activeMonsters is never changed while it is being iterated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using Engine.Dialogs;
using UnityEngine;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.EarnChest;
using CrusadersGame.User;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameChanges;


namespace CrusadersGame.GameScreen
{
	public class Area : IEffectOwner,ICrusadersObject
	{
		public static readonly double MonsterSpawnStaggerDelay = 0.4; // makes monsters not stack up on each other when spawning into an area
		private ScrollingBackground scrollingBackground;
		/// <summary>
		/// Read by MonsterTransitionCompleteX: monsters finish their entry transition this many
		/// pixels left of the play area's right edge.
		/// </summary>
		private float transitionXDistance = 100.0f;
		
		private CrusadersGameController gameController;
		/// <summary>
		/// Refreshed each Update from DialogManager.ActiveBlockers; while it is above zero,
		/// CheckAreaClicked ignores every mouse press.
		/// </summary>
		protected int dialogBlockingClicks = 0;
		/// <summary>
		/// -1 means no click has happened yet. TimeSinceLastClick reports 0 in that state, and
		/// Activate seeds it with the area start time only while it is still -1.
		/// </summary>
		private long lastClickTime = -1;
		private Rect clickAreaRect = new Rect();
		private ObjectPool<CrusadersGame.GameScreen.VisualEffects.ClickSlash> slashPool = new ObjectPool<CrusadersGame.GameScreen.VisualEffects.ClickSlash>();
		/// <summary>
		/// Shared scratch map from monster to its share of damage, where 1 is full damage.
		/// GetMonstersForDamage clears and refills it for AreaClicked, DoAutoClick and DealDPS, so
		/// its contents only hold until the next of those calls.
		/// </summary>
		private Dictionary<Monster,double> targetDamagePercentByMonster = new Dictionary<Monster, double>();
		private ObjectPool<PopText> popTextPool = new ObjectPool<PopText>();
		/// <summary>
		/// Temporary copy of the incoming targets, used by MonstersClicked while it rebuilds the
		/// target map to cover every monster inside the click radius.
		/// </summary>
		private Dictionary<Monster,double> tmpMonstersOriginalValueForClickRadius = new Dictionary<Monster, double>();
		
		private int[] clickSounds = new int[] { (int)CrusadersFile.Sounds.SwordSlash };
		private int[] tickleSounds = new int[] { (int)CrusadersFile.Sounds.Tickle0, (int)CrusadersFile.Sounds.Tickle1, (int)CrusadersFile.Sounds.Tickle2, (int)CrusadersFile.Sounds.Tickle3 };
		
		private ObjectPool<Monster, CrusadersGameController> monsterPool = new ObjectPool<Monster, CrusadersGameController>();
		private List<Monster> activeMonsters = new List<Monster>();
		private Engine.Display.Drawable monsterLayer;
		private Engine.Display.Drawable areaClickRegion = new Engine.Display.Drawable();
		
		private AreaLevel areaLevel;
		public bool Active = false;
		
		private Vector2 chestSpawnLoc = new Vector2();
		private bool waitingForBossChest = false;
		
		private EffectCollection areaEffects;

		private Monster farthestMonster = null;
		private Monster frontmostMonster = null;
		private long lastFrontmostMonsterSetTime = 0;
		
		private bool hasEffectEventListeners = false;
		
		/// <summary>
		/// Counts down once per regular spawn in SpawnNewMonster. At zero the quest collect monster
		/// spawns and a new count is rolled by UpdateNextCollectMonster.
		/// </summary>
		private int monstersUntilCollectMonsterSpawned = 0;
		private ObjectPool<SmokePuff> smokePool = new ObjectPool<SmokePuff>();
		private ObjectPool<Drawable> otherDeathClips = new ObjectPool<Drawable>();

		private long lastAreaStartTime = 0;

		private bool messageTriggered = false;
		
		/// <summary>
		/// Effects that trigger when a number of seconds has passed then expire on area change
		/// </summary>
		private Effect sprintModeEffect = null;
		/// <summary>
		/// Sprint mode state: the levels to the next boss level, the last whole second shown in the
		/// buff box, and the fake buff box itself. Update removes the box once the effect's
		/// "seconds" have passed.
		/// </summary>
		private int sprintModeLevels = 0;
		private float lastSprintSeconds = 0f;
		private ActiveBuffBox sprintBuffBox = null;

		/// <summary>
		/// clickRate is a smoothed clicks-per-second figure that Update recomputes about once a
		/// second from clickCountLastSecond. It also gates the in-game message check.
		/// </summary>
		private float clickRate = 0;
		private float clickCountLastSecond = 0;
		
		/// <summary>
		/// Multiplier read from the area's "monster_health_mod" effect and applied to each
		/// monster's MaxHealth in ActivateMonster. It is recalculated whenever that effect changes.
		/// </summary>
		private double baseMonsterHealthMod = 1d;

		private int monstersKilledThisArea = 0;
		
		/// <summary>
		/// Keeps the handler built for each "additional_monster_effects" area effect, so that
		/// AreaEffectRemoved can remove the very handler that AreaEffectAdded registered.
		/// </summary>
		private Dictionary<Effect, AllMonsterAdditionalEffects> generalMonsterEffects = new Dictionary<Effect, AllMonsterAdditionalEffects>();

		/// <summary>
		/// bossStillHasChest is set on a new area and cleared by CheckForBossChest, so the chest
		/// check runs at most once per area. bossCheckChestTime is the timestamp handed to
		/// DoAreaComplete.
		/// </summary>
		private bool bossStillHasChest = false;
		private long bossCheckChestTime = 0;

		private Goober chestGoober;
		private ChestTypeDef chestType;
		private bool waitingForEarnedChestDialog = false;
		public Action EarnedChestDialogOnComplete = null;

		private SimpleTimer chestAutoOpenTimer = new SimpleTimer();
		private EarnedChest dialogChest = new EarnedChest();

		/// <summary>
		/// While true, SpawnNextBossWave does nothing at all.
		/// </summary>
		private bool waitingToStartWaves = false;
		
		/// <summary>
		/// Source and handler pairs that are applied to every monster already active when
		/// registered, to each newly activated monster, and removed from each monster when it is
		/// deactivated.
		/// </summary>
		private HashSet<RefPair<IEffectSource, AdditionalMonsterEffects>> additionalMonsterEffects = new HashSet<RefPair<IEffectSource, AdditionalMonsterEffects>>();
		
		private SimpleTimer spawnTimer;
		
		/// <summary>
		/// Monsters whose deactivation was requested while inUpdateLoop was true. Update drains
		/// this list right after the monster update loop ends.
		/// </summary>
		private List<Monster> deactivateMonsterQueue = new List<Monster>();
		private bool inUpdateLoop = false;
		
		private System.Random random = new System.Random();

		private int bossWaveRemaining = 0;
		/// <summary>
		/// waveNumber counts boss waves spawned since StartBossWaves. numBossWaves may be scaled by
		/// the enemy multiplier, while realNumBossWaves keeps the defined count so that wave
		/// definitions repeat in cycles.
		/// </summary>
		public int waveNumber = 0;
		public int numBossWaves = 0;
		public int realNumBossWaves = 0; // Not multiplied by monster multi. Used for cycling

		/// <summary>
		/// Custom spawners checked before the normal monster selection, each returns a def or null
		/// </summary>
		private List<Func<AreaLevel, MonsterDef>> potentialMonsterSpawners = new List<Func<AreaLevel, MonsterDef>>();

		public Action OnMonsterOnscreen;
		public Action OnMonsterOffscreen;

		/// <summary>
		/// Treasure monsters queued by SetNextWaveToSpawnTreasureMonsters. Each entry is handed to
		/// CreateTreasureMonster and used up when the next regular wave spawns, but only while the
		/// kill delay is zero or less.
		/// </summary>
		protected int treasureMonsterKillDelay = 0;
		protected List<double> spawnTreasureMonsters = null; // List of percent based damage amount

		private List<Monster> tmpOrderedMonsters = new List<Monster>();

		private bool wipedInUpdate = false; // Waits until out of update loop to remove monsters
		
		private float clickRateTimer = 0f;
		private float inGameMessageCheckTimer = 0f;
		
		private bool pausedForAttacking = false;
		
		/// <summary>
		/// Starts at half a second, so the first DealDPS hit flag fires after 0.5 seconds and then
		/// once a second after that.
		/// </summary>
		private float dpsHitTimer = 0.5f;

		/// <summary>
		/// One-second delay before the background scrolls again after attacking monsters are dealt
		/// with. It is paused and resumed along with the game.
		/// </summary>
		private SimpleTimer startBackgroundTimer = new SimpleTimer();

		/// <summary>
		/// The mouse handler is attached to the global MouseDown event and is never removed here.
		/// The invisible click region goes to index 0 of the click layer so it sits beneath
		/// everything else there.
		/// </summary>
		public Area(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			
			scrollingBackground = new ScrollingBackground(gameController);
			gameController.GameScreen.AreaBackgroundLayer.addChild(scrollingBackground);
			
			monsterLayer = gameController.GameScreen.CharacterLayer;
			
			MouseUpdater.Instance.MouseDown += CheckAreaClicked;
			gameController.GameScreen.ClickLayer.addChildAt(areaClickRegion, 0);
			
			gameController.OnPause += GamePaused;
			gameController.OnResume += GameResumed;
		}
		
		#region Public Functions/Properties
		
		public ScrollingBackground ScrollingBackground
		{
			get { return scrollingBackground; }
		}

		public CrusadersGameController GameController
			{
			get { return gameController; }
			}
	
		/// <summary>
		/// Counts only monsters that have finished their entry transition; monsters still walking
		/// in are not counted.
		/// </summary>
		public int NumMonstersOnScreen
		{
			get 
			{
				int count = 0;

				for (int i = 0; i < activeMonsters.Count; i++)
				{
					if (!activeMonsters[i].Transitioning)
					{
						count++;
					}
				}
				
				return count;
			}
		}
		
		public IEnumerable<Monster> ActiveMonsters
		{
			get { return activeMonsters; }
		}

		/// <summary>
		/// Returns null when no monster has finished transitioning. When count is larger than the
		/// available pool, the pool is refilled from every on-screen monster, so picks can repeat;
		/// for example, with two monsters on screen and count 3, both appear once and one appears
		/// twice. The refill does not apply except again.
		/// </summary>
		public List<Monster> GetRandomActiveMonsters(int count, bool returnFull, IEnumerable<Monster> except = null)
		{
			List<Monster> availableList = activeMonsters.Where(monster => !monster.Transitioning).ToList();
			if (except != null)
			{
				availableList.RemoveRange(except);
			}

			if (availableList.Count == 0)
			{
				return null;
			}

			List<Monster> retVal = new List<Monster>();

			for (int i = 0; i < count; i++)
			{
				if (availableList.Count == 0)
				{
					availableList = activeMonsters.Where(monster => !monster.Transitioning).ToList();
				}

				// Floor of a random fraction times the list size gives an index into the remaining
				// candidates. Removing the pick stops it from being chosen again until the next
				// refill.
				int index = (int)Math.Floor(Utils.RandomDouble() * availableList.Count);
				retVal.Add(availableList[index]);
				availableList.RemoveAt(index);
			}

			return retVal;
		}

		public Drawable AreaClickRegion
		{
			get { return areaClickRegion; }
		}

		public double AreaSizeSpeedScale
		{
			get { return gameController.PlayAreaRect.PlayAreaScaleFactor; }
		}

		/// <summary>
		/// Returns how close to the teammates the monsters get
		/// </summary>
		public float MonsterTransitionCompleteX
		{
			get { return gameController.PlayAreaRect.PlayAreaRight - transitionXDistance; }
		}

		public EffectCollection Effects
		{
			get { return areaEffects; }
		}

		/// <summary>
		/// Must run before Init or Activate. It creates the effect collection that the damage, gold
		/// and spawn code all query, and subscribes to attack changes that Remove later
		/// unsubscribes.
		/// </summary>
		public void Setup()
		{
			areaEffects = new EffectCollection(gameController.ActiveCampaignData, this);
			areaEffects.EffectAmountChanged += EffectAmountChanged;
			areaEffects.AddCallback("monster_health_mod", MonsterHealthEffectCallback);
			areaEffects.EffectAdded += AreaEffectAdded;
			areaEffects.EffectRemoved += AreaEffectRemoved;
			
			gameController.Formation.OnAttackingMonstersChanged += AttackingMonstersChanged;
		}
		
		/// <summary>
		/// The flag stops the callback from being registered twice. Init calls this after Clear,
		/// and Clear calls RemoveEffectEventListeners, so each Init leaves exactly one
		/// registration.
		/// </summary>
		public void AddEffectEventListeners()
		{
			if (!hasEffectEventListeners)
			{
				hasEffectEventListeners = true;
				gameController.ActiveCampaignData.Effects.AddCallback("farthest_monster_move_speed_reduce", UpdateFarthestMonsterMoveSpeed);
			}
		}
		
		private void RemoveEffectEventListeners()
		{
			if (hasEffectEventListeners)
			{
				hasEffectEventListeners = false;
				gameController.ActiveCampaignData.Effects.RemoveCallback("farthest_monster_move_speed_reduce", UpdateFarthestMonsterMoveSpeed);
			}
		}
		
		public void Remove()
		{
			gameController.Formation.OnAttackingMonstersChanged -= AttackingMonstersChanged;
		}

		#region Timers

		/// <summary>
		/// Time of the start of the area, including quests
		/// </summary>
		public long LastAreaStartTime
		{
			get { return lastAreaStartTime; }
		}

		/// <summary>
		/// Time in seconds since the last click in the area
		/// </summary>
		public double TimeSinceLastClick
		{
			// Millisecond timer difference converted to seconds; a click 2500 ms ago gives 2.5.
			get { return lastClickTime != -1 ? (Utils.GetTimer() - lastClickTime) / 1000.0 : 0; }
		}

		/// <summary>
		/// Time in seconds since the start of this area - does not include quest start
		/// 
		/// Returns 0 while the transition into the new area is still running
		/// </summary>
		public double TimeSinceAreaStart
		{
			get
			{
				// Once the transition has reached the new area but is still running, the clock
				// reads 0 instead of a negative or stale value.
				if (gameController.Transistioning && gameController.TransitionReachedNewArea)
				{
					return 0;
				}
				return Math.Max(0, Utils.GetTimer() - lastAreaStartTime) / 1000.0;
			}
		}
		
		/// <summary>
		/// Compares whole seconds against exclusive bounds. With greater_than 10 and less_than 30,
		/// a time of 10.9 s floors to 10 and fails, times from 11 to 29 s pass, and 30 s fails. A
		/// key that is absent places no limit.
		/// </summary>
		public bool CheckAreaTimeActiveRequirements(Dictionary<string, object> details)
		{
			double seconds = Math.Floor(TimeSinceAreaStart);
			
			if (details.ContainsKey("greater_than") && seconds <= SafeRead.Int(details, "greater_than"))
			{
				return false;
			}
			if (details.ContainsKey("less_than") && seconds >= SafeRead.Int(details, "less_than"))
			{
				return false;
			}

			return true;
		}
		#endregion

		/// <summary>
		/// Clear runs first, so every monster from the previous level is gone before the new
		/// background is set up. Per-area counters, the chest flag and the area-changed event only
		/// reset when the level object changes, so calling Init again with the same level keeps the
		/// kill count.
		/// </summary>
		public void Init(AreaLevel areaLevel, bool inTransition)
		{
			Clear();
			AddEffectEventListeners();

			if (!areaLevel.IsComplete)
			{
				// An unfinished quest starts from zero on entry. A completed level keeps its
				// finished state.
				areaLevel.ResetQuest(true);
			}

			scrollingBackground.Init(areaLevel.AreaDef.Graphic);
			if (areaLevel.NextArea != null)
			{
				scrollingBackground.PreCache(areaLevel.NextArea.AreaDef.Graphic);
			}

			if (this.areaLevel != areaLevel)
			{
				this.areaLevel = areaLevel;

				if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.CollectFromMonster)
				{
					UpdateNextCollectMonster();
				}
				
				monstersKilledThisArea = 0;
				bossStillHasChest = true;
				gameController.ActiveCampaignData.EventDispatcher.FireAreaChanged(this.areaLevel);
			}
		}

		private void UpdateNextCollectMonster()
		{
			RefPair<int, int> spawnRange = areaLevel.AreaDef.MonsterToCollectSpawnRange;
			// Rolls a count in the range [First, Second); with a range of 3 to 7 this gives
			// floor(r*4)+3, which is 3, 4, 5 or 6.
			monstersUntilCollectMonsterSpawned = (int)Math.Floor(Utils.RandomDouble() * (spawnRange.Second - spawnRange.First)) + spawnRange.First;
		}
		
		/// <summary>
		/// Applies only past level 20 and off every fifth level. It estimates the seconds needed to
		/// kill a wave as average health / DPS * monsters per wave. With 1000 health, 500 DPS and 3
		/// monsters that is 6 s, which beats a 10 s spawn time minus 1, so the ready action is sent
		/// and messageTriggered stops further checks from Update. A DPS of zero gives an infinite
		/// estimate and never triggers.
		/// </summary>
		public void CheckOkForInGameMessage()
		{
			if (areaLevel == null)
			{
				return;
			}
			
			if (areaLevel.Level > 20 && areaLevel.Level % 5 != 0)
			{
				int numMonsters = areaLevel.GetAverageNumberOfMonstersPerWave();
				double averageMonsterDamage = gameController.ActiveCampaignData.DPS;
				double averageMonsterHealth = areaLevel.GetAverageMonsterHealth();

				double handleTime = averageMonsterHealth / averageMonsterDamage * numMonsters;
				if (handleTime < areaLevel.SpawnTime - 1)
				{
					gameController.UserData.AnalyticsHandler.SendInAppMessageReadyAction();
					messageTriggered = true;
				}
			}
		}
		
		/// <summary>
		/// Called by the controller when the area is activated
		/// </summary>
		public void Activate(bool movedToNewArea)
		{
			Active = true;

			if (movedToNewArea)
			{
				lastAreaStartTime = Utils.GetTimer();
				if (lastClickTime == -1) // Prevent players from getting instakicked by setting time only the first time
				{
					lastClickTime = lastAreaStartTime;
				}
			}
			
			SetupClickArea();
			SpawnNextWave();
			
			if (!areaLevel.IsComplete)
			{
				sprintModeEffect = areaLevel.GetSprintModeEffect();
				if (sprintModeEffect != null)
				{
					sprintModeLevels = areaLevel.GetLevelsToNextBossLevel();
					lastSprintSeconds = (float)SafeRead.Double(sprintModeEffect.Data, "seconds");

					sprintBuffBox = gameController.GameScreen.UIController.TopBar.ActiveBuffBar.AddFakeBuffBox("sprint_mode_enabled");
					// Uses graphic id 0 when the effect data has no buff_display_graphic_id.
					sprintBuffBox.InitFakeData("Sprint Mode", sprintModeEffect.Data.ContainsKey("buff_display_graphic_id") == false ? 0 : SafeRead.Int(sprintModeEffect.Data, "buff_display_graphic_id"), gameController);
					UpdateSprintTooltip();
				}
			}
		}

		/// <summary>
		/// Shows the time left from the area start. With seconds 30 and 12.3 s elapsed, 17.7 s
		/// remain, which rounds up to 18 and fills the box to 0.6. Reading sprintModeEffect assumes
		/// Activate found an effect, which is the only case in which sprintBuffBox exists.
		/// </summary>
		private void UpdateSprintTooltip()
		{
			double seconds = SafeRead.Double(sprintModeEffect.Data, "seconds");
			long end = lastAreaStartTime + (long)(seconds * 1000);
			int timeRemaining = (int)Math.Ceiling((end - Utils.GetTimer()) / 1000.0);

			var description = new EffectDescription(gameController, sprintModeEffect.Source, EffectDescription.DescriptionType.Normal);
			description.InitFromEffectString(sprintModeEffect.Key + "," + sprintModeEffect.GetDefaultComputedAmount("max_area"), sprintModeEffect.Data);
			
			string tipText = string.Empty;
			TalentDef talentSource = sprintModeEffect.Source.GetThisAs<TalentDef>();
			if (talentSource != null)
			{
				tipText = talentSource.GetDescription(gameController.UserData.TalentHandler.GetTalentLevel(talentSource.ID));
			}

			sprintBuffBox.SetPercent(timeRemaining / (float)seconds);
			sprintBuffBox.UpdateFakeBuffTooltip(description.GetDescription(), timeRemaining, null, tipText);
		}
		
		/// <summary>
		/// Called by the controller when another area is activated
		/// </summary>
		public void Deactivate()
		{
			Active = false;
		}

		/// <summary>
		/// Removes the sprint box, stops the spawn timer and deactivates monsters one at a time
		/// from the front of the list. The while loop depends on each DeactivateMonster call
		/// removing that monster from activeMonsters.
		/// </summary>
		public void Clear()
		{
			if (sprintBuffBox != null)
			{
				gameController.GameScreen.UIController.TopBar.ActiveBuffBar.RemoveBuff(sprintBuffBox);
				sprintBuffBox = null;
			}
			
			farthestMonster = null;
			if (spawnTimer != null)
			{
				spawnTimer.Stop();
			}
			
			while (activeMonsters.Count > 0)
			{
				DeactivateMonster(activeMonsters[0]);
			}
			
			scrollingBackground.Resume();
			RemoveEffectEventListeners();
		}

		#region Click Area

		/// <summary>
		/// Creates the invisible background layer that monsters are clicked on
		/// </summary>
		public void SetupClickArea()
		{
			// The sprite is only a sized box. With alpha 0 and mouse input off it draws nothing
			// and takes no events, and CheckAreaClicked hit-tests its ScreenBounds by hand.
			Rect playRect = gameController.PlayAreaRect.PlayAreaRect;
			
			int offset = 0;
			areaClickRegion.GetSprite().SetAsBox((int)playRect.width - offset, (int)playRect.height, Color.white, Color.white);
			areaClickRegion.X = offset;
			areaClickRegion.Y = playRect.yMin;
			areaClickRegion.Alpha = 0;
			areaClickRegion.MouseEnabled = false;
		}

		/// <summary>
		/// Monsters are tested first and only the first whose ClickRect holds the point is clicked.
		/// The area-wide click only happens when no monster was hit and the point lies within the
		/// region.
		/// </summary>
		private void CheckAreaClicked(Vector2 e)
		{
			if (dialogBlockingClicks > 0)
			{
				return;
			}
			if (gameController.Paused)
			{
				return;
			}
			if (gameController.TutorialActive && gameController.TutorialController.Option("no_area_clicks"))
			{
				return;
			}
			
			clickAreaRect = areaClickRegion.ScreenBounds;
			
			bool foundMonster = false;
			
			foreach (Monster monster in activeMonsters)
			{
				if (monster.ClickRect.Contains(e))
				{
					monster.MonsterClicked(null);
					foundMonster = true;
					break;
				}
			}
			
			if (!foundMonster && clickAreaRect.Contains(e))
			{
				AreaClicked(null);
			}
		}

		public float ClickRate
		{
			get { return clickRate; }
		}
		
		/// <summary>
		/// A background click hits whatever GetMonstersForDamage picks for Click damage, which is
		/// the frontmost eligible monster, and the slash plays at the mouse. The click is counted
		/// toward clickRate.
		/// </summary>
		public void AreaClicked(Drawable d)
		{
			if (!Active)
			{
				return;
			}

			AddSlashUnderMouse();
			GetMonstersForDamage(Monster.MonsterDamageType.Click, targetDamagePercentByMonster);
			MonstersClicked(targetDamagePercentByMonster, false);

			clickCountLastSecond++;
		}

		/// <summary>
		/// Plays a slash on each target instead of at the mouse. Unlike AreaClicked, it neither
		/// checks Active nor adds to clickCountLastSecond.
		/// </summary>
		public void DoAutoClick()
		{
			GetMonstersForDamage(Monster.MonsterDamageType.Click, targetDamagePercentByMonster);
			if (targetDamagePercentByMonster.Count > 0)
			{
				foreach (Monster monster in targetDamagePercentByMonster.Keys)
				{
					ClickSlash slash = slashPool.GetNextObject();

					slash.Play((int)monster.X, (int)monster.Y, () => slashPool.ReturnObject(slash), monsterLayer);
				}

				MonstersClicked(targetDamagePercentByMonster, false);
			}
		}

		public void AddSlashUnderMouse()
		{
			// Global position of the layer's origin, subtracted from the mouse position to get
			// coordinates local to monsterLayer.
			VectorD slashOffset = monsterLayer.LocalToGlobal(new VectorD(0, 0));

			ClickSlash slash = slashPool.GetNextObject();
			slash.Play((int)(MouseUpdater.MousePos.x - slashOffset.x), (int)(MouseUpdater.MousePos.y - slashOffset.y), () => slashPool.ReturnObject(slash), monsterLayer);
		}
		#endregion
		#region Pausing

		private void PauseMonsters()
		{
			foreach (Monster monster in activeMonsters)
			{
				monster.StopWalking();
			}
		}

		private void ResumeMonsters()
		{
			foreach (Monster monster in activeMonsters)
			{
				monster.StartWalking();
			}
		}
		
		/// <summary>
		/// Only timers that are running get paused, so GameResumed resumes exactly those. Monsters
		/// stop and start walking along with the timers.
		/// </summary>
		private void GamePaused()
		{
			if (spawnTimer != null && spawnTimer.Active)
			{
				spawnTimer.Pause();
			}
			
			if (startBackgroundTimer != null && startBackgroundTimer.Active)
			{
				startBackgroundTimer.Pause();
			}
			
			PauseMonsters();
		}

		private void GameResumed()
		{
			if (spawnTimer != null && spawnTimer.Active)
			{
				spawnTimer.Resume();
			}

			if (startBackgroundTimer != null && startBackgroundTimer.Active)
			{
				startBackgroundTimer.Resume();
			}
			
			ResumeMonsters();
		}
		#endregion

		// ---------------------
		// MONSTER DAMAGE
		// ---------------------
		
		protected void MonsterClickedDirect(Monster monster)
		{
			clickCountLastSecond++;
			Dictionary<Monster, double> dict = new Dictionary<Monster, double>();
			dict.Add(monster, 1d);
			MonstersClicked(dict, true);
		}
		
		/// <summary>
		/// Accepts a dictionary of monsters and the percent of damage in damageAmount that each monster should take (max 1) 
		/// </summary>
		protected void MonstersClicked(Dictionary<Monster, double> monstersWithAmount, bool directClick)
		{
			if (monstersWithAmount == null || monstersWithAmount.Count == 0)
			{
				return;
			}
			
			lastClickTime = Utils.GetTimer();
			
			// Critical click
			bool crit = Utils.RandomDouble() <= gameController.ActiveCampaignData.CritChance;
			
			double totalDamage = gameController.ActiveCampaignData.ClickDamage;
			totalDamage += gameController.ActiveCampaignData.ConsumeStoredClick();
			if (crit)
			{
				totalDamage *= gameController.ActiveCampaignData.CritMultiplier;

				// crit sound
				SoundPlayer.Instance.PlaySound((int)CrusadersFile.Sounds.ThunderSmall, volume: 0.5f, pitchRange: true);
			}

			if (directClick)
			{
				totalDamage = gameController.ActiveCampaignData.Effects.GetSingleEffectValue("direct_click_damage_mult", null, totalDamage, EffectCombineMode.Multiplicative, new EffectQueryParams(gameController));
			}
			
			double? monsterClickRadius = null;
			// The largest "radius" value among the click radius effects wins, kept as a fraction;
			// a radius of 20 becomes 0.2 of the play area width.
			foreach (Effect effect in areaEffects.GetEffectsByKey("click_damage_radius", new EffectQueryParams(gameController)))
			{
				double damageRadius = SafeRead.Double(effect.Data, "radius");
				if (monsterClickRadius == null || damageRadius / 100 > monsterClickRadius)
				{
					monsterClickRadius = damageRadius / 100;
				}
			}

			if (monsterClickRadius != null)
			{
				tmpMonstersOriginalValueForClickRadius.Clear();
				tmpMonstersOriginalValueForClickRadius.AddRange(monstersWithAmount);
				monstersWithAmount.Clear();
				
				foreach (Monster monster in tmpMonstersOriginalValueForClickRadius.Keys)
				{
					// The range includes the clicked monster itself, which is at distance 0. Its
					// share is split evenly among everything in range, so with share 1 and four
					// monsters in range each gets 0.25, added to anything they already had.
					List<Monster> monstersInRange = GetMonstersInRange(monster.X, monster.Y, gameController.PlayAreaRect.PlayAreaRect.width * (float)monsterClickRadius);
					foreach (Monster monsterInRange in monstersInRange)
					{
						AddMonsterDamageAmount(monstersWithAmount, monsterInRange, tmpMonstersOriginalValueForClickRadius[monster]/monstersInRange.Count);
					}
				}
			}

			foreach (Monster monster in monstersWithAmount.Keys)
			{
				double monsterDamageMulti = monstersWithAmount[monster];
				// Damage calculation
				double damage = totalDamage * monsterDamageMulti;
				
				monster.DoMonsterHitEffect();
				MonsterDef monsterDef = monster.MonsterDef;

				// Indestructible monsters still get the hit effect, a "0" pop-up, click gold and
				// the clicked event; only the damage is zeroed.
				if (monsterDef.Indestructible)
				{
					damage = 0;
				}
				
				// Damage popup
				PopText p = popTextPool.GetNextObject();
				p.PlayText(Utils.FormatBigNumber(damage), crit ? Color.red : Color.white, (int)monster.X, (int)monster.Y, () => popTextPool.ReturnObject(p), monsterLayer);
				p.Clip.SortInfo = new CustomSortInfo() { SortValue = 1 + (int)monster.Y };
				
				double goldPerMonster = monsterDef.Gold;
				
				double goldMulti = gameController.ActiveCampaignData.GoldMultiplier;
				double goldAdd = gameController.ActiveCampaignData.Effects.GetEffectValue("gold_click_percent", 0d, new EffectQueryParams(gameController)) / 100.0;
				// Click gold is monster gold * gold multiplier * gold_click_percent/100 * share.
				// With gold 10, a multiplier of 2, 50 percent and share 1, that gives 10 coins'
				// worth.
				double totalGold = goldPerMonster * goldMulti * goldAdd * monsterDamageMulti;
				
				// Gold drop
				gameController.GooberManager.AddGoldGoobers(Math.Round(totalGold), (int)monster.X, (int)monster.Y, numberOfGoobers:1, maxX: 70, maxFlipHeight: 70);

				gameController.ActiveCampaignData.EventDispatcher.FireMonsterClicked(monsterDef);

				// Damage
				monster.DamageMonster(damage, Monster.MonsterDamageType.Click);
			}

			// The sound follows the total damage before shares are applied: a sword slash when it
			// is above zero, otherwise a random tickle.
			SoundPlayer.Instance.PlaySound(totalDamage > 0 ? clickSounds[random.Next(clickSounds.Length)] : tickleSounds[random.Next(tickleSounds.Length)], volume: 0.5f, pitchRange: true);
		}

		public void PopText(string text, int x, int y, Color color)
		{
			// Damage popup
			PopText p = popTextPool.GetNextObject();
			p.PlayText(text, color, x, y, () => popTextPool.ReturnObject(p), monsterLayer);
			p.Clip.SortInfo = new CustomSortInfo() { SortValue = 1 + y };
		}
		#endregion
		#region Spawning

		/// <summary>
		/// Creates and sets up a monster instance on the screen and animates it moving across the screen
		/// </summary>
		public void ActivateMonster(MonsterDef monsterDef, double delay, int? spawnX = null, int? spawnY = null)
		{
			monsterDef.MaxHealth *= baseMonsterHealthMod * monsterDef.AdditionalHealthMultiplier;

			Monster m = monsterPool.GetNextObject(gameController);
			m.OnDoneTransitioning = MonsterDoneTransitioning;
			m.OnClicked = MonsterClickedDirect;
			m.Init(this, monsterDef, spawnX ?? gameController.PlayAreaRect.SpawnX, spawnY ?? gameController.PlayAreaRect.GetRandomSpawnY(), (float)delay);
			m.OnKilled = MonsterKilled;
			activeMonsters.Add(m);
			ApplyAdditionalMonsterEffectsTo(m);
		
			gameController.ActiveCampaignData.EventDispatcher.FireMonsterSpawned(monsterDef);
			monsterLayer.addChild(m);
		}

		/// <summary>
		/// Fires the monster-on-screen event with the number of monsters that have finished
		/// transitioning, counted after this one arrives.
		/// </summary>
		private void MonsterDoneTransitioning(Monster m)
		{
			if (OnMonsterOnscreen != null)
			{
				OnMonsterOnscreen();
			}

			int monstersOnScreens = 0;
			for (int i = 0; i < activeMonsters.Count; i++)
			{
				if (!activeMonsters[i].Transitioning)
				{
					monstersOnScreens++;
				}
			}
			
			gameController.ActiveCampaignData.EventDispatcher.FireMonsterOnScreen(monstersOnScreens);
		}
		
		/// <summary>
		/// Rebuilds the click region for the new size and moves each monster's spawn X while
		/// keeping its current Y.
		/// </summary>
		public void PlayAreaSizeChanged()
		{
			SetupClickArea();

			int spawnX = gameController.PlayAreaRect.SpawnX;
			for (int i = 0; i < activeMonsters.Count; i++)
			{
				activeMonsters[i].UpdateSpawnPosition(spawnX, (int)activeMonsters[i].Y);
			}
		}

		public int MonstersKilledThisArea
		{
			get { return monstersKilledThisArea; }
		}
		
		/// <summary>
		/// Called by a monster when it's killed. Deactivates the monster, spawns quest loot, and checks for area completion
		/// </summary>
		protected void MonsterKilled(Monster monster, int? specialDeathGraphic, Monster.MonsterDamageType damage)
		{
			monstersKilledThisArea++;
			gameController.GameScreen.UIController.ProtipManager.QueueProtipsForTesting();
			DeactivateMonster(monster);

			// Smoke / End animation
			if (specialDeathGraphic != null)
			{
				Drawable deathAnimation = otherDeathClips.GetNextObject();

				deathAnimation.LoadFromGraphicID(specialDeathGraphic.Value);
				monsterLayer.addChild(deathAnimation);
				deathAnimation.X = monster.X;
				deathAnimation.Y = monster.Y;
				deathAnimation.StopAtEnd = true;
				deathAnimation.AnimationCompleted = delegate(Drawable clip)
				{
					monsterLayer.removeChild(clip);
					otherDeathClips.ReturnObject(clip);
				};
				deathAnimation.gotoAndPlay(1);
			}
			else
			{
				SmokePuff deathSmoke = smokePool.GetNextObject();
				deathSmoke.Play((int)monster.X, (int)monster.Y, () => smokePool.ReturnObject(deathSmoke), monsterLayer);
			}
			
			// Check for boss chest
			int highestArea = gameController.ActiveCampaignData.HighestAvailableAreaLevel;
			// A chest can only come from a boss area that is the highest available level or one
			// below it; for example, with level 50 and a highest available level of 51, this is
			// true.
			waitingForBossChest = areaLevel.AreaDef.IsBossArea && (highestArea == areaLevel.Level || highestArea == areaLevel.Level + 1);
			bool madeQuestProgress = AddQuestGoobers(monster, waitingForBossChest);
			

			CreateGoldFromMonster(monster, madeQuestProgress, damage);
			
			// Remember where the boss died for the chest drop
			if (areaLevel.AreaDef.IsBossArea && activeMonsters.Count == 0 && waveNumber >= numBossWaves && waitingForBossChest)
			{
				chestSpawnLoc.x = monster.X;
				chestSpawnLoc.y = monster.Y;
			}
			
			AddEventGoobers(monster);

			gameController.ActiveCampaignData.EventDispatcher.FireMonsterKilled(monster.MonsterDef, damage);
			
			// Check for next wave or finish
			if (areaLevel.AreaDef.IsBossArea)
			{
				// In a boss area, clearing the screen either starts the boss waves over after the
				// final wave, or spawns the next wave at once instead of waiting for its 5 second
				// timer. Outside boss areas, a cleared screen with no spawn-blocking monster left
				// brings the next regular wave forward.
				if (activeMonsters.Count == 0)
				{
					if (waveNumber >= numBossWaves)
					{
						StartBossWaves();
					}
					else
					{
						SpawnNextBossWave();
					}
				}
			}
			else if (CheckShouldForceNextWave())
			{
				SpawnNewWave();
			}

			CheckStartBackgroundAfterAttacks();
		}

		/// <summary>
		/// Only changes in the "monster_health_mod" chain trigger a recalculation. The new value
		/// applies to monsters spawned after it; monsters already on screen keep their health.
		/// </summary>
		private void EffectAmountChanged(EffectCollection collection, Effect effect)
		{
			if (EffectCollection.EffectInChain(effect.Key, "monster_health_mod"))
			{
				CalculateBaseMonsterHealthMod();
			}
		}
		
		/// <summary>
		/// An "additional_monster_effects" area effect with an "effects" list becomes a handler
		/// that is applied to current and future monsters under the effect's source.
		/// </summary>
		private void AreaEffectAdded(EffectCollection collection, Effect effect)
		{
			if (effect.Key == "additional_monster_effects" && effect.Data.ContainsKey("effects"))
			{
				List<Dictionary<string, object>> effectsList = SafeRead.ListDictStrObj(effect.Data, "effects");
				AllMonsterAdditionalEffects handler = new AllMonsterAdditionalEffects(effectsList);
				generalMonsterEffects[effect] = handler;
				AddAdditionalMonsterEffects(effect.Source, handler);
			}
		}
		
		private void AreaEffectRemoved(EffectCollection collection, Effect effect)
		{
			if (effect.Key == "additional_monster_effects" && generalMonsterEffects.ContainsKey(effect))
			{
				RemoveAdditionalMonsterEffects(effect.Source, generalMonsterEffects[effect]);
				generalMonsterEffects.Remove(effect);
			}
		}
		
		private void MonsterHealthEffectCallback(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
		{
			CalculateBaseMonsterHealthMod();
		}
		
		/// <summary>
		/// Defaults to 1, meaning unchanged health, when no health modifier effect is present.
		/// </summary>
		private void CalculateBaseMonsterHealthMod()
		{
			baseMonsterHealthMod = areaEffects.GetEffectValue("monster_health_mod", 1.0d, new EffectQueryParams(gameController));
		}

		/// <summary>
		/// Clearing bossStillHasChest makes this the only chest check for the area until Init meets
		/// a new level. The result arrives asynchronously in BossChestCheckCompleted.
		/// </summary>
		public void CheckForBossChest()
		{
			bossCheckChestTime = Utils.GetTimer();
			bossStillHasChest = false;
			UserData.Instance.ChestHandler.CheckBossCompleteChest(areaLevel.Level, BossChestCheckCompleted);
		}

		/// <summary>
		/// If there are any monsters that block spawns, all due to be added must be done first
		/// </summary>
		/// <returns></returns>
		private bool CheckShouldForceNextWave()
		{
			if (activeMonsters.Count == 0)
			{
				return true;
			}
			
			foreach (Monster monster in activeMonsters)
			{
				if (monster.MonsterDef.BlocksSpawns)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Clears waitingForBossChest so area navigation is allowed again. For a blocking chest,
		/// the formation cheers, the area is deactivated to stop clicks and updates, and a goober
		/// drawn with chest type 1 is dropped at the boss's last spot. It opens after 5 seconds, or
		/// 1 with SkipChestDrop, and chestType keeps the real earned type for the dialog.
		/// </summary>
		private void BossChestCheckCompleted(Dictionary<int, int> chestCounts, double bonusBossIdols, bool blockingChest)
		{
			waitingForBossChest = false;

			int numChestsToShow = 0;
			// Check for chests
			foreach (KeyValuePair<int, int> pair in chestCounts)
			{
				if (pair.Value > 0)
				{
					// Goober spawning
					if (blockingChest)
					{
						gameController.Formation.FormationCheer();
						Deactivate();

						chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(pair.Key);

						ChestTypeDef fromChestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(1);
						chestGoober = gameController.GooberManager.AddChestGoober(fromChestType, (int)chestSpawnLoc.x, (int)chestSpawnLoc.y, ShowEarnedChestDialog);

						int autoOpenTime = 5;
						if (UserOptions.SkipChestDrop)
						{
							autoOpenTime = 1;
						}

						chestAutoOpenTimer.Start(autoOpenTime, () => chestGoober.OnClick(null), false);

						numChestsToShow++;
					}
				}
			}

			if (bonusBossIdols > 0)
			{
				gameController.GooberManager.DropBonusBossIdolGoobers(bonusBossIdols, 25, 0.01f);
			}

			// With no chest to show, the stage completes at once. Without auto-progress, play goes
			// on with the boss waves that MonsterKilled has already restarted.
			if (numChestsToShow == 0)
			{
				areaLevel.DoAreaComplete(gameController, bossCheckChestTime);
			}
		}

		public bool WaitingForEarnedChestDialog
		{
			get { return waitingForEarnedChestDialog; }
		}

		/// <summary>
		/// Runs when the chest goober is clicked or its timer fires. The dialog only opens when
		/// chest drops are not skipped and no other dialog is active; otherwise the goober is
		/// simply removed. After that, all goobers are collected and the area is completed.
		/// </summary>
		private void ShowEarnedChestDialog()
		{
			chestAutoOpenTimer.Stop();
			if (chestGoober != null)
			{
				chestGoober.ShowOnScreen = false;
				if (!UserOptions.SkipChestDrop && DialogManager.Instance.GetNumActiveDialogs() == 0)
				{
					dialogChest.Init();
					DialogManager.Instance.GetUILayer().addChild(dialogChest);
					dialogChest.X = chestGoober.X;
					dialogChest.Y = chestGoober.Y;
					waitingForEarnedChestDialog = true;
					GameDialogs.Instance.ShowEarnedChestDialog(dialogChest, chestType, EarnedChestComplete);
				}
				else if (chestGoober.Parent != null)
				{
					chestGoober.Parent.removeChild(chestGoober);
				}
				
				gameController.GameScreen.UIController.BottomBar.ShowNewChestIndicator();
			}

			// Claim all gold
			gameController.GooberManager.PickupAllActiveGoobers();
			
			// Without auto-progress, this moves ahead by the amount DoAreaComplete returns: 1 goes
			// through GotoNextArea, and a larger amount jumps directly, so 3 from level 50 goes to
			// 53.
			int autoProgressAmount = areaLevel.DoAreaComplete(gameController, bossCheckChestTime);
			if (!UserOptions.AutoProgress)
			{
				if (autoProgressAmount == 1)
				{
					GotoNextArea();
				}
				else
				{
					GotoAreaByID(areaLevel.Level + autoProgressAmount);
				}
			}
		}
		
		/// <summary>
		/// The completion callback runs once and is then cleared, so a callback set for one chest
		/// dialog is never reused for a later one.
		/// </summary>
		private void EarnedChestComplete()
		{
			waitingForEarnedChestDialog = false;
			if (EarnedChestDialogOnComplete != null)
			{
				EarnedChestDialogOnComplete();
			}
			EarnedChestDialogOnComplete = null;
		}

		/// <summary>
		/// Base gold is monster gold times the gold multiplier. Bonus effects add percentages to
		/// bonusMulti, and the bonus is dropped as one extra goober worth baseGold * bonusMulti.
		/// With base 100 and a bonus of 0.5, an extra 50 drops and the event reports 50.
		/// </summary>
		private void CreateGoldFromMonster(Monster monster, bool madeQuestProgress, Monster.MonsterDamageType killingDamageType)
		{
			MonsterDef monsterDef = monster.MonsterDef;

			// Get actual amount after applying multipliers
			double baseGold = monsterDef.Gold * gameController.ActiveCampaignData.GoldMultiplier;

			double bonusMulti = 0;
			
			// Chance % to spawn more gold
			foreach (Effect effect in areaEffects.GetEffectsByKey("chance_monster_extra_gold"))
			{
				double chance = SafeRead.Double(effect.Data, "chance");
				
				// Heroes can modify the chance of their own gold drop effects
				Hero hero = effect.Source.GetThisAs<Hero>();
				if (hero != null)
				{
					chance = hero.Effects.GetEffectValue("extra_gold_chance_mod", chance, new EffectQueryParams(gameController));
				}
				// Chance values are percentages; 25 becomes 0.25 before it is compared with the
				// random roll.
				chance /= 100;

				double roll = Utils.RandomDouble();
				if (roll <= chance)
				{
					bonusMulti += effect.GetDefaultComputedAmount() / 100;
				}
			}

			if (madeQuestProgress)
			{
				foreach (Effect effect in areaEffects.GetEffectsByKey("quest_progress_monster_gold_multiplier"))
				{
					bonusMulti += effect.GetDefaultComputedAmount() / 100;
				}
			}

			if (killingDamageType == Monster.MonsterDamageType.ProjectileOrProjectileExplosion)
			{
				foreach (Effect effect in gameController.ActiveCampaignData.Effects.GetEffectsByKey("projectiles_multiply_gold"))
				{
					bonusMulti += effect.GetDefaultComputedAmount() / 100;
				}
			}

			// Special case, gold is 3 for area 1 during the first tutorial
			if (areaLevel.Level == 1 && gameController.TutorialActive && gameController.TutorialController.AtOrPastState("recruit_jim") && gameController.UserData.IsFirstPlaythrough && !monsterDef.TreasureMonster)
			{
				baseGold = 3;
			}
			
			// Screen spread calc
			int goldCoinCount = (int)(3 * monsterDef.GoldMultiplier);
			if (monsterDef.Boss)
			{
				goldCoinCount = 20;
			}

			int goldLeftMin = (int)Math.Max(25, Math.Min(70, 25 * monsterDef.GoldMultiplier));
			int goldRightMin = (int)Math.Max(70, Math.Min(100, 70 * monsterDef.GoldMultiplier));

			// Boss delay
			float delayPerGold = monsterDef.Boss ? .05f : 0;
			// Spawn gold goobers
			gameController.GooberManager.AddGoldGoobers(Math.Round(baseGold), (int)monster.X, (int)monster.Y, numberOfGoobers: goldCoinCount, maxX: goldLeftMin, maxFlipHeight: goldRightMin, delayPerGoober: delayPerGold);
			if (bonusMulti > 0)
			{
				gameController.GooberManager.AddGoldGoobers(Math.Round(baseGold * bonusMulti), (int)monster.X, (int)monster.Y, 1, 60, 170, 0, true);
				gameController.ActiveCampaignData.EventDispatcher.FireGotMonsterBonusGoldPercent((int)Math.Round(bonusMulti * 100));
			}
		}
		
		/// <summary>
		/// Returns whether this kill counted toward the quest, which CreateGoldFromMonster uses for
		/// the quest gold bonus. Nothing is given while a tutorial is active.
		/// </summary>
		private bool AddQuestGoobers(Monster monster, bool waitingForBossChest)
		{
			// Exclusion of quest progress/loot on tutorial
			if (gameController.TutorialActive)
			{
				return false;
			}

			GameRules currentRules = gameController.ActiveCampaignData.CurrentRules;
			
			// Monster to drop a buff chance
			if (currentRules.MonsterDropsBuff != null && monster.MonsterDef.ID == currentRules.MonsterDropsBuff.MonsterID)
			{
				float? allowedTime = currentRules.MonsterDropsBuff.AllowedKillTime;
				// A buff only drops when the rule sets a kill time and the monster died within it;
				// a null time means no drop.
				if (allowedTime != null && monster.TimeAlive <= allowedTime)
				{
					BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(currentRules.MonsterDropsBuff.BuffID);
					
					gameController.UserData.BuffHandler.AddBuffForPickup(buffDef);
					gameController.GooberManager.AddBuffGoober(buffDef, (int)monster.X, (int)monster.Y, 25, 70);
				}
			}

			// If you give out any quest loot, mark true
			bool questProgressed = false;
			
			int numLootRewards = 1;
			// Chance to multiply quest rewards
			double questRewardMulti = 1d;
			// Each effect that passes its roll multiplies the reward count. If two effects with
			// mult 2 and 1.5 both succeed, the result is 3 and floors to 3 rewards; if only the
			// 1.5 one succeeds, it floors to 1.
			foreach (Effect effect in gameController.ActiveCampaignData.Effects.GetEffectsByKeyWithParent("chance_multiply_monster_quest_rewards"))
			{
				if (effect.AllowForQuery(new EffectQueryParams(gameController)))
				{
					double chance = effect.GetDefaultComputedAmount("chance") / 100;

					if (Utils.RandomDouble() < chance)
					{
						questRewardMulti *= SafeRead.Double(effect.Data, "mult");
					}
				}
			}

			numLootRewards = (int)Math.Floor(questRewardMulti);

			// Quest loot
			if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.Monsters)
			{
				if (SpawnQuestLoot(monster, numLootRewards) > 0)
				{
					questProgressed = true;
				}
			}
			else if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.CollectFromMonster)
			{
				if (monster.MonsterDef.IsQuestCollectMonster)
				{
					if (SpawnQuestLoot(monster, numLootRewards) > 0)
					{
						questProgressed = true;
					}
				}
			}
			// Kill monsters quest or boss quest
			else if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.Kill || areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.Boss)
			{
				if (areaLevel.QuestRemaining > 0)
				{
					// In boss areas, only the kill that empties the screen on the final wave
					// counts, and it adds one step whatever the reward multiplier.
					if (areaLevel.AreaDef.IsBossArea)
					{
						if (activeMonsters.Count == 0 && waveNumber >= numBossWaves)
						{
							questProgressed = true;

							// Only if quest progress was added
							if (areaLevel.AddQuestProgress(gameController, 1, waitingForBossChest))
							{
								if (currentRules.BossDropsBuff != null && areaLevel.Level % currentRules.BossDropsBuff.Every == 0)
								{
									BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(currentRules.BossDropsBuff.BuffID);
									gameController.UserData.BuffHandler.AddBuffForPickup(buffDef);
									gameController.GooberManager.AddBuffGoober(buffDef, (int)monster.X, (int)monster.Y, 25, 70);
								}
							}
							
							// If just got boss idol of final idol, wait until chest is not on screen to show idol
							if (areaLevel.QuestRemaining == 0 && bossStillHasChest && waitingForBossChest)
							{
								CheckForBossChest();
							}
						}
					}
					else
					{
						// Each reward adds one step of progress, stopping early once the quest is
						// done so that no progress goes past the requirement.
						while (numLootRewards > 0)
						{
							questProgressed = true;
							areaLevel.AddQuestProgress(gameController);

							if (areaLevel.QuestRemaining == 0)
							{
								break;
							}
							numLootRewards--;
						}
					}
				}
			}

			return questProgressed;
		}
					
		/// <summary>
		/// Gets the amount of quest loot specified from the area level and spawns it out around the monster
		/// </summary>
		/// <param name="monster"></param>
		/// <param name="questRewardAmount"></param>
		private int SpawnQuestLoot(Monster monster, int questRewardAmount)
		{
			int numLoot = 0;

			if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.CollectFromMonster)
			{
				numLoot = questRewardAmount;
			}
			else
			{
				numLoot = areaLevel.SpawnNextQuestLoot(questRewardAmount);
			}
					
			// Spawn each loot item
			for (int i = 0; i < numLoot; i++)
			{
				// Randomize location on screen
				int x = (int)monster.X;
				int y = (int)monster.Y;
				// The first item lands exactly on the monster and later items are spread up to 40
				// pixels either way on each axis.
				if (i > 0 )
				{
					x += (int)(-40 + Utils.RandomDouble() * 80);
					y += (int)(-40 + Utils.RandomDouble() * 80);
				}

				bool stolenItem = false;
				// Give some goobers off the screen if option on
				if (gameController.ActiveCampaignData.CurrentRules.StolenQuestGooberChance.HasValue && Utils.RandomDouble() <= gameController.ActiveCampaignData.CurrentRules.StolenQuestGooberChance.Value)
				{
					stolenItem = true;
					
					// Display where the item is being stolen from
					if (gameController.ActiveCampaignData.CurrentRules.StolenQuestGooberSlots != null)
					{
						List<int> slots = gameController.ActiveCampaignData.CurrentRules.StolenQuestGooberSlots;
						// Picks one slot from the list at random for the fake goober to fly
						// toward.
						int stolenFromSlot = slots[(int)Math.Floor(Utils.RandomDouble() * slots.Count)];
						gameController.GooberManager.AddFakeQuestGoober(areaLevel.AreaDef.QuestItemName, areaLevel.AreaDef.QuestItemGraphic, stolenFromSlot, x, y);
					}

					// A stolen item never spawns a real quest goober and is reported to the area
					// level. The fake goober only appears when slots are configured.
					areaLevel.LootStolen();
				}
				
				if (!stolenItem)
				{
					gameController.GooberManager.AddQuestGoober(areaLevel.AreaDef.QuestItemName, areaLevel.AreaDef.QuestItemGraphic, x, y);
				}
			}

			return numLoot;
		}

		private void AddEventGoobers(Monster monster)
		{
			CrusadersGame.SpecialEvent.SpecialEventHandler specialEventedHandler = CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent();
			if(specialEventedHandler != null && specialEventedHandler.EventToken != null)
			{
				// The event handler decides how many tokens this kill earns. Any count above zero
				// produces one event goober here.
				int numEventTokenDrop = specialEventedHandler.CheckAndGetSpawnedTokenCount(gameController);
				if(numEventTokenDrop > 0)
				{
					gameController.GooberManager.AddEventGoober(specialEventedHandler.EventID, specialEventedHandler.EventToken.Name, specialEventedHandler.EventToken.GraphicID, (int)monster.X, (int)monster.Y);
				}
			}
		}

		/// <summary>
		/// Additional monster effects that are applied and removed dynamically to monsters as they spawn 
		/// </summary>
		public void AddAdditionalMonsterEffects(IEffectSource source, AdditionalMonsterEffects handler)
		{
			RefPair<IEffectSource, AdditionalMonsterEffects> pair = new RefPair<IEffectSource, AdditionalMonsterEffects>(source, handler);
			
			if (!additionalMonsterEffects.Contains(pair))
			{
				additionalMonsterEffects.Add(pair);

				foreach (Monster monster in activeMonsters)
				{
					handler.Apply(gameController, source, monster);
				}
			}
		}

		/// <summary>
		/// The handler is removed from every active monster before the pair is dropped, so no
		/// monster keeps an effect whose registration is gone.
		/// </summary>
		public void RemoveAdditionalMonsterEffects(IEffectSource source, AdditionalMonsterEffects handler)
		{
			RefPair<IEffectSource, AdditionalMonsterEffects> pair = new RefPair<IEffectSource, AdditionalMonsterEffects>(source, handler);

			if (additionalMonsterEffects.Contains(pair))
			{
				foreach (Monster monster in activeMonsters)
				{
					handler.Remove(gameController, monster);
				}

				additionalMonsterEffects.Remove(pair);
			}
		}

		/// <summary>
		/// Called from ActivateMonster so that monsters spawned after a registration still receive
		/// every registered effect.
		/// </summary>
		public void ApplyAdditionalMonsterEffectsTo(Monster monster)
		{
			foreach (RefPair<IEffectSource, AdditionalMonsterEffects> pair in additionalMonsterEffects)
			{
				pair.Second.Apply(gameController, pair.First, monster);
			}
		}

		/// <summary>
		/// Removes all the AdditionalMonsterEffects from the specified monster.
		/// </summary>
		public void RemoveAdditionalMonsterEffectsFrom(Monster monster)
		{
			foreach (RefPair<IEffectSource, AdditionalMonsterEffects> pair in additionalMonsterEffects)
			{
				pair.Second.Remove(gameController, monster);
			}
		}
		#endregion
		#region Spawning

		/// <summary>
		/// Outside the update loop the monster is removed at once: it is deactivated, detached from
		/// the layer, taken out of the active list, stripped of added effects and returned to the
		/// pool. Inside the loop it is only queued, and a request to queue the same monster twice
		/// is logged and ignored.
		/// </summary>
		public void DeactivateMonster(Monster monster)
		{
			if (!inUpdateLoop)
			{
				monster.Deactivate();
				monsterLayer.removeChild(monster);
				activeMonsters.Remove(monster);
				RemoveAdditionalMonsterEffectsFrom(monster);
				monsterPool.ReturnObject(monster);
				
				if (OnMonsterOffscreen != null)
				{
					OnMonsterOffscreen();
				}
			}
			else if (!deactivateMonsterQueue.Contains(monster))
			{
				deactivateMonsterQueue.Add(monster);
			}
			else
			{
				Debug.Log("Attempted to queue monster to deactivate more than once!");
			}
		}

		protected void SpawnNextWave()
		{
			if (areaLevel.AreaDef.IsBossArea)
			{
				StartBossWaves();
			}
			else
			{
				SpawnNewWave();
			}
		}

		/// <summary>
		/// The amounts list is kept by reference and used up from its front as treasure monsters
		/// spawn in SpawnNewWave.
		/// </summary>
		public void SetNextWaveToSpawnTreasureMonsters(List<double> amounts, int killDelay = 0)
		{
			treasureMonsterKillDelay = killDelay;
			spawnTreasureMonsters = amounts;
		}

		/// <summary>
		/// When spawning is blocked by the tutorial or by pause, no monsters appear, but the next
		/// wave is still scheduled.
		/// </summary>
		private void SpawnNewWave()
		{
			bool monstersPaused = (gameController.TutorialActive && gameController.TutorialController.Option("block_monster_spawn")) || gameController.Paused;

			if (!monstersPaused)
			{
				bool useRegularSpawn = true;

				// Random monster spawns
				if (gameController.CurrentRules.RandomMonsterWaves != null && Utils.RandomDouble() < gameController.CurrentRules.RandomMonsterWaves.Chance)
				{
					List<MonsterDef> randomMonsters = gameController.CurrentRules.RandomMonsterWaves.GetMonstersForWave(areaLevel);
					// A random wave with ReplaceWave spawns at once and stands in for the regular
					// wave. Without it, the random monsters are extra and wait WaveDelay before
					// starting.
					if (gameController.CurrentRules.RandomMonsterWaves.ReplaceWave)
					{
						useRegularSpawn = false;
					}

					double delay = !gameController.CurrentRules.RandomMonsterWaves.ReplaceWave ? gameController.CurrentRules.RandomMonsterWaves.WaveDelay : 0;
					
					for (int i = 0; i < randomMonsters.Count; i++)
					{
						ActivateMonster(randomMonsters[i], delay + MonsterSpawnStaggerDelay * i);
					}
				}
				
				if (useRegularSpawn)
				{
					// Count is 1 plus the absolute value of a standard normal sample, scaled by
					// the enemy multiplier, rounded, then clamped to [round(1*multi),
					// round(4*multi)]. With multi 1 and wobble 1.7, round(2.7) gives 3. With multi
					// 2 the same wobble gives round(2+3.4), which is 5, inside 2 to 8.
					double monsterAmount = 1;
					double wobble = Math.Abs(Utils.BoxMullerRandomNormal(0, 1));

					int minMonsters = 1;
					int maxMonsters = 4;
					
					double multi = gameController.CurrentRules.EnemyMultiplier;
					monsterAmount *= multi;
					wobble *= multi;

					minMonsters = (int)Math.Round(minMonsters * multi);
					maxMonsters = (int)Math.Round(maxMonsters * multi);

					int numMonsters = (int)Math.Round(monsterAmount + wobble);

					numMonsters = Math.Max(minMonsters, numMonsters);
					numMonsters = Math.Min(maxMonsters, numMonsters);

					// A queued treasure list longer than the wave grows the wave so every entry
					// can spawn in it.
					if (spawnTreasureMonsters != null && spawnTreasureMonsters.Count > numMonsters && treasureMonsterKillDelay <= 0)
					{
						numMonsters = spawnTreasureMonsters.Count;
					}

					for (int i = 0; i < numMonsters; i++)
					{
						double delay = MonsterSpawnStaggerDelay * i;
						if (spawnTreasureMonsters != null && spawnTreasureMonsters.Count > 0 && treasureMonsterKillDelay <= 0)
						{
							double spawnMonsterPercent = spawnTreasureMonsters[0];
							spawnTreasureMonsters.RemoveAt(0);

							ActivateMonster(areaLevel.CreateTreasureMonster(spawnMonsterPercent), delay);
						}
						else
						{
							SpawnNewMonster(delay);
						}
					}
				}
			}
			
			// Schedule the next wave
			if (spawnTimer != null)
			{
				spawnTimer.Stop();
			}
			// Any running wave timer is stopped and replaced with a new one that runs SpawnNewWave
			// again after the area's SpawnTime.
			spawnTimer = new SimpleTimer((float)areaLevel.SpawnTime, SpawnNewWave, false);
		}
		
		/// <summary>
		/// One slot can add more than one monster: the due collect monster, then a rule-chosen
		/// random monster, then the normal random pick. A monster with BlocksSpawns set ends the
		/// slot early, so the monsters after it do not spawn.
		/// </summary>
		private void SpawnNewMonster(double delay)
		{
			if (areaLevel.AreaDef.QuestType == AreaDef.QuestTypes.CollectFromMonster && !areaLevel.IsComplete)
			{
				monstersUntilCollectMonsterSpawned--;
				if (monstersUntilCollectMonsterSpawned <= 0)
				{
					UpdateNextCollectMonster();
					MonsterDef collectMonsterDef = areaLevel.CreateMonsterDef(areaLevel.AreaDef.MonsterToCollect);
					collectMonsterDef.IsQuestCollectMonster = true;
					collectMonsterDef.IsObjectiveGeneratedMonster = true;
					
					ActivateMonster(collectMonsterDef, delay);

					if (collectMonsterDef.BlocksSpawns)
					{
						return;
					}
				}
			}

			GameRules.RandomMonsterInfoBase monsterInfo = gameController.CurrentRules.GetRandomMonster();
			if (monsterInfo != null)
			{
				MonsterDef def = monsterInfo.GetMonsterDef(gameController, areaLevel);
				def.IsObjectiveGeneratedMonster = true;

				ActivateMonster(def, delay);
				
				if (def.BlocksSpawns)
				{
					return;
				}
			}
			
			ActivateMonster(GetRandomMonster(), delay);
		}

		/// <summary>
		/// Adds a function that is checked whenever a random monster is picked.
		///
		/// The function gets the AreaLevel and returns the def that should be spawned, or null to fall through to the next function and the normal selection.
		/// </summary>
		public void AddMonsterSpawner(Func<AreaLevel, MonsterDef> spawner)
		{
			// The same delegate is only registered once. Spawners are asked in the order they were
			// added.
			if (!potentialMonsterSpawners.Contains(spawner))
			{
				potentialMonsterSpawners.Add(spawner);
			}
		}
		
		public void RemoveMonsterSpawner(Func<AreaLevel, MonsterDef> spawner)
		{
			potentialMonsterSpawners.Remove(spawner);
		}

		/// <summary>
		/// Custom spawners come first and the first non-null def wins. Next comes the treasure
		/// monster roll, unless the tutorial forbids it, then a random monster from the area. An
		/// override list replaces that last pick.
		/// </summary>
		public MonsterDef GetRandomMonster()
		{
			// Check for custom spawners
			for (int i = 0; i < potentialMonsterSpawners.Count; i++)
			{
				MonsterDef newDef = potentialMonsterSpawners[i](areaLevel);
				if (newDef != null)
				{
					return newDef;
				}
			}
			
			// Check for a random treasure monster
			bool checkTreasureGoober = true;
			if (gameController.TutorialActive)
			{
				if (gameController.TutorialController.Option("no_auto_treasure_monsters"))
				{
					checkTreasureGoober = false;
				}
			}
				
			if (checkTreasureGoober && random.NextDouble() < gameController.CurrentRules.TreasureMonsterOdds)
			{
				return areaLevel.CreateTreasureMonster(-1);
			}
			
			int monsterID = areaLevel.AreaDef.Monsters[(int)Math.Floor((random.NextDouble() * areaLevel.AreaDef.Monsters.Count))];

			if (gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs != null)
			{
				monsterID = gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs.GetRandomElement();
			}
			
			return areaLevel.CreateMonsterDef(monsterID);
		}
		
		/// <summary>
		/// Boss areas draw from the non-boss monsters of all their boss waves, with duplicates
		/// removed; other areas use their regular monster list. Each monster starts up to 0.1
		/// seconds after the one before it, and an empty list spawns nothing.
		/// </summary>
		public void SpawnRandomMonsterGroup(int count)
		{
			List<int> monsterList;
			if (areaLevel.AreaDef.IsBossArea)
			{
				// Non-boss monsters from all boss waves, without duplicates
				HashSet<int> set = new HashSet<int>();
				foreach (List<int> bossWave in areaLevel.AreaDef.Bosses)
				{
					foreach (int monsterID in bossWave)
					{
						MonsterDef def = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterID);
						if (!def.Boss)
						{
							set.Add(monsterID);
						}
					}
				}

				monsterList = new List<int>(set);
			}
			else
			{
				monsterList = areaLevel.AreaDef.Monsters;
			}

			if (monsterList.Count > 0)
			{
				double delay = 0;
				for (int i = 0; i < count; i++)
				{
					int monsterID = monsterList[(int)Math.Floor(Utils.RandomDouble() * monsterList.Count)];

					ActivateMonster(areaLevel.CreateMonsterDef(monsterID), delay);

					delay += Utils.RandomDouble() * 0.1;
				}
			}
		}

		/// <summary>
		/// Boss waves only scale with the enemy multiplier when the quest requirement multiplier is
		/// exactly 1. For example, a multiplier of 2.4 rounds to 2, so 3 defined waves become 6.
		/// </summary>
		private void StartBossWaves()
		{
			waveNumber = 0;
			numBossWaves = areaLevel.AreaDef.NumBossWaves;
			realNumBossWaves = numBossWaves;

			double multi = gameController.CurrentRules.EnemyMultiplier;
			double questRequirementMulti = gameController.CurrentRules.QuestRequirementMultiplier;
			if (multi != 1.0 && questRequirementMulti == 1.0)
			{
				numBossWaves *= (int)Math.Round(multi);
			}

			SpawnNextBossWave();
		}
		
		/// <summary>
		/// Each call stops the wave timer, spawns the next wave, and schedules another one 5
		/// seconds later unless this was the final wave.
		/// </summary>
		private void SpawnNextBossWave()
		{
			if (!waitingToStartWaves)
			{
				if (spawnTimer != null)
				{
					spawnTimer.Stop();
				}
				
				waveNumber++;
				
				// Wave definitions repeat past the defined count: with 3 defined waves, wave 5
				// uses (4 % 3) + 1, which is definition 2.
				List<MonsterDef> bossWave = areaLevel.GetBossWave((waveNumber - 1) % realNumBossWaves + 1);
				if (bossWave == null)
				{
					Debug.Log("ERROR: Boss wave " + waveNumber + " doesn't exist!");
				}
				
				bool finalBossWave = false;
				if (waveNumber >= numBossWaves)
				{
					finalBossWave = true;
					int? replaceBoss = gameController.CurrentRules.ReplaceAllBossesWithMonsterID;
					if (replaceBoss != null)
					{
						bossWave[bossWave.Count - 1] = areaLevel.CreateMonsterDef(replaceBoss.Value);
					}
					
					// The last monster of the final wave is made a boss with power boosts,
					// whatever the wave definition says, and after any replacement of the bosses.
					MonsterDef lastMonster = bossWave[bossWave.Count - 1];
				
					// Last monster is always a boss
					lastMonster.Boss = true;
					lastMonster.PowerBoosts = true;
				}

				for (int i = 0; i < bossWave.Count; i++)
				{
					double delay = MonsterSpawnStaggerDelay * i;
					MonsterDef def = bossWave[i];
					// Boss overrides get a new random def that is still flagged as a boss.
					// Non-boss overrides swap only the regular monsters.
					if (def.Boss && gameController.ActiveCampaignData.CurrentRules.OverrideBossIDs != null)
					{
						def = areaLevel.CreateMonsterDef(gameController.ActiveCampaignData.CurrentRules.OverrideBossIDs.GetRandomElement());
						def.Boss = true;
						def.PowerBoosts = true;
					}

					if (!def.Boss && gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs != null)
					{
						def = areaLevel.CreateMonsterDef(gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs.GetRandomElement());
					}

					ActivateMonster(def, delay);
				}
			
				if (!finalBossWave)
				{
					spawnTimer = new SimpleTimer(5f, SpawnNextBossWave, false);
				}
			}
		}
		#endregion
		#region Updating
		
		/// <summary>
		/// While inactive, only the background updates, and with zero elapsed time so that it stays
		/// still.
		/// </summary>
		public void Update(float timeElapsed)
		{
			scrollingBackground.Update(Active ? timeElapsed : 0f);

			if (!Active)
			{
				return;
			}

			dialogBlockingClicks = DialogManager.Instance.ActiveBlockers;

			// Update the sprint mode effect UI
			if (sprintBuffBox != null)
			{
				// Whole seconds since the area started. The tooltip only refreshes when this
				// number changes, and the box is removed once it passes the effect's duration.
				float elapsedSeconds = (float)Math.Floor((Utils.GetTimer() - lastAreaStartTime) / 1000f);
				if (elapsedSeconds != lastSprintSeconds)
				{
					lastSprintSeconds = elapsedSeconds;
					if (lastSprintSeconds > (float)SafeRead.Double(sprintModeEffect.Data, "seconds"))
					{
						// Remove the fake buff box because the effect no longer applies
						gameController.GameScreen.UIController.TopBar.ActiveBuffBar.RemoveBuff(sprintBuffBox);
						sprintBuffBox = null;
					}
					else
					{
						UpdateSprintTooltip();
					}
				}
			}
			
			// Click rate for ui
			if (!gameController.Paused)
			{
				clickRateTimer += timeElapsed;
				if (clickRateTimer > 1)
				{
					// Exponential average run about once a second: a previous rate of 4 with 6
					// clicks in the last second gives 5.
					clickRate = clickRate * 0.5f + clickCountLastSecond * 0.5f;
					clickCountLastSecond = 0;
					clickRateTimer = 0;
				}

				// Cleared before DPS and monster updates, so only a wipe reported during this
				// frame's loop triggers AreaFailed below.
				wipedInUpdate = false;

				// DPS
				DealDPS(timeElapsed);

				// Monsters
				inUpdateLoop = true;
				for (int i = 0; i < activeMonsters.Count; i++)
				{
					activeMonsters[i].Update(timeElapsed);
				}

				inUpdateLoop = false;

				// Run after the loop ends so that monsters past the wipe point are removed at once
				// instead of being queued.
				bool monsterPastFormation = CheckMonstersPastFormation();
				
				// Deactivate any monsters that were queued for deactivation
				for (int i = 0; i < deactivateMonsterQueue.Count; i++)
				{
					DeactivateMonster(deactivateMonsterQueue[i]);
				}
				deactivateMonsterQueue.Clear();
				
				
				// AreaFailed() outside of the update loop
				if (monsterPastFormation || wipedInUpdate)
				{
					AreaFailed();
				}

				// Effect-based farthest and frontmost monster detection
				tmpOrderedMonsters.AddRange(GetEffectTargetMonsters().OrderBy(monster => monster.X));
				
				// Monsters are sorted by X: the largest X is marked farthest and the smallest
				// frontmost. Both markers clear when no monster has finished transitioning.
				Monster newFarthestMonster = tmpOrderedMonsters.LastOrDefault();
				if (newFarthestMonster != farthestMonster)
				{
					if (farthestMonster != null)
					{
						farthestMonster.IsFarthestMonster = false;
					}
					if (newFarthestMonster != null)
					{
						newFarthestMonster.IsFarthestMonster = true;
					}

					farthestMonster = newFarthestMonster;
				}

				Monster newFrontmostMonster = tmpOrderedMonsters.FirstOrDefault();
				if (newFrontmostMonster != frontmostMonster)
				{
					// Slow this down at 1 second minimum wait on change
					if (frontmostMonster == null || newFrontmostMonster == null || lastFrontmostMonsterSetTime + 1000 < Utils.GetTimer())
					{
						lastFrontmostMonsterSetTime = Utils.GetTimer();
						if (frontmostMonster != null)
						{
							frontmostMonster.IsFrontmostMonster = false;
						}

						if (newFrontmostMonster != null)
						{
							newFrontmostMonster.IsFrontmostMonster = true;
						}

						frontmostMonster = newFrontmostMonster;
					}
				}
				tmpOrderedMonsters.Clear();
				
				
				// In game message/popup
				inGameMessageCheckTimer += timeElapsed;
				// After about 150 seconds of unpaused play, the message check runs, but only while
				// the player averages under 2 clicks a second. The timer restarts whether or not
				// the check ran.
				if (!messageTriggered && inGameMessageCheckTimer > 150)
				{
					inGameMessageCheckTimer = 0;
					
					// Click rate check
					if (clickRate < 2)
					{
						CheckOkForInGameMessage();
					}
				}
			}
		}

		/// <summary>
		/// Damage per frame is DPS times elapsed seconds; with 1000 DPS and 0.02 s that is 20,
		/// split among the targets by their shares. Part of the DPS is also stored for the next
		/// click. Spread damage goes to every other monster on screen, and attacking monsters take
		/// extra damage, added to any they already took.
		/// </summary>
		private void DealDPS(float timeElapsed)
		{
			bool animateHit = false;
			if (dpsHitTimer > 0)
			{
				dpsHitTimer -= timeElapsed;
			}
			// Sets the hit flag about once a second for this frame.
			if (dpsHitTimer <= 0)
			{
				animateHit = true;
				dpsHitTimer = 1;
			}
			
			double trueDPS = gameController.ActiveCampaignData.DPS;
			double dps = trueDPS;
			double dealAmount = dps * timeElapsed;

			gameController.ActiveCampaignData.AddStoredClick(trueDPS * timeElapsed * gameController.ActiveCampaignData.GetPercentDPSStoredForCLK());

			// Get monsters for initial damage per second (based on monster damage type)
			GetMonstersForDamage(Monster.MonsterDamageType.DPS, targetDamagePercentByMonster);
			if (targetDamagePercentByMonster.Count > 0)
			{
				foreach (Monster monster in targetDamagePercentByMonster.Keys)
				{
					DPSToMonster(monster, dealAmount * targetDamagePercentByMonster[monster], animateHit, dps);
				}
			}
			
			// Any damage to "back" monsters as well
			double percentDps = gameController.ActiveCampaignData.CalculateDamageToAllMonstersFromDPS();
			if (percentDps > 0)
			{
				dps = trueDPS * percentDps;
				dealAmount = trueDPS * percentDps * timeElapsed;
				
				for (int j = 0; j < activeMonsters.Count; j++)
				{
					// Monsters that already got main DPS this frame and monsters still
					// transitioning are skipped.
					if (!targetDamagePercentByMonster.ContainsKey(activeMonsters[j]) && !activeMonsters[j].Transitioning)
					{
						DPSToMonster(activeMonsters[j], dealAmount, animateHit, dps);
					}
				}
			}
			
			// Effect that damages attacking monsters
			double attackingMonsterPercent = gameController.ActiveCampaignData.Effects.GetSingleEffectValue("damage_to_attacking_monsters", null, 0.0, EffectCombineMode.Additive, new EffectQueryParams(gameController)) / 100;
			if (attackingMonsterPercent > 0)
			{
				dps = trueDPS * attackingMonsterPercent;
				dealAmount = trueDPS * attackingMonsterPercent * timeElapsed;
				
				for (int i = 0; i < activeMonsters.Count; i++)
				{
					if (activeMonsters[i].IsAttacking)
					{
						DPSToMonster(activeMonsters[i], dealAmount, animateHit, dps);	
					}
				}
			}
		}
		
		/// <summary>
		/// Damage is applied as the Other type. The per-frame amount arrives as the dps argument.
		/// </summary>
		private void DPSToMonster(Monster monster, double dps, bool animateHit = false, double displayNumber = -1)
		{
			monster.DamageMonster(dps, Monster.MonsterDamageType.Other);
		}
		
		/// <summary>
		/// Find the monsters to damage based on the current DPS rules, needs to be available for other features affecting which monster to click on
		/// </summary>
		public void GetMonstersForDamage(Monster.MonsterDamageType damageType, Dictionary<Monster,double> outDamageByMonster)
		{
			outDamageByMonster.Clear();
			
			if (damageType == Monster.MonsterDamageType.DPS)
			{
				// Changes the target of damage to the back monster
				if (areaEffects.HasEffect("dps_targets_back_monster"))
				{
					AddMonsterDamageAmount(outDamageByMonster, GetBestMonster(FindMonsterSearch.Backmost, damageType), 1d);
					return;
				}
				
				if (damageType == Monster.MonsterDamageType.DPS && areaEffects.HasEffect("split_damage_over_monsters"))
				{
					Effect effect = areaEffects.GetEffectsByKey("split_damage_over_monsters").First();
					
					double totalAmount = 0;
					// The weights are added up first so that the shares sum to 1. With back 1,
					// front 1 and all 0.5 over 4 monsters on screen, the total is 4: back and
					// front each get 0.25 and every monster gets 0.125. One monster can collect
					// several of these shares.
					foreach (string key in effect.Data.Keys)
					{
						if (key == "back" || key == "front")
						{
							totalAmount += SafeRead.Double(effect.Data, key);
						}
						else if (key == "all")
						{
							totalAmount += SafeRead.Double(effect.Data, key) * activeMonsters.Count(m => !m.Transitioning);
						}
					}
					
					if (totalAmount > 0)
					{
						foreach (string key in effect.Data.Keys)
						{
							if (key == "back")
							{
								Monster monster = GetBestMonster(FindMonsterSearch.Backmost, damageType);
								
								double d = SafeRead.Double(effect.Data, key) / totalAmount;
								// The back share is multiplied by "last_monster_damage_increase"
								// only when the back target is also the current farthest monster.
								if (monster != null && monster.IsFarthestMonster)
								{
									d = areaEffects.GetSingleEffectValue("last_monster_damage_increase", null, d, EffectCombineMode.Multiplicative, new EffectQueryParams(gameController));
								}
								
								AddMonsterDamageAmount(outDamageByMonster, monster, d);
							}
							else if (key == "front")
							{
								AddMonsterDamageAmount(outDamageByMonster, GetBestMonster(FindMonsterSearch.Frontmost, damageType), SafeRead.Double(effect.Data, key) / totalAmount);
							}
							else if (key == "all")
							{
								double allAmount = SafeRead.Double(effect.Data, key) / totalAmount;
								foreach (Monster monster in activeMonsters)
								{
									if (!monster.Transitioning)
									{
										AddMonsterDamageAmount(outDamageByMonster, monster, allAmount);
									}
								}
							}
						}
					}
					return;
				}
			}

			AddMonsterDamageAmount(outDamageByMonster, GetBestMonster(FindMonsterSearch.Frontmost, damageType), 1d);
		}

		private void AddMonsterDamageAmount(Dictionary<Monster,double> outDamageByMonster, Monster monster, double amount)
		{
			if (monster == null)
			{
				return;
			}
			
			if (!outDamageByMonster.ContainsKey(monster))
			{
				outDamageByMonster.Add(monster, 0);
			}

			outDamageByMonster[monster] += amount;
		}

		private enum FindMonsterSearch { Frontmost, Backmost }
		
		/// <summary>
		/// Skips monsters in push-back, indestructible monsters, click-only monsters for non-click
		/// damage, and monsters that take no damage. Only monsters left of the play area's right
		/// edge that have finished transitioning qualify. Positions are compared after truncation
		/// to int, so on a tie the first monster in the list stays chosen.
		/// </summary>
		private Monster GetBestMonster(FindMonsterSearch search, Monster.MonsterDamageType damageType)
		{
			int hp = gameController.PlayAreaRect.PlayAreaRight;
			
			int? monsterPositionGuide = null;
			Monster targetMonster = null;
			
			for (int i = 0; i < activeMonsters.Count; i++)
			{
				if (activeMonsters[i].InPushBack)
				{
					continue;
				}
				
				if (activeMonsters[i].MonsterDef.Indestructible)
				{
					continue;
				}

				if (activeMonsters[i].ClickDamageOnly && damageType != Monster.MonsterDamageType.Click)
				{
					continue;
				}

				if (activeMonsters[i].GetTakeDamageMod() <= 0)
				{
					continue;
				}
				
				if (activeMonsters[i].X < hp && !activeMonsters[i].Transitioning)
				{
					switch (search)
					{
						case FindMonsterSearch.Frontmost :
							if (monsterPositionGuide == null || activeMonsters[i].X < monsterPositionGuide.Value)
							{
								monsterPositionGuide = (int)activeMonsters[i].X;
								targetMonster = activeMonsters[i];
							}
							break;
						case FindMonsterSearch.Backmost :
							if (monsterPositionGuide == null || activeMonsters[i].X > monsterPositionGuide.Value)
							{
								monsterPositionGuide = (int)activeMonsters[i].X;
								targetMonster = activeMonsters[i];
							}
							break;
					}
				}
			}
			
			return targetMonster;
		}
		
		/// <summary>
		/// Unlike GetBestMonster, it ignores damage rules, and its filters can be relaxed. The
		/// value 9999 is only a starting value for finding the smallest X.
		/// </summary>
		public Monster GetFrontMonster(bool destructibleOnly = true, bool includePushBackMonsters = true)
		{
			int hp = gameController.PlayAreaRect.PlayAreaRight;
			int monsterPositionGuide = 9999;
			Monster targetMonster = null;

			for (int i = 0; i < activeMonsters.Count; i++)
			{
				if (activeMonsters[i].InPushBack && !includePushBackMonsters)
				{
					continue;
				}
				
				if (activeMonsters[i].MonsterDef.Indestructible && destructibleOnly)
				{
					continue;
				}
				
				if (activeMonsters[i].X < hp && activeMonsters[i].X < monsterPositionGuide && !activeMonsters[i].Transitioning)
				{
					monsterPositionGuide = (int)activeMonsters[i].X;
					targetMonster = activeMonsters[i];
				}
			}
			
			return targetMonster;
		}
		
		/// <summary>
		/// Checks for the monsters passing the furthest left you can have the screen
		/// </summary>
		public bool CheckMonstersPastFormation()
		{
			int hp = gameController.PlayAreaRect.PlayAreaLeft + gameController.ActiveCampaignData.CurrentRules.WipePoint;
			
			bool monsterPastFormation = false;
			
			for (int i = 0; i < activeMonsters.Count; i++)
			{
				if (activeMonsters[i].X < hp)
				{
					DeactivateMonster(activeMonsters[i]);
					monsterPastFormation = true;
				}
			}
			
			return monsterPastFormation;
		}

		#region Scroll/attack

		/// <summary>
		/// Any attack stops a pending background restart. Only the first report of attackers pauses
		/// the scroll; later reports, and reports of zero attackers, go through the restart check
		/// instead.
		/// </summary>
		private void AttackingMonstersChanged(int numAttacking)
		{
			if (numAttacking > 0)
			{
				startBackgroundTimer.Stop();
			}
			
			if (!pausedForAttacking && numAttacking > 0)
			{
				// Monsters are attacking, stop the background
				pausedForAttacking = true;
				scrollingBackground.Pause();
			}
			else
			{
				CheckStartBackgroundAfterAttacks();
			}
		}

		/// <summary>
		/// Scrolling only restarts when it was paused for attacks, the formation is no longer under
		/// attack, and the nearest monster is at least 80 pixels past the attack position. With an
		/// attack position of 300, a monster at 350 keeps the background paused.
		/// </summary>
		private void CheckStartBackgroundAfterAttacks()
		{
			bool startBG = true;
			Monster frontmost = GetFrontMonster(false, false);
			
			// If you have a formation target, then give credit for that. otherwise use the very front edge of the formation
			float attackPos = gameController.Formation.FormationBounds.xMax;
			FormationSlot target = gameController.Formation.GetAttackTarget();
			if (target != null)
			{
				attackPos = target.X + FormationSlot.CenterOffsetX;
			}
			// If a monster is still close to the formation, don't start scrolling
			if (frontmost != null && frontmost.X < attackPos + 80)
			{
				startBG = false;
			}

			if (pausedForAttacking && !gameController.Formation.UnderAttack)
			{
				// The monsters attacking our formation are now all in pushback, start the background again
				if (startBG && !startBackgroundTimer.Active)
				{
					// Delay starting the background to give a break
					startBackgroundTimer.Start(1.0f, StartBackgroundAfterAttackingMonsters, false);
				}
			}
		}

		/// <summary>
		/// Runs after the one-second delay, firing the resumed-walking event before the background
		/// scrolls again.
		/// </summary>
		private void StartBackgroundAfterAttackingMonsters()
		{
			gameController.ActiveCampaignData.EventDispatcher.FireFormationResumedWalking();

			pausedForAttacking = false;
			scrollingBackground.Resume();
		}
		#endregion

		#region Misc

		public void PushBackMonsters(int pixels)
		{
			// Pixel distances are scaled to the play area, so 50 pixels at a scale of 1.5 push
			// monsters back 75.
			float scaledPixels = pixels * gameController.PlayAreaRect.PlayAreaScaleFactor;
			
			foreach (Monster monster in activeMonsters)
			{
				monster.PushBack(scaledPixels);
			}
			
			CheckStartBackgroundAfterAttacks();
		}		
		
		/// <summary>
		/// percent is a fraction of each monster's max health, so 0.1 deals 10 percent of it.
		/// </summary>
		public void DamageAllMonstersPercent(double percent)
		{
			foreach (Monster monster in activeMonsters)
			{
				monster.DamageMonster(monster.MonsterDef.MaxHealth * percent, Monster.MonsterDamageType.Other);
			}
		}
		#endregion
		#region Area management

		/// <summary>
		/// Called when monsters got past the formation
		/// </summary>
		public void AreaFailed()
		{
			if (inUpdateLoop)
			{
				wipedInUpdate = true;
			}
			else
			{
				if (gameController.Formation.ReadyToTransitionAfterWipe)
				{
					TransitionAfterWipe();
				}
				else
				{
					gameController.Formation.OnReadyToTransitionAfterWipe += TransitionAfterWipe;
				}
			}
		}

		private void TransitionAfterWipe()
		{
			// Unsubscribes first so the handler runs only once per wipe, even if the event fires
			// again.
			gameController.Formation.OnReadyToTransitionAfterWipe -= TransitionAfterWipe;
			// If we're in the middle of a quest, reset the quest. Otherwise, don't
			if (!areaLevel.IsComplete)
			{
				areaLevel.ResetQuest(true);
			}

			gameController.ActiveCampaignData.EventDispatcher.FireAreaFailed(areaLevel);

			GotoPrevArea();
		}

		/// <summary>
		/// Levels below 1 are clamped to 1. The controller switches areas before this area clears
		/// its monsters.
		/// </summary>
		public void GotoAreaByID(int areaID)
		{
			areaID = Math.Max(1, areaID);
				
			AreaLevel area = gameController.ActiveCampaignData.CampaignDef.GetAreaByLevel(gameController.ActiveCampaignData, areaID);
			gameController.SetActiveArea(area, false);
			Clear();
		}

		/// <summary>
		/// Start transition to next area by getting the next AreaDef in the current campaign
		/// </summary>
		public void GotoNextArea()
		{
			// Ignored while a boss chest check is still pending, so the area cannot be left before
			// the chest result arrives.
			if (!waitingForBossChest)
			{
				GotoAreaByID(areaLevel.Level + 1);
			}
		}

		/// <summary>
		/// Start transition to previous area by getting the previous AreaDef in the current campaign
		/// </summary>
		public void GotoPrevArea()
		{
			// At level 1 this goes back to level 1, because GotoAreaByID clamps the level.
			GotoAreaByID(areaLevel.Level - 1);
		}

		public void AreaComplete()
		{
			
		}
		#endregion

		#region Extra Functions
		
		public FormationSlot GetAttackTarget()
		{
			FormationSlot slot = gameController.Formation.GetAttackTarget();
			
			return slot;
		}

		/// <summary>
		/// Returned lazily, so the result reflects the list at the time it is enumerated.
		/// </summary>
		public IEnumerable<Monster> GetEffectTargetMonsters()
		{
			return activeMonsters.Where(monster => !monster.Transitioning);
		}

		/// <summary>
		/// Returns true as soon as any active monster, including one still transitioning, has the
		/// given def ID.
		/// </summary>
		public bool IsMonsterWithIDActive(int id)
		{
			for (int i = 0; i < activeMonsters.Count; i++)
			{
				if (activeMonsters[i].MonsterDef.ID == id)
				{
					return true;
				}
			}
			return false;
		}

		private void UpdateFarthestMonsterMoveSpeed(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
		{
			if (farthestMonster != null)
			{
				farthestMonster.UpdateBaseMoveSpeed();
			}
		}
		
		public void PrecacheBackground(int graphicID)
		{
			// Precaching is skipped when the graphic is already shown or already precached.
			if (scrollingBackground.Graphic == null || (scrollingBackground.Graphic.ID != graphicID && scrollingBackground.GetPrecachedGraphicID() != graphicID))
			{
				scrollingBackground.PreCache(graphicID);
			}
		}

		/// <summary>
		/// Straight-line distance from the point, with the border included. Monsters still
		/// transitioning are also counted.
		/// </summary>
		public List<Monster> GetMonstersInRange(float x, float y, float radius)
		{
			List<Monster> monsters = new List<Monster>();

			foreach (Monster monster in activeMonsters)
			{
				double xDiff = x - monster.X;
				double yDiff = y - monster.Y;
				double dist = Math.Sqrt(xDiff * xDiff + yDiff * yDiff);

				if (dist <= radius)
				{
					monsters.Add(monster);
				}
			}
			
			return monsters;
		}

		#endregion
		#endregion
	}
}
