using System;
using System.Collections.Generic;
using UnityEngine;

public class PermissionsPluginInterface : MonoBehaviour
{
    private AndroidJavaClass pluginClass = null;
    private AndroidJavaObject instance = null;
    private bool requiresRuntimePermissions = false;

    public static readonly string Permission_READ_PHONE_STATE = "android.permission.READ_PHONE_STATE";

    public static readonly string Permission_WRITE_EXTERNAL_STORAGE = "android.permission.WRITE_EXTERNAL_STORAGE";

    private static readonly int GRANTED = 0;
    private static readonly int DENIED = -1;

    public bool RequiresRuntimePermissions {
        get {
            return requiresRuntimePermissions;
        }
    }

    // Keeps track of the next unique code for PermissionRequests
    private int nextId = 0;

    // Maps request code to the information for that request.
    private Dictionary<int, RequestInfo> requests = new Dictionary<int, RequestInfo>();

    // Callback for the result of a permission request,
    // returns a list of the permissions in the order that they were passed to the original request
    // and whether or not each of those permissions were accepted.
    public delegate void PermissionCallback(List<PermissionsResult> results);

    public struct PermissionsResult {
        public string Permission;
        public bool Granted;
    }

    private struct RequestInfo {
        public string[] Permissions;
        public PermissionCallback Callback;
    }

    /// <summary>
    /// If any step throws, instance stays null. HasPermission then returns false,
    /// ShouldShowExplanation returns true, and RequestPermissions returns without invoking the
    /// callback.
    /// </summary>
    void Awake() {
        try {
            pluginClass = new AndroidJavaClass("com.privaren.permissions.PermissionsHelper");
            Debug.Log("Permissions: setting up Android object " + name);
            // The GameObject name is handed to the plugin together with the init call.
            pluginClass.CallStatic("initPermissions", name);
            this.requiresRuntimePermissions = pluginClass.CallStatic<bool>("requiresRuntimePermissions");
            instance = pluginClass.GetStatic<AndroidJavaObject>("instance");
        } catch (Exception e) {
            Debug.Log("Permissions: Error setting up permissions: " + e.ToString() + "\n" + e.StackTrace);
        }
    }



    /// <summary>
    /// Checks whether the user has allowed this activity the permission given already
    /// </summary>
    /// <returns><c>true</c>, if the permission is allowed, <c>false</c> otherwise.</returns>
    /// <param name="permission">Permission for one of the values at https://developer.android.com/reference/android/Manifest.permission.html </param>
    public bool HasPermission(string permission) {
        if (instance == null) {
            return false;
        }
        try {
            return instance.Call<bool>("hasPermission", permission);
        } catch (Exception e) {
            Debug.Log("Permissions: Error in hasPermissions: " + e.ToString() + "\n" + e.StackTrace);
        }
        return false;
    }

    /// <summary>
    /// Find out if you should show an in game explanation/justification for requesting a permission.
    /// </summary>
    /// <returns><c>true</c>, if an explanation should be displayed, <c>false</c> otherwise.</returns>
    /// <param name="permission">Permission.</param>
    public bool ShouldShowExplanation(string permission) {
        if (instance == null) {
            return true;
        }
        try {
            return instance.Call<bool>("shouldShowExplanation", permission);
        } catch (Exception e) {
            Debug.Log("Permissions: Error in shouldShowExplanation: " + e.ToString() + "\n" + e.StackTrace);
        }

        return true;
    }

    /// <summary>
    /// Requests the permissions needed.
    /// </summary>
    /// <param name="permissions">Permissions. These should generally be one of the values at https://developer.android.com/reference/android/Manifest.permission.html </param>
    public void RequestPermissions(string[] permissions, PermissionCallback callback) {
        // When no plugin is present, the callback is never called.
        if (instance == null) {
            return;
        }

        // Determine the request code to use
        int requestCode = nextId++;

        // Store information about the request
        RequestInfo requestInfo = new RequestInfo() {
            Permissions = permissions,
            Callback = callback
        };
        // The request is stored before the Android call, so FailRequest can find it if that call
        // throws.
        requests[requestCode] = requestInfo;

        // Send the request on to Android
        try {
            instance.Call("requestPermissions", requestCode, permissions);
        } catch (Exception e) {
            Debug.Log("Permissions: Error setting up permissions: " + e.ToString() + "\n" + e.StackTrace);
            FailRequest(requestCode);
        }
    }

