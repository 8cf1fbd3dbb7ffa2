// Part of the stand-in for the Unity engine: the social platform, where nobody is signed in.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
    public interface IAchievement { }

    public interface ILocalUser
    {
        string id { get; }
        string userName { get; }
        void Authenticate(Action<bool> callback);
    }
}

namespace UnityEngine
{
    public static class Social
    {
        class NoUser : ILocalUser
        {
            public string id => "0";
            public string userName => "";
            /// <summary>
            /// Sign-in always fails here, while Unity's built-in local platform reports success to
            /// the callback.
            /// </summary>
            public void Authenticate(Action<bool> callback) => callback(false);
        }

        public static ILocalUser localUser { get; } = new NoUser();

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) => callback(false);
        public static void ReportScore(long score, string board, Action<bool> callback) => callback(false);
    }
}
