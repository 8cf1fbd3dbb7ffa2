/*
 * Shows one starter-pack deal as a clickable graphic, with a sale banner and discount text
 * overlaid only when the deal is on sale. Mouse enter, exit and click on the background graphic
 * are forwarded to the callbacks given to Init, and each callback receives this button. Releasing
 * gamepad A calls the same click callback.
 */
using System;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.PackageDeals
{
    public class StarterPackButton : Drawable, IGamepadElement
    {
        private readonly UniformScaledGraphic background;
        private readonly Drawable saleBanner;
        private readonly DropShadowText saleDiscountText;
        /// <summary>
        /// Callbacks are supplied through Init and invoked with this button, so one handler can
        /// serve several buttons.
        /// </summary>
        private Action<StarterPackButton> MouseEnter;
        private Action<StarterPackButton> MouseExit;
        private Action<StarterPackButton> MouseClick;
        public UserPackageDealsHandler.PackageDealDetails Deal;

        public StarterPackButton()
        {
            this.background = new UniformScaledGraphic();
            this.saleBanner = new Drawable("SaleBanner");
            this.saleDiscountText = new DropShadowText(1f, null, Utils.CreateColor(20, 0, 0));
            this.saleBanner.NineRect = new Rect(30, 0, 226, 91);
            // The banner and discount text ignore the mouse, so hover and clicks over them reach
            // the background graphic underneath.
            this.saleBanner.MouseEnabled = false;
            this.saleBanner.MouseChildren = false;
            this.saleDiscountText.MouseEnabled = false;
            this.saleBanner.MouseChildren = false;
            this.background.Events.MouseEnter += this.BackgroundEnter;
            this.background.Events.MouseClick += this.BackgroundClick;
            this.background.Events.MouseExit += this.BackgroundExit;
            this.addChild(this.background);
        }

        private void BackgroundExit(Drawable drawable)
        {
            Utils.Fire(this.MouseExit, this);
        }

        private void BackgroundClick(Drawable drawable)
        {
            Utils.Fire(this.MouseClick, this);
        }

        private void BackgroundEnter(Drawable drawable)
        {
            Utils.Fire(this.MouseEnter, this);
        }

        public void Init(UserPackageDealsHandler.PackageDealDetails deal, Action<StarterPackButton> MouseEnter, Action<StarterPackButton> MouseExit, Action<StarterPackButton> MouseClick)
        {
            this.Deal = deal;
            this.MouseEnter = MouseEnter;
            this.MouseExit = MouseExit;
            this.MouseClick = MouseClick;
            this.background.SetGraphicByID(deal.StarterPackDialogGraphicID);
            // Sale overlays are detached on every Init and re-added only for a sale deal.
            this.saleBanner.RemoveFromParent();
            this.saleDiscountText.RemoveFromParent();
            if (deal.Sale)
            {
                this.saleDiscountText.SetText(deal.DiscountText, "Verdana14", "left", 1);
                this.addChild(this.saleBanner);
                this.addChild(this.saleDiscountText);
            }
        }

        public int GetHeight()
        {
            return this.background.MaxHeight;
        }

        public int GetWidth()
        {
            return this.background.MaxWidth;
        }

        /// <summary>
        /// The banner is mirrored with ScaleX -1 and made 40 px wider than the discount text, so
        /// its X is taken from the absolute width. For example, a text width of 60 gives a width of
        /// 100 and X = 76. The text is centred vertically in a 33 px band that starts 6 px below
        /// the banner top.
        /// </summary>
        public void Layout(int width, int height)
        {
            this.background.SetSize(width, height);
            this.saleBanner.ScaleX = -1;
            this.saleBanner.Width = this.saleDiscountText.TextWidth + 40;
            this.saleBanner.X = Math.Abs(this.saleBanner.Width) - 24;
            this.saleBanner.Y = 4;
            this.saleDiscountText.X = 3;
            this.saleDiscountText.Y = this.saleBanner.Y + 6 + (33 - this.saleDiscountText.TextHeight) / 2;
        }


        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            //No need to do anything here as we only want these to be buttons for gamepads
            return false;
        }

        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Only releasing A acts as a click. It is reported as handled even when no click
            // callback is set; every other button or mode is left unhandled.
            if (button == GamepadButton.A && mode == GamepadButtonMode.Up)
            {
                if (this.MouseClick != null)
                {
                    this.MouseClick(this);
                }

                return true;
            }
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            // Axis input is never consumed.
            return false;
        }
    }
}
