/*
 * Builds one clickable shop tab: a button background with a uniformly scaled graphic, a caption on
 * a boxed backdrop and an optional event banner. The constructor adds the child drawables once.
 * Init must then size the tab, place the parts, load the graphic and set the click handler.
 * SetSelected later switches whether the tab can be clicked.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopDialogTab:DrawableButton
	{
		public Drawable EventIcon = new Drawable();
		public Drawable TabText = new Drawable();
		public Drawable TabTextBackground = new Drawable("ContainerBox2");
		public UniformScaledGraphic TabGraphic = new UniformScaledGraphic(72, 72);
		
		/// <summary>
		/// Children are added back to front, so the text backdrop sits under the caption and the
		/// event icon is drawn over everything else.
		/// </summary>
		public ShopDialogTab() : base("BGStandard")
		{
			background.NineRect = Drawable.DefaultNineRect;
			TabText.MouseEnabled = false;
			TabGraphic.MouseEnabled = false;
			EventIcon.MouseEnabled = false;
			TabTextBackground.MouseEnabled = false;
			addChild(TabTextBackground);
			addChild(TabText);
			addChild(TabGraphic);
			addChild(EventIcon);
			TabTextBackground.NineRect = Drawable.DefaultNineRect;
			HoverFrame = 1;
		}
		/// <summary>
		/// A caption that wraps to three lines in Verdana9 is set again in Verdana8 to take less
		/// room.
		/// </summary>
		public virtual void Init(string text, int graphicId, ButtonCallback OnClick, int tabCount, string eventText = "")
		{
			background.X = -10;
			SetWidth(100);
			SetHeight(120);
			backgroundHighlight.X = background.X;
			backgroundHighlight.Width = background.Width;
			backgroundHighlight.Height = background.Height;
			
			TabGraphic.X = 5;
			TabGraphic.Y = 5;
			
			TabText.TextAreaWidth = 80;
			TabText.SetText(text, "Verdana9", "center", 0.8f);
			if (TabText.NumTextLines == 3) 
			{
				TabText.TextAreaWidth = 80;
				TabText.SetText(text, "Verdana8", "center", 0.8f);
			}
			TabText.X = 0;
			TabText.Y = 80;
			TabTextBackground.Width = 92;
			TabTextBackground.Height = 32;
			TabTextBackground.X = background.X;
			// Centres the 32-high backdrop on the caption and moves it down 4. With a text height
			// of 20 it lands at 80 + (20 - 32) / 2 + 4 = 78.
			TabTextBackground.Y = TabText.Y + (TabText.TextHeight - TabTextBackground.Height)/2 + 4;
			EventIcon.X = 25;
			
			
			TabGraphic.SetGraphicByID(graphicId);
			this.OnClick = OnClick;
			// An empty event text hides the banner. Any other text shows it and picks its graphic.
			if (eventText == string.Empty) {
				EventIcon.Visible = false;
			} else {
				EventIcon.Visible = true;
				SetBannerFromBannerType(eventText);
			}
		}
		
		/// <summary>
		/// A selected tab is disabled so it cannot be clicked again, and its graphic is drawn fully
		/// opaque instead of at 0.8. The banner moves from X 25 to 42 whether or not the tab is
		/// selected.
		/// </summary>
		public virtual void SetSelected(bool selected) {
			Enabled = !selected;
			TabGraphic.Contents.Alpha = selected ? 1 : 0.8f;
			EventIcon.X = 42;
		}
		
		/// <summary>
		/// "event" loads the event banner and any other non-empty text loads the promo banner. An
		/// empty text leaves the icon as it was.
		/// </summary>
		public virtual void SetBannerFromBannerType(string eventText = "") {
			if (eventText != string.Empty) {
				EventIcon.LoadFromGraphicName(eventText == "event" ? "UI_ShopTabEventBanner" : "UI_PromoShopTabBanner");
			}
		}
	}
}
