using Engine.Display;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// Holder for shaped drawables (arrows, circles) drawn together on one layer. Components are
	/// its children while they are added.
	/// </summary>
	public class OutlinedShapedContainerDrawable : Drawable
	{
		public void AddComponent(Drawable component)
		{
			addChild(component);
		}

		public void RemoveComponent(Drawable component)
		{
			removeChild(component);
		}
	}
}
