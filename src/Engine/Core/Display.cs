namespace Engine.Core
{
	using System;

	/// <summary>
	/// What kind of screen the game runs on, worked out once from its size in pixels and its dots
	/// per inch. An unknown density (0) counts as a normal desktop screen.
	/// </summary>
	public static class Display
	{
		public static bool HighDensityDisplay;
		public static bool Tablet;

		/// <summary>
		/// 200 dpi and up is high density; a diagonal of 7 inches and up is a tablet.
		/// </summary>
		public static void Init(int pixelWidth, int pixelHeight, float dpi)
		{
			if (dpi <= 0)
			{
				HighDensityDisplay = false;
				Tablet = false;
				return;
			}

			HighDensityDisplay = dpi >= 200;
			double diagonalInches = Math.Sqrt((double)pixelWidth * pixelWidth + (double)pixelHeight * pixelHeight) / dpi;
			Tablet = diagonalInches >= 7;
		}
	}
}
