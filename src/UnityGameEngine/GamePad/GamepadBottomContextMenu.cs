/*
 * Shows a bar of ConsoleButton prompts along the bottom edge, right-aligned over an optional
 * background. Init returns the old buttons to a pool and builds one per data entry. It lays them
 * out only when the menu is horizontal and already parented, using the parent's width; otherwise
 * the caller runs Layout.
 */
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityEngine;
using System.Collections.Generic;

namespace UnityGameEngine.GamePad
{
  public class GamepadBottomContextMenu : Drawable
  {
    private float backgroundOffset;
    private Drawable background = new Drawable("UI_DialogFadeBottom");
    private bool showBackground = true;
    private ObjectPool<ConsoleButton> displayPool = new ObjectPool<ConsoleButton>();
    private List<ConsoleButton> activeDisplays = new List<ConsoleButton>();

    private bool horizontal = true;

    public List<ConsoleButton> ActiveDisplays
    {
      get
      {
        return activeDisplays;
      }
    }

    public float BackgroundOffset
    {
      get
      {
        return backgroundOffset;
      }
    }

    /// <summary>
    /// NineRect and alpha are set once here; whether the background shows is decided on each
    /// Layout.
    /// </summary>
    public GamepadBottomContextMenu(bool showBackground = true, float backgroundOffset = 0f, bool horizontal = true)
    {
      this.showBackground = showBackground;
      background.NineRect = DefaultNineRect;
      this.horizontal = horizontal;
      this.backgroundOffset = backgroundOffset;
      background.Alpha = 1f;
    }

    public void Init(IEnumerable<ConsoleButtonData> displayData = null)
    {
      Clear();

      // A null sequence builds nothing and leaves the menu empty.
      foreach (var data in displayData ?? new ConsoleButtonData[0])
      {
        var display = displayPool.GetNextObject();
        display.Init(data);
        addChild(display);
        activeDisplays.Add(display);
      }

      if (horizontal && HasParent)
      {
        Layout((int)parent.Width);
      }
    }

    public void Clear()
    {
      // Each button is cleared and detached before it returns to the pool, so the next Init gets
      // it without children.
      foreach (var display in activeDisplays)
      {
        display.Clear();
        display.RemoveFromParent();
        displayPool.ReturnObject(display);
      }
      activeDisplays.Clear();
    }

    public void Layout(int width, int height = 60)
    {
      // With no buttons the background is removed too, so an empty menu draws nothing.
      if (activeDisplays.Count == 0)
      {
        RemoveAllChildren();
        return;
      }

      background.Width = width;
      background.Height = height;

      if (showBackground)
      {
        // Index 0 keeps the background behind the buttons.
        addChildAt(background, 0);
      }
      else
      {
        removeChild(background);
      }

      // Buttons are placed right to left, starting 16 in from the right edge with 32 between them:
      // width 800 and widths 100 then 60 give X 592 and 724.
      float currentX = width - 16;

      //children right to left
      for (int i = activeDisplays.Count - 1; i >= 0; i--)
      {
        currentX -= activeDisplays[i].Width;
        activeDisplays[i].X = currentX;
        activeDisplays[i].Y = background.Y + (height - activeDisplays[i].Height) / 2f;
        currentX -= 32f;
      }
    }
  }  
}
