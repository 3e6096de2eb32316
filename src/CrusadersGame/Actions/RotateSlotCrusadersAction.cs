namespace CrusadersGame.Actions
{
	using System.Collections.Generic;
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Moves the heroes of the listed slots one place on: the hero of the first slot goes to the
	/// second, ..., and the hero of the last slot to the first.
	/// </summary>
	public class RotateSlotCrusadersAction : GameAction
	{
		private List<int> slotIDs;

		public RotateSlotCrusadersAction(List<int> slotIDs)
		{
			this.slotIDs = slotIDs;
		}

		/// <summary>
		/// Fewer than two slots leave nothing to rotate and fail.
		/// </summary>
		public bool Execute(CrusadersGameController controller)
		{
			if (slotIDs.Count < 2)
			{
				return false;
			}

			// Swapping the first slot with each following slot in turn carries every hero one
			// place on: for A,B,C the first swap gives B,A,C and the second C,A,B.
			FormationSlot first = controller.Formation.Slots[slotIDs[0]];
			for (int i = 1; i < slotIDs.Count; i++)
			{
				first.SwapIn(controller.Formation.Slots[slotIDs[i]]);
			}
			return true;
		}
	}
}
