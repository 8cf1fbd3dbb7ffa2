/*
 * Builds a horizontal row of text pieces and icon graphics for one on-screen prompt, such as a
 * gamepad button glyph between words. ConsoleButtonData turns a string containing '$' and
 * bracketed names into parallel arrays of text pieces, graphic names and frame states, and it
 * resolves button icons for the current gamepad device. ConsoleButton.Init takes one such struct:
 * it detaches old children, creates the graphics and texts, applies tint and enabled state, then
 * lays them out left to right on a shared line height. An optional additive overlay can be pulsed
 * over one embedded graphic until it is stopped.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.GamePad
{
  public class ConsoleButton : Drawable
  {
    /// <summary>
    /// Set by Init and read by Layout and the pulse methods, which index its arrays, so
    /// StartPulseEmbed needs Init to have run first.
    /// </summary>
    private ConsoleButtonData data;

    /// <summary>
    /// Heights of the tallest text and the tallest graphic, raised by AddText and AddEmbed; Clear
    /// resets textHeight only.
    /// </summary>
    private float textHeight = 0;
    private float embedHeight = 0;

    /// <summary>
    /// Grown on demand and kept across Init calls; Clear detaches the entries as children but
    /// leaves them in the lists, so Layout checks HasParent before using an entry.
    /// </summary>
    private List<UniformScaledGraphic> embeds = new List<UniformScaledGraphic>();
    private List<DropShadowText> texts = new List<DropShadowText>();

    private Color tint = Color.white;
    private bool enabled = true;

    public Color Tint
    {
      get
      {
        return tint;
      }
      set
      {
        // Only the text pieces are recolored here; graphics keep their colors.
        SetTint(value);
        tint = value;
      }
    }

    public bool Enabled
    {
      get
      {
        return enabled;
      }
      set 
      {
        // SetActive reads the stored tint, not the enabled flag, so its order against the
        // assignment below does not change the result.
        SetActive(value);
        enabled = value;
      }
    }

    private SimpleTween embedPulse = new SimpleTween();
    private UniformScaledGraphic embedHighlight = new UniformScaledGraphic();

    /// <summary>
    /// Pieces are created in index order so that text i and graphic i share an index; tint and
    /// enabled state are then applied to the new pieces, and Layout runs last because it needs the
    /// heights gathered while adding.
    /// </summary>
    public void Init(ConsoleButtonData data)
    {
      Clear();

      this.data = data;

      for (int i = 0; i < data.EmbededGraphicNames.Length; i++)
      {
        AddEmbed(i, data.EmbededGraphicNames[i], data.EmbededGraphicStates[i]);
      }

      for (int i = 0; i < data.Texts.Length; i++)
      {
        AddText(i, data.Texts[i], data.Font);
      }

      // SetActive runs after SetTint, so the text color and alpha it computes are the ones that
      // remain.
      SetTint(tint);
      SetActive(enabled);

      Layout();
    }

    public void Clear()
    {
      RemoveAllChildren();
      textHeight = 0f;
    }

    private void Layout()
    {
      // A configured height overrides the tallest graphic measured in AddEmbed; a configured -1
      // means 1.5 times the tallest text, so text 20 high gives graphics 30 high.
      if (data.EmbedHeight != null)
      {
        embedHeight = data.EmbedHeight.Value;
      }

      if (embedHeight == -1f)
      {
        embedHeight = textHeight * 1.5f;
      }

      // Every piece is centered vertically in this line: with a line of 30 and text 20 high, the
      // text sits at Y 5.
      var commonLineHeight = Math.Max(textHeight, embedHeight);

      float currentWidth = 0f;

      // Text i is placed before graphic i, so the row reads text0, graphic0, text1, graphic1 and
      // ends with the extra trailing text.
      for (int i = 0; i < data.Texts.Length; i++)
      {
        if (TextReady(i))
        {
          texts[i].X = currentWidth;
          texts[i].Y = (commonLineHeight - texts[i].TextHeight) / 2f;

          // An empty piece gets a position but adds no width, so the graphic after it starts where
          // the previous item ended.
          if (texts[i].GetText() != string.Empty)
          {
            currentWidth = texts[i].X + texts[i].TextWidth;
          }
        }

        if (embeds.Count > i && EmbedReady(i))
        {
          // With a configured height every graphic is scaled to it; otherwise each keeps its own
          // height rounded up.
          embeds[i].SetHeight(data.EmbedHeight != null ? (int)embedHeight : (int)Math.Ceiling(embeds[i].Height), 10f);
          embeds[i].X = currentWidth;
          embeds[i].Y = (commonLineHeight - embeds[i].Height) / 2f;

          // Advance by the graphic's drawn extent plus a gap of 2 before the next text.
          currentWidth += GetActualWidth(embeds[i]) + 2;
        }
      }
    }

    /// <summary>
    /// Splits the color into an opaque RGB tint and a separate alpha for each text piece; graphics
    /// are not touched here.
    /// </summary>
    private void SetTint(Color color)
    {
      var trueTint = new Color(color.r, color.g, color.b);
      var alpha = color.a;

      for (int i = 0; i < texts.Count; i++)
      {
        if (TextValid(i))
        {
          texts[i].Tint = trueTint;
          texts[i].Alpha = alpha;
        }
      }
    }

    /// <summary>
    /// Disabled texts use the tint moved 20% toward black, and alpha drops by 0.25 clamped to 0..1,
    /// so alpha 1 becomes 0.75 and 0.2 becomes 0; disabled graphics turn greyscale and share that
    /// alpha.
    /// </summary>
    private void SetActive(bool active)
    {
      var textTint = active ? tint : Color.Lerp(tint, Color.black, 0.2f);
      var alpha = active ? tint.a : Mathf.Clamp01((tint.a - 0.25f));

      for (int i = 0; i < texts.Count; i++)
      {
        if (TextValid(i))
        {
          texts[i].Tint = textTint;
          texts[i].Alpha = alpha;
        }
      }

      for (int i = 0; i < embeds.Count; i++)
      {
        if (EmbedValid(i))
        {
          embeds[i].Greyscale = !active;
          embeds[i].Alpha = alpha;
        }
      }
    }

    /// <summary>
    /// Extent measured from the graphic's own origin: the contents' X offset plus the bounds' X
    /// plus the contents' width.
    /// </summary>
    private float GetActualWidth(UniformScaledGraphic embed)
    {
      Rect bounds = embed.Contents.GetBounds();
      return embed.Contents.X + bounds.x + embed.Contents.Width;
    }

    /// <summary>
    /// Pads the list with new graphics up to index, shows the named graphic and, unless state is
    /// -1, stops it on that frame; its height raises embedHeight before it is attached.
    /// </summary>
    private void AddEmbed(int index, string graphicName, int state = -1)
    {
      while (index >= embeds.Count)
        embeds.Add(new UniformScaledGraphic());

      embeds[index].SetGraphicByName(graphicName);

      if (state != -1)
      {
        embeds[index].Contents.gotoAndStop(state);
      }

      embedHeight = Math.Max(embeds[index].Height, embedHeight);
      addChild(embeds[index]);
    }

    /// <summary>
    /// Works on a slot that must already exist in the list; the scale is reset to 1 before loading,
    /// so the height measured is unscaled.
    /// </summary>
    private void SetEmbed(int index, string graphicName, int state = -1)
    {
      if (embeds[index] == null)
        embeds[index] = new UniformScaledGraphic();

      embeds[index].ScaleX = embeds[index].ScaleY = 1f;
      embeds[index].SetGraphicByName(graphicName);

      if (state != -1)
      {
        embeds[index].Contents.gotoAndStop(state);
      }

      embedHeight = Math.Max(embeds[index].Height, embedHeight);
      addChild(embeds[index]);
    }

    /// <summary>
    /// A null piece leaves its slot unattached, so Layout skips it through TextReady.
    /// </summary>
    private void AddText(int index, string text, string font)
    {
      while (index >= texts.Count)
        texts.Add(new DropShadowText());

      if (text != null)
      {
        // TextHighlights[index] is null only for a brace piece built without a highlightColor;
        // such a piece uses white.
        texts[index].SetTextWithHighlightFormating(text, data.TextHighlights[index] ?? Color.white, font);
        textHeight = Math.Max(texts[index].TextHeight, textHeight);
        addChild(texts[index]);
      }
    }

    /// <summary>
    /// Unlike AddText, this reads the highlight with Value, so TextHighlights[index] must hold a
    /// color.
    /// </summary>
    private void SetText(int index, string text, string font)
    {
      if (texts[index] == null)
        texts[index] = new DropShadowText();

      texts[index].SetTextWithHighlightFormating(text, data.TextHighlights[index].Value, font);
      textHeight = Math.Max(texts[index].TextHeight, textHeight);
      addChild(texts[index]);
    }

    private bool TextValid(int index)
    {
      return texts[index] != null;
    }

    private bool EmbedValid(int index)
    {
      return embeds[index] != null;
    }

    /// <summary>
    /// Ready means the slot exists and is attached as a child; Layout positions only ready pieces.
    /// </summary>
    private bool TextReady(int index)
    {
      return TextValid(index) && texts[index].HasParent;
    }

    private bool EmbedReady(int index)
    {
      return EmbedValid(index) && embeds[index].HasParent;
    }

    /// <summary>
    /// The overlay is rebuilt only when its graphic or frame differs from graphic index, taking
    /// that graphic's size and position and starting invisible; it is attached once and the tween
    /// starts only when idle, so repeated calls do not restart the pulse.
    /// </summary>
    public void StartPulseEmbed(int index = 0)
    {
      if (embedHighlight.Contents.GraphicName != data.EmbededGraphicNames[index] || embedHighlight.Contents.CurrentFrame != data.EmbededGraphicStates[index])
      {
        embedHighlight.SetGraphicByName(data.EmbededGraphicNames[index]);
        embedHighlight.Contents.gotoAndStop(data.EmbededGraphicStates[index]);

        var embed = embeds[index];

        embedHighlight.SetSize((int)embed.Width, (int)embed.Height, 4f);
        embedHighlight.X = embed.X;
        embedHighlight.Y = embed.Y;

        embedHighlight.SetTint(Color.white);

        embedHighlight.Additive = true;

        embedHighlight.Alpha = 0f;
      }

      if (!embedHighlight.HasParent)
      {
        addChild(embedHighlight);
      }

      if (!embedPulse.Active)
      {
        PulseEmbed();
      }
    }

    /// <summary>
    /// Runs t from 0 to π with duration argument 2 and sets the overlay alpha to sin(t)/2, which
    /// rises from 0 to 0.5 at t = π/2 and falls back to 0; OnFinish calls this method again,
    /// looping until StopPulseEmbed.
    /// </summary>
    public void PulseEmbed()
    {
      embedPulse.Init(
        (t) =>
        {
          embedHighlight.Alpha = (float)Math.Sin(t) / 2f;
        },
        SimpleTween.EaseLinear,
        0f,
        Mathf.PI,
        2f);
      embedPulse.OnFinish = PulseEmbed;
    }

    public void StopPulseEmbed()
    {
      embedPulse.Stop();
      removeChild(embedHighlight);
    }
  }

  /// <summary>
  /// Texts and TextHighlights hold one more entry than the graphic arrays, because text i comes
  /// before graphic i and one text trails.
  /// </summary>
  public struct ConsoleButtonData
  {
    string[] InputGraphicNames;
    int[] InputGraphicStates;
    public string Font;
    public float? EmbedHeight;
    Color? HighlightColor;

    public string[] Texts;
    public Color?[] TextHighlights;

    public string[] EmbededGraphicNames;
    public int[] EmbededGraphicStates;

    /// <summary>
    /// Every field is assigned before the helper calls because a struct constructor cannot call
    /// instance methods until all fields are set; ParseText must run first since it allocates the
    /// arrays the other two fill.
    /// </summary>
    public ConsoleButtonData(GamepadButton button, string text, string font = "Tiamat22", int? embedHeight = null, Color? highlightColor = null)
    {
      InputGraphicNames = new string[1];
      InputGraphicStates = new int[1];
      InputGraphicNames[0] = GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice);
      InputGraphicStates[0] = GamepadUtils.GamepadContextIcons.GetIconSequence(button);
      Font = font;
      EmbedHeight = embedHeight;
      HighlightColor = highlightColor;
      Texts = null;
      TextHighlights = null;
      EmbededGraphicNames = null;
      EmbededGraphicStates = null;
      ParseText(text);
      SetInputNames();
      SetHighlights();
    }

    public ConsoleButtonData(GamepadAxis axis, AxisDirection direction, string text, string font = "Tiamat22", int? embedHeight = null, Color? highlightColor = null)
    {
      InputGraphicNames = new string[1];
      InputGraphicStates = new int[1];
      InputGraphicNames[0] = GamepadUtils.GamepadContextIcons.GetGamepadAxisIconsGraphic(GamepadManager.Instance.GamepadDevice);
      InputGraphicStates[0] = GamepadUtils.GamepadContextIcons.GetIconSequence(axis, direction);
      Font = font;
      EmbedHeight = embedHeight;
      HighlightColor = highlightColor;
      Texts = null;
      TextHighlights = null;
      EmbededGraphicNames = null;
      EmbededGraphicStates = null;
      ParseText(text);
      SetInputNames();
      SetHighlights();
    }

    /// <summary>
    /// A null array counts as empty; with no inputs, BUTTON_ICON placeholders keep that name and
    /// state -1.
    /// </summary>
    public ConsoleButtonData(GamepadButton[] buttons, string text = "$", string font = "Tiamat22", int? embedHeight = null, Color? highlightColor = null)
    {
      buttons = buttons ?? new GamepadButton[] { };

      InputGraphicNames = new string[buttons.Length];
      InputGraphicStates = new int[buttons.Length];
      for (int i = 0; i < buttons.Length; i++)
      {
        InputGraphicNames[i] = GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice);
        InputGraphicStates[i] = GamepadUtils.GamepadContextIcons.GetIconSequence(buttons[i]);
      }
      Font = font;
      EmbedHeight = embedHeight;
      HighlightColor = highlightColor;
      Texts = null;
      TextHighlights = null;
      EmbededGraphicNames = null;
      EmbededGraphicStates = null;
      ParseText(text);
      SetInputNames();
      SetHighlights();
    }

    public ConsoleButtonData(GamepadAxis[] axiss, AxisDirection[] directions, string text = "$", string font = "Tiamat22", int? embedHeight = null, Color? highlightColor = null)
    {
      axiss = axiss ?? new GamepadAxis[] { };
      // No directions reads as None for every axis.
      directions = directions != null && directions.Length > 0 ? directions : new AxisDirection[] { AxisDirection.None };

      InputGraphicNames = new string[axiss.Length];
      InputGraphicStates = new int[axiss.Length];
      for (int i = 0; i < axiss.Length; i++)
      {
        InputGraphicNames[i] = GamepadUtils.GamepadContextIcons.GetGamepadAxisIconsGraphic(GamepadManager.Instance.GamepadDevice);
        // Directions shorter than the axes repeat the last one: three axes with two directions
        // give the third axis directions[1].
        InputGraphicStates[i] = GamepadUtils.GamepadContextIcons.GetIconSequence(axiss[i], directions[Math.Min(i, directions.Length - 1)]);
      }
      Font = font;
      EmbedHeight = embedHeight;
      HighlightColor = highlightColor;
      Texts = null;
      TextHighlights = null;
      EmbededGraphicNames = null;
      EmbededGraphicStates = null;
      ParseText(text);
      SetInputNames();
      SetHighlights();
    }

    /// <summary>
    /// Icon-only prompt: the text "$" becomes one button graphic with an empty text on each side.
    /// </summary>
    public ConsoleButtonData(GamepadButton button, int? embedHeight = null)
    {
      InputGraphicNames = new string[1];
      InputGraphicStates = new int[1];
      InputGraphicNames[0] = GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice);
      InputGraphicStates[0] = GamepadUtils.GamepadContextIcons.GetIconSequence(button);
      Font = "Tiamat26";
      EmbedHeight = embedHeight;
      HighlightColor = null;
      Texts = null;
      TextHighlights = null;
      EmbededGraphicNames = null;
      EmbededGraphicStates = null;
      ParseText("$");
      SetInputNames();
      SetHighlights();
    }

    /// <summary>
    /// '$' is shorthand for [BUTTON_ICON], and each '[' counts one graphic. Example: "Press $ to
    /// jump" gives the Texts "Press " and " to jump" and one graphic named BUTTON_ICON with state
    /// -1.
    /// </summary>
    void ParseText(string text)
    {
      text = text.Replace("$", "[BUTTON_ICON]");

      var graphicCount = text.Length - text.Replace("[", string.Empty).Length;
      Texts = new string[graphicCount + 1];
      TextHighlights = new Color?[graphicCount + 1];
      EmbededGraphicNames = new string[graphicCount];
      EmbededGraphicStates = new int[graphicCount];

      int index = 0;
      int graphicIndex = 0;
      int i = 0;
      while (i < text.Length)
      {
        var characher = text[i];
        if (characher == '[')
        {
          // When the text starts with a bracket, slot 0 gets an empty piece so that a text still
          // comes before the first graphic.
          if (graphicIndex == 0 && index == 0)
          {
            Texts[index++] = string.Empty;
          }

          var graphicNameStart = i + 1;
          var graphicNameLength = text.IndexOf(']', graphicNameStart) - graphicNameStart;
          if (graphicNameLength < 0) //if we can't find a ] then assume it goes to the end of the text
            graphicNameLength = text.Length - graphicNameStart;

          EmbededGraphicStates[graphicIndex] = -1;
          EmbededGraphicNames[graphicIndex++] = text.Substring(graphicNameStart, graphicNameLength);
          // Skips the name and both brackets; with no closing bracket this passes the end and ends
          // the loop.
          i += graphicNameLength + 2;
        }
        else
        {
          var nextTextIndex = text.IndexOf('[', i) - i;
          if (nextTextIndex < 0) //if we can't find another [ then assume it goes to the end of the text
            nextTextIndex = text.Length - i;

          Texts[index++] = text.Substring(i, nextTextIndex);
          i += nextTextIndex;
        }
      }

      // Slots not reached get empty strings rather than null; for "[A]" slot 0 is set above and
      // slot 1 is set here.
      while (index < Texts.Length)
        Texts[index++] = string.Empty;
    }

    /// <summary>
    /// Each BUTTON_ICON placeholder, in order, takes the next resolved input icon and wraps around:
    /// two inputs and three placeholders use inputs 0, 1, 0. Other names keep state -1.
    /// </summary>
    void SetInputNames()
    {
      var updatedInputIndex = 0;

      for (int i = 0; i < EmbededGraphicNames.Length; i++)
      {
        if (EmbededGraphicNames[i] == "BUTTON_ICON" && InputGraphicStates.Length > 0)
        {
          EmbededGraphicStates[i] = InputGraphicStates[updatedInputIndex % InputGraphicStates.Length];
          EmbededGraphicNames[i] = InputGraphicNames[updatedInputIndex % InputGraphicNames.Length];
          updatedInputIndex++;
        }
      }
    }

    /// <summary>
    /// Pieces that contain both '{' and '}' get HighlightColor, which may be null; all others get
    /// white.
    /// </summary>
    void SetHighlights()
    {
      var highlightCount = 0;

      for (int i = 0; i < Texts.Length; i++)
      {
        if (Texts[i].Contains("{") && Texts[i].Contains("}"))
        {
          TextHighlights[i] = HighlightColor;
          highlightCount++;
        }
        else
        {
          TextHighlights[i] = Color.white;
        }
      }
    }
  }
}
