/*
 * Shows a tooltip as either a chest card or a padded text box with a rarity-framed background, an
 * optional pointer arrow and corner garnishes. Init picks the mode and rebuilds the children, so
 * it must run before Show, whose Layout reads the contents or card that Init set up. Show attaches
 * the tooltip to a parent, turns off mouse input and calls Layout. Layout sizes the box around its
 * contents, places it beside an anchor point, keeps it on screen and turns the arrow back toward
 * the anchor. Hide detaches it from the parent remembered by Show.
 */
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.Loot;

namespace CrusadersGame.GameScreen.UIComponents {

    public class ColoredGameToolTip : Drawable {

        /// <summary>
        /// Created on first use in Init and reused by later Init calls.
        /// </summary>
        private ColoredToolTip toolTipContents;
        private ChestCard card;

        private Drawable parentClip;
        /// <summary>
        /// Set by Init and read by Layout to choose between card placement and box layout.
        /// </summary>
        private bool isCard;

        //Backgrounds
        private Drawable toolTipBG = new Drawable("ContainerBox1");

        //Garnishes
        private Drawable topLeftGarnish = new Drawable("BorderFlair_4");
        /// <summary>
        /// Same graphic as the left garnish; the constructor mirrors it horizontally.
        /// </summary>
        private Drawable topRightGarnish = new Drawable("BorderFlair_4");

        //Arrow
        private Drawable toolTipArrow = new Drawable("ToolTip_AboveArrow");

        //Styling
        private string mainFont = "Tiamat12";
        /// <summary>
        /// Fonts are applied only by the next Init, so SetFonts must come before Init to take
        /// effect.
        /// </summary>
        private string secondaryFont = "Verdana10";

        public ColoredGameToolTip() : base() {
            toolTipBG.NineRect = DefaultNineRect;

            //Flip them for when they're added
            topRightGarnish.ScaleX *= -1;

            // Replaces the defaults only at construction, so a later SetFonts call still wins.
            if (GameSettings.IsConsole) {
                mainFont = "Tiamat18";
                secondaryFont = "Tiamat16";
            }
        }

        public float BackgroundWidth => toolTipBG.Width;

        public float BackgroundHeight => toolTipBG.Height;

        /// <summary>
        /// Reloads the default background and arrow graphics and detaches the arrow and garnishes.
        /// Any earlier SetBackground, SetArrow or SetGarnishes call is therefore undone and must be
        /// repeated after Init.
        /// </summary>
        public void Init(ToolTipData data, string textAlignment = null, bool reduceSpacing = true) {
            toolTipBG.LoadFromGraphicName("ContainerBox1");
            toolTipArrow.LoadFromGraphicName("ToolTip_AboveArrow");
            toolTipArrow.RemoveFromParent();
            topRightGarnish.RemoveFromParent();
            topLeftGarnish.RemoveFromParent();

            removeChild(toolTipBG);
            removeChild(toolTipContents);
            removeChild(card);

            if(data.IsCard) {
                isCard = true;

                if (card == null) card = new ChestCard();
                addChild(card);
                card.Init(data.CardDef, true, data.EnchantLevel);

            } else {
                EnsureTooltipContents();

                isCard = false;
                addChild(toolTipBG);
                addChild(toolTipContents);

                toolTipContents.InitWithFont(data, 8,
                                             mainFont, secondaryFont,
                                             1f, textAlignment, reduceSpacing);
                // A null rarity uses frame 0. Otherwise the rarity value cast to int picks the
                // frame.
                toolTipBG.gotoAndStop(data.ItemRarity == null ? 0 : (int) data.ItemRarity);
            }
        }

        private void EnsureTooltipContents() {
            if (toolTipContents == null) toolTipContents = new ColoredToolTip();
        }

        public void SetFonts(string mainFont, string secondaryFont) {
            this.mainFont = mainFont;
            this.secondaryFont = secondaryFont;
        }

        public void SetBackground(string graphicName) {
            toolTipBG.LoadFromGraphicName(graphicName);
        }

        public void SetGarnishes(bool topLeft, bool topRight) {
            if (topLeft) {
                addChild(topLeftGarnish);
            } else {
                topLeftGarnish.RemoveFromParent();
            }

            if (topRight) {
                addChild(topRightGarnish);
            } else {
                topRightGarnish.RemoveFromParent();
            }
        }

        /// <summary>
        /// The graphic is loaded even when the arrow is being detached.
        /// </summary>
        public void SetArrow(bool onTooltip, string graphic = "ToolTip_AboveArrow") {
            toolTipArrow.LoadFromGraphicName(graphic);
            if(onTooltip) {
                addChild(toolTipArrow);
            } else {
                toolTipArrow.RemoveFromParent();
            }
        }

        public enum Position {
            Below,
            Left,
            Right,
            Above
        }

