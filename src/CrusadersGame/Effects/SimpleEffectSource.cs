namespace CrusadersGame.Effects
{
	/// <summary>
	/// A named source for effects that come from no game object (XP, idols, Storm Rider, ...).
	/// The name is also the effect's pool name.
	/// </summary>
	public class SimpleEffectSource : IEffectSource
	{
		public SimpleEffectSource(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
