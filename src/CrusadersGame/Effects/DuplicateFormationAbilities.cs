/*
 * Copies the duplicatable, non-debuff formation abilities of whichever hero sits in a target slot
 * onto a source hero, with each copy's base amount scaled by a percentage. Each original is mapped
 * to its own copy. A copy is added to the source while its original is active and removed when the
 * original goes inactive. When the slot's hero changes, every copy and hook for the old hero is
 * torn down before the new hero is set up, so Init must run before the effect is added.
 */
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.GameScreen;
using CrusadersGame.FormationAbilities;


namespace CrusadersGame.Effects {
	public class DuplicateFormationAbilities : ActiveEffectHandler {
		Hero source;
		FormationSlot target;
		double amount;
		Hero targetHero;
		IEffectSource effectSource;

		/// <summary>
		/// Keys are the slot hero's abilities and values are their copies; a key exists whether or
		/// not its copy is currently active.
		/// </summary>
		Dictionary<FormationAbility, FormationAbility> mapTargetToSourceAbilities = new Dictionary<FormationAbility, FormationAbility>();

		public DuplicateFormationAbilities() {
		}

		public void Init(IEffectSource effectSource, Hero source, FormationSlot target, double amount) {
			this.effectSource = effectSource;
			this.source = source;
			this.target = target;
			this.amount = amount;
			this.targetHero = null;
		}

		protected override void AddEffect() {
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated += this.AbilityActiveChanged;
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated += this.AbilityActiveChanged;
			target.OnSlotHeroChange += this.HeroChanged;
			// Called once here so a hero already in the slot is handled without waiting for a slot
			// change.
			HeroChanged();
		}

		protected override void RemoveEffect() {
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated -= this.AbilityActiveChanged;
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated -= this.AbilityActiveChanged;
			target.OnSlotHeroChange -= this.HeroChanged;
			CleanupForHero();
		}

		void HeroChanged(FormationSlot notUsed = null) {
			CleanupForHero();
			targetHero = target.GetHero();
			SetupForHero();
		}

		void SetupForHero() {
			if (targetHero != null) {
				foreach (var ability in targetHero.AllFormationAbilities.ToList()) {
					if (ability.Def.IsDuplicatable && ability.Def.BuffType != BubbleBuffType.Debuff && !ability.BlockedFromDuplication) {
						AddAbility(ability);
					}
				}
				targetHero.OnFormationAbilityAdded += this.AddAbility;
				targetHero.OnFormationAbilityRemoved += this.RemoveAbility;
				controller.ActiveCampaignData.EventDispatcher.FireNewHeroUnderDuplicateFormationAbilities(this.effectSource, this.targetHero);
			}
		}

		void CleanupForHero() {
			if (targetHero != null) {
				foreach (FormationAbility a in mapTargetToSourceAbilities.Values) {
					DeactivateAbility(a);
				}
				// Cleared only after every copy is deactivated, so the next hero starts with no
				// mappings.
				mapTargetToSourceAbilities.Clear();
					
				targetHero.OnFormationAbilityAdded -= this.AddAbility;
				targetHero.OnFormationAbilityRemoved -= this.RemoveAbility;
			}
		}

		void AddAbility(FormationAbility ability) {
			// Rejects keys already mapped, so a repeated add event creates no second copy, and
			// rejects abilities the source itself owns.
			if (!mapTargetToSourceAbilities.ContainsKey(ability) && ability.Owner != source
				&& ability.Def.IsDuplicatable && ability.Def.BuffType != BubbleBuffType.Debuff && !ability.BlockedFromDuplication) {
				var dup = new FormationAbility(controller.Formation, activeCampaign, ability.Def);
				// The amount is a percentage: 50 gives a base amount of 0.5.
				dup.BaseAmountForTargets = amount / 100d;
				// The copy skips its own requirement checks; the original's active state alone
				// decides whether it is applied.
				dup.OverrideRequirementChecks = true;
				mapTargetToSourceAbilities.Add(ability, dup);
				// Brings the new copy into line with the original's current state.
				CheckAbilityActive(ability);
			}
		}

		void RemoveAbility(FormationAbility ability) {
			if (mapTargetToSourceAbilities.ContainsKey(ability)) {
				DeactivateAbility(mapTargetToSourceAbilities[ability]);
				mapTargetToSourceAbilities.Remove(ability);
			}
		}

		void AbilityActiveChanged(ActiveCampaignData act, FormationAbility ability) {
			if (mapTargetToSourceAbilities.ContainsKey(ability)) {
				CheckAbilityActive(ability);
			}
		}

		void CheckAbilityActive(FormationAbility ability) {
			if (mapTargetToSourceAbilities.ContainsKey(ability)) {
				if (ability.AbilityActive) {
					ActivateAbility(mapTargetToSourceAbilities[ability]);
				} else {
					DeactivateAbility(mapTargetToSourceAbilities[ability]);
				}
			}
		}


		void ActivateAbility(FormationAbility dup) {
			// Guard keeps repeated activation events from adding the copy twice.
			if (!dup.AbilityActive) {
				source.AddFormationAbility(dup, controller.Formation, true);
			}
		}

		void DeactivateAbility(FormationAbility dup) {
			if (dup.AbilityActive) {
				source.RemoveFormationAbility(dup);
			}
		}
	}
}