        public void Layout(int x, int y, Position position = Position.Above) {
            if (!isCard) {
                int PADDING_W = 15;
                int PADDING_H = 15;

                toolTipContents.X = PADDING_W;
                toolTipContents.Y = PADDING_H;

                // The background wraps the contents with 15 on each side. For example, 200x100
                // contents give a 230x130 background.
                toolTipBG.Width = toolTipContents.ToolTipWidth + PADDING_W * 2;
                toolTipBG.Height = toolTipContents.ToolTipHeight + PADDING_H * 2;

                // Passing -1 for either coordinate keeps the current X and Y and skips the anchor
                // placement and screen clamping.
                if(x != -1 && y != -1) {
                    if(position == Position.Above) {
                        // Above: with y=300, x=400 and a 230x130 box, Y=300-130-25=145 and
                        // X=400-115=285.
                        Y = y - toolTipBG.Height - 25;
                        X = x - toolTipBG.Width / 2;

                    } else if (position == Position.Below) {
                        X = x - toolTipBG.Width / 2;
                        Y = y + 25;

                    } else if(position == Position.Left) {
                        X = x - toolTipBG.Width - 25;
                        Y = y - toolTipBG.Height / 2;
                    } else {
                        Y = y - toolTipBG.Height / 2;
                        X = x + 25;
                    }

                    // Keeps the unclamped position so the arrow can later be shifted by the amount
                    // clamping moved the box.
                    x = (int) X;
                    y = (int) Y;

                    if (X < 0) X = 0;
                    // A negative Y is raised to 20, not 0.
                    if (Y < 0) Y = 20;

                    if (X + toolTipBG.Width > GameSettings.ScreenWidth) {
                        X = GameSettings.ScreenWidth - toolTipBG.Width;
                    }

                    if (Y + toolTipBG.Height > GameSettings.ScreenHeight) {
                        Y = GameSettings.ScreenHeight - toolTipBG.Height;
                    }
                } else {
                    x = (int) X;
                    y = (int) Y;
                }

                //Reset the arrow first
                toolTipArrow.Rotation = 0;
                toolTipArrow.ScaleY = 1;

                if (position == Position.Left || position == Position.Right) {
                    toolTipArrow.Y = toolTipBG.Y + toolTipBG.Height / 2;
                    // Undoes the clamping shift. If the unclamped Y was -10 and the clamped Y is
                    // 20, the arrow moves up by 30 in local space and still lines up with the
                    // anchor.
                    toolTipArrow.Y -= Y - y;

                    if(position == Position.Left) {
                        toolTipArrow.Rotation = -90;
                        toolTipArrow.X = toolTipBG.Width - 5;

                    } else if(position == Position.Right) {
                        toolTipArrow.Rotation = 90;
                        toolTipArrow.X = 5;
                    }
                }

                if(position == Position.Above || position == Position.Below) {
                    toolTipArrow.X = toolTipBG.X + toolTipBG.Width / 2;
                    toolTipArrow.X -= X - x;

                    if(position == Position.Above) {
                        // Flipped vertically so the arrow hangs below the box's bottom edge.
                        toolTipArrow.ScaleY = -1;
                        toolTipArrow.Y = toolTipBG.Y + toolTipBG.Height - 6;

                    } else if(position == Position.Below) {
                        toolTipArrow.Y = 5;
                    }
                }

                //Garnishes
                topLeftGarnish.X = toolTipBG.X - 6;
                topLeftGarnish.Y = toolTipBG.Y - 8;
                // Sits past the right edge because the mirrored garnish extends leftward from its
                // X.
                topRightGarnish.X = toolTipBG.X + toolTipBG.Width + 6;
                topRightGarnish.Y = topLeftGarnish.Y;

            } else if (x != -1 && y != -1) {
                X = x;
                // The checks below use half sizes. If the card would cross the top, it is
                // recentred on x and dropped to 10 plus half its height. It is then kept at least
                // 10 from the left and right screen edges.
                Y = y - card.FullHeight / 2;

                if (Y - card.FullHeight / 2 < 0) {
                    X = x - card.FullWidth / 2;
                    Y = 10 + card.FullHeight / 2;
                }

                if (X - card.FullWidth / 2 < 0) {
                    X = 10 + card.FullWidth / 2;
                }

                if (X + card.FullWidth / 2 > GameSettings.ScreenWidth) {
                    X = GameSettings.ScreenWidth - card.FullWidth / 2 - 10;
                }
            }
        }

        public void Show(Drawable parentClip, int x = -1, int y = -1, Position position = Position.Above) {
            this.parentClip = parentClip;
            parentClip.addChild(this);

            // The tooltip and all its current children stop taking mouse input.
            MouseEnabled = false;
            foreach (Drawable child in GetAllChildren()) {
                child.MouseEnabled = false;
            }

            Layout(x, y, position);
        }

        /// <summary>
        /// Does nothing before the first Show. The remembered parent is kept after hiding.
        /// </summary>
        public void Hide() {
            if (parentClip != null) parentClip.removeChild(this);
        }
    }
}
