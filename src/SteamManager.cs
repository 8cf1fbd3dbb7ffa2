/*
 * Exposes an initialization flag through a lazily created instance. When s_instance is null,
 * reading Initialized creates a new SteamManager GameObject and returns that component's flag,
 * which starts false.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    

    private static SteamManager Instance {
        get {
            if (s_instance == null)
            {
                return new GameObject("SteamManager").AddComponent<SteamManager>();
            }
            else
            {
                return s_instance;
            }
        }
    }

    private static SteamManager s_instance;

    private static bool s_EverInialized;

    private bool m_bInitialized = false;

    public static bool Initialized {
        get {
            return SteamManager.Instance.m_bInitialized;
        }
    }

    private void Awake() {
    }

    private void OnEnable() {
    }
}
