/*
 * Builds and fills a returning-player dialog that reports how long the player was away and the
 * gold earned offline, and can add XP and event-token rows plus an ad button that credits the gold
 * amount to the campaign. The constructor sets fixed text, fonts and positions once. Show then
 * resets the per-visit state, chooses the gold icon, removes the XP and event rows and opens the
 * dialog. AddXP and AddEventCurrency append rows to the parallel activeIcons and
 * activeIconbackgrounds lists and recenter them, so they must be called after Show, which clears
 * both lists. Update polls ad availability every half second to show or hide the ad prompt.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using System.Collections.Generic;

namespace CrusadersGame.Dialogs
{
	public class WelcomeBackDialog : UnityGameEngine.Dialogs.Dialog
	{
		private Drawable welcomeBackText = new Drawable();
		private Drawable offlineText = new Drawable();
		private Drawable earnedText = new Drawable();
		private Drawable goldAndXPText = new Drawable();
		private Drawable eventText = new Drawable();
		private Drawable glowBackground = new Drawable("UIPhone_ReturnRewardBackground");
		
		private Drawable xpItem = new Drawable( "UIPhone_WelcomeBackItem" );
		private Drawable goldItem = new Drawable( "UIPhone_WelcomeBackItem" );
		private Drawable eventItem = new Drawable( "UIPhone_WelcomeBackItem" );
		
		private Drawable watchAdText = new Drawable();
		private DrawableButton watchAdButton = new DrawableButton("Button_SimpleGreen", string.Empty);
	
		
		private UniformScaledGraphic goldIcon = new UniformScaledGraphic(64,64, 1f);
		private UniformScaledGraphic XPIcon = new UniformScaledGraphic(64,64, 1f);
		private UniformScaledGraphic eventIcon = new UniformScaledGraphic(64,64, 1f);
		
		/// <summary>
		/// Parallel lists: index i of activeIcons and index i of activeIconbackgrounds form one
		/// row, and CenterActiveIcons reads both by the same i, so they must keep the same length
		/// and order.
		/// </summary>
		private List<Drawable> activeIcons = new List<Drawable>();
		private List<Drawable> activeIconbackgrounds = new List<Drawable>();
		
		private double goldAmount;
		private int secondsAway;
		private int goldIconID;		
		private float xp;
		private int eventAmount;
		
		/// <summary>
		/// Countdown in Update's timeElapsed units; when it drops below zero, ad availability is
		/// rechecked and the countdown restarts at 0.5.
		/// </summary>
		private float adCheckTime = 0.5f;
		private Color highlightColor = new Color(1f, 230f / 255f, 64f / 255f);
		
		public WelcomeBackDialog( Drawable parentClip ) : base( parentClip )
		{
			BlockerInfo.BlockerColor = new Color(0f,0f,0f,0.8f);
			DialogWidth = 960;
			DialogHeight = 600;
			
			glowBackground.ScaleX = 2f;
			glowBackground.ScaleY = 2f;
			
			welcomeBackText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_message"), "Tiamat36", "left", 1f);
			welcomeBackText.ScaleX = 1.5f;
			welcomeBackText.ScaleY = 1.5f;
			
			offlineText.TextAreaWidth = DialogWidth;
			earnedText.TextAreaWidth = DialogWidth;
			goldAndXPText.TextAreaWidth = DialogWidth;
			eventText.TextAreaWidth = DialogWidth;
			
			// Centers the glow horizontally and places it 15 below vertical center; the three item
			// backgrounds sit at its vertical middle, and each icon is raised by half its 64
			// maximum height so icon and background share a center line.
			glowBackground.X = (DialogWidth - glowBackground.Width)/2;
			glowBackground.Y = 15 + (DialogHeight - glowBackground.Height)/2;
			
			goldItem.Y = glowBackground.Y + glowBackground.Height/2;
			goldIcon.Y  = goldItem.Y - goldIcon.MaxHeight/2;			

			xpItem.Y = glowBackground.Y + glowBackground.Height/2;
			XPIcon.Y  = xpItem.Y - XPIcon.MaxHeight/2;
			
			eventItem.Y = glowBackground.Y + glowBackground.Height/2;
			eventIcon.Y  = eventItem.Y - eventIcon.MaxHeight/2;
			
			addChild(glowBackground);
			addChild(welcomeBackText);
			addChild(offlineText);
			addChild(earnedText);
			addChild(goldAndXPText);
			addChild(eventText);
			
			glowBackground.MouseEnabled = false;
			welcomeBackText.MouseEnabled = false;
			offlineText.MouseEnabled = false;
			earnedText.MouseEnabled = false;
			goldAndXPText.MouseEnabled = false;
			eventText.MouseEnabled = false;
			xpItem.MouseEnabled = false;
			goldItem.MouseEnabled = false;
			eventItem.MouseEnabled = false;
			goldIcon.MouseChildren = false;
			goldIcon.MouseEnabled = false;
			XPIcon.MouseChildren = false;
			XPIcon.MouseEnabled = false;
			eventIcon.MouseChildren = false;
			eventIcon.MouseEnabled = false;
			
			earnedText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_earned_text"), "Tiamat36", "center", 1f);
			watchAdText.SetText( CrusadersGameDataSet.Instance.GetTextDefineByKey("double_gold_ad_message"), "Tiamat22", "left", 1f);
			
			watchAdButton.MatchTextSize = false;
			watchAdButton.SetButtonText( CrusadersGameDataSet.Instance.GetTextDefineByKey("watch_now"), "Tiamat22", "left", 1f);
			// The button is at least 180 wide, and a longer caption widens it to the text width
			// plus 10, so text 230 wide gives a 240 button.
			watchAdButton.SetWidth(watchAdButton.Text.TextWidth > 180 ? (int)watchAdButton.Text.TextWidth + 10 : 180);
			watchAdButton.SetHeight(45);
			watchAdButton.OnClick = WatchAd;
			
			ClickBackgroundToClose = true;
		}
		
		private void WatchAd()
		{
			IncentivizedAdsManager.Instance.WatchAvailableVideo( VideoComplete, "Welcome Back Ad Bonus" );
		}
		
		/// <summary>
		/// Callback handed to the ad manager: after the video it credits goldAmount to the active
		/// campaign, records the watch, shows the doubled-gold message and closes the dialog.
		/// </summary>
		private void VideoComplete()
		{
			CrusadersGame.User.UserData.Instance.ActiveCampaignData.AddGold( goldAmount, true );
			CrusadersGame.User.UserData.Instance.AdWatched();
			GameDialogs.Instance.ShowGoldDoubledMessage(goldAmount);
			
			this.Hide( false );
		}		
		
		private void OnCloseButtonClicked()
		{
			this.Hide( false );
		}	
		
		
		public void Show( int secondsAway, double goldAmount )
		{
			this.secondsAway = secondsAway;
			this.goldAmount = goldAmount;
			// Resetting xp makes SetGoldText pick the gold-only template until AddXP sets a value.
			this.xp = 0;
			
			
			goldIconID = 212;
			
			// Picks the gold icon with strict greater-than thresholds: 5,000,000 passes 100000 but
			// not 100000000 and gives 214, while exactly 1000 stays at 212.
			if( goldAmount > 100000000000000D )
				goldIconID = 217;
			else if( goldAmount > 100000000000D )
				goldIconID = 216;
			else if( goldAmount > 100000000D )
				goldIconID = 215;
			else if( goldAmount > 100000D )
				goldIconID = 214;
			else if( goldAmount > 1000D )
				goldIconID = 213;
			
			SetOfflineText();
			SetGoldText();
			
			// Clearing both lists and removing the XP and event children undoes what AddXP or
			// AddEventCurrency added during a previous Show, so each visit starts with only the
			// gold row.
			activeIcons.Clear();
			activeIconbackgrounds.Clear();
			
			activeIcons.Add(goldIcon);
			activeIconbackgrounds.Add(goldItem);
			
			CenterActiveIcons();
			addChild( goldItem );
			addChild( goldIcon );
			
			goldIcon.SetGraphicByID( goldIconID );
			XPIcon.SetGraphicByID( 1460 );
			
			removeChild(xpItem);
			removeChild(XPIcon);
			removeChild(eventItem);
			removeChild(eventIcon);
			removeChild(eventText);
			CenterActiveIcons();
			
			// Sets the initial ad prompt state; Update rechecks it from then on.
			if(IncentivizedAdsManager.Instance.AdAvailable)
			{
				addChild(watchAdButton);
				addChild(watchAdText);
			}
			else
			{
				removeChild(watchAdButton);
				removeChild(watchAdText);
			}
			
			Layout();
			
			
			
			ShowDialog(null);
		}
		
		public override void Update (float timeElapsed)
		{
			adCheckTime -= timeElapsed;
			base.Update (timeElapsed);
			// Runs every 0.5 rather than every frame, and calls addChild or removeChild on each
			// check whatever the previous state was.
			if( adCheckTime < 0 )
			{
				adCheckTime = 0.5f;
				if(IncentivizedAdsManager.Instance.AdAvailable)
				{
					addChild(watchAdButton);
					addChild(watchAdText);
				}
				else
				{
					removeChild(watchAdButton);
					removeChild(watchAdText);
				}
			}
		}
		
		public void CenterActiveIcons()
		{
			int width = 60;
			int iconWidth = 64;
			
			// Centers the whole row of 64-wide icons with 60 gaps between them: one icon gives
			// startX 32 + (960 - 64)/2 = 480, and two give 32 + (960 - 188)/2 = 418, putting
			// backgrounds at 418 and 542.
			int startX = 32 + (DialogWidth - (activeIcons.Count*iconWidth + (activeIcons.Count-1)*width))/2;
			
			for(int i=0; i < activeIcons.Count; i++)
			{				
				// Each icon is drawn 32 to the left of its background's X, which is half the 64
				// icon width.
				activeIcons[i].X = -32 + startX + (iconWidth+width)*i;
				activeIconbackgrounds[i].X = startX + (iconWidth+width)*i;
			}
		}
		
		public void SetOfflineText()
		{
			Color color = new Color(255f/255f, 230f/255f, 64f/255f);
			
			offlineText.GetSprite().ClearOverrideColors();
			
			// Wraps the formatted time in braces before the text and the highlight color go to
			// SetTextWithHighlightFormating.
			string textDef = CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_offline_text") + " {" + Utils.FormatTime(secondsAway, true) + "}...";
			offlineText.SetTextWithHighlightFormating( textDef, color, "Tiamat36", "center", 1f);
		}
		
		public void SetGoldText()
		{
			Color color = new Color(255f/255f, 230f/255f, 64f/255f);
			
			goldAndXPText.GetSprite().ClearOverrideColors();
			
			string textDef_xp = CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_gold");
			string textDef_xp_gold = CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_gold_xp");
			
			// When xp is 0 the gold-only template is used. Both placeholders are replaced in
			// either template, and String.Replace leaves the text unchanged if a placeholder is
			// absent.
			string textDef = (xp == 0 ? textDef_xp : textDef_xp_gold);
			
			textDef = textDef.Replace("$(gold_amount)", Utils.FormatBigNumber( goldAmount ) +"");
			textDef = textDef.Replace("$(xp_amount)", xp +"");
			goldAndXPText.SetTextWithHighlightFormating(textDef, color, "Tiamat36", "center", 1f);
		}
		
		
		public void AddXP(float xpAmount)
		{
			// Overwrites xp rather than adding to it; a repeated call only rewrites the text, and
			// the Contains checks keep the row from being added twice.
			xp = xpAmount;
			
			if(!activeIcons.Contains( XPIcon ))
				activeIcons.Add(XPIcon);
			
			if(!activeIconbackgrounds.Contains( xpItem ))
				activeIconbackgrounds.Add(xpItem);
			
			
			CenterActiveIcons();
			
			addChild( xpItem );
			addChild( XPIcon );
			
			SetGoldText();
		}
		
		public void AddEventCurrency( SpecialEventHandler specialEvent, int eventAmount )
		{
			this.eventAmount = eventAmount;
			
			string strEventText = CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_offline_event_tokens_desc");
			
			// Each placeholder is first wrapped in braces and then replaced, so "$(amount)
			// $(token_name)" with 5 becomes "{5} {name}", the same brace form SetOfflineText uses.
			strEventText = strEventText.Replace("$(amount)", "{$(amount)}").Replace("$(amount)", eventAmount + "");
			strEventText = strEventText.Replace("$(token_name)", "{$(token_name)}").Replace("$(token_name)", specialEvent.EventToken.Name);
			
			if(!activeIcons.Contains( eventIcon ))
				activeIcons.Add(eventIcon);
			
			if(!activeIconbackgrounds.Contains( eventItem ))
				activeIconbackgrounds.Add(eventItem);
			
			CenterActiveIcons();
			
			eventIcon.SetGraphicByID( specialEvent.EventToken.GraphicID );
			
			addChild( eventItem );
			addChild( eventIcon );
			addChild( eventText );
			
			Color color = new Color(255f/255f, 230f/255f, 64f/255f);
			eventText.GetSprite().ClearOverrideColors();
			eventText.SetTextWithHighlightFormating("+" + strEventText, color, "Tiamat36", "center", 1f);
			
			// Layout runs again because eventText is now a child, and that moves the ad prompt
			// below the event text.
			Layout();
		}
		
		public void Layout()
		{
			welcomeBackText.Y = 0;
			welcomeBackText.X = (DialogWidth-welcomeBackText.TextWidth)/2;
			
			offlineText.Y = welcomeBackText.Y + welcomeBackText.TextHeight + 15;

			earnedText.Y = glowBackground.Y + 65;
			
			goldAndXPText.Y = glowBackground.Y + glowBackground.Height - 105;
			
			eventText.Y = goldAndXPText.Y + 50;
			
			watchAdText.X = (DialogWidth-watchAdText.TextWidth)/2;
			watchAdButton.X = (DialogWidth-watchAdButton.Width)/2;
			
			// eventText.Y is set even when there is no event row, so the prompt then sits a fixed
			// 40 below that position.
			if(contains(eventText))
				watchAdText.Y = eventText.Y + eventText.TextHeight + 5;
			else
				watchAdText.Y = eventText.Y + 40;
			
			watchAdButton.Y = watchAdText.Y + watchAdText.TextHeight + 5;
		}
	}
}
