/*
 * Runs the Terms of Service dialog. It shows the scrollable terms text and a confirmation
 * checkbox, collects a birth date through day, month and year select boxes, and on Submit reports
 * through a callback whether the date is more than 13 years of days in the past. Show must be
 * called first: it stores the callback, fills the select boxes and lays the dialog out before
 * sliding it in. Error labels fade in through tweens, and HideAllErrors resets them at the start
 * of every Submit. While the dialog is fully shown, OnGUI is registered with GUIManager and draws
 * three text fields over the date backgrounds.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Settings;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.TermsOfService
{
    public class TermsOfServiceDialog : Dialog
    {
        private GenericDialogBackground background;
        private ScrollingTextBox scrollingTextArea;
        private ScrollPaneVHRecycling<ChangeLogDef, ChangelogListItem> changelogPane = new ScrollPaneVHRecycling<ChangeLogDef, ChangelogListItem>();
        private ScrollBar scrollBar = new ScrollBar();
        private TitledCheckbox confirm = new TitledCheckbox(false);
        private DrawableButton AcceptButton = new DrawableButton("Button_SimpleGreen", "");

        /// <summary>
        /// Framed panel drawn behind the scrolling text; Layout sizes it a little larger than the
        /// text area.
        /// </summary>
        protected Drawable textBackground = new Drawable("UI_Inventory_ItemBox");

        //age vars
        protected Drawable yearContainer = new Drawable("ContainerBox2");
        protected Drawable monthContainer = new Drawable("ContainerBox2");
        protected Drawable dayContainer = new Drawable("ContainerBox2");

        protected Drawable enterBirthDateText = new Drawable();
        protected Drawable formatText = new Drawable();
        protected Drawable pleaseEnterValid = new Drawable();
        protected Drawable acceptTermsError = new Drawable();
        protected Drawable readAllWarning = new Drawable();

        /// <summary>
        /// Invisible anchors: OnGUI places its text fields over these rectangles.
        /// </summary>
        protected Drawable yearBG = new Drawable("");
        protected Drawable monthBG = new Drawable("");
        protected Drawable dayBG = new Drawable("");

        protected SelectBox yearSelect = new SelectBox("Verdana14");
        protected SelectBox monthSelect = new SelectBox("Verdana14");
        protected SelectBox daySelect = new SelectBox("Verdana14");

        /// <summary>
        /// Filled by the constructor: years from 1900 to the year after the current one, and days 1
        /// to 31 for every month.
        /// </summary>
        private List<string> years = new List<string>();
        private List<string> months = new List<string>() { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
        private List<string> days = new List<string>();

        private int boxWidth = 750;
        private int boxHeight = 588;
        private int textBoxHeight = 300;
        private int xPadding = 20;
        private int datePadding = 7;
        private int yPadding = 10;

        private string font = "Verdana14";
        private string buttonfont = "Tiamat16";

        private SimpleTween showTween = new SimpleTween();
        private SimpleTween showAcceptTween = new SimpleTween();
        private SimpleTween removeReadAllTween = new SimpleTween();

        /// <summary>
        /// Set by Show and called with the age result once Submit passes all checks.
        /// </summary>
        private Action<bool> callbackFunction;
        /// <summary>
        /// Keeps ShowPleaseEnteraValidDate from restarting its fade when several date checks fail
        /// in one click.
        /// </summary>
        private bool showingValidError = false;

        /// <summary>
        /// Contents of the OnGUI text fields, starting as format placeholders and limited to 4, 2
        /// and 2 characters.
        /// </summary>
        private string year = "YYYY";
        private string month = "MM";
        private string day = "DD";

        public TermsOfServiceDialog(Drawable parentClip)
            : base(parentClip)
        {
            // These replace the field defaults, so the labels and button use the larger fonts.
            font = "Verdana26";
            buttonfont = "Tiamat20";


            // The list runs one year past the current year, so it has (current year - 1900 + 2)
            // entries; that last entry is the default that AcceptClicked rejects.
            for (int i = 1900; i <= System.DateTime.Now.Year + 1; i++)
            {
                years.Add("" + i);
            }
            for (int i = 1; i <= 31; i++)
            {
                days.Add("" + i);
            }
            SetGameObjectName("TOS Dialog");
            string title = "Age Verification";
            // The second assignment wins, so the title is "Terms of Service".
            title = "Terms of Service";

            background = new GenericDialogBackground(title, boxWidth, boxHeight, null, true, false);
            scrollingTextArea = new ScrollingTextBox("AdventureSelectScrollButton", "ScrollBG", "AdventureScroller");
            string text = CrusadersGameDataSet.Instance.GetTextDefineByKey("terms_of_use");

            // The text area is the box width minus both side paddings: 750 - 40 = 710 wide and 300
            // high.
            scrollingTextArea.Init(text, boxWidth - (2 * xPadding), textBoxHeight, "Verdana20", "left");

            textBackground.SetGameObjectName("TEXT BACKGROUND!!!");
            textBackground.NineRect = Drawable.DefaultNineRect;

            enterBirthDateText.SetText("Enter your birth date to continue", font, "left", 1f);

            formatText.SetText("(YYYY/MM/DD)", "Verdana14", "left", 1f);

            pleaseEnterValid.SetText("Please enter a valid birth date", font, "left", 1f);

            // Both error labels start fully transparent and are only faded in by their Show
            // methods.
            pleaseEnterValid.Tint = Color.red;
            pleaseEnterValid.Alpha = 0;

            acceptTermsError.SetText("Confirm you have read and understand the Terms of Service and Privacy Policy", font, "left", 1f);
            acceptTermsError.Tint = Color.red;
            acceptTermsError.Alpha = 0;

            readAllWarning.SetText("Read ALL Terms of Service to continue", font, "left", 1f);
            readAllWarning.Tint = Color.yellow;

            AcceptButton.MatchTextSize = false;
            AcceptButton.SetButtonText("Submit", buttonfont, "left", 1f);

            AcceptButton.SetWidth(125);
            AcceptButton.SetHeight(40);
            AcceptButton.OnClick = AcceptClicked;

            yearBG.NineRect = DefaultNineRect;
            monthBG.NineRect = DefaultNineRect;
            dayBG.NineRect = DefaultNineRect;

            confirm.Init("I have read and understand the Terms of Service and Privacy Policy", font);
            confirm.CheckBox.Enabled = true;
            AcceptButton.Enabled = true;

            addChild(background);
            addChild(textBackground);
            addChild(scrollingTextArea);
            addChild(confirm);

            


            addChild(enterBirthDateText);

            addChild(yearBG);
            addChild(monthBG);
            addChild(dayBG);

            addChild(pleaseEnterValid);
            
            addChild(yearSelect); 
            addChild(monthSelect);
            addChild(daySelect);

            addChild(AcceptButton);


        }

        /// <summary>
        /// Clears the read-all warning and enables the submit button and the checkbox.
        /// </summary>
        private void BottomReached()
        {
            RemoveReadAllWarning();
            AcceptButton.Enabled = true;
            confirm.CheckBox.Enabled = true;
        }

        /// <summary>
        /// Runs every check without stopping at the first failure, so the terms error and the date
        /// error can appear together.
        /// </summary>
        private void AcceptClicked()
        {
            HideAllErrors();
            bool isPass = true;

            if(!confirm.Selected)
            {
                ShowAcceptTerms();
                isPass = false;
            }

            // The last year is the one Show preselects, so leaving the year untouched counts as an
            // invalid date.
            if (yearSelect.ValueIndex == years.Count - 1)
            {
                ShowPleaseEnteraValidDate();
                isPass = false;
            }

            // The month list is zero-based from January, so index 1 becomes month 2 (February).
            int monthValue = monthSelect.ValueIndex + 1;
            int dayValue = daySelect.ValueAsInt;
            int yearValue = int.Parse(yearSelect.Value);

            // Gregorian rule: 2000 is a leap year, but 1900 is not, because it divides by 100 and
            // not by 400.
            bool isLeapYear = ((yearValue % 4 == 0) && (yearValue % 100 != 0)) || (yearValue % 400 == 0);

            if (monthValue == 2)
            {
                // February allows 29 days only in a leap year; for example, 29 February 1900 is
                // rejected.
                if((!isLeapYear && dayValue > 28) || dayValue > 29)
                {
                    ShowPleaseEnteraValidDate();
                    isPass = false;
                }
            }

            // April, June, September and November have 30 days, so day 31 fails; other months
            // accept every day up to 31.
            if (monthValue == 9 || monthValue == 4 || monthValue == 6 || monthValue == 11)
            {
                if (dayValue > 30)
                {
                    ShowPleaseEnteraValidDate();
                    isPass = false;
                }
            }

            if (isPass)
            {
                // Only reached with a valid calendar date, so the DateTime built in CheckBirthday
                // gets a real day.
                bool isConfirm = CheckBirthday(yearSelect.ValueAsInt, monthSelect.ValueIndex + 1, daySelect.ValueAsInt);
                if (callbackFunction != null)
                {
                    callbackFunction(isConfirm);
                }
                // Passing validation always closes the dialog, whether or not the age check
                // succeeded.
                Hide(false);  
            }
        }


        /// <summary>
        /// Sets the warning fully opaque, then fades it out over 0.1 seconds and removes it from
        /// the display when the fade ends.
        /// </summary>
        private void RemoveReadAllWarning()
        {
            readAllWarning.Alpha = 1f;

            removeReadAllTween.Init((t) => {
                readAllWarning.Alpha = t;
            }, SimpleTween.EaseLinear, 1f, 0f, 0.1f, false);

            removeReadAllTween.OnFinish = () => {
                removeChild(readAllWarning);
            };
        }

        /// <summary>
        /// Starts the label at alpha 0 and fades it in to 1 over 0.1 seconds.
        /// </summary>
        private void ShowAcceptTerms()
        {
            acceptTermsError.Alpha = 0;
            addChild(acceptTermsError);

            showAcceptTween.Init((t) => {
                acceptTermsError.Alpha = t;
            }, SimpleTween.EaseLinear, 0, 1, 0.1f, false);
        }

        private void HideAllErrors()
        {
            showingValidError = false;
            acceptTermsError.Alpha = 0;
            pleaseEnterValid.Alpha = 0;
        }

        /// <summary>
        /// The flag is cleared only by HideAllErrors, so the fade runs at most once per Submit
        /// click.
        /// </summary>
        private void ShowPleaseEnteraValidDate()
        {
            if(!showingValidError)
            {
                showingValidError = true;
                pleaseEnterValid.Alpha = 0;
                addChild(pleaseEnterValid);

                showTween.Init((t) => {
                    pleaseEnterValid.Alpha = t;
                }, SimpleTween.EaseLinear, 0, 1, 0.1f, false);
            }
        }

        /// <summary>
        /// Returns true when more than 365 * 13 = 4745 whole days have passed since the birth date,
        /// counted against the local current time.
        /// </summary>
        private bool CheckBirthday(int year, int month, int day)
        {
            DateTime calculateBDay = new DateTime(year, month, day);

            TimeSpan deltaTime = DateTime.Now.Subtract(calculateBDay);
            return deltaTime.Days > (365 * 13);
        }

        public void Show(Action<bool> birthdayConfirmedAction)
        {
            callbackFunction = birthdayConfirmedAction;

            // The year defaults to the last entry, which Submit treats as invalid, so the user
            // must pick a year.
            yearSelect.Init(years, years[years.Count - 1]);
            monthSelect.Init(months, "January");
            daySelect.Init(days,  "1");

            // Layout runs after the select boxes are filled because it reads their widths to
            // centre the date row.
            Layout(boxWidth, boxHeight);
            ShowDialog(null);
        }

        /// <summary>
        /// Stacks the content from top to bottom: text area, warning and error line, checkbox,
        /// birth date prompt, centred date row, validation message, submit button.
        /// </summary>
        private void Layout(int width, int height)
        {
            this.DialogWidth = width;
            this.DialogHeight = height;

            background.Layout(width, height);

            scrollingTextArea.X = 25;
            scrollingTextArea.Y = 50;

            textBackground.X = scrollingTextArea.X - 10;
            textBackground.Y = scrollingTextArea.Y;
            // Text area width plus 12: (750 - 40) + 12 = 722, with the panel starting 10 units to
            // the left of the text.
            textBackground.Width = (boxWidth - (2 * xPadding)) + 12;
            textBackground.Height = textBoxHeight + 2;

            readAllWarning.X = xPadding;
            // 50 + 300 + 10 = 360; the terms error below shares this same position.
            readAllWarning.Y = scrollingTextArea.Y + textBoxHeight + yPadding;

            acceptTermsError.X = xPadding;
            acceptTermsError.Y = scrollingTextArea.Y + textBoxHeight + yPadding;

            confirm.X = xPadding;
            confirm.Y = readAllWarning.Y + readAllWarning.Height + yPadding;

            enterBirthDateText.X = (width - enterBirthDateText.TextWidth) / 2;
            enterBirthDateText.Y = confirm.Y + confirm.TotalHeight + yPadding;

            // The three selects with two gaps of 7 between them form a single row that is centred
            // horizontally.
            int totalWidth = (int)(daySelect.Width + monthSelect.Width + yearSelect.Width + (datePadding * 2));
            daySelect.X = (width - totalWidth) / 2;
            daySelect.Y = enterBirthDateText.Y + enterBirthDateText.TextHeight + yPadding;
            
            monthSelect.X = daySelect.X + daySelect.Width + datePadding;
            monthSelect.Y = daySelect.Y;
            
            yearSelect.X = monthSelect.X + monthSelect.Width + datePadding;
            yearSelect.Y = daySelect.Y;
            
            AcceptButton.X = (width - AcceptButton.Width) / 2;
            // The button sits below the validation message, leaving one label height plus two
            // paddings for it.
            AcceptButton.Y= yearSelect.Y + yearSelect.Height + (yPadding * 2) + pleaseEnterValid.TextHeight;
            
            pleaseEnterValid.X = (width - pleaseEnterValid.TextWidth) / 2;
            pleaseEnterValid.Y = yearSelect.Y + yearSelect.Height + yPadding;
        }


        public override void FinishSlide()
        {
            base.FinishSlide();
            // OnGUI text fields are drawn only after the slide-in finishes, so they never appear
            // over a moving dialog.
            GUIManager.Instance.Add(this, OnGUI);
        }

        public override void FinishHide()
        {
            base.FinishHide();
            // Unregisters the text fields once the dialog is gone.
            GUIManager.Instance.Remove(this);
        }

        public void OnGUI()
        {
            // Drawable coordinates are in 2D camera units; multiplying by the camera scale
            // converts them to the pixel coordinates GUI uses.
            float s = EngineSettings.Default2DCamera.scale;

            year = GUI.TextField(new Rect(yearBG.ScreenX * s, yearBG.ScreenY * s,  yearBG.Width * s, yearBG.Height * s),  year, 4);
            month = GUI.TextField(new Rect(monthBG.ScreenX * s, monthBG.ScreenY * s, monthBG.Width * s, monthBG.Height * s), month, 2);
            day = GUI.TextField(new Rect(dayBG.ScreenX * s, dayBG.ScreenY * s,dayBG.Width * s,  dayBG.Height * s),  day, 2);
        }
    }
}
