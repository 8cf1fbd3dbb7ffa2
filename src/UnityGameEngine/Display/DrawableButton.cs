using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using System;

namespace UnityGameEngine.Display
{
	public delegate void ButtonCallback();

	/// <summary>
	/// Makes an object that can be clicked and has two states - up and down.
	/// A sound is played when the button is clicked and when it is hovered while enabled.
	/// </summary>
	public class DrawableButton : Drawable, IGamepadElement
	{

		public bool DebugLog = false;

		/// <summary>
		/// Controls where extra width goes when the background is narrower than
		/// MinimumClickRegionSize.
		/// </summary>
		public enum MinClickRegionPosition
		{
			CENTER,
			LEFT_ALIGN,
			RIGHT_ALIGN
		};

		public Drawable background;
		public Drawable backgroundHighlight;

		/// <summary>
		/// Frame to show when enabled, but not hovered
		/// </summary>
		public int NormalFrame = 1;
		/// <summary>
		/// Frame to show when enabled and hovered
		/// </summary>
		public int HoverFrame = 2;
		/// <summary>
		/// Frame to show when in the toggle state, but not hovered
		/// </summary>
		public int ToggledStateNormalFrame = 3;
		/// <summary>
		/// Frame to show when in the toggle state and hovered
		/// </summary>
		public int ToggledStateHoverFrame = 4;

		private Drawable text;
		private Drawable shadow;

		public ButtonCallback OnClick;
		private bool enabled = true;
	
		protected bool isTwoStateToggle;
		protected bool isToggle;
		protected bool toggled;

		/// <summary>
		/// Used when Enabled=false, and IsToggle=true
		/// </summary>
		public int DisabledFrame = 0;
		/// <summary>
		/// When true, the frame numbers chosen in CalculateFrame pick a sequence instead of a
		/// frame.
		/// </summary>
		protected bool bySequence;
		
		private int desiredFrame = 1;

		/// <summary>
		/// if true, the text will be constrained to wrap once it reaches the
		/// width this button was sized to.
		/// </summary>
		public bool ConstrainText;

		protected bool mouseOver = false;

		private bool useDropShadow = false;
		
		private Color dropShadowTint = Color.black;
	
		private Drawable clickRegionDebugClip = null;

		private int minimumClickRegionSize = 60;

		private bool showClickRegionDebug = false;

		private MinClickRegionPosition clickRegionPosition = MinClickRegionPosition.CENTER;

		public int TextOffsetX = 0;
		public int TextOffsetY = 0;
		public int ShadowOffsetX = 1;
		public int ShadowOffsetY = 1;

		protected Rect nineRect = new Rect(.4f, .4f, .6f, .6f);

		private bool sized = false;

		public bool MatchTextSize = true;

		public int MinAutoWidth = 60;

		private bool iconIsSet = false;

		private int iconOffsetX = 0;
		private int iconOffsetY = 0;

		private UniformScaledGraphic icon;

		private int iconInset = 3;

		public bool ShowClickHighlight = true;
		private float fadeTime = 0.5f;

		/// <summary>
		/// Mouse handlers go on the background, not on the button itself. With the default empty
		/// graphic, Init must be called later before anything shows.
		/// </summary>
		public DrawableButton(string graphic = "", string text = "")
		{
			this.text = new Drawable();
			this.backgroundHighlight = new Drawable();
			this.background = new Drawable();

			background.Events.MouseClick += Clicked;
			background.Events.MouseEnter += MouseOver;
			background.Events.MouseExit += MouseOut;
			background.Events.MouseDown += MouseDown;
			background.Events.MouseUp += MouseUp;
		
			// The highlight takes no mouse input, so clicks still reach the background underneath
			// it.
			backgroundHighlight.MouseEnabled = false;
			backgroundHighlight.GetSprite().Additive = true;
			

			if (graphic != "")
			{
				Init(graphic, text);
			}
		}
		
		public Rect NineRect
		{
			get
			{
				return this.nineRect;
			}
			set
			{
				this.nineRect = value;
				if (background != null)
				{
					this.background.NineRect = this.nineRect;
				}
				if (backgroundHighlight != null)
				{
					this.backgroundHighlight.NineRect = this.nineRect;
				}
			}
		}

		/// <summary>
		/// The Drawable containing the text in the DrawableButton
		/// </summary>
		public Drawable Text
		{
			get { return this.text; }
		}

