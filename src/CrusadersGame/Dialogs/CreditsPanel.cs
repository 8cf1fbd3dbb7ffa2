/*
 * Scrolling credits body: it splits the credits text into alternating header and body lines and
 * stacks them below the visible area inside a masked container. It then loops a scroll-up and
 * fade-in cycle. Layout must run before Start, because it records the size and rebuilds the lines,
 * and the final position it leaves in textPosY sets how far and how long each scroll runs. Start
 * waits three seconds. After that, the scroll and fade tweens chain into each other through their
 * finish callbacks until Stop halts both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Utilities;
using System.Text.RegularExpressions;

namespace CrusadersGame.Dialogs
{
	class CreditsPanel : Drawable 
	{
		private string headerTextFont = "Tiamat20";
		private string bodyTextFont = "Verdana14";
		private float textPosY;

		private int width;
		private int height;
		
		Drawable creditsContentHeader = new Drawable("GameMenuLogo");
		Drawable creditsBlueBG = new Drawable();
		Drawable gameCreditsText = new Drawable();
		Drawable gameCreditsTextShadow = new Drawable();
		SimpleTween creditsAnimation = new SimpleTween();
		SimpleTimer timer = new SimpleTimer();

		ObjectPool<Drawable> textPool = new ObjectPool<Drawable>();
		List<Drawable> textList = new List<Drawable>();

		Drawable content = new Drawable();

		Drawable mask = new Drawable();

		Drawable glow = new Drawable("UIPhone_ReturnRewardBackground");

		float scrollSpeed = 80;

		public CreditsPanel()
		{
			if( UISettings.LargeCreditsDialog )
			{
				bodyTextFont = "Tiamat26";
			}

			addChild( mask );
			addChild( content );

			if( UISettings.LargeCreditsDialog )
			{
				headerTextFont = "Tiamat26";

				content.addChild(glow);
				content.addChild(creditsContentHeader);
			}
			else
			{
				content.addChild(creditsBlueBG);
				creditsBlueBG.addChild(creditsContentHeader);
				creditsBlueBG.addChild(gameCreditsTextShadow);
				creditsBlueBG.addChild(gameCreditsText);
			}

			// The content is clipped to the mask's box, which Layout sizes to the panel.
			mask.SetMask(9);
			content.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
		}

		private void PopulateContentDrawable()
		{
			// The capturing group keeps each h1 block in the split result and empty pieces are
			// dropped, so "<h1>A</h1>x<h1>B</h1>y" yields header, body, header, body; the even/odd
			// test below relies on the text starting with a header and then alternating.
			string[] lines = Regex.Split (
				CrusadersGameDataSet.Instance.GetTextDefineByKey( "credits" ), "(<h1>[\\s\\S]+?<\\/h1>)" )
				.Where( l => l != string.Empty ).ToArray();

			if( UISettings.LargeCreditsDialog )
			{
				// Text starts one panel height down, just below the visible area, so it scrolls in
				// from the bottom.
				textPosY = height;
			}
			else
			{
				textPosY = height;
			}

			for (int i = 0; i < lines.Length; i++)
			{
				Drawable d = textPool.GetNextObject();
				d.TextAreaWidth = width * 0.8f;
				if (i % 2 == 0)
				{//state change(s) with h1 tags 
					string s = lines[i].Replace("<h1>", string.Empty).Replace("</h1>", string.Empty);
					d.Tint = new Color(1, 0.917f, 0);
					d.SetText(s, headerTextFont, "left");
					d.X = (width - d.TextWidth) / 2;
					// Adds an extra 20-pixel gap above each header.
					textPosY += 20;
				}
				else
				{
					d.Tint = Color.white;
					d.SetText(lines[i], bodyTextFont, "center");
					d.X = (width - d.TextAreaWidth) / 2;
				}

				d.Y = textPosY;
				// After the loop, textPosY is the bottom of the last line, which is the full
				// scroll distance.
				textPosY += d.TextHeight;
	
				content.addChild(d);
				textList.Add(d);
			}

			content.TextAreaWidth = width * 0.8f;
		}

		private void ClearText()
		{
			// Returning every line to the pool before repopulating keeps repeated Layout calls
			// from stacking duplicate text.
			foreach (Drawable d in textList)
			{
				content.removeChild(d);
				textPool.ReturnObject(d);
			}
			textList.Clear();
		}

		public void Stop()
		{
			creditsAnimation.Stop();
			timer.Stop ();
		}

		public void Start()
		{
			content.Alpha = 1;
			content.Y = 0;

			timer.Start(3, StartCreditScroll);
		}

		void StartCreditScroll()
		{
			 // Scrolls linearly at scrollSpeed pixels per second: a textPosY of 2000 takes 25
			 // seconds and moves the content up by 2000, past the last line.
			 float time = textPosY / scrollSpeed;
			creditsAnimation.Init((float v) =>
			{
				content.Y = v;
			},
			 SimpleTween.EaseLinear, content.Y, content.Y - textPosY, time);
			creditsAnimation.OnFinish = () =>
			{
				CreditsFadeIn();
			};
		}

		void ScrollOffScreen()
		{
			float time = height / 2/ scrollSpeed;
			
			creditsAnimation.Init((float v) =>
			{
				content.Y = v;
			},
				SimpleTween.EaseLinear, content.Y, content.Y - (height /2), time);
			creditsAnimation.OnFinish = () =>
			{
				CreditsFadeIn();
			};
		}

		private void CreditsFadeIn()
		{
			// Snaps the content back to the top while invisible, fades it in over three seconds,
			// then restarts the scroll; the credits-seen event fires on each pass.
			content.Alpha = 0;
			content.Y = 0;

			creditsAnimation.Init((float v) =>
			{
				content.Alpha = v;
			}, SimpleTween.EaseLinear, 0, 1, 3);
			creditsAnimation.OnFinish = () =>
			{
				StartCreditScroll();
			};

			CrusadersGame.User.UserData.Instance.EventDispatcher.FireCreditsSeen();
		}

		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;

			if( UISettings.LargeCreditsDialog )
			{
				// In the large layout the logo sits centred in the first screen of content, with
				// the glow scaled and centred behind it.
				creditsContentHeader.X = (width - creditsContentHeader.Width) / 2;
				creditsContentHeader.Y = (height - creditsContentHeader.Height) / 2;

				glow.ScaleX = 2;
				glow.ScaleY = 1.4f;
				glow.Alpha = 1;
				glow.X = creditsContentHeader.X + (creditsContentHeader.Width - glow.Width) / 2;
				glow.Y = creditsContentHeader.Y + (creditsContentHeader.Height - glow.Height) / 2;
			}
			else
			{
				Color color1 = new Color(40, 132, 248, 255) / 255f;
				Color color2 = new Color(165, 58, 28, 255) / 255f;
				creditsBlueBG.GetSprite().SetAsBox((int)(width * 0.95f), (int)(height * 0.85f), Color.clear, Color.clear);
				creditsBlueBG.X = (width - creditsBlueBG.Width) / 2;
				
				creditsContentHeader.X = (creditsBlueBG.Width - creditsContentHeader.Width) / 2;
				creditsContentHeader.Y = (creditsBlueBG.Height - creditsContentHeader.Height) / 2;
			}

			// The lines are rebuilt here because their widths and the start offset depend on the
			// new size.
			ClearText();
			PopulateContentDrawable();

			content.X =  0;
			content.Y =  0;

			mask.GetSprite().SetAsBox(width, this.height, Color.blue, Color.blue);
			mask.X = content.X;
			mask.Y = content.Y;
		}
	}
}
