/*
 * Shows a planet and a large button flanked by two arrows that swing in and out. Pressing the
 * button removes the button and arrows and fades a white flash over the panel's laid-out area,
 * then raises OnWorldDestroyed and hides the panel. Show adds the button and arrows back and
 * starts the arrow loop, which re-schedules itself only while Active. The flash size and the
 * arrows' rest positions come from Layout, so Layout must have been called first.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class ResetButtonPanel : Drawable
    {
        public bool Active;
        public Action OnWorldDestroyed;

        private Drawable pressButtonText = new Drawable("ResetDialog_PressButtonText");

        private Drawable planet = new Drawable("ResetDialog_Planet");

        private DrawableButton boomButton = new DrawableButton("ResetDialog_BoomButton", string.Empty);

        private Drawable leftArrow = new Drawable("ResetDialog_ArrowLarge");
        private Drawable rightArrow = new Drawable("ResetDialog_ArrowLarge");
        /// <summary>
        /// Largest horizontal swing of each arrow, in pixels.
        /// </summary>
        private float arrowDelta = 50f;
        private int leftArrowXStart;
        private int rightArrowXStart;

        private Drawable flash = new Drawable();

        /// <summary>
        /// Stored by Layout for the size of the flash box.
        /// </summary>
        private int layoutWidht;
        private int layoutHeight;

        public ResetButtonPanel()
        {
            addChild(pressButtonText);
            addChild(planet);
            addChild(boomButton);
            addChild(leftArrow);
            addChild(rightArrow);

            boomButton.OnClick = DestroyWorld;
        }

        private void DestroyWorld()
        {
            // Removed at once so the button cannot be pressed again while the flash runs.
            removeChild(boomButton);
            removeChild(leftArrow);
            removeChild(rightArrow);

            addChild(flash);
            flash.GetSprite().SetAsBox(layoutWidht, layoutHeight, UnityEngine.Color.white, UnityEngine.Color.white);

            flash.Alpha = 0f;

            // Fades the flash from 0 to 1 over 1 second with quadratic ease-out, then calls
            // FlashFinished.
            SimpleTween boomTween = new SimpleTween((float t) =>
                {
                    flash.Alpha = t;
                }, SimpleTween.TweenType.QuadEaseOut, 0f, 1f, 1f);

            boomTween.OnFinish = FlashFinished;
        }

        private void FlashFinished()
        {
            // OnWorldDestroyed is raised before the flash is removed and the panel hidden.
            if (OnWorldDestroyed != null)
            {
                OnWorldDestroyed();
            }

            removeChild(flash);
            Hide();
        }

        public void Show(Drawable parentClip)
        {
            addChild(boomButton);
            addChild(leftArrow);
            addChild(rightArrow);

            Active = true;
            parentClip.addChild(this);
            StartArrowTween();
        }

        public void Hide()
        {
            Active = false;

            if (Parent != null)
            {
                Parent.removeChild(this);
            }
        }

        /// <summary>
        /// Each pass runs 0 to 2π over 1 second, one full swing; OnFinish starts the next pass only
        /// while Active, so after Hide the loop ends with the current pass.
        /// </summary>
        public void StartArrowTween()
        {
            if (Active)
            {
                SimpleTween tween = new SimpleTween((float t) =>
                    {
                        UpdateArrowPositions(t);
                    }, SimpleTween.TweenType.EaseLinear, 0f, 2f * (float)Math.PI, 1f);

                tween.OnFinish = StartArrowTween;
            }
        }

        public void UpdateArrowPositions(float t)
        {
            // The arrows move in opposite directions: at t = π/2 the left one is 50 px left of its
            // start and the right one 50 px right, so they spread apart.
            leftArrow.X = leftArrowXStart - (float)Math.Sin(t) * arrowDelta;
            rightArrow.X = rightArrowXStart + (float)Math.Sin(t) * arrowDelta;
        }

        public void Layout(int width, int height)
        {
            layoutWidht = width;
            layoutHeight = height;

            pressButtonText.X = width / 2;
            pressButtonText.Y = 50f;

            planet.X = width / 2;
            planet.Y = height / 2;

            boomButton.X = width / 2;
            boomButton.Y = height - 100;

            // The arrows sit 175 px either side of the button, with the right one mirrored by
            // ScaleX -1; their rest X values are saved as ints for UpdateArrowPositions.
            leftArrow.X = boomButton.X - 175f;
            rightArrow.ScaleX = -1;
            rightArrow.X = boomButton.X + 175f;
            leftArrowXStart = (int)leftArrow.X;
            rightArrowXStart = (int)rightArrow.X;
            rightArrow.Y = boomButton.Y;
            leftArrow.Y = boomButton.Y;
        }

    }
}
