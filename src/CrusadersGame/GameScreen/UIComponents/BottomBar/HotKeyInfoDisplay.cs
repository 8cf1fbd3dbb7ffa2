/*
 * Shows a hotkey icon in the bottom bar. Hovering over it fills a KeyboardShortcutTooltip with the
 * two fixed text columns below and places the tooltip on the dialog manager's UI layer, above and
 * to the left of the icon; moving the pointer off the icon removes it.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class HotKeyInfoDisplay : Drawable
    {
        private Drawable icon = new Drawable("Icon_Hotkey");
        private KeyboardShortcutTooltip kbst = new KeyboardShortcutTooltip();
        private readonly string title = "Hotkeys";
        /// <summary>
        /// Each row here lines up with the same row in rightColumn. Adding, removing or reordering
        /// a hotkey means editing both strings the same way, or the keys will sit beside the wrong
        /// actions.
        /// </summary>
        private readonly string leftColumn = "Esc\n" +
                          "J\n" +
                          "I\n" +
                          "M\n" +
                          "S\n" +
                          "A\n" +
                          "C\n" +
                          "O\n" +
                          "H\n" +
                          "B\n" +
                          "R\n" +
                          "Q\n" +
                          "W\n" +
                          "E\n" +
                          "G\n" +
                          "T\n" +
                          "Y\n" +
                          "1-0\n" +
                          "LeftArrow\n" +
                          "RightArrow\n" +
                          "Alt+LeftArrow\n" +
                          "Alt+RightArrow\n";
        private readonly string rightColumn = "Main Menu / Close Active Dialog\n" +
                          "Journal\n" +
                          "Inventory\n" +
                          "Campaign Map\n" +
                          "Shop\n" +
                          "Achievements\n" +
                          "Collections\n" +
                          "Chest Screen\n" +
                          "Event\n" +
                          "Blessings\n" +
                          "Complete Adventure\n" +
                          "Load Formation 1\n" +
                          "Load Formation 2\n" +
                          "Load Formation 3\n" +
                          "Toggle Auto-Progress\n" +
                          "Toggle Top UI\n" +
                          "Toggle Scientific Notation\n" +
                          "Use Champion Ultimate\n" +
                          "Go to Previous Area\n" +
                          "Go to Next Area\n" +
                          "Show Previous 5 Areas in Level List\n" +
                          "Show Next 5 Areas in Level List\n";
        public HotKeyInfoDisplay()
        {
            addChild(icon);
            // The tooltip follows the icon's own enter and exit events, not the whole drawable's.
            icon.Events.MouseEnter += OnMouseEnter;
            icon.Events.MouseExit += OnMouseExit;

        }

        public Drawable Icon
        {
            get { return icon; }
        }

        private void OnMouseExit(Drawable e)
        {
            kbst.RemoveFromParent();
        }

        private void OnMouseEnter(Drawable e)
        {
            // Init runs again on every hover and centres the key column. The tooltip is then
            // placed so its right edge meets the icon's screen X and its bottom sits 10 px above
            // the icon.
            kbst.Init(title, leftColumn, rightColumn, "center");
            DialogManager.Instance.GetUILayer().addChild(kbst);
            kbst.X = icon.ScreenX - kbst.Width;
            kbst.Y = icon.ScreenY - kbst.Height - 10;
        }
    }
}
