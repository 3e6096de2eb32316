/*
 * Keeps up to count on-screen monsters each carrying its own copy of an effect, and moves copies
 * as the active set changes. Init stores the effect data, source and parent. Add subscribes to the
 * area's onscreen and offscreen events and fills the slots at once; Remove unsubscribes and takes
 * every copy off. On each event, MonstersChanged drops copies from monsters no longer active. It
 * then adds copies to randomly picked monsters until count is reached or no free monster is left.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "effect_to_random_monsters": keeps the given effect on a number of random monsters on
	/// screen; when one of them leaves, another one takes its place.
	/// </summary>
	public class ApplyEffectToRandomMonsters : ActiveEffectHandler
	{
		private Dictionary<string, object> applyEffect;
		private int count;
		private Effect parentEffect;
		private IEffectSource source;
		private IEffectOwner target;
		/// <summary>
		/// Which monster carries which copy, so each copy can be removed when its monster leaves.
		/// </summary>
		private Dictionary<Monster, Effect> effectsByMonster = new Dictionary<Monster, Effect>();

		public void Init(Dictionary<string, object> applyEffect, int count, Effect parentEffect, IEffectSource source, IEffectOwner target)
		{
			this.applyEffect = applyEffect;
			this.count = count;
			this.parentEffect = parentEffect;
			this.source = source;
			this.target = target;
		}

		protected override void AddEffect()
		{
			controller.Area.OnMonsterOnscreen += MonstersChanged;
			controller.Area.OnMonsterOffscreen += MonstersChanged;
			MonstersChanged();
		}

		protected override void RemoveEffect()
		{
			controller.Area.OnMonsterOnscreen -= MonstersChanged;
			controller.Area.OnMonsterOffscreen -= MonstersChanged;
			foreach (Effect effect in effectsByMonster.Values)
			{
				activeCampaign.RemoveEffect(effect);
			}
			effectsByMonster.Clear();
		}

		private void MonstersChanged()
		{
			List<Monster> active = controller.Area.ActiveMonsters.ToList();

			// ToList copies the keys first, because entries are removed from the dictionary inside
			// the loop.
			foreach (Monster gone in effectsByMonster.Keys.Where(monster => !active.Contains(monster)).ToList())
			{
				activeCampaign.RemoveEffect(effectsByMonster[gone]);
				effectsByMonster.Remove(gone);
			}

			// Monsters in transition or already holding a copy are not candidates. With count 3,
			// one copy kept and two free monsters, needed is min(2, 2) = 2.
			int available = active.Count(monster => !monster.Transitioning && !effectsByMonster.ContainsKey(monster));
			int needed = System.Math.Min(count - effectsByMonster.Count, available);
			if (needed <= 0)
			{
				return;
			}

			List<Monster> picked = controller.Area.GetRandomActiveMonsters(needed, false, effectsByMonster.Keys.ToList());
			// A null pick means nothing is added on this event.
			if (picked == null)
			{
				return;
			}
			foreach (Monster monster in picked)
			{
				Effect effect = new Effect(source, null, applyEffect);
				// Each copy takes its bubble source from the parent effect.
				effect.BubbleSource = parentEffect.BubbleSource;
				activeCampaign.AddEffect(effect, monster);
				effectsByMonster[monster] = effect;
			}
			// Display values are refreshed only when copies were added.
			activeCampaign.DisplayValuesUpdated(true, false);
		}
	}
}
