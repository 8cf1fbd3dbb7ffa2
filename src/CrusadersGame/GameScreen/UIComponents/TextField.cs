/*
 * Wraps a Unity IMGUI text field so it can sit inside the drawable display tree, drawn over a
 * nine-sliced border graphic. Activate registers OnGUI with GUIManager, which then draws the field
 * on each GUI pass at the border's screen position, and Deactivate unregisters it. The default
 * text acts as a placeholder: it is cleared when the field gains focus and restored when the field
 * loses focus while empty. EnterPressed is raised when Return is pressed with text that differs
 * from the last submitted text.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class TextField : Drawable
    {
        private Drawable textFieldHolder = new Drawable("QuestBar_QuestProgressBorder");
        private string textFieldText = string.Empty;
        private Vector2 offset = new Vector2(3f, 2f);
        private Rect textfieldRect = new Rect();
        /// <summary>
        /// Shared counter that gives each instance a distinct control name, which OnGUI uses to
        /// tell whether this field has keyboard focus.
        /// </summary>
        private static int count = 0;
        private int uniqueIdentifier;
        public System.Action EnterPressed;

        private string defaultText = null;
        private bool infocus = false;
        private bool enterPressed = false;

        /// <summary>
        /// Text at the time EnterPressed last fired; pressing Return again without editing does not
        /// raise it a second time.
        /// </summary>
        private string onLastEnterPressed = string.Empty;
        public TextField()
        {
            textFieldHolder.NineRect = Drawable.DefaultNineRect;
            uniqueIdentifier = count++;
            name = "Textfield" + uniqueIdentifier;
            addChild(textFieldHolder);
        }

        public void Activate()
        {
            // Activating replaces any typed text with the default.
            textFieldText = defaultText;
            GUIManager.Instance.Add(this, OnGUI);
            addChild(textFieldHolder);
        }

        public void Deactivate()
        {
            GUIManager.Instance.Remove(this);
            textFieldHolder.RemoveFromParent();
        }

        public void SetDefaultText(string defaultText)
        {
            this.defaultText = defaultText;
        }

        public string GetText()
        {
            return textFieldText;
        }

        public void SetText(string text)
        {
            this.textFieldText = text;
        }

        public void SetTextfieldOffset(Vector2 offset)
        {
            this.offset = offset;
        }

        public void Layout(int width, int height, Vector2? textfieldOffset = null)
        {
            textFieldHolder.Width = width;
            textFieldHolder.Height = height;

            if (textfieldOffset != null)
            {
                SetTextfieldOffset(textfieldOffset.Value);
            }
        }

        private void OnGUI()
        {
            CheckEnterPressed();
            GUI.skin.textField.normal.background = null;
            GUI.skin.textField.active.background = null;
            GUI.skin.textField.onHover.background = null;
            GUI.skin.textField.hover.background = null;
            GUI.skin.textField.onFocused.background = null;
            GUI.skin.textField.focused.background = null;
            // Must come immediately before GUI.TextField so the name attaches to that control.
            GUI.SetNextControlName("Textfield" + uniqueIdentifier);
            if (GUI.GetNameOfFocusedControl().Equals("Textfield" + uniqueIdentifier))
            {
                if (!infocus)
                {
                    infocus = true;

                    if (textFieldText.Equals(defaultText))
                    {
                        textFieldText = string.Empty;
                    }
                }
            }
            else
            {
                if (infocus)
                {
                    infocus = false;
                    if (textFieldText.Equals(string.Empty))
                    {
                        textFieldText = defaultText;
                    }
                }
            }

            float scale = GameSettings.Default2DCamera.scale;
            // The field is the border rectangle inset by offset on each side, multiplied by the
            // camera scale; a 100 by 30 border with offset (3, 2) at scale 2 gives a 188 by 52
            // field.
            textfieldRect.Set(scale * (textFieldHolder.ScreenX + offset.x), scale * (textFieldHolder.ScreenY + offset.y), scale * (textFieldHolder.Width - offset.x * 2f), scale * (textFieldHolder.Height - offset.y * 2f));
            // GUI.TextField returns the edited string, which becomes the stored text on every
            // pass.
            textFieldText = GUI.TextField(textfieldRect, textFieldText);
        }

        private void CheckEnterPressed()
        {
            // Runs before the field is drawn, against the current IMGUI event.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return)
            {

                if (!onLastEnterPressed.Equals(textFieldText))
                {
                    onLastEnterPressed = textFieldText;
                    if (EnterPressed != null)
                        EnterPressed();
                }
            }
        }
    }
}
