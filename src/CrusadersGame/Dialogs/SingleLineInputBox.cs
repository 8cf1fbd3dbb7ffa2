/*
 * Shows a modal box with a title, a one-line text field and an OK button, and passes the typed
 * text to a callback when OK is pressed. Call Init first to set the title and callback, then Show.
 * Show attaches the box to its parent, lays it out and registers OnGUI with GUIManager, so Unity's
 * immediate-mode GUI draws the editable text over the drawn field background. OK and the close
 * button both end in Hide, which unregisters OnGUI; only OK runs the callback.
 */
namespace CrusadersGame.Dialogs
{
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.Dialogs;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    internal class SingleLineInputBox : Dialog
    {
        private System.Action<string> callbackFunction;

        private Drawable background = new Drawable("BGStandard");

        private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);

        private Drawable textFieldBG = new Drawable("UITextFieldBackGround");

        private DrawableButton okButton = new DrawableButton("Button_SimpleGreen", string.Empty);

        private Drawable titleText = new Drawable();

        /// <summary>
        /// Holds the field's current contents. OnGUI writes it back on every GUI pass and OK passes
        /// it to the callback. It starts non-empty, so the field opens with text already in it.
        /// </summary>
        private string linkCode = "test";

        public SingleLineInputBox(Drawable parentClip)
            : base(parentClip)
        {
            this.addChild(this.background);
            this.addChild(this.closeButton);
            this.addChild(this.textFieldBG);
            this.addChild(this.titleText);
            this.addChild(this.okButton);

            this.background.NineRect = new Rect(0.49f, 0.79f, 0.50f, 0.80f);
            this.background.Width = GameSettings.ScreenWidth * 0.50f;
            this.background.Height = GameSettings.ScreenHeight * 0.15f;
            this.textFieldBG.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
            this.textFieldBG.Width = this.background.Width * (3f / 5f);
            this.textFieldBG.Height = 25;

            this.closeButton.OnClick += this.OnCloseButtonPressed;
            this.okButton.SetButtonText("OK", "Tiamat14");
            // The OK button takes the width left beside the field, less 60 for gaps. With
            // ScreenWidth 1000 the background is 500, the field 300 and the button 140. Layout
            // then places the button at x 335, so it ends at 475.
            this.okButton.SetWidth((int)(this.background.Width - this.textFieldBG.Width - 60));
            this.okButton.OnClick += this.okButtonPressed;
        }

        private void okButtonPressed()
        {
            if (this.callbackFunction != null)
            {
                this.callbackFunction(this.linkCode);
            }

            this.Hide();
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);
            // Unregistering here means every close path stops the field being drawn once the box
            // is hidden.
            GUIManager.Instance.Remove(this);
        }

        public void OnGUI()
        {
            float zoom = GameSettings.Default2DCamera.scale;
            GUIStyle style = new GUIStyle("Label");
            style.normal.textColor = Color.black;
            GUI.skin.settings.cursorColor = Color.black;
            // The field background's position is in scene units, so it is multiplied by the 2D
            // camera scale to get GUI pixels. The extra 10 indents the text inside the background,
            // and input is capped at 19 characters.
            this.linkCode = GUI.TextField(new Rect((this.textFieldBG.ScreenX + 10) * zoom, this.textFieldBG.ScreenY * zoom, this.textFieldBG.Width * zoom, this.textFieldBG.Height * zoom), this.linkCode, 19, style);
        }

        private void OnCloseButtonPressed()
        {
            this.Hide();
        }

        public void Init(string title = "", System.Action<string> callbackFunction = null)
        {
            this.callbackFunction = callbackFunction;
            this.titleText.SetText(title, "Tiamat16");
        }

        public void Show()
        {
            this.parentClip.addChild(this);
            this.ShowDialog(null);
            this.Layout();
            GUIManager.Instance.Add(this, this.OnGUI);
        }

        public void Layout()
        {
            this.closeButton.X = this.background.X + this.background.Width - this.closeButton.Width - 15;
            this.closeButton.Y = this.background.Y + 12;
            this.titleText.X = 20;
            this.titleText.Y = 20;
            this.textFieldBG.X = this.titleText.X;
            // This depends on titleText.TextHeight, so Init must set the title before Show lays
            // the box out.
            this.textFieldBG.Y = this.titleText.Y + this.titleText.TextHeight + 10;
            this.okButton.X = this.textFieldBG.X + this.textFieldBG.Width + 15;
            this.okButton.Y = this.textFieldBG.Y + ((this.textFieldBG.Height - this.okButton.Height) / 2);
        }
    }
}
