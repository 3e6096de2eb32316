using System.Net.NetworkInformation;

namespace Engine.Utilities
{
	public static class InternetConnection
	{
		/// <summary>
		/// True when the device has a network connection up; it says nothing of whether the
		/// server answers.
		/// </summary>
		public static bool ConnectionAvailable()
		{
			return NetworkInterface.GetIsNetworkAvailable();
		}
	}
}
