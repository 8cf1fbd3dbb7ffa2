/*
 * Holds a window's chat-clickable drawables, its deregister-on-click flag and close callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;

public class TwitchPlaysInstrumentedWindow
{

    public List<Drawable> TwitchButtons = new List<Drawable>();
    public bool DeregisterOnClick;
    public Action OnClose;
}
