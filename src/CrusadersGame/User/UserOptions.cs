/*
 * Holds the player's settings as static values shared across the whole process. Boolean options
 * are stored as 0/1 ints, matching what Load reads and GetSaveData writes. Setters flag
 * UserData.Instance as dirty, and some also push the value to the engine or raise a change event.
 * Load writes the fields directly, so it neither marks anything dirty nor raises events; it only
 * pushes the sound volume and the scientific-notation flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserOptions
    {
        /// <summary>
        /// Defaults that apply until Load supplies a value; Load keeps them for any key missing
        /// from its data.
        /// </summary>
        private static int sound = 50;
        private static int music = 50;
        private static int autoPause = 1;
        private static int autoProgress = 0;
        private static int quality = 1;
        private static int chatEnabled = 0;

        /// <summary>
        /// Any stored value other than 1 reads as false. The setter raises PauseSettingsChanged on
        /// every set, even when the value is unchanged.
        /// </summary>
        public static bool AutoPause
        {
            get { return autoPause == 1; }
            set
            {
                autoPause = (value ? 1 : 0);
                UserData.Instance.EventDispatcher.FirePauseSettingsChanged();
                UserData.Instance.isDirty = true;
            }
        }

        public static int Sound
        {
            get { return sound; }
            set
            {
                sound = value;
                // Sound is pushed to GameSettings immediately, while Music only stores its value.
                GameSettings.SoundVolume = value;
                UserData.Instance.isDirty = true;
            }
        }
        public static int Music
        {
            get { return music; }
            set
            {
                music = value;
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// Set by AutoProgressManualToggle and never cleared here, so once set it stays true for
        /// the rest of the process, across Load calls.
        /// </summary>
        public static bool AutoProgressManuallyChangedThisSession { get; private set; }
        public static Action OnAutoProgressManuallyChanged;
        /// <summary>
        /// Acts only on a real change. OnAutoProgressChanged fires first, inside the AutoProgress
        /// setter; then the session flag is set and OnAutoProgressManuallyChanged fires.
        /// </summary>
        public static void AutoProgressManualToggle(bool value)
        {
            if((value?1:0)!=autoProgress)
            {
                AutoProgress = value;
                AutoProgressManuallyChangedThisSession = true;
                if (OnAutoProgressManuallyChanged!=null)
                {
                    OnAutoProgressManuallyChanged();
                }
            }
        }
        public static Action<bool> OnAutoProgressChanged;
        public static bool AutoProgress
        {
            get { return autoProgress == 1; }
            // Unlike most setters here, an unchanged value neither marks dirty nor raises
            // OnAutoProgressChanged.
            set
            {
                if (autoProgress != (value ? 1 : 0))
                {
                    autoProgress = (value ? 1 : 0);
                    UserData.Instance.isDirty = true;
                    if (OnAutoProgressChanged != null)
                    {
                        OnAutoProgressChanged(value);
                    }
                }
            }
        }
        public static int Quality
        {
            get { return quality; }
            set
            {
                quality = value;
                UserData.Instance.isDirty = true;
            }
        }

        public static bool ChatEnabled
        {
            get { return chatEnabled == 1; }
            set
            {
                chatEnabled = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// Storage is inverted because the field records hiding, so true stores 0. With the default
        /// of 1, notifications start off.
        /// </summary>
        public static bool StarNotifcations
        {
            get { return hideStars == 0; }
            set
            {
                hideStars = (value ? 0 : 1);
                UserData.Instance.isDirty = true;
            }
        }
        private static int hideStars = 1;

        private static int skipChestDrop = 0;
        public static bool SkipChestDrop
        {
            get { return skipChestDrop == 1; }
            set
            {
                skipChestDrop = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }


        public static Action<bool> OnForceScientificChanged;
        private static int forceScientific = 0;
        public static bool ForceScientific
        {
            get { return forceScientific == 1; }
            // Utils.ForceScientific is set before listeners run, so they read the new value there.
            set
            {
                forceScientific = (value ? 1 : 0);
                Utils.ForceScientific = value;
                if (OnForceScientificChanged != null)
                {
                    OnForceScientificChanged(value);
                }
                UserData.Instance.isDirty = true;
            }
        }

        private static int dismissNewMission = 0;
        public static bool DismissNewMission
        {
            get { return dismissNewMission == 1; }
            set
            {
                dismissNewMission = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }


        public static Action<bool> OnHideFormationCirclesChanged;
        private static int hideFormationCircles = 0;
        public static bool HideFormationCircles
        {
            get { return hideFormationCircles == 1; }
            set
            {
                hideFormationCircles = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
                if(OnHideFormationCirclesChanged!=null)
                    OnHideFormationCirclesChanged(value);
            }
        }

        private static int skipCinematicsInFreeplay = 0;
        public static bool SkipCinematicsInFreeplay
        {
            get { return skipCinematicsInFreeplay == 1; }
            set
            {
                skipCinematicsInFreeplay = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        private static int muteWhenNotActive = 0;
        public static bool MuteWhenNotActive
        {
            get { return muteWhenNotActive == 1; }
            set
            {
                muteWhenNotActive = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// Saved and loaded under the key disable_lightning.
        /// </summary>
        private static int disableFlashingEffects = 0;
        public static bool DisableFlashingEffects
        {
            get { return disableFlashingEffects == 1; }
            set
            {
                disableFlashingEffects = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        private static int disableScreenShake = 0;
        public static bool DisableScreenShake
        {
            get { return disableScreenShake == 1; }
            set
            {
                disableScreenShake = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        private static int disableBlood = 0;
        public static bool DisableBlood
        {
            get { return disableBlood == 1; }
            set
            {
                disableBlood = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// One-shot flag: while true, the next Load keeps the in-memory HideCompletedVariants
        /// instead of the stored value and resets this flag. It is not saved.
        /// </summary>
        public static bool SkipHideCompletedVariantsNextLoad = false;
        private static int hideCompletedVariants = 0;
        public static bool HideCompletedVariants
        {
            get { return hideCompletedVariants == 1; }
            set
            {
                hideCompletedVariants = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// Same one-shot rule, applied to HideLockedVariants.
        /// </summary>
        public static bool SkipHideLockedVariantsNextLoad = false;
        private static int hideLockedVariants = 0;
        public static bool HideLockedVariants
        {
            get { return hideLockedVariants == 1; }
            set
            {
                hideLockedVariants = (value ? 1 : 0);
                UserData.Instance.isDirty = true;
            }
        }

        private static int leftDPadHotkey = 0;
        public static int LeftDPadHotkey
        {
            get { return leftDPadHotkey; }
            set
            {
                leftDPadHotkey = value;
                UserData.Instance.isDirty = true;
            }
        }

        private static int rightDPadHotkey = 0;
        public static int RightDPadHotkey
        {
            get { return rightDPadHotkey; }
            set
            {
                rightDPadHotkey = value;
                UserData.Instance.isDirty = true;
            }
        }

        /// <summary>
        /// Only keys present in data overwrite fields, and data itself must not be null. Values are
        /// taken as they come, so an auto_pause of 2 reads back as false.
        /// </summary>
        public static void Load(Dictionary<string, object> data)
        {
            if (data.ContainsKey("sound")) sound = SafeRead.Int(data, "sound");
            // Runs even when sound is absent, so the engine always has the current volume after a
            // load.
            GameSettings.SoundVolume = Sound;

            
            if (data.ContainsKey("music")) music = SafeRead.Int(data, "music");

            if (data.ContainsKey("auto_pause")) autoPause = SafeRead.Int(data, "auto_pause");
            if (data.ContainsKey("auto_progress")) autoProgress = SafeRead.Int(data, "auto_progress");

            if (data.ContainsKey("quality")) quality = SafeRead.Int(data, "quality");

            if (data.ContainsKey("chat_enabled")) chatEnabled = SafeRead.Int(data, "chat_enabled");

            if (data.ContainsKey("force_scientific")) forceScientific = SafeRead.Int(data, "force_scientific");
            Utils.ForceScientific = ForceScientific;

            if (data.ContainsKey("skip_chest_drop")) skipChestDrop = SafeRead.Int(data, "skip_chest_drop");
            if (data.ContainsKey("hide_stars")) hideStars = SafeRead.Int(data, "hide_stars");

            if (data.ContainsKey("dismiss_new_mission")) dismissNewMission = SafeRead.Int(data, "dismiss_new_mission");

            if (data.ContainsKey("hide_formation_circles")) hideFormationCircles = SafeRead.Int(data, "hide_formation_circles");

            if (data.ContainsKey("skip_cinematics_in_freeplay")) skipCinematicsInFreeplay = SafeRead.Int(data, "skip_cinematics_in_freeplay");

            if (data.ContainsKey("mute_when_not_active")) muteWhenNotActive = SafeRead.Int(data, "mute_when_not_active");

            if (data.ContainsKey("disable_lightning")) disableFlashingEffects = SafeRead.Int(data, "disable_lightning");
            if (data.ContainsKey("disable_blood")) disableBlood = SafeRead.Int(data, "disable_blood");

            if (data.ContainsKey("left_dpad_hotkey")) leftDPadHotkey = SafeRead.Int(data, "left_dpad_hotkey");
            if (data.ContainsKey("right_dpad_hotkey")) rightDPadHotkey = SafeRead.Int(data, "right_dpad_hotkey");
            if (data.ContainsKey("disable_screen_shake")) disableScreenShake = SafeRead.Int(data, "disable_screen_shake");

            // When the skip flag is set, the stored value is ignored for this one load and the
            // flag is cleared.
            if (!SkipHideCompletedVariantsNextLoad)
            {
                if (data.ContainsKey("hide_completed_variants")) hideCompletedVariants = SafeRead.Int(data, "hide_completed_variants");
            }
            else SkipHideCompletedVariantsNextLoad = false;

            if (!SkipHideLockedVariantsNextLoad)
            {
                if (data.ContainsKey("hide_locked_variants")) hideLockedVariants = SafeRead.Int(data, "hide_locked_variants");
            }
            else SkipHideLockedVariantsNextLoad = false;
        }

        /// <summary>
        /// Writes each persisted field as its raw int under the same keys Load reads, so saving and
        /// then loading restores the same values unless a skip flag is set. The one-shot skip flags
        /// and the session flag are not included.
        /// </summary>
        public static Dictionary<string, object> GetSaveData()
        {
            Dictionary<string, object> returnVal = new Dictionary<string, object>
            {
                {"sound", sound},
                {"music", music},
                {"auto_pause", autoPause},
                {"auto_progress", autoProgress},
                {"quality", quality},
                {"chat_enabled", chatEnabled},
                { "force_scientific", forceScientific },
                { "skip_chest_drop", skipChestDrop },
                { "hide_stars", hideStars },
                { "dismiss_new_mission", dismissNewMission },
                { "hide_formation_circles", hideFormationCircles },
                { "skip_cinematics_in_freeplay", skipCinematicsInFreeplay},
                { "mute_when_not_active", muteWhenNotActive },
                { "disable_lightning", disableFlashingEffects },
                { "disable_blood", disableBlood },
                { "disable_screen_shake", disableScreenShake },
                { "hide_completed_variants", hideCompletedVariants },
                { "hide_locked_variants", hideLockedVariants },
                { "left_dpad_hotkey", leftDPadHotkey},
                { "right_dpad_hotkey", rightDPadHotkey },
            };
            return returnVal;
        }
    }
}
