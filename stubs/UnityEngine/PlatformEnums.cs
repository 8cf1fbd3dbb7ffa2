// Part of the stand-in for the Unity engine: the platform the player runs on and the system language.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        IPhonePlayer,
        Android,
        XboxOne,
    }

    public enum SystemLanguage
    {
        English,
        French,
        German,
        Portuguese,
        Russian,
        Spanish,
        Unknown,
    }
}
