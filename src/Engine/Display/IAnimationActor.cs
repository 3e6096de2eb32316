namespace Engine.Display
{
	/// <summary>
	/// Anything whose position, scale and rotation can be animated: a Drawable, or an Animation
	/// offset that AnimationController adds onto one.
	/// </summary>
	public interface IAnimationActor
	{
		float X { get; set; }
		float Y { get; set; }
		float ScaleX { get; set; }
		float ScaleY { get; set; }
		float Rotation { get; set; }
	}
}
