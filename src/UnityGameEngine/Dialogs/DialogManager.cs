/*
 * Keeps one shared manager that creates, reuses and tracks dialogs, places each one under a layer
 * drawable, runs per-frame updates for registered dialogs, and shows a single hover tooltip.
 * GetDialog first looks for an inactive dialog of the same type under the same parent and only
 * builds a new one by reflection when none is found. Every new dialog is appended to one list, and
 * the lookups and counts scan that list. Host code must call SetUILayer and SetOverLayer to attach
 * the two dialog layers before dialogs are shown there, and Enable hooks Update into the frame
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs.EngineStats;
using UnityGameEngine.Display;
using UnityGameEngine.Network;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
    public class DialogManager
    {
        public delegate void EventHandler();
        public delegate void EventHandler<T>(T data);
        public delegate void EventHandler<T1, T2>(T1 data1, T2 data2);

        public enum TransitionType
        {
            Shown,
            Hidden,
        }

        /// <summary>
        /// Volatile pairs with the double-checked lock in Instance, so no thread can see a
        /// reference to a manager that is not fully constructed.
        /// </summary>
        private static volatile DialogManager _instance;
        private static object _lock = new object();

        /// <summary>
        /// Both layers are built in the constructor but shown only once SetUILayer and SetOverLayer
        /// add them as children. GetTopDialog checks the over layer first.
        /// </summary>
        protected DialogLayer dialogsLayer;
        protected DialogLayer dialogsOverLayer;
        /// <summary>
        /// These stay null until their setters run. Tooltip methods add to and remove from UILayer,
        /// and GetDialog uses TutorialLayer directly as the parent for Tutorial dialogs.
        /// </summary>
        private Drawable UILayer;
        private Drawable TutorialLayer;
        private Drawable OverLayer;

        /// <summary>
        /// Dialogs registered through AddDialogToUpdate. Update drops any that are no longer active
        /// and then updates the rest.
        /// </summary>
        private List<Dialog> dialogsToUpdate = new List<Dialog>();
        private ExceptionLogDialog exceptionLogDialog;
        /// <summary>
        /// Every dialog GetDialog has ever created, in creation order. Nothing in this class
        /// removes entries, so inactive dialogs stay here to be reused.
        /// </summary>
        private List<Dialog> dialogs = new List<Dialog>();

        public enum TooltipSide
        {
            ABOVE,
            BELOW
        };

        public enum UseLayer
        {
            Dialogs,
            Tutorial,
            Over
        }

        /// <summary>
        /// One text drawable and one background are shared by all targets, so only one tooltip can
        /// be visible at a time.
        /// </summary>
        private Drawable toolTip = new Drawable();
        private Drawable toolTipBG = new Drawable();
        
        /// <summary>
        /// Maps each tooltip target to its text (First) and its placement side (Second).
        /// </summary>
        private Dictionary<Drawable, Pair<string, TooltipSide>> toolTips = new Dictionary<Drawable, Pair<string, TooltipSide>>();
        /// <summary>
        /// Full type names compared against dialog.GetType().ToString() in DismissReloadDialogs.
        /// </summary>
        List<string> reloadDismissDialogs = new List<string>() {
            "MovieGame.Dialogs.HeroInfoDialogPanel",
            "MovieGame.Dialogs.SettingsDialog"
        };

        private DialogManager()
        {
            this.dialogsLayer = new DialogLayer("DialogLayer");
            this.dialogsOverLayer = new DialogLayer("DialogOverLayer");
        }

        public static DialogManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Second check inside the lock: a thread that waited on the lock finds the
                        // instance another thread already created and does not build a second one.
                        if (_instance == null)
                            _instance = new DialogManager();
                    }
                }
                return _instance;
            }
        }

        public void HideAllActiveDialogs()
        {
            foreach (Dialog dialog in dialogs)
            {
                if (dialog.Active)
                {
                    dialog.Hide(true);
                }
            }
        }

        /// <summary>
        /// Returns the current number of active dialogs.
        /// </summary>
        public int ActiveDialogCount
        {
            get
            {
                // Counts the same dialogs as GetNumActiveDialogs.
                int count = 0;
                foreach (Dialog dialog in dialogs)
                {
                    if (dialog.Active)
                        count += 1;
                }
                return count;
            }
        }


        /// <summary>
        /// Gets the highest dialog in the dialog stack.
        /// </summary>
        public Dialog GetTopDialog()
        {
            Dialog dialog = null;
            // The over layer wins. The normal dialog layer is asked only when the over layer
            // reports no top dialog.
            if ((dialog = this.dialogsOverLayer.GetTopDialog()) == null)
            {
                dialog = this.dialogsLayer.GetTopDialog();
            }

            return dialog;
        }

        public void Enable()
        {
            // The registration is keyed on this manager, which lets Disable remove it with the
            // same key.
            EnterFrameManager.Instance.Add(this, (float timeElapsed) =>
            {
                Update(timeElapsed);
            }, false);
        }

        public void Disable()
        {
            EnterFrameManager.Instance.Remove(this);
        }

        /// <summary>
        /// Returns the UI layer of the dialogs.
        /// </summary>
        /// <returns>UI layer of the dialogs.</returns>
        public Drawable GetUILayer()
        {
            return this.UILayer;
        }

        public Drawable GetUIOverLayer()
        {
            return this.OverLayer;
        }

        public Drawable GetTutorialLayer()
        {
            return this.TutorialLayer;
        }

        public int ActiveBlockers
        {
            get
            {
                // The sum of blockers reported by both dialog layers.
                return this.dialogsLayer.ActiveBlockers + this.dialogsOverLayer.ActiveBlockers;
            }
        }

        public event EventHandler ActiveDialogsChanged;
        public void FireActiveDialogsChanged()
        {
            // The null check skips the call when nobody has subscribed. The same pattern is used
            // in each Fire method below.
            if (ActiveDialogsChanged != null)
                ActiveDialogsChanged();
        }
        
        /// <summary>
        /// Fires off an event with a dialog modifier and a transition type as the arguments.
        /// </summary>
        /// <param name="dialogModifier">Dialog modifier ToString() value (i.e. "MovieGame.Dialogs.HeroInfoDialogPanel").</param>
        /// <param name="transition">Transition type.</param>
        public event EventHandler<string, TransitionType> DialogTransitioned;
        public void FireDialogTransitioned(string dialogClassName, TransitionType transition)
        {
            if (DialogTransitioned != null)
                DialogTransitioned(dialogClassName, transition);
        }

        /// <summary>
        /// Fires off an event with the name of the dialog that was last closed.
        /// </summary>
        /// <param name="lastDialog">Dialog modifer for the last dialog that was closed.</param>
        public event EventHandler<string> DialogAvailableChanged;
        public void FireDialogAvailableChanged(string lastDialog)
        {
            if (DialogAvailableChanged != null)
                DialogAvailableChanged(lastDialog);
        }

        /// <summary>
        /// Fires off an event notifying the system when the last dialog is closed.
        /// </summary>
        public event EventHandler LastDialogWasClosed;
        public void FireLastDialogWasClosed()
        {
            if (LastDialogWasClosed != null)
                LastDialogWasClosed();
        }

        public event EventHandler<Dialog, TransitionType> DialogOpenOrClosed;
        public void FireDialogOpenOrClosed(Dialog dialog, TransitionType type)
        {
            if (DialogOpenOrClosed != null)
                DialogOpenOrClosed(dialog, type);
        }

        /// <summary>
        /// Marks the blockers as dirty (i.e. needing update;
        /// </summary>
        public void UpdateBlockers()
        {
            this.dialogsLayer.UpdateBlockers();
            this.dialogsOverLayer.UpdateBlockers();
        }

        /// <summary>
        /// Called to update the position of the active dialogs in the case the screen
        /// size has changed.
        /// </summary>
        /// <param name="width">New screen width.</param>
        /// <param name="height">New screen height.</param>
        public void ResolutionChanged(int width, int height)
        {
            this.dialogsLayer.ResolutionChanged(width, height);
            this.dialogsOverLayer.ResolutionChanged(width, height);

            // Only active dialogs are told about the new size. Pooled inactive ones keep their old
            // layout until they are used again.
            for (int i = 0; i < this.dialogs.Count; i++)
            {
                if (this.dialogs[i].Active)
                    this.dialogs[i].ResolutionChanged(width, height);
            }
        }

        /// <summary>
        /// Adds a dialog to the update pool.
        /// </summary>
        /// <param name="dialog">Dialog to add.</param>
        public void AddDialogToUpdate(Dialog dialog)
        {
            // The Contains check keeps each dialog in the list at most once, so it is updated at
            // most once per frame.
            if (!this.dialogsToUpdate.Contains(dialog))
                this.dialogsToUpdate.Add(dialog);
        }

        /// <summary>
        /// Update loop for the dialog manager.
        /// </summary>
        /// <param name="timeElapsed">Time elapsed in seconds since the last update.</param>
        public void Update(float timeElapsed)
        {
            // Returning early on an empty list means LastDialogWasClosed fires only on the frame
            // the list goes from non-empty to empty, and not again on later empty frames.
            if (this.dialogsToUpdate.Count == 0)
                return;

            int sizeBefore = this.dialogsToUpdate.Count;
            // because we are now sending these in from outside dialog manager
            // we have to check if they are still active because they could
            // have failed to remove themselves
            for (int i = 0; i < this.dialogsToUpdate.Count; i++)
            {
                if (!this.dialogsToUpdate[i].Active)
                {
                    this.dialogsToUpdate.RemoveAt(i);
                    i--;
                }
            }
            // For example, if the list held one dialog that has just gone inactive, sizeBefore is
            // 1 and the count drops to 0, so the event fires once.
            if (sizeBefore > 0 && this.dialogsToUpdate.Count == 0)
            {
                this.FireLastDialogWasClosed();
            }

            for (int i = 0; i < this.dialogsToUpdate.Count; i++)
            {
                // Active is checked again at call time, so a dialog hidden by an earlier dialog's
                // Update in this same pass is skipped.
                if (this.dialogsToUpdate[i].Active)
                    this.dialogsToUpdate[i].Update(timeElapsed);
            }
        }

        public void SetUILayer(Drawable uiLayer)
        {
            this.UILayer = uiLayer;
            this.UILayer.SetGameObjectName("UI Layer");

            // The dialog layer becomes a child of the supplied UI layer. Dialogs on the Dialogs
            // layer appear only after this call.
            this.UILayer.addChild(this.dialogsLayer);
        }

        public void SetTutorialLayer(Drawable tutorialLayer)
        {
            // No child layer is attached here. Tutorial dialogs are parented straight onto this
            // drawable.
            this.TutorialLayer = tutorialLayer;
            this.TutorialLayer.SetGameObjectName("Tutorial Layer");
        }

        public void SetOverLayer(Drawable overLayer)
        {
            this.OverLayer = overLayer;
            this.OverLayer.addChild(this.dialogsOverLayer);
            this.OverLayer.SetGameObjectName("Over Layer");
        }
        
        public IEnumerable<Dialog> ActiveDialogs
        {
            get
            {
                // Deferred LINQ query: it is evaluated on each enumeration, so it reflects the
                // Active state at that moment, not when the property was read.
                return this.dialogs.Where(d => d.Active);
            }
        }

        public void AddToolTip(Drawable target, string tooltip, TooltipSide side = TooltipSide.ABOVE)
        {
            // The show and hide handlers follow the target's mouse enter and exit. The dictionary
            // entry supplies the text and side at show time.
            target.Events.MouseEnter += ShowToolTip;
            target.Events.MouseExit += HideToolTip;

            // The indexer adds or replaces the entry, so calling this again for the same target
            // changes its text and side.
            toolTips[target] = new Pair<string, TooltipSide>(tooltip, side);
        }

        public void RemoveToolTip(Drawable target)
        {
            if (toolTips.ContainsKey(target))
                toolTips.Remove(target);

            target.Events.MouseEnter -= ShowToolTip;
            target.Events.MouseExit -= HideToolTip;

            // The shared tooltip is hidden at once, whichever target is currently showing it.
            HideToolTip(target);
        }

        public void ShowToolTip(Drawable d)
        {
            // Text used when the target has no registered tooltip.
            string tooltip = "Tool Tip";

            if (toolTips.ContainsKey(d))
                tooltip = toolTips[d].First;

            this.toolTip.SetText(tooltip, "Tiamat14", "left", 1);

            Rect r = d.ScreenRect;
            // Centres the text over the target. For a rect at x=100 with width 50 and text width
            // 40: 100 + 25 - 20 = 105.
            this.toolTip.X = r.x + r.width / 2f - this.toolTip.TextWidth/2f;

            // Unregistered targets default to ABOVE. ABOVE places the text its own height plus a
            // 2-unit gap before r.y; BELOW places it 2 units past the rect's far edge.
            if (!toolTips.ContainsKey(d) || toolTips[d].Second == TooltipSide.ABOVE)
            {
                this.toolTip.Y = r.y - this.toolTip.TextHeight - 2f;
            }
            else
            {
                this.toolTip.Y = r.y + r.height + 2f ;
            }
            
            this.toolTipBG.Alpha = 0.4f;
            this.toolTipBG.SetTint(Color.black);
            // The box is 6 units wider than the text and starts 3 units to its left, which leaves
            // 3 units of padding on each side.
            this.toolTipBG.GetSprite().SetAsBox((int)(this.toolTip.TextWidth + 6), (int)this.toolTip.TextHeight, new Color(0.0f, 0.0f, 0.0f), new Color(0.0f, 0.0f, 0.0f));
            this.toolTipBG.X = this.toolTip.X - 3;
            this.toolTipBG.Y = this.toolTip.Y;

            // Both drawables are added to the UI layer on every show and removed by HideToolTip.
            this.UILayer.addChild(this.toolTipBG);
            this.UILayer.addChild(this.toolTip);
        }

        public void HideToolTip(Drawable d)
        {
            // The argument is not used. Both shared drawables are always removed from the UI
            // layer.
            this.UILayer.removeChild(this.toolTip);
            this.UILayer.removeChild(this.toolTipBG);
        }

        public MessageBox ShowMessageBox(string message, string okText = "OK", string closeText = "Close", Action<bool> callbackFunction = null, int? width = null, int? height = null, bool overLayer = false)
        {
            // Picks the over layer when overLayer is true, otherwise the normal dialog layer, and
            // reuses an inactive MessageBox there if one exists.
            MessageBox dialog = (MessageBox)GetDialog("UnityGameEngine.Dialogs.MessageBox", overLayer ? UseLayer.Over : UseLayer.Dialogs);
            // Center runs before Show, so it uses the size the dialog has before Show applies the
            // message and any width or height.
            Center(dialog);
            dialog.Show(message, okText, closeText, callbackFunction, width, height);
            return dialog;
        }

        public LoadingTextBox ShowLoadingTextBox(string message, float delay = 0f, bool initialTransparent = false, bool alwaysTransparent = false)
        {
            // Uses the default Dialogs layer. The helpers below do the same.
            LoadingTextBox dialog = (LoadingTextBox)GetDialog("UnityGameEngine.Dialogs.LoadingTextBox");
            Center(dialog);
            dialog.Show(message, delay, initialTransparent, alwaysTransparent);
            return dialog;
        }

        public Dialog ShowDownloadingBox(string name, WebRequest request, float delay = 0f, bool initialTransparent = false, bool alwaysTransparent = false)
        {
            DownloadingBox dialog = (DownloadingBox)GetDialog("UnityGameEngine.Dialogs.DownloadingBox");
            Center(dialog);
            dialog.Show(name, request, delay, initialTransparent, alwaysTransparent, "Downloading");
            return dialog;
        }

        public Dialog ShowDownloadingBoxSubtle(string name, WebRequest request, float delay = 0f, bool initialTransparent = false, bool alwaysTransparent = false)
        {
            DownloadingBoxSubtle dialog = (DownloadingBoxSubtle)GetDialog("UnityGameEngine.Dialogs.DownloadingBoxSubtle");
            Center(dialog);
            // Only the name, request and delay are forwarded to this dialog's Show.
            dialog.Show(name, request, delay);
            return dialog;
        }

        public Dialog ShowNotification(string message, float time = 1f)
        {
            Notification dialog = (Notification)GetDialog("UnityGameEngine.Dialogs.Notification");
            Center(dialog);
            dialog.Show(message, time);
            return dialog;
        }

        public Dialog ShowUnityGameEngineStatsDialog()
        {
            // Builds the lookup name from the type itself instead of a string literal.
            UnityGameEngineStatsDialog dialog = (UnityGameEngineStatsDialog)GetDialog(typeof(UnityGameEngineStatsDialog).FullName);
            Center(dialog);
            dialog.Show();
            return dialog;
        }

        public Dialog ShowErrorBox(string message, float time = 1f)
        {
            ErrorBox dialog = (ErrorBox)GetDialog("UnityGameEngine.Dialogs.ErrorBox");
            Center(dialog);
            dialog.Show(message, time);
            return dialog;
        }

        public Dialog ShowExceptionLog(string newException)
        {
            // One exception log dialog is created and cached for the manager's lifetime.
            if (exceptionLogDialog == null)
            {
                exceptionLogDialog = (ExceptionLogDialog)GetDialog("UnityGameEngine.Dialogs.ExceptionLogDialog");
            }
            // While the log is already showing, the new exception text is not passed to Show.
            if (!exceptionLogDialog.Active)
            {
                exceptionLogDialog.Show(newException);
            }
            return exceptionLogDialog;
        }

        public T GetDialog<T>(UseLayer layer = UseLayer.Dialogs) where T : Dialog
        {
            // Looks up by the type's full name, then casts the result to T.
            return (T)GetDialog(typeof(T).FullName, layer);
        }

        public Dialog GetDialog(string className, UseLayer layer = UseLayer.Dialogs)
        {
            // Reuses an inactive dialog of the exact type under the parent chosen by layer. A new
            // one is created only when none is free.
            Dialog theDialog = GetAvailableDialog(className, false, layer);
            if (theDialog != null)
            {
                return theDialog;
            }

            Drawable parentClip = null;
            // Maps the layer choice to a parent drawable, using the same mapping as
            // GetAvailableDialog so reuse lookups match.
            switch (layer)
            {
                case UseLayer.Dialogs:
                    parentClip = this.dialogsLayer;
                    break;
                case UseLayer.Tutorial:
                    parentClip = this.TutorialLayer;
                    break;
                case UseLayer.Over:
                    parentClip = this.dialogsOverLayer;
                    break;
            }
            // Type.GetType with a name that is not assembly-qualified searches only the calling
            // assembly and the core library.
            Type type = Type.GetType(className);
            // The dialog type must have a constructor that accepts the parent drawable.
            theDialog = (Dialog)Activator.CreateInstance(type,parentClip);

            // Appended after construction so later GetAvailableDialog calls can find it.
            this.dialogs.Add(theDialog);
            return theDialog;
        }

        public int GetNumActiveDialogs()
        {
            return dialogs.Count(d => d.Active);
        }

        public List<Dialog> GetAllActiveDialogs(string className)
        {
            List<Dialog> activeDialogs = new List<Dialog>();
            // Matches the exact runtime type, so subclasses of the named type are not included.
            Type type = Type.GetType(className);
            for (int i = 0; i < this.dialogs.Count; i++)
            {
                if (this.dialogs[i].GetType() == type && this.dialogs[i].Active)
                    activeDialogs.Add(this.dialogs[i]);
            }

            return activeDialogs;
        }

        public Dialog GetActiveDialog(string className, UseLayer layer = UseLayer.Dialogs)
        {
            return GetAvailableDialog(className, true, layer);
        }

        public Dialog GetAvailableDialog(string className, bool active = false, UseLayer layer = UseLayer.Dialogs)
        {
            Drawable parentClip = null;
            switch (layer)
            {
                case UseLayer.Dialogs:
                    parentClip = this.dialogsLayer;
                    break;
                case UseLayer.Tutorial:
                    parentClip = this.TutorialLayer;
                    break;
                case UseLayer.Over:
                    parentClip = this.dialogsOverLayer;
                    break;
            }
            Type type = Type.GetType(className);
            for (int i = 0; i < this.dialogs.Count; i++)
            {
                // Returns the first match in creation order. The type, the requested Active state
                // and the parent must all match.
                if (this.dialogs[i].GetType() == type && this.dialogs[i].Active == active && this.dialogs[i].ParentClip == parentClip)
                    return this.dialogs[i];
            }

            return null;
        }

        /// <summary>
        /// Utility to center a display object (based on it's width and height properties) on the screen.
        /// </summary>
        /// <param name="clip">Clip to center.</param>
        public void Center(Drawable clip)
        {
            // Width and height are truncated to whole units before centring. With a screen width
            // of 1025 and a clip width of 300: floor(725 / 2) = 362.
            int pIntW = (int)clip.Width;
            int pIntH = (int)clip.Height;

            clip.X = (int)Math.Floor(((EngineSettings.ScreenWidth - pIntW) / 2f));
            clip.Y = (int)Math.Floor(((EngineSettings.ScreenHeight - pIntH) / 2f));
        }

        public void CenterBottom(Drawable clip, int h)
        {
            // The horizontal centre is shifted by one unit. The vertical position is set h units
            // in from the screen height.
            clip.X = (int)((EngineSettings.ScreenWidth - clip.Width) / 2) + 1;
            clip.Y = EngineSettings.ScreenHeight - h;
        }

        public void DismissReloadDialogs()
        {
            foreach (Dialog dialog in dialogs)
            {
                // Hides each active dialog whose full type name is in reloadDismissDialogs.
                if (dialog.Active && reloadDismissDialogs.Contains(dialog.GetType().ToString()))
                {
                    dialog.Hide(false);
                }
            }
        }
    }
}
