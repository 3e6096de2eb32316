namespace Engine.Display
{
	/// <summary>
	/// What a DrawableButton calls when it is clicked.
	/// </summary>
	public delegate void ButtonCallback();
}
