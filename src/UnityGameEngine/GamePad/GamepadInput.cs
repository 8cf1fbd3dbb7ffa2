using System;
using UnityEngine;

namespace UnityGameEngine.GamePad
{
	/// <summary>
	/// Per-frame state lives in the arrays below. Update() must run before any query in a frame,
	/// and LateUpdate() must run after all of them. Otherwise Down results repeat from the previous
	/// frame and Up results compare against stale data.
	/// </summary>
	public class GamepadInput
	{
		/// <summary>
		/// Axis names used to query the input manager.
		/// </summary>
		public GamepadAxes Axis;
		/// <summary>
		/// Key codes used to query the controller buttons.
		/// </summary>
		public GamepadButtons Button;

		/// <summary>
		/// Left stick magnitude threshold.
		/// </summary>
	    private const float AXIS_DEAD_ZONE = 0.3f;
		/// <summary>
		/// Left or right stick threshold for a IGamepadElement that cares when 
		/// the stick state changes and so is not Sustained.
		/// </summary>
	    private const float stick_impulsive_threshold  = 0.4f;
		/// <summary>
		/// Left or right stick threshold constant sustained over a period.
		/// </summary>
	    private const float stick_sustained_threshold = 0.4f;

		#region Button / Axis ambiguity
		/// <summary>
		/// Trigger threshold to be considered active.
		/// </summary>
		private const float trigger_threshold = 0.8f;
		/// <summary>
		/// Indices into the two-element stick and trigger arrays and the four-element d-pad arrays.
		/// Each must stay below its array's length and be unique within it.
		/// </summary>
		private const int STICK_LF = 0;
		private const int STICK_RT = 1;
		private const int DPAD_UP  = 0;
		private const int DPAD_DN  = 1;
		private const int DPAD_LF  = 2;
		private const int DPAD_RT  = 3;
		private const int TRIGGER_LF   = 0;
		private const int TRIGGER_RT   = 1;
		/// <summary>
		/// Last frame analog stick is impulsive 
		/// i.e. Axis as Button is down this frame.
		/// </summary>
		private bool[] lastFrameAnalogStick = new bool[2];
		/// <summary>
		/// The analog stick vector direction polled 
		/// each frame to provide a consistent value.
		/// </summary>
		private Vector2[] thisFrameAnalogStickVector = new Vector2[2];
		/// <summary>
		/// The analog stick sustained last frame.
		/// </summary>
		private Vector2[] analogStickSustainedLastFrame = new Vector2[2];

		/// <summary>
		/// Contains button last state for polling Axis as button.
		/// </summary>
		private bool[] lastFrameTrigger = new bool[2] { false, false };
		/// <summary>
		/// Confirmed Axis as Button is active
		/// this update frame.
		/// </summary>
		private bool[] thisFrameTrigger = new bool[2] { false, false };
		/// <summary>
		/// The trigger sustained in the LateUpdate() last frame.
		/// </summary>
		private bool[] triggerSustainedLastFrame = new bool[2] { false, false };

		/// <summary>
		/// Contains dpad last states for polling
		/// Axis as 4 buttons.
		/// </summary>
		private bool[] lastFrameDPad = new bool[4] { false, false, false, false };
		/// <summary>
		/// Confirmed whether 1 of the 4 dpad buttons 
		/// is active this update frame.
		/// </summary>
		private bool[] thisFrameDPad = new bool[4] { false, false, false, false };
		/// <summary>
		/// The d pad sustained last frame.
		/// </summary>
		private bool[] dPadSustainedLastFrame = new bool[4] { false, false, false, false };
		#endregion

		#region Unity Loop
		/// <summary>
		/// Clears this frame's Axis as Button state.
		/// This routine is invoked every frame.
		/// </summary>
		public void Update()
		{
			// Clearing these caches is what lets a new press be reported. Without it, a Down
			// result cached in one frame would keep returning true, or the old vector, in every
			// later frame.
			for (int i = 0; i < thisFrameAnalogStickVector.Length; i++)
				thisFrameAnalogStickVector[i] = Vector2.zero;
			for (int i = 0; i < thisFrameTrigger.Length; i++)
				thisFrameTrigger[i] = false;
			for (int i = 0; i < thisFrameDPad.Length; i++)
				thisFrameDPad[i] = false;
		}

