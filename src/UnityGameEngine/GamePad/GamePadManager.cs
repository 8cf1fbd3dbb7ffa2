/*
 * Routes gamepad input to a stack of input owners (dialogs, a controls lock and other element
 * owners) and keeps one selected element for the active owner. Dialog open and close events push
 * and remove owners; each push takes a snapshot of the new owner's elements and saves the previous
 * owner's selection, which PopOwner restores when that owner is on top again. Update polls the
 * device-specific input object and passes stick and button changes first to the selected element,
 * then to the active owner, then to default behaviours: left-stick navigation, B to remove the
 * owner, and a Start delegate. Cadence timers turn held input into repeated presses, and
 * directional navigation scores elements by distance and angle. While the selector wheel is shown,
 * new owners other than the lock are queued until it is removed.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;

namespace UnityGameEngine.GamePad
{
    /// <summary>
    /// Singleton reached through Instance. The constructor only creates the event dispatcher, so
    /// Initialize must run before Update, because Input is assigned only by DetectGamePad.
    /// </summary>
    public sealed class GamepadManager
    {
        /// <summary>
        /// Marked volatile so the unlocked null check in Instance sees a fully constructed object;
        /// the second check inside the lock stops two threads from each creating one.
        /// </summary>
        static private volatile GamepadManager _instance;
        public static GamepadManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new GamepadManager();
                        }
                    }
                }
                return _instance;
            }
        }

        public GamepadDevice GamepadDevice { get { return gamepadDevice; } }
        /// <summary>
        /// True for any detected device except None and Unknown; RefreshOwner and
        /// SetOwnerSelectedElement do nothing while this is false.
        /// </summary>
        public bool GamePadConnected { get { return gamepadDevice != GamepadDevice.None && gamepadDevice != GamepadDevice.Unknown; } }
        /// <summary>
        /// Null until DetectGamePad runs; it then holds an Xbox 360, PS4 or generic input reader,
        /// chosen by device type.
        /// </summary>
        public GamepadInput Input { get; private set; }

        private GamepadDevice gamepadDevice;
        /// <summary>
        /// Public, but RefreshOwner replaces it with a new list on each refresh, so a reference
        /// kept from an earlier read goes stale.
        /// </summary>
        public List<IGamepadElement> AllElements = new List<IGamepadElement>();
        public IGamepadElement SelectedElement;
        /// <summary>
        /// Remembers the selection of each owner that had another owner pushed on top of it, so
        /// that owner's selection can be restored after the pop. Entries exist only for owners that
        /// have been covered.
        /// </summary>
        private Dictionary<IGamepadElementOwner, IGamepadElement> ownerSelectedElements = new Dictionary<IGamepadElementOwner, IGamepadElement>();
        /// <summary>
        /// Null when no owner is present; Update, ButtonPressed and AxisEngaged rely on the owner
        /// the queue reports from Peek.
        /// </summary>
        public IGamepadElementOwner ActiveOwner { get { return ownerStack.Count > 0 ? ownerStack.Peek() : null; } }
        /// <summary>
        /// Ordered by the number GetPriority gives each owner, so a dialog pushed under a
        /// higher-priority owner need not become the active one.
        /// </summary>
        private PriorityLinkedListQueue<IGamepadElementOwner> ownerStack = new PriorityLinkedListQueue<IGamepadElementOwner>();
        /// <summary>
        /// Owners pushed while the selector wheel is active wait here in arrival order;
        /// RemoveSelectorWheel pushes them, and RemoveOwner filters out any that close first.
        /// </summary>
        private Queue<IGamepadElementOwner> delayedOwnerQueue = new Queue<IGamepadElementOwner>();
        private GamepadSelectorWheel selectorWheel = new GamepadSelectorWheel();
        public Drawable GamepadLayer { get { return gamepadLayer; } set { gamepadLayer = value; } }
        private Drawable gamepadLayer;
        private GamepadEventDispatcher eventDispatcher;
        public GamepadSelectorWheel SelectorWheel { get { return selectorWheel; } }
        public GamepadEventDispatcher EventDispatcher { get { return eventDispatcher; } }
        public bool IsSelectorWheelActive { get { return selectorWheel.Active; } }
        private bool initialized;
        /// <summary>
        /// One highlight instance shared by all elements: Select adds it as a child of the newly
        /// selected element, and Deselect must take it off the old one first.
        /// </summary>
        private Drawable defaultSelectedHighlight = new Drawable();
        /// <summary>
        /// Sentinel owner pushed by AddControlsLock; IsLocked and Update compare the active owner
        /// against this exact instance.
        /// </summary>
        private LockOwner lockOwner = new LockOwner();
        /// <summary>
        /// Called on a Start press that neither the selected element nor the active owner handled;
        /// nothing happens while it is null.
        /// </summary>
        public Action StartButtonDefaultBehaviour;

        // DEBUG
        private bool enableSearchDebugMode = false;
        private Drawable debugLayer;
        /// <summary>
        /// How RefreshOwner picks a selection after loading the owner's elements: None keeps the
        /// current element if it is still present, Default asks the owner for its default element,
        /// and Closest moves to the nearest other element.
        /// </summary>
        public enum SelectionType
        {
            None,
            Default,
            Closest
        }
        /// <summary>
        /// Search records are pooled and reused on every directional search instead of being
        /// allocated per candidate.
        /// </summary>
        private ObjectPool<DirectionalSearchElement> DSEPool = new ObjectPool<DirectionalSearchElement>();
        private List<DirectionalSearchElement> directionalSearchElements = new List<DirectionalSearchElement>();
        /// <summary>
        /// Auto-repeat interval for a held button or stick. Init starts at 0.15 seconds, and each
        /// ResetTimer shortens it by 0.05 down to a floor of 0.01, so repeats follow 0.15, then
        /// 0.10, then 0.05, then 0.01 each time after that.
        /// </summary>
        private class CadenceTimer
        {
            public CadenceTimer() { }
            public SimpleTimer Timer { get { return timer; } }

            /// <summary>
            /// These three values set the repeat ramp; the increment is negative, so later repeats
            /// come faster.
            /// </summary>
            private float cadenceStart = 0.15f;
            private float cadenceIncrement = -0.05f;
            private float cadenceMin = 0.01f;
            private float cadenceCurrent;
            private SimpleTimer timer = new SimpleTimer();
            private AxisDirection direction;

            /// <summary>
            /// Restarts the ramp from the first interval. Buttons call it with no direction; sticks
            /// pass the direction their vector maps to.
            /// </summary>
            public void Init(AxisDirection direction = AxisDirection.None)
            {
                cadenceCurrent = cadenceStart;
                timer.Start(cadenceCurrent);
                this.direction = direction;
            }

            /// <summary>
            /// Math.Max clamps the interval at cadenceMin. For example, 0.05 + (-0.05) gives 0,
            /// which is raised to 0.01.
            /// </summary>
            public void ResetTimer()
            {
                cadenceCurrent = Math.Max(cadenceCurrent + cadenceIncrement, cadenceMin);
                timer.Start(cadenceCurrent);
            }

            /// <summary>
            /// When a held stick swings to a new direction, the repeat ramp restarts from 0.15
            /// rather than carrying on at the faster rate.
            /// </summary>
            public void CheckDirection(AxisDirection direction)
            {
                if (this.direction != direction)
                {
                    Init(direction);
                }
            }
        }
        private ObjectPool<CadenceTimer> cadenceTimerPool = new ObjectPool<CadenceTimer>();
        /// <summary>
        /// Keyed by the enum member name of a button or axis; an entry exists from the first press
        /// or impulse until release or StopCadenceTimers, and IsCadenceEvent reads that presence.
        /// </summary>
        private Dictionary<string, CadenceTimer> activeTimers = new Dictionary<string, CadenceTimer>();
        private ObjectPool<Drawable> testDrawablePool = new ObjectPool<Drawable>();
        /// <summary>
        /// Debug drawables currently on the debug layer, tracked so ClearTestSearchObjects can
        /// detach them and return them to the pool.
        /// </summary>
        private List<Drawable> testDrawables = new List<Drawable>();
        /// <summary>
        /// Scratch data for one candidate in FindNextAlongDirection. Rect and the two ratios are
        /// filled only when search debug mode is on, for drawing.
        /// </summary>
        private class DirectionalSearchElement
        {
            public DirectionalSearchElement()
            {
                Unset();
            }

            public IGamepadElement Element { get; set; }
            public float Weight { get; set; }
            public float Distance { get; set; }
            public float Angle { get; set; }
            public Rect Rect { get; set; }
            public float DistanceRatio { get; set; }
            public float AngleRatio { get; set; }

            /// <summary>
            /// Returns the record to sentinel values before it goes back to the pool. Distance and
            /// Angle are not reset, because the search writes both before reading them.
            /// </summary>
            public void Unset()
            {
                Element = null;
                Weight = -1f;
                Rect = new Rect();
                DistanceRatio = -1f;
                AngleRatio = -1f;
            }
        }

        /// <summary>
        /// Priorities returned by GetPriority: the lock ranks highest, then generic dialogs, the
        /// soft reset reminder, the welcome back notification and the two cinematic popups, with
        /// everything else at 0.
        /// </summary>
        private enum dialogPriorities
        {
            LockOwner = 100,
            Dialog = 60,
            SoftResetReminder = 40,
            WelcomeBackNotification = 30,
            CinematicQuestPopUp = 10,
            CinematicPopupPanel = 10,
            Default = 0
        }

        // CTOR
        private GamepadManager()
        {
            eventDispatcher = new GamepadEventDispatcher();
        }

        // Initialize
        public void Initialize()
        {
            // The flag limits the DialogManager subscription to one; without it, each repeat call
            // would add another handler, and every dialog would then be pushed several times.
            if (!initialized)
            {
                UnityGameEngine.Dialogs.DialogManager.Instance.DialogOpenOrClosed += OnDialogOpenOrClosed;
                initialized = true;
            }
            DetectGamePad();
            // ClearAll empties owners and elements first; Deselect then still sees the old
            // SelectedElement and can remove its highlight before the field is cleared.
            ClearAll();
            Deselect();
            SelectedElement = null;
        }

        /// <summary>
        /// Picks a priority by searching item.ToString() for substrings, so item must not be null.
        /// Order matters: "SoftResetReminderDialog" is tested before "Dialog", which it also
        /// contains, and any name containing "Dialog" takes the dialog priority before the later
        /// checks are reached. LockOwner does not override ToString, so its type name, which
        /// contains "LockOwner", gives priority 100.
        /// </summary>
        public int GetPriority(System.Object item)
        {
            Debug.Log(item.ToString());
            if (item.ToString().Contains("LockOwner"))
            {
                return (int)dialogPriorities.LockOwner;
            }
            else if (item.ToString().Contains("SoftResetReminderDialog"))
            {
                return (int)dialogPriorities.SoftResetReminder;
            }
            else if (item.ToString().Contains("Dialog"))
            {
                return (int)dialogPriorities.Dialog;
            }
            else if (item.ToString().Contains("WelcomeBackNotification"))
            {
                return (int)dialogPriorities.WelcomeBackNotification;
            }
            else if (item.ToString().Contains("CinematicQuestPopUp"))
            {
                return (int)dialogPriorities.CinematicQuestPopUp;
            }
            else if (item.ToString().Contains("CinematicPopupPanel"))
            {
                return (int)dialogPriorities.CinematicPopupPanel;
            }
            else
            {
                return (int)dialogPriorities.Default;
            }
        }

        /// <summary>
        /// Keeps the owner stack in step with the dialog manager: a shown dialog becomes an owner,
        /// and any other transition removes it, whether it is active, buried or still queued behind
        /// the wheel.
        /// </summary>
        private void OnDialogOpenOrClosed(UnityGameEngine.Dialogs.Dialog dialog, UnityGameEngine.Dialogs.DialogManager.TransitionType type)
        {
            if (type == UnityGameEngine.Dialogs.DialogManager.TransitionType.Shown)
            {
                // Fire event change focus
                PushOwner(dialog);
            }
            else
            {
                // Fire event change focus
                RemoveOwner(dialog);
            }
        }

        // Lock Functionality
        public bool IsLocked { get { return ActiveOwner == lockOwner ? true : false; } }
        /// <summary>
        /// The lock owner swallows all input and offers no elements, and Update skips polling while
        /// it is active.
        /// </summary>
        public void AddControlsLock()
        {
            PushOwner(lockOwner);
        }

        /// <summary>
        /// Removes the lock only while it is the active owner; a lock covered by a higher-ranked
        /// owner stays in place.
        /// </summary>
        public void RemoveControlsLock()
        {
            if (lockOwner == ActiveOwner)
            {
                PopOwner(GetPriority(lockOwner));
            }
        }

        // Hard Reset Wheel
        public void AddSelectorWheel(Vector2 position, List<GamepadSelectorWheelDetails> details, int outerRadius = 275, int thickness = 100)
        {
            // Listeners hear that the wheel is shown before it is set up with its position, radii
            // and items.
            eventDispatcher.FireWheelShown(true);
            selectorWheel.Init(position, outerRadius, thickness, details);
        }

        public void RemoveSelectorWheel()
        {
            if (!IsSelectorWheelActive)
                return;
            eventDispatcher.FireWheelShown(false);
            selectorWheel.Clear();
            // Owners that arrived while the wheel was up are pushed now in arrival order, so the
            // last one pushed becomes the active owner (subject to priority).
            while (delayedOwnerQueue.Count > 0)
            {
                PushOwner(delayedOwnerQueue.Dequeue());
            }
        }

        public void RefreshSelectorWheel(List<GamepadSelectorWheelDetails> details)
        {
            if (!IsSelectorWheelActive)
                return;
            selectorWheel.Refresh(details);
        }

        // Gamepad Questions
        public void WheelSelectionChanged(Vector2 vector)
        {
            if (!IsSelectorWheelActive)
                return;
            selectorWheel.AnalogStickMoved(vector);
        }

        public void WheelSelectionConfirmed(GamepadButton button)
        {
            if (!IsSelectorWheelActive)
                return;
            selectorWheel.ActivateItem(button);
        }

        // Element Management
        public bool HasSelectedElement()
        {
            return SelectedElement != null;
        }
        public bool SelectElement(IGamepadElement element)
        {
            if (AllElements.Contains(element))
            {
                SelectElementInternal(element);
                return true;
            }
            return false;
        }

        public void DeselectElement()
        {
            Deselect();
            SelectedElement = null;
        }

        /// <summary>
        /// A null element clears the selection. Otherwise the old element is deselected before the
        /// field changes, so its highlight or callback goes to the right element.
        /// </summary>
        private void SelectElementInternal(IGamepadElement element)
        {
            if (element == null)
            { 
                DeselectElement();
                return;
            }
            Deselect();
            SelectedElement = element;
            Select();
        }

        /// <summary>
        /// When climbBranch is true, the element saved for the active owner is used. The dictionary
        /// indexer throws if no entry exists, so callers check ContainsKey first. A null saved
        /// element falls back to the owner's default.
        /// </summary>
        private void SelectStartingElement(bool climbBranch = false, Vector2 origin = default(Vector2))
        {           
            IGamepadElement elementToSelect = climbBranch ? ownerSelectedElements[ActiveOwner] : ActiveOwner.GetDefaultGamepadElement();
            if(elementToSelect == null)
            {
                elementToSelect = ActiveOwner.GetDefaultGamepadElement();
            }
            SelectElementInternal(elementToSelect);
        }

        /// <summary>
        /// Moves the selection to the nearest element other than the current one, measured from the
        /// current element's center; if none exists, the selection is cleared.
        /// </summary>
        private void SelectClosestElement()
        {
            if (SelectedElement == null)
                return;
            SelectElementInternal(GetNearestElement(false, GamepadUtils.GetElementCenterPoint(SelectedElement)));
        }

        /// <summary>
        /// Linear scan by squared distance, which avoids a square root and keeps the same order; on
        /// a tie, the first element in AllElements wins, and an empty list gives null.
        /// </summary>
        private IGamepadElement GetNearestElement(bool includeSelf = true, Vector2 origin = default(Vector2))
        {
            IGamepadElement nearestElement = null;
            float nearestSquareDistance = float.MaxValue;
            foreach (IGamepadElement element in AllElements)
            {
                if (!includeSelf && element == SelectedElement)
                    continue;
                float squareDistance = (GamepadUtils.GetElementCenterPoint(element) - origin).sqrMagnitude;
                if (squareDistance < nearestSquareDistance)
                {
                    nearestElement = element;
                    nearestSquareDistance = squareDistance;
                }
            }
            return nearestElement;
        }



        public void PushOwner(IGamepadElementOwner newOwner)
        {
            // The priority is computed before the wheel check, but a queued owner has its priority
            // computed again when it is pushed later.
            int priority = GetPriority(newOwner);
            // The lock is exempt so controls can be locked while the wheel is shown.
            if (IsSelectorWheelActive && newOwner != lockOwner)
            {
                delayedOwnerQueue.Enqueue(newOwner);
                return;
            }
            // Saves the covered owner's selection so PopOwner or a later RefreshOwner can restore
            // it.
            if (ActiveOwner != null)
            {
                ownerSelectedElements[ActiveOwner] = SelectedElement;
            }
            ownerStack.Push(newOwner, priority);
            RefreshOwner();
            eventDispatcher.FireChangeFocus(ActiveOwner);
            // Timers from the old owner are cleared so a held stick or button does not auto-repeat
            // into the new owner.
            StopCadenceTimers();
            Debug.Log("Owner Pushed -> " + newOwner.ToString());
        }

        /// <summary>
        /// The last owner is never popped: with one owner or none, this returns, which also makes B
        /// or RemoveOwner on the only owner do nothing.
        /// </summary>
        private void PopOwner(int priority = 0)
        {
            if (ownerStack.Count <= 1)
                return;
            Debug.Log("Owner Popped -> " + ownerStack.Peek(priority));
            // The entry for the leaving owner is removed before the pop, so a later push of the
            // same owner starts fresh.
            ownerSelectedElements.Remove(ActiveOwner);
            ownerStack.Pop(priority);
            // SelectionType.None moves to the closest element only if the old selection is missing
            // from the new owner's elements, and SelectStartingElement then restores the saved
            // element or falls back to the owner's default.
            RefreshOwner(SelectionType.None);
            SelectStartingElement(ownerSelectedElements.ContainsKey(ActiveOwner));
            eventDispatcher.FireChangeFocus(ActiveOwner);
            StopCadenceTimers();
        }

        /// <summary>
        /// Removes the owner from the wait queue, then pops it if it is active or takes it out of
        /// the stack if it is buried. A buried owner's saved selection is dropped as well.
        /// </summary>
        public void RemoveOwner(IGamepadElementOwner owner)
        {
            int priority = GetPriority(owner);
            // Rebuilds the queue without this owner, so a dialog that closes while the wheel is up
            // is not pushed when the wheel goes away.
            delayedOwnerQueue = new Queue<IGamepadElementOwner>(delayedOwnerQueue.Where(o => o != owner));
            if (owner == ActiveOwner)
            {
                PopOwner(priority);
                return;
            }
            Debug.Log("Owner Removed -> " + owner.ToString());
            ownerStack.Remove(owner, priority);
            ownerSelectedElements.Remove(owner);
        }

        /// <summary>
        /// Loads the active owner's elements and chooses a selection according to select; it does
        /// nothing when no pad is connected or no owner exists.
        /// </summary>
        public void RefreshOwner(SelectionType select = SelectionType.Default)
        {
            if (!GamePadConnected || ActiveOwner == null)
                return;
            AllElements = ActiveOwner.GetAllGamepadElements().ToList();
            // Default goes to the owner's default element; Closest moves from the current element;
            // None only repairs a selection that is null or no longer among the owner's elements.
            if (select == SelectionType.Default)
            {
                SelectStartingElement();
            }
            else if (select == SelectionType.Closest)
            {
                SelectClosestElement();
            }
            else if (SelectedElement == null || !AllElements.Contains(SelectedElement))
            {
                SelectClosestElement();
            }
        }

        /// <summary>
        /// Only overwrites an entry that already exists, which is true only for an owner that has
        /// had another owner pushed over it.
        /// </summary>
        public void SetOwnerSelectedElement(IGamepadElementOwner owner, IGamepadElement element)
        {
            if (!GamePadConnected || owner == null) return;

            if (!ownerSelectedElements.ContainsKey(owner)) return;
            ownerSelectedElements[owner] = element;
        }

        /// <summary>
        /// A duplicate is not added twice; the first element added when nothing is selected becomes
        /// the selection.
        /// </summary>
        public void AddElement(IGamepadElement newElement)
        {
            if (!AllElements.Contains(newElement))
            {
                AllElements.Add(newElement);
            }
            if (SelectedElement == null)
            {
                SelectElementInternal(newElement);
            }
        }

        /// <summary>
        /// If the removed element was selected, the nearest remaining element is chosen, measured
        /// from the removed element's center. If nothing is selected afterward but elements remain,
        /// the first one is selected.
        /// </summary>
        public void RemoveElement(IGamepadElement element)
        {
            AllElements.Remove(element);
            if (SelectedElement == element)
            {
                SelectClosestElement();
            }
            if (SelectedElement == null && AllElements.Any())
            {
                SelectElementInternal(AllElements[0]);
            }
        }

        /// <summary>
        /// Clears owners and remembered selections but not SelectedElement or the delayed queue;
        /// Initialize clears the selection right after calling this.
        /// </summary>
        public void ClearAll()
        {
            ownerStack.Clear();
            ownerSelectedElements.Clear();
            AllElements.Clear();
        }




        public void SelectNextElement(Vector2 direction)
        {
            SelectElementInternal(FindNextAlongDirection(direction));
        }

        /// <summary>
        /// Walks the drawable tree under root and returns the gamepad elements found by
        /// RecursiveElementSearch.
        /// </summary>
        public IEnumerable<IGamepadElement> GetAllChildrenElements(Drawable root)
        {
            return RecursiveElementSearch(root);
        }

        /// <summary>
        /// Returns null with no selection, or the current element when no candidate falls within 45
        /// degrees of the direction. Otherwise it returns the candidate with the highest weight,
        /// where weight rises as distance and angle fall.
        /// </summary>
        private IGamepadElement FindNextAlongDirection(Vector2 direction)
        {
            if (SelectedElement == null)
                return null;
            if (enableSearchDebugMode)
            {
                ClearTestSearchObjects();
            }

            // Records from the previous search go back to the pool before new ones are taken.
            foreach (DirectionalSearchElement element in directionalSearchElements)
            {
                element.Unset();
                DSEPool.ReturnObject(element);
            }
            directionalSearchElements.Clear();

            Rect selectedRect = GamepadUtils.GetElementRect(SelectedElement);
            Vector2 selectedCenter = selectedRect.center;
            float maxAngle = 45f;
            float maxDistance = 0f;
            float yAngleModifier = 0.5f;
            for (int i = 0; i < AllElements.Count; i++)
            {
                // The selected element is skipped so it never competes with itself.
                if (AllElements[i] == SelectedElement) continue;
                Rect rect = GamepadUtils.GetElementRect(AllElements[i]);
                Vector2 center = rect.center;
                Vector2 centerDiff = center - selectedCenter;
                // Candidates more than 45 degrees off the requested direction are dropped.
                // Vector2.Angle gives 0 to 180 degrees, so the sign of the direction does not
                // matter.
                float angle = Vector2.Angle(direction, centerDiff);
                if (angle > maxAngle) continue;
                // A candidate whose center has a smaller y than the selected center has its angle
                // halved, which favors it in the score.
                if (center.y < selectedCenter.y)
                {
                    angle *= yAngleModifier;
                }

                // Steps from the candidate's center back toward the selected center in increments
                // of a tenth of its shorter side until it leaves the candidate's rect, so distance
                // is measured roughly to the near edge. For a 200x100 rect 300 units to the right,
                // the step is 10: ten steps stay inside, the eleventh exits, and the distance is
                // 300 - 110 = 190.
                Vector2 distancePoint = -centerDiff.normalized * Math.Min(rect.width, rect.height) * 0.1f;
                Vector2 distanceCenter = center;
                int loopCount = 0;
                // The cap of 100 steps ends the loop when the two centers coincide, because the
                // normalized step is then zero and the point would never leave the rect.
                while (rect.Contains(distanceCenter) && loopCount++ < 100)
                {
                    distanceCenter += distancePoint;
                }
                // maxDistance records the farthest candidate, and the scoring pass divides
                // distances by it through GetRatio.
                float distance = (distanceCenter - selectedCenter).magnitude;
                if (distance > maxDistance)
                    maxDistance = distance;

                DirectionalSearchElement newElementInfo = DSEPool.GetNextObject();
                newElementInfo.Element = AllElements[i];
                newElementInfo.Distance = distance;
                newElementInfo.Angle = angle;

                if (enableSearchDebugMode)
                {
                    newElementInfo.Rect = rect;
                }
                directionalSearchElements.Add(newElementInfo);
            }
            // maxWeight starts at -1, so the first scored candidate is always taken, since weights
            // are clamped to at least 0. On a tie, the earlier candidate stays.
            IGamepadElement maxWeightElement = null;
            float maxWeight = -1;
            const float distanceBias = 0.9f;
            foreach (DirectionalSearchElement element in directionalSearchElements)
            {
                float distanceRatio = Utils.GetRatio(element.Distance, 0, maxDistance);
                float angleRatio = Utils.GetRatio(element.Angle, 0, maxAngle);
                // Distance counts for 90% of the score and angle for 10%. For example, a distance
                // ratio of 0.5 and an angle ratio of 0.2 give 0.45 + 0.02 = 0.47, so the weight is
                // 0.53.
                float weightCalc = distanceRatio * distanceBias + angleRatio * (1f - distanceBias);
                element.Weight = 1f - Mathf.Clamp01(weightCalc);
                if (element.Weight > maxWeight)
                {
                    maxWeightElement = element.Element;
                    maxWeight = element.Weight;
                }
                if (enableSearchDebugMode)
                {
                    element.DistanceRatio = distanceRatio;
                    element.AngleRatio = angleRatio;
                }
            }

            if (enableSearchDebugMode)
            {
                TestDrawSearchObjects(selectedRect);
            }

            if (maxWeightElement == null && SelectedElement != null)
            {
                // No other elements found so stick with current element.
                maxWeightElement = SelectedElement;
            }
            return maxWeightElement;
        }


        /// <summary>
        /// A child that is neither an element, an owner nor traversible is skipped. Traversible
        /// children, and owners that are not elements, are searched recursively; every other child
        /// is added as an element. A traversible element is therefore searched into, not added.
        /// </summary>
        private IEnumerable<IGamepadElement> RecursiveElementSearch(Drawable root)
        {
            List<IGamepadElement> elements = new List<IGamepadElement>();
            foreach (Drawable child in root.GetAllChildren())
            {
                bool isGamepadElement = child is IGamepadElement;
                bool isElementOwner = child is IGamepadElementOwner;
                bool isTraversible = child.IsGamepadTraversible;
                if (!isElementOwner && !isGamepadElement && !isTraversible) continue;
                // An element that is also an owner is added as one element and its children are
                // not searched, unless it is traversible.
                if ((isElementOwner && !isGamepadElement) || isTraversible)
                {
                    elements.AddRange(RecursiveElementSearch(child));
                }
                else
                {
                    elements.Add(child as IGamepadElement);
                }
            }
            return elements;
        }

        // Update Gamepad
        public void Moved(Vector2 movement)
        {
            if (movement == Vector2.zero)
                return;
            // The stick's y component is negated before the search, so the direction matches the
            // rect coordinates used by FindNextAlongDirection.
            movement.y = -movement.y;
            SelectElementInternal(FindNextAlongDirection(movement));
        }

        /// <summary>
        /// Handled by the first of three handlers that returns true: the selected element, the
        /// active owner, then the defaults. ActiveOwner must be non-null here, which Update makes
        /// sure of.
        /// </summary>
        private void ButtonPressed(GamepadButton button, GamepadButtonMode mode)
        {
            if (SelectedElement != null && SelectedElement.OnGamepadButton(button, mode))
            {
                return;
            }
            if (ActiveOwner.OnGamepadOwnerButton(button, mode))
            {
                return;
            }
            ProvideDefaultButtonBehaviour(button, mode);
        }

        private void AxisEngaged(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            if (SelectedElement != null && SelectedElement.OnGamepadAxis(axis, mode, vector))
            {
                return;
            }
            if (ActiveOwner.OnGamepadOwnerAxis(axis, mode, vector))
            {
                return;
            }
            ProvideDefaultAxisBehaviour(axis, mode, vector);
        }

        /// <summary>
        /// Takes the active owner off the stack so the press reaches the owner below, then pushes
        /// it back. The push runs RefreshOwner, which reselects the owner's default element and
        /// stops cadence timers.
        /// </summary>
        public void PassButtonToNextOwner(GamepadButton button, GamepadButtonMode mode)
        {
            IGamepadElementOwner currentOwner = ActiveOwner;
            RemoveOwner(currentOwner);
            ButtonPressed(button, mode);
            PushOwner(currentOwner);
        }

        public void PassAxisToNextOwner(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            IGamepadElementOwner currentOwner = ActiveOwner;
            RemoveOwner(currentOwner);
            AxisEngaged(axis, mode, vector);
            PushOwner(currentOwner);
        }

        // Update the state of the gamepad and dispatch any changes.
        public void Update(float timeElapsed)
        {
            // If there is no owner there is no reason to update input.
            // Also, do not update the input if it is currently locked.
            if (ActiveOwner == null || ActiveOwner == lockOwner)
                return;

            // The debug clear reads the button state before Input.Update runs for this frame.
            if (enableSearchDebugMode && Input.GetButtonDown(GamepadButton.L3))
            {
                ClearTestSearchObjects();
            }

            // Input.Update runs first, then sticks, then buttons, then Input.LateUpdate, after all
            // dispatch.
            Input.Update();
            AxisUpdate();
            ButtonUpdate();
            Input.LateUpdate();
        }

        private void AxisUpdate()
        {
            DetectAnalogStick(GamepadAxis.LeftStick);
            DetectAnalogStick(GamepadAxis.RightStick);
        }

        /// <summary>
        /// Handles at most one stick mode per frame, checked in the order Impulse, Sustain,
        /// Release. A held stick that sits on a direction sends Sustain every frame plus an extra
        /// Impulse whenever its cadence timer runs out.
        /// </summary>
        private void DetectAnalogStick(GamepadAxis axis)
        {
            Vector2 vec = Input.AnalogStickEngaged(axis, GamepadAxisMode.Impulse);
            if (vec != Vector2.zero)
            {
                AxisEngaged(axis, GamepadAxisMode.Impulse, vec);
                // The timer is created after the Impulse is dispatched, so IsCadenceEvent is false
                // during the first impulse and true for repeats that the timer generates later.
                activeTimers[axis.ToString()] = cadenceTimerPool.GetNextObject();
                activeTimers[axis.ToString()].Init(GamepadUtils.GetDirectionFromVector(vec));
                return;
            }

            vec = Input.AnalogStickEngaged(axis, GamepadAxisMode.Sustain);
            if (vec != Vector2.zero)
            {
                AxisEngaged(axis, GamepadAxisMode.Sustain, vec);
                if (activeTimers.ContainsKey(axis.ToString()))
                {
                    activeTimers[axis.ToString()].CheckDirection(GamepadUtils.GetDirectionFromVector(vec));
                    // On timer expiry, the interval shortens and a repeated Impulse is sent; by
                    // default, left-stick impulses move the selection, which gives auto-repeat
                    // navigation.
                    if (activeTimers.ContainsKey(axis.ToString()) && activeTimers[axis.ToString()].Timer.TimeLeft <= 0)
                    {
                        activeTimers[axis.ToString()].ResetTimer();
                        AxisEngaged(axis, GamepadAxisMode.Impulse, vec);
                    }
                }
                return;
            }

            // On release, the timer is stopped and returned to the pool so the next press starts a
            // new ramp.
            vec = Input.AnalogStickEngaged(axis, GamepadAxisMode.Release);
            if (vec != Vector2.zero)
            {
                AxisEngaged(axis, GamepadAxisMode.Release, vec);
                if (activeTimers.ContainsKey(axis.ToString()))
                {
                    activeTimers[axis.ToString()].Timer.Stop();
                    cadenceTimerPool.ReturnObject(activeTimers[axis.ToString()]);
                    activeTimers.Remove(axis.ToString());
                }
                return;
            }
        }

        /// <summary>
        /// Every button is checked each frame, in the order down, up, held, and only the first
        /// match is dispatched for that button.
        /// </summary>
        private void ButtonUpdate()
        {
            foreach (GamepadButton button in GamepadUtils.GetAllButtons())
            {
                if (Input.GetButtonDown(button))
                {
                    ButtonPressed(button, GamepadButtonMode.Down);
                    // As with sticks, the timer is made after the Down dispatch, so IsCadenceEvent
                    // tells the real press (false) apart from timer repeats (true).
                    activeTimers[button.ToString()] = cadenceTimerPool.GetNextObject();
                    activeTimers[button.ToString()].Init();
                    continue;
                }
                if (Input.GetButtonUp(button))
                {
                    ButtonPressed(button, GamepadButtonMode.Up);
                    if (activeTimers.ContainsKey(button.ToString()))
                    {
                        activeTimers[button.ToString()].Timer.Stop();
                        cadenceTimerPool.ReturnObject(activeTimers[button.ToString()]);
                        activeTimers.Remove(button.ToString());
                    }
                    continue;
                }
                if (Input.GetButtonHeld(button))
                {
                    ButtonPressed(button, GamepadButtonMode.Hold);
                    // A held button sends Hold every frame and an extra Down whenever its cadence
                    // timer runs out.
                    if (activeTimers.ContainsKey(button.ToString()) && activeTimers[button.ToString()].Timer.TimeLeft <= 0)
                    {
                        activeTimers[button.ToString()].ResetTimer();
                        ButtonPressed(button, GamepadButtonMode.Down);
                    }
                    continue;
                }
            }
        }

        private void StopCadenceTimers()
        {
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (string button in activeTimers.Keys.ToList())
            {
                activeTimers[button].Timer.Stop();
                cadenceTimerPool.ReturnObject(activeTimers[button]);
                activeTimers.Remove(button);
            }
        }

        /// <summary>
        /// True from the moment a button's timer is created until its release, including during the
        /// extra Down events the timer sends.
        /// </summary>
        public bool IsCadenceEvent(GamepadButton button)
        {
            if (activeTimers.ContainsKey(button.ToString()))
            {
                return true;
            }
            return false;
        }

        public bool IsCadenceEvent(GamepadAxis axis)
        {
            if (activeTimers.ContainsKey(axis.ToString()))
            {
                return true;
            }
            return false;
        }

        // Default Button Handling
        private void ProvideDefaultButtonBehaviour(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    // B closes the active owner; this is how a dialog with no handler of its own
                    // is dismissed, and it does nothing when only one owner remains.
                    case GamepadButton.B:
                        RemoveOwner(ActiveOwner);
                        break;
                    case GamepadButton.Start:
                        if (StartButtonDefaultBehaviour != null)
                            StartButtonDefaultBehaviour();
                        break;
                }
            }
        }
        /// <summary>
        /// Only left-stick impulses navigate; sustain and release, and the right stick, have no
        /// default behaviour.
        /// </summary>
        private void ProvideDefaultAxisBehaviour(GamepadAxis axis, GamepadAxisMode mode, Vector2 direction)
        {
            if (mode == GamepadAxisMode.Impulse && axis == GamepadAxis.LeftStick)
            {
                Moved(direction);
            }
        }

        // Highlight/Animate the selected element
        private void Deselect()
        {
            if (SelectedElement == null)
                return;
            // The element returns true when it handled the visual change itself; otherwise the
            // shared highlight is removed if the element is a Drawable.
            bool selectionChanged = SelectedElement.OnGamepadSelectionChanged(false);
            if (!selectionChanged)
            {
                Drawable selectedDrawable = SelectedElement as Drawable;
                if (selectedDrawable == null) return;
                selectedDrawable.removeChild(defaultSelectedHighlight);
            }
        }

        private void Select()
        {
            if (SelectedElement == null)
                return;
            bool selectionChanged = SelectedElement.OnGamepadSelectionChanged(true);
            if (!selectionChanged)
            {
                Drawable selectedDrawable = SelectedElement as Drawable;
                if (selectedDrawable == null) return;
                // Configures the shared highlight as a faint additive white box the size of the
                // element. Because MouseEnabled is false, the highlight does not take mouse input
                // meant for the element.
                defaultSelectedHighlight.Additive = true;
                defaultSelectedHighlight.MouseEnabled = false;
                defaultSelectedHighlight.Alpha = 0.25f;
                defaultSelectedHighlight.GetSprite().SetAsBox((int)selectedDrawable.Width, (int)selectedDrawable.Height, Color.white, Color.white);
                Rect selectedRect = GamepadUtils.GetElementRect(SelectedElement, true);
                defaultSelectedHighlight.X = selectedRect.x;
                defaultSelectedHighlight.Y = selectedRect.y;
                selectedDrawable.addChild(defaultSelectedHighlight);
            }
        }

        // Debug Info
        public Drawable DebugLayer { get { return debugLayer; } set { debugLayer = value; } }

        /// <summary>
        /// Draws a magenta box labeled "Origin" over the selected rect and one box per candidate,
        /// colored from red at weight 0 to green at weight 1. Each candidate is labeled with its
        /// weight, distance ratio and angle ratio, rounded to three decimals.
        /// </summary>
        private void TestDrawSearchObjects(Rect selectedRect)
        {
            if (debugLayer == null)
            {
                Debug.Log("Cannot Drawa debug without debug layer set...");
                return;
            }
            // Each drawable comes from the pool and is recorded in testDrawables so
            // ClearTestSearchObjects can return it.
            Drawable debugButton = testDrawablePool.GetNextObject();
            Drawable debugText = testDrawablePool.GetNextObject();
            testDrawables.Add(debugButton);
            testDrawables.Add(debugText);
            debugButton.GetSprite().SetAsBox((int)selectedRect.width, (int)selectedRect.height, Color.magenta, Color.magenta);
            debugButton.X = selectedRect.x;
            debugButton.Y = selectedRect.y;
            debugText.SetText("Origin", "Verdana26", "left", 1f);
            debugText.Tint = Color.black;
            debugText.X = debugButton.X;
            debugText.Y = debugButton.Y;
            Drawable layer = debugLayer as Drawable;
            if (layer != null)
            {
                layer.addChild(debugButton);
                layer.addChild(debugText);
            }

            foreach (DirectionalSearchElement dse in directionalSearchElements)
            {
                debugButton = testDrawablePool.GetNextObject();
                debugText = testDrawablePool.GetNextObject();
                testDrawables.Add(debugButton);
                testDrawables.Add(debugText);
                Color color = Color.Lerp(Color.red, Color.green, dse.Weight);
                debugButton.GetSprite().SetAsBox((int)dse.Rect.width, (int)dse.Rect.height, color, color);
                debugButton.X = dse.Rect.x;
                debugButton.Y = dse.Rect.y;
                float weight = Mathf.Round(dse.Weight * 1000f) / 1000f;
                float distance = Mathf.Round(dse.DistanceRatio * 1000f) / 1000f;
                float angle = Mathf.Round(dse.AngleRatio * 1000f) / 1000f;
                debugText.SetText("W: " + weight + "\nD: " + distance + "\nA: " + angle, "Verdana14", "left", 0.78f);
                debugText.Tint = Color.black;
                debugText.X = debugButton.X;
                debugText.Y = debugButton.Y;
                if (layer != null)
                {
                    layer.addChild(debugButton);
                    layer.addChild(debugText);
                }
            }
        }

        /// <summary>
        /// Detaches each debug drawable and returns it to the pool; it runs before each debug
        /// search and when L3 is pressed in debug mode.
        /// </summary>
        private void ClearTestSearchObjects()
        {
            foreach (Drawable drawable in testDrawables)
            {
                drawable.RemoveFromParent();
                testDrawablePool.ReturnObject(drawable);
            }
            testDrawables.Clear();
        }

        /// <summary>
        /// Static lock object for the Instance check; its initializer runs during static
        /// initialization, before any call to Instance can read it.
        /// </summary>
        private static System.Object _lock = new System.Object();

        /// <summary>
        /// Sets the device type and replaces Input; Initialize calls it each time it runs.
        /// </summary>
        public void DetectGamePad()
        {
            gamepadDevice = GamepadUtils.GetGamepadType();
            switch (gamepadDevice)
            {
                case GamepadDevice.Xbox360Win:
                    Input = new Xbox360WinInput();
                    break;
                case GamepadDevice.PS4:
                    Input = new PS4Input();
                    break;
                default:
                    Input = new GamepadInput();
                    break;
            }
        }

        /// <summary>
        /// An owner with no elements and no default element that claims every button and axis;
        /// while it is active, input cannot reach owners below it.
        /// </summary>
        private class LockOwner : IGamepadElementOwner
        {
            private IGamepadElement[] elements = new IGamepadElement[] { };
            public LockOwner() { }

            public IGamepadElement[] GetAllGamepadElements()
            {
                return elements;
            }

            public IGamepadElement GetDefaultGamepadElement()
            {
                return null;
            }

            /// <summary>
            /// Both handlers return true, so no default behaviour, such as B closing an owner, runs
            /// while the lock is active.
            /// </summary>
            public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
            {
                return true;
            }

            public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
            {
                return true;
            }
        }
    }
}
