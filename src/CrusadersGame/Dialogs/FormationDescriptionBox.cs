/*
 * Shows the formation buffs tied to one hero in a masked, scrolling list. The first section lists
 * the active formation abilities the hero provides, under a source header. The second lists the
 * buff and debuff bubbles applied to the hero, under a target header. Init subscribes to the
 * hero's bubble add and remove events and to each listed effect's applied-state callback, and any
 * of these rebuilds every row through GenerateItems. The pane keeps only each row's data and
 * measured height, and fetches pooled FormationDescription drawables through the Get methods when
 * a row is shown, returning them through ReturnFormationDescriptionItem.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CrusadersGame.Dialogs
{
	internal class FormationDescriptionBox : Drawable
	{
		/// <summary>
		/// Builds the fixed parts once. The panel mask becomes mask layer 13, the same layer every
		/// pooled row is given, so rows are clipped to the mask box that Layout sizes.
		/// </summary>
		public FormationDescriptionBox()
		{
			this.addChild(this.titleText);
			this.addChild(this.panelMask);
			this.addChild(this.formationDescriptionScrollPane);
			this.scrollPaneController.SetScrollPane(this.formationDescriptionScrollPane);
			this.scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);
			this.titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_dialog_formation_buffs"), "Grobold26", "left", 1f);
			this.noActiveBuffsTexts.TextAreaWidth = 200f;
			this.noActiveBuffsTexts.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_no_formation_buffs"), "Grobold20", "center", 1f);
			this.panelMask.GetSprite().SetAsMask(13);
		}

		/// <summary>
		/// Hide runs first so a reused box drops the previous hero's subscriptions, mouse handlers
		/// and rows before new ones are added, which keeps each handler registered once. Width must
		/// be stored before GenerateItems, because rows are sized from it.
		/// </summary>
		public void Init(Hero hero, CrusadersGameController controller, int width, int height)
		{
			this.Hide();
			MouseUpdater.Instance.MouseDown += this.GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick += this.GlobalMouseFlick;
			this.controller = controller;
			this.hero = hero;
			this.width = width;
			this.height = height;
			hero.HeroBubbleEffectAdded += this.EffectsChanged;
			hero.HeroBubbleEffectRemoved += this.EffectsChanged;
			this.GenerateItems();
			this.formationDescriptionScrollPane.SetScrollPercent(0f);
			this.Layout();
		}

		private void GenerateItems()
		{
			this.ClearEffects();
			// This query is deferred: it is enumerated later in this method, and it skips
			// abilities whose def is flagged to show as an upgrade.
			IEnumerable<FormationAbility> abilities = from fa in this.hero.ActiveFormationAbilities
			where !fa.Def.ShowAsUpgrade
			select fa;
			// Two passes over the same bubbles put all buffs before all debuffs; bubbles that are
			// neither are left out. Each pass loops over a copied list, and formation abilities
			// shown as upgrades are skipped in both.
			foreach (IEffectSourceWithBubble bubble in Enumerable.ToList<IEffectSourceWithBubble>(this.hero.HeroEffectBubbles))
			{
				FormationAbility bubbleAbility = CrusadersObjects.GetThisAs<FormationAbility>((ICrusadersObject)bubble);
				if (bubbleAbility != null && bubbleAbility.Def.ShowAsUpgrade)
				{
					continue;
				}
				if (bubble.GetBuffOrDebuffOn(this.hero) == BubbleBuffType.Buff)
				{
					this.effectsAppliedToUs.Add(bubble);
				}
			}
			foreach (IEffectSourceWithBubble bubble in Enumerable.ToList<IEffectSourceWithBubble>(this.hero.HeroEffectBubbles))
			{
				FormationAbility bubbleAbility = CrusadersObjects.GetThisAs<FormationAbility>((ICrusadersObject)bubble);
				if (bubbleAbility != null && bubbleAbility.Def.ShowAsUpgrade)
				{
					continue;
				}
				if (bubble.GetBuffOrDebuffOn(this.hero) == BubbleBuffType.Debuff)
				{
					this.effectsAppliedToUs.Add(bubble);
				}
			}
			int rowCount = 0;
			bool sourceHeaderAdded = false;
			// Scratch item used only to measure each row's height for the pane; the rows actually
			// drawn come from the pool.
			FormationDescription formationDescription = new FormationDescription(null);
			this.formationDescriptionScrollPane.ClearPane();
			using (IEnumerator<FormationAbility> enumerator = abilities.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					FormationAbility ability = enumerator.Current;
					if (ability.IsApplied)
					{
						// Abilities with an owner-name override are not listed among this hero's
						// own sources.
						if (ability.OverrideOwnerName != null)
						{
							continue;
						}
						// The header is added once, and only when at least one ability row follows
						// it.
						if (!sourceHeaderAdded)
						{
							formationDescription.InitAsSourceHeader(this.width);
							this.formationDescriptionScrollPane.AddItem(new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>(null, this.width, (int)formationDescription.BoxHeight, new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.DrawableSource(this.GetSourceHeader), new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.ReturnDrawable(this.ReturnFormationDescriptionItem)));
							sourceHeaderAdded = true;
						}
						rowCount++;
						formationDescription.Init(ability, FormationDescription.DescriptionType.IsSource, this.controller, this.hero, this.width, null, true);
						this.formationDescriptionScrollPane.AddItem(new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>(ability, this.width, (int)formationDescription.BoxHeight, new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.DrawableSource(this.GetFormationDescriptionItemAsSource), new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.ReturnDrawable(this.ReturnFormationDescriptionItem)));
					}
				}
			}
			bool targetHeaderAdded = false;
			foreach (IEffectSourceWithBubble effectSource in this.effectsAppliedToUs)
			{
				// Every listed effect is subscribed, applied or not, so an effect that becomes
				// applied later triggers a rebuild and its row appears. ClearEffects removes these
				// subscriptions at the start of the next rebuild.
				effectSource.OnIsAppliedUpdated = (Action<IEffectSourceWithBubble>)Delegate.Combine(effectSource.OnIsAppliedUpdated, new Action<IEffectSourceWithBubble>(this.UpdateIsApplied));
				if (effectSource.IsApplied)
				{
					if (!targetHeaderAdded)
					{
						formationDescription.InitAsTargetHeader(this.width);
						this.formationDescriptionScrollPane.AddItem(new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>(null, this.width, (int)formationDescription.BoxHeight, new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.DrawableSource(this.GetTargetHeader), new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.ReturnDrawable(this.ReturnFormationDescriptionItem)));
						targetHeaderAdded = true;
					}
					rowCount++;
					formationDescription.Init(effectSource, FormationDescription.DescriptionType.IsTarget, this.controller, this.hero, this.width, null, true);
					this.formationDescriptionScrollPane.AddItem(new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>(effectSource, this.width, (int)formationDescription.BoxHeight, new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.DrawableSource(this.GetFormationDescriptionItemAsTarget), new RecycledScrollItem<IEffectSourceWithBubble, FormationDescription>.ReturnDrawable(this.ReturnFormationDescriptionItem)));
				}
			}
			// The placeholder is removed first so repeated rebuilds never add it twice; it is
			// shown only when neither section produced a row.
			this.removeChild(this.noActiveBuffsTexts);
			if (rowCount == 0)
			{
				this.addChild(this.noActiveBuffsTexts);
			}
		}

		/// <summary>
		/// The list area is the box height minus the title height and 30 pixels; with height 400
		/// and title height 30 that leaves 340 for the mask, scroll bar and pane. The title is
		/// centred and then shifted 10 pixels left, so width 300 and text width 100 give X = 90.
		/// </summary>
		public void Layout()
		{
			this.titleText.X = (float)this.width / 2f - this.titleText.TextWidth / 2f - 10f;
			this.titleText.Y = 4f;
			int num = this.height - (int)(this.titleText.TextHeight + 30f);
			this.panelMask.GetSprite().SetAsBox(this.width, num, Color.blue, Color.blue);
			this.scrollPaneController.SetHeight(num, 0);
			this.formationDescriptionScrollPane.Init(num, 1, false);
			this.formationDescriptionScrollPane.UpdateItemPositions();
			this.panelMask.Y = this.titleText.Y + this.titleText.TextHeight + 10f;
			this.formationDescriptionScrollPane.Y = this.panelMask.Y;
			this.noActiveBuffsTexts.X = (float)this.width / 2f - this.noActiveBuffsTexts.TextAreaWidth / 2f - 10f;
			this.noActiveBuffsTexts.Y = this.titleText.Y + 100f;
		}

		/// <summary>
		/// Also the first step of Init. The hero is null-checked, so this can run before any hero
		/// has been set.
		/// </summary>
		public void Hide()
		{
			MouseUpdater.Instance.MouseDown -= this.GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick -= this.GlobalMouseFlick;
			if (this.hero != null)
			{
				this.hero.HeroBubbleEffectAdded -= this.EffectsChanged;
				this.hero.HeroBubbleEffectRemoved -= this.EffectsChanged;
				this.hero = null;
			}
			this.ClearEffects();
			this.formationDescriptionScrollPane.ClearPane();
		}

		private void ClearEffects()
		{
			// Unsubscribes before clearing; clearing the list alone would leave those effects
			// still calling UpdateIsApplied on this box.
			using (List<IEffectSourceWithBubble>.Enumerator enumerator = this.effectsAppliedToUs.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					IEffectSourceWithBubble current = enumerator.Current;
					current.OnIsAppliedUpdated = (Action<IEffectSourceWithBubble>)Delegate.Remove(current.OnIsAppliedUpdated, new Action<IEffectSourceWithBubble>(this.UpdateIsApplied));
				}
			}
			this.effectsAppliedToUs.Clear();
		}

		/// <summary>
		/// Rebuilds every row, then pulls the scroll offset back into range because the list may
		/// have become shorter.
		/// </summary>
		private void UpdateIsApplied(IEffectSourceWithBubble effect)
		{
			this.GenerateItems();
			this.formationDescriptionScrollPane.EnsureScrollPositionValid();
		}

		private void EffectsChanged(IEffectSourceWithBubble source)
		{
			this.GenerateItems();
			this.formationDescriptionScrollPane.EnsureScrollPositionValid();
		}

		/// <summary>
		/// Given to the pool with each fetched row; it repositions all rows and re-clamps the
		/// scroll offset.
		/// </summary>
		private void UpdateScrollPaneLayout()
		{
			this.formationDescriptionScrollPane.UpdateItemPositions();
			this.formationDescriptionScrollPane.EnsureScrollPositionValid();
		}

		/// <summary>
		/// Mouse events are global, so each handler first checks that the pointer is inside this
		/// box. The flick test uses the current mouse position; the down test uses the event's
		/// position.
		/// </summary>
		private void GlobalMouseFlick(Vector2 e)
		{
			if (this.ScreenRect.Contains(MouseUpdater.MousePos))
			{
				this.scrollPaneController.Flicked(null, e);
			}
		}

		private void GlobalMouseDown(Vector2 e)
		{
			if (this.ScreenRect.Contains(e))
			{
				this.scrollPaneController.BeginTouchScroll(null);
			}
		}

		/// <summary>
		/// Called by the pane when a row needs a drawable. The pooled item is masked on layer 13
		/// and re-initialised for that row's effect.
		/// </summary>
		private FormationDescription GetFormationDescriptionItemAsSource(IEffectSourceWithBubble source)
		{
			FormationDescription nextObject = this.formationDescriptionPool.GetNextObject(new Action(this.UpdateScrollPaneLayout));
			nextObject.MaskLayer = 13;
			nextObject.Masked = true;
			nextObject.Init(source, FormationDescription.DescriptionType.IsSource, this.controller, this.hero, this.width, null, false);
			return nextObject;
		}

		private FormationDescription GetFormationDescriptionItemAsTarget(IEffectSourceWithBubble source)
		{
			FormationDescription nextObject = this.formationDescriptionPool.GetNextObject(new Action(this.UpdateScrollPaneLayout));
			nextObject.MaskLayer = 13;
			nextObject.Masked = true;
			nextObject.Init(source, FormationDescription.DescriptionType.IsTarget, this.controller, this.hero, this.width, null, false);
			return nextObject;
		}

		/// <summary>
		/// Headers carry no effect, so the argument is ignored.
		/// </summary>
		private FormationDescription GetSourceHeader(IEffectSourceWithBubble notUsed)
		{
			FormationDescription nextObject = this.formationDescriptionPool.GetNextObject(new Action(this.UpdateScrollPaneLayout));
			nextObject.MaskLayer = 13;
			nextObject.Masked = true;
			nextObject.InitAsSourceHeader(this.width);
			return nextObject;
		}

		private FormationDescription GetTargetHeader(IEffectSourceWithBubble notUsed)
		{
			FormationDescription nextObject = this.formationDescriptionPool.GetNextObject(new Action(this.UpdateScrollPaneLayout));
			nextObject.MaskLayer = 13;
			nextObject.Masked = true;
			nextObject.InitAsTargetHeader(this.width);
			return nextObject;
		}

		/// <summary>
		/// Hides the row before pooling it; any row type may reuse it later.
		/// </summary>
		private void ReturnFormationDescriptionItem(FormationDescription returnItem)
		{
			returnItem.Hide();
			this.formationDescriptionPool.ReturnObject(returnItem);
		}

		private CrusadersGame.GameScreen.Hero hero;

		private int width;

		private int height;

		private CrusadersGameController controller;

		private Drawable titleText = new Drawable();

		private ScrollPaneVHRecycling<IEffectSourceWithBubble, FormationDescription> formationDescriptionScrollPane = new ScrollPaneVHRecycling<IEffectSourceWithBubble, FormationDescription>();

		private ScrollBar scrollPaneController = new ScrollBar();

		private Drawable panelMask = new Drawable();

		private Drawable noActiveBuffsTexts = new Drawable();

		private ObjectPool<FormationDescription, System.Action> formationDescriptionPool = new ObjectPool<FormationDescription, System.Action>();

		/// <summary>
		/// The effects shown in the target section, buffs then debuffs. It is also the set whose
		/// applied callbacks this box is subscribed to.
		/// </summary>
		private List<IEffectSourceWithBubble> effectsAppliedToUs = new List<IEffectSourceWithBubble>();
	}
}