		/// <summary>
		/// This routine is invoked by Unity every frame after 
		/// Update() is called by all scripts after Interpret().
		/// It is used to store this frame's data to test against 
		/// next frame enabling detection of whether
		/// an Axis as Button is down this frame
		/// or sustained (held) down over a period.
		/// </summary>
		public void LateUpdate()
		{
			// This runs after all of the frame's queries, so the stored values are what next
			// frame's Up and release checks compare against. A stick that fired an impulse this
			// frame is stored as zero, because AnalogStickSustained returns zero in that case.
			analogStickSustainedLastFrame[STICK_LF]
				= AnalogStickSustained(GamepadAxis.LeftStick);
			analogStickSustainedLastFrame[STICK_RT]
				= AnalogStickSustained(GamepadAxis.RightStick);

			triggerSustainedLastFrame[TRIGGER_LF]
				= TriggerSustained(GamepadButton.LeftTrigger);
			triggerSustainedLastFrame[TRIGGER_RT]
				= TriggerSustained(GamepadButton.RightTrigger);

			dPadSustainedLastFrame[DPAD_UP]
				= DPadSustained(GamepadButton.DPadUp);
			dPadSustainedLastFrame[DPAD_DN]
				= DPadSustained(GamepadButton.DPadDown);
			dPadSustainedLastFrame[DPAD_LF]
				= DPadSustained(GamepadButton.DPadLeft);
			dPadSustainedLastFrame[DPAD_RT]
				= DPadSustained(GamepadButton.DPadRight);
		}
		#endregion

		#region Button detection

		/// <summary>
		/// Whether the Left or Right stick axis counts as being "down" this frame.
		/// Allows for a Zero value when an Axis mode results in no value
		/// required from any operations on the AnalogStickSustained boolean data,
		/// which indicates an analog stick is sustained or held.
		/// </summary>
		/// <returns>The engaged.</returns>
		/// <param name="axis">Left or right analog stick.</param>
		/// <param name="mode">Axis as Button chosen operation.</param>
		public Vector2 AnalogStickEngaged(GamepadAxis axis, GamepadAxisMode mode = GamepadAxisMode.Sustain)
		{
			// Zero means not engaged in every mode.
			Vector2 axisEngaged = Vector2.zero;

			if (mode == GamepadAxisMode.Impulse)
			{
				axisEngaged = AnalogStickImpulsive(axis);
			}
			else if (mode == GamepadAxisMode.Sustain)
			{
				axisEngaged = AnalogStickSustained(axis);
			}
			else
			{
				//stick has met threshold and been read and confirmed engaged last frame
				// also invoked from LateUpdate() on a per frame interval basis.
				int axisId = AnalogStickToInt(axis);

				// This is the release mode. It returns last frame's held vector only on the first
				// frame the stick falls back below the threshold. For example, (0.6, 0) last frame
				// and (0.2, 0) now returns (0.6, 0). Every other frame returns zero.
				if (analogStickSustainedLastFrame[axisId] != Vector2.zero
					&& AnalogStickSustained(axis) == Vector2.zero)
				{
					axisEngaged = analogStickSustainedLastFrame[axisId];
				}
			}

			return axisEngaged;
		}

		/// <summary>
		/// Whether a trigger axis should be considered
		/// engaged this frame.
		/// </summary>
		/// <returns><c>true</c>, if engaged was triggered, <c>false</c> otherwise.</returns>
		/// <param name="trigger">Trigger.</param>
		/// <param name="mode">Axis as Button chosen operation.</param>
		private bool TriggerEngaged(GamepadButton trigger, GamepadAxisMode mode)
		{
			if (mode == GamepadAxisMode.Impulse)
				return TriggerImpulsive(trigger);
		
			return TriggerSustained(trigger);
		}

		/// <summary>
		/// Whether a dpad axis should be considered
		/// engaged this frame.
		/// </summary>
		/// <returns><c>true</c>, if engaged was dpaded, <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		/// <param name="mode">Axis as Button chosen operation.</param>
		private bool DPadEngaged(GamepadButton button, GamepadAxisMode mode)
		{
			if (mode == GamepadAxisMode.Impulse)
				return DPadImpulsive(button);
		
			return DPadSustained(button);
		}

