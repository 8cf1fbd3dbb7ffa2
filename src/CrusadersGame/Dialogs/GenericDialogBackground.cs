/*
 * Draws the standard framed dialog backdrop: a nine-sliced panel, a centred title box whose width
 * adapts to the title, corner flair, chain flair behind the panel, optional dragon flair and a
 * close button that forwards to a caller-supplied action. Child order sets the layering, with the
 * chains behind the panel and the flair, title box and buttons in front. Layout derives every
 * piece's position from the panel size and the title box. It can be called again to resize, and it
 * also rebuilds the optional tinted gradient that EnableGradient slots in just above the panel. On
 * console builds the close button, chains and border flair are removed after construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class GenericDialogBackground : Drawable
	{
		public Action OnCloseClicked;

		private Drawable mainBG = new Drawable("BGThick");
		private Drawable titleBox = new Drawable("UI_TitleBox");
		public FlairContainer borderFlair = new FlairContainer();
		public FlairContainer chainFlair = new FlairContainer();
		private Drawable dragonFlairHead = new Drawable();
		private Drawable dragonFlairTail = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);
		private DropShadowText titleText = new DropShadowText();
		private Drawable gradient = new Drawable();
		/// <summary>
		/// Red tint fading from 10% opacity to fully clear, used for the gradient overlay.
		/// </summary>
		private Color gradientStart = new Color(1.0f, 0.0f, 0.0f, 0.1f);
		private Color gradientEnd = new Color(1.0f, 0.0f, 0.0f, 0.0f);

		public GenericDialogBackground(string title, int width, int height, Action onClosed, bool useDragonFlair = false, bool hasClose = true)
		{
			mainBG.NineRect = Drawable.DefaultNineRect;
			titleBox.NineRect = Drawable.DefaultNineRect;

			// Stored separately from the button so owners can reassign OnCloseClicked later, while
			// the button always calls CloseClicked.
			OnCloseClicked = onClosed;
			closeButton.OnClick = CloseClicked;

			borderFlair.Init();

			chainFlair.TopLeft = new Drawable("UI_BorderChain_TopLeft");
			chainFlair.BottomLeft = new Drawable("UI_BorderChain_BottomLeft");
			chainFlair.TopRight = new Drawable("UI_BorderChain_TopRight");
			chainFlair.BottomRight = new Drawable("UI_BorderChain_BottomRight");
			chainFlair.AddChildren();

			titleBox.Y = -titleBox.Height / 2f;

			titleBox.Width = 300;
			titleText.TextAreaWidth = titleBox.Width;
			titleText.SetText(title, "Tiamat26", "center", 1f);
			// The box is widened from 300 to 450 only for dialogs wider than 600 px. The title is
			// then rendered again because its wrap width changed.
			if (titleText.TextHeight > 40f && width > 600) // If the title renders as massive you can stretch the title box and try again
			{
				titleBox.Width = 450;
				titleText.TextAreaWidth = titleBox.Width;
				titleText.SetText(title, "Tiamat26", "center", 1f);
			}

			// Layout runs after the title has been measured because it centres the title text
			// using its final height and the box's final width.
			Layout(width, height);

			// Added before mainBG so the chains are drawn behind the panel.
			addChild(chainFlair);
			addChild(mainBG);
			addChild(borderFlair);
			addChild(titleBox);

			titleBox.addChild(titleText);

			if (hasClose) addChild(closeButton);

			if (useDragonFlair)
			{
				dragonFlairHead.LoadFromGraphicName("UI_TitleBoxDragon_Head");
				dragonFlairTail.LoadFromGraphicName("UI_TitleBoxDragon_Tail");
				addChild(dragonFlairHead);
				addChild(dragonFlairTail);
			}

			// Removal comes after adding, so on console these pieces are still positioned but
			// never drawn.
			if (GameSettings.IsConsole)
			{
				removeChild(closeButton);
				removeChild(chainFlair);
				removeChild(borderFlair);
			}
		}

		public Drawable TitleBox { get { return titleBox; } }
		public DrawableButton CloseButton { get { return closeButton; } }
		public float TitleBoxHeight { get { return titleBox.Height; } }
		public float BackgroundWidth { get { return mainBG.Width; } }
		public float BackgroundHeight { get { return mainBG.Height; } }
		public float BottomOfTitleBar { get { return titleBox.Y + titleBox.Height; } }
		public float TopOfMainBG { get { return mainBG.Y; } }

		private void CloseClicked()
		{
			if (OnCloseClicked != null) OnCloseClicked();
		}

		public void EnableGradient()
		{
			// Inserting at the index after mainBG puts the gradient directly over the panel and
			// under the flair and title.
			addChildAt(gradient, getChildIndex(mainBG) + 1);
		}

		public void RemoveGradient()
		{
			gradient.RemoveFromParent();
		}

		public void SetTitle(string title)
		{
			titleText.SetText(title, "Tiamat26", "center", 1f);
			// Uses the panel's current width in place of the constructor's width argument. The box
			// is only ever widened here and never returns to 300.
			if (titleText.TextHeight > 40f && mainBG.Width > 600f) // If the title renders as massive you can stretch the title box and try again
			{
				titleBox.Width = 450;
				titleText.TextAreaWidth = titleBox.Width;
				titleText.SetText(title, "Tiamat26", "center", 1f);
			}
		}

		public void Layout(int width, int height)
		{
			// Layout the drawables.
			mainBG.Width = width;
			mainBG.Height = height;
			titleBox.X = (width - titleBox.Width) / 2;
			titleBox.Y = -titleBox.Height / 2;
			titleText.Y = (titleBox.Height - titleText.TextHeight) / 2f;
			closeButton.X = width - closeButton.Width - 4;
			closeButton.Y = 4;
			// Border flair sits 9 px outside each side edge, 10 px above the top and 31 px above
			// the bottom edge.
			borderFlair.SetPositions(mainBG);

			// The top chains hang from the title box, overlapping it by 10 px on each side. The
			// bottom chains sit 30 px in from the panel's sides.
			chainFlair.TopLeft.X = titleBox.X - chainFlair.TopLeft.Width + 10;
			chainFlair.TopRight.X = titleBox.X + titleBox.Width - 10f;
			chainFlair.BottomLeft.X = 30;
			chainFlair.BottomRight.X = width - chainFlair.BottomRight.Width - 30;
			chainFlair.TopLeft.Y = chainFlair.TopRight.Y = titleBox.Y + 3f;
			chainFlair.BottomLeft.Y = mainBG.Height - 6;
			chainFlair.BottomRight.Y = mainBG.Height - 16;

			dragonFlairHead.X = titleBox.X - 13;
			dragonFlairHead.Y = titleBox.Y - 35;
			dragonFlairTail.X = titleBox.X + titleBox.Width - dragonFlairTail.Width + 8;
			dragonFlairTail.Y = titleBox.Y + titleBox.Height - dragonFlairTail.Height + 9;

			gradient.X = 8;
			gradient.Y = TopOfMainBG + 8;
			// The gradient is inset 8 px on every side, so it is 16 px narrower and shorter than
			// the panel.
			gradient.GetSprite().SetAsBox(width - 16, (int)this.BackgroundHeight - 16, gradientStart, gradientEnd);
		}

		/// <summary>
		/// Holds four corner drawables in a fixed order: top-left, top-right, bottom-left,
		/// bottom-right. Either Init or assigning all four slots and then calling AddChildren must
		/// happen before SetPositions.
		/// </summary>
		public class FlairContainer : Drawable
		{
			private Drawable[] flair = new Drawable[4];

			public FlairContainer() { }

			public Drawable TopLeft { get { return flair[0]; } set { flair[0] = value; } }
			public Drawable TopRight { get { return flair[1]; } set{ flair[1] = value; } }
			public Drawable BottomLeft { get { return flair[2]; } set { flair[2] = value; } }
			public Drawable BottomRight { get { return flair[3]; } set { flair[3] = value; } }
			public IEnumerable<Drawable> AllFlairs()
			{
				return flair;
			}

			public void Init()
			{
				TopLeft = new Drawable("BorderFlair_1");
				BottomLeft = new Drawable("BorderFlair_2");
				TopRight = new Drawable("BorderFlair_1");
				// The right-hand pieces reuse the left-hand graphics, mirrored horizontally with a
				// negative scale.
				TopRight.ScaleX = -1;
				BottomRight =new Drawable("BorderFlair_2");
				BottomRight.ScaleX = -1;
				AddChildren();
			}

			public void AddChildren()
			{
				// All four slots must already hold drawables.
				addChild(flair[0]);
				addChild(flair[1]);
				addChild(flair[2]);
				addChild(flair[3]);
			}

			public void SetPositions(Drawable background)
			{
				TopLeft.X = BottomLeft.X = -9;
				TopRight.X = BottomRight.X = background.Width + 9;
				TopLeft.Y = TopRight.Y = -10;
				BottomLeft.Y = BottomRight.Y = background.Height - 31;
			}
		}
	}
}
