/*
 * Places a small label, made of optional text and an optional gamepad button icon, around or
 * inside the edge of a display element. GamepadElementLabelDetails carries the target element,
 * side or corner, size, padding and a slide factor, and its size picks the icon size and font.
 * GamepadElementLabel.Init attaches its TextIconContainer either to the element or to a separate
 * layer, builds the content, then computes the position from the element's bounds. A '$' in the
 * text marks where the icon goes between a left and a right text.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace UnityGameEngine.GamePad
{
  public struct GamepadElementLabelDetails
  {
    public Drawable element;
    public LabelPosition position;
    public LabelSize size;
    public float slideValue;
    public int padding;
    public bool placeInside;

    public string text;
    public GamepadButton button;

    public GamepadElementLabelDetails(Drawable element, LabelPosition position = LabelPosition.Bottom, LabelSize size = LabelSize.Small, string text = null, GamepadButton button = GamepadButton.None, float slideValue = .5f, int padding = 0, bool placeInside = false)
    {
      this.element = element;
      this.position = position;
      this.slideValue = slideValue;
      this.padding = padding;
      this.size = size;
      this.placeInside = placeInside;
      this.text = text;
      this.button = button;
    }

    public int GetIconSize()
    {
      if (size == LabelSize.Small)
      {
        return 20;
      }
      else if (size == LabelSize.Medium)
      {
        return 30;
      }
      else if (size == LabelSize.Large)
      {
        return 38;
      }
      // A size other than the three listed falls back to 28 here and to Tiamat16 below.
      return 28;
    }

    public string GetTextFont()
    {
      if (size == LabelSize.Small)
      {
        return "Tiamat14";
      }
      else if (size == LabelSize.Medium)
      {
        return "Tiamat18";
      }
      else if (size == LabelSize.Large)
      {
        return "Tiamat26";
      }
      return "Tiamat16";
    }

  }

  public class GamepadElementLabel
  {
    private class TextIconContainer : Drawable
    {
      private bool includeText;
      private bool includeIcon;

      private DropShadowText textLeft = new DropShadowText();
      private DropShadowText textRight = new DropShadowText();
      private UniformScaledGraphic icon = new UniformScaledGraphic();

      public TextIconContainer()
      {

      }

      /// <summary>
      /// Detaches all three pieces first, so a reused container shows only what the new details ask
      /// for; the right text is attached only when an icon separates it from the left.
      /// </summary>
      public void Init(GamepadElementLabelDetails details)
      {
        removeChild(textLeft);
        removeChild(textRight);
        removeChild(icon);

        includeText = details.text != null;
        includeIcon = details.button != GamepadButton.None;

        if (includeIcon)
        {
          addChild(icon);
          SetIcon(details);
        }

        if (includeText)
        {
          addChild(textLeft);
          if (includeIcon) addChild(textRight);
          SetText(details);
        }

        Layout();
      }

      public void Clear()
      {
        RemoveFromParent();
      }

      /// <summary>
      /// Without text the icon sits at 0,0. With both, the icon follows the left text plus 2 and is
      /// centered on the taller text line, and the right text follows the icon's maximum width plus
      /// 2.
      /// </summary>
      private void Layout()
      {
        icon.X = 0;
        icon.Y = 0;

        if (includeText)
        {
          textLeft.X = 0;
          textLeft.Y = 0;

          if (includeIcon)
          {
            // If SetText detached an empty left piece, the icon starts at 0.
            icon.X = textLeft.X + (textLeft.HasParent ? textLeft.TextWidth + 2 : 0);
            icon.Y = textLeft.Y + (Math.Max(textLeft.TextHeight, textRight.TextHeight) - icon.MaxHeight) / 2;
          }

          textRight.X = icon.X + icon.MaxWidth + 2;
          textRight.Y = textLeft.Y;
        }
      }

      private void SetIcon(GamepadElementLabelDetails details)
      {
        int size = details.GetIconSize();
        icon.SetSize(size, size, 1);
        icon.SetGraphicByName(GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice));
        icon.Contents.gotoAndStop(GamepadUtils.GamepadContextIcons.GetIconSequence(details.button));
      }

      private void SetText(GamepadElementLabelDetails details)
      {
        // Only the first two pieces of the split are used: "Press $ now" gives "Press " and "
        // now", and text without '$' leaves the right piece empty.
        var halves = details.text.Split('$');
        var font = details.GetTextFont();
        if (halves[0] == string.Empty)
        {
          removeChild(textLeft);
        }
        else
        {
          textLeft.SetText(halves[0], font, "left");
        }

        if (includeIcon)
        {
          textRight.SetText(halves.Length > 1 ? halves[1] : string.Empty, font, "left");
        }
      }
    }

    private GamepadElementLabelDetails details;
    private Drawable parentClip;
    private bool onLayer;
    private TextIconContainer label = new TextIconContainer();

    public GamepadElementLabel()
    {
    }

    /// <summary>
    /// Details with no element are ignored. The label goes onto layer when one is given, otherwise
    /// onto the element itself, and Layout runs after label.Init because it needs the built
    /// content's size.
    /// </summary>
    public void Init(Drawable layer, GamepadElementLabelDetails details)
    {
      if (details.element == null)
        return;

      parentClip = details.element;
      this.details = details;

      onLayer = layer != null;
      if (layer != null)
      {
        layer.addChild(label);
      }
      else
      {
        parentClip.addChild(label);
      }

      label.Init(details);

      Layout();
    }

    public void Clear()
    {
      label.Clear();
    }

    /// <summary>
    /// Corners take X from the Left/Right rules and Y from the Top/Bottom rules; plain sides set
    /// one axis from padding and the other from slideValue.
    /// </summary>
    private void Layout()
    {
      var bounds = parentClip.GetBounds();
      int posx = (int)bounds.x;
      int posy = (int)bounds.y;
      int width = (int)bounds.width;
      int height = (int)bounds.height;
      int labelWidth = (int)(label.Width);
      int labelHeight = (int)(label.Height);
      int offset = details.padding;

      float x = 0, y = 0;

      //position the x value of the label
      switch (details.position)
      {
        case LabelPosition.Left:
        case LabelPosition.TopLeftCorner:
        case LabelPosition.BottomLeftCorner:
          // placeInside turns the padding inward so the label sits inside the edge: posx 0, label
          // width 50 and padding 4 give offset -54 and x 4.
          if (details.placeInside)
          {
            offset = -offset - labelWidth;
          }
          x = posx - labelWidth - offset;
          break;
        case LabelPosition.Right:
        case LabelPosition.TopRightCorner:
        case LabelPosition.BottomRightCorner:
          if (details.placeInside)
          {
            offset = -offset - labelWidth;
          }
          x = posx + width + offset;
          break;
      }

      //position the y value of the label
      offset = details.padding;
      // offset was reset to padding just above, because the X step may have turned it inward.
      switch (details.position)
      {
        case LabelPosition.Top:
        case LabelPosition.TopLeftCorner:
        case LabelPosition.TopRightCorner:
          if (details.placeInside)
          {
            offset = -offset - labelHeight;
          }
          y = posy - labelHeight - offset;
          break;
        case LabelPosition.Bottom:
        case LabelPosition.BottomRightCorner:
        case LabelPosition.BottomLeftCorner:
          if (details.placeInside)
          {
            offset = -offset - labelHeight;
          }
          y = posy + height + offset;
          break;
      }

      //modify the position based on a slider
      switch (details.position)
      {
        case LabelPosition.Left:
        case LabelPosition.Right:
          // slideValue runs along the side: 0 puts the label at the start, 0.5 centers it and 1
          // puts it at the far end; height 100, label 20 and 0.5 give posy + 40.
          y = posy + (height - labelHeight) * details.slideValue;
          break;
        case LabelPosition.Top:
        case LabelPosition.Bottom:
          x = posx + (width - labelWidth) * details.slideValue;
          break;
      }

      // Bounds are relative to the element, so on a separate layer the element's screen position is added.
      label.X = (onLayer ? parentClip.ScreenX : 0) + x;
      label.Y = (onLayer ? parentClip.ScreenY : 0) + y;
    }


  }


}