		/// <summary>
		/// Impulsive analog stick axis detection.
		/// </summary>
		/// <returns>The stick impulsive.</returns>
		/// <param name="axis">Left or right analog stickId.</param>
		private Vector2 AnalogStickImpulsive(GamepadAxis axis)
		{
			int stickId = AnalogStickToInt(axis);

			// A second call in the same frame would see lastFrameAnalogStick already updated and
			// return zero, so the vector recorded by the first call is replayed.
			if (thisFrameAnalogStickVector[stickId] != Vector2.zero)
			{
				return thisFrameAnalogStickVector[stickId];
			}

			Vector2 vecRaw;

			vecRaw = axis == GamepadAxis.LeftStick ?
				LeftStick() : RightStick();

			// The stick vector has already had the 0.3 dead zone applied, so this 0.4 threshold
			// decides. For example, (0.25, 0.25) has magnitude of about 0.354: it is outside the
			// dead zone but not engaged.
			bool magnitude = vecRaw.magnitude >= stick_impulsive_threshold;

			//the impulsive vector having exceeded threshold
			Vector2 impulsiveEngaged = Vector2.zero;

			// in this case if stick has been sustained beyond one frame
			// indicate beyond the initial state of "down" by 
			// Vector2 (0, 0)
			if (lastFrameAnalogStick[stickId])
			{
				//stick was impulsive down and still is engaged
				lastFrameAnalogStick[stickId] = magnitude;
			}
			else
			{
				//stick is engaged, stick was impulsively engaged
				lastFrameAnalogStick[stickId] = magnitude;

				// Only the move from below to at-or-above the threshold yields a vector. The
				// previous state is the one seen by the last call, not the last frame, so this
				// mode needs polling every frame to track presses.
				if (magnitude)
					impulsiveEngaged = vecRaw;
			}

			if (impulsiveEngaged != Vector2.zero)
				thisFrameAnalogStickVector[stickId] = impulsiveEngaged;

			return impulsiveEngaged;
		}


		/// <summary>
		/// Analog Stick axis detection for buttons.
		/// </summary>
		/// <returns>The stick sustained.</returns>
		/// <param name="axis">Left or right stick.</param>
		private Vector2 AnalogStickSustained(GamepadAxis axis)
		{
			//was actually engaged to be impulsive this frame
			//this is highly valuable ensuring a consistent result
			if (thisFrameAnalogStickVector[AnalogStickToInt(axis)] != Vector2.zero)
				return Vector2.zero;

			Vector2 vecRaw;

			vecRaw = axis == GamepadAxis.LeftStick ?
				LeftStick() : RightStick();

			// This threshold equals the impulse threshold. A held stick therefore reads as
			// sustained from the frame after its impulse onward.
			bool magnitude = vecRaw.magnitude >= stick_sustained_threshold;

			return magnitude ? vecRaw : Vector2.zero;
		}

		/// <summary>
		/// Whether trigger axis as button is engaged impulsively.
		/// </summary>
		/// <returns><c>true</c>, if impulsive is downd, <c>false</c> otherwise.</returns>
		/// <param name="button">Trigger axis as GamepadButton left or right..</param>
		private bool TriggerImpulsive(GamepadButton button)
		{
			//detects precisely once a trigger axis as button is down.
			// i.e. the axis now qualifies as down this frame
			// not detected before and engaged when
			// returning true.
			int triggerId = TriggerButtonToInt(button);

			// Repeat calls in the same frame return the cached press. The first call has already
			// updated lastFrameTrigger, so a fresh check would give false.
			if (thisFrameTrigger[triggerId])
			{
				return true;
			}

			float value;

			value = button == GamepadButton.LeftTrigger ?
				LeftTrigger() : RightTrigger();

			//only the magnitude of the trigger reading is considered.
			value = Math.Abs(value);

			// Because of Math.Abs, a reading of -0.9 counts as engaged just like 0.9. A reading of
			// 0.79 in either direction does not.
			bool threshold = value >= trigger_threshold;

			bool impulsiveEngaged = false;
			// This is the same edge detection as the sticks. It is true only when the previous
			// call saw the trigger below 0.8 and this call sees it at or above.
			if (lastFrameTrigger[triggerId])
			{
				//engaged					
				lastFrameTrigger[triggerId] = threshold;
			}
			else
			{
				lastFrameTrigger[triggerId] = threshold;

				if (threshold)
					impulsiveEngaged = true;
			}
				
			if (impulsiveEngaged)
				thisFrameTrigger[triggerId] = true;

			return impulsiveEngaged;
		}

