using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// Decides which formation ability arrows are shown. The formation hands it the arrow
	/// container in Setup, calls Update every frame while it shows the arrows, and Clear when it
	/// stops.
	/// </summary>
	public abstract class ArrowGenerator
	{
		protected ArrowContainer container;

		public void Setup(ArrowContainer container)
		{
			this.container = container;
			GenerateArrows();
		}

		public virtual void Update()
		{
		}

		public void Clear()
		{
			container = null;
		}

		public virtual Formation.FormationAbilityArrowsLayer GetArrowLayer()
		{
			return Formation.FormationAbilityArrowsLayer.Formation;
		}

		/// <summary>
		/// The slots at the ends of the arrows; the formation draws them above the arrows.
		/// </summary>
		public IEnumerable<FormationSlot> GetSlotsAboveArrows()
		{
			if (container == null)
			{
				return Enumerable.Empty<FormationSlot>();
			}
			return container.AllArrowPoints.Select(point => point.GetAsSlot()).Where(slot => slot != null).Distinct().ToList();
		}

		/// <summary>
		/// The screen height of the highest arrow end, where the arrows sort among the heroes.
		/// </summary>
		public int MinArrowDepth
		{
			get
			{
				if (container == null || !container.AllArrowPoints.Any())
				{
					return 0;
				}
				return (int)Math.Floor(container.AllArrowPoints.Min(point => point.GetTargetLocationGlobal().y));
			}
		}

		protected abstract void GenerateArrows();
	}
}
