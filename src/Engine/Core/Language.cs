namespace Engine.Core
{
	/// <summary>
	/// The language the game starts in; the value is what GameSettings.LanguageID holds and what
	/// the server is sent as language_id. The others are the definitions' language defines.
	/// </summary>
	public enum Language
	{
		English = 1
	}
}