		/// <summary>
		/// Whether trigger axis as button is engaged (held down).
		/// </summary>
		/// <returns><c>true</c>, if trigger engaged, <c>false</c> otherwise.</returns>
		/// <param name="trigger">Trigger axis as GamepadButton left or right.</param>
		private bool TriggerSustained(GamepadButton trigger)
		{
			// Any button other than LeftTrigger reads the right trigger.
			if (trigger == GamepadButton.LeftTrigger)
				return Math.Abs(LeftTrigger()) >= trigger_threshold;
		
			return Math.Abs(RightTrigger()) >= trigger_threshold;
		}

		/// <summary>
		/// Whether d pad axis as button is engaged impulsively.
		/// </summary>
		/// <returns><c>true</c>, if impulsive is dpaded, <c>false</c> otherwise.</returns>
		/// <param name="button">Dpad axis as button - GamepadButton.</param>
		private bool DPadImpulsive(GamepadButton button)
		{
			//detects precisely once a d pad axis as button is down.
			// i.e. the axis now qualifies as down this frame
			// not detected before.
			int dPadId = DPadButtonToInt(button);
			// A press already cached this frame is replayed, for the same reason as with the
			// triggers.
			if (thisFrameDPad[dPadId])
				return true;

			// A press uses the same ±1 test as DPadSustained, so a partly deflected axis never
			// counts.
			bool engaged = DPadSustained(button);
			bool impulsiveEngaged = false;
			if (lastFrameDPad[dPadId])
			{
				//engaged					
				lastFrameDPad[dPadId] = engaged;
			}
			else
			{
				lastFrameDPad[dPadId] = engaged;

				if (engaged)
					impulsiveEngaged = true;
			}

			if (impulsiveEngaged)
				thisFrameDPad[dPadId] = true;

			return impulsiveEngaged;
		}

		/// <summary>
		/// Whether d pad axis as button is engaged (held down).
		/// </summary>
		/// <returns><c>true</c>, if DPad axis corresponding to GamepadButton 
		/// is sustained for this frame, <c>false</c> otherwise.</returns>
		/// <param name="button">A GamepadButton between UP, DOWN, 
		/// LEFT and RIGHT d pad axes.</param>
		private bool DPadSustained(GamepadButton button)
		{
			// A direction counts only when its axis is approximately ±1. Any button that is not
			// Up, Down or Left is tested as Right.
			if (button == GamepadButton.DPadUp)
				return Mathf.Approximately(DPadY(), 1);
			if (button == GamepadButton.DPadDown)
				return Mathf.Approximately(DPadY(), -1);
			if (button == GamepadButton.DPadLeft)
				return Mathf.Approximately(DPadX(), -1);

			return Mathf.Approximately(DPadX(), 1);
		}

		/// <summary>
		/// Gets a value indicating whether a GAMEPAD_BUTTON
		/// that conforms to the GamepadButton enum type
		/// is engaged or not.
		/// </summary>
		/// <returns><c>true</c>, if button engaged, <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		public bool GetButtonDown(GamepadButton button)
		{
			//trigger / dpad axis as button handling
			if (GamepadUtils.IsTrigger(button)
			    || GamepadUtils.IsDPad(button))
			{
				// Triggers and d-pad directions are axes, not key codes, so they go through the
				// axis-as-button state instead of Input.
				return GetAxisAsButton(
					button, GamepadButtonMode.Down);
			}

			return Input.GetKeyDown(
				GetKeyCodeFromButton(button));
		}

		/// <summary>
		/// Whether the button represented by the GamepadButton enum
		/// was released this frame.
		/// </summary>
		/// <returns><c>true</c>, if button up was gotten, <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		public bool GetButtonUp(GamepadButton button)
		{
			//trigger / dpad axis as button handling
			if (GamepadUtils.IsTrigger(button)
			    || GamepadUtils.IsDPad(button))
			{
				return GetAxisAsButton(
					button, GamepadButtonMode.Up);
			}

			return Input.GetKeyUp(
				GetKeyCodeFromButton(button));
		}

		/// <summary>
		/// Whether the button represented by the GamepadButton enum
		/// is "held" or active.
		/// </summary>
		/// <returns><c>true</c>, if button held. <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		public bool GetButtonHeld(GamepadButton button)
		{
			//trigger / dpad axis as button handling
			if (GamepadUtils.IsTrigger(button)
			    || GamepadUtils.IsDPad(button))
			{
				return GetAxisAsButton(
					button, GamepadButtonMode.Hold);
			}

			return Input.GetKey(
				GetKeyCodeFromButton(button));
		}

