using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// Arrows from a hero's slot to the targets of its formation abilities. For the slot's own
	/// arrows (hovering a hero) they go to the targets the active abilities have now; while a hero
	/// is dragged they go from the slot under the pointer to the slots the abilities would target
	/// from there, and follow the pointer.
	/// </summary>
	public class FormationSlotArrowGenerator : ArrowGenerator
	{
		private FormationSlot slot;
		private bool currentTargets;
		private FormationSlot lastBaseSlot;

		public void Init(FormationSlot slot, bool currentTargets = false)
		{
			this.slot = slot;
			this.currentTargets = currentTargets;
			lastBaseSlot = null;
		}

		public override void Update()
		{
			if (container != null && !currentTargets && slot.GetArrowsBaseSlot() != lastBaseSlot)
			{
				container.Clear();
				GenerateArrows();
			}
		}

		protected override void GenerateArrows()
		{
			if (slot == null || !slot.HasHero)
			{
				return;
			}

			HashSet<FormationSlot> targets = new HashSet<FormationSlot>();
			FormationSlot baseSlot;
			if (currentTargets)
			{
				baseSlot = slot;
				foreach (FormationAbility ability in slot.GetHero().ActiveFormationAbilities.Where(fa => !fa.Def.ShowAsUpgrade))
				{
					targets.UnionWith(ability.GetAllTargets());
				}
			}
			else
			{
				baseSlot = slot.GetArrowsBaseSlot();
				lastBaseSlot = baseSlot;
				if (baseSlot == null)
				{
					return;
				}
				foreach (FormationAbility ability in slot.GetHero().AllFormationAbilities.Where(fa => !fa.Def.ShowAsUpgrade))
				{
					foreach (FormationAbilityEffectDef effectDef in ability.Def.Effects)
					{
						targets.UnionWith(effectDef.GetTargetSlots(slot.ParentFormation, baseSlot));
					}
				}
			}

			foreach (FormationSlot target in targets)
			{
				if (target != null && target != baseSlot)
				{
					container.AddArrow(baseSlot, target);
				}
			}
		}
	}
}
