/*
 * Left half of the bottom bar's top strip: a formation prompt (LeftBump) and a second prompt
 * (LeftTrigger) labelled SELECT CHAMPION or ULTIMATES, drawn in front of a highlight box. Select
 * and Deselect slide the highlight to x = 0 or out to −Width with a 0.2 s linear tween, swap the
 * second label and dim or restore the formation prompt. Layout scales everything from a 355-wide
 * design and sizes the formation label from the height left under its button. The second label
 * reuses that label's font. Focus and wheel events from the GamepadManager dispatcher set Enabled,
 * which fades whichever prompts are not already held dim by selection.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.GamePad;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class BottomBarTopBoxLeft : Drawable
    {   
        //view
        private Drawable background = new Drawable("MainScreen_HighlightBox");
        private ConsoleButton formationButton = new ConsoleButton();
        private DropShadowText formationText = new DropShadowText();           
        
        private ConsoleButton selectChampionButton = new ConsoleButton();
        private DropShadowText selectChampionText = new DropShadowText();
        /// <summary>
        /// Font list passed to the height-based SetText overload for the formation label.
        /// </summary>
        private string[] textFonts = new[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
        
	    private SimpleTween backgroundMove = new SimpleTween();

        private bool enabled = false;
        private IGamepadElementOwner elementOwner;
        
        //properties
        private bool selected = true;
        private int baseWidth = 355;
        private int baseHeight = 97;

        public BottomBarTopBoxLeft(CrusadersGameController controller)
        {
            addChild(background);
            addChild(formationButton);
            addChild(formationText);
            addChild(selectChampionButton);
            addChild(selectChampionText);
            
            formationButton.Init(new ConsoleButtonData(GamepadButton.LeftBump));
            selectChampionButton.Init(new ConsoleButtonData(GamepadButton.LeftTrigger));
            elementOwner = (ConsoleCrusadersGameScreen)controller.GameScreen;
            GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
            GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
            
            // Only the formation label gets text here; the second label stays empty until Select
            // or Deselect sets it.
            formationText.SetText("FORMATION MODE" ,"Tiamat16","left",1f);
      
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

        /// <summary>
        /// Moves the highlight at once without a tween, unlike Select and Deselect; the selected
        /// field keeps its current value.
        /// </summary>
        public void InitText(bool selected = false)
        {  
            if (selected)
                background.X = 0;
            else
                background.X = -background.Width;
        }
        
        
        public void Deselect()
        {
            selected = false;
            backgroundMove.Init((x) => {background.X = x; },
            SimpleTween.EaseLinear,
            background.X,
            -background.Width,
            0.2f,
            false);
            // Uses the formation label's font so both labels match.
            selectChampionText.SetText("ULTIMATES", formationText.GetFont(),"left",1f);
            // Re-centred on the button because the new text may have a different height.
            selectChampionText.Y = selectChampionButton.Y + (selectChampionButton.Height - selectChampionText.TextHeight) / 2f;
           
            // When deselected, the formation prompt is shown at full opacity and in colour.
            formationButton.Alpha = 1;
            formationButton.Greyscale = false;
            formationText.Alpha = 1;
            formationText.Greyscale = false;
        }
        

        public void Select()
        {
            selected = true;
            backgroundMove.Init((x) => {background.X = x; },
            SimpleTween.EaseLinear,
            background.X,
            0,
            0.2f,
            false);
            selectChampionText.SetText("SELECT CHAMPION", formationText.GetFont(),"left",1f);
            selectChampionText.Y = selectChampionButton.Y + (selectChampionButton.Height - selectChampionText.TextHeight) / 2f;

            // When selected, the formation prompt is held at quarter alpha and greyscale;
            // SetActive skips it while selected, so focus changes leave it dim.
            formationButton.Alpha = 0.25f;
            formationButton.Greyscale = true;
            formationText.Alpha = 0.25f;
            formationText.Greyscale = true;
        }
        
        
        public void Layout(int width, int height)
        {
            // Scale comes from the 355 design width: width 710 gives scale 2, offsets of 180 and
            // 100, and a formation button at x = 280.
            float scale = (float)width / (float)this.baseWidth;
            background.ScaleY = background.ScaleX = scale;

            int buttonOffset = (int)(90 * scale);
            int textOffset = (int)(50 * scale);
            
            formationButton.ScaleY = formationButton.ScaleX = scale;
            formationButton.X = buttonOffset + textOffset;
            // Centres the button and the label beneath it as one block within the height.
            formationButton.Y = (height - (formationButton.Height + formationText.TextHeight)) / 2f;

            // The label area is half the height left over once the button's height is removed.
            formationText.TextAreaHeight = (height - formationButton.Height) / 2;
            formationText.SetText(formationText.GetText(), formationText.TextAreaHeight, textFonts, formationText.GetAlignment(), 1f);
            formationText.X = formationButton.X + (formationButton.Width - formationText.TextWidth) / 2f;
            formationText.Y = formationButton.Y + formationButton.Height;

            selectChampionButton.ScaleY = selectChampionButton.ScaleX = scale;
            // The second button follows the formation button, separated by the same textOffset
            // gap.
            selectChampionButton.X = formationButton.X + formationButton.Width + textOffset;
            selectChampionButton.Y = (height - selectChampionButton.Height) / 2f;

            // The second label is given 120 design units of width.
            selectChampionText.TextAreaWidth = 120 * scale;
            // Takes the font the formation label ended up with, so the formation text must be set
            // first.
            selectChampionText.SetText(selectChampionText.GetText(), formationText.GetFont(), selectChampionText.GetAlignment(), 1f);
            selectChampionText.X = selectChampionButton.X + selectChampionButton.Width;
            selectChampionText.Y = selectChampionButton.Y + (selectChampionButton.Height - selectChampionText.TextHeight) / 2f;
        }
        
        private void SetActive(bool active)
        {
        	Color drawColor = Color.white;
            // Color.white has alpha 1, so prompts are drawn at alpha 1 when active and 0.85
            // otherwise.
            float alpha = active ? drawColor.a : Mathf.Clamp01(drawColor.a - 0.15f);
            
            if (!selected)
            {
                formationButton.Greyscale = !active;
                formationButton.Alpha = alpha;
                formationText.Greyscale = !active;
                formationText.Alpha = alpha;
                
            }
            
            selectChampionButton.Greyscale = !active;
            selectChampionButton.Alpha = alpha;
            selectChampionText.Greyscale = !active;
            selectChampionText.Alpha = alpha;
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
