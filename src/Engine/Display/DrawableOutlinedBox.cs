namespace Engine.Display
{
	/// <summary>
	/// A box drawn as an outline around a fill (the shop dialog's garnish).
	/// </summary>
	public class DrawableOutlinedBox : Drawable
	{
		public DrawableOutlinedBox()
		{
		}
	}
}
