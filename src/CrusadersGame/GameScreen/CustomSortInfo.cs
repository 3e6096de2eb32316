namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Put in a Drawable's UserData to give it a fixed depth in the formation's custom sorting.
	/// </summary>
	public class CustomSortInfo
	{
		public double SortValue;
	}
}
