namespace Engine.Core
{
	/// <summary>
	/// A per-frame callback registered with EnterFrameManager; it gets the seconds since the last
	/// frame.
	/// </summary>
	public delegate void EnterFrameUpdate(float timeElapsed);
}