		/// <summary>
		/// IsTwoStateToggle and IsToggle exclude each other. Setting either one resets Toggled to
		/// false.
		/// </summary>
		public bool IsTwoStateToggle {
		
			get { return this.isTwoStateToggle; }
			set{
				this.isTwoStateToggle = value;
				if (this.isTwoStateToggle){
					this.isToggle = false;
				}
				this.toggled = false;
				this.CalculateFrame();
			}
		}
		
		public bool IsToggle {
			get { return this.isToggle; }
			set{
				this.isToggle = value;
				if (this.isToggle){
					this.isTwoStateToggle = false;
				}
				this.toggled = false;
				this.CalculateFrame();
			}
		}
		public bool Toggled {
			get { return this.toggled; }
			set{
				this.toggled = value;
				this.CalculateFrame();
			}
		}
		/// <summary>
		/// sets whether the frame number selects a sequence or a frame
		/// </summary>
		public bool BySequence {
			get { return this.bySequence; }
			set{
				this.bySequence = value;
				this.CalculateFrame();
			}
		}

		/// <summary>
		/// Enabled two-state toggle: toggled uses ToggledStateNormalFrame or
		/// ToggledStateHoverFrame, otherwise NormalFrame or HoverFrame. Enabled plain or IsToggle:
		/// NormalFrame, or DisabledFrame when IsToggle is untoggled, with hover overriding both.
		/// Disabled: DisabledFrame, or NormalFrame when IsToggle is toggled.
		/// </summary>
		protected void CalculateFrame(){
			int theFrame;
			if (this.enabled){
				if (this.isTwoStateToggle){
					if (this.toggled){
						theFrame = this.ToggledStateNormalFrame;
						if (this.mouseOver){
							theFrame = this.ToggledStateHoverFrame;
						}
					} else {
					
						theFrame = this.NormalFrame;
						if (this.mouseOver){
							theFrame = this.HoverFrame;
						} 
					}
				} else {
					theFrame = this.NormalFrame;
					if (this.isToggle && !this.toggled){
						theFrame = this.DisabledFrame;
					}

					if (this.mouseOver){
						theFrame = this.HoverFrame;
					}
				}
			} else {
				theFrame = this.DisabledFrame;
				if (this.isToggle && this.toggled){
					theFrame = this.NormalFrame;
				}
			}
			if (DebugLog) {
				UnityEngine.Debug.Log("CalculateFrame: " + this.mouseOver + "  " + (isToggle ? "toggle" : "") + (isTwoStateToggle ? "2-state toggle" : "") + ((isToggle || isTwoStateToggle) ? " (" + toggled + ")" : "") + "   " + theFrame + " " + background.CurrentFrame);
			}
			// Comparing with the current frame or sequence first avoids restarting it when nothing
			// changed.
			if (!this.BySequence){
				if (theFrame != this.background.CurrentFrame) {
					this.background.gotoAndStop(theFrame);
				}
			} else if (theFrame != this.background.GetSequence()){
				this.background.SetSequence(theFrame, 0);
			}
		}

		/// <summary>
		/// used to determine in what state the button is, normal hover or disabled
		/// </summary>
		public bool Enabled {
			get {
				return this.enabled;
			}
			set{
				this.enabled = value;
				if (this.iconIsSet) {
					this.icon.Greyscale = !value;
				}
				this.CalculateFrame();
			}
		}
		
		/// <summary>
		/// used to selected as a toggle to set the button to disabled as a toggle and the selected state
		/// </summary>
		public bool Selected {
			get {
				return !this.enabled;
			}
		}
		public bool UseDropShadow
		{
			get { return this.useDropShadow; }
			set
			{
				
				useDropShadow = value;
				if (value && this.shadow == null){
					shadow = new Drawable();
					shadow.Tint = dropShadowTint;
					shadow.MouseEnabled = false;
					SetButtonText(text.GetText(), text.GetFont(), text.GetAlignment(), text.GetLineSpacing());
				}
			}
		}
		public Color DropShadowTint
		{
			get { return this.dropShadowTint; }
			set
			{				
				this.dropShadowTint = value;
				if (shadow != null)
				{
					this.shadow.Tint = value;
				}
			}
		}
		
