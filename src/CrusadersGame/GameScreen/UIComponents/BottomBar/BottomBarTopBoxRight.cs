/*
 * Right half of the bottom bar's top strip, mirroring the left half: an attack prompt (RightBump)
 * and a menu prompt (RightTrigger), laid out leftward from the right edge in front of a
 * horizontally flipped highlight box. Select tweens the highlight to −Width and Deselect tweens it
 * to −2·Width over 0.2 s. Layout snaps the highlight to whichever of those positions matches the
 * current state. While selected, the attack prompt is held at quarter alpha and greyscale, and
 * SetActive leaves it alone. Focus and wheel events from the GamepadManager dispatcher set
 * Enabled, which fades the remaining prompts.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.GamePad;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class BottomBarTopBoxRight : Drawable
    {
        //view
        private Drawable background = new Drawable("MainScreen_HighlightBox");
        private ConsoleButton attackButton = new ConsoleButton();
        private DropShadowText attackText = new DropShadowText();        
        private ConsoleButton menuButton = new ConsoleButton();
        private DropShadowText menuText = new DropShadowText();
        private string[] textFonts = new[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
        private SimpleTween backgroundMove = new SimpleTween();

        private bool enabled = false;
        private IGamepadElementOwner elementOwner;
        
        //properties
        
        private bool selected;
        private int baseWidth = 355;
        private int baseHeight = 97;

        public BottomBarTopBoxRight(CrusadersGameController controller)
        {
            addChild(background);
            addChild(attackButton);
            addChild(attackText);
            addChild(menuButton);
            addChild(menuText);
            
            attackButton.Init(new ConsoleButtonData(GamepadButton.RightBump));
            menuButton.Init(new ConsoleButtonData(GamepadButton.RightTrigger));
            elementOwner = (ConsoleCrusadersGameScreen)controller.GameScreen;
            GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
            GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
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

        public void Deselect()
        {
            selected = false;
            // Tweens from the current position to −2·Width, the same spot Layout uses when
            // deselected.
            backgroundMove.Init((x) => {background.X = x; },
            SimpleTween.EaseLinear,
            background.X,
            -background.Width * 2,
            0.2f,
            false);

            // When deselected, the attack prompt is shown at full opacity and in colour.
            attackButton.Alpha = 1;
            attackButton.Greyscale = false;
            attackText.Alpha = 1;
            attackText.Greyscale = false;
        }
        
        public void Select()
        {
            selected = true;
            // Tweens to −Width, the same spot Layout uses when selected.
            backgroundMove.Init((x) => {background.X = x; },
            SimpleTween.EaseLinear,
            background.X,
            -background.Width,
            0.2f,
            false);
            
            // When selected, the attack prompt is held at quarter alpha and greyscale, and
            // SetActive skips it.
            attackButton.Alpha = 0.25f;
            attackButton.Greyscale = true;
            attackText.Alpha = 0.25f;
            attackText.Greyscale = true;
        }
        
        public void Layout(int width, int height)
        {
        	// Scale comes from the 355 design width: width 355 gives scale 1 and offsets of 90 and
        	// 50.
        	float scale = (float)width / (float)this.baseWidth;
            background.ScaleY = background.ScaleX = scale;
            
            int buttonOffset = (int)(90 * scale);
            int textOffset = (int)(50 * scale);
        	
        	// The negative ScaleX mirrors the highlight box horizontally.
        	background.ScaleX = -scale;
            background.X = width;
            // The final position follows the selected state: −Width when selected and −2·Width
            // otherwise.
            background.X =  selected ? -background.Width : -background.Width * 2;
            
            attackButton.ScaleY = attackButton.ScaleX = scale;
            // The attack button's right edge sits buttonOffset + textOffset in from the right:
            // width 355 puts it at 215.
            attackButton.X = width - buttonOffset - textOffset - attackButton.Width;
            attackButton.Y = (height - (attackButton.Height + attackText.TextHeight))/2;

            attackText.TextAreaHeight = (height - attackButton.Height)/2;
            // The attack label text is set on every Layout through the height-based overload with
            // the textFonts list.
            attackText.SetText("ATTACK MODE",  attackText.TextAreaHeight, textFonts,"left",1f);
            attackText.X = attackButton.X + (attackButton.Width - attackText.TextWidth) / 2f;
            attackText.Y = attackButton.Y + attackButton.Height;
            
            menuButton.ScaleY = menuButton.ScaleX = scale;
            // The menu button sits to the left of the attack button, separated by a textOffset
            // gap.
            menuButton.X = attackButton.X - textOffset - menuButton.Width;
            menuButton.Y = (height - menuButton.Height) / 2f;
            
            // Reuses the attack label's font, so the attack label must be set first.
            menuText.SetText("MENU",  attackText.GetFont(), "left", 1f);
            // Right-aligns the menu label against the menu button's left edge.
            menuText.X = menuButton.X - menuText.TextWidth;
            menuText.Y = menuButton.Y + (menuButton.Height - menuText.TextHeight) / 2f;
        }
        
        private void SetActive(bool active)
        {
        	Color drawColor = Color.white;
            // Color.white has alpha 1, so prompts are drawn at alpha 1 when active and 0.85
            // otherwise.
            float alpha = active ? drawColor.a : Mathf.Clamp01(drawColor.a - 0.15f);

            if (!selected)
            {
                attackButton.Greyscale = !active;
                attackButton.Alpha = alpha;
                attackText.Greyscale = !active;
                attackText.Alpha = alpha;
            }
            
            menuButton.Greyscale = !active;
            menuButton.Alpha = alpha;
            menuText.Greyscale = !active;
            menuText.Alpha = alpha;
        }
        
        private void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            // Enabled only while focus is on the game screen captured in the constructor.
            Enabled = elementOwner == newOwner;
        }
        
        private void WheelShownEvent(bool shown)
        {
            Enabled = !shown;
        }
    }
}
