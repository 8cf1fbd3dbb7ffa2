/*
 * Draws a boxed panel with a title, a fixed explanation and a button that opens the hero equipment
 * dialog and then closes the dialog that owns this panel. The constructor builds the children and
 * wires the click. Init supplies the controller and the close callback that the click uses. Layout
 * sizes and places everything for a given width and height. On console, a D-pad-down prompt is
 * added and placed near the top-right corner.
 */
using CrusadersGame.GameScreen;
using System;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoEquipmentCollectionDisplay : Drawable
    {
        private CrusadersGameController controller;
        private Action closeDialog;

        public const int BaseWidth = 220;
        public const int BaseHeight = 160;

        private Drawable background = new Drawable("ContainerBox1");
        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();

        private Drawable descriptionText = new Drawable();
        private DrawableButton progressButton = new DrawableButton("Button_SimpleGreen");
        private Drawable progressButtonText = new Drawable();

        private ConsoleButton dpadButton = new ConsoleButton();

        private int outerPadding = 10;
        private int innerPadding = 5;

        public ChampionInfoEquipmentCollectionDisplay()
        {
            addChild(background);
            addChild(titleBG);
            addChild(title);
            addChild(descriptionText);
            addChild(progressButton);
            addChild(progressButtonText);

            background.NineRect = DefaultNineRect;
            titleBG.NineRect = DefaultNineRect;
            title.SetText("Equipment Collection", "Verdana12", "left");
            progressButtonText.SetText("See Progress", "Verdana12", "left");

            progressButton.OnClick = SeeProgressClicked;

            isGamepadTraversible = true;
            if (GameSettings.IsConsole)
            {
                dpadButton.Init(new ConsoleButtonData(GamepadButton.DPadDown));
                addChild(dpadButton);
            }
        }

        public void Init(CrusadersGameController controller, Action closeDialog)
        {
            this.controller = controller;
            this.closeDialog = closeDialog;
        }

        /// <summary>
        /// The equipment dialog is opened first, then the owner is closed. If Init was never
        /// called, the controller passed is null and the close step is skipped by the
        /// null-conditional.
        /// </summary>
        private void SeeProgressClicked()
        {
            GameDialogs.Instance.ShowHeroEquipment(controller);
            closeDialog?.Invoke();
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            titleBG.Width = width - 2 * outerPadding;
            titleBG.Height = 20;
            titleBG.X = outerPadding;
            titleBG.Y = outerPadding;

            // Centres the title in the title bar using its measured text size.
            title.X = titleBG.X + (titleBG.Width - title.TextWidth) / 2;
            title.Y = titleBG.Y + (titleBG.Height - title.TextHeight) / 2;

            descriptionText.TextAreaWidth = width - 2 * outerPadding;
            // The text is set after TextAreaWidth so it wraps at the current width. Its wrapped
            // height then decides where the button goes below it.
            descriptionText.SetText("Collect all the different rarities of each loot item in order to complete your collection.", "Verdana12", "center");
            descriptionText.X = titleBG.X;
            descriptionText.Y = titleBG.Y + titleBG.Height + innerPadding;

            progressButton.SetWidth(100);
            progressButton.SetHeight(50);
            progressButton.X = background.X + (background.Width - progressButton.Width) / 2;
            progressButton.Y = descriptionText.Y + descriptionText.TextHeight + innerPadding;

            // Centres the label on the button, which is itself centred in the panel.
            progressButtonText.X = progressButton.X + (progressButton.Width - progressButtonText.TextWidth) / 2;
            progressButtonText.Y = progressButton.Y + (progressButton.Height - progressButtonText.TextHeight) / 2;

            if (GameSettings.IsConsole)
            {
                // Offsets the prompt from the top-right corner by fractions of its own size.
                dpadButton.X = width - dpadButton.Width * 3f / 4;
                dpadButton.Y = -dpadButton.Height / 4;
            }
        }
    }
}
