/*
 * A user needing no platform: loading marks it loaded and calls any non-null callback at once.
 */
namespace Engine
{
	namespace UserLogin
	{
		public class StupidUser : GameUser
		{
			public StupidUser() : base() 
			{
				
			}
			
			public override void LoadFromPlatform(System.Action callback)
			{
				Loaded = true;
				
				if(callback != null)
				{
					callback();
				}
			}
		}
	}
}
