using System.Collections.Generic;
using CrusadersGame.GameScreen;

namespace CrusadersGame.User
{
	/// <summary>
	/// Base of every part of the user's data. UserData hands each handler the user details on
	/// load, asks it for its part of every save and passes on the game's life cycle (setup,
	/// active game start and reset, UI ready, frame updates). Every step does nothing unless a
	/// handler overrides it.
	/// </summary>
	public abstract class UserDataHandler
	{
		protected UserData parentUser;

		public UserDataHandler(UserData parentUser)
		{
			this.parentUser = parentUser;
		}

		/// <summary>
		/// Reads this handler's part of the user details.
		/// </summary>
		public virtual void ReadData(Dictionary<string, object> data)
		{
		}

		/// <summary>
		/// As ReadData, for handlers that need the time the details were read at. By default the
		/// time is not used.
		/// </summary>
		public virtual void ReadData(Dictionary<string, object> data, uint referenceTime)
		{
			ReadData(data);
		}

		/// <summary>
		/// Runs once, after the first user details were read.
		/// </summary>
		public virtual void Setup()
		{
		}

		/// <summary>
		/// The game controller is running: add effects and listeners.
		/// </summary>
		public virtual void InitActive(CrusadersGameController controller)
		{
		}

		/// <summary>
		/// The game controller goes away: undo what InitActive did.
		/// </summary>
		public virtual void ResetActive(CrusadersGameController controller)
		{
		}

		/// <summary>
		/// Forgets the data read, before the user is read again.
		/// </summary>
		public virtual void ResetData()
		{
		}

		public virtual void UIInitialized()
		{
		}

		/// <summary>
		/// Adds this handler's part of a save; includeAllData asks for everything rather than what
		/// changed since the last save.
		/// </summary>
		public virtual void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
		{
		}

		/// <summary>
		/// A save went through, with the server's reply.
		/// </summary>
		public virtual void SaveFinished(Dictionary<string, object> details)
		{
		}

		public virtual void Update(float timeElapsed, bool isPaused)
		{
		}
	}
}
