/*
 * Draws a fixed-size notice panel with a centred title, a button that opens the alpha tools
 * dialog, and mirrored border flourishes at the bottom corners. Clicking the background removes
 * the panel from its parent only when the admin setting is on. Layout must run to size the
 * background and place the text, button and flourishes.
 */
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.Alpha
{
    public class AlphaBox : Drawable
    {
        public const  int       FixedWidth  = 480;
        public const  int       FixedHeight = 150;

        private CrusadersGameController controller;
        private Drawable   background     = new Drawable("ContainerBox1Transparent");
        private Drawable   instructions   = new Drawable();
        private DrawableButton    dialogButton = new DrawableButton("Button_SimpleBlue", string.Empty);
        protected Drawable leftGarnish      = new Drawable("BorderFlair_3");
        protected Drawable rightGarnish     = new Drawable("BorderFlair_3");

        private   string     text         = "Idle Champions Alpha Test";
        private   int        xpadding     = 4;
        private   int yPadding = 10;

        /// <summary>
        /// Children are added in this order, so the button draws above the text and background, and
        /// the flourishes above all of them.
        /// </summary>
        public AlphaBox(CrusadersGameController controller)
        {
            this.addChild(this.background);
            this.addChild(this.instructions);
            this.addChild(this.dialogButton);

            // Flipping the right flourish horizontally mirrors the left one; Layout then places it
            // 3 past the right edge to match the left one 3 before the left edge.
            this.rightGarnish.ScaleX *= -1f;
            addChild(this.leftGarnish);
            addChild(this.rightGarnish);

            // The nine-slice rect lets the background stretch to any size without distorting its
            // corners.
            this.background.NineRect = Drawable.DefaultNineRect;
            this.controller = controller;
            this.background.Events.MouseClick += Events_MouseClick;

            this.dialogButton.SetButtonText("See Alpha Tools", "Tiamat14");
            this.dialogButton.OnClick = delegate
            {
                GameDialogs.Instance.ShowAlphaDialog(controller, controller.Game);
            };
        }
        private void Events_MouseClick(Drawable e)
        {
            if (GameSettings.ADMIN)
            {
                this.RemoveFromParent();
            }
        }

        public void Layout(int width, int height)
        {
            this.background.Width        = width;
            this.background.Height       = height;
            // Text wraps within the width minus padding on both sides, e.g. 472 for the fixed
            // width of 480.
            this.instructions.TextAreaWidth = width - xpadding * 2;
            this.instructions.SetText(text, "Tiamat22", "center");
            this.instructions.X          = xpadding;
            this.instructions.Y          = 2 * yPadding;
            this.dialogButton.X = (width - this.dialogButton.Width) / 2f;
            // The button sits one padding below the text's measured height, so longer wrapped text
            // pushes it down.
            this.dialogButton.Y = instructions.Y + instructions.TextHeight + yPadding;
            this.leftGarnish.X   = -3;
            // Flourishes sit 50 above the bottom edge.
            this.leftGarnish.Y   = height - 50;
            this.rightGarnish.X  = width + 3;
            this.rightGarnish.Y  = this.leftGarnish.Y;
        }
    }
}
