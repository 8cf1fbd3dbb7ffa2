/*
 * Static helpers for gamepad input and display: button classification, angle and direction math on
 * stick vectors, detection of the connected controller, and screen rectangles of gamepad elements.
 * They also hold the selector wheel palette and lookups from buttons, axes and directions to icon
 * sheet names, frame indices and pixel sizes. Direction helpers measure angles with Vector2.Angle,
 * which is unsigned, and use a dot product to tell the side. Icon lookups fall back to the Xbox
 * sheets, index 0 or a zero size for anything they do not list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Linq;

namespace UnityGameEngine.GamePad
{
    public static class GamepadUtils
    {
        /// <summary>
        /// Every value of the GamepadButton enum, in enum order, as a lazily cast sequence.
        /// </summary>
        public static IEnumerable<GamepadButton> GetAllButtons()
        {
            return System.Enum.GetValues(typeof(GamepadButton)).Cast<GamepadButton>();
        }
        public static bool IsTrigger(GamepadButton button)
        {
            return (button == GamepadButton.LeftTrigger || button == GamepadButton.RightTrigger);
        }
        public static bool IsDPad(GamepadButton button)
        {
            return (button == GamepadButton.DPadUp || button == GamepadButton.DPadDown || button == GamepadButton.DPadLeft || button == GamepadButton.DPadRight);
        }
        /// <summary>
        /// Horizontal center at 43% of the height: 1920 × 1080 gives (960, 464.4).
        /// </summary>
        public static Vector2 GetScreenCenter(float screenWidth, float screenHeight)
        {
            return new Vector2(screenWidth * 0.5f, screenHeight * 0.43f);
        }

        /// <summary>
        /// Vector2.Angle alone is 0 to 180 with no side, so the dot product with from rotated a
        /// quarter turn decides the side. On one side the angle is returned as is; on the other it
        /// becomes 360 - angle, so 30 degrees there yields 330. The result lies from 0 up to 360,
        /// and exactly opposite vectors give 180.
        /// </summary>
        public static float GetDegreesClockwise(Vector2 from, Vector2 to)
        {
            float angle = Vector2.Angle(from, to);
            bool clockwise = Vector2.Dot(from.RotatePoint(Mathf.PI * 0.5f), to) > 0;

            if (!clockwise)
            {
                return angle;
            }
            else
            {
                return 180 - angle + 180;
            }
        }
        /// <summary>
        /// Extension method. Up and down own 45-degree cones either side of the vertical,
        /// boundaries included; everything between is left or right by the sign of x. (1, 1) is
        /// exactly 45 degrees from up and returns Up.
        /// </summary>
        public static AxisDirection GetDirectionFromVector(this Vector2 dir)
        {
            if(dir == Vector2.zero)
            {
                return AxisDirection.None;
            }
            float angle = Vector2.Angle(Vector2.up, dir);
            if(angle <= 45)
            {
                return AxisDirection.Up;
            }
            else if(angle >= 135)
            {
                return AxisDirection.Down;
            }

            bool right = Vector2.Dot(Vector2.right, dir) > 0;
            return right ? AxisDirection.Right : AxisDirection.Left;
        }
        /// <summary>
        /// Stricter variant: up and down only within 15 degrees of vertical, left and right only
        /// within 15 degrees of horizontal, and None for the diagonals between. (1, 1) returns
        /// None; (1, 0.1) is about 84 degrees from up and returns Right.
        /// </summary>
        public static AxisDirection GetHardDirectionFromVector(Vector2 dir)
        {
            if (dir == Vector2.zero)
            {
                return AxisDirection.None;
            }
            float angle = Vector2.Angle(Vector2.up, dir);
            if (angle <= 15)
            {
                return AxisDirection.Up;
            }
            else if (angle >= 165)
            {
                return AxisDirection.Down;
            }
            else if(angle >= 75 && angle <= 105)
            {
                bool right = Vector2.Dot(Vector2.right, dir) > 0;
                return right ? AxisDirection.Right : AxisDirection.Left;
            }
            return AxisDirection.None;
        }
        /// <summary>
        /// Only the first non-empty joystick name decides the result. Names are matched exactly,
        /// and any other name is treated as Xbox 360. Returns None when every slot is empty or
        /// there are no slots.
        /// </summary>
        public static GamepadDevice GetGamepadType()
        {
            string[] gamepads = Input.GetJoystickNames();
            for (int i = 0; i < gamepads.Length; i++)
            {
                if (string.IsNullOrEmpty(gamepads[i])) continue;

                Debug.Log(gamepads[i] + " is connected");

                switch (gamepads[i])
                {
                    case "Controller (XBOX 360 For Windows)":
                        {
                            return GamepadDevice.Xbox360Win;
                        }
                    case "Wireless Controller":
                        {
                            return GamepadDevice.PS4;
                        }
                    default:
                        {
                            Debug.Log("Unrecognized gamepad connected");
                            Debug.Log("Defaulting to XBOX 360");
                            return GamepadDevice.Xbox360Win;
                        }
                }
            }
            return GamepadDevice.None;
        }

        /// <summary>
        /// Returns a zero-size rect for elements that are not Drawables. Otherwise the bounds come
        /// from GetBounds and are shifted by the drawable's screen position unless local
        /// coordinates are requested.
        /// </summary>
        public static Rect GetElementRect(IGamepadElement element, bool localCoords = false)
        {
            Drawable d = element as Drawable;
            if (d == null)
            {
                return new Rect();
            }
            
            Rect rect = d.GetBounds();
            if (!localCoords)
            {
                rect.x += d.ScreenX;
                rect.y += d.ScreenY;
            }
            return rect;
        }
        /// <summary>
        /// Center in screen coordinates.
        /// </summary>
        public static Vector2 GetElementCenterPoint(IGamepadElement element)
        {
            return GetElementRect(element, false).center;
        }

        /// <summary>
        /// Fixed palette for the selector wheel, where WedgeBase is the wheel's default WedgeColor.
        /// Lerp from black by a fraction gives a darker shade with alpha kept at 1, so Green is (0,
        /// 0.65, 0) and Red is (0.7, 0, 0). Orange first mixes red and yellow halfway, then darkens
        /// that mix by 0.7 like Red and Yellow.
        /// </summary>
        public static class GamepadSelectorWheelColors
        {
            public static readonly Color Green = Color.Lerp(Color.black, Color.green, 0.65f);
            public static readonly Color Grey = Color.grey;
            public static readonly Color Black = new Color(0.1f, 0.1f, 0.1f);
            public static readonly Color Red = Color.Lerp(Color.black, Color.red, 0.7f);
            public static readonly Color Yellow = Color.Lerp(Color.black, Color.yellow, 0.7f);
            public static readonly Color Orange = Color.Lerp(Color.black, Color.Lerp(Color.red, Color.yellow, 0.5f), 0.7f);
            public static readonly Color WedgeBase = new Color(0.15f, 0, 0);
            public static readonly Color WedgeBaseMenu = new Color(0.25f, 0.25f, 0.25f);
        }

        public static class GamepadContextIcons
        {
            /// <summary>
            /// Sprite sheet names per device; None and unknown devices get the Xbox sheet, as does
            /// the axis lookup below.
            /// </summary>
            public static string GetGamepadButtonIconsGraphic(GamepadDevice device)
            {
                switch (device)
                {
                    case GamepadDevice.Xbox360Win:
                        {
                            return "UI_Gamepad_Buttons_Xbox";
                        }
                    case GamepadDevice.PS4:
                        {
                            return "UI_Gamepad_Buttons_PS4";
                        }
                    default:
                        {
                            return "UI_Gamepad_Buttons_Xbox";
                        }
                }
            }
            public static string GetGamepadAxisIconsGraphic(GamepadDevice device)
            {
                switch (device)
                {
                    case GamepadDevice.Xbox360Win:
                        {
                            return "UI_Gamepad_Axes_Xbox";
                        }
                    case GamepadDevice.PS4:
                        {
                            return "UI_Gamepad_Axes_PS4";
                        }
                    default:
                        {
                            return "UI_Gamepad_Axes_Xbox";
                        }
                }
            }
            /// <summary>
            /// Frame index in the button sheet; unlisted buttons share index 0 with X.
            /// </summary>
            public static int GetIconSequence(GamepadButton button)
            {
                switch (button)
                {
                    case GamepadButton.X:
                        {
                            return 0;
                        }
                    case GamepadButton.A:
                        {
                            return 1;
                        }
                    case GamepadButton.B:
                        {
                            return 2;
                        }
                    case GamepadButton.Y:
                        {
                            return 3;
                        }
                    case GamepadButton.LeftTrigger:
                        {
                            return 4;
                        }
                    case GamepadButton.RightTrigger:
                        {
                            return 5;
                        }
                    case GamepadButton.LeftBump:
                        {
                            return 6;
                        }
                    case GamepadButton.RightBump:
                        {
                            return 7;
                        }
                    case GamepadButton.DPadDown:
                        {
                            return 8;
                        }
                    case GamepadButton.DPadLeft:
                        {
                            return 9;
                        }
                    case GamepadButton.DPadUp:
                        {
                            return 10;
                        }
                    case GamepadButton.DPadRight:
                        {
                            return 11;
                        }
                    case GamepadButton.L3:
                        {
                            return 12;
                        }
                    case GamepadButton.R3:
                        {
                            return 13;
                        }
                    case GamepadButton.Select:
                        {
                            return 14;
                        }
                    case GamepadButton.Start:
                        {
                            return 15;
                        }
                    default:
                        {
                            return 0;
                        }
                }
            }
            /// <summary>
            /// Left stick frames are 0 to 3 and right stick frames 4 to 7, each in up, right, down,
            /// left order; None, or any other axis, returns 0.
            /// </summary>
            public static int GetIconSequence(GamepadAxis axis, AxisDirection direction)
            {
                switch (axis)
                {
                    case GamepadAxis.LeftStick:
                        {
                            switch (direction)
                            {
                                case AxisDirection.Up:
                                    {
                                        return 0;
                                    }
                                case AxisDirection.Right:
                                    {
                                        return 1;
                                    }
                                case AxisDirection.Down:
                                    {
                                        return 2;
                                    }
                                case AxisDirection.Left:
                                    {
                                        return 3;
                                    }
                            }
                            break;
                        }
                    case GamepadAxis.RightStick:
                        {
                            switch (direction)
                            {
                                case AxisDirection.Up:
                                    {
                                        return 4;
                                    }
                                case AxisDirection.Right:
                                    {
                                        return 5;
                                    }
                                case AxisDirection.Down:
                                    {
                                        return 6;
                                    }
                                case AxisDirection.Left:
                                    {
                                        return 7;
                                    }
                            }
                            break;
                        }
                }
                return 0;
            }
            /// <summary>
            /// Pixel size of a button icon. Triggers are 49 × 72 and bumpers 86 × 52 on either
            /// device branch, and buttons not listed, such as R3, Select and Start, get a zero
            /// size.
            /// </summary>
            public static Vector2 GetIconDimensions(GamepadButton button)
            {
                switch (button)
                {
                    case GamepadButton.A:
                    case GamepadButton.B:
                    case GamepadButton.X:
                    case GamepadButton.Y:
                    case GamepadButton.L3:
                        {
                            return new Vector2(52, 52);
                        }
                    case GamepadButton.LeftTrigger:
                    case GamepadButton.RightTrigger:
                        {
                            if(GamepadManager.Instance.GamepadDevice == GamepadDevice.Xbox360Win)
                            return new Vector2(49, 72);
                            else
                            return new Vector2(49, 72);
                        }
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        {
                            if (GamepadManager.Instance.GamepadDevice == GamepadDevice.Xbox360Win)
                                return new Vector2(86, 52);
                            else
                                return new Vector2(86, 52);
                        }
                    case GamepadButton.DPadUp:
                    case GamepadButton.DPadLeft:
                    case GamepadButton.DPadRight:
                    case GamepadButton.DPadDown:
                        {
                            return new Vector2(40, 40);
                        }
                }
                return new Vector2();
            }
            /// <summary>
            /// Size depends only on direction: vertical arrows are 32 × 39, horizontal 39 × 32, and
            /// None gives a zero size.
            /// </summary>
            public static Vector2 GetIconDimensions(GamepadAxis axis, AxisDirection direction)
            {
                switch (direction)
                {
                    case AxisDirection.Up:
                    case AxisDirection.Down:
                        {
                            return new Vector2(32, 39);
                        }
                    case AxisDirection.Left:
                    case AxisDirection.Right:
                        {
                            return new Vector2(39, 32);
                        }
                }
                return new Vector2();
            }
        }
    }
}
