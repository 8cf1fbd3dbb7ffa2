/*
 * Provides one lazily created MobileNotificationsManager; Init, ScheduleGoldNotification and
 * CleariOSNotificationCount have empty bodies, so calling them has no effect.
 */
using System;
using UnityEngine;
using Prime31;

namespace CrusadersGame
{
    public class MobileNotificationsManager
    {
        private static volatile MobileNotificationsManager _instance;
        private static System.Object _lock;
        static MobileNotificationsManager()
        {
            _lock = new System.Object();
        }

        private MobileNotificationsManager()
        {

        }


        public static MobileNotificationsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Double-checked locking: the volatile field and the second null test under
                    // the lock ensure only one instance is created even if threads race on first
                    // access.
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new MobileNotificationsManager();
                        }
                    }
                }

                return _instance;
            }
        }

        public void Init()
        {

        }

        public void ScheduleGoldNotification(double timeSeconds)
        {

        }

        public void CleariOSNotificationCount()
        {

        }

    }
}
