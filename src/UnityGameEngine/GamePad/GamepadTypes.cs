using UnityEngine;

namespace UnityGameEngine.GamePad
{
    public enum GamepadButton { A, B, X, Y, LeftBump, RightBump, LeftTrigger, RightTrigger, DPadUp, DPadDown, DPadLeft, DPadRight, Select, Start, L3, R3, None }

    /// <summary>
    /// Down fires on the press (and again on each repeat while held), Hold every frame it stays
    /// down, Up on release.
    /// </summary>
    public enum GamepadButtonMode { Down, Hold, Up }

    public enum GamepadAxis { LeftStick, RightStick }

    /// <summary>
    /// Impulse when the stick first passes its threshold, Sustain while it stays past it, Release
    /// on the frame it falls back.
    /// </summary>
    public enum GamepadAxisMode { Impulse, Sustain, Release }

    public enum AxisDirection { None, Up, Down, Left, Right }

    public enum GamepadDevice { None, Unknown, Xbox360Win, PS4 }

    public enum LabelPosition { Top, Bottom, Left, Right, TopLeftCorner, TopRightCorner, BottomLeftCorner, BottomRightCorner }

    public enum LabelSize { Small, Medium, Large }

    /// <summary>
    /// A control the gamepad can select; each handler returns true when it used the input.
    /// </summary>
    public interface IGamepadElement
    {
        bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode);
        bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector);
        bool OnGamepadSelectionChanged(bool wasSelected);
    }

    /// <summary>
    /// Holds a set of elements (a screen or dialog); gets the input its selected element did not use.
    /// </summary>
    public interface IGamepadElementOwner
    {
        IGamepadElement[] GetAllGamepadElements();
        IGamepadElement GetDefaultGamepadElement();
        bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode);
        bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector);
    }

    /// <summary>
    /// Input Manager axis names of one controller mapping.
    /// </summary>
    public struct GamepadAxes
    {
        public string LeftStickX, LeftStickY, RightStickX, RightStickY, DPadX, DPadY, LeftTrigger, RightTrigger;
    }

    /// <summary>
    /// Key codes of one controller mapping.
    /// </summary>
    public struct GamepadButtons
    {
        public KeyCode A, B, X, Y, LeftBump, RightBump, Select, Start, L3, R3;
    }
}
