/*
 * Draws one specialization card, 230x280 in a fixed size. It shows the upgrade's name,
 * description, icon and effect text inside a framed box with mirrored corner flairs, plus a Select
 * button when not on console. Init fills the card from an UpgradeDef, shrinks text that runs too
 * tall, and calls Layout. A button click and a gamepad A press both go through OnSelectClicked,
 * which passes the current UpgradeDef to the callback given to Init.
 */
using System;
using UnityGameEngine.Display;
using UnityEngine;
using CrusadersGame.Defs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.Specialization
{
    public class SpecializationOption : Drawable, IGamepadElement
    {
        /// <summary>
        /// Public because SpecializationDialog uses FixedWidth to size its description text and
        /// place the hero icon.
        /// </summary>
        public static readonly int FixedWidth = 230;
        public static readonly int FixedHeight = 280;

        private const int TitleMaxHgt = 47;
        private const int DescMaxHgt = 73;

        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable[] bgFlairs = new Drawable[4];
        /// <summary>
        /// Index names for the four corner flairs in bgFlairs.
        /// </summary>
        private const int TopL = 0;
        private const int LowL = 1;
        private const int TopR = 2;
        private const int LowR = 3;

        private Drawable title = new Drawable();
        private Drawable description = new Drawable();
        private SpecIcon icon = new SpecIcon();
        private Drawable effectDesc = new Drawable();
        public DrawableButton button = new DrawableButton("Button_SimpleGreen", "");
        private DropShadowText buttonText = new DropShadowText();

        private UpgradeDef currentDef;
        private Action<UpgradeDef> OnSelected;

        private float yPadding = 5;

        public SpecializationOption()
        {
            background.NineRect = Drawable.DefaultNineRect;
            button.NineRect = Drawable.DefaultNineRect;
            bgFlairs[0] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[1] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[2] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[3] = new Drawable("SimpleBorderFlair_1");
            // One flair graphic serves all four corners. Indices 2 and 3 are flipped horizontally
            // for the right side, and 1 and 3 vertically for the bottom, so each one is anchored
            // at its own corner point.
            bgFlairs[2].ScaleX = -1.0f;
            bgFlairs[3].ScaleX = -1.0f;
            bgFlairs[1].ScaleY = -1.0f;
            bgFlairs[3].ScaleY = -1.0f;
            // On the 230 card these widths are 195.5, 218.5 and 184.
            title.TextAreaWidth = (FixedWidth * 0.85f);
            description.TextAreaWidth = (FixedWidth * 0.95f);
            effectDesc.TextAreaWidth = (FixedWidth * 0.8f);
            title.Tint = Color.red;
            effectDesc.Tint = Color.yellow;
            addChild(background);
            foreach (var flair in bgFlairs)
            {
                addChild(flair);
            }

            addChild(title);
            addChild(description);
            addChild(icon);
            addChild(effectDesc);
            addChild(button);
            addChild(buttonText);

            // On console there is no Select button; a card is chosen with A through
            // OnGamepadButton.
            if(GameSettings.IsConsole)
            {
                removeChild(button);
                removeChild(buttonText);
            }
        }

        public void Init(UpgradeDef details, Action<UpgradeDef> onSelected, bool withButton = true)
        {
            currentDef = details;
            OnSelected = onSelected;
            // Assigned with = rather than +=, so calling Init again replaces the handler instead
            // of stacking another.
            button.OnClick = OnSelectClicked;

            int currentHeight = FixedHeight;
            if (withButton == false)
                currentHeight -= ((int)button.Height) - 10;

            background.Width = FixedWidth;
            background.Height = currentHeight;

            button.SetWidth(80);
            buttonText.MouseEnabled = false;
            buttonText.TextAreaWidth = button.Width;
            buttonText.SetText("Select", "Tiamat14", "center");

            bgFlairs[TopL].X = bgFlairs[LowL].X = 0;
            bgFlairs[TopR].X = bgFlairs[LowR].X = FixedWidth;
            bgFlairs[TopL].Y = bgFlairs[TopR].Y = 0;
            // The bottom flairs follow the current box height, so they move up when there is no
            // button.
            bgFlairs[LowL].Y = bgFlairs[LowR].Y = currentHeight;            

            icon.Init(details.SpecializationGraphic);
            title.SetText(details.SpecializationName, "Tiamat20", "center", 0.90f);
            // A name taller than 50 at Tiamat20 is set again in the smaller Tiamat18.
            if (title.TextHeight > 50)
                title.SetText(details.SpecializationName, "Tiamat18", "center", 0.90f);
            description.SetText(details.SpecializationDescription, "Tiamat14", "center", 0.9f);
            // A description taller than 65 is set again at scale 0.85 instead of 0.9.
            if (description.TextHeight > 65)
                description.SetText(details.SpecializationDescription, "Tiamat14", "center", 0.85f);
            effectDesc.SetText(details.EffectDef.GetEffectDescription(null, details, null), "Tiamat10", "center", 0.8f);
            if (description.TextHeight > 30)
                effectDesc.SetText(details.EffectDef.GetEffectDescription(null, details, null), "Tiamat10", "center", 0.75f);

            // The button is added back on every Init because an earlier Init may have removed it.
            // On console it is removed again.
            if (withButton)
            {
                addChild(button);
                addChild(buttonText);
                if(GameSettings.IsConsole)
                {
                    removeChild(button);
                    removeChild(buttonText);
                }
            }
            else
            {
                button.RemoveFromParent();
                buttonText.RemoveFromParent();
            }
            Layout();
        }

        private void OnSelectClicked()
        {
            if (OnSelected != null)
                OnSelected(currentDef);
        }

        /// <summary>
        /// Lays out the card. The title is centred in the top 47-pixel band, and the icon sits at
        /// 280 / 2 - 10 = 130. The description is centred between the title and the icon, and the
        /// effect text between the icon and the button.
        /// </summary>
        private void Layout()
        {
            title.X = (FixedWidth - title.TextAreaWidth) / 2;
            description.X = (FixedWidth - description.TextAreaWidth) / 2;
            effectDesc.X = (FixedWidth - effectDesc.TextAreaWidth) / 2;

            icon.X = (FixedWidth - icon.BoxWidth) / 2;
            button.X = (FixedWidth - button.Width) / 2;
            buttonText.X = button.X + 1f;

            button.Y = FixedHeight - button.Height - yPadding;
            buttonText.Y = button.Y + (button.Height - buttonText.TextHeight) / 2 - 1f;

            icon.Y = FixedHeight / 2 - 10;

            float remHgt = button.Y - icon.Y - icon.BoxHeight;

            effectDesc.Y = icon.Y + icon.BoxHeight + ((remHgt - effectDesc.TextHeight) / 2);

            title.Y = (TitleMaxHgt - title.TextHeight) / 2;

            float boundary = title.Y + title.TextHeight;

            description.Y = boundary + ((icon.Y - boundary - description.TextHeight) / 2);

        }

        #region GAMEPAD
        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// Only an A press going down selects the card. Everything else returns false so the owner
        /// can handle it.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (button == GamepadButton.A)
            {
                if(mode == GamepadButtonMode.Down)
                {
                    OnSelectClicked();
                    return true;
                }
            }

            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// The icon sits in a box 8 wider and 9 taller than the graphic's maximum size, inset by 4.
        /// A yellow glow, 2.2 times larger and centred on the box, is added first so it draws
        /// behind.
        /// </summary>
        internal class SpecIcon : Drawable
        {
            private Drawable background = new Drawable("ContainerBox2");
            private Drawable glow = new Drawable("RadialGlow");
            private UniformScaledGraphic icon = new UniformScaledGraphic(64, 64);

            public SpecIcon()
            {
                background.NineRect = Drawable.DefaultNineRect;
                glow.Tint = Color.yellow;
                glow.ScaleX = glow.ScaleY = 2.2f;
                addChild(glow);
                addChild(background);
                addChild(icon);
            }

            /// <summary>
            /// These sizes come from the background, so they are meaningful only after Init has
            /// sized it.
            /// </summary>
            public float BoxHeight { get { return background.Height; } }
            public float BoxWidth { get { return background.Width; } }

            public void Init(int graphicID)
            {
                icon.SetGraphicByID(graphicID);
                background.Width = icon.MaxWidth + 8;
                background.Height = icon.MaxHeight + 9;
                icon.X = 4;
                icon.Y = 4;
                glow.X = background.Width / 2;
                glow.Y = background.Height / 2;
            }
        }
    }
}
