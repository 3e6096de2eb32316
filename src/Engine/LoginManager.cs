/*
 * Holds the single logged-in GameUser and raises LogginChanged once that user is ready. Setting a
 * user that is not yet loaded starts its platform load with UserLoaded as the callback; a null or
 * already loaded user raises the event immediately.
 */
using UnityEngine;

namespace Engine
{
	namespace UserLogin
	{
		public class LoginManager
		{
			public delegate void EventHandler(GameUser e);
		
		 	public event EventHandler LogginChanged;

			private static volatile LoginManager _instance;
    		private static object _lock = new object();
			
			GameUser g;
			
			private LoginManager()
			{
			}
			
		    public static LoginManager Instance 
			{
				get 
				{
		      		if (_instance == null) {
		          		lock(_lock) {
		            	if (_instance == null)
		              		_instance = new LoginManager();
		          		}
		      		}

		      		return _instance;
		    	}
		  	}
			
			public GameUser LoggedInUser
			{
				get
				{
					return g;
				}
				set
				{
					SetLoggedInUser(value);
				}
			}
			
			/// <summary>
			/// The field is assigned before loading starts, so handlers receive this user. A user
			/// whose load never invokes its callback never raises the event.
			/// </summary>
			public void SetLoggedInUser(GameUser g)
			{
				this.g = g;
				
				if (g != null)
				{
					if(this.g.Loaded == false)
					{
						this.g.LoadFromPlatform(UserLoaded);
					} else {
						UserLoaded();	
					}
				} else {
					UserLoaded();	
				}
				
			}
			
			/// <summary>
			/// Does nothing when no handler is subscribed.
			/// </summary>
			public void UserLoaded()
			{
				if(LogginChanged != null)
				{
					LogginChanged(g);
				}
			}
		}
	}
}