		/// <summary>
		/// Gets an axis as a button if button is a trigger or D-Pad.
		/// </summary>
		/// <returns><c>true</c>, if axis as button was gotten,
		/// <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		/// <param name="mode">Button State (Down, Hold or Up).</param>
		private bool GetAxisAsButton(GamepadButton button,
			GamepadButtonMode mode)
		{
			if (GamepadUtils.IsTrigger(button))
				return DetectTriggerAsButton(button, mode);
			else if (GamepadUtils.IsDPad(button))
				return DetectDPadAsButton(button, mode);
			
			return false;
		}

		/// <summary>
		/// Whether trigger axis as button is engaged
		/// for the frame depending on the chosen
		/// operation mode.
		/// </summary>
		/// <returns><c>true</c>, if axis engaged was detected, <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		private bool DetectTriggerAsButton(
			GamepadButton button, GamepadButtonMode mode)
		{
			bool axisEngaged = false;
			// Down uses the edge-detected impulse, so it is true on one frame per press.
			if (mode == GamepadButtonMode.Down)
			{
				axisEngaged = TriggerEngaged(button,
					GamepadAxisMode.Impulse);
			}
			else if (mode == GamepadButtonMode.Hold)
			{
				axisEngaged = TriggerEngaged(button,
					GamepadAxisMode.Sustain);
			}
			else
			{
				//must be GamepadButtonMode.Up
				//trigger has met threshold (previous frame)
				// and no longer in previous frame state.
				int triggerId = TriggerButtonToInt(button);
				// Up is true only on the first frame after release. LateUpdate must have stored
				// the trigger as held last frame, and it must now read below 0.8.
				axisEngaged = triggerSustainedLastFrame[triggerId]
				              && !TriggerEngaged(button,
					              GamepadAxisMode.Sustain);
			}

			return axisEngaged;
		}

		/// <summary>
		/// Whether axis is DPad as button is engaged this frame
		/// as per the specified detect operation.
		/// </summary>
		/// <returns><c>true</c>, if axis engaged is detected, <c>false</c> otherwise.</returns>
		/// <param name="button">Button.</param>
		private bool DetectDPadAsButton(
			GamepadButton button, GamepadButtonMode mode)
		{
			bool axisEngaged = false;
			if (mode == GamepadButtonMode.Down)
			{
				axisEngaged = DPadEngaged(button,
					GamepadAxisMode.Impulse);
			}
			else if (mode == GamepadButtonMode.Hold)
			{
				axisEngaged = DPadEngaged(button,
					GamepadAxisMode.Sustain);
			}
			else
			{
				//must be GamepadButtonMode.Up
				//d pad axis has met threshold (previous frame)
				// and no longer in that state
				int dPadId = DPadButtonToInt(button);
				// Up needs the direction held at the last LateUpdate and not held now.
				axisEngaged = dPadSustainedLastFrame[dPadId]
				              && !DPadEngaged(button, GamepadAxisMode.Sustain);
			}
			
			return axisEngaged;
		}
		#endregion

		#region Conversion
		private int AnalogStickToInt(GamepadAxis axis)
		{
			// Any axis other than LeftStick maps to the right stick slot.
			return axis == GamepadAxis.LeftStick ? STICK_LF : STICK_RT;
		}

		/// <summary>
		/// Any button that is not Up, Down or Left maps to the Right slot.
		/// </summary>
		private int DPadButtonToInt(GamepadButton button)
		{
			if (button == GamepadButton.DPadUp)
				return DPAD_UP;
			if (button == GamepadButton.DPadDown)
				return DPAD_DN;
			if (button == GamepadButton.DPadLeft)
				return DPAD_LF;
		
			return DPAD_RT;
		}

		/// <summary>
		/// Any button other than LeftTrigger maps to the right trigger slot.
		/// </summary>
		private int TriggerButtonToInt(GamepadButton button)
		{
			return button == GamepadButton.LeftTrigger ?
					TRIGGER_LF : TRIGGER_RT;
		}

		private KeyCode GetKeyCodeFromButton(GamepadButton button)
		{
			switch (button)
			{
				case GamepadButton.A:
					return Button.A;

				case GamepadButton.B:
					return Button.B;

				case GamepadButton.X:
					return Button.X;

				case GamepadButton.Y:
					return Button.Y;

				case GamepadButton.LeftBump:
					return Button.LeftBump;

				case GamepadButton.RightBump:
					return Button.RightBump;

				case GamepadButton.Select:
					return Button.Select;

				case GamepadButton.Start:
					return Button.Start;

				case GamepadButton.L3:
					return Button.L3;

				case GamepadButton.R3:
					return Button.R3;
			}

			// Buttons not listed above fall through to the default KeyCode value (None).
			return new KeyCode();
		}
		#endregion

