/*
 * Diagnostic screen that prints live stick and D-pad values, shows the last gamepad button and
 * mode, and opens a selector wheel while the left trigger is held. As a gamepad element owner it
 * receives button presses through OnGamepadOwnerButton, while Update polls the stick axes every
 * frame. Wheel entries are pooled display items that go back to the pool each time the wheel is
 * rebuilt. Init also spawns an AnalogStickVisualizer GameObject for gizmo drawing.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityGameEngine.GameScreenController;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using System.Linq;

namespace CrusadersGame.TestScreen
{
    public class GamePadTestScreen : UnityGameEngine.GameScreenController.GameScreen, IGamepadElementOwner
    {
        GameObject analogStickVisualizer;
        OutlineText axisText = new OutlineText();
        OutlineText triggerAxisText = new OutlineText();
        OutlineText buttonActionText = new OutlineText();

        /// <summary>
        /// Holds the wheel's center items. GetWheelDetails returns earlier items here before taking
        /// new ones.
        /// </summary>
        ObjectPool<TestDisplayClass> testPool = new ObjectPool<TestDisplayClass>();
        List<GamepadSelectorWheelDetails> wheelDetails = new List<GamepadSelectorWheelDetails>();

        public GamePadTestScreen(Game parentGame, ScreenController screenController)
        {
            this.screenController = screenController;
            this.parentGame = parentGame;

            Init();
        }

        public void Init()
        {
            addChild(axisText);
            addChild(triggerAxisText);
            // Text is set before Layout runs because Layout reads the TextHeight and Width of
            // these labels.
            ChangeAxisText(Vector2.zero, Vector2.zero, Vector2.zero);

            addChild(buttonActionText);
            ChangeButtonActionText(Color.white, "button");

            analogStickVisualizer = new GameObject("Analog Stick Visualizer", typeof(AnalogStickVisualizer));
            // The point where AnalogStickVisualizer draws its left-stick origin.
            analogStickVisualizer.transform.position = new Vector3(75.0f, 150.0f, 1.0f);

            Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
        }

        void ChangeButtonActionText(Color color, string text)
        {
            string append = text + " action";

            buttonActionText.SetText(append, "Tiamat36", "left", 1.0f);
            buttonActionText.Tint = color;
        }

        void Layout(int width, int height)
        {
            triggerAxisText.X = 100.0f;
            triggerAxisText.Y = 100.0f;
            axisText.X = 100.0f;
            // Places the axis text 30 below the trigger text, e.g. a 40-high trigger text at Y 100
            // puts it at 170.
            axisText.Y = triggerAxisText.Y + triggerAxisText.TextHeight + 30.0f;

            // Centres the label horizontally, e.g. a 300-wide label on a 1920 screen gets X 810.
            buttonActionText.X = (width - buttonActionText.Width) / 2.0f;
            buttonActionText.Y = 5.0f;
        }

        /// <summary>
        /// Expects at least three vectors: left stick, right stick and D-pad, in that order.
        /// </summary>
        void ChangeAxisText(params Vector2[] axes)
        {
            string compiled = "L Stick -> (" + Round(axes[0].x) + ", " + Round(axes[0].y) + ")";

            compiled = compiled + "\nR Stick -> (" + Round(axes[1].x) + ", " + Round(axes[1].y) + ")";

            compiled = compiled + "\nD Pad -> (" + Round(axes[2].x) + ", " + Round(axes[2].y) + ")";

            axisText.SetText(compiled, "Tiamat26", "left", 1.3f);
        }

        void ChangeButtonText(GamepadButton button, GamepadButtonMode mode)
        {
            string compiled = string.Empty;

            // None leaves the line empty.
            if (button != GamepadButton.None)
            {
                compiled = compiled + button + " -> " + mode;
            }

            triggerAxisText.SetText(compiled, "Tiamat26", "left", 1.2f);
        }

        float Round(float f)
        {
            // Rounds to one decimal place, e.g. 0.46 becomes 4.6, rounds to 5, and returns 0.5.
            return Mathf.Round(f * 10.0f) / 10.0f;
        }

        string ParseState(int state)
        {
            // Maps 1 to "Down", 2 to "Up" and any other value to an empty string.
            if (state == 1)
                return "Down";
            else if (state == 2)
                return "Up";
            else return string.Empty;
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            // Keeps only the children from GetAllChildren that implement IGamepadElement.
            IGamepadElement[] elements = GetAllChildren().OfType<IGamepadElement>().ToArray();

            Debug.Log("Test Screen Gamepad Elements : " + elements.Length);

            return elements;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        /// <summary>
        /// Every press updates the button text first. The method returns true only for left-trigger
        /// Down, which opens the wheel, and Up, which removes it; all other input returns false.
        /// </summary>
        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            ChangeButtonText(button, mode);

            bool doWheel = false;
            if (button == GamepadButton.LeftTrigger)
            {
                if (mode == GamepadButtonMode.Down)
                    doWheel = true;
                else if (mode == GamepadButtonMode.Up)
                {
                    GamepadManager.Instance.RemoveSelectorWheel();

                    return true;
                }
            }

            if (doWheel)
            {
                // Centre of the screen, e.g. (960, 540) on 1920 by 1080; integer division drops
                // the half on odd sizes.
                Vector2 center = new Vector2(GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);

                GamepadManager.Instance.AddSelectorWheel(center, GetWheelDetails(), 275, 100);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns every previous center item to testPool and clears the list, then builds eight
        /// fresh entries, so items from an earlier opening go back before new ones are taken.
        /// </summary>
        List<GamepadSelectorWheelDetails> GetWheelDetails()
        {
            foreach (var item in wheelDetails)
            {
                item.CenterItem.RemoveFromParent();
                testPool.ReturnObject(item.CenterItem);
            }

            wheelDetails.Clear();

            for (int i = 0; i < 8; ++i)
            {
                TestDisplayClass details = testPool.GetNextObject();

                // Entry i shows graphic ID 316 + i, so IDs 316 to 323, titled with that graphic
                // definition's name.
                details.Init(316 + i, GraphicFactory.Instance.GetGraphicDefByID(316 + i).Name);

                GamepadSelectorWheelDetails gswd = new GamepadSelectorWheelDetails(details, details, i, true);

                gswd.SetCallbacks(WheelItemActivated, null, null);

                wheelDetails.Add(gswd);
            }

            return wheelDetails;
        }

        void WheelItemActivated(int gswd, GamepadButton button)
        {
            Debug.Log(gswd);
        }

        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);
        }

        public override void Show()
        {
            base.Show();
        }

        /// <summary>
        /// The axis text is refreshed by polling here each frame; OnGamepadOwnerAxis does nothing
        /// with axis events.
        /// </summary>
        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);

            var input = GamepadManager.Instance.Input;

            Vector2 leftStick = input.LeftStick();
            Vector2 rightStick = input.RightStick();
            Vector2 dPad = input.DPad();

            ChangeAxisText(leftStick, rightStick, dPad);
        }
    }
}
