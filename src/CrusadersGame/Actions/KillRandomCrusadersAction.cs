/*
 * Kills up to count random, living, non-escort heroes in one pass, picking from a list that is
 * built once.
 */
namespace CrusadersGame.Actions
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using CrusadersGame.GameScreen;
	using Engine.Utilities;

	/// <summary>
	/// Kills the given number of random living crusaders in the formation; escorts are spared.
	/// </summary>
	public class KillRandomCrusadersAction : GameAction
	{
		private int count;

		public KillRandomCrusadersAction(int count)
		{
			this.count = count;
		}

		public bool Execute(CrusadersGameController controller)
		{
			List<FormationSlot> living = controller.Formation.Slots.Where(slot => slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive).ToList();

			for (int i = 0; i < count && living.Count > 0; i++)
			{
				// For example, a roll of 0.7 with 3 living heroes gives index 2.
				int index = (int)Math.Floor(Utils.RandomDouble() * living.Count);
				living[index].KillHero();
				// Removing the hero stops it from being picked twice. The loop stops once the list
				// is empty, so a count above the number of living heroes kills them all.
				living.RemoveAt(index);
			}

			controller.ActiveCampaignData.DisplayValuesUpdated(true);
			return true;
		}
	}
}
