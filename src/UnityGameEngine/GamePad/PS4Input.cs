/*
 * Sets up the shared gamepad polling in GamepadInput for a PS4 controller. It fills in the axis
 * names and joystick key codes that the base class reads, so all threshold, dead-zone and
 * per-frame edge logic stays in GamepadInput.
 */
using UnityEngine;

namespace UnityGameEngine.GamePad
{
    public class PS4Input : GamepadInput
    {
        /// <summary>
        /// Each name must exist in Unity's Input Manager, because the stick, trigger and D-pad
        /// reads pass it to Input.GetAxisRaw or Input.GetAxis.
        /// </summary>
        public PS4Input()
            : base()
        {
            // Set appropriate axis values for your controller's platform
            this.Axis.LeftStickX = "J_PS4_LeftStick_X";
            this.Axis.LeftStickY = "J_PS4_LeftStick_Y";
            this.Axis.RightStickX = "J_PS4_RightStick_X";
            this.Axis.RightStickY = "J_PS4_RightStick_Y";
            this.Axis.DPadX = "J_PS4_DPad_X";
            this.Axis.DPadY = "J_PS4_DPad_Y";
            this.Axis.LeftTrigger = "J_PS4_LeftTrigger";
            this.Axis.RightTrigger = "J_PS4_RightTrigger";

            // Set appropriate KeyCode values for your controller's platform
            this.Button.A = KeyCode.JoystickButton0;
            this.Button.B = KeyCode.JoystickButton1;
            this.Button.X = KeyCode.JoystickButton2;
            this.Button.Y = KeyCode.JoystickButton3;
            // Buttons take JoystickButton0 to 9 in order A, B, X, Y, bumpers, Select, Start, L3,
            // R3; GetKeyCodeFromButton hands these to Input.GetKey, GetKeyDown and GetKeyUp.
            this.Button.LeftBump = KeyCode.JoystickButton4;
            this.Button.RightBump = KeyCode.JoystickButton5;
            this.Button.Select = KeyCode.JoystickButton6;
            this.Button.Start = KeyCode.JoystickButton7;
            this.Button.L3 = KeyCode.JoystickButton8;
            this.Button.R3 = KeyCode.JoystickButton9;
        }
    }
}