		/// <summary>
		/// sets the initialize correctly in case things aren't set when this is created.
		/// <param name="bgGraphicName">Name of the graphic for the button background.</param>
		/// <param name="text">The text that should be displayed in the center of the button.
		/// <param name="font">the name of the font that should be used in the center of the button.
		public void Init(string bgGraphicName, string text, string font = "Tiamat14")
		{
			this.name = "Button_"+text;

			// Subscribed before loading, so a load that finishes inside the call still resizes the
			// click region.
			background.OnGraphicLoaded += Background_OnGraphicLoaded;

			background.LoadFromGraphicName(bgGraphicName, -1, -1);
			SetButtonText(text, font, "left");
			// The background is added before the text. ShowHighlight inserts just above the
			// background, which places it between the two.
			this.addChild(background);
			this.addChild(this.text);

			CalculateFrame();
		}

		private void Background_OnGraphicLoaded(Drawable obj)
		{
			ResizeClickRegion();
		}
		

		public int MinimumClickRegionSize
		{
			get { return this.minimumClickRegionSize; }
			set
			{
				this.minimumClickRegionSize = value;
				this.ResizeClickRegion();
			}
		}
		
		

		public MinClickRegionPosition ClickRegionPosition
		{
			get { return this.clickRegionPosition; }
			set
			{
				this.clickRegionPosition = value;
				this.ResizeClickRegion();
			}
		}
		
		
		/// <summary>
		/// Grows the background's extra mouse rect to at least MinimumClickRegionSize on each axis.
		/// Larger sizes are left unchanged.
		/// </summary>
		private void ResizeClickRegion()
		{

			// The debug box is detached first, so it is only shown again if debugging is still on.
			if (this.clickRegionDebugClip != null)
			{
				if (this.clickRegionDebugClip.Parent != null){
					this.clickRegionDebugClip.Parent.removeChild(this.clickRegionDebugClip);
				}
			}
			
			var regionRect = background.GetScaledBounds();
			var clickRect = new Rect(regionRect);
			
			if (clickRect.width < this.minimumClickRegionSize)
			{
				// Fractional width is truncated here.
				int widthMissing = this.minimumClickRegionSize - (int)clickRect.width;

				if (this.clickRegionPosition == MinClickRegionPosition.CENTER)
				{
					// Moves left in proportion to how far the bounds start left of the origin. A
					// start within 5 of zero is treated as -0.5, which splits the growth evenly.
					// For x=0 and width 40 with a minimum of 60, the rect becomes x=-10, width 60.
					float xSlide = clickRect.xMin / clickRect.width;
					if (System.Math.Abs(clickRect.xMin) < 5.0f)
					{
						xSlide = -0.5f;
					}
					int xDiff = (int)(xSlide * widthMissing);
					clickRect.x += xDiff;
				}
				else if (this.clickRegionPosition == MinClickRegionPosition.LEFT_ALIGN)
				{
					//Do nothing
				}
				else if (this.clickRegionPosition == MinClickRegionPosition.RIGHT_ALIGN)
				{
					clickRect.x -= widthMissing;
				}
				clickRect.width = this.minimumClickRegionSize;
			
			}
			
			
			
			// Height always grows around the centre by the same rule, whatever ClickRegionPosition
			// is.
			if (clickRect.height < this.minimumClickRegionSize)
			{
				int heightMissing = this.minimumClickRegionSize - (int)clickRect.height;
				
				float ySlide = clickRect.yMin / clickRect.height;
				if (System.Math.Abs(clickRect.yMin) < 5.0f)
				{
					ySlide = -0.5f;
				}
				int yDiff = (int)(ySlide * heightMissing);
				clickRect.y += yDiff;

				clickRect.height = this.minimumClickRegionSize;
			
			}
			
			
			
			background.AdditionalMouseRect = clickRect;
			this.FixHighlight();
			
			if (this.showClickRegionDebug)
			{
				if (this.clickRegionDebugClip == null)
				{
					this.clickRegionDebugClip = new Drawable();
				}
				background.addChild(this.clickRegionDebugClip);
				this.clickRegionDebugClip.MouseEnabled = false;
				this.clickRegionDebugClip.X = clickRect.x;
				this.clickRegionDebugClip.Y = clickRect.y;
				this.clickRegionDebugClip.GetSprite().SetAsBox((int)clickRect.width, (int)clickRect.height, Color.red, Color.green);
				this.clickRegionDebugClip.Alpha = 0.5f;
			}

		}


