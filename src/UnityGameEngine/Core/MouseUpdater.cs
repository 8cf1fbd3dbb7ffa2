/*
 * Turns Unity's raw mouse and touch input into pointer events for a tree of drawables drawn
 * through an orthographic camera. Each frame, Update scales and Y-flips the pointer position and
 * tracks drag velocity to decide whether a release is a flick. It then raises the class's own
 * events, hit-tests the drawable tree and fires down, up, click, flick, exit and over events on
 * the drawables involved. TouchUpdate does the same for each finger, keeping start and current
 * drawables in a dictionary keyed by finger id. SetCamera must be called before either update
 * method, since both read the camera's scale and resolution.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace UnityGameEngine.Core
{
    public class MouseUpdater
    {
        /// <summary>
        /// Lazily created singleton; volatile works with the double-checked lock in Instance so
        /// only one instance is created.
        /// </summary>
        private static volatile MouseUpdater _instance;
        private static object _lock = new object();
        /// <summary>
        /// Supplies scale, which divides raw screen coordinates, and resolution.y, which flips Y so
        /// it grows downward; it is null until SetCamera runs.
        /// </summary>
        private UnityGameEngine.Display.OrthoCamera camera;

        private UnityGameEngine.Display.Drawable lastClicked;
        /// <summary>
        /// The drawable a press landed on; it stays set for the whole press and is cleared on
        /// release after up, flick or click handling.
        /// </summary>
        private UnityGameEngine.Display.Drawable mouseDownObject;
        /// <summary>
        /// Target from the previous Update, exposed as MouseOverTarget and reused as the target
        /// while no button is held.
        /// </summary>
        private UnityGameEngine.Display.Drawable lastTarget;
        private UnityGameEngine.Display.Drawable myPrevTarget;

        float mouseDownTime;
        public float ClickThreshold = 15.0f;

        /// <summary>
        /// Pointer position when the button went down, stored before the Y flip so it matches the
        /// unflipped newMx/newMy it is compared with at release.
        /// </summary>
        Vector2 mouseDownPos = new Vector2();
        public Vector2 MouseDownPos { get { return mouseDownPos; } }

        float accelWindowTime = 0.05f;	// How long to wait before accel starts adding up
        float accelWindowTimer;			// The actual timer
        Vector2 dragAccel = new Vector2();		// The drag's current acceleration
        Vector2 dragStartPos = new Vector2();



        public delegate void MouseEventHandler(Vector2 e);
        public delegate void MouseWheelEventHandler(Vector2 position, float wheelVelocity);

        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseFlick;
        public event MouseEventHandler MouseClick;
        public event MouseWheelEventHandler MouseScrollWheel;

        private UnityGameEngine.Display.Drawable mouseOverObject;

        /// <summary>
        /// Shared camera-space pointer position, with Y measured down from the top of the camera
        /// resolution; written by Update and passed to the global mouse events.
        /// </summary>
        public static Vector2 MousePos = new Vector2();
        /// <summary>
        /// Invoked ahead of the other events, and only on frames where the pointer moved or the
        /// button changed state.
        /// </summary>
        public System.Action<Vector2> MousePreUpdate;

        private MouseUpdater()
        {

        }
        /// <summary>
        /// The lock is taken only while no instance exists; the second null check stops two threads
        /// that both passed the first check from each creating one.
        /// </summary>
        public static MouseUpdater Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new MouseUpdater();
                    }
                }
                return _instance;
            }
        }

        public void SetCamera(UnityGameEngine.Display.OrthoCamera camera)
        {
            // High-density screens get a doubled click threshold of 30.
            if (Display.HighDensityDisplay)
            {
                this.ClickThreshold = 30.0f;
            }
            this.camera = camera;
        }

        public UnityGameEngine.Display.Drawable MouseOverTarget
        {
            get
            {
                return this.lastTarget;
            }
        }

        public bool IsMobile
        {
            get
            {
                return (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer);
            }
        }

        /// <summary>
        /// Velocity window state, reset on each new press by UpdateMouseVelocity and accumulated
        /// while the button stays down.
        /// </summary>
        float mouseVelocity = 0.0f; // in points/s
        float mouseVelocityWindowTimer = 0.0f;
        float mouseVelocityWindowTime = 0.25f;
        Vector2 mouseVelocityVec = new Vector2(0.0f, 0.0f);
        Vector2 lastFrameMousePos = new Vector2(0.0f, 0.0f);

        public float lastHugeDelta = 0.0f;
        /// <summary>
        /// True while the current drag qualifies as a flick; Update reads it at release to choose
        /// flick over click.
        /// </summary>
        bool shouldFlick;

        float totalTravel = 0.0f;
        float avgMouseVelocity = 0.0f;
        float lastFrameMouseVelocity = 0.0f;

        public float MouseVelocity
        {
            get
            {
                return this.mouseVelocity;
            }
        }

        public Vector2 MouseVelocityVec
        {
            get
            {
                return this.mouseVelocityVec;
            }
        }

        public float TotalTravel
        {
            get
            {
                return this.totalTravel;
            }
        }

        public float AvgMouseVelocity
        {
            get
            {
                return this.avgMouseVelocity;
            }
        }

        public float LastFrameMouseVelocity
        {
            get
            {
                return this.lastFrameMouseVelocity;
            }
        }

        /// <summary>
        /// Must run before Update reassigns buttonPressed, because it treats buttonPressed as last
        /// frame's state. On the press frame it zeroes every accumulator. On any frame where the
        /// button was down last frame, the release frame included, it adds this frame's
        /// displacement. With the button up on both frames it only records the position.
        /// </summary>
        public void UpdateMouseVelocity(float timeElapsed)
        {
            if (!this.buttonPressed && Input.GetMouseButton(0))
            {
                mouseVelocityWindowTimer = 0.0f;
                lastFrameMousePos.x = MousePos.x;
                lastFrameMousePos.y = MousePos.y;
                mouseVelocity = 0.0f;
                mouseVelocityVec.x = 0.0f;
                mouseVelocityVec.y = 0.0f;
                totalTravel = 0.0f;
                avgMouseVelocity = 0.0f;
                lastFrameMouseVelocity = 0.0f;
                shouldFlick = false;
            }
            else if (this.buttonPressed)
            {
                mouseVelocityWindowTimer += timeElapsed;
            
                // Y is last minus current because MousePos.y is flipped, so delta.y comes out
                // positive for upward motion on screen.
                Vector2 delta = new Vector2(MousePos.x - lastFrameMousePos.x, lastFrameMousePos.y - MousePos.y );

                mouseVelocityVec.x += delta.x;
                mouseVelocityVec.y += delta.y;

                // Travel is path length, so back-and-forth motion counts in full; avgMouseVelocity
                // is that length divided by the time held.
                totalTravel += delta.magnitude;
                avgMouseVelocity = totalTravel / mouseVelocityWindowTimer;
                // Speed over this frame alone, in points per second: for example, 10 points in
                // 0.02 s gives 500.
                lastFrameMouseVelocity = delta.magnitude / timeElapsed;

                const float FLICK_TIME_INITIAL_THRESHOLD = 0.15f;

				// A flick needs more than 50 points of travel and either a last frame faster than
				// two-thirds of the average or a press younger than 0.15 s. For example, 60 points
				// in 0.1 s gives an average of 600, and 0.1 < 0.15 qualifies whatever the last
				// frame did.
				if ( totalTravel > 50.0f && ( lastFrameMouseVelocity > 2.0f * avgMouseVelocity / 3.0f || mouseVelocityWindowTimer < FLICK_TIME_INITIAL_THRESHOLD ) ) 
				{
					shouldFlick = true;
					// After 0.15 s the flick speed is the last frame's speed. Before that it is a
					// quarter of the average (600 becomes 150 in the example above), and the
					// vector is divided by four times the elapsed window.
					if( mouseVelocityWindowTimer > FLICK_TIME_INITIAL_THRESHOLD ) 
					{
						mouseVelocity = lastFrameMouseVelocity;
						mouseVelocityVec.x = delta.x / timeElapsed;
						mouseVelocityVec.y = delta.y / timeElapsed;
					}
					else 
					{
						mouseVelocity = avgMouseVelocity / 4.0f;
						mouseVelocityVec.x = mouseVelocityVec.x / ( 4.0f * mouseVelocityWindowTimer);
						mouseVelocityVec.y = mouseVelocityVec.y / ( 4.0f * mouseVelocityWindowTimer);
					}	
				}
                else
                {
                    // Any frame that fails the test cancels the flick and zeroes the speed, so
                    // slowing down before release turns the release back into a possible click.
                    shouldFlick = false;
                    mouseVelocity = 0.0f;
                    mouseVelocityVec.x = 0.0f;
                    mouseVelocityVec.y = 0.0f;
                }
	
            }

            // Recorded on every call so the next delta starts from here.
            lastFrameMousePos.x = MousePos.x;
            lastFrameMousePos.y = MousePos.y;
            
        }


        

        /// <summary>
        /// Order matters here. First the position is converted and velocity is updated while
        /// buttonPressed still holds last frame's state. Then the global events are raised and
        /// buttonPressed is refreshed. Drawable hit testing and per-drawable events follow, ending
        /// with hover exit/over and saving lastTarget.
        /// </summary>
        public void Update(float timeElapsed)
        {
            float camScale = camera.scale;
            // Scale mouse coords by the camera scale so that mouse events are received by their correct coords on the Ortho Cam   
            // note: we may have to scale the Y coord. Depends on how our orthographic cams flip the axes.         
            float newMx = Input.mousePosition.x / camScale;
            float newMy = Input.mousePosition.y / camScale;

            // Movement is compared on truncated integers, so sub-point motion does not count: with
            // scale 2, raw x going from 100.4 to 101 gives 50.2 and 50.5, both 50, so no move.
            bool movedSinceLastUpdate = ((int)newMx != (int)MousePos.x || (int)((camera.resolution.y - newMy)) != (int)MousePos.y);
            MousePos.x = newMx;
            MousePos.y = camera.resolution.y - newMy;

            UpdateMouseVelocity(timeElapsed);

            // Edge detection against last frame's state: each is true only on the single frame the
            // button goes down or comes up.
            bool newMouseDown = !buttonPressed && Input.GetMouseButton(0);
            bool newMouseUp = buttonPressed && !Input.GetMouseButton(0);

            if (movedSinceLastUpdate || newMouseDown || newMouseUp)
            {
                if (MousePreUpdate != null)
                    MousePreUpdate(MousePos);
            }
            else
            {
                // On Android and iPhone, a frame with no movement and no button change returns
                // here, so no events, hit tests, timers or state updates happen; on other
                // platforms the scroll wheel is still polled.
                if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return;
                }
            }

            // If the mouse is hovering over a different item now, handle events
            float scrollDelta = Input.GetAxis("Mouse ScrollWheel");

            // Global events fire before any drawable events, in the order move, down, up, scroll.
            if (movedSinceLastUpdate && MouseMove != null)
                MouseMove(MousePos);
            if (newMouseDown && MouseDown != null)
                MouseDown(MousePos);
            if (newMouseUp && MouseUp != null)
                MouseUp(MousePos);
            if (scrollDelta != 0.0f && MouseScrollWheel != null)
                MouseScrollWheel(MousePos, scrollDelta);

            //is the mouse just pressed this frame?
            if (!this.buttonPressed && Input.GetMouseButton(0))
            {
                // Only the press frame records the down position, again relying on last frame's
                // buttonPressed.
                mouseDownPos.x = newMx;
                mouseDownPos.y = newMy;
            }

            // Is the mouse released this frame, and if so should it flick?
            if (this.buttonPressed && !Input.GetMouseButton(0) && shouldFlick && MouseFlick != null)
            {
                // The global flick fires on the release frame with the vector from
                // UpdateMouseVelocity, and it must come before buttonPressed is refreshed.
                MouseFlick(mouseVelocityVec);
            }
            // Update our state machine
            this.buttonPressed = Input.GetMouseButton(0);

            // From here buttonPressed holds this frame's state; these timers advance by
            // Time.deltaTime rather than the timeElapsed argument.
            this.mouseDownTime += Time.deltaTime;
            this.accelWindowTimer += Time.deltaTime;



            UnityGameEngine.Display.Drawable mouseOverTarget = null;
            // Hit testing happens only while the button is down or on its release frame; with the
            // button up the previous target is kept, so hover targets change only during presses.
            if (this.buttonPressed || newMouseUp || Input.GetMouseButton(0))
            {
                mouseOverTarget = UnityGameEngine.Display.Drawable.Root.GetTopDrawableUnderCoord((int)newMx, (int)newMy);
            }
            else
            {
                mouseOverTarget = this.lastTarget;
            }

            // Scroll wheel events
            if (scrollDelta != 0.0f)
            {
                // Scroll uses its own hit test for drawables that accept the wheel, independent of
                // mouseOverTarget.
                UnityGameEngine.Display.Drawable drawable = UnityGameEngine.Display.Drawable.Root.GetTopScrollWheelDrawableUnderCoord((int)newMx, (int)newMy);
                if (drawable != null)
                    drawable.Events.FireMouseWheel(scrollDelta);

            }
            


            //is the mouse pressed this frame?
            if (Input.GetMouseButton(0))
            {
                // Has this button been pressed this frame?
                if (mouseOverTarget != null && mouseDownObject == null)
                {
                    // mouseDownObject is set only while null, so MouseDown fires once per press; a
                    // press that began over empty space takes the first drawable the pointer
                    // reaches while still held.
                    mouseDownObject = mouseOverTarget;
                    Debug.Log("Mouse Down on" + mouseOverTarget.GetGameObjectName());
                    if (mouseOverTarget.Events != null)
                        mouseOverTarget.Events.FireMouseDown();
                }
            }
            else
            {
                // Release handling runs only if some drawable took the press; MouseUp goes to
                // whatever is under the pointer, which need not be the pressed drawable.
                if (this.mouseDownObject != null)
                {
                    if (mouseOverTarget != null)
                    {
                        if (mouseOverTarget.Events != null)
                            mouseOverTarget.Events.FireMouseUp();
                    }

                    // Click or Flick
                    Vector2 totalDragDelta = new Vector2(newMx - mouseDownPos.x, newMy - mouseDownPos.y);

                    // Flick takes precedence, so a flick never also produces a click.
                    if (shouldFlick)
                    {
                        // Handled by flick handler
                        if (mouseOverTarget != null)
                        {
                            if (mouseOverTarget.Events != null)
                                mouseOverTarget.Events.FireMouseFlick(mouseVelocityVec);
                        }

                    }
                    else if (totalDragDelta.magnitude < 35.0f)
                    {

                        // A click needs less than 35 points between press and release and the same
                        // drawable at both ends. It then notifies the target, the global
                        // MouseClick listeners, and every drawable from the target up through its
                        // Parent chain, the target included.
                        if (mouseOverTarget != null && mouseOverTarget == this.mouseDownObject)
                        {
                            mouseOverTarget.Events.FireMouseClick();
                            if (MouseClick != null)
                                MouseClick(MousePos);
                            for (UnityGameEngine.Display.Drawable container = mouseOverTarget; container != null; container = container.Parent)
                            {
                                container.Events.FireContainerMouseClick();
                            }
                        }
                    }
                    // Cleared after every release so the next press can claim a new down object.
                    this.mouseDownObject = null;
                }

            }

            // Mouse Over Code --- 
            //Has the mouse stopped pointing at the item?
            if (mouseOverObject != null && mouseOverTarget != mouseOverObject)
            {
                // Exit is raised before over, so moving between two drawables gives the old one
                // its exit before the new one gets its over.
                UnityGameEngine.Display.Drawable args = mouseOverObject;
                mouseOverObject = null;
                if (args.Events != null)
                {
                    args.Events.FireMouseExit();
                }
            }

            //Is mouse over new item
            if (mouseOverTarget != null && mouseOverTarget != this.mouseOverObject)
            {
                // Over fires once when the target changes, not on every frame the pointer stays on
                // it.
                this.mouseOverObject = mouseOverTarget;
                if (mouseOverTarget.Events != null)
                {
                    mouseOverTarget.Events.FireMouseOver();
                }
            }

            this.lastTarget = mouseOverTarget;
        }

        /// <summary>
        /// Holds the previous Update's button state until it is reassigned midway through Update;
        /// UpdateMouseVelocity relies on that.
        /// </summary>
        private bool buttonPressed = false;

        /// <summary>
        /// Per-finger record; because it is a struct, it is copied out of the dictionary, and
        /// changes take effect only when written back under the finger id.
        /// </summary>
        public struct TouchData
        {
            public Vector2 StartPosition;
            public UnityGameEngine.Display.Drawable StartDrawable;
            public UnityGameEngine.Display.Drawable CurrentDrawable;
            public float TimeElapsed;
            public TouchData(Vector2 startPos, UnityGameEngine.Display.Drawable startDrawable)
            {
                this.StartPosition = startPos;
                this.StartDrawable = startDrawable;
                this.CurrentDrawable = startDrawable;
                this.TimeElapsed = 0;
            }
        }

        /// <summary>
        /// Touches being tracked, keyed by fingerId; entries are added on Began and Moved and
        /// removed on Ended and Canceled.
        /// </summary>
        Dictionary<int, TouchData> touchesByFinger = new Dictionary<int, TouchData>();
        /// <summary>
        /// Touch counterpart of Update, handling each finger on every call. It hit-tests every
        /// touch, tracks which drawable each finger currently covers, and on lift fires up and, if
        /// the finger ends on the drawable it started on, a click. Unlike Update, it applies no
        /// drag-distance or flick test.
        /// </summary>
        public void TouchUpdate(float timeElapsed)
        {
            // Scale mouse coords by the camera scale so that mouse events are received by their correct coords on the Ortho Cam    
            float camScale = camera.scale;

            if (Input.touchCount > 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch t = Input.GetTouch(i);

                    TouchPhase phase = t.phase;
                    Vector2 tPosition = new Vector2();
                    tPosition.x = (t.position.x / camScale);
                    // Same conversion as Update: divide by the camera scale, then flip Y against
                    // the camera height.
                    tPosition.y = camera.resolution.y - (t.position.y / camScale);
                    UnityGameEngine.Display.Drawable target = null;

                    target = UnityGameEngine.Display.Drawable.Root.GetTopDrawableUnderCoord((int)tPosition.x, (int)tPosition.y);

                    // query the dictionary for the fingerId
                    // if its not there, then we need to add things -
                    // if its there, load that data and process it

                    TouchData data;

                    // Began always starts a fresh record, replacing any stale one for that finger
                    // id.
                    if (phase == TouchPhase.Began)
                    {
                        data = new TouchData(tPosition, target);
                    }
                    else if (touchesByFinger.ContainsKey(t.fingerId))
                    {
                        // key found - just read data
                        data = touchesByFinger[t.fingerId];

                    }
                    else
                    {
                        // A finger seen without its Began gets an empty record; with no start
                        // drawable its Ended phase fires nothing, and a Moved phase stores the
                        // record.
                        data = new TouchData(new Vector2(0.0f, 0.0f), null);
                    }


                    switch (phase)
                    {
                        case TouchPhase.Began:
                            if (target != null)
                            {
                                Debug.Log("Touch Down on" + target.GetGameObjectName());
                                if (target.Events != null)
                                    target.Events.FireMouseDown();
                            }
                            touchesByFinger[t.fingerId] = data;

                            break;
                        case TouchPhase.Moved:
                            // Exit from the drawable the finger left, then over on the one it
                            // reached, matching the mouse hover order.
                            if (data.CurrentDrawable != null)
                            {
                                if (target != data.CurrentDrawable)
                                {
                                    UnityGameEngine.Display.Drawable previousDrawable = data.CurrentDrawable;

                                    data.CurrentDrawable = null;
                                    if (previousDrawable.Events != null)
                                    {
                                        previousDrawable.Events.FireMouseExit();
                                    }
                                }
                            }
                            if (target != null)
                            {
                                if (target != data.CurrentDrawable)
                                {
                                    data.CurrentDrawable = target;
                                    if (target.Events != null)
                                    {
                                        target.Events.FireMouseOver();
                                    }
                                }
                            }
                            // Written back because data is a struct copy.
                            touchesByFinger[t.fingerId] = data;
                            break;
                        // Stationary changes nothing, so nothing is written back.
                        case TouchPhase.Stationary:
                            break;
                        case TouchPhase.Ended:

                            // present if we stored the start target
                            if (data.StartDrawable != null)
                            {
                                // Only touches that began on a drawable produce up or click
                                // events.
                                if (target != null)
                                {
                                    if (target.Events != null)
                                        target.Events.FireMouseUp();
                                }

                                // did we stay over the same target id that we hit down on?
                                if (target != null && target == data.StartDrawable)
                                {
                                    // Same bubbling as a mouse click: the target, the global
                                    // MouseClick listeners, then each ancestor through Parent.
                                    target.Events.FireMouseClick();
                                    if (MouseClick != null)
                                        MouseClick(MousePos);
                                    for (UnityGameEngine.Display.Drawable container = target; container != null; container = container.Parent)
                                    {
                                        container.Events.FireContainerMouseClick();
                                    }
                                }
                            }

                            touchesByFinger.Remove(t.fingerId);
                            break;
                        // Canceled drops the record without up, exit or click events.
                        case TouchPhase.Canceled:
                            // clean up
                            touchesByFinger.Remove(t.fingerId);
                            break;
                    }

                }

            }
        }
    }
}
