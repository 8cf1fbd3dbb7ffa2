/*
 * Sets up the shared gamepad polling in GamepadInput for an Xbox 360 controller on Windows. It
 * supplies its own Input Manager axis names and the same joystick button numbering as PS4Input,
 * leaving all detection logic to the base class.
 */
using UnityEngine;

namespace UnityGameEngine.GamePad
{
    public class Xbox360WinInput : GamepadInput
    {
        /// <summary>
        /// These axis names are looked up through Input.GetAxisRaw or Input.GetAxis, so each must
        /// be defined in the project's Input Manager for the stick, trigger and D-pad reads to
        /// work.
        /// </summary>
        public Xbox360WinInput()
            : base()
        {
            // Set appropriate axis values for your controller's PC platform
            this.Axis.LeftStickX = "J_XB360Win_LeftStick_X";
            this.Axis.LeftStickY = "J_XB360Win_LeftStick_Y";
            this.Axis.RightStickX = "J_XB360Win_RightStick_X";
            this.Axis.RightStickY = "J_XB360Win_RightStick_Y";
            this.Axis.DPadX = "J_XB360Win_DPad_X";
            this.Axis.DPadY = "J_XB360Win_DPad_Y";
            this.Axis.LeftTrigger = "J_XB360Win_LeftTrigger";
            this.Axis.RightTrigger = "J_XB360Win_RightTrigger";

            // Set appropriate KeyCode values for your controller's PC platform
            this.Button.A = KeyCode.JoystickButton0;
            this.Button.B = KeyCode.JoystickButton1;
            this.Button.X = KeyCode.JoystickButton2;
            this.Button.Y = KeyCode.JoystickButton3;
            // The bumpers take buttons 4 and 5, and Select and Start take 6 and 7.
            this.Button.LeftBump = KeyCode.JoystickButton4;
            this.Button.RightBump = KeyCode.JoystickButton5;
            this.Button.Select = KeyCode.JoystickButton6;
            this.Button.Start = KeyCode.JoystickButton7;
            this.Button.L3 = KeyCode.JoystickButton8;
            this.Button.R3 = KeyCode.JoystickButton9;
        }
    }
}
