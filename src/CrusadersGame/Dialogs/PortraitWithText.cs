/*
 * Dialog panel that shows a portrait with a titled, masked text area beside it, on either side.
 * Init sets the content and hides the panel. Show fades it in and then stretches the text
 * background and its mask out from under the portrait, which reveals the text and the close
 * button. Layout sizes the portrait, fits the text, and mirrors every piece with negative ScaleX
 * when the portrait sits on the right. When the portrait graphic finishes loading, the panel lays
 * itself out again, and if it had already expanded it snaps straight to the shown state.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;
using System;
using UnityGameEngine.Dialogs;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Dialogs
{
    public class PortraitWithText : Drawable
    {
        Drawable textBackground           = new Drawable("BGThin");

        Drawable portraitBackground       = new Drawable("NPCDialogPortrait");
        UniformScaledGraphic portrait     = new UniformScaledGraphic();
        Drawable portraitFlairTopLeft     = new Drawable("NPCDialogFlair");
        Drawable portraitFlairBottomLeft  = new Drawable("NPCDialogFlair");
        Drawable portraitFlairTopRight    = new Drawable("NPCDialogFlair");
        Drawable portraitFlairBottomRight = new Drawable("NPCDialogFlair");

        DrawableButton closeButton        = new DrawableButton("UI_CloseButton", string.Empty);
        Drawable closeButtonColorAccent   = new Drawable("UI_CloseButton_Accent");

        /// <summary>
        /// Title, body and close button are all masked by this, so they appear only as far as the
        /// mask box reaches.
        /// </summary>
        Drawable textMask                 = new Drawable();
        Drawable textTitle                = new Drawable();
        Drawable textBody                 = new Drawable();

        SimpleTween stretchTween           = new SimpleTween();
        SimpleTween fadeTween             = new SimpleTween();

        public Action OnClose;

        public PortraitWithText()
        {
            textBackground.NineRect = Drawable.DefaultNineRect;
            portraitBackground.NineRect = Drawable.DefaultNineRect;

            textMask.SetMask(2);
            textMask.MouseEnabled = false;
            textBody.SetMaskedBy(textMask);
            textTitle.SetMaskedBy(textMask);
            closeButton.SetMaskedBy(textMask);

            // The four corner flairs share one graphic; these negative scales flip it into the
            // other corners.
            portraitFlairBottomRight.ScaleX = portraitFlairTopRight.ScaleX = -1; 
            portraitFlairBottomLeft.ScaleY = portraitFlairBottomRight.ScaleY = -1;

            textTitle.Tint = new Color(1, 193f / 255f, 0);

            closeButton.OnClick = CloseClicked;

            closeButtonColorAccent.MouseEnabled = false;

            portrait.Contents.OnGraphicLoaded += (clip) =>
                                                 {
                                                     // Reuses the last stored size with a single fitting
                                                     // pass, because the loaded graphic changes the
                                                     // portrait's real dimensions.
                                                     this.Layout(this.layoutWidth, this.layoutHeight, -1);
                                                     // After the expand tween has finished, a late load
                                                     // would otherwise leave the panel half laid out, so
                                                     // it jumps to the fully shown state.
                                                     if (doneExpanding)
                                                         this.Show(true);
                                                 };

            addChild(textBackground);
            addChild(portraitBackground);
            addChild(textMask);
            addChild(textTitle);
            addChild(textBody);
            addChild(portrait);
            addChild(portraitFlairTopLeft);
            addChild(portraitFlairTopRight);
            addChild(portraitFlairBottomLeft);
            addChild(portraitFlairBottomRight);
            addChild(closeButton);

            closeButton.addChild(closeButtonColorAccent);

            // On console the thick background replaces the thin one and the corner flairs are
            // dropped; Layout also resizes the background around the portrait.
            if (GameSettings.IsConsole)
            {
                portraitBackground.LoadFromGraphicName("BGThick");

                removeChild(portraitFlairTopLeft);
                removeChild(portraitFlairTopRight);
                removeChild(portraitFlairBottomLeft);
                removeChild(portraitFlairBottomRight);
            }
        }

        public DrawableButton CloseButton
        {
            get { return closeButton; }
        }
        
        private void CloseClicked()
        {
            if (OnClose != null)
                OnClose();
        }

        public void AddCloseButton()
        {
            addChild(closeButton);
            closeButton.addChild(closeButtonColorAccent);
        }

        public void RemoveCloseButton()
        {
            removeChild(closeButton);
            closeButton.removeChild(closeButtonColorAccent);
        }

        public void Init(int portraitID, string title, string titleFont, string text, string textFont, bool portraitOnleft, Color? textHighlightColor = null)
        {
            doneExpanding = false;
            // Starts invisible with the text background collapsed, waiting for Show.
            Alpha = 0;

            portrait.SetGraphicByID(portraitID);
            textTitle.SetText(title, titleFont);
            textBody.SetText(text, textFont, "left");

            isPortraitOnLeft = portraitOnleft;

            // Replaces the plain body text set above with a highlighted version, keeping the same
            // font and alignment.
            if (textHighlightColor != null)
                textBody.SetTextWithHighlightFormating(text, textHighlightColor.Value, textFont, "left");

            // Does nothing until a Layout call with a non-zero size has stored layoutWidth and
            // layoutHeight.
            Layout(layoutWidth, layoutHeight); 
        }

        public void SetTints(Color tint)
        {
            portraitBackground.Tint = tint;
            portraitFlairBottomLeft.Tint = tint;
            portraitFlairBottomRight.Tint = tint;
            portraitFlairTopLeft.Tint = tint;
            portraitFlairTopRight.Tint = tint;
            textBackground.Tint = tint;
            closeButtonColorAccent.Tint = tint;
        }

        public bool IsExpanded
        {
            // True only while the fade or the stretch tween is running, not once expansion has
            // finished.
            get { return stretchTween.Active || fadeTween.Active; }
        }

        public void Show(bool instant = false)
        {
            // Stopping both tweens first keeps an earlier animation from overwriting the values
            // set here.
            fadeTween.Stop();
            stretchTween.Stop();
            
            if (instant)
            {
                Alpha = 1;
                textBackground.Width = TextBackgroundMaxSize;
                textMask.GetSprite().SetAsBox(TextBackgroundMaxSize, (int)textBackground.Height);
                textBackground.X = portrait.X;
                textMask.X       = portrait.X;
            }
            else
            {
                // The stretch starts only after the fade ends; the fade runs from the current
                // Alpha to 1 over 0.5 seconds.
                fadeTween.OnFinish = ExpandOutDialog;
                fadeTween.Init(delegate(float a)
                               {
                                   Alpha = a;
                               }, SimpleTween.EaseLinear, Alpha, 1, 0.5f);
            }
        }

        bool doneExpanding;

        public void ExpandOutDialog()
        {
            // Restarting starts from the present width of the text background, taken as a
            // magnitude, and runs to the full size over 0.25 seconds.
            stretchTween.Stop();

            stretchTween.OnFinish = () => doneExpanding = true;
            stretchTween.Init(Expand, SimpleTween.EaseLinear, Mathf.Abs(textBackground.Width), TextBackgroundMaxSize, .25f);
        }

        void Expand(float a)
        {
            textBackground.Width = a;
            // The mask box grows with the background, so the text and close button are revealed at
            // the same rate.
            textMask.GetSprite().SetAsBox((int)a, (int)textBackground.Height);
        }

        private int TextBackgroundMaxSize
        {
            // At least the layout width minus 10, and wider if the body text needs it. Example:
            // layoutWidth 500, portrait background 129 wide, text 400 wide, background X 10 gives
            // max(490, 129+10+400-10+5=534) = 534.
            get { return (int)Math.Max(layoutWidth - 10, portraitBackground.Width + 10 + textBody.TextWidth - textBackground.X + 5); }
        }

        int layoutWidth;
        int layoutHeight;
        bool isPortraitOnLeft;

        public void Layout(int width, int height, int maxWidth = -1)
        {
            // An empty body or a zero size leaves the previous layout and the stored size
            // untouched.
            if (width == 0 || height == 0 || textBody.GetText().Equals(string.Empty))
                return;

            // With the default, the widening loop below runs only once, because width + 40 >=
            // width right after the first pass.
            if (maxWidth == -1)
                maxWidth = width;
            
            layoutWidth = width;
            layoutHeight = height;

            portraitBackground.Height       = height;
            int portraitContentsMaxWidth;
            int portraitContentsMaxHeight;

            // Before the graphic has loaded, a square of height minus 35 stands in for its size.
            if (portrait.Contents.Height == 0)
            {
                portraitContentsMaxHeight = height - 35;
                portraitContentsMaxWidth = portraitContentsMaxHeight;
            }
            else
            {
                portrait.SetHeight(height - 35);
                portraitContentsMaxHeight = (int)portrait.Contents.Height;
                portraitContentsMaxWidth = (int)portrait.Contents.Width;
            }

            portraitBackground.Width = portraitContentsMaxWidth + 14;

            // Each pass widens the text area by 20 and re-wraps title and body, repeating while
            // the text is taller than the portrait minus 10. Only a left-side portrait repeats.
            // Example: width 500 and maxWidth 600 allow passes 0 to 3; after the fourth pass 500 +
            // 20*5 = 600 stops the loop.
            int iteration = 0;
            int assumedHeight = 0;
            do
            {
                // Example: width 500 with a 129-wide portrait background gives 500 - 129 - 20 =
                // 351 on the first pass.
                int textSpace = (int)(width - Math.Abs(portraitBackground.Width) - 10 + 20 * iteration - 10);

                textBody.TextAreaWidth = textSpace;
                textBody.SetText(textBody.GetText(), textBody.GetFont(), "left");

                textTitle.TextAreaWidth = textBody.TextAreaWidth;
                textTitle.SetText(textTitle.GetText(), textTitle.GetFont(), "left");

                assumedHeight = (int)(textTitle.TextHeight + 3 + textBody.TextHeight);    
                 
                iteration++;
                if (width + 20 * (iteration + 1) >= maxWidth)
                    break;
            } while (assumedHeight > portraitContentsMaxHeight - 10 && isPortraitOnLeft);

            // Starts collapsed to the portrait's width, sitting under it; Show or ExpandOutDialog
            // stretches it to TextBackgroundMaxSize.
            textBackground.Width = portraitContentsMaxWidth;
            // Short text gets a box just taller than the portrait, long text gets its own height
            // plus 15. Example: max height 115 with text height 80 gives 119, and text height 110
            // gives 125.
            textBackground.Height = assumedHeight < portraitContentsMaxHeight - 14 ? portraitContentsMaxHeight + 4 : assumedHeight + 15;

            textMask.GetSprite().SetAsBox((int)textBackground.Width, (int)textBackground.Height);

            if (isPortraitOnLeft)
            {
                portraitBackground.ScaleX = 1;
                portrait.ScaleX = Mathf.Abs(portrait.ScaleX);
                textBackground.ScaleX = 1;
                textMask.ScaleX = 1;

                portraitBackground.X = 0;
                portraitBackground.Y = 0;

                portrait.X = 10;
                portrait.Y = 17;

                textBackground.X = portrait.X;
                textBackground.Y = portrait.Y - 2;

                textTitle.X = portraitBackground.X + portraitBackground.Width + 10;
                textTitle.Y = textBackground.Y + 5;

                textBody.X = textTitle.X;
                textBody.Y = textTitle.Y + textTitle.TextHeight + 3;

                portraitFlairTopLeft.X = portraitBackground.X;
                portraitFlairTopLeft.Y = portraitBackground.Y;

                portraitFlairBottomLeft.X = portraitFlairTopLeft.X;
                portraitFlairBottomLeft.Y = portraitBackground.Height;

                portraitFlairTopRight.X = portraitBackground.Width + 6;
                portraitFlairTopRight.Y = portraitFlairTopLeft.Y;

                portraitFlairBottomRight.X = portraitFlairTopRight.X;
                portraitFlairBottomRight.Y = portraitFlairBottomLeft.Y;
            }
            else
            {
                // Mirrored case: the portrait background is anchored at the right edge and, with
                // negative scale, extends leftward, while the text starts at X 10.
                portraitBackground.ScaleX = -1;
                portrait.ScaleX = -Mathf.Abs(portrait.ScaleX);
                textBackground.ScaleX = -1;
                textMask.ScaleX = -1;

                portraitBackground.X = width;
                portraitBackground.Y = 0;

                portrait.X = portraitBackground.X - 10;
                portrait.Y = 17;

                textBackground.X = portrait.X;
                textBackground.Y = portrait.Y - 2;

                textTitle.X = 10;
                textTitle.Y = textBackground.Y + 5;

                textBody.X = textTitle.X;
                textBody.Y = textTitle.Y + textTitle.TextHeight + 3;

                portraitFlairTopLeft.X = portraitBackground.X + portraitBackground.Width - 6;
                portraitFlairTopLeft.Y = portraitBackground.Y;

                portraitFlairBottomLeft.X = portraitFlairTopLeft.X;
                portraitFlairBottomLeft.Y = portraitBackground.Height;

                portraitFlairTopRight.X = portraitBackground.X;
                portraitFlairTopRight.Y = portraitFlairTopLeft.Y;

                portraitFlairBottomRight.X = portraitFlairTopRight.X;
                portraitFlairBottomRight.Y = portraitFlairBottomLeft.Y;
            }

            // Placed at the right end of the fully expanded background, so the mask hides it until
            // the stretch reaches it.
            closeButton.X = textBackground.X + TextBackgroundMaxSize - closeButton.Width - 1;
            closeButton.Y = textBackground.Y + 1;

            textMask.X = textBackground.X;
            textMask.Y = textBackground.Y;

            // The flairs were removed on console, so only the background is refitted: 20 wider and
            // 21 taller than the portrait, and centred vertically on it.
            if (GameSettings.IsConsole)
            {
                portraitBackground.Width = Math.Abs(portrait.Width) + 20;
                portraitBackground.Height = portrait.Height + 21;
                portraitBackground.Y = portrait.Y + (portrait.Height - portraitBackground.Height) / 2;
            }
        }
    }
}
