namespace Engine.Utilities
{
	/// <summary>
	/// Two values held together by value; it is never null. RefPair is the reference form.
	/// </summary>
	public struct Pair<T1, T2>
	{
		public T1 First;
		public T2 Second;

		public Pair(T1 first, T2 second)
		{
			First = first;
			Second = second;
		}
	}
}
