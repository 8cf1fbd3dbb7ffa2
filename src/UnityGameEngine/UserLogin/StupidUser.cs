/*
 * GameUser that needs no platform data: LoadFromPlatform marks it Loaded and runs the callback at
 * once.
 */
using System;
using UnityGameEngine.Utilities;
using UnityGameEngine.Network;
using UnityGameEngine.Core;
using UnityGameEngine;

using UnityEngine;

namespace UnityGameEngine.UserLogin
{	
	public class StupidUser : GameUser
    {
		public StupidUser()
        {
		}
		
		public override void LoadFromPlatform(Action callback)
		{
			Loaded = true;
			if(callback != null)
			    callback();
		}
	}
}
