/*
 * Shows scrollable, masked multi-line text. SetText splits the text into lines, measures each
 * line's wrapped height with an off-screen drawable, and adds it to a recycling scroll pane. The
 * pane then creates only the visible line drawables through GetLineItem and returns them with
 * ReturnLineItem to a pool. Init stores the text and style and calls Layout, which sizes the
 * scroll bar, mask and touch area and then rebuilds all lines at the new width. OnBottomReached
 * fires once per Init, when the view is first scrolled to the end.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Display.DrawableProperties;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class ScrollingTextBox : Drawable
	{
		public delegate void TextBoxEvent();

		/// <summary>
		/// This flag latches so that OnBottomReached fires only once, until Init clears it.
		/// </summary>
		private bool bottomReached;
		public event TextBoxEvent OnBottomReached;

		private int width;
		private int height;

		private ScrollPaneVHRecycling<string, Drawable> scrollPane = new ScrollPaneVHRecycling<string, Drawable>();
		private ScrollBar scrollBar = new ScrollBar();
		private Drawable mask = new Drawable();
		private Drawable scrollBox = new Drawable();

		private string text = string.Empty;
		private string font = "Verdana12";
		private string textAlign = "left";
		private bool showScrollBar = true;

		public ScrollingTextBox(string buttonGrpahic = "Chat_ScrollButton", string scrollerGraphic = "ScrollBG", string sliderGraphic = "Button_TinyDarkGray")
		{
			SetGameObjectName("Scrolling TextBox");
			scrollBar.SetScrollPane(scrollPane);
			scrollBar.Init(buttonGrpahic, scrollerGraphic, sliderGraphic);
			scrollBar.SetScrollerIcon("Icon_ScrollBar");

			mask.SetMask(2);
			mask.SetGameObjectName("Scrolling Text Box MASK");
			// The scroll box is an invisible overlay (alpha 0) that turns flicks and drags into
			// scroll bar movement.
			scrollBox.Events.MouseFlick += scrollBar.Flicked;
			scrollBox.Events.MouseDown += scrollBar.BeginTouchScroll;
			
			mask.MouseWheel = true;
			mask.Events.MouseWheel += Events_MouseWheel;
			
			scrollBox.SetGameObjectName("Scrolling Text Box Event Listener Area");
			scrollPane.SetGameObjectName("Scrolling Text Box Scroll Pane");
			
			addChild(mask);
			addChild(scrollPane);
			addChild(scrollBar);
			addChild(scrollBox);

			scrollPane.SetMaskedBy(mask, Masked.MaskType.Mask);

			scrollPane.OnScroll += CheckBottomScrolled;
		}

		public ScrollPaneVHRecycling<string, Drawable> ScrollPane
		{
			get { return scrollPane; }
		}

		public bool ShowScrollBar
		{
			get { return showScrollBar; }
			set 
			{ 
				showScrollBar = value;
				// The bar shows only when it is enabled and the content is taller than the visible
				// height.
				scrollBar.Visible = showScrollBar && scrollPane.GetScrollHeight() > height;
			}
		}

		private void CheckBottomScrolled(ScrollPaneBase s)
		{
			// The check needs ScrollPercent to equal 1.0 exactly, so the event fires only when the
			// pane reports a full scroll.
			if (s.ScrollPercent == 1.0f && !bottomReached)
			{
				bottomReached = true;
				if (OnBottomReached != null)
				{
					OnBottomReached();
				}
			}
		}

		public void ResetMask()
		{
			mask.SetMask(2);
			scrollPane.SetMaskedBy(mask, Masked.MaskType.Mask);
		}

		public void Init(string text, int width, int height, string font = "Verdana12", string textAlign = "left")
		{
			bottomReached = false;
			this.text = text;
			this.font = font;
			this.textAlign = textAlign;
			Layout(width, height);
		}

		public void SetText(string text)
		{
			this.text = text;
			// Windows line endings are normalised so they do not leave stray carriage returns, but
			// the stored field keeps the caller's original string.
			text = text.Replace("\r\n", "\n");

			var lines = text.Split('\n');
			scrollPane.ClearPane();
			foreach (string l in lines)
			{
				string textToUse = l;
				// An empty line is measured as "A" so that a blank line still takes one line's
				// height, while the item keeps its empty string.
				if (textToUse == string.Empty)
					textToUse = "A";
				// The width here is the text column after the scroll bar's width has been
				// subtracted in Layout.
				lineMeasure.TextAreaWidth = width;
				lineMeasure.SetText(textToUse, font);
				scrollPane.AddItem(new RecycledScrollItem<string, Drawable>(l, width, 
					(int) lineMeasure.TextHeight, GetLineItem, ReturnLineItem));
			}
			scrollBar.Visible = showScrollBar && scrollPane.GetScrollHeight() > height;
			scrollPane.UpdateItemPositions();
		}
		
		private ObjectPool<Drawable> lineItemPool = new ObjectPool<Drawable>();
		private Drawable lineMeasure = new Drawable();
		
		public Drawable GetLineItem(string  text)
		{
			var ret = lineItemPool.GetNextObject();
			// A pooled drawable with no text width has never been set up, so the scroll handlers
			// are attached only once and reused items do not collect duplicate subscriptions.
			if (ret.TextAreaWidth == 0)
			{
				ret.Events.MouseFlick += scrollBar.Flicked;
				ret.Events.MouseDown += scrollBar.BeginTouchScroll;
				ret.TextAreaWidth = width;
			}
			ret.TextAreaWidth = width;
			ret.SetText(text, font, textAlign);
			ret.SetGameObjectName("Text");
			return ret;
		}

		public void ReturnLineItem(Drawable returnItem)
		{
			lineItemPool.ReturnObject(returnItem);
		}

		public void Layout(int width, int height)
		{
			this.height = height;
			scrollBar.SetHeight(height);
			// When the scroll bar is disabled, it is placed at the full width, just past the text
			// area.
			scrollBar.X = width - (showScrollBar ? (int) scrollBar.Width : 0);
			scrollBar.Y = 0;
			
			// The text column loses the bar's width; for example, 300 wide with a 20-pixel bar
			// leaves 280 for text.
			this.width = width - (showScrollBar ? (int) scrollBar.Width : 0);
			mask.GetSprite().SetAsBox(this.width, height, Color.black, Color.black);
			mask.X = 0;
			mask.Y = 0;

			scrollBox.GetSprite().SetAsBox(this.width, height, Color.black, Color.black);
			scrollBox.X = 0; 
			scrollBox.Y = 0;
			scrollBox.Alpha = 0;

			scrollPane.Init(height, 1);
			scrollPane.UpdateItemPositions();
			scrollPane.Y = 0;
			// The pane is cleared and every line is rebuilt, because line heights depend on the
			// new width.
			scrollPane.ClearPane();
			SetText(text);
			scrollPane.SetMaskedBy(mask, Masked.MaskType.Mask);
		}

		private void Events_MouseWheel(Drawable e, float velocity)
		{
			if(scrollBar.AllowScroll)
			{
				scrollBar.MouseWheel(velocity);
			}
		}

		public void ScrollByGamepad(float velocity)
		{
			if (scrollBar.AllowScroll)
			{
				// Gamepad velocity is scaled down by 20 compared with the mouse wheel, so a
				// velocity of 10 scrolls like a wheel step of 0.5.
				scrollBar.MouseWheel((velocity/20f));
			}
		}
	}

	public class ScrollWindow<TData> : ScrollWindow<TData, Drawable>
	{
		/// <summary>
		/// This constructor keeps the default scroll graphics, turns dots off, and sets only the
		/// mask layer.
		/// </summary>
		public ScrollWindow(int maskLayer) : this("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, maskLayer)
		{
		}
		public ScrollWindow(string scrollButton = "Chat_ScrollButton", string scrollBarBG = "ScrollBG", string scrollBarScroller = "Button_TinyDarkGray",
			bool dotsOnBar = false, int maskLayer = 2) : base(scrollButton, scrollBarBG, scrollBarScroller, dotsOnBar, maskLayer) { }
	}
}
