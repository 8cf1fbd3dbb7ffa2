/*
 * Builds the list of screen resolutions for a settings picker, applies the chosen one and asks the
 * player to confirm it. The constructor fills a fixed 16:9 table, then UpdateResolutions either
 * filters the monitor's reported modes or filters that table. It falls back to 1280x720 when
 * nothing is left and re-initialises the shared ButtonScrollable. ApplyResolutionChanges switches
 * the screen mode, and one SimpleTimer drives the follow-up. After a short delay a keep-or-revert
 * message box appears, and a 15-second timer calls ResetChanges to restore the saved GameSettings.
 * Answering "Yes" stores the selection in GameSettings and saves it.
 */
using CrusadersGame.Defs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    class ResolutionLogic
    {
        /// <summary>
        /// Fixed table used only in windowed 16:9 mode.
        /// </summary>
        private Resolution[] sixteenByNineResolutions;
        /// <summary>
        /// Source for the picker; UpdateResolutions clears and refills it.
        /// </summary>
        private List<Resolution> resolutions = new List<Resolution>();
        private ButtonScrollable<Resolution> resolutionsScroll = new ButtonScrollable<Resolution>();
        private SimpleTimer timer;

        public ResolutionLogic(bool fullscreen, bool sixteenByNine)
        {
            SetCommonSixteenByNineResolutions();
            UpdateResolutions(fullscreen, sixteenByNine);
            timer = new SimpleTimer();
        }

        public ButtonScrollable<Resolution> ResolutionScroll { get { return resolutionsScroll; } }

        public void UpdateResolutions(bool fullscreen, bool sixteenByNine)
        {
            // Fullscreen, or windowed with any ratio, uses the monitor's reported modes; only
            // windowed 16:9 uses the fixed table.
            if (fullscreen || (!fullscreen && !sixteenByNine))
            {
                SetResolutions(sixteenByNine);
            }
            else
            {
                resolutions.Clear();
                foreach (Resolution resolution in sixteenByNineResolutions)
                {
                    // Table entries larger than the current desktop are skipped; on a 1600x900
                    // desktop, 1920x1080 is dropped and the other three are kept.
                    if ((resolution.height > Screen.currentResolution.height)
                      || (resolution.width > Screen.currentResolution.width))
                    {
                        continue;
                    }

                    resolutions.Add(resolution);
                }
            }

            // Ensures at least one entry, so the scroller's Init never gets an empty array.
            if (resolutions.Count == 0)
            {
                Resolution r;
                r = new Resolution();
                r.width = 1280;
                r.height = 720;
                resolutions.Add(r);
            }

            UpdateResolutionScroller();
        }

        /// <summary>
        /// Walks Screen.resolutions and turns portrait entries into landscape. It drops repeats of
        /// the previous size, anything under 720 pixels high or larger than the current desktop,
        /// and optionally anything not close to 16:9.
        /// </summary>
        private void SetResolutions(bool sixteenByNineRatiosOnly)
        {
            resolutions.Clear();
            const float RATIO_DELTA = 0.1f;
            const float SIXTEEN_BY_NINE_RATIO = 16.0f / 9.0f;
            const int MINIMUM_HEIGHT = 720;
            float ratio = 0;

            // r holds the previous entry and starts at 0x0, so the first entry never counts as a
            // repeat.
            Resolution r;
            r = new Resolution();
            foreach (Resolution screenResolution in Screen.resolutions)
            {
                Resolution resolution = screenResolution;
                if (resolution.height > resolution.width)
                {
                    int swap = resolution.width;
                    resolution.width = resolution.height;
                    resolution.height = swap;
                }

                // Only a match with the immediately preceding entry is skipped; the same size
                // appearing again further on is checked again.
                if ((r.width == resolution.width) && (r.height == resolution.height))
                {
                    r = resolution;
                    continue;
                }

                // r is updated before the size filters, so the repeat check always compares with
                // the previous raw entry, even one that was filtered out.
                r = resolution;
                if ((MINIMUM_HEIGHT > resolution.height)
                  || (resolution.height > Screen.currentResolution.height)
                  || (resolution.width > Screen.currentResolution.width))
                {
                    continue;
                }

                if (sixteenByNineRatiosOnly)
                {
                    ratio = (float)r.width / (float)r.height;
                    // The tolerance is 0.1 around 1.778: 1366x768 gives 1.779 and is kept;
                    // 1920x1200 gives 1.6 and 1280x1024 gives 1.25, so both are dropped.
                    if (Math.Abs(ratio - SIXTEEN_BY_NINE_RATIO) > RATIO_DELTA)
                    {
                        continue;
                    }
                }

                resolutions.Add(resolution);
            }
        }

        private void SetCommonSixteenByNineResolutions()
        {
            sixteenByNineResolutions = new Resolution[4];

            sixteenByNineResolutions[0] = new Resolution() { width = 1280, height = 720 };
            sixteenByNineResolutions[1] = new Resolution() { width = 1366, height = 768 };
            sixteenByNineResolutions[2] = new Resolution() { width = 1600, height = 900 };
            sixteenByNineResolutions[3] = new Resolution() { width = 1920, height = 1080 };
        }

        public void ApplyResolutionChanges(bool fullscreen)
        {
            // Takes effect at once; GameSettings changes only when the player confirms.
            Screen.SetResolution(resolutionsScroll.currentlySelectedValue.width,
                                 resolutionsScroll.currentlySelectedValue.height,
                                 fullscreen);

            timer.Stop();
            // Stop comes before Start here and in KeepTheseChangesDialog, because the one timer is
            // reused for each step.
            timer.Start(0.25f, KeepTheseChangesDialog);
        }

        void KeepTheseChangesDialog()
        {
            const int TIME_TO_WAIT = 15;
            MessageBox revertChangesBox = null;
            // The variable is declared before the call so the answer lambda can capture the box
            // that the call returns.
            revertChangesBox = DialogManager.Instance.ShowMessageBox("Would you like to keep these changes?", "Yes", "No", (ok) => CheckIfKeepChanges(ok, revertChangesBox)) as MessageBox;

            timer.Stop();
            // After 15 seconds ResetChanges hides the box, if there is one, and restores the saved
            // width, height and fullscreen flag.
            timer.Start(TIME_TO_WAIT, () => ResetChanges(revertChangesBox));
        }

        void ResetChanges(MessageBox revertChangesBox)
        {
            if (revertChangesBox != null)
            {
                revertChangesBox.Hide(true);
                Screen.SetResolution(GameSettings.ResolutionWidth,
                                     GameSettings.ResolutionHeight,
                                     GameSettings.IsFullscreen);
            }
        }

        void CheckIfKeepChanges(bool shouldKeepChanges, MessageBox revertChangesBox)
        {
            // "No" hides the box and restores the saved resolution.
            if (!shouldKeepChanges)
            {
                revertChangesBox.Hide(true);
                Screen.SetResolution(GameSettings.ResolutionWidth,
                                     GameSettings.ResolutionHeight,
                                     GameSettings.IsFullscreen);
            }
            else
            {
                GameSettings.ResolutionWidth = resolutionsScroll.currentlySelectedValue.width;
                GameSettings.ResolutionHeight = resolutionsScroll.currentlySelectedValue.height;
                // Stores the current Screen.fullScreen state rather than the flag that was passed
                // to ApplyResolutionChanges.
                GameSettings.IsFullscreen = Screen.fullScreen;

                GameSettings.Instance.SaveLocalSettings();
            }
            revertChangesBox = null;
        }

        public void UpdateResolutionScroller()
        {
            bool shouldLoop = false;

            // The start index comes from the saved resolution; the list does not loop and the
            // change callback does nothing.
            resolutionsScroll.Init(resolutions.ToArray(), GetIndexOfCurrentResolution(GameSettings.ResolutionWidth, GameSettings.ResolutionHeight), shouldLoop, "Tiamat14", () => { }, ResolutionToString);
        }

        /// <summary>
        /// Returns the first exact width and height match, or 0, so a saved size that is not in the
        /// list selects the first entry.
        /// </summary>
        private int GetIndexOfCurrentResolution(int width, int height)
        {
            for (int i = 0; i < resolutions.Count; i++)
            {
                Resolution resolution = resolutions[i];
                if ((resolution.width == width)
                  && (resolution.height == height))
                {
                    return i;
                }
            }

            return 0;
        }

        private string ResolutionToString(Resolution res)
        {
            // For example, 1920 and 1080 give "1920x1080".
            return res.width + "x" + res.height;
        }
    }
}
