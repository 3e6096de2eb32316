namespace CrusadersGame.Actions
{
	using System;
	using System.Linq;
	using CrusadersGame.Effects;
	using CrusadersGame.GameScreen;
	using CrusadersGame.GameUtils;
	using Engine.Utilities;

	/// <summary>
	/// Swaps the heroes of two formation slots. Each slot is given as a slot ID, "self" for the
	/// slot of the effect's source, or "random" for a random slot holding a hero.
	/// </summary>
	public class SwapCrusadersAction : GameAction
	{
		private IEffectSource source;
		private string firstSlot;
		private string secondSlot;

		public SwapCrusadersAction(IEffectSource source, string firstSlot, string secondSlot)
		{
			this.source = source;
			this.firstSlot = firstSlot;
			this.secondSlot = secondSlot;
		}

		/// <summary>
		/// Fails when either slot cannot be found or both name the same slot.
		/// </summary>
		public bool Execute(CrusadersGameController controller)
		{
			FormationSlot first = FindSlot(controller, firstSlot, null);
			FormationSlot second = FindSlot(controller, secondSlot, first);
			if (first == null || second == null)
			{
				return false;
			}
			return first.SwapIn(second);
		}

		private FormationSlot FindSlot(CrusadersGameController controller, string slot, FormationSlot except)
		{
			if (slot == "self")
			{
				return CrusadersObjects.GetThisAs<FormationSlot>(source);
			}

			if (slot == "random")
			{
				var filled = controller.Formation.Slots.Where(s => s.HasHero && s != except).ToList();
				if (filled.Count == 0)
				{
					return null;
				}
				return filled[(int)Math.Floor(Utils.RandomDouble() * filled.Count)];
			}

			int slotID;
			if (int.TryParse(slot, out slotID) && slotID >= 0 && slotID < controller.Formation.Slots.Count)
			{
				return controller.Formation.Slots[slotID];
			}
			return null;
		}
	}
}
