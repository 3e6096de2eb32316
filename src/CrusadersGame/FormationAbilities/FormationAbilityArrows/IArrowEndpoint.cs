using Engine.Utilities;
using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// Something a formation ability arrow can start or end at: a formation slot or an effect
	/// bubble.
	/// </summary>
	public interface IArrowEndpoint
	{
		VectorD GetSourceLocationGlobal();

		VectorD GetTargetLocationGlobal();

		/// <summary>
		/// The formation slot at this end of the arrow, or null.
		/// </summary>
		FormationSlot GetAsSlot();
	}
}
