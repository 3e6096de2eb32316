using System.Collections.Generic;

namespace Engine.Network
{
	/// <summary>
	/// Gets a server reply parsed from JSON, or null when the call failed.
	/// </summary>
	public delegate void RequestResponse(Dictionary<string, object> response);
}
