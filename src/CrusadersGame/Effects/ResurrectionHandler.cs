using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Gives heroes a chance to come back to life as they die. "add_chance_revive" effects register
	/// themselves for their slots; each one rolls its "chance" (a percentage) in turn. Effects
	/// owned by "resurrect" go into this handler's own collection and buff the resurrections.
	/// </summary>
	public class ResurrectionHandler : IEffectOwner
	{
		private const int PreKilledPriority = 20;

		private CrusadersGameController controller;
		private EffectCollection effects;
		private Dictionary<FormationSlot, List<Effect>> resurrectorsBySlot = new Dictionary<FormationSlot, List<Effect>>();

		public EffectCollection Effects
		{
			get { return effects; }
		}

		/// <summary>
		/// Starts listening for dying heroes. Init again after Clear.
		/// </summary>
		public void Init(CrusadersGameController controller)
		{
			this.controller = controller;
			if (effects == null)
			{
				effects = new EffectCollection(controller.ActiveCampaignData, this);
			}
			controller.ActiveCampaignData.EventDispatcher.RemoveHeroPreKilledListener(PreKilledPriority, HeroPreKilled);
			controller.ActiveCampaignData.EventDispatcher.AddHeroPreKilledListener(PreKilledPriority, HeroPreKilled);
		}

		public void Clear()
		{
			if (controller != null)
			{
				controller.ActiveCampaignData.EventDispatcher.RemoveHeroPreKilledListener(PreKilledPriority, HeroPreKilled);
			}
			resurrectorsBySlot.Clear();
			if (effects != null)
			{
				effects.ClearEffects();
			}
		}

		public void AddResurrector(Effect effect, IEnumerable<FormationSlot> slots)
		{
			foreach (FormationSlot slot in slots)
			{
				if (!resurrectorsBySlot.ContainsKey(slot))
				{
					resurrectorsBySlot[slot] = new List<Effect>();
				}
				resurrectorsBySlot[slot].Add(effect);
			}
		}

		public void RemoveResurrector(Effect effect, IEnumerable<FormationSlot> slots)
		{
			foreach (FormationSlot slot in slots)
			{
				if (resurrectorsBySlot.ContainsKey(slot))
				{
					resurrectorsBySlot[slot].Remove(effect);
				}
			}
		}

		/// <summary>
		/// The multiplier on the damage bonus a resurrection gives; 1 without buffs.
		/// </summary>
		public double GetDamageBuff()
		{
			return GetBuff("resurrect_damage_buff");
		}

		/// <summary>
		/// The multiplier on the cooldown a resurrection gives; 1 without buffs.
		/// </summary>
		public double GetCooldownBuff()
		{
			return GetBuff("resurrect_cooldown_buff");
		}

		private double GetBuff(string effectKey)
		{
			if (effects == null)
			{
				return 1;
			}
			return effects.GetSingleEffectValue(effectKey, null, 1, EffectCombineMode.Multiplicative, new EffectQueryParams(controller));
		}

		private void HeroPreKilled(ActiveCampaignData e, Hero hero, bool canRevive)
		{
			if (!canRevive || hero.Benched)
			{
				return;
			}

			FormationSlot slot = controller.Formation.Slots[hero.SlotID];
			if (!resurrectorsBySlot.ContainsKey(slot))
			{
				return;
			}

			foreach (Effect effect in resurrectorsBySlot[slot].ToList())
			{
				double chance = effect.GetDefaultComputedAmount("chance") / 100;
				if (Utils.RandomDouble() < chance)
				{
					slot.RestoreHeroHealth();
					return;
				}
			}
		}
	}
}
