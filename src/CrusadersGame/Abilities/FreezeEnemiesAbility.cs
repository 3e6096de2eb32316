/*
 * Pauses every monster on screen and resumes the same monsters when the timer ends. The frozen
 * list links Execute to Finished, so monsters that spawn later are never paused.
 */
namespace CrusadersGame.Abilities
{
	using System.Collections.Generic;
	using System.Linq;
	using CrusadersGame.GameScreen;
	using Engine.Utilities;

	/// <summary>
	/// "freeze_enemies": the monsters on screen stop where they are for the ability's duration.
	/// </summary>
	public class FreezeEnemiesAbility : Ability
	{
		private List<Monster> frozen = new List<Monster>();
		private SimpleTimer timer = new SimpleTimer();

		public override bool Execute(CrusadersGameController controller)
		{
			// ToList takes a snapshot, so changes to ActiveMonsters cannot alter which monsters
			// Finished resumes.
			frozen.AddRange(controller.Area.ActiveMonsters.ToList());
			foreach (Monster monster in frozen)
			{
				monster.Pause();
			}

			float duration = Duration;
			if (duration > 0)
			{
				timer.Start(duration, Finished);
			}
			else
			{
				// With no duration, the monsters resume at once, but Done still fires.
				Finished();
			}
			return true;
		}

		private void Finished()
		{
			timer.Stop();
			foreach (Monster monster in frozen)
			{
				monster.Resume();
			}
			frozen.Clear();
			Done();
		}
	}
}
