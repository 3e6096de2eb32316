using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// "storm_of_flame_chance_any_death": every death, of a monster or a hero, has a chance to call
	/// a storm of fireballs on all monsters on screen, each taking the given share of its maximum
	/// health. Each storm uses a charge; a used charge comes back after the cooldown (seconds).
	/// Without a charge limit storms are never held back.
	/// </summary>
	public class StormOfFlameHandler : ActiveEffectHandler
	{
		private double chance;
		private double amount;
		private int maxCharges;
		private int cooldown;
		private int charges;
		private SimpleTimer rechargeTimer = new SimpleTimer();
		private List<FireStorm> storms = new List<FireStorm>();

		public void Init(double chance, double amount, int maxCharges, int cooldown)
		{
			this.chance = chance;
			this.amount = amount;
			this.maxCharges = maxCharges;
			this.cooldown = cooldown;
		}

		protected override void AddEffect()
		{
			charges = maxCharges;
			activeCampaign.EventDispatcher.MonsterKilled += MonsterKilled;
			activeCampaign.EventDispatcher.HeroKilled += HeroKilled;
		}

		protected override void RemoveEffect()
		{
			activeCampaign.EventDispatcher.MonsterKilled -= MonsterKilled;
			activeCampaign.EventDispatcher.HeroKilled -= HeroKilled;
			rechargeTimer.Stop();
		}

		private void MonsterKilled(ActiveCampaignData e, MonsterDef def, Monster.MonsterDamageType damageType)
		{
			Death();
		}

		private void HeroKilled(ActiveCampaignData e, Hero hero)
		{
			Death();
		}

		private void Death()
		{
			if (maxCharges > 0 && charges <= 0)
			{
				return;
			}
			if (Utils.RandomDouble() >= chance)
			{
				return;
			}

			List<Monster> targets = controller.Area.ActiveMonsters.Where(monster => !monster.Transitioning).ToList();
			if (targets.Count == 0)
			{
				return;
			}

			if (maxCharges > 0)
			{
				charges--;
				if (!rechargeTimer.Active)
				{
					rechargeTimer.Start(cooldown, Recharge, true);
				}
			}

			FireStorm storm = new FireStorm();
			storms.Add(storm);
			storm.OnDone = StormDone;
			// FireStorm takes the share of maximum health in percent.
			storm.Init(controller, targets, amount * 100);
		}

		private void Recharge()
		{
			charges++;
			if (charges >= maxCharges)
			{
				charges = maxCharges;
				rechargeTimer.Stop();
			}
		}

		private void StormDone(FireStorm storm)
		{
			storms.Remove(storm);
		}
	}
}
