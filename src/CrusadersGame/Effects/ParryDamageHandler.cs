/*
 * Registers itself as a parry on a formation slot and starts a timed parry whenever the slot comes
 * under attack while none is running, checking on add and on each attacker change. With a
 * MaxTimeInfo, each parry is trimmed to the budget left, and a spent budget starts a cooldown that
 * refills it. Remove stops both timers and resets all state.
 */
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "parry_damage": each time the hero in the slot comes under attack it parries all damage for
	/// the given time. With a MaxTimeInfo, parrying stops once it has lasted MaxTime seconds in
	/// all, and comes back after Cooldown seconds.
	/// </summary>
	public class ParryDamageHandler : ActiveEffectHandler
	{
		public class MaxTimeInfo
		{
			public float MaxTime;
			public float Cooldown;
		}

		private FormationSlot slot;
		private float time;
		private MaxTimeInfo maxInfo;
		private float usedTime;
		private bool coolingDown;
		private SimpleTimer parryTimer = new SimpleTimer();
		private SimpleTimer cooldownTimer = new SimpleTimer();

		public bool ParryActive { get; private set; }

		public void Init(FormationSlot slot, float time, MaxTimeInfo maxInfo)
		{
			this.slot = slot;
			this.time = time;
			this.maxInfo = maxInfo;
		}

		protected override void AddEffect()
		{
			slot.AddParry(this);
			slot.OnAttackingMonstersChanged += AttackersChanged;
			if (slot.IsUnderAttack)
			{
				StartParry();
			}
		}

		protected override void RemoveEffect()
		{
			slot.RemoveParry(this);
			slot.OnAttackingMonstersChanged -= AttackersChanged;
			parryTimer.Stop();
			cooldownTimer.Stop();
			ParryActive = false;
			coolingDown = false;
			// Resetting here means a handler added again starts with the full MaxTime budget and
			// no pending cooldown.
			usedTime = 0;
		}

		private void AttackersChanged(FormationSlot changedSlot, FormationSlot.AttackingMonsterChangeType type)
		{
			// A running parry is never restarted or extended by further attacker changes.
			if (slot.IsUnderAttack && !ParryActive)
			{
				StartParry();
			}
		}

		private void StartParry()
		{
			if (coolingDown)
			{
				return;
			}

			float parryTime = time;
			if (maxInfo != null)
			{
				// With time 3 and MaxTime 5, the first parry lasts 3, the second min(3, 2) = 2,
				// and EndParry then starts the cooldown.
				parryTime = System.Math.Min(time, maxInfo.MaxTime - usedTime);
			}
			if (parryTime <= 0)
			{
				return;
			}

			ParryActive = true;
			// The whole parry is charged when it starts, not as it elapses.
			usedTime += parryTime;
			parryTimer.Start(parryTime, EndParry);
		}

		private void EndParry()
		{
			ParryActive = false;
			if (maxInfo != null && usedTime >= maxInfo.MaxTime)
			{
				coolingDown = true;
				cooldownTimer.Start(maxInfo.Cooldown, CooldownDone);
			}
		}

		private void CooldownDone()
		{
			coolingDown = false;
			usedTime = 0;
			if (slot.IsUnderAttack)
			{
				StartParry();
			}
		}
	}
}