		/// <summary>
		/// The highlight's graphic is reloaded only when its name differs. Its size follows the
		/// background only after an explicit resize.
		/// </summary>
		private void FixHighlight()
		{
			if (this.backgroundHighlight.GraphicName != this.background.GraphicName) {
				this.backgroundHighlight.LoadFromGraphicName(this.background.GraphicName);
			}
			if (this.sized) {
				this.backgroundHighlight.NineRect = this.nineRect;
				this.backgroundHighlight.Width = this.background.Width;
				this.backgroundHighlight.Height = this.background.Height;
			}
		}
		
		
		/// <summary>
		/// Sets the text of the button, updates the text field size if needed.
		/// <param name="text">The text string to use to set the text field.
		/// <param name="font">The font that should be used to set the text field.
		public void SetButtonText(string text, string font = "Tiamat14", string align = "left", float lineSpacing = 1.0f)
		{
			// ConstrainText forces centre alignment and centres on the text area width instead of
			// the text's own width.
			this.text.SetText(text, font, ConstrainText ? "center" : align, spacing: lineSpacing);
			var w = ConstrainText ? this.text.TextAreaWidth : this.text.TextWidth;
			this.text.X = this.TextOffsetX + ((this.background.Width - w) / 2.0f);
			this.text.Y = this.TextOffsetY + ((this.background.Height - this.text.TextHeight) / 2.0f);
			// Empty text never resizes the button. Otherwise the width is max(MinAutoWidth, text
			// width + 10): 80 becomes 90, and 30 becomes 60. SetWidth then repositions the text.
			if (text.Length > 0 && MatchTextSize){
				this.SetWidth((int)Math.Max(MinAutoWidth, this.text.TextWidth + 10));
			}
			if (this.useDropShadow){
				if (!shadow.HasParent) {
					// Inserted at the text's index, so the shadow sits below the text.
					addChildAt(this.shadow, getChildIndex(this.text));
				}
				// The area width is copied before SetText so the shadow wraps the same way as the
				// text.
				shadow.TextAreaWidth = this.text.TextAreaWidth;
				this.shadow.SetText(text, font, ConstrainText ? "center" : align, spacing: lineSpacing);
				this.shadow.X = this.text.X + this.ShadowOffsetX;
				this.shadow.Y = this.text.Y + this.ShadowOffsetY;
			}
		}

		public void SetTextAreaWidth(int width)
		{
			this.text.TextAreaWidth = width;
		}
		
		/// <summary>
		/// Sets the size of the DrawableButton.
		/// <param name="width">The new width of the DrawableButton.
		/// <param name="height">The new height of the DrawableButton.
		public void SetDimensions(int width = -1, int height = -1)
		{
			if (width == -1 && height == -1)
			{
				return;
			}
			
			if (width == -1 && height != -1)
			{
				this.SetHeight(height);
				return;
			} else if (width != -1 && height == -1)
			{
				this.SetWidth(width);
				return;
			}
			this.sized = true;
			background.NineRect = this.nineRect;
			background.Width = width;
			background.Height = height;
			
			if (ConstrainText){
				// Leaves 5 pixels of margin for wrapped text.
				text.TextAreaWidth = width - 5;				
			}
			
			var w = ConstrainText ? text.TextAreaWidth : text.TextWidth;
			text.X = TextOffsetX + ((background.Width - w) / 2.0f);
			text.Y = TextOffsetY + ((background.Height - text.TextHeight) / 2.0f);
			if (useDropShadow){
				this.shadow.X = this.text.X + this.ShadowOffsetX;
				this.shadow.Y = this.text.Y + this.ShadowOffsetY;
			}

			if (iconIsSet) {
				SetIconSize((int)background.Width, (int)background.Height, this.iconInset); 
			}

			ResizeClickRegion();
		}

		public void SetWidth(int width) {
			this.sized = true;
			this.background.NineRect = this.nineRect;
			this.background.Width = width;
			if(this.ConstrainText) {
				this.text.TextAreaWidth = width - 5;
			}
			var w = this.ConstrainText ? this.text.TextAreaWidth : this.text.TextWidth;
			this.text.X = this.TextOffsetX+((this.background.Width - w)/2.0f);
			this.text.Y = this.TextOffsetY+((this.background.Height - this.text.TextHeight)/2.0f);
			if (this.useDropShadow){
				this.shadow.X = this.text.X + this.ShadowOffsetX;
				this.shadow.Y = this.text.Y + this.ShadowOffsetY;
			}
			if (iconIsSet) {
				SetIconSize((int)background.Width, (int)background.Height, this.iconInset);
			}

			ResizeClickRegion();
		}

