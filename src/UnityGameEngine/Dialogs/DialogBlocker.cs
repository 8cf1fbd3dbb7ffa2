/*
 * A full-screen dimming rectangle that DialogLayer places under dialogs, plus the colour record
 * that decides which dialogs share one. Info must be set before Draw, which uses its colour for
 * both the sprite and Alpha.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs
{
  public class DialogBlocker : Drawable
  {
    public DialogBlockerInfo Info;
    public bool Used;

    public DialogBlocker()
    {
      name = "DialogBlocker";
    }

    public void DrawFullScreen()
    {
      Draw(EngineSettings.ScreenWidth, EngineSettings.ScreenHeight);
    }
    public void Draw(int w, int h)
    {
      Alpha = Info.BlockerColor.a;
      sprite.SetAsBox(w, h, Info.BlockerColor, Info.BlockerColor);
    }
  }

  public class DialogBlockerInfo
  {
    public Color BlockerColor = new Color(0.0f, 0.0f, 0.0f, 0.5f);
    public Color ConsoleBlockerColor = new Color(0.0f, 0.0f, 0.0f, 0.85f);
    /// <summary>
    /// On consoles the default becomes 85% opaque black instead of 50%.
    /// </summary>
    public DialogBlockerInfo() 
    {
      if (CrusadersGame.GameSettings.IsConsole)
      {
        BlockerColor = ConsoleBlockerColor;
      }
    }

    /// <summary>
    /// Compares the four colour channels exactly. other must not be null; this is an overload and
    /// does not override object.Equals.
    /// </summary>
    public bool Equals(DialogBlockerInfo other) 
    {
      return other.BlockerColor.a == BlockerColor.a && other.BlockerColor.r == BlockerColor.r && other.BlockerColor.g == BlockerColor.g && other.BlockerColor.b == BlockerColor.b;
    }
  }
}