    /// <summary>
    /// Reports every requested permission as denied, in the order given. Unknown codes are ignored.
    /// </summary>
    private void FailRequest(int code) {
        if (requests.ContainsKey(code)) {
            // fail all requests
            List<PermissionsResult> results = new List<PermissionsResult>();
            RequestInfo info = requests[code];
            foreach (string permission in info.Permissions) {
                results.Add(new PermissionsResult() {
                    Permission = permission,
                    Granted = false
                });
            }
            CallCallback(code, results);
        }
    }

    /// <summary>
    /// Calls the callback for the given permissions request and removes the request information
    /// </summary>
    /// <param name="code">Code.</param>
    /// <param name="results">Results.</param>
    private void CallCallback(int code, List<PermissionsResult> results) {
        if (requests.ContainsKey(code)) {
            PermissionCallback callback = requests[code].Callback;
            // The entry is removed before invoking, so each callback runs at most once. A callback
            // may safely start a new request.
            requests.Remove(code);

            if (callback != null) {
                callback(results);
            }
        }
    }

    /// <summary>
    /// Handles the plugin's result string for a pending request code.
    /// </summary>
    public void PermissionsCallback(string result) {

        int? code = null;
        bool success = false;
        try {
            // Parse result
            // This is a '|'-delimited string with the elements:
            //  - The request code (as passed into RequestPermissions)
            //  - The result of the first permission in the array (as passed into RequestPermissions)
            //  - 0 if granted, -1 if denied
            //  - The result of the second permission in the array (as passed into RequestPermissions)
            //  - 0 if granted, -1 if denied
            //  - Etc.
            Debug.Log("Permissions: result: " + result);
            String[] parts = result.Split('|');
            if (parts.Length > 0) {
                // If this parse throws, code stays null and the request stays pending with no
                // callback.
                code = int.Parse(parts[0]);
                if (requests.ContainsKey(code.Value)) {
                    // Make sure everything is how we added it to the request
                    RequestInfo request = requests[code.Value];
                    // The string needs one code plus a name/result pair per permission. Two
                    // permissions need 5 parts: "3|a|0|b|-1" grants a and denies b.
                    if (parts.Length == request.Permissions.Length * 2 + 1) {
                        List<PermissionsResult> results = new List<PermissionsResult>();
                        for (int i = 1; i < parts.Length; i += 2) {
                            // Permission names come from the result string, not from the stored
                            // request.
                            string permission = parts[i];
                            // Any value other than GRANTED (0) counts as denied.
                            bool grant = int.Parse(parts[i+1]) == GRANTED;
                        
                            results.Add(new PermissionsResult() {
                                Permission = permission,
                                Granted = grant
                            });
                        }

                        success = true;

                        CallCallback(code.Value, results);
                    }
                }
            }
        } catch (Exception e) {
            Debug.Log("Permissions: Error in permissions callback: " + e.ToString() + "\n" + e.StackTrace);
        }

        // A known code with a wrong part count or a parse failure is reported as all denied.
        if (code.HasValue && requests.ContainsKey(code.Value) && !success) {
            // Indicate they failed
            FailRequest(code.Value);
        }
    }

    /// <summary>
    /// The plugin returns the id at index 0 and a log line at index 1. Without the plugin, or on
    /// error, the Unity device identifier is used.
    /// </summary>
    public string GetAndroidUniqueId() {
        if (pluginClass != null) {
            try {
                // Write to log first in case it fails somewhere along the getting of the id
                string[] idResults = pluginClass.CallStatic<string[]>("getAndroidUniqueId");
                Debug.Log("Permissions: getAndroidUniqueId log: " + idResults[1]);
                Debug.Log("Permissions: getAndroidUniqueId id: " + idResults[0]);
                Debug.Log("Permissions: SystemInfo.deviceUniqueIdentifier: " + SystemInfo.deviceUniqueIdentifier);
                return idResults[0];
            } catch (Exception e) {
                Debug.Log("Permissions: Error in getAndroidUniqueId: " + e.ToString() + "\n" + e.StackTrace);
            }
        }

        return SystemInfo.deviceUniqueIdentifier;
    }
}
