namespace Engine.Core
{
	/// <summary>
	/// The languages the game's texts come in; the value is what GameSettings.LanguageID holds
	/// and what the server is sent as language_id.
	/// </summary>
	public enum Language
	{
		English = 1,
		German = 2,
		Russian = 3,
		French = 4,
		Portuguese = 5
	}
}
