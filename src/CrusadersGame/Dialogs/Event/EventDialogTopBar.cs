/*
 * Builds the top bar of the event dialog: a background strip with a title box hanging above its
 * centre, chain and border flairs, a countdown timer on the left, event-token and reset-currency
 * counts below the title, and info and close buttons on the right. Init stores the event and an
 * optional close callback, sizes the pieces, loads the title graphic, timer and currencies, then
 * calls Layout. The token count is refreshed through a user-data event subscribed in the
 * constructor, while Update drives the timer each frame. On console the flairs and mouse buttons
 * are removed, and a gamepad Y-button prompt opens the FAQ instead.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using Utils = UnityGameEngine.Utilities.Utils;

namespace CrusadersGame.Dialogs.Event
{
    public class EventDialogTopBar : Drawable
    {
        private Drawable background = new Drawable("BGThick");
        private Drawable titleBox = new Drawable("UI_Event_TitleBox");
        private Drawable titleGraphic = new Drawable();

        private GenericDialogBackground.FlairContainer borderFlair = new GenericDialogBackground.FlairContainer();
        private GenericDialogBackground.FlairContainer chainFlair = new GenericDialogBackground.FlairContainer();
        private EventTimerDisplay timerBox = new EventTimerDisplay();
        /// <summary>
        /// An icon in a small framed square, with an x-prefixed count to its right.
        /// </summary>
        public class CurrencyBox : Drawable
        {
            public readonly int IconSize = 28;

            private Drawable background = new Drawable("UI_Event_CurrencyIconBox");
            private UniformScaledGraphic icon = new UniformScaledGraphic();
            private DropShadowText text = new DropShadowText();
            private string font = "Verdana12";
            
            public CurrencyBox()
            {
                if (GameSettings.IsConsole)
                    font = "Tiamat14";
                
                background.NineRect = Drawable.DefaultNineRect;
                background.Width = IconSize;
                background.Height = IconSize + 1;

                icon.SetSize(IconSize - 1, IconSize - 1); //account for box line
                
                // Placeholder text, set so TextHeight is known for centring the text against the
                // icon below.
                text.SetText("x9999 Currency", font, "left", 1);
                
                icon.X = 1;
                icon.Y = 1;
                
                // Text starts 2 pixels right of the icon frame and is centred on the 28-pixel icon
                // height, so a 14-pixel line gets Y (28 - 14) / 2 = 7.
                text.X = (background.X + background.Width) + 2;
                text.Y = (IconSize - text.TextHeight) / 2;
                
                addChild(background);
                addChild(icon);
                addChild(text);
            }

            public void Init(int graphicID, double amount, string currencyName = "")
            {
                icon.SetGraphicByID(graphicID);
                UpdateText(amount, currencyName);
            }

            public void UpdateText(double amount, string currencyName = "")
            {
                // Builds "x", then the formatted amount, then a space and the name (for example "
                // Tokens"). An empty name leaves just the x and the number.
                text.SetText("x" + Utils.FormatBigNumber(amount) + 
                             (currencyName != string.Empty ? " " + currencyName : string.Empty), font, "left", 1);
            }
        }

        private CurrencyBox eventCurrency = new CurrencyBox();
        private CurrencyBox favorCurrency = new CurrencyBox();
        
        private UniformScaledGraphic infoIcon = new UniformScaledGraphic("Icon_InfoBubble", 26, 26);
        private DrawableButton infoButton =  new DrawableButton("Button_SimpleGreen");
        
        private DrawableButton closeButton = new DrawableButton("UI_CloseButton");

        private ConsoleButton consoleInfoButton = new ConsoleButton();

        private Action OnClose;

        private SpecialEventHandler specialEvent;

        public int CurrentWidth = 820;
        public int BackgroundHeight = 60;
        public int TitleBoxWidth = 404;
        public int TitleBoxHeight = 76;

        public EventDialogTopBar()
        {
            background.NineRect = Drawable.DefaultNineRect;
            titleBox.NineRect = Drawable.DefaultNineRect;

            borderFlair.Init();
            // The border flair keeps only its bottom corners.
            borderFlair.TopLeft.RemoveFromParent();
            borderFlair.TopRight.RemoveFromParent();
            
            chainFlair.TopLeft = new Drawable("UI_BorderChain_TopLeft");
            chainFlair.TopRight = new Drawable("UI_BorderChain_TopRight");
            // Both bottom chains reuse the top-right graphic. The left one is mirrored with ScaleX
            // -1, and the two are rotated by 20 and -20 in opposite directions.
            chainFlair.BottomLeft = new Drawable("UI_BorderChain_TopRight");
            chainFlair.BottomRight = new Drawable("UI_BorderChain_TopRight");
            chainFlair.BottomLeft.ScaleX = -1; //flip local x
            chainFlair.BottomLeft.rotation = 20;
            chainFlair.BottomRight.rotation = -20;
            chainFlair.AddChildren();
            
            infoButton.MatchTextSize = false;
            infoButton.UseDropShadow = true;
            infoButton.DropShadowTint = UIConstants.ButtonColors.GreenShadow;
            infoButton.SetButtonText("How to Play/FAQ", "Tiamat14");
            infoButton.SetWidth(128);
            infoButton.SetHeight(38);
            infoButton.OnClick = InfoButtonClicked;

            closeButton.OnClick = CloseButtonClicked;

            // The handler reads specialEvent, so it relies on Init having run before tokens
            // change.
            CrusadersGame.User.UserData.Instance.EventDispatcher.EventTokensChanged += OnEventTokensChanged;

            // Children are added back to front: chains behind the background, the title box over
            // the close button, and the currencies and info controls on top.
            addChild(chainFlair);
            addChild(background);
            addChild(closeButton);
            addChild(titleBox);
            addChild(titleGraphic);
            addChild(borderFlair);
            addChild(timerBox);
            addChild(eventCurrency);
            addChild(favorCurrency);
            addChild(infoIcon);
            addChild(infoButton);

            // Console drops the flairs and mouse buttons. infoButton is still positioned by Layout
            // and serves as the reference for the console button's position.
            if (GameSettings.IsConsole)
            {
                removeChild(chainFlair);
                removeChild(borderFlair);
                removeChild(closeButton);
                removeChild(infoButton);

                consoleInfoButton.Init(new ConsoleButtonData(GamepadButton.Y, "$How to Play/FAQ", "Tiamat14", 40));
                addChild(consoleInfoButton);
            }
        }

        /// <summary>
        /// After Layout places the title box at Y -60, this is 60 + 60 = 120: the full height,
        /// including the part above the strip.
        /// </summary>
        public int ActualHeight { get { return (int)(Math.Abs(titleBox.Y) + BackgroundHeight); } }

        /// <summary>
        /// Refreshes only the event-token count. The reset-currency box keeps the amount set by
        /// Init.
        /// </summary>
        private void OnEventTokensChanged(UserData e)
        {
            eventCurrency.UpdateText(specialEvent.EventToken.DisplayCount, specialEvent.EventToken.NamePlural);
        }

        public void InfoButtonClicked()
        {
            GameDialogs.Instance.ShowSpecialEventFAQDialog(specialEvent);
        }

        private void CloseButtonClicked()
        {
            if (OnClose != null)
                OnClose();
        }

        public void Init(SpecialEventHandler specialEvent, Action closeCallback = null)
        {
            this.specialEvent = specialEvent;
            OnClose = closeCallback;

            background.Width = CurrentWidth;
            background.Height = BackgroundHeight;

            titleBox.Width = TitleBoxWidth;
            titleBox.Height = TitleBoxHeight;

            titleGraphic.LoadFromGraphicID(specialEvent.TitleGraphicID);

            timerBox.Init((int)specialEvent.TimeLeft);

            eventCurrency.Init(specialEvent.EventToken.MiniGraphicID, specialEvent.EventToken.DisplayCount, specialEvent.EventToken.NamePlural);
            favorCurrency.Init(specialEvent.Campaign.ResetCurrency.MiniGraphicID, specialEvent.ResetCurrencyAmount, specialEvent.Campaign.ResetCurrency.Name);
            
            Layout();
        }

        private void Layout()
        {
            // Centres the title box: a width of 820 and a box width of 404 give X 208. It rises 60
            // pixels above the strip, so 16 of its 76 pixels overlap the strip.
            titleBox.X = (CurrentWidth - titleBox.Width) / 2;
            titleBox.Y = -60;

            titleGraphic.X = titleBox.X + 7;
            titleGraphic.Y = titleBox.Y + 7;

            borderFlair.SetPositions(background);
            
            // The top chains overlap the title box by 6 pixels on each side, putting the right
            // chain at 208 + 404 - 6 = 606.
            chainFlair.TopLeft.X = titleBox.X - chainFlair.TopLeft.Width + 6;
            chainFlair.TopLeft.Y = -24;
            
            chainFlair.TopRight.X = titleBox.X + titleBox.Width - 6;
            chainFlair.TopRight.Y = chainFlair.TopLeft.Y;
            
            chainFlair.BottomLeft.X = 90;
            chainFlair.BottomLeft.Y = (BackgroundHeight) - 10;
            
            chainFlair.BottomRight.X = CurrentWidth - 90;
            chainFlair.BottomRight.Y = chainFlair.BottomLeft.Y;
            
            closeButton.X = background.Width - closeButton.Width - 4;
            closeButton.Y = 4;

            // The width of the strip right of the title box, less 5: 820 - 612 - 5 = 203 with the
            // defaults. Because the title box is centred, the timer uses this to centre itself in
            // the equally wide area on the left.
            var cenReferenceWidth = CurrentWidth - (titleBox.X + titleBox.Width) - 5;
            timerBox.X = 5 + (cenReferenceWidth - timerBox.Width) / 2 ;
            timerBox.Y = (BackgroundHeight - timerBox.FixedHeight) / 2;
            
            // The band left below the title box inside the strip: 60 - 5 - 16 = 39 with the
            // defaults. Both currency boxes are centred vertically in it, and horizontally in the
            // left and right halves of the title box.
            var cenReferenceHeight = BackgroundHeight - 5 - (titleBox.Y + titleBox.Height);
            eventCurrency.X = titleBox.X + ((titleBox.Width/2) - eventCurrency.Width) / 2;
            eventCurrency.Y = titleBox.Y + titleBox.Height + (cenReferenceHeight - eventCurrency.Height) / 2;

            favorCurrency.X = titleBox.X + titleBox.Width/2 + ((titleBox.Width/2) - favorCurrency.Width) / 2;
            favorCurrency.Y = eventCurrency.Y;

            // The icon and button are centred as a group in the right-hand area, after reserving
            // the close button's width.
            var totalInfoWidth = infoButton.Width + infoIcon.MaxWidth + 6; //6 is padding from the button

            infoIcon.X = (titleBox.X + titleBox.Width) + (cenReferenceWidth - totalInfoWidth - closeButton.Width) / 2;
            infoButton.X = infoIcon.X + infoIcon.MaxWidth + 6;
            infoButton.Y = (BackgroundHeight - infoButton.Height) / 2f;
            infoIcon.Y = infoButton.Y + (infoButton.Height - infoIcon.MaxHeight) / 2;

            if (GameSettings.IsConsole)
            {
                // On console the timer's left margin is set equal to its top margin.
                timerBox.X = timerBox.Y;

                // The console prompt takes the info button's place, 4 pixels further left and
                // centred vertically on it.
                consoleInfoButton.X = (infoButton.X - 4);
                consoleInfoButton.Y = infoButton.Y +(infoButton.Height - consoleInfoButton.Height) / 2;
            }
        }

        public void Update(float timeElapsed)
        {
            timerBox.Update(timeElapsed);
        }

        public void EnableConsoleButtons(bool enable)
        {
            consoleInfoButton.Enabled = enable;
        }
    }
}
