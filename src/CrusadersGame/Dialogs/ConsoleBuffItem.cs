/*
 * Renders one card in the active-buffs grid, either for a BuffDef or for a hero in a special
 * event, depending on which Init overload was called. The icon has a brighter additive copy
 * clipped by highlightMask, whose height follows remaining time over total duration. Three stacked
 * text lines show name, effect and duration. Init fills the fields and texts and starts
 * updateTimer to rebuild the texts. Layout must then run with a size: it sizes the mask, picks
 * fonts by screen height, rebuilds the texts and places them, choosing the mode by whether buffDef
 * is null.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class ConsoleBuffItem : Drawable, IGamepadElement
    {
        /// <summary>
        /// With ConsoleModalBuffPanel.BaseWidth at 1728 the ratio is 1, so this is 324 * 5 / 3 =
        /// 540, and BaseHeight below is 108 * 5 / 3 = 180; the scroll window multiplies both by its
        /// own scale.
        /// </summary>
        public static readonly int BaseWidth = (int)(324 * ((float)ConsoleModalBuffPanel.BaseWidth / 1728) * 5.0f / 3.0f);
        public static readonly int BaseHeight = (int)(108 * ((float)ConsoleModalBuffPanel.BaseWidth / 1728) * 5.0f / 3.0f);

        private CrusadersGameController controller;
        private BuffDef buffDef;
        /// <summary>
        /// eventHandler and heroDef are set only by the event overload of Init, buffDef only by the
        /// buff overload.
        /// </summary>
        private SpecialEventHandler eventHandler;
        private HeroDef heroDef;

        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable box = new Drawable("BGThin");
        private UniformScaledGraphic icon = new UniformScaledGraphic();
        private UniformScaledGraphic iconHighlight = new UniformScaledGraphic();
        private Drawable highlightMask = new Drawable();

        private Drawable nameText = new Drawable();
        private Drawable effectText = new Drawable();
        private Drawable timeText = new Drawable();

        private SimpleTimer updateTimer = new SimpleTimer();

        private int width, height;

        private string nameFont = "Tiamat18";
        private string effectFont = "Tiamat16";
        private string timeFont = "Tiamat16";

        public ConsoleBuffItem()
        {
            this.addChild(background);
            this.addChild(box);
            this.addChild(icon);

            // The mask is added before the highlight it clips, and the texts are added last so
            // they sit above the icon.
            this.addChild(highlightMask);
            highlightMask.SetMask(53);
            this.addChild(iconHighlight);
            // The additive highlight is tied to highlightMask as its mask, so the box set in
            // Layout decides which band of the dimmed icon is brightened.
            iconHighlight.SetMaskedBy(highlightMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            this.addChild(nameText);
            this.addChild(effectText);
            this.addChild(timeText);

            background.NineRect = Drawable.DefaultNineRect;
            box.NineRect = Drawable.DefaultNineRect;
            effectText.SetTint(Color.yellow);
            timeText.SetTint(Color.yellow);
            iconHighlight.Additive = true;
            icon.Alpha = 0.6f;
            iconHighlight.Alpha = 0.4f;
        }

        public BuffDef BuffDef { get { return buffDef; } }

        /// <summary>
        /// Buff mode uses the buff's inventory graphic; buffDef must not be null because
        /// SetBuffTexts reads it immediately.
        /// </summary>
        public void Init(CrusadersGameController controller, BuffDef buffDef)
        {
            this.controller = controller;
            this.buffDef = buffDef;

            icon.SetGraphicByID(buffDef.InventoryGraphic, 1);
            iconHighlight.SetGraphicByID(buffDef.InventoryGraphic, 1);

            SetBuffTexts();

            // Rebuilds the texts on each timer tick so the remaining-time string keeps changing;
            // the mask height only changes when Layout runs.
            updateTimer.Start(1, SetBuffTexts, true);
        }

        /// <summary>
        /// Event mode uses the hero's portrait as the icon and takes its texts from the event
        /// handler.
        /// </summary>
        public void Init(CrusadersGameController controller, SpecialEventHandler eventHandler, HeroDef heroDef)
        {
            this.controller = controller;
            this.eventHandler = eventHandler;
            this.heroDef = heroDef;

            icon.SetGraphicByID(heroDef.PortraitGraphic, 1);
            iconHighlight.SetGraphicByID(heroDef.PortraitGraphic, 1);

            SetEventTexts();
            updateTimer.Start(1, SetEventTexts, true);
        }

        private void SetBuffTexts()
        {
            nameText.SetText(buffDef.Name, nameFont, "center");
            effectText.SetText(buffDef.GetEffectDescription(controller), effectFont, "center");

            string durationText = string.Empty;
            // Remaining times at or above this threshold are shown as lasting until the adventure
            // ends instead of as a countdown.
            if (buffDef.RemainingTime >= 31536000f)
            {
                durationText = "Duration: Lasts Until Adventure Complete";
            }
            else
            {
                durationText = "Duration: " + UnityGameEngine.Utilities.Utils.FormatTime((long)buffDef.RemainingTime, true, false);

                // Buffs not kept on reset get the extra note that completing the adventure also
                // ends them.
                if (!buffDef.KeepOnReset)
                {
                    durationText += " (or until adventure complete)";
                }
            }
            timeText.SetText(durationText, timeFont, "center");
        }

        private void SetEventTexts()
        {
            nameText.SetText(eventHandler.Name, nameFont, "center");

            // The hero instance is looked up by the HeroDef ID so EffectDescription can describe
            // effects for that hero.
            Hero hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroDef.ID);
            EffectDescription desc = new EffectDescription(controller, hero);

            // A crusader with no entry in EffectsByCrusader gets an empty effect line.
            var effects = eventHandler.EffectsByCrusader.ContainsKey(heroDef.ID) ? eventHandler.EffectsByCrusader[heroDef.ID] : null;
            string effectString = string.Empty;
            if (effects != null)
            {
                foreach (var effect in effects)
                {
                    // One EffectDescription is reused: each effect string re-initialises it, and
                    // the descriptions are joined with no separator.
                    desc.InitFromEffectString(effect);
                    effectString += desc.GetDescription();
                }
            }

            effectText.SetText(effectString, effectFont, "center");

            string durationText = "Duration: " + UnityGameEngine.Utilities.Utils.FormatTime(eventHandler.TimeLeft, true, false);
            timeText.SetText(durationText, timeFont, "center");
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;

            this.background.Width = width;
            this.background.Height = height;

            // The box is a square as wide as the card is tall, and the icon is inset 4 pixels on
            // each side; a 540x180 card gets a 172x172 icon.
            this.box.Width = height;
            this.box.Height = height;

            this.icon.SetSize(height - 8, height - 8, 4);
            this.icon.X = 4;
            this.icon.Y = 4;
            this.iconHighlight.SetSize(height - 8, height - 8, 4);
            this.iconHighlight.X = 4;
            this.iconHighlight.Y = 4;

            if (buffDef != null)
            {
                // Mask height is icon height times the fraction of time left; 30 of 60 seconds
                // left on a 172-pixel icon gives an 86-pixel mask.
                highlightMask.GetSprite().SetAsBox((int)icon.Width, (int)(icon.Height * buffDef.RemainingTime / buffDef.TotalDuration), Color.white, Color.white);
            }
            else
            {
                highlightMask.GetSprite().SetAsBox((int)icon.Width, (int)(icon.Height * eventHandler.TimeLeft / eventHandler.TotalDuration), Color.white, Color.white);
            }
            highlightMask.X = icon.X;
            // Anchors the mask to the icon's bottom edge, so the 86-pixel mask starts at Y 4 + 172
            // - 86 = 90 and its top moves down as time runs out.
            highlightMask.Y = icon.Y + icon.Height - highlightMask.Height;

            if (GameSettings.ScreenHeight < 1080)
            {
                nameFont = "Tiamat16";
                effectFont = "Tiamat14";
                timeFont = "Tiamat14";
            }
            else
            {
                nameFont = "Tiamat26";
                effectFont = "Tiamat20";
                timeFont = "Tiamat20";
            }

            // Text uses the width to the right of the square box: 540 - 180 = 360 pixels for a
            // base-sized card.
            nameText.TextAreaWidth = width - box.Width;
            effectText.TextAreaWidth = nameText.TextAreaWidth;
            timeText.TextAreaWidth = nameText.TextAreaWidth;

            // Texts are rebuilt here so the fonts just chosen and the new text width apply before
            // TextHeight is read below.
            if (buffDef != null)
            {
                SetBuffTexts();
            }
            else
            {
                SetEventTexts();
            }

            nameText.X = box.X + box.Width;
            effectText.X = nameText.X;
            timeText.X = nameText.X;

            int totalHeight = (int)(nameText.TextHeight + effectText.TextHeight + timeText.TextHeight);
            // Leftover height is split into four equal gaps: above, between the lines and below. A
            // 180-high card with text heights 30, 25 and 25 gets ySpacing 25 and lines at Y 25, 80
            // and 130.
            int ySpacing = (int)((height - totalHeight) / 4.0f);
            nameText.Y = ySpacing;

            effectText.Y = nameText.Y + nameText.TextHeight + ySpacing;

            timeText.Y = effectText.Y + effectText.TextHeight + ySpacing;
        }

        /// <summary>
        /// The card handles no gamepad input; all three handlers return false so input passes on to
        /// the owner.
        /// </summary>
        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            return false;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }
    }
}
