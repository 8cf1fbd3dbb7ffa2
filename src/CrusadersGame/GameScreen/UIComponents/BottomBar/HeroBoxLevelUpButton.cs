/*
 * Green level-up button for a hero box, showing a gold icon and a formatted cost, plus a count
 * above the cost when maxLevelAllowed is above 1. SetlevelUpButtonText recomputes the cost and
 * enabled state from the gold passed in, picks fonts from the scale and lays the text out again.
 * Layout resizes the button and also lays the text out again. Init must supply the campaign data
 * before the text is set, since both cost paths read it. A change to text, fonts or enabled state
 * raises the unbakeable count, and CheckBake lowers it again at the end of the same call.
 */
using UnityEngine;
using System;
using CrusadersGame.GameUtils;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroBoxLevelUpButton : Drawable
	{
		public Action OnClick;
	
		private ActiveCampaignData acd;
    
		private DrawableButton button = new DrawableButton( "Button_SimpleGreenLevelUp", String.Empty );
		private Drawable icon = new Drawable( "Icon_GoldButton" );
    
		private DropShadowText costText = new DropShadowText( 2, Color.white, UIConstants.ButtonColors.GreenShadow );
		private DropShadowText amountText = new DropShadowText( 1, Color.white, UIConstants.ButtonColors.GreenShadow );

		public int ButtonWidth = 154;
		public int ButtonHeight = 48;
    
		/// <summary>
		/// The last scale given to Layout. ReTypeButtonText picks fonts from this value, not from
		/// the scale passed to SetlevelUpButtonText.
		/// </summary>
		private float currentScale = 1.0f;
	
		/// <summary>
		/// The last cost shown on the hero path, compared to detect a change.
		/// </summary>
		private string lastCostText = String.Empty;
		private string amountFont = "Tiamat10";
		private string costFont = "Tiamat14";
	
		public HeroBoxLevelUpButton() : base()
		{
			addChild( button );
			button.addChild( costText );
			button.addChild( icon );
			button.OnClick = OnClicked;
			icon.MouseEnabled = false;
			costText.MouseEnabled = false;
			amountText.MouseEnabled = false;
			button.SetDimensions( ButtonWidth, ButtonHeight );
		}
    
		public DrawableButton Button
		{
			get { return button; }
		}
	
		/// <summary>
		/// Returns how many of up to levelUpAmount levels the gold covers, found by bisection on
		/// costFunction, which must rise with the count. With cost(n) = n, gold 6 and levelUpAmount
		/// 10: middle goes 5, 7, 6, and the loop stops with min 6 and max 7. cost(7) exceeds 6, so
		/// 6 is returned. When the full amount is unaffordable the result is still at least 1.
		/// </summary>
		public static int GetMaxAmountOfLevels( int levelUpAmount, double gold, Func<int, double> costFunction )
		{
			if ( costFunction( levelUpAmount ) <= gold )
			{
				return levelUpAmount;
			}

			int min = 1;
			int max = levelUpAmount;
			int middle = ( max + min ) / 2;

			// The loop stops once min and max are adjacent, because middle then equals min.
			while ( max > middle && min < middle && max > min )
			{
				if ( costFunction( middle ) > gold )
				{
					max = middle;
				}
				else
				{
					min = middle;
				}

				middle = ( max + min ) / 2;
			}

			if ( costFunction( middle + 1 ) <= gold )
			{
				middle += 1;
			}

			return middle;
		}
	
		// Event Callbacks:
		private void OnClicked()
		{
			if ( OnClick != null )
			{
				OnClick();
			}
		}

		public void Init( ActiveCampaignData acd, Hero hero )
		{
			this.acd = acd;
			this.hero = hero;
		}

		/// <summary>
		/// Arguments left at -1, or a negative scale, keep the previous size or scale.
		/// </summary>
		public void Layout( int maxLevelAllowed, int width = -1, int height = -1, float scale = -1.0f )
		{
			if ( width != -1 )
			{
				ButtonWidth = width;
			}
			if ( height != -1 )
			{
				ButtonHeight = height;
			}
			if ( scale >= 0 )
			{
				currentScale = scale;
			}

			// Callback re-types button text for custom scaling
			ReTypeButtonText( currentScale, maxLevelAllowed );
			icon.ScaleX = currentScale * 1.1f;
			icon.ScaleY = currentScale * 1.1f;

			button.SetDimensions( ButtonWidth, ButtonHeight );

			// Text is laid out again after SetDimensions because its positions depend on the
			// button's new size.
			LayoutText( maxLevelAllowed );
		}

		/// <summary>
		/// Centres the gold icon, a 5 px gap and the cost text as one row; icon.X is the icon's
		/// centre. For a 154 px button, a 20 px icon and 60 px of text, icon.X is (154 - 85) / 2 +
		/// 10 = 44.5, and the text starts at 59.5.
		/// </summary>
		private void LayoutText( int maxLevelAllowed )
		{
			icon.Y = button.Height / 2.0f - 3;

			// Several levels at once: the "(n)" count is stacked above the cost and centred over
			// it, and both use the smaller amount font.
			if ( maxLevelAllowed > 1 )
			{
				button.addChild( amountText );

				costText.SetShadowSize( 1, 1 );
				costText.SetShadowAlpha( 0.85f );

				amountText.SetText( "(" + maxLevelAllowed + ")", amountFont );
				costText.SetText( costText.GetText(), amountFont );

				icon.X = ( button.Width - ( icon.Width + 5 + costText.TextWidth ) ) / 2.0f + icon.Width / 2.0f;
				costText.X = icon.X + icon.Width * 0.5f + 5;

				amountText.X = costText.X + ( costText.TextWidth - amountText.TextWidth ) / 2.0f;
				amountText.Y = ( button.Height - ( amountText.TextHeight + costText.TextHeight ) ) / 2.0f - 3;

				costText.Y = amountText.Y + amountText.TextHeight;
			}
			else
			{
				button.removeChild( amountText );

				costText.SetShadowSize( 2, 2 );
				costText.SetShadowAlpha( 0.7f );

				costText.SetText( costText.GetText(), costFont );

				icon.X = ( button.Width - ( icon.Width + 5 + costText.TextWidth ) ) / 2.0f + icon.Width / 2.0f;
				costText.X = icon.X + icon.Width * 0.5f + 5;
				costText.Y = icon.Y - costText.TextHeight / 2.0f;
			}
		}

		/// <summary>
		/// Raises the unbakeable count at most once until CheckBake lowers it.
		/// </summary>
		private void NeedsBakeUpdate()
		{
			if ( !needsBakeUpdate )
			{
				needsBakeUpdate = true;
				IncrementUnbakeableComponents();
			}
		}

		private void CheckBake()
		{
			if ( needsBakeUpdate )
			{
				needsBakeUpdate = false;
				DecrementUnbakeableComponents();
			}
		}

		private bool needsBakeUpdate = false;
		private Hero hero;
		private bool levelUpWasEnabled = false;
		public void SetlevelUpButtonText( int levelAmount, double gold, float scale, int maxLevelAllowed )
		{
			if ( SetButtonFontsBasedOnScale( scale ) )
			{
				NeedsBakeUpdate();
			}

			// With no hero, the button buys click levels, and -1 is treated as one level. The text
			// and state are updated only when the formatted cost or the enabled state differs.
			if ( hero == null )
			{
				if ( levelAmount == -1 )
				{
					levelAmount = 1;
				}
				double cost = acd.FutureClickLevelCost( levelAmount );
				string formattedCost = Utils.FormatBigNumber( cost );
				bool isEnabled = ( gold >= cost );
				if ( formattedCost != costText.GetText() || ( isEnabled != button.Enabled ) )
				{
					NeedsBakeUpdate();
					costText.SetText( formattedCost, costFont );
					lastCostText = formattedCost;
					button.Enabled = isEnabled;
					icon.Greyscale = !button.Enabled;
					costText.Greyscale = !button.Enabled;
					amountText.Greyscale = !button.Enabled;
				}
			}
			else
			{
				// A single level shows hero.LevelCost; more levels show the FutureLevelCost total.
				// The button is enabled only if the hero can also be purchased and levelAmount is
				// positive.
				double cost = hero.FutureLevelCost( levelAmount );
				string formattedCost = Utils.FormatBigNumber( levelAmount > 1 ? cost : hero.LevelCost );
				costText.SetText( formattedCost, costFont );
				if ( lastCostText != formattedCost )
				{
					NeedsBakeUpdate();
				}
				lastCostText = formattedCost;
				bool isEnabled = ( gold >= cost ) && acd.GameController.UserData.HeroHandler.CanPurchaseHero( hero.Def.ID ) && levelAmount > 0;
				button.Enabled = isEnabled;
				icon.Greyscale = !button.Enabled;
				costText.Greyscale = !button.Enabled;
				amountText.Greyscale = !button.Enabled;
				// The tutorial flag is added or removed only when the enabled state flips, which
				// levelUpWasEnabled tracks.
				if ( button.Enabled != levelUpWasEnabled )
				{
					NeedsBakeUpdate();
					levelUpWasEnabled = button.Enabled;
					if ( button.Enabled )
					{
						acd.GameController.TutorialEvents.AddTutorialFlag( "level_up_available" );
					}
					else
					{
						acd.GameController.TutorialEvents.RemoveTutorialFlag( "level_up_available" );
					}
				}
			}

			// This resets the fonts from currentScale, so the scale argument above only decides
			// whether a bake update is flagged.
			ReTypeButtonText( currentScale, maxLevelAllowed );
			LayoutText( maxLevelAllowed );

			CheckBake();
		}

		// Fixes the large pop and odd text weight when scaling below 1.0f
		private void ReTypeButtonText( float scale, int maxLevelAllowed )
		{
			SetButtonFontsBasedOnScale( scale );

			costText.SetText( costText.GetText(), costFont );

			LayoutText( maxLevelAllowed );
		}

		/// <summary>
		/// Maps scale to a cost/amount font pair: above 0.9 gives Tiamat20/16, above 0.8 gives
		/// Tiamat18/14, above 0.7 gives Tiamat16/10, above 0.6 gives Tiamat14/10, and anything
		/// lower gives Tiamat12/10. Returns true when either font changed, for example going from
		/// 0.95 to 0.85.
		/// </summary>
		public bool SetButtonFontsBasedOnScale( float scale )
		{
			string startAmountFont = amountFont;
			string startCostFont = costFont;
		
			if ( scale > 0.9f )
			{
				costFont = "Tiamat20";
				amountFont = "Tiamat16";
			}
			else if ( scale > 0.8f )
			{
				costFont = "Tiamat18";
				amountFont = "Tiamat14";
			}
			else if ( scale > 0.7f )
			{
				costFont = "Tiamat16";
				amountFont = "Tiamat10";
			}
			else if ( scale > 0.6f )
			{
				costFont = "Tiamat14";
				amountFont = "Tiamat10";
			}
			else
			{
				costFont = "Tiamat12";
				amountFont = "Tiamat10";
			}

			return ( startAmountFont != amountFont || startCostFont != costFont );
		}
	}
}