		public void SetHeight(int height) {
			this.sized = true;
			this.background.NineRect = this.nineRect;
			this.background.Height = height;
			this.text.X = this.TextOffsetX+((this.background.Width - this.text.TextWidth)/2.0f);
			this.text.Y = this.TextOffsetY+((this.background.Height - this.text.TextHeight)/2.0f);
			if (this.useDropShadow){
				this.shadow.X = this.text.X + this.ShadowOffsetX;
				this.shadow.Y = this.text.Y + this.ShadowOffsetY;
			}
			if (iconIsSet) {
				SetIconSize((int)background.Width, (int)background.Height, this.iconInset);
			}

			ResizeClickRegion();
		}

		/// <summary>
		/// The icon is placed at inset + offset on each axis.
		/// </summary>
		public int IconOffsetX
		{
			get { return this.iconOffsetX; }
			set
			{
				iconOffsetX = value;
				if (icon != null)
				{
					this.icon.X = iconInset + value;
				}
			}
		}
		
		
		public int IconOffsetY
		{
			get { return this.iconOffsetY; }
			set
			{
				iconOffsetY = value;
				if (icon != null)
				{
					this.icon.Y = iconInset + value;
				}
			}
		}
		
		public UniformScaledGraphic Icon
		{
			get { return this.icon; }
		}

		/// <summary>
		/// An existing icon instance is reused, and only its graphic and inset change.
		/// </summary>
		public void SetIcon(string iconName, int inset = 3) {
			if (this.icon == null) {
				this.icon = new UniformScaledGraphic();
			}
			this.iconInset = inset;


			this.icon.SetGraphicByName(iconName);


			SetIconInternal();
		}

		public void SetIcon(int iconID, int inset = 3)
		{
			if (this.icon == null)
			{
				this.icon = new UniformScaledGraphic();
			}
			this.iconInset = inset;

			
			this.icon.SetGraphicByID(iconID);
			
			
			SetIconInternal();
		}		

		private void SetIconInternal()
		{
			this.SetIconSize((int)background.Width, (int)background.Height, this.iconInset);
			addChild(this.icon);

			this.icon.Greyscale = !enabled;

			this.icon.MouseEnabled = false; //Let all the mouse events pass through to the drawableButton parent
			iconIsSet = true;
		}

		/// <summary>
		/// Removes the Icon from the DrawableButton.  
		/// </summary>
		public void RemoveIcon()
		{
			if (icon == null) { return; }
			removeChild(this.icon);
			this.iconIsSet = false;
		}

		/// <summary>
		/// The icon fits the button minus the inset on every side: 100x40 with inset 3 gives 94x34.
		/// </summary>
		private void SetIconSize(int width, int height, int inset) {
			if (icon == null) { return; }
			this.icon.SetSize(width - (inset*2), height - (inset*2), 1.0f, false);
			this.icon.X = inset + this.iconOffsetX;
			this.icon.Y = inset + this.iconOffsetY;
		}

		/// <summary>
		/// Makes sure IncrementUnbakeableComponents and DecrementUnbakeableComponents are called
		/// exactly once per highlight.
		/// </summary>
		private bool markedashighlighted;

		public float FadeTime
		{
			get { return fadeTime; }
			set { fadeTime = value; }
		}
		
