namespace Engine.Display
{
	/// <summary>
	/// Loads the sprite sheets shipped with the game (loading screen, UI, icons). They are stored
	/// in the same cache format as the downloaded clips.
	/// </summary>
	internal class SpriteSheetLoader : CachedClipLoader
	{
	}
}
