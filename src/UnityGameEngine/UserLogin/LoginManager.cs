/*
 * Singleton that holds the current GameUser and raises LogginChanged once that user is ready. A
 * user not yet Loaded is asked to LoadFromPlatform with UserLoaded as its callback, while a loaded
 * or null user fires the event at once.
 */
using System;
using UnityGameEngine.Core;

namespace UnityGameEngine.UserLogin
{
	public class LoginManager
	{	
		private static volatile LoginManager _instance;
		private GameUser g;
		private static object _lock = new object();
		
		public delegate void EventHandler(GameUser e);
		
		public event EventHandler LogginChanged;
		
		private LoginManager ()
		{
		}
		
		public static LoginManager Instance
		{
			get{
				if (_instance == null)
	            {
					lock (_lock)
	                	if (_instance == null)
							_instance = new LoginManager();
			    }
	            return _instance;
			}
		}
		
		public GameUser LoggedInUser {
			get { return g; }
			set { SetLoggedInUser(value); }
		}
		
		public void SetLoggedInUser(GameUser g)
		{
			this.g = g;
			if(g != null && !g.Loaded)
			{
				// The event waits until the user runs the callback; for a base GameUser that
				// happens only in UserDataLoaded.
				g.LoadFromPlatform(UserLoaded);
			}
			else
			{
				UserLoaded();
			}
		}
		
		public void UserLoaded()
		{
			if(LogginChanged != null)
			{
				// Passes whatever user is current now, which may be a later one if LoggedInUser
				// was set again before loading finished.
				LogginChanged(this.g);
			}
		}
	}
}
