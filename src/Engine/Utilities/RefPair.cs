using System.Collections.Generic;

namespace Engine.Utilities
{
	/// <summary>
	/// Two values held together by reference, so it can be null (no value read). Two pairs with
	/// equal parts are equal, so a pair can key a dictionary.
	/// </summary>
	public class RefPair<T1, T2>
	{
		public T1 First;
		public T2 Second;

		public RefPair(T1 first, T2 second)
		{
			First = first;
			Second = second;
		}

		public override bool Equals(object obj)
		{
			RefPair<T1, T2> other = obj as RefPair<T1, T2>;
			return other != null
				&& EqualityComparer<T1>.Default.Equals(First, other.First)
				&& EqualityComparer<T2>.Default.Equals(Second, other.Second);
		}

		public override int GetHashCode()
		{
			int first = First == null ? 0 : First.GetHashCode();
			int second = Second == null ? 0 : Second.GetHashCode();
			return first * 31 + second;
		}
	}
}
