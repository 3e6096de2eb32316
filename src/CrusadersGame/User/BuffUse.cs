namespace CrusadersGame.User
{
	/// <summary>
	/// One use of an inventory buff, kept until the next save reports it to the server.
	/// </summary>
	public class BuffUse
	{
		public int ID;
		public int buffID;
	}
}