		private SimpleTween highlightFadeTween = new SimpleTween();

		
		private void ShowHighlight()
		{
			if (!this.markedashighlighted)
			{
				this.markedashighlighted = true;
				this.IncrementUnbakeableComponents();
			}
			
			// A fade still running would otherwise keep lowering Alpha after the highlight is
			// shown again.
			if (highlightFadeTween.Active)
			{
				highlightFadeTween.Stop();
			}
			// The highlight copies the background's frame and tint, so only the additive blend
			// differs.
			this.backgroundHighlight.gotoAndStop(this.background.CurrentFrame);
			backgroundHighlight.Alpha = 1.0f;
			backgroundHighlight.Tint = this.background.Tint;
			
			this.addChildAt(this.backgroundHighlight, this.getChildIndex(this.background) + 1);
		}
		
		
		private void FadeHighlight()
		{
			// Alpha goes from 1 to 0 over FadeTime, and HighlightFaded then removes the highlight.
			highlightFadeTween.Init(x => backgroundHighlight.Alpha = x, SimpleTween.EaseLinear, 1.0f, 0.0f, FadeTime, false);
			highlightFadeTween.OnFinish = HighlightFaded;
		}
		
		
		private void HighlightFaded()
		{
			this.removeChild(this.backgroundHighlight);
			if (this.markedashighlighted)
			{
				this.markedashighlighted = false;
				this.DecrementUnbakeableComponents();
			}
		}
		
		
		
		/// <summary>
		/// Callback from the Event System when this DrawableButton has been clicked
		/// <param name="d">The Drawable that dispatched the event.  
		public void Clicked(Drawable d)
		{
			if (DebugLog)
			{
				UnityEngine.Debug.Log("Clicked");
			}
			// A disabled button ignores clicks completely, with no callback and no sound.
			if (!enabled) {
				return;
			}
			if (this.isToggle || this.isTwoStateToggle){
				// The toggle flips before OnClick, so the callback sees the new Toggled value.
				this.toggled = !this.toggled;
				mouseOver = false; //Want a "tap" to de-hover this button
				this.CalculateFrame();
			}
			if (this.OnClick != null){
				this.OnClick();
			}
			SoundPlayer.Instance.PlaySound(13, 0.5f);			
		}
		
		
		/// <summary>
		/// Callback from the Event System when this DrawableButton has been moused over
		/// <param name="d">The Drawable that dispatched the event.  
		public void MouseOver(Drawable d)
		{
			if (DebugLog)
			{
				UnityEngine.Debug.Log("MouseOver");
			}
			// Hover is recorded even while disabled, but CalculateFrame ignores it then. Only the
			// sound depends on Enabled.
			this.mouseOver = true;
			this.CalculateFrame();
			if (this.Enabled) {
			  SoundPlayer.Instance.PlaySound(15, 0.5f);
			}
		}

		public void MouseDown(Drawable d)
		{
			if (Enabled && ShowClickHighlight) {
				// Listens globally, so the highlight fades even if the release happens outside the
				// button.
				MouseUpdater.Instance.MouseUp += GlobalMouseUp;
				ShowHighlight();
			}
		}

		public void MouseUp(Drawable d)
		{
		}

		private void GlobalMouseUp(Vector2 v) {
			// Unsubscribes itself, so one press leads to one fade.
			MouseUpdater.Instance.MouseUp -= GlobalMouseUp;
			FadeHighlight();
		}
		
		/// <summary>
		/// Callback from the Event System when this DrawableButton has been moused out
		/// <param name="d">The Drawable that dispatched the event.  
		public void MouseOut(Drawable d)
		{
			if (DebugLog)
			{
				UnityEngine.Debug.Log("MouseOut");
			}
			this.mouseOver = false;
			this.CalculateFrame();
		}

		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down && button == GamepadButton.A)
			{
				// Clicked does not use its argument, so null is allowed here.
				Clicked(null);
				return true;
			}
			return false;
		}

		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return false;
		}

		private Drawable gamepadSelectHighlight;

		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			// Gamepad selection fires the background's enter and exit events, giving the same
			// hover frame and sound as the mouse.
			if (wasSelected)
			{
				this.background.Events.FireMouseOver();
				if (gamepadSelectHighlight == null)
				{
					// Created once, then resized to the background each time it is selected.
					gamepadSelectHighlight = new Drawable(this.background.GraphicName);
					gamepadSelectHighlight.Additive = true;
					gamepadSelectHighlight.Alpha = 0.5f;
					gamepadSelectHighlight.NineRect = Drawable.DefaultNineRect;
				}
				gamepadSelectHighlight.Width = this.background.Width;
				gamepadSelectHighlight.Height = this.background.Height;
				this.addChild(gamepadSelectHighlight);
			}
			else
			{
				this.background.Events.FireMouseExit();
				if (gamepadSelectHighlight != null)
				{
					this.removeChild(gamepadSelectHighlight);
				}
			}
			return true;
		}
	}
}
