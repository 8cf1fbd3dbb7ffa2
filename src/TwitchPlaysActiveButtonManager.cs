/*
 * Puts "!n" number labels on the clickable buttons of open windows and lets chat press them by
 * number. RegisterWindow takes a pooled text label for each of the window's Twitch buttons,
 * attaches it to the button and adds the window to the end of a list. ForwardClick acts only on
 * the last window in that list. RemoveWindow runs when a window closes, or after a click on a
 * window marked DeregisterOnClick. It returns the window's labels to the pool and drops the
 * window, so the window registered before it becomes the target again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

/// <summary>
/// The active clickable:labeledClickablepairs orders \n
/// are stored LIFO in "currentWindows" so every time a new window is registered
/// otherwise the pointer on currentWindows.last is sequentially shifter back
/// </summary>
public class TwitchPlaysActiveButtonManager
{
    private ObjectPool<DropShadowText> textLabels = new ObjectPool<DropShadowText>();
    private Dictionary<TwitchPlaysInstrumentedWindow, List<Pair<Drawable, Drawable>>> labeledClickables = new Dictionary<TwitchPlaysInstrumentedWindow, List<Pair<Drawable, Drawable>>>();
    private LinkedList<TwitchPlaysInstrumentedWindow> currentWindows = new LinkedList<TwitchPlaysInstrumentedWindow>();

    public void RegisterWindow(TwitchPlaysInstrumentedWindow window)
    {
        // A window that is already registered is left alone, with its labels and list position
        // kept. For a new window, any earlier OnClose handler is replaced, not added to.
        if (!labeledClickables.ContainsKey(window))
        {
            window.OnClose = () =>
            {
                this.RemoveWindow(window);
            };
            List<Pair<Drawable, Drawable>> activeButtons = new List<Pair<Drawable, Drawable>>();
            labeledClickables[window] = activeButtons;

            foreach (var drawable in window.TwitchButtons)
            {
                DropShadowText textLabel = textLabels.GetNextObject();
                Pair<Drawable, Drawable> drawablePair = new Pair<Drawable, Drawable>(textLabel, drawable);
                activeButtons.Add(drawablePair);

                // Labels are numbered from 1 in TwitchButtons order, matching the 1-based chat
                // numbers.
                textLabel.SetText("!" + (activeButtons.Count), "Tiamat26", "left");
                textLabel.MouseEnabled = false;
                Rect rect = drawable.GetBounds();
                // Centres the label across the button and lifts it by three quarters of its
                // height, so it sits over the button's top edge.
                textLabel.X = (rect.width - textLabel.TextWidth)/2;
                textLabel.Y = (-textLabel.TextHeight*3/4);
                drawable.addChild(textLabel);
            }
            // Add Window at the end of the list so ForwardClick takes precedence over the most recent window.
            currentWindows.AddLast(window);
        }
    }

    public void RemoveWindow(TwitchPlaysInstrumentedWindow window)
    {
        if (labeledClickables.ContainsKey(window))
        {
            List<Pair<Drawable, Drawable>> pairs = labeledClickables[window];
            foreach (var pair in pairs)
            {
                var textLabel = pair.First;
                textLabel.RemoveFromParent();
                textLabels.ReturnObject((DropShadowText) textLabel);
            }
            pairs.Clear();

            labeledClickables.Remove(window);
            currentWindows.Remove(window);
        }
    }

    public void ForwardClick(int index)
    {
        if (currentWindows.Count > 0)
        {
            TwitchPlaysInstrumentedWindow window = currentWindows.Last.Value;
            if (labeledClickables.ContainsKey(window))
            {
                List<Pair<Drawable, Drawable>> pairs = labeledClickables[window];
                // An index past this window's button count is ignored.
                if (pairs != null && pairs.Count > index)
                {
                    var drawable = pairs[index].Second;
                    // Only a drawable whose exact type is DrawableButton and that has an OnClick
                    // handler is called directly; any other drawable, including a subclass, gets a
                    // mouse-down event instead.
                    if (drawable.GetType() == typeof (DrawableButton) && ((DrawableButton) drawable).OnClick != null)
                    {
                        ((DrawableButton) drawable).OnClick();
                    }
                    else
                    {
                        drawable.Events.FireMouseDown();
                    }

                    // close window if necessary
                    if (window.DeregisterOnClick)
                    {
                        this.RemoveWindow(window);
                    }
                }
            }
        }
    }
}