		#region Triggers	
		/// <summary>
		/// Gets the left trigger axis as a float with value
		/// on a scale of -1 to 1.
		/// </summary>
		/// <returns>The trigger.</returns>
		public float LeftTrigger()
		{
			return Input.GetAxisRaw(Axis.LeftTrigger);
		}

		/// <summary>
		/// Gets the right trigger axis as a float with value
		/// on a scale of -1 to 1.
		/// </summary>
		/// <returns>The trigger.</returns>
		public float RightTrigger()
		{
			return Input.GetAxisRaw(Axis.RightTrigger);
		}
		#endregion
			
		#region Analog Sticks
		/// <summary>
		/// Left stick horizontal raw axis value.
		/// </summary>
		/// <returns>The stick x.</returns>
		private float LeftStickX()
		{
			return Input.GetAxisRaw(Axis.LeftStickX);
		}

		/// <summary>
		/// Left stick vertical raw axis value.
		/// </summary>
		/// <returns>The stick y.</returns>
		private float LeftStickY()
		{
			return Input.GetAxisRaw(Axis.LeftStickY);
		}

		/// <summary>
		/// Gets the left stick as a vector from the 
		/// analog stick's X (Horizontal) and Y (Vertical) axis
		/// where each converge on a scale of -1 to 1)
		/// Values within the Dead Zone are set as Zero.
		/// </summary>
		/// <returns>Vector of left stick from
		/// analog stick's X (Horizontal) and Y (Vertical) axis
		/// where each converge on a scale of -1 to 1).
		/// Values within the Dead Zone are set as Zero.</returns>
		public Vector2 LeftStick()
		{
			// The vector is not normalised. A full diagonal such as (1, 1) has magnitude of about
			// 1.41.
			Vector2 stick = new Vector2(LeftStickX(), LeftStickY());
			// Below 0.3 the result is exactly zero. The "!= Vector2.zero" checks elsewhere rely on
			// that to mean released.
			if (stick.magnitude < AXIS_DEAD_ZONE)
				return Vector2.zero;

			return stick;
		}

		/// <summary>
		/// Right stick horizontal raw axis value.
		/// </summary>
		/// <returns>The stick x.</returns>
		private float RightStickX()
		{
			return Input.GetAxisRaw(Axis.RightStickX);
		}

		/// <summary>
		/// Right stick vertical raw axis value.
		/// </summary>
		/// <returns>The stick y.</returns>
		private float RightStickY()
		{
			return Input.GetAxisRaw(Axis.RightStickY);
		}

		/// <summary>
		/// Gets the right stick as a vector from the 
		/// analog stick's X (Horizontal) and Y (Vertical) axis
		/// where each converge on a scale of -1 to 1.
		/// Values within the Dead Zone are set as Zero.
		/// </summary>
		/// <returns>Vector of right stick from
		/// analog stick's X (Horizontal) and Y (Vertical) axis
		/// where each converge on a scale of -1 to 1.
		/// Values within the Dead Zone are set as Zero.</returns>
		public Vector2 RightStick()
		{
			Vector2 stick = new Vector2(RightStickX(), RightStickY());
			// Uses the same 0.3 dead zone as the left stick, with exact zero below it.
			if (stick.magnitude < AXIS_DEAD_ZONE)
				return Vector2.zero;
			
			return stick;
		}
		#endregion

		#region D-Pad
		/// <summary>
		/// D-Pad axis value in left-right dimension.
		/// </summary>
		/// <returns>The x.</returns>
		private float DPadX()
		{
			return Input.GetAxis(Axis.DPadX);
		}

		/// <summary>
		/// D-Pad axis value in down-up dimension.
		/// </summary>
		/// <returns>The y.</returns>
		private float DPadY()
		{
			return Input.GetAxis(Axis.DPadY);
		}

		/// <summary>
		/// Returns a 2D float Vector2 with 
		/// ranges from (x) -1 to 1 for LEFT to RIGHT respectively
		/// and (y) -1 to 1 for DOWN to UP respectively.
		/// </summary>
		/// <returns>The pad.</returns>
		public Vector2 DPad()
		{
			// Uses the same GetAxis readings as the d-pad button checks.
			return new Vector2(DPadX(), DPadY());
		}
		#endregion
	}
}
