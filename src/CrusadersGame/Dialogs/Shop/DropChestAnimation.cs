/*
 * Shows a shop reward of chests as rows of animated chest graphics over a boxed background with a
 * caption, plus optional rows of bonus chests. DropChests and DisplayChests both reset state
 * through Init and then build rows; the first plays each chest's drop tween and asks for a screen
 * shake, the second sends each chest to the end of its tween at once. Chest objects are pooled in
 * a list and handed out in order through a shared index, so a later call reuses earlier instances.
 * Layout must size the display before chests are placed, since row positions come from the
 * background and chest layer sizes.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
    public class ChestDropDisplay : Drawable {
        /// <summary>
        /// Maps a minimum chest count to the size of the first, widest row; the largest value whose
        /// key the count reaches wins, so 10 chests start with a row of 8 and 50 chests with a row
        /// of 12.
        /// </summary>
        public Dictionary<int, int> StartDropSizeForNumChests = new Dictionary<int, int> { { 0, 8 }, { 40 /* threshold */, 12 } };
        static readonly int ChestDropPadding = 60;

        Drawable chestLayer = new Drawable();

        List<DropChestAnimation> chests = new List<DropChestAnimation>();
        Dictionary<string, int> chestDropsByGraphicId = new Dictionary<string, int>();

        Action resetShakePosition;
        Action<float> shake;

        Drawable background = new Drawable("ContainerBox2");
        Drawable description = new Drawable();

        /// <summary>
        /// Next pooled chest to hand out; it runs on across the main rows and the bonus rows and is
        /// reset to zero only by ClearChests.
        /// </summary>
        int chestIndex = 0;
        int lastChestDropGraphicId;
        int lastChestDropCount;
        int lastChestDropBonus;
        int? bonusChestBannerGraphic = null;

        float bonusDropY = 0;
        SimpleTimer bonusDropTimer;

        public ChestDropDisplay(Action resetShakePosition, Action<float> shake) {
            this.resetShakePosition = resetShakePosition;
            this.shake = shake;

            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            addChild(description);
            addChild(chestLayer);
        }

        public List<DropChestAnimation> Chests {
            get { return chests; }
        }

        /// <summary>
        /// The background is sized even while detached, since the caption position and the chest
        /// row spacing read its height.
        /// </summary>
        public void Layout(int width, int height, bool showBackground = true) {
            if (showBackground && !background.HasParent) {
                // Index 0 keeps the background behind the caption and the chest layer.
                addChildAt(background, 0);
            }
            if (!showBackground && background.HasParent) {
                background.RemoveFromParent();
            }
            
            background.Width = width;
            background.Height = height;
            
            chestLayer.Width = width;
            chestLayer.Height = height;
            
            description.TextAreaWidth = width - 20;
            description.X = (width - description.TextAreaWidth) / 2;
            description.Y = background.Height - description.TextHeight - 5;
        }

        public void UpdateText(string text, string font) {
            description.SetText(text, font, "center", 0.85f);
            description.Y = background.Height - description.TextHeight - 5;
        }

        /// <summary>
        /// Detaches chests without stopping the bonus timer or rewinding the pool index;
        /// ClearChests does both.
        /// </summary>
        public void Reset() {
            foreach (var c in chests) {
                if (c.Parent != null) {
                    c.RemoveFromParent();
                }
            }
        }

        public void ClearChests() {
            if (bonusDropTimer != null) {
                bonusDropTimer.Stop();
            }
            chestIndex = 0;
            for (int i = 0; i < chests.Count; i++) {
                if (chests[i].Parent != null) {
                    chests[i].RemoveFromParent();
                }
            }
        }

        public void DropChests(int chestTypeID, int count, int bonusChests = 0, int? bonusChestBannerGraphic = null) {
            Init(chestTypeID, count, bonusChests, bonusChestBannerGraphic);
            ChestDropInternal(count, true);
        }

        public void DisplayChests(int chestTypeID, int count, int bonusChests = 0, int? bonusChestBannerGraphic = null) {
            Init(chestTypeID, count, bonusChests, bonusChestBannerGraphic);
            ChestDropInternal(count, false);
        }

        /// <summary>
        /// Clearing first rewinds the pool index, so the new rows reuse existing chest objects from
        /// the start of the list.
        /// </summary>
        private void Init(int chestTypeID, int count, int bonusChests, int? bonusChestBannerGraphic) {
            ClearChests();
            if (resetShakePosition != null) {
                resetShakePosition();
            }

            var chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
            lastChestDropGraphicId = chestType.GraphicID;

            lastChestDropCount = count;
            lastChestDropBonus = bonusChests;
            this.bonusChestBannerGraphic = bonusChestBannerGraphic;
        }

        private void ChestDropInternal(int count, bool drop) {
            // shake!
            if (shake != null && drop) {
                // Integer division: 10 chests give a shake strength of 2, and fewer than 4 give 0.
                int shakeStr = count / 4;
                SimpleTimer shakeTimer = new SimpleTimer(0.2f, () => {
                    this.shake(shakeStr);
                });
            }

            int dropSize = 1;
            foreach (var sizeKvp in StartDropSizeForNumChests.Keys) {
                if (count >= sizeKvp && dropSize < StartDropSizeForNumChests[sizeKvp]) {
                    dropSize = StartDropSizeForNumChests[sizeKvp];
                }
            }
            
            float startY = chestLayer.Height - 100;
            float increment = (background.Height - 100) / 7;
            // Each row holds one chest fewer than the row before it and sits one increment higher,
            // capped at the chests left. Example, 10 chests with a 450-high background: 8 go at
            // the chest layer height minus 100, 2 remain, the row size drops to 7 and is capped to
            // 2, those go (450 − 100) / 7 = 50 higher, and the loop breaks at zero. A count of 0
            // draws one empty row and stops.
            while (dropSize > 0) {
                if (dropSize > count) {
                    dropSize = count;
                }

                DropChestRow(dropSize, startY, null, drop);
                count -= dropSize;
                dropSize--;
                startY -= increment;

                if (count == 0) {
                    break;
                }
            }

            // Bonus rows start where the next main row would have gone, one increment past the
            // last row drawn.
            if (lastChestDropBonus > 0) {
                bonusDropY = startY;

                // The bonus rows are built from this SimpleTimer callback; ClearChests calls Stop
                // on the timer before a new set is built.
                bonusDropTimer = new SimpleTimer(0.5f, () => {
                    DropBonus(drop);
                });
            }
        }

        private void DropBonus(bool drop) {
            // Splits the bonus into rows of at most 10 with sizes as even as possible, one row
            // taking the remainder. Example, 25 bonus chests: 3 rows, 9 per full row, 25 − 18 = 7
            // for the remainder row; rows go from index 2 down to 0, 25 apart, giving 7 at
            // bonusDropY − 50, then 9 at bonusDropY − 25 and 9 at bonusDropY.
            int numRows = (int)Math.Ceiling(lastChestDropBonus / 10f);
            int bigRowNum = (int)Math.Ceiling(lastChestDropBonus / (float)numRows);
            int bonusChestRowNumber = lastChestDropBonus - (bigRowNum * (numRows - 1));

            for (int bri = numRows - 1; bri >= 0; bri--) {
                int numberForThisRow = bigRowNum;

                if (bri == numRows - 1) {
                    // last row gets the remainder
                    numberForThisRow = bonusChestRowNumber;
                }

                DropChestRow(numberForThisRow, bonusDropY - (bri * 25), bonusChestBannerGraphic, drop);
            }
        }

        /// <summary>
        /// Spreads the chests evenly over the background width minus 60 of padding on each side.
        /// Example, width 600 and 3 chests: 480 / 4 = 120 apart, at X 180, 300 and 420; a single
        /// chest goes at the exact middle, 300.
        /// </summary>
        private void DropChestRow(int count, float y, int? chestBannerGraphic, bool drop) {
            int width = (int)background.Width;
            int padding = ChestDropPadding;
            int contentWidth = width - padding * 2;
            int dropIncrement = contentWidth / (count + 1);

            for (int dropIndex = 0; dropIndex < count; dropIndex++) {
                // Takes the pooled chest at the current index when one exists, otherwise creates
                // one and adds it to the pool.
                DropChestAnimation dropChestAnim = chestIndex < chests.Count ? chests[chestIndex] : null;
                chestIndex++;

                if (dropChestAnim == null) {
                    dropChestAnim = new DropChestAnimation();
                    chests.Add(dropChestAnim);
                }

                dropChestAnim.SetChestGraphic(lastChestDropGraphicId);
                
                if (chestBannerGraphic.HasValue) {
                    dropChestAnim.SetBannerGraphic(chestBannerGraphic.Value);
                }

                // Re-adding is needed because ClearChests detached every pooled chest.
                chestLayer.addChild(dropChestAnim);

                if (count == 1) {
                    dropChestAnim.X = width / 2;
                    dropChestAnim.Y = y;
                } else {
                    dropChestAnim.Y = y;
                    dropChestAnim.X  = (dropIncrement) * (dropIndex + 1) + padding;
                }
                
                if (drop) {
                    dropChestAnim.Go();
                } else {
                    dropChestAnim.GoToEnd();
                }
            }
        }
    }

    /// <summary>
    /// One chest in the drop display: a holder centered on this object's origin carries the chest
    /// graphic, an optional banner and a colored flash, and the holder is driven by a keyframe
    /// tween.
    /// </summary>
    public class DropChestAnimation : Drawable {
        static Color flashColor = new Color(159.0f / 255.0f, 0, 1, 1);
        private Action<DropChestAnimation> callback;

		Drawable chestHolder = new Drawable();
		Drawable flashChest = new Drawable();
		UniformScaledGraphic chest = new UniformScaledGraphic(86, 60, 1f);
		Drawable banner = new Drawable();
		Drawable shadow = new Drawable();
		Drawable glow = new Drawable();

		protected EffectGenericFlash flashAnimation = new EffectGenericFlash();

        MultiTransformTweener chestTweenMaker = new MultiTransformTweener();
        MultiTransformTweener shadowTweenMaker = new MultiTransformTweener();

		public DropChestAnimation() : base() {
            addChild (shadow);
            addChild(chestHolder);
            addChild(glow);
            
            // The keyframe list is static, so the first instance fills it and every later instance
            // shares it.
            if (StaticChestTransforms.Count == 0) {
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0f, 0f, -178f, 0.76f, 1.22f, null));

                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.1f, 0f, -79f, 0.77f, 1.26f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.2f, 0f, 20f, 1f, 1f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.267f, 0f, 26f, 1f, 0.875f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.367f, 0f, 11f, 0.9f, 1.06f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.533f, 0f, 12f, 0.95f, 1.02f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.633f, 0f, 26f, 1f, 1f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.667f, 0f, 21f, 1f, 1f, null));
                StaticChestTransforms.Add(new MultiTransformTweener.Transform(0.700f, 0f, 25f, 1f, 1f, null));
            }
            
            if (StaticChestTransforms.Count == 0) {
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0f, 0f, 0f, 0.76f, 0.76f, null));

                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.1f, 0f, 0f, 0.77f, 0.77f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.2f, 0f, 0f, 1f, 1f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.267f, 0f, 0f, 1f, 0.875f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.367f, 0f, 0f, 0.9f, 1.06f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.533f, 0f, 0f, 0.95f, 1.02f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.633f, 0f, 0f, 1f, 1f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.667f, 0f, 0f, 1f, 1f, null));
                StaticShadowTransforms.Add(new MultiTransformTweener.Transform(0.700f, 0f, 0f, 1f, 1f, null));
            }
		}

		public void Go() {
            // Starts the shared keyframes on the holder; GoToEnd is the path used when the display
            // skips the animation.
            chestTweenMaker.Init(chestHolder, StaticChestTransforms);
        }

		public void GoToEnd() {
            chestTweenMaker.GoToEnd(chestHolder, StaticChestTransforms);
        }

        static List<MultiTransformTweener.Transform> StaticChestTransforms = new List<MultiTransformTweener.Transform>();
        static ICollection<MultiTransformTweener.Transform> StaticShadowTransforms = new List<MultiTransformTweener.Transform>();

        public void SetChestGraphic(int graphicID) {
			// Clearing the holder drops any banner left from an earlier use of this pooled chest.
			chestHolder.RemoveAllChildren ();
			chestHolder.addChild (chest);
            chest.SetGraphicByID (graphicID);
            // Offsets by half the size so the chest is centered on the holder, which makes the X
            // and Y set by the display the chest's center.
            chest.X = -chest.Width / 2;
            chest.Y = -chest.Height / 2;
            
            // A second copy of the same graphic is loaded for the flash; its scale can only be
            // matched once it has loaded.
            flashChest.OnGraphicLoaded += FlashChestLoaded;
            flashChest.LoadFromGraphicID (graphicID);
        }

        /// <summary>
        /// Copies the visible chest's scale so the flash overlay matches its drawn size, then
        /// prepares a 0.7 flash in flashColor.
        /// </summary>
        private void FlashChestLoaded(Drawable loaded) {
            flashChest.ScaleX = chest.Contents.ScaleX;
            flashChest.ScaleY = chest.Contents.ScaleY;

            flashAnimation.Init(flashChest, 0.7f, flashColor);
        }

        public void SetBannerGraphic(int bannerGraphic) {
            banner.LoadFromGraphicID(bannerGraphic);
            chestHolder.addChild(banner);
            banner.X = chest.Width - 5;
            banner.Y = -5;
        }

        /// <summary>
        /// Overlays the flash on the chest's drawn contents and plays it; Flashed removes it again
        /// and passes this chest to the stored callback.
        /// </summary>
        public void Flash(Action<DropChestAnimation> finishedFlash) {
            chestHolder.addChild(flashAnimation);
            flashAnimation.X = chest.X + chest.Contents.X;
            flashAnimation.Y = chest.Y + chest.Contents.Y;

            callback = finishedFlash;
            flashAnimation.OnFinish = Flashed;
            flashAnimation.Go();
        }

        public void Flashed() {
            chestHolder.removeChild(flashAnimation);

            if (callback != null) {
                callback(this);
            }
        }

    }
}
