/*
 * Credits dialog that expands out from the screen centre and hosts a scrolling CreditsPanel. A UI
 * setting makes it either full-screen or a fixed 660 by 450 box. Show lays everything out before
 * displaying and then starts the panel. Hide stops the panel so its timer and tween do not keep
 * running while the dialog is closed.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using System;

namespace CrusadersGame.Dialogs
{
	class CreditsDialog : Dialog
	{
		Drawable background;
		Drawable title;
		Drawable titleShadow;
		DrawableButton closeButton = new DrawableButton ("CornerCloseButton", string.Empty);

		CreditsPanel creditsPanel = new CreditsPanel (  );

		public CreditsDialog( Drawable parentClip ) : base( parentClip )
		{
			title = new Drawable();
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_credits"), "Tiamat36", "left");

			titleShadow = new Drawable();
			titleShadow.Tint = Color.black;
			titleShadow.SetText(title.GetText(), "Tiamat36", "left");

			DialogWidth = GameScreen.UISettings.LargeCreditsDialog ? GameSettings.ScreenWidth : 660;
			DialogHeight = GameScreen.UISettings.LargeCreditsDialog ? GameSettings.ScreenHeight : 450;

			dt = new DialogTransitionerExpand(this);
			// This is the top-left corner that centres the dialog; on a 1280 by 720 screen the
			// small box lands at 310, 135, and the expand transition starts from the screen centre
			// at 640, 360.
			int newX = GameSettings.ScreenWidth / 2 - DialogWidth / 2;
			int newY = GameSettings.ScreenHeight / 2 - DialogHeight / 2;
			((DialogTransitionerExpand)dt).SetValues(GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, newX, newY);

			if ( GameScreen.UISettings.LargeCreditsDialog )
			{
				background = new Drawable();
				background.NineRect = Drawable.DefaultNineRect;
			}
			else
			{ 
				background = new Drawable("TitledBackgroundBoxSolid");
				background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
				background.Width = DialogWidth;
				background.Height = DialogHeight;
			}
			addChild(background);
			// The shadow is added before the title so it sits beneath it, and the panel goes last,
			// above everything else.
			addChild(titleShadow);
			addChild(closeButton);
			addChild(title);
			addChild( creditsPanel );

			closeButton.MinimumClickRegionSize = 80;
			closeButton.OnClick = OnCloseButtonClicked;

			ClickBackgroundToClose = true;
		}

		void OnCloseButtonClicked()
		{
			Hide( false );
		}
		
		public override void Hide(bool instant = false)
		{
			creditsPanel.Stop();
			base.Hide( false );
		}

		public void Show()
		{
			Layout();

			ShowDialog(null);
			creditsPanel.Start();
		}

		public void Layout()
		{
			creditsPanel.X = 0;

			if ( GameScreen.UISettings.LargeCreditsDialog )
			{
				// In the large layout the background becomes an 80-pixel bar across the top, and
				// the panel fills the height below it, leaving 10-pixel gaps.
				background.GetSprite().SetAsBox( DialogWidth, 80, Color.red, new Color( 0.1f, 0.1f, 0.1f, 1 ) );
				creditsPanel.Y = background.Y + background.Height + 10;
				creditsPanel.Layout(GameSettings.ScreenWidth, (int)( GameSettings.ScreenHeight - creditsPanel.Y - 10 ) );
			}
			else
			{
				creditsPanel.Y = 80;
				// The panel starts 80 pixels down and stops 20 pixels short of the box bottom.
				creditsPanel.Layout( (int)background.Width, (int)( background.Height - creditsPanel.Y - 20 ) );
			}

			// Centres the title on the wider of its box and its text; the shadow sits two pixels
			// down and to the right.
			title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
			title.Y = 10;
			titleShadow.X = title.X + 2;
			titleShadow.Y = title.Y + 2;

			closeButton.X = background.Width - closeButton.Width;
			closeButton.Y = 0;
		}
	}
}
