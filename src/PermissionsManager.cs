using UnityEngine;

/// <summary>
/// Holds the one PermissionsPluginInterface. The plugin answers by the name of its GameObject, so it
/// sits on a GameObject of its own, made at first use.
/// </summary>
public static class PermissionsManager
{
    private static PermissionsPluginInterface instance;

    public static PermissionsPluginInterface Instance {
        get {
            if (instance == null) {
                instance = new GameObject("PermissionsManager").AddComponent<PermissionsPluginInterface>();
            }
            return instance;
        }
    }
}
