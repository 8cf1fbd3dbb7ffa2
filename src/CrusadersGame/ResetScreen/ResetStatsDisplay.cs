/*
 * Shows a "Completion Stats" panel with ten labelled rows (labels on the left, formatted values on
 * the right) and reveals the rows one at a time. Init formats the values from the reset info. It
 * also fills both columns completely once, so Layout can size the box from the full text. Show
 * then empties the columns and fades the background and title in over one second. Each DisplayText
 * call appends the next row and arms a 0.15 s timer that calls it again until every row is shown.
 * After the last row it runs the callback.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.User;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
	public class ResetStatsDisplay : Drawable
	{
		Drawable background = new Drawable("ContainerBox1");

		readonly string titleText = "Completion Stats";
		/// <summary>
		/// Every label except the last ends in a newline, so concatenating them gives one row per
		/// line. The value strings built in Init follow the same pattern, so index i pairs a label
		/// with its value.
		/// </summary>
		readonly string[] leftColumnTexts =
		{
			"Completion Time\n",
			"Monsters Killed\n",
			"Bosses Killed\n",
			"Distractions Clicked\n",
			"Silver Chests Found\n",
			"Gold Chests Found\n",
			"Gems Earned\n",
			"Damage Dealt\n",
			"Damage Taken\n",
			"Damage Healed"
		};

		List<string> rightColumnTexts = new List<string>();

		Drawable title = new Drawable();
		Drawable leftColumn = new Drawable();
		Drawable rightColumn = new Drawable();

		SimpleTween fadeTween = new SimpleTween();

		int outerPadding = 20;
		int innerPadding = 10;

		int columnTextWidth;
		int columnTextHeight;

		/// <summary>
		/// Index of the next row DisplayText appends. It is reset to 0 only in Init.
		/// </summary>
		int line;

		SimpleTimer addLineTimer = new SimpleTimer();

		Action callback;

		public ResetStatsDisplay()
		{
			addChild(background);
			addChild(title);
			addChild(leftColumn);
			addChild(rightColumn);

			title.SetText(titleText, "Tiamat26", "center");
			background.NineRect = Drawable.DefaultNineRect;
		}

		public void Init(UserResetHandler.ResetInfo info)
		{
			rightColumnTexts.Clear();
			rightColumnTexts.Add(Utils.FormatTime((long)info.TimeSinceReset, 
					info.TimeSinceReset < 60, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.MonstersKilled, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.BossesKilled, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.DistractionsClicked, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.SilverChestsFound, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.GoldChestsFound, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.GemsEarned, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.DamageDealt, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.DamageTaken, false) + "\n");
			rightColumnTexts.Add(Utils.FormatBigNumber(info.DamageHealed, false));


			// Both start invisible; Show's tween raises their alpha from 0 to 1.
			background.Alpha = title.Alpha = 0;

			line = 0;

			leftColumn.SetText(string.Empty, "Verdana18", "right");
			rightColumn.SetText(string.Empty, "Verdana18", "left");

			// Both columns are filled with every row here only so TextWidth and TextHeight measure
			// the finished text; Show clears them again before the rows are revealed.
			for (int i = 0; i < leftColumnTexts.Length; i++)
			{
				leftColumn.SetText(
					leftColumn.GetText() + leftColumnTexts[i], 
					leftColumn.GetFont(), 
					leftColumn.GetAlignment());

				rightColumn.SetText(
					rightColumn.GetText() + rightColumnTexts[i], 
					rightColumn.GetFont(), 
					rightColumn.GetAlignment());
			}

			// Fixing the left column's area to its full width keeps the right-aligned labels on
			// the same edge while rows are added.
			leftColumn.TextAreaWidth = leftColumn.TextWidth;
			columnTextWidth = (int)(leftColumn.TextWidth + rightColumn.TextWidth);
			
			columnTextWidth = (int)(leftColumn.TextWidth + rightColumn.TextWidth);
			columnTextHeight = (int)leftColumn.TextHeight;
		}

		public void Show()
		{
			// Clear text that may have been drawn before
			leftColumn.SetText(string.Empty, "Verdana18", "right");
			rightColumn.SetText(string.Empty, "Verdana18", "left");

			fadeTween.Init(
					a => background.Alpha = title.Alpha = a, SimpleTween.EaseLinear, 0, 1, 1);
		}

		public void DisplayText(Action callback)
		{
			this.callback = callback;

			// Appends row `line` to each column. Calling this after all ten rows without a new
			// Init would index past the arrays.
			leftColumn.SetText(leftColumn.GetText() + leftColumnTexts[line], 
					leftColumn.GetFont(), leftColumn.GetAlignment());
			rightColumn.SetText(rightColumn.GetText() + rightColumnTexts[line], 
					rightColumn.GetFont(), rightColumn.GetAlignment());

			line++;

			// With ten rows, nine timer waits of 0.15 s pass (about 1.35 s) before the callback
			// runs.
			if (line < leftColumnTexts.Length)
				addLineTimer.Start(0.15f, TimerTickFunction);
			else
				callback();
		}

		void TimerTickFunction()
		{
			DisplayText(callback);
		}

		public void Layout(int height)
		{
			// The box is wide enough for whichever is wider, the title or both columns, plus 20 on
			// each side. Example: title 200, columns 300 gives max(240, 340) = 340.
			background.Width = Math.Max(outerPadding + title.TextWidth + outerPadding, 
				outerPadding + columnTextWidth + outerPadding);
			background.Height = outerPadding / 2f + title.TextHeight + 
					innerPadding/2f + columnTextHeight + outerPadding;

			title.TextAreaWidth = background.Width;
			title.ReSetText();
			title.Y = outerPadding*3f / 5f;

			// Centres the two columns and the gap between them. Example: width 340, columns 150
			// and 150, gap 10 gives (340 − 150 − 10 − 150) / 2 = 15.
			int columnX = (int)((background.Width - leftColumn.TextWidth - 
					innerPadding - rightColumn.TextWidth) / 2);

			leftColumn.X = columnX;
			leftColumn.Y = title.Y + title.TextHeight + innerPadding/2f;

			rightColumn.X = leftColumn.X + leftColumn.TextWidth + innerPadding;
			rightColumn.Y = leftColumn.Y;
		}
	}
}
