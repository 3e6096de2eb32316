/*
 * Runs the on-screen formation of hero slots. Init builds or reuses slot objects from a
 * FormationDef, adds them to the character layer and groups them by column, and
 * UpdateSlotPositions lays them out from the def plus screen and rule offsets. Drags go through
 * SlotDragging and then SlotDragged, which use IsEndDragAllowed, CanDropMoreCrusaders and
 * CheckMatchingTags before swapping heroes or dropping them on the bottom bar. SetNewArea
 * reapplies escort and offset rules, and Transition staggers each slot's run and then fires one
 * callback. The class also answers formation-ability requirements and picks attack targets from
 * the lowest-numbered occupied column. It owns the arrow, tint, cutout and wipe-all visuals and
 * resolves their draw depth in GetCustomDepth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using Engine.Dialogs;
using UnityEngine;
using Engine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;
using static CrusadersGame.GameChanges.GameRules;
using CrusadersGame.FormationAbilities;
using CrusadersGame.FormationAbilities.FormationAbilityArrows;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Protip;

namespace CrusadersGame.GameScreen
{
	public class Formation
	{
		#region Public Fields
		
		/// <summary>
		/// Upper bound of the random delay StaggerHero gives each slot. The delay is RandomDouble()
		/// scaled by this value, so slots start running at slightly different moments.
		/// </summary>
		public static readonly float TransitionStaggerVariance = 0.4f;
		
		#endregion
		
		#region Private Fields and Properties
		
		/// <summary>
		/// Screen-space bounds computed in UpdateSlotPositions: the def's bounds shifted by the
		/// shared slot offsets and then padded. ClickedSlotOnce uses their centre to place the hero
		/// info dialog.
		/// </summary>
		private Rect formationBounds;
		/// <summary>
		/// Every FormationSlot created so far, reused by index across Init calls. The slots list
		/// holds the first formation.Slots.Count of these, in the same order.
		/// </summary>
		private List<FormationSlot> slotCache = new List<FormationSlot>();
		private List<FormationSlot> slots = new List<FormationSlot>();
		/// <summary>
		/// The slots in use, keyed by their def's Column. GetActiveColumn walks the keys in
		/// ascending order.
		/// </summary>
		public Dictionary<int, List<FormationSlot>> slotsByColumn = new Dictionary<int, List<FormationSlot>>();
		private CrusadersGameController gameController;
			
		private FormationDef formationDef;
		
		/// <summary>
		/// Set on the first Init so that the campaign event handlers are subscribed only once for
		/// the life of this object.
		/// </summary>
		protected bool hasListeners = false;
		
		protected ObjectPool<PopText> popTextPool = new ObjectPool<PopText>();
		
		/// <summary>
		/// Off-formation slot that carries a hero dragged in from the hero list (see
		/// StartDragSlot). Its def has SlotID -1.
		/// </summary>
		protected FormationSlot heroListDragSlot;
		
		protected FormationTimedActionHandler timedActions;
		
		private FormationFingerDragAnimation fingerDragAnimation = new FormationFingerDragAnimation();
		
		protected FormationSlotArrowGenerator dragArrows = new FormationSlotArrowGenerator();
		
		/// <summary>
		/// Runs once and is then cleared when TempBlockFormationEvents goes from true back to
		/// false.
		/// </summary>
		public Action OnUnblockFormationEvents;
		private bool tempBlockFormationEvents;
		
		/// <summary>
		/// While set, only the named hero may start a drag and only the named slot accepts a drop.
		/// Dropping onto the bottom bar is also ignored.
		/// </summary>
		private ForcedDrag forcedDrag;

		private class ForcedDrag
		{
			public int HeroID;
			public int ToSlotID;
		}
		
		/// <summary>
		/// True from DoFingerDragAnimation until a successful drop in SlotDragged removes the
		/// animation from the layer.
		/// </summary>
		private bool fingerDragAnimationActive;
		
		/// <summary>
		/// Number of slots holding a non-escort hero, recounted by SlotChanged.
		/// CanDropMoreCrusaders compares it with MaxActiveCrusaders.
		/// </summary>
		private int numFilledSlots = 0;
		
		#endregion
		
		/// <summary>
		/// Field initializers further down, such as arrowContainer and overlayTintHolder, run
		/// before this body, so they are already created here. The custom sort value set on the
		/// tint holder is what GetCustomDepth returns for it.
		/// </summary>
		public Formation(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			timedActions = new FormationTimedActionHandler(gameController);
			arrowContainer.OnArrowsChanged += ApplyFormationArrowTransparency;
			gameController.OnResize += ResizeFormation;
			overlayTintHolder.addChild(overlayTintDrawable);
			overlayTintHolder.SortInfo = new CustomSortInfo() { SortValue = 999999 };
			overlayTintHolder.MouseEnabled = false;
			overlayTintHolder.MouseChildren = false;
		}
		
		/// <summary>
		/// Relies on slot IDs being equal to their index in the def's slot list, because it indexes
		/// Slots directly with def.ID.
		/// </summary>
		public FormationSlot GetSlotFromDef(FormationSlotDef def)
		{
			return Slots[def.ID];
		}
		
		public List<FormationSlot> Slots
		{
			get { return slots; }
		}

		public Rect FormationBounds
		{
			get { return formationBounds; }
		}

		public CrusadersGameController GameController
		{
			get { return gameController; }
		}

		public ActiveCampaignData ActiveCampaign
		{
			get { return GameController.ActiveCampaignData; }
		}
		
		public FormationDef Def
		{
			get { return formationDef; }
		}

		public FormationTimedActionHandler TimedActions
		{
			get { return timedActions; }
		}
		
		public ObjectPool<PopText> PopTextPool
		{
			get { return popTextPool; }
		}	

		public bool TempBlockFormationEvents
		{
			get
			{
				return tempBlockFormationEvents;
			}
			// The delegate is detached before it is invoked. Any action a handler queues during
			// the call stays in the field and waits for the next unblock, instead of being dropped
			// or run again now.
			set
			{
				if(tempBlockFormationEvents != value)
				{
					tempBlockFormationEvents = value;

					if(tempBlockFormationEvents == false)
					{
						var actions = OnUnblockFormationEvents;
						OnUnblockFormationEvents = null;
						if(actions != null) 
						{
							actions();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Restricts dragging to a single move: the hero with heroId may start, and only the slot
		/// with toSlotId may receive. IsStartDragAllowed and IsEndDragAllowed read this until
		/// ClearForcedDrag or Init resets it.
		/// </summary>
		public void SetForcedDrag(int heroId, int toSlotId)
		{
			forcedDrag = new ForcedDrag()
			{
				HeroID = heroId,
				ToSlotID = toSlotId,
			};
		}
		
		public void ClearForcedDrag()
		{
			forcedDrag = null;
		}
		
		/// <summary>
		/// Both arguments are indices into Slots. StopFingerForDrag and StartFingerAfterFailedDrag
		/// pause and resume the animation around a drag, and a successful drop removes it.
		/// </summary>
		public void DoFingerDragAnimation(int fromSlot, int toSlot)
		{
			FormationSlot fs = Slots[fromSlot];
			FormationSlot ts = Slots[toSlot];
			
			fingerDragAnimation.Init(fs, ts);
			fingerDragAnimation.Start();
			fingerDragAnimationActive = true;
			GameController.GameScreen.CharacterLayer.addChild(fingerDragAnimation);	
		}
		
		/// <summary>
		/// Rebuilds the formation for a def. Arrows are cleared first, then old slots are detached
		/// and unhooked from SlotChanged so that clearing them cannot recount numFilledSlots.
		/// Cached slots are reused by index and new ones are created only past the cache size. A
		/// null def leaves an empty formation but still creates heroListDragSlot.
		/// </summary>
		public void Init(FormationDef formation)
		{
			if(hasListeners == false)
			{
				hasListeners = true;
				gameController.ActiveCampaignData.EventDispatcher.DPSChanged += UpdateSlotsDPSDisplay;
				gameController.ActiveCampaignData.EventDispatcher.ClickDamageChanged += UpdateSlotsDPSDisplay;
				gameController.ActiveCampaignData.EventDispatcher.HeroChanged += HeroChangedEvent;
				gameController.ActiveCampaignData.EventDispatcher.FormationHeroClicked += ClickedSlotOnce;
			}
			
			formationDef = formation;
			
			Drawable characterLayer = gameController.GameScreen.CharacterLayer;

			ClearFormationArrowsInternal();
			arrowContainer.Clear();

			for(int i = 0; i < slotCache.Count; ++i)
			{
				if(characterLayer.contains(slotCache[i]))
				{
					characterLayer.removeChild(slotCache[i]);
					slotCache[i].Clear();
					slotCache[i].OnSlotHeroChange -= SlotChanged;
				}
			}

			numFilledSlots = 0;
			
			ClearForcedDrag();
			
			slotsByColumn.Clear();
			slots.Clear();
				
			if(formation != null)
			{
				for(int i = 0; i < formation.Slots.Count; ++i)
				{
					FormationSlot slot = null;
					FormationSlotDef slotDef = formation.Slots[i];
					
					if(slotCache.Count > i)
					{
						slot = slotCache[i];
					}
					else
					{
						// OnAttackingMonstersChanged is hooked only when a slot is created,
						// because a cached slot keeps its subscription across Init calls.
						slot = new FormationSlot(this, true);
						slot.OnAttackingMonstersChanged += AttackingMonstersChanged;
						slotCache.Add(slot);
					}
					
					slots.Add(slot);
					slot.InitFormation(slotDef);
					slot.Visible = true;
					
					if(slotsByColumn.ContainsKey(slotDef.Column) == false)
					{
						slotsByColumn.Add(slotDef.Column, new List<FormationSlot>());
					}					
					List<FormationSlot> column = slotsByColumn[slotDef.Column];
					column.Add(slot);
					
					// These are plain assignments, so repeated Init calls replace the handlers
					// rather than stacking them. OnSlotHeroChange uses += and is balanced by the
					// -= in the removal loop above.
					slot.OnDragging = SlotDragging;
					slot.OnDragged = SlotDragged;
					slot.OnSlotHeroChange += SlotChanged;
					
					characterLayer.addChild(slot);
				}
				
				// Placed inside the null check because UpdateSlotPositions reads
				// formationDef.FormationBounds.
				UpdateSlotPositions();
			}
			
			if(heroListDragSlot == null)
			{
				heroListDragSlot = new FormationSlot(this, false);
			}
		}

		private void SlotChanged(FormationSlot s)
		{
			// Escorts are excluded, so the crusader cap counts only player-placed heroes.
			numFilledSlots = Slots.Count(slot => slot.HasHero && !slot.GetHero().IsEscort);
		}
		
		/// <summary>
		/// Escort heroes are removed outright, since SetNewArea creates them for the area, while
		/// regular heroes only leave their slot. Pending stagger timers are stopped so that no
		/// SlotTransition runs against emptied slots.
		/// </summary>
		public void Clear()
		{
			foreach(FormationSlot fs in slots)
			{
				if(fs.HasHero && fs.GetHero().IsEscort)
				{
					fs.GetHero().Remove();
				}
				fs.Clear();
			}
			
			foreach(SimpleTimer timer in transitionTimers)
			{
				timer.Stop();
			}
			transitionTimers.Clear();

			formationDef = null;

			Drawable characterLayer = gameController.GameScreen.CharacterLayer;

			ClearFormationArrowsInternal();
			arrowContainer.Clear();

			for(int i = 0; i < slotCache.Count; ++i)
			{
				if(characterLayer.contains(slotCache[i]))
				{
					characterLayer.removeChild(slotCache[i]);
				}
			}

			slotsByColumn.Clear();
			slots.Clear();
			timedActions.Clear();
		}

		private void ResizeFormation(int width, int height)
		{
			UpdateSlotPositions();
		}
		
		private int GetSlotOffsetX()
		{
			return 30;
		}
		
		/// <summary>
		/// Moves slots up when the screen is shorter than the formation needs. For example, with
		/// bounds yMax 300 and the normal display, the minimum height is 705; a 605-high screen
		/// gives 150 - 100/2 = 100. The condensed display asks for 45 more pixels. There is no
		/// lower clamp, so a screen more than 300 short of the minimum gives a negative offset.
		/// </summary>
		private int GetSlotOffsetY()
		{
			int slotOffsetY = 150;
			int minGameHeight;
			if(UISettings.CondensedDPSDisplay)
			{
				minGameHeight = (int)formationDef.FormationBounds.yMax + 450;
			}
			else
			{
				minGameHeight = (int)formationDef.FormationBounds.yMax + 405;
			}
			if(GameSettings.ScreenHeight < minGameHeight)
			{
				slotOffsetY -= (minGameHeight - GameSettings.ScreenHeight) / 2;
			}
			return slotOffsetY;
		}
		
		/// <summary>
		/// Each slot sits at its def location plus the shared X/Y offset plus any per-slot offset
		/// from the current area's SlotOffsets rule. The bounds are shifted by the shared offset
		/// only and then padded. For example, def bounds (0,0,100,100) with offsets 30/150 give x
		/// 30..130 and y 150..250. After padding they become x 0..220 and y 120..320, because
		/// setting xMin or yMin moves that edge only.
		/// </summary>
		private void UpdateSlotPositions()
		{
			int slotOffsetX = GetSlotOffsetX();
			int slotOffsetY = GetSlotOffsetY();
			
			var slotOffsets = ActiveCampaign.CurrentRules.SlotOffsets.UpdateAndGetCurrentChange(ActiveCampaign.CurrentAreaLevel);

			foreach(FormationSlot slot in slots)
			{
				Vector2 extra = new Vector2();
				if(slotOffsets != null && slotOffsets.Offsets.ContainsKey(slot.SlotID))
				{
					extra = slotOffsets.Offsets[slot.SlotID];
				}
				
				slot.X = slot.SlotDef.Location.x + slotOffsetX + extra.x;
				slot.Y = slot.SlotDef.Location.y + slotOffsetY + extra.y;
			}
			
			formationBounds = formationDef.FormationBounds;
			
			formationBounds.x += slotOffsetX;
			formationBounds.y += slotOffsetY;
			
			formationBounds.xMin -= 30;
			formationBounds.yMin -= 30;
			
			formationBounds.xMax += 90;
			formationBounds.yMax += 70;
		}

		public void SetNewArea(AreaLevel areaLevel)
		{
			// A new area lifts the wipe-all block that IsEndDragAllowed checks first.
			allWiped = false;
			
			// Escorts are rebuilt only when the escort rule changes at this level. All current
			// escorts are removed, and the new ones are placed and locked. Regular heroes pushed
			// out by a new escort go into slots that old escorts vacated and no new escort took.
			// Which hero goes to which slot follows HashSet enumeration order.
			if(ActiveCampaign.CurrentRules.Escorts.SetNewAreaAndCheckForChange(areaLevel.Level))
			{
				HashSet<FormationSlot> emptySlots = new HashSet<FormationSlot>();
				
				foreach(FormationSlot fs in slots)
				{
					if(fs.HasHero && fs.GetHero().IsEscort)
					{
						emptySlots.Add(fs);
						Hero hero = fs.GetHero();
						fs.Locked = false;
						fs.Init(null);
						hero.Remove();
					}
				}

				var escorts = ActiveCampaign.CurrentRules.Escorts.CurrentChange;
				
				HashSet<Hero> cachedHeroes = new HashSet<Hero>();

				if(escorts != null)
				{
					foreach(SlotEscort escort in escorts.Escorts)
					{
						// An explicit Graphic wins. Otherwise the graphic and tags are copied from
						// the hero def named by HeroID, and with neither the graphic stays -1.
						HeroDef def = new HeroDef();
						int graphic = -1;
						if(escort.Graphic != null)
						{
							graphic = escort.Graphic.Value;
						}
						else if(escort.HeroID != null)
						{
							var hero = CrusadersGameDataSet.Instance.GetHeroDefByID(escort.HeroID.Value);
							def.Tags = hero.Tags;
							graphic = hero.Graphic;
						}
						def.Graphic = graphic;
						def.Name = escort.Name;
					
						Hero hero2 = new Hero(GameController.ActiveCampaignData, def);
						hero2.InitEscort(escort.HP, escort.FormationAbilityIDs);
						hero2.InitActive(gameController);
						
						FormationSlot slot = slots[escort.SlotID];
						
						if(slot.HasHero && slot.GetHero().IsEscort == false)
						{
							cachedHeroes.Add(slot.GetHero());
						}
						
						emptySlots.Remove(slot);
						slot.Init(hero2);
						slot.Locked = true;
						slot.Sort = escort.Sort;
					}
				}

				// The loop stops once the displaced heroes run out. Displaced heroes beyond the
				// number of vacated slots are not placed by this method.
				foreach(FormationSlot empty in emptySlots)
				{
					if(cachedHeroes.Count == 0)
					{
						break;
					}
					Hero go = cachedHeroes.First();
					cachedHeroes.Remove(go);
					empty.Init(go);
				}
			}
			
			// Checked separately from escorts, so offset-only changes still reposition the slots.
			if(ActiveCampaign.CurrentRules.SlotOffsets.SetNewAreaAndCheckForChange(ActiveCampaign.CurrentAreaLevel))
			{
				UpdateSlotPositions();
			}
		}
		
		/// <summary>
		/// Places a newly added hero. On a first playthrough, ProtipManager.EmoHero goes to the
		/// empty slot with the most occupied neighbours, bypassing drop rules. For example, empty
		/// slots with 1 and 3 filled neighbours pick the latter, since LastOrDefault takes the
		/// highest after an ascending sort. Later human heroes with a higher ID avoid slots next to
		/// that hero when they can. Every other hero takes the first allowed slot, scanning from
		/// the last index down, and is not placed when no slot passes.
		/// </summary>
		public void PlaceInAvailableSlot(Hero hero)
		{
			int preferAvoidHeroID = -1;
			if(GameController.UserData.IsFirstPlaythrough)
			{
				if(hero.Def.ID == ProtipManager.EmoHero)
				{
					var emptySlot = slots.Where(slot => !slot.HasHero).OrderBy(slot => slot.SlotDef.Adjacent.Sum(adjSlotId => slots[adjSlotId].HasHero ? 1 : 0)).LastOrDefault();
					if(emptySlot != null)
					{
						emptySlot.Init(hero);
					}
					return;
				}
				else if(hero.Def.ID > ProtipManager.EmoHero && hero.Def.Tags.Contains("human"))
				{
					preferAvoidHeroID = ProtipManager.EmoHero;
				}
			}
			
			int preferredSlot = -1;
			
			for(int i = slots.Count - 1; i >= 0; --i)
			{
				if(slots[i].Open && IsEndDragAllowed(slots[i]) && CheckMatchingTags(null, hero))
				{
					if(preferAvoidHeroID > 0)
					{
						bool nextToPreferredAvoidHero = slots[i].SlotDef.Adjacent.Any(adjSlotId => slots[adjSlotId].HasHero && slots[adjSlotId].GetHero().Def.ID == preferAvoidHeroID);
						
						if(nextToPreferredAvoidHero)
						{
							// An adjacent slot is only remembered as a fallback. Scanning downward
							// overwrites it, so the lowest-indexed adjacent slot is the one used
							// when no non-adjacent slot qualifies.
							preferredSlot = i;
						}
						else
						{
							slots[i].Init(hero);
							return;
						}
					}
					else
					{
						slots[i].Init(hero);
						return;
					}
				}
			}
			
			if(preferredSlot >= 0)
			{
				slots[preferredSlot].Init(hero);
			}
		}
		
		/// <summary>
		/// There are two overloads so that each can subscribe to an event with its own signature.
		/// Both refresh every slot's DPS text.
		/// </summary>
		protected void UpdateSlotsDPSDisplay(ActiveCampaignData e)
		{
			foreach(FormationSlot fs in slots)
			{
				fs.UpdateDPSText();
			}
		}

		protected void UpdateSlotsDPSDisplay(ActiveCampaignData e, bool countUpNumbers)
		{
			foreach(FormationSlot fs in slots)
			{
				fs.UpdateDPSText();
			}
		}

		/// <summary>
		/// Ignores which hero changed and refreshes the upgrade glow on every occupied slot against
		/// the current gold.
		/// </summary>
		private void HeroChangedEvent(ActiveCampaignData e, Hero data)
		{
			foreach(FormationSlot fs in slots)
			{
				if(fs.HasHero)
				{
					fs.UpdateHeroUpgradeGlow(GameController.ActiveCampaignData.Gold);
				}
			}
		}

		/// <summary>
		/// Set on each SlotDragging call and cleared in SlotDragged. IsEndDragAllowed,
		/// CanDropMoreCrusaders and ApplyFormationArrowTransparency all read it.
		/// </summary>
		protected FormationSlot draggingSlot;

		public FormationSlot DraggingSlot
		{
			get { return draggingSlot; }
		}

		public bool IsDragging
		{
			get
			{
				return draggingSlot != null;
			}
		}
		
		public bool IsStartDragAllowed(FormationSlot slot)
		{
			// During a forced drag, only the slot currently holding the forced hero may start.
			if(forcedDrag != null)
			{
				if(slot.HasHero && slot.GetHero().Def.ID == forcedDrag.HeroID)
				{
					return true;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// The checks run in order, and the first refusal wins. A wipe blocks everything, and a
		/// forced drag then decides alone. At the crusader cap, an empty slot is accepted only when
		/// an on-field hero is being moved. A hero coming off the bench must keep the tag balance.
		/// A slot under attack is refused, as is one within SlotSize + 20 of the front monster's X.
		/// While the formation is under attack, only columns numbered above the active column are
		/// allowed, and none if no column has a targetable hero.
		/// </summary>
		public bool IsEndDragAllowed(FormationSlot slot)
		{
			if(allWiped)
			{
				return false;
			}
			
			if(forcedDrag != null)
			{
				if(slot.SlotID == forcedDrag.ToSlotID)
				{
					return true;
				}
				return false;
			}				
			if(slot.HasHero == false && CanDropMoreCrusaders == false)
			{
				if(draggingSlot == null || draggingSlot.HasHero == false || draggingSlot.GetHero().Benched == true)
				{
					return false;
				}
			}
			
			if(draggingSlot != null && draggingSlot.HasHero && draggingSlot.GetHero().Benched && CheckMatchingTags(slot, draggingSlot) == false)
			{
				return false;
			}

			if(slot.IsUnderAttack)
			{
				return false;
			}

			var frontMonster = gameController.Area.GetFrontMonster(false, true);
			if(frontMonster != null)
			{
				if(slot.X > frontMonster.X - FormationSlot.SlotSize - 20)
				{
					return false;
				}
			}

			if(UnderAttack)
			{
				var activeColumn = GetActiveColumn();
				if(activeColumn == null)
				{
					return false;
				}
				if(slot.Column <= activeColumn)
				{
					return false;
				}
			}
			
			return true;
		}
		
		public bool CheckMatchingTags(FormationSlot removed, FormationSlot added)
		{
			// Empty or null slots become null heroes, which the hero overload treats as no change
			// on that side.
			return CheckMatchingTags((removed == null || removed.HasHero == false) ? null : removed.GetHero(), (added == null || added.HasHero == false) ? null : added.GetHero());
		}
		
		/// <summary>
		/// Checks that a swap keeps two rule tags balanced. Normal heroes on the board matching
		/// each tag are counted, and a hero matching both tags or neither changes nothing. A
		/// removed hero counts only if it is on the field, and an added hero counts only if it
		/// comes from the bench. The move is refused if it widens the leading side's lead, or if it
		/// moves the counts in opposite directions while they are equal.
		/// </summary>
		public bool CheckMatchingTags(Hero removed, Hero added)
		{
			if(ActiveCampaign.CurrentRules.MustMatchTags == null)
			{
				return true;
			}
			
			string tag1 = ActiveCampaign.CurrentRules.MustMatchTags.First;
			string tag2 = ActiveCampaign.CurrentRules.MustMatchTags.Second;
			
			int whitesOnBoard = Slots.Count(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Normal && slot.GetHero().Def.ParseTagExpression(tag1, false));
			int redsOnBoard = Slots.Count(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Normal && slot.GetHero().Def.ParseTagExpression(tag2, false));
			
			int whiteChange = 0;
			int redChange = 0;
			
			if(removed != null && removed.Benched == false)
			{
				bool removedWhite = removed.Def.ParseTagExpression(tag1, false);
				bool removedRed = removed.Def.ParseTagExpression(tag2, false);
				
				if(removedWhite && removedRed == false)
				{
					whiteChange--;
				}
				
				if(removedRed && removedWhite == false)
				{
					redChange--;
				}
			}
			
			if(added != null && added.Benched)
			{
				bool addedWhite = added.Def.ParseTagExpression(tag1, false);
				bool addedRed = added.Def.ParseTagExpression(tag2, false);
				
				if(addedWhite && addedRed == false)
				{
					whiteChange++;
				}
				
				if(addedRed && addedWhite == false)
				{
					redChange++;
				}
			}
			
			// Example: with 3 tag1 heroes and 2 tag2 heroes, adding a benched tag1 hero gives
			// whiteChange 1 and fails, while adding a tag2 hero passes.
			if(whitesOnBoard > redsOnBoard)
			{
				if(redChange < 0 || whiteChange > 0)
				{
					return false;
				}
			}
			if(redsOnBoard > whitesOnBoard)
			{
				if(redChange > 0 || whiteChange < 0)
				{
					return false;
				}
			}
			// Example: at 2 to 2, swapping a tag1 hero out for a tag2 hero gives a product of -1
			// and fails, whereas adding one hero gives a product of 0 and passes.
			if(whitesOnBoard == redsOnBoard && (whiteChange * redChange < 0))
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// At the cap, only moves of an on-field hero are allowed, because they do not add a
		/// crusader. A benched hero being dragged in must also pass the tag-balance check.
		/// </summary>
		public bool CanDropMoreCrusaders
		{
			get
			{
				if(ActiveCampaign.CurrentRules.MaxActiveCrusaders != null)
				{
					if(numFilledSlots >= ActiveCampaign.CurrentRules.MaxActiveCrusaders.Value)
					{
						if(draggingSlot == null || draggingSlot.HasHero == false || draggingSlot.GetHero().Benched == true)
						{
							return false;
						}
					}
				}
				
				if(draggingSlot != null && draggingSlot.HasHero && draggingSlot.GetHero().Benched && CheckMatchingTags(null, draggingSlot) == false)
				{
					return false;
				}
				
				return true;
			}
		}

		/// <summary>
		/// Records the dragged slot and shows the drop circles on every slot. Empty slots are
		/// forced visible with the blocked graphic when no more crusaders can be dropped.
		/// ShowFormationAbilityArrows clears any previous arrows before it shows this drag's
		/// arrows.
		/// </summary>
		public void SlotDragging(FormationSlot slot, Vector2 pos)
		{
			draggingSlot = slot;

			bool canDropMoreCrusaders = CanDropMoreCrusaders;

			for(int i = 0; i < slots.Count; ++i)
			{
				if(canDropMoreCrusaders == false && slots[i].HasHero == false)
				{
					slots[i].ForceShowFormationCircle();
					slots[i].ShowBlockedGraphic(true);
				}
				else
				{
					slots[i].ShowFormationCircle(true);
				}
			}
			
			dragArrows.Init(draggingSlot);
			ShowFormationAbilityArrows(dragArrows);

			StopFingerForDrag();
		}
		
		public void StopFingerForDrag()
		{
			if(fingerDragAnimationActive)
			{
				fingerDragAnimation.Stop();
			}	
		}
		
		public void SlotDragged(FormationSlot slot, Vector2 pos, bool wasCompletedDrag)
		{
			bool clearArrows = true;
			FormationSlot hoveredSlot = null;
			if(wasCompletedDrag)
			{
				// Blocks formation events while the swap and bottom-bar removal happen, so that
				// actions queued meanwhile run once when the block is lifted below.
				TempBlockFormationEvents = true;

				for(int i = 0; i < slots.Count; ++i)
				{
					// Only the first slot whose drop area holds the point and whose drop rules
					// pass receives the swap.
					if(slots[i].Dropable((int)pos.x,(int)pos.y, slot.GetHero()) && IsEndDragAllowed(slots[i]))
					{
						if(fingerDragAnimationActive)
						{
							fingerDragAnimation.Stop();
							fingerDragAnimationActive = false;
							GameController.GameScreen.CharacterLayer.removeChild(fingerDragAnimation);
						}
						
						hoveredSlot = slots[i];
						slots[i].SwapIn(slot);
						break;
					}
				}
			}
			
			// Captured before draggingSlot is cleared. It stays null for a benched hero, so the
			// tag check below applies only when an on-field hero is removed.
			Hero draggingHero = (draggingSlot == null || !draggingSlot.HasHero || draggingSlot.GetHero().Benched) ? null : draggingSlot.GetHero();
			
			draggingSlot = null;

			if(wasCompletedDrag)
			{
				// Dropping onto the bottom bar takes the hero out of the formation, except during
				// a forced drag.
				if(pos.y > GameSettings.ScreenHeight - UISettings.BottomBarHeight && forcedDrag == null)
				{
					if(draggingHero == null || CheckMatchingTags(draggingHero, null))
					{
						Hero hero = slot.GetHero();
						slot.Init(null);
						ActiveCampaign.DisplayValuesUpdated(true);
					}
				}

				// Empties the hero-list carrier so that it does not keep the hero after the drag.
				if(heroListDragSlot.GetHero() != null)
				{
					heroListDragSlot.Init(null);
					ActiveCampaign.DisplayValuesUpdated(true);
				}

				// On mobile, the arrows stay up for the fade arrow on the slot that received the
				// hero.
				if(UISettings.MobileFormation && hoveredSlot != null)
				{
					hoveredSlot.ShowFadeSlotArrow();
					clearArrows = false;
				}

				TempBlockFormationEvents = false;
			}

			for(int i = 0; i < slots.Count; ++i)
			{
				slots[i].ShowFormationCircle(false);
				slots[i].ShowBlockedGraphic(false);
			}

			if(clearArrows)
			{
				ClearFormationArrowsInternal();
			}

			// Resumes the finger animation if it is still active, which is the case only when no
			// drop removed it.
			StartFingerAfterFailedDrag();
		}
		
		public void StartFingerAfterFailedDrag()
		{
			if(fingerDragAnimationActive)
			{
				fingerDragAnimation.Start();
			}			
		}
		
		#region Transitions
		
		private bool inTransition;
		
		public bool InTransition { get { return inTransition; } }

		private CountWaiter waitTransition = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);

		private FormationSlot.TransitionDirection transitionDir;
		private Action transitionComplete;

		private List<SimpleTimer> transitionTimers = new List<SimpleTimer>();

		/// <summary>
		/// Runs every slot's hero off or on screen and calls transitionComplete once all are done.
		/// Wait is called once per slot before Go, and each slot calls WaitDone when its run ends;
		/// TransitionDone is the callback given to Init. Empty slots are hidden until their run
		/// finishes.
		/// </summary>
		public void Transition(FormationSlot.TransitionDirection dir, Action transitionComplete)
		{
			inTransition = true;
			
			waitTransition.Init(TransitionDone);
			transitionDir = dir;
			this.transitionComplete = transitionComplete;
			
			for(int i = 0; i < slots.Count; ++i)
			{
				if(dir == FormationSlot.TransitionDirection.OffToLeft || dir == FormationSlot.TransitionDirection.OffToRight)
				{
					slots[i].StartingAreaTransition();
				}
				waitTransition.Wait();
				if(slots[i].HasHero == false)
				{
					slots[i].Visible = false;
				}
				StaggerHero(i);
			}
			
			waitTransition.Go();
		}

		/// <summary>
		/// Each timer captures its slot index and is kept in transitionTimers so that Clear can
		/// stop any that are still pending.
		/// </summary>
		private void StaggerHero(int slot)
		{
			SimpleTimer timer = new SimpleTimer((float)Utils.RandomDouble() * TransitionStaggerVariance, () =>
			{
				SlotTransition(slot);
			});
			
			transitionTimers.Add(timer);
		}
		
		private void SlotTransition(int slot)
		{
			slots[slot].RunHero(transitionDir, () =>
			{
				SlotTransitionDone(slot);
			} );
		}
		
		private void SlotTransitionDone(int slot)
		{
			slots[slot].Visible = true;
			waitTransition.WaitDone();
		}
		
		/// <summary>
		/// AreaTransitionDone runs only for OnFromRight and OffToLeft. inTransition is cleared
		/// after the callback, so the callback still sees InTransition as true.
		/// </summary>
		private void TransitionDone()
		{
			transitionTimers.Clear();
			
			if(transitionDir == FormationSlot.TransitionDirection.OnFromRight || transitionDir == FormationSlot.TransitionDirection.OffToLeft)
			{
				foreach(FormationSlot fs in slots)
				{
					fs.AreaTransitionDone();
				}
			}
			
			if(transitionComplete != null)
			{
				transitionComplete();
			}
			inTransition = false;
		}
		
		#endregion
		
		public void ShowHeroUIDisplays()
		{
			for(int i=0; i < slots.Count; i++)
			{
				slots[i].ShowHeroUIDisplays();
			}
		}
		
		public void RestoreHeroHealth()
		{
			for(int i=0; i < slots.Count; i++)
			{
				if(slots[i].GetHero() != null)
				{
					slots[i].RestoreHeroHealth();
				}
			}
		}

		/// <summary>
		/// Returns the lowest column key that holds a targetable hero, or null if there is none.
		/// For example, with columns 0, 1 and 2 and nothing targetable in column 0, the result is
		/// 1.
		/// </summary>
		public int? GetActiveColumn()
		{
			foreach(int k in slotsByColumn.Keys.OrderBy(k => k))
			{
				List<FormationSlot> column = slotsByColumn[k];
				if(column.Any(slot => slot.ContainsTargetableHero))
				{
					return k;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Keeps only the slots with the highest target priority in the active column and picks one
		/// at random. For example, priorities 1, 3 and 3 leave two slots, chosen by
		/// Floor(RandomDouble() * 2). A higher priority found later clears the slots collected so
		/// far.
		/// </summary>
		public FormationSlot GetAttackTarget()
		{
			int? column = GetActiveColumn();
			
			if(column == null)
			{
				return null;
			}
			
			int? maxTargetPriority = null;
			List<FormationSlot> possibleSlots = new List<FormationSlot>();
			
			foreach(FormationSlot slot in slotsByColumn[column.Value])
			{
				if(slot.ContainsTargetableHero)
				{
					Hero hero = slot.GetHero();
					int targetPriority = hero.GetTargetPriority();
					if(maxTargetPriority != null && targetPriority < maxTargetPriority)
					{
						continue;
					}
					
					if(maxTargetPriority == null || targetPriority > maxTargetPriority)
					{
						maxTargetPriority = targetPriority;
						possibleSlots.Clear();
					}
					
					possibleSlots.Add(slot);
				}
			}
			
			if(possibleSlots.Count > 0)
			{
				return possibleSlots[(int)Math.Floor(Utils.RandomDouble() * possibleSlots.Count)];
			}
			
			return null;
		}
		
		/// <summary>
		/// Maps a requirement name to the slots it examines, and CheckFormationRequirement
		/// interprets the result. Returns null when there is no requirement key or the name is
		/// unknown. Most results are lazy LINQ queries, so they reflect slot state at the time they
		/// are enumerated.
		/// </summary>
		public IEnumerable<FormationSlot> GetFormationRequirementSlots(Dictionary<string, object> req, FormationSlot baseSlot)
		{
			if(req.ContainsKey("requirement"))
			{
				string requirement = SafeRead.GetString(req, "requirement");

				FormationSlotDef sourceDef = baseSlot.SlotDef;
				switch (requirement)
				{
					case "has_adjacent":
						return formationDef.ProcessTargetsFromKey(this, "adj", sourceDef).Select(GetSlotFromDef).Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
					case "no_adjacent_behind":
						return formationDef.ProcessTargetsFromKey(this, "adj_behind", sourceDef).Select(GetSlotFromDef);
					case "no_adjacent_ahead":
						return formationDef.ProcessTargetsFromKey(this, "adj_ahead", sourceDef).Select(GetSlotFromDef);
					case "no_adjacent":
					case "no_adjacent_humans":
						return formationDef.ProcessTargetsFromKey(this, "adj", sourceDef).Select(GetSlotFromDef);
					case "no_front":
						// Slots in the next column that list the base slot as adjacent.
						return formationDef.ProcessTargetsFromKey(this, "next_col", sourceDef).Where(def => def.Adjacent.Contains(baseSlot.SlotDef.ID)).Select(GetSlotFromDef);
					case "in_front_col":
						// Yields the base slot itself only when it is in column 0.
						return baseSlot.Column != 0 ? Enumerable.Empty<FormationSlot>() : baseSlot.ToSingleEnumerable();
					case "num_adjacent":
						var nearbySlots = formationDef.ProcessTargetsFromKey(this, "adj", sourceDef).Select(GetSlotFromDef).Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
						return FilterBySatisfiesTags(req, nearbySlots);
					case "crusader_adjacent":
						Hero targetHero = gameController.ActiveCampaignData.HeroHandler.GetHeroByID(SafeRead.Int(req, "target_hero_id"));
						if (targetHero != null && !targetHero.Benched && sourceDef.Adjacent.Contains(targetHero.SlotID))
						{
							return Slots[targetHero.SlotID].ToSingleEnumerable();
						}
						return Enumerable.Empty<FormationSlot>();
					case "crusader_behind":
					case "crusader_same_col":
					case "crusader_ahead":
					case "hero_in_formation":
						// These return only the target hero's slot. The column comparison happens
						// in CheckFormationRequirement.
						if (!req.ContainsKey("target_hero_id"))
						{
							return Enumerable.Empty<FormationSlot>();
						}
						int heroId = SafeRead.Int(req, "target_hero_id");
						FormationSlot targetHeroSlot = slots.Find(slot => slot.HasHero && slot.GetHero().Def.ID == heroId);
						if (targetHeroSlot != null)
						{
							return targetHeroSlot.ToSingleEnumerable();
						}

						return Enumerable.Empty<FormationSlot>();
					case "formation_full":
						return slots;
					case "formation_not_full":
						return (slots.Where(slot => slot.HasHero == false) as IEnumerable<FormationSlot>);
					case "num_in_column":
						var columnSlots = formationDef.ProcessTargetsFromKey(this, "col", sourceDef).Select(GetSlotFromDef).Where(slot => slot.HasHero);
						return FilterBySatisfiesTags(req, columnSlots);
					case "num_in_formation":
						return FilterBySatisfiesTags(req, (slots.Where(slot => slot.HasHero) as IEnumerable<FormationSlot>));
					case "other_crusaders_in_col_under_attack":
						return formationDef.ProcessTargetsFromKey(this, "col", sourceDef).Select(GetSlotFromDef).Where(slot => slot != baseSlot && slot.HasHero && slot.IsUnderAttack);
					case "any_crusaders_in_col_under_attack":
						var columnSlots2 = formationDef.ProcessTargetsFromKey(this, "col", sourceDef).Select(GetSlotFromDef);
						return columnSlots2.Where(slot => slot.HasHero && slot.IsUnderAttack);
					case "crusaders_under_attack":
						HashSet<int> specificCrusaders = null;
						string anyTag = null;
						FormationSlot disallowSlot = baseSlot;
						// The key checked last wins: any over ids over all. When a list is given,
						// the base slot may count; without one, the base slot is excluded.
						if (req.ContainsKey("all"))
						{
							anyTag = "all";
						}
						if (req.ContainsKey("ids"))
						{
							anyTag = "ids";
						}
						if (req.ContainsKey("any"))
						{
							anyTag = "any";
						}
						if(anyTag != null)
						{
							specificCrusaders = new HashSet<int>(SafeRead.ListInt(req, anyTag));
							disallowSlot = null;
						}
						
						return formationDef.ProcessTargetsFromKey(this, "all", sourceDef).Select(GetSlotFromDef).Where(slot => slot != disallowSlot && slot.HasHero && slot.IsUnderAttack && (specificCrusaders == null || specificCrusaders.Contains(slot.GetHero().Def.ID)));
						
					case "dead_hero_in_target_slots":
						HashSet<FormationSlot> targets = new HashSet<FormationSlot>();
						if(req.ContainsKey("targets"))
						{
							List<string> allTargets = SafeRead.ListString(req, "targets");
							foreach(string target in allTargets)
							{
								// Unions the slots with dead non-escort heroes over every target
								// key; the HashSet removes overlaps.
								targets.AddRange(formationDef.ProcessTargetsFromKey(this, target, sourceDef).Select(GetSlotFromDef).Where(slot => slot.HasHero && slot.GetHero().IsEscort == false && slot.GetHero().Alive == false));
							}
							return targets;
						}
						return Enumerable.Empty<FormationSlot>();
					case "compare_targets":
						if(req.ContainsKey("target1") && req.ContainsKey("target2"))
						{
							HashSet<FormationSlot> allTargs = new HashSet<FormationSlot>();
							FormationAbilityTargetDef def1 = new FormationAbilityTargetDef(req["target1"]);
							FormationAbilityTargetDef def2 = new FormationAbilityTargetDef(req["target2"]);
							allTargs.AddRange(formationDef.ProcessTargetsFromKey(this, def1.Name, baseSlot.SlotDef, def1.Data).Select(def => Slots[def.ID]));
							allTargs.AddRange(formationDef.ProcessTargetsFromKey(this, def2.Name, baseSlot.SlotDef, def2.Data).Select(def => Slots[def.ID]));
							return allTargs;
						}
						return Enumerable.Empty<FormationSlot>();
				}
			}
			
			return null;
		}

		/// <summary>
		/// Callers pass only occupied slots, since the filter calls GetHero on each one.
		/// </summary>
		private IEnumerable<FormationSlot> FilterBySatisfiesTags(Dictionary<string, object> req, IEnumerable<FormationSlot> slots)
		{
			if (req.ContainsKey("satisfies_tag_exp"))
			{
				string expr = SafeRead.GetString(req, "satisfies_tag_exp");
				slots = slots.Where(slot => slot.GetHero().ParseTagExpressionIncludingDynamicTags(expr));
			}
			return slots;
		}
		
		/// <summary>
		/// The first key present, in the order written, decides, and no key gives false. For
		/// example, {less_than: 3, amount: 5} with 2 returns true from less_than.
		/// </summary>
		private static bool CheckComparison(int val1, Dictionary<string, object> comparison)
		{
			if(comparison.ContainsKey("less_than"))
			{
				return val1 < SafeRead.Int(comparison, "less_than");
			}
			else if(comparison.ContainsKey("less_than_equal"))
			{
				return val1 <= SafeRead.Int(comparison, "less_than_equal");
			}
			else if(comparison.ContainsKey("greater_than"))
			{
				return val1 > SafeRead.Int(comparison, "greater_than");
			}
			else if(comparison.ContainsKey("greater_than_equal"))
			{
				return val1 >= SafeRead.Int(comparison, "greater_than_equal");
			}
			else if (comparison.ContainsKey("amount"))
			{
				return val1 == SafeRead.Int(comparison, "amount");
			}

			return false;
		}
		
		/// <summary>
		/// An unknown comparison name returns false.
		/// </summary>
		private static bool CheckComparison(int val1, int val2, string comp)
		{
			switch(comp)
			{
				case "less_than":
					return val1 < val2;
				case "less_than_equal":
					return val1 <= val2;
				case "greater_than":
					return val1 > val2;
				case "greater_than_equal":
					return val1 >= val2;
				case "equal":
					return val1 == val2;
			}
			return false;
		}

		/// <summary>
		/// A dictionary with no requirement key passes. Some requirements are answered directly.
		/// The rest get their slots from GetFormationRequirementSlots and are interpreted below,
		/// and unknown names return false.
		/// </summary>
		public bool CheckFormationRequirement(Dictionary<string, object> req, FormationSlot baseSlot)
		{
			if(req.ContainsKey("requirement"))
			{
				string requirement = SafeRead.GetString(req, "requirement");

				if(requirement == "compare_targets" && req.ContainsKey("comparison") && req.ContainsKey("target1") && req.ContainsKey("target2"))
				{
					FormationAbilityTargetDef def1 = new FormationAbilityTargetDef(req["target1"]);
					FormationAbilityTargetDef def2 = new FormationAbilityTargetDef(req["target2"]);
					var result1 = formationDef.ProcessTargetsFromKey(this, def1.Name, baseSlot.SlotDef, def1.Data);
					var result2 = formationDef.ProcessTargetsFromKey(this, def2.Name, baseSlot.SlotDef, def2.Data);
					// Counts only occupied non-escort slots. For example, 2 against 3 with
					// less_than passes.
					int val1 = result1.Where(s => Slots[s.ID].HasHero && Slots[s.ID].GetHero().IsEscort == false).Count();
					int val2 = result2.Where(s => Slots[s.ID].HasHero && Slots[s.ID].GetHero().IsEscort == false).Count();
					string comp = SafeRead.GetString(req, "comparison");
					
					return CheckComparison(val1, val2, comp);
				}
				else if (requirement == "sleeping")
				{
					if(baseSlot.IsThis<Hero>())
					{
						Hero hero = baseSlot.GetThisAs<Hero>();
						return hero.Blocked;
					}
					return false;
				}
				else if (requirement == "formation_not_moving")
				{
					return gameController.Area.ScrollingBackground.Paused;
				}
				else if (requirement == "area_time_active")
				{
					return GameController.Area.CheckAreaTimeActiveRequirements(req);
				}
				else if(requirement == "fa_stacks")
				{
					return FormationAbility.CheckHeroFAStackRequirement(ActiveCampaign, req);
				}
				else if(requirement == "area_complete")
				{
					return gameController.ActiveCampaignData.CurrentArea.IsComplete;
				}
				else if(requirement == "formation_not_under_attack")
				{
					return numAttackingMonsters == 0;
				}
				else if(requirement == "num_monsters_alive")
				{
					return CheckComparison(gameController.Area.ActiveMonsters.Count(), req);
				}
				
				IEnumerable<FormationSlot> slotEnumerable = GetFormationRequirementSlots(req, baseSlot);
				if(slotEnumerable != null)
				{
					switch(requirement)
					{
						case "crusader_adjacent":
						case "hero_in_formation":
						case "has_adjacent":
						case "formation_not_full":
						case "other_crusaders_in_col_under_attack":
						case "any_crusaders_in_col_under_attack":
						case "dead_hero_in_target_slots":
							
							return slotEnumerable.Count() > 0;
						case "crusaders_under_attack":
							string anyTag = null;
							if(req.ContainsKey("all"))
							{
								anyTag = "all";
							}
							if(req.ContainsKey("ids"))
							{
								anyTag = "ids";
							}
							// With an all or ids list, every listed hero must be under attack: the
							// count must equal the list length. An any list needs only one.
							if(anyTag != null)
							{
								List<object> li = (List<object>)req[anyTag];
								return li != null && slotEnumerable.Count() == li.Count;
							}
							return slotEnumerable.Count() > 0;
						case "no_front":
						case "no_adjacent":
						case "no_adjacent_behind":
						case "no_adjacent_ahead":
							return slotEnumerable.None(slot => slot.HasHero);
						case "in_front_col":
							// The slot set is the base slot itself only when it is in column 0.
							return slotEnumerable.Count() == 1;
						case "no_adjacent_humans":
							return slotEnumerable.All(slot => slot.HasHero == false || slot.GetHero().IsEscort || slot.GetHero().HasTagIncludingDynamicTags("human") == false);
						case "formation_full":
							return slotEnumerable.None(slot => slot.HasHero == false);
						case "num_in_column":
						case "num_in_formation":
						case "num_adjacent":
							// Checks amount first, then greater_than, then less_than. If none is
							// present, the case breaks and the method returns false.
							if(req.ContainsKey("amount"))
							{
								return slotEnumerable.Count() == SafeRead.Int(req, "amount");
							}
							else if(req.ContainsKey("greater_than"))
							{
								return slotEnumerable.Count() > SafeRead.Int(req, "greater_than");
							}
							else if(req.ContainsKey("less_than"))
							{
								return slotEnumerable.Count() < SafeRead.Int(req, "less_than");
							}
							break;
						case "crusader_behind":
						case "crusader_same_col":
						case "crusader_ahead":
							if (!req.ContainsKey("target_hero_id"))
							{
								return false;
							}
							int heroId = SafeRead.Int(req, "target_hero_id");
							// For example, a base slot in column 1 with crusader_behind needs the
							// target in column 2, and with crusader_ahead it needs column 0.
							int colOffset = 0;
							if (requirement == "crusader_behind") colOffset = 1;
							if (requirement == "crusader_ahead") colOffset = -1;
							return slotEnumerable.Count() > 0 && slotEnumerable.All(slot => slot.Column == baseSlot.Column + colOffset);
					}
				}
				return false;
			}
				
			return true;
		}

		/// <summary>
		/// The def with SlotID -1 matches no formation slot. The carrier uses the same drag
		/// handlers as the real slots, so a drag from the hero list runs through the same drop
		/// rules.
		/// </summary>
		public void StartDragSlot(Hero hero)
		{
			FormationSlotDef def = new FormationSlotDef(null);
			def.SlotID = -1;

			heroListDragSlot.InitFormation(def);
			heroListDragSlot.Init(hero);
			heroListDragSlot.OnDragging = SlotDragging;
			heroListDragSlot.OnDragged = SlotDragged;
			heroListDragSlot.StartDrag();
		}

		#region Formation Ability Arrows
		
		public enum FormationAbilityArrowsLayer
		{
			Formation,
			UI
		}

		protected ArrowContainer arrowContainer = new ArrowContainer();
		
		private SimpleTween arrowsFadeTween = new SimpleTween();
		
		public ArrowGenerator ArrowGenerator
		{
			get { return arrowGenerator; }
		}
		
		/// <summary>
		/// Only one generator shows at a time, since any earlier one is cleared first. Registers a
		/// per-frame update and calls UpdateDepths so that GetCustomDepth is consulted with the new
		/// arrows.
		/// </summary>
		public void ShowFormationAbilityArrows(ArrowGenerator generator)
		{
			ClearFormationArrowsInternal();
			
			arrowsShowing = true;
			arrowGenerator = generator;
			arrowLayer = generator.GetArrowLayer();
			
			arrowContainer.Alpha = 1;
			if(arrowLayer == FormationAbilityArrowsLayer.UI)
			{
				DialogManager.Instance.GetUILayer().addChildAt(arrowContainer, 0);
			}
			else
			{
				gameController.GameScreen.CharacterLayer.addChild(arrowContainer);
			}
			
			generator.Setup(arrowContainer);
			arrowContainer.Update();
			
			EnterFrameManager.Instance.Add(this, UpdateArrows);

			gameController.UpdateDepths();
		}
		
		public void UpdateArrows(float timeElapsed)
		{
			if(arrowGenerator != null)
			{
				arrowGenerator.Update();
				arrowContainer.Update();
			}
		}
		
		private void ApplyFormationArrowTransparency()
		{
			// When the arrows touch any slot, living heroes in touched slots get alpha 0.7 and
			// other living heroes 0.25. Otherwise the dragged slot gets 0.5, and every remaining
			// slot gets the default alpha.
			IEnumerable<FormationSlot> arrowSlots = arrowContainer.AllArrowPoints.Select(endpoint => endpoint.GetAsSlot()).Where(slot => slot != null);
			HashSet<FormationSlot> arrowSlotsSet = new HashSet<FormationSlot>(arrowSlots);
			Debug.Log("COVERED: " + arrowSlotsSet.Count);
			foreach(FormationSlot slot in slots)
			{
				if(slot.HasHero && slot.GetHero().Alive && arrowSlotsSet.Count > 0)
				{
					slot.SetHeroAlpha(arrowSlotsSet.Contains(slot) ? 0.7f : 0.25f);
				}
				else if(slot == draggingSlot)
				{
					slot.SetHeroAlpha(0.5f);
				}
				else
				{
					slot.SetHeroAlpha();
				}
			}
		}
		
		/// <summary>
		/// Clears only if the caller owns the current arrows, so a stale caller cannot remove
		/// another generator's arrows.
		/// </summary>
		public void ClearFormationArrows(ArrowGenerator generator)
		{
			if(generator == arrowGenerator)
			{
				ClearFormationArrowsInternal();
			}
		}
		
		/// <summary>
		/// Stops the per-frame updates, tweens the alpha to 0, and then removes the arrows.
		/// arrowGenerator stays set during the fade, so a later clear or show still removes them
		/// and stops the tween.
		/// </summary>
		public void FadeFormationArrows()
		{
			if(arrowGenerator == null)
			{
				return;
			}
			
			ClearArrowUpdating();
			
			arrowsFadeTween.Init(UpdateArrowsAlpha, SimpleTween.QuadEaseIn, arrowContainer.Alpha, 0f, 2.8f);
			arrowsFadeTween.OnFinish = RemoveArrows;
		}
		
		private void ClearFormationArrowsInternal()
		{
			// Required because RemoveArrows dereferences arrowGenerator.
			if(arrowGenerator == null)
			{
				return;
			}

			ClearArrowUpdating();
			RemoveArrows();
		}

		private void ClearArrowUpdating()
		{
		foreach (FormationSlot slot in slots)
		{
				slot.SetHeroAlpha();
		}

			EnterFrameManager.Instance.Remove(this);
		}

		private void UpdateArrowsAlpha(float v)
		{
			arrowContainer.Alpha = v;
		}
		
		private void RemoveArrows()
		{
			arrowContainer.Clear();
			arrowContainer.RemoveFromParent();
			arrowGenerator.Clear();
			arrowGenerator = null;
			arrowsFadeTween.Stop();
			arrowsShowing = false;
		}

		// The following methods are for fixing depth sorting with the formation ability arrows.
		
		private bool arrowsShowing = false;
		protected ArrowGenerator arrowGenerator;
		protected FormationAbilityArrowsLayer arrowLayer;
		
		/// <summary>
		/// Each later match replaces an earlier result. The arrow placement is overridden by a
		/// CustomSortInfo, and that in turn by a slot's Top, Bottom or None sorting. With no match,
		/// the result is Y plus X/2000 as a tiebreak; for example, a drawable at (400, 200) gives
		/// 200.2.
		/// </summary>
		public double GetCustomDepth(Drawable a)
		{
			double? result = null;
			
			if(arrowsShowing && arrowLayer == FormationAbilityArrowsLayer.Formation)
			{
				int arrowDepth = arrowGenerator.MinArrowDepth;
				
				if(a == arrowContainer)
				{
					VectorD v = gameController.GameScreen.CharacterLayer.GlobalToLocal(new VectorD(0, arrowDepth));
					result = v.y;
				}
				else if(a is FormationSlot)
				{
					int abovePosition = sortAboveArrows.IndexOf((FormationSlot)a);
					if(abovePosition != -1)
					{
						// Slots listed above the arrows get consecutive depths just past the arrow
						// depth, in their Y order from SetupForSort.
						result = gameController.GameScreen.CharacterLayer.GlobalToLocal(new VectorD(0, arrowDepth + abovePosition + 1)).y;
					}
				}
			}
			
			if(a.SortInfo is CustomSortInfo)
			{
				result = ((CustomSortInfo)a.SortInfo).SortValue;
			}
			
			if(a is FormationSlot)
			{
				FormationSlot slot = (FormationSlot)a;
				switch(slot.Sort)
				{
					case FormationSlot.FormationSlotSorting.Top:
						result = 9999 + slot.Y;
						break;
					case FormationSlot.FormationSlotSorting.Bottom:
						result = -9999 + slot.Y;
						break;
					case FormationSlot.FormationSlotSorting.None:
						result = slot.Y;
						break;
				}
			}

			if(result == null)
			{
				result = a.Y + a.X / 2000.0;
			}
			return result.Value;
		}
		
		private List<FormationSlot> sortAboveArrows = new List<FormationSlot>();
		
		/// <summary>
		/// Has to run before depths are read so that sortAboveArrows matches the current
		/// generator's slots.
		/// </summary>
		public void SetupForSort()
		{
			if(arrowsShowing && arrowLayer == FormationAbilityArrowsLayer.Formation)
			{
				sortAboveArrows.Clear();
				sortAboveArrows.AddRange(arrowGenerator.GetSlotsAboveArrows().OrderBy(slot => slot.Y));
			}
		}
		
		#endregion
		
		public bool UnderAttack { get { return numAttackingMonsters > 0; } }
		
		public Action<int> OnAttackingMonstersChanged;
		
		private int numAttackingMonsters = 0;
		/// <summary>
		/// Recounts the total from all slots rather than adjusting it. Both listeners hear every
		/// change, but slot animations switch only when the formation enters or leaves the
		/// under-attack state.
		/// </summary>
		private void AttackingMonstersChanged(FormationSlot slot, FormationSlot.AttackingMonsterChangeType type)
		{
			bool wasUnderAttack = UnderAttack;
			
			numAttackingMonsters = GetNumAttackingMonsters();
			if(OnAttackingMonstersChanged != null)
			{
				OnAttackingMonstersChanged(numAttackingMonsters);
			}

			ActiveCampaign.EventDispatcher.FireFormationAttackersChanged(numAttackingMonsters);
			
			if(wasUnderAttack != UnderAttack)
			{
				foreach(FormationSlot s in slots)
				{
					if(UnderAttack)
					{
						s.SetFormationUnderAttackAnimation();
					}
					else
					{
						s.SetNormalGraphicState();
					}
				}
			}
		}
		
		public void FormationCheer()
		{
			foreach(FormationSlot s in slots)
			{
				s.StartHopAnimation();
			}
		}
		
		private int GetNumAttackingMonsters()
		{
			int count = 0;
			
			foreach(FormationSlot s in slots)
			{
				count += s.NumAttackers;
			}
			
			return count;
		}

		private bool clickedOnce;
		private int clickedHeroID;
		private SimpleTimer doubleClickHeroTimer = new SimpleTimer();
		private float doubleClickWait = 0.25f;
		
		/// <summary>
		/// A second click on the same hero within doubleClickWait opens its info dialog, centred on
		/// the formation bounds and using the current level-up amount. A click on a different hero
		/// restarts the window for that hero.
		/// </summary>
		public void ClickedSlotOnce(ActiveCampaignData e, Hero hero)
		{
			if(!clickedOnce)
			{
				clickedHeroID = hero.Def.ID;
				clickedOnce = true;
				doubleClickHeroTimer.Start(doubleClickWait, DoubleClickTimerRanOut);
			}
			else 
			{
				doubleClickHeroTimer.Stop();
				
				if(hero.Def.ID == clickedHeroID)
				{
					int quantity = gameController.GameScreen.UIController.BottomBar.HeroPanel.LevelUpAmount;
					
					GameDialogs.Instance.ShowHeroInfoPanelDialog(hero, gameController, formationBounds.x + formationBounds.width/2, formationBounds.y + formationBounds.height / 2, quantity);
					
					clickedOnce = false;
				}
				else
				{
					clickedHeroID = hero.Def.ID;
					clickedOnce = true;
					doubleClickHeroTimer.Start(doubleClickWait, DoubleClickTimerRanOut);
				}
			}
		}
		
		private void DoubleClickTimerRanOut()
		{
			clickedOnce = false;
		}

		#region Wipe All!
		
		public Action OnReadyToTransitionAfterWipe;
		private HashSet<Drawable> wipeAllGraphics = new HashSet<Drawable>();
		
		public bool ReadyToTransitionAfterWipe
		{
			get { return wipeAllGraphics.Count == 0; }
		}
		
		private bool allWiped;
		
		public bool AllWiped
		{
			get
			{
				return allWiped;
			}
		}
		
		/// <summary>
		/// Acts only once until SetNewArea resets allWiped. Kills every living hero except
		/// invincible escorts, and always kills the wiper. With a null def no graphics are tracked,
		/// so ReadyToTransitionAfterWipe is true at once and this path never fires
		/// OnReadyToTransitionAfterWipe.
		/// </summary>
		public void ActivateWipeAll(Hero wiper, GraphicDef def)
		{
			if(allWiped)
			{
				return;
			}

			allWiped = true;
			
			foreach(FormationSlot slot in slots)
			{
				if(slot.HasHero)
				{
					bool kill = slot.GetHero().Alive && slot.GetHero().Type != Hero.HeroType.InvincibleEscort;
					if(slot.GetHero() == wiper)
					{
						kill = true;
					}
					if(kill)
					{
						slot.GetHero().ChangeHealthBy(-slot.GetHero().Health, false);

						if(def != null)
						{
							Drawable wipe = slot.AddOverlayGraphicRemoveAtEnd(def, DoneWipeGraphic);
							wipeAllGraphics.Add(wipe);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Fires OnReadyToTransitionAfterWipe only when the last tracked wipe graphic finishes.
		/// </summary>
		private void DoneWipeGraphic(Drawable wipe)
		{
			if(wipeAllGraphics.Contains(wipe))
			{
				wipeAllGraphics.Remove(wipe);
				if(wipeAllGraphics.Count == 0)
				{
					if(OnReadyToTransitionAfterWipe != null)
					{
						OnReadyToTransitionAfterWipe();
					}
				}
			}
		}
		
		#endregion

		#region Special Cutouts

		private Dictionary<FormationSlot, Drawable> overlayCutoutSlots = new Dictionary<FormationSlot, Drawable>();
		private ObjectPool<Drawable, string> slotCutoutPool = new ObjectPool<Drawable, string>();
		private Drawable overlayTintMask = new Drawable();
		private SimpleTimer flickerTimer = new SimpleTimer();
		private Drawable overlayTintHolder = new Drawable();
		private Drawable overlayTintDrawable = new Drawable();
		private Dictionary<object, double> tintOverlays = new Dictionary<object, double>();
		
		/// <summary>
		/// Returns all old cutouts to the pool and takes one cutout per distinct slot. Masking is
		/// switched on or off only when the set moves between empty and non-empty. Afterwards the
		/// cutouts flicker and are moved to their slots.
		/// </summary>
		public void SetOverlayCutoutSlots(IEnumerable<FormationSlot> slots)
		{
			overlayCutoutSlots.Clear();
			while(overlayTintMask.NumChildren > 0)
			{
				Drawable child = overlayTintMask.getChildAt(0);
				overlayTintMask.removeChildAt(0);
				slotCutoutPool.ReturnObject(child);
			}
			
			flickerTimer.Stop();
			
			foreach(FormationSlot slot in slots)
			{
				if(!overlayCutoutSlots.ContainsKey(slot))
				{
					Drawable cutout = slotCutoutPool.GetNextObject("FormationSlotCutout");
					overlayCutoutSlots.Add(slot, cutout);
				}
			}
			
			
			if(overlayCutoutSlots.Count == 0)
			{
				if(overlayTintMasked)
				{
					overlayTintMasked = false;
					overlayTintMask.RemoveFromParent();
					overlayTintDrawable.Masked = false;
				}
			}
			else
			{
				if(overlayTintMasked == false)
				{
					overlayTintMasked = true;
					overlayTintHolder.addChildAt(overlayTintMask, 0);
					overlayTintDrawable.Cutout = true;
					overlayTintDrawable.MaskLayer = 19;
				}
				
				foreach(Drawable cutout in overlayCutoutSlots.Values)
				{
					overlayTintMask.addChild(cutout);
					cutout.SetAsMask(19);
				}
				
				StartFlickerTimer();
				UpdateTintCutoutPositions();
			}
		}
		
		/// <summary>
		/// Cubing the random value favours short delays. For example, 0.5 gives 0.125 * 0.15 =
		/// 0.01875.
		/// </summary>
		private void StartFlickerTimer()
		{
			double time = Math.Pow(Utils.RandomDouble(), 3);
			flickerTimer.Start((float)time * 0.15f, DoFlicker);
		}
		
		/// <summary>
		/// Scales each cutout to between 0.975 and 1.025 and reschedules itself. The loop ends only
		/// when SetOverlayCutoutSlots stops the timer.
		/// </summary>
		private void DoFlicker()
		{
			foreach(Drawable cutout in overlayCutoutSlots.Values)
			{
				cutout.ScaleX = (float)(Utils.RandomDouble() * 0.05 + 0.975);
				cutout.ScaleY = (float)(Utils.RandomDouble() * 0.05 + 0.975);
			}
			StartFlickerTimer();
		}
		
		public void UpdateTintCutoutPositions()
		{
			foreach(FormationSlot slot in overlayCutoutSlots.Keys)
			{
				UpdateSlotTintCutout(slot);
			}
		}
		
		/// <summary>
		/// A dragged slot's cutout follows the drag clip; otherwise it follows the hero's global
		/// position.
		/// </summary>
		public void UpdateSlotTintCutout(FormationSlot slot)
		{
			if(overlayCutoutSlots.ContainsKey(slot))
			{
				Drawable d = overlayCutoutSlots[slot];
				if(slot.IsDragging)
				{
					d.X = slot.DragClip.X;
					d.Y = slot.DragClip.Y;
				}
				else
				{
					Vector2 pos = slot.GetHeroGlobalPosition();
					d.X = pos.x;
					d.Y = pos.y;
				}
			}
		}
		
		#endregion
		
		#region Tint Overlay
		
		/// <summary>
		/// Each source keeps its own alpha, and the strongest one is shown. For example, sources at
		/// 0.3 and 0.6 show 0.6, and setting the second to 0 removes it and shows 0.3. A source
		/// that is new with alpha 0 is stored but does not raise the maximum.
		/// </summary>
		public void SetOverlayTint(object source, double alpha)
		{
			if(tintOverlays.ContainsKey(source) && alpha == 0)
			{
				tintOverlays.Remove(source);
			}
			else
			{
				tintOverlays[source] = alpha;
			}
			
			UpdateTintOverlay();
		}
		
		/// <summary>
		/// The box is resized to the current screen on every update. The holder is taken off the
		/// layer when no source is above 0.
		/// </summary>
		private void UpdateTintOverlay()
		{
			double maxAlpha = 0;
			foreach(double alpha in tintOverlays.Values)
			{
				if(alpha > maxAlpha)
				{
					maxAlpha = alpha;
				}
			}
			
			if(maxAlpha == 0)
			{
				overlayTintHolder.RemoveFromParent();
			}
			else
			{
				overlayTintDrawable.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, new Color(0, 0, 0, (float)maxAlpha), new Color(0, 0, 0, (float)maxAlpha));
				overlayTintDrawable.Alpha = (float)maxAlpha;
				
				gameController.GameScreen.CharacterLayer.addChild(overlayTintHolder);
			}
		}

		private bool overlayTintMasked = false;
		
		#endregion
		
		#region Updating functions called from GameController
		
		public void CheckUpdateTintCutouts()
		{
			// During an area transition all cutouts follow their slots; otherwise only the dragged
			// slot's cutout is moved.
			if(gameController.Transistioning)
			{
				UpdateTintCutoutPositions();
			}
			if(IsDragging && draggingSlot != null && draggingSlot.IsRealSlot)
			{
				UpdateSlotTintCutout(draggingSlot);
			}
		}
		
		#endregion
	}
}
