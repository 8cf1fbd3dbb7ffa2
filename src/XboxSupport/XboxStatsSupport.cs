/*
 * Exposes a single lazily created shared instance, built under a lock with a double null check,
 * with calls to set or remove a user id, update a named numeric stat and flush data.
 */
using UnityEngine;

namespace XboxSupport
{
	public class XboxStatsSupport
	{
		private static volatile XboxStatsSupport _instance;
		private static object _lock = new object();
		
		private XboxStatsSupport()
		{ }
		
		public static XboxStatsSupport Instance
		{
			get
			{
				if(_instance == null)
				{
					lock(_lock)
					{
						if(_instance == null)
						{
							_instance = new XboxStatsSupport();
						}
					}
				}
				
				return _instance;
			}
		}
		
		
		public void SetUser(int userId)
		{
		}
		
		public void RemoveUser()
		{
		}
		
		public void FlushData()
		{
		}
		
		public void UpdateStat(string name, double value)
		{
		}
		
	}
}
