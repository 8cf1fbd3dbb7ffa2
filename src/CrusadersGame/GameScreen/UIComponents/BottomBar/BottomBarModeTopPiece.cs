/*
 * Draws a mode label with a gamepad button icon beside it, used as a selectable tab on the bottom
 * bar. InitText sets the label's font and tint for the selected or unselected state, then resizes
 * the piece to fit the text plus padding. Layout centres the text and hangs the icon just outside
 * the right or left edge. Focus and wheel events from the shared GamepadManager dispatcher drive
 * Enabled, which only dims and greys the icon, not the label.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;

using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GamePad;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
    public class BottomBarModeTopPiece : BottomBarTopPiece 
    {   
        private bool enabled = false;
        private IGamepadElementOwner elementOwner;
        
        private int actualwidth;
        private int actualheight;
        private DropShadowText modeText = new DropShadowText();
        private UniformScaledGraphic selectModeButton = new UniformScaledGraphic(48, 48);
        /// <summary>
        /// True places the icon past the right edge; false places it past the left edge.
        /// </summary>
        private bool buttonRight = true;
        private float padding = 10;
        protected string currentLabel = "";
        
        private string unselectedFont = "Tiamat18";
        private string selectedFont = "Tiamat22";
        
        public BottomBarModeTopPiece(string label, GamepadButton selectButton, bool buttonRight = true) :base()
        {
            addChild(modeText);
            addChild(selectModeButton);
            
            this.buttonRight = buttonRight;
            
            // The icon sheet is chosen for the current gamepad device, and the frame is chosen for
            // selectButton.
            selectModeButton.SetGraphicByName(GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice), 1); 
            selectModeButton.Contents.gotoAndStop(GamepadUtils.GamepadContextIcons.GetIconSequence(selectButton));
            
            // Left null so that the first owner reported by ChangeFocus becomes this piece's home
            // owner.
            elementOwner = null; 
            GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
            GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
            
            InitText(label, false);
        }
        
        // ------------------------------------------
        // public properties
        // ------------------------------------------
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                SetActive(value);
                enabled = value;
            }
        }
        
        public void InitText(string label, bool selected = false)
        {   
            currentLabel = label;
            modeText.SetText(label,selected ? selectedFont : unselectedFont, "left",1f);
            modeText.Tint = (selected ? Color.green : Color.white);
            // The size is the text plus padding on each side, so text measuring 100 by 20 gives
            // Layout(120, 40).
            Layout((int)(modeText.TextWidth + padding * 2), (int)(modeText.TextHeight + padding * 2));
        }
        
        public void Deselect()
        {
            Greyscale = true;
            InitText(currentLabel, false);
        }
        
        public void Select()
        {
            Greyscale = false;
            InitText(currentLabel, true);
        }
        
        public int ActualWidth { get { return actualwidth; } }
        public int ActualHeight { get { return actualheight; } }
        
        override public void Layout(int width, int height)
        {
            base.Layout(width, height);
            
            actualwidth = width;
            // ActualHeight reports 8 less than the laid-out height.
            actualheight = height - 8;
            
            modeText.X = (width - modeText.TextWidth) / 2;
            modeText.Y = (height - modeText.TextHeight) / 2;
            
            
            // X = width puts the icon's left edge on the piece's right edge; -MaxWidth puts the
            // icon's right edge on the left edge.
            selectModeButton.X = buttonRight ? width : -selectModeButton.MaxWidth;
            selectModeButton.Y = (height - selectModeButton.MaxHeight) / 2;
        }
        
        private void SetActive(bool active)
        {
        	Color drawColor = Color.white;
            // Color.white has alpha 1, so the icon is drawn at alpha 1 when active and 0.85
            // otherwise.
            float alpha = active ? drawColor.a : Mathf.Clamp01(drawColor.a - 0.15f);
            
            selectModeButton.Greyscale = !active;
            selectModeButton.Alpha = alpha;
        }
        
        private void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            // Latches the first owner seen; later events enable the piece only when focus is back
            // on that owner.
            if (elementOwner == null)
            {
                elementOwner = newOwner;
            }
            Enabled = elementOwner == newOwner;
        }
        
        private void WheelShownEvent(bool shown)
        {
            Enabled = !shown;
        }
    }
}
