/*
 * Builds glyph tables from the first sprite sequence of a GraphicDef, caching them by def name,
 * then lays a string out as positioned glyph sprites with word wrap and alignment. ComputeSprites
 * walks the text one codepoint at a time and gathers word characters in a shared WordParserState.
 * Each space or line break calls WordDone, which measures the word with advances and kerning,
 * closes the line through LineDone when the word would overflow, hands overlong words to
 * BreakLineApart, and places glyphs through AddLineSymbol. LineDone shifts a finished line for
 * center or right alignment and moves its sprites into Sprites. The parser state is cleared after
 * every ComputeSprites call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
    public class BitmapFont
    {
        /// <summary>
        /// One placed glyph: its pen position (later lines have lower y), texture rect, codepoint,
        /// UTF-16 index in the source string, and the texture layer taken from fontLayerByTexture.
        /// </summary>
        public class Sprite
        {
            public float x;
            public float y;
            public Rect texCoords;
            public int codepoint;
            public int stringIndex;
            public int Layer;
            public Sprite(int layer, float x, float y, Rect texCoords, int codepoint, int stringIndex)
            {
                Layer = layer;
                this.x = x;
                this.y = y;
                this.texCoords = texCoords;
                this.codepoint = codepoint;
                this.stringIndex = stringIndex;
            }
        }

        private List<Sprite> sprites = new List<Sprite>();
        private FontInfo fontInfo;
        /// <summary>
        /// Gives each glyph texture a layer number in first-use order (0, 1, 2, ...); cleared at
        /// the start of every ComputeSprites.
        /// </summary>
        private Dictionary<RefPair<int, Texture2D>, int> fontLayerByTexture = new Dictionary<RefPair<int, Texture2D>, int>();
        private int numLines = 0;

        /// <summary>
        /// Reused across layouts; ComputeSprites clears it before it returns.
        /// </summary>
        private WordParserState state = new WordParserState();

        /// <summary>
        /// Shared by every instance: once a name is cached, later defs with that name reuse the
        /// entry and their own frames are not read.
        /// </summary>
        private static Dictionary<string, FontInfo> fontCache = new Dictionary<string, FontInfo>();

        private GraphicDef def;

        public BitmapFont(GraphicDef def)
        {
            this.def = def;
            if (!fontCache.ContainsKey(def.Name))
            {
                Dictionary<int, Glyph> glyphs = new Dictionary<int, Glyph>();
                float lineHeight = 0f;

                //loop through and create a glyph for every single frame
                if (def.NumSequences > 0)
                {
                    SpriteSequenceDef frames = def.Sequences[0];
                    List<int> codepointList = null;
                    List<int> advanceList = null;
                    if (def.AdditionalData != null)
                    {
                        if (def.AdditionalData.ContainsKey("codepoints"))
                        {
                            codepointList = SafeRead.ListInt(def.AdditionalData, "codepoints", null, true);
                            // A codepoint list whose length differs from the frame count is
                            // dropped, and the frames fall back to the Latin-1 mapping below.
                            if (codepointList != null && codepointList.Count != frames.Rects.Count)
                            {
                                codepointList = null;
                            }
                        }
                        if (def.AdditionalData.ContainsKey("advances"))
                        {
                            advanceList = SafeRead.ListInt(def.AdditionalData, "advances", null, true);
                            if (advanceList != null && advanceList.Count != frames.Rects.Count)
                            {
                                advanceList = null;
                            }
                        }
                    }
                    for (int i = 0; i < frames.Rects.Count; i++)
                    {
                        // The default advance is the frame's pixel width; an "advances" list of
                        // matching length overrides it.
                        int advance = (int)(frames.PixelRects[i].width);
                        if (advanceList != null)
                        {
                            advance = advanceList[i];
                        }

                        // With no codepoint list, frame i maps to byte i+32 read as ISO-8859-1, so
                        // frame 0 is space and frame 33 is byte 65, 'A'; the byte cast wraps, so
                        // frame 224 gives byte 0. Dictionary.Add throws if two frames map to the
                        // same codepoint.
                        int codepoint = codepointList != null ? codepointList[i] : utf32CodepointFromCP1252((byte)(i + BitmapFont.CodepointSpace));
                        if (codepoint != CodepointSpace)
                        {
                            // Line height is the largest frame height minus center-point y among
                            // non-space glyphs; a 20-pixel frame with center y 4 gives 16.
                            lineHeight = Math.Max(lineHeight, frames.PixelRects[i].height - frames.CenterPoints[i].y);
                        }

                        Glyph glyph = new Glyph(frames.Rects[i].x, frames.Rects[i].y, frames.Rects[i].width, frames.Rects[i].height, frames.CenterPoints[i].x, frames.CenterPoints[i].y, frames.TextureIDs[i], advance);
                        glyphs.Add(codepoint, glyph);
                    }
                }

                // A "line_height" entry can only raise the measured height, never lower it.
                if (def.AdditionalData != null && def.AdditionalData.ContainsKey("line_height"))
                {
                    float height = (float)SafeRead.Double(def.AdditionalData, "line_height");
                    if (height > lineHeight)
                    {
                        lineHeight = height;
                    }
                }
                fontCache.Add(def.Name, new FontInfo() { LineHeight = lineHeight, Glyphs = glyphs });
            }
            fontInfo = fontCache[def.Name];
        }

        public float LineHeight
        {
            get
            {
                return fontInfo.LineHeight;
            }
        }

        public List<Sprite> Sprites
        {
            get
            {
                return sprites;
            }
        }

        /// <summary>
        /// Sorts by layer number, so element k is the texture used by sprites whose Layer is k.
        /// </summary>
        public RefPair<int, Texture2D>[] GetFontLayers()
        {
            RefPair<int, Texture2D>[] layers = new RefPair<int, Texture2D>[fontLayerByTexture.Count];
            int i = 0;
            foreach (var kvp in fontLayerByTexture.OrderBy((KeyValuePair<RefPair<int, Texture2D>, int> kvp) => kvp.Value))
            {
                layers[i++] = kvp.Key;
            }
            return layers;
        }

        public int NumLines
        {
            get
            {
                return numLines;
            }
        }

        private static readonly int CodepointSpace = 32;
        private static readonly int CodepointA = 97;
        private static readonly int CodepointCR = 13;
        private static readonly int CodepointNL = 10;

        private static System.Text.Encoding cp1252 = null;
        private static System.Text.Encoding utf32 = null;
        /// <summary>
        /// Encodes the single byte to UTF-32 through the ISO-8859-1 encoding and reads the four
        /// result bytes as an int; both encodings are fetched once and then reused.
        /// </summary>
        public static int utf32CodepointFromCP1252(byte codepoint)
        {
            if (cp1252 == null)
            {
                cp1252 = System.Text.Encoding.GetEncoding("iso-8859-1");
            }
            if (utf32 == null)
            {
                utf32 = System.Text.Encoding.UTF32;
            }

            byte[] bytes = System.Text.Encoding.Convert(cp1252, utf32, new byte[] { codepoint });
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Holds a frame's texture rect, center-point offset and advance, plus kerning keyed by the
        /// left-hand codepoint.
        /// </summary>
        private class Glyph
        {
            public Rect texCoords;
            public Vector2 offset;
            public float advance;
            public Dictionary<int, int> kerning;
            public RefPair<int, Texture2D> Texture;

            public Glyph(float x, float y, float w, float h, float offsetX, float offsetY, int texture, float advance)
            {
                texCoords = new Rect(x, y, w, h);
                offset = new Vector2(offsetX, offsetY);
                kerning = new Dictionary<int, int>();
                // The texture is resolved when the glyph is built, so the GraphicFactory must
                // already know this texture id when a font name is first cached.
                var textureObj = GraphicFactory.Instance.GetTextureByID(texture);
                Texture = new RefPair<int, Texture2D>(texture, textureObj);
                this.advance = advance;
            }

            /// <summary>
            /// A left codepoint not in the table gives a kerning of 0.
            /// </summary>
            public int GetKerning(int leftCodepoint)
            {
                if (kerning.ContainsKey(leftCodepoint))
                {
                    return kerning[leftCodepoint];
                }
                return 0;
            }
        }

        /// <summary>
        /// Mutable layout cursor. Index is the current UTF-16 position, CurrentWord the codepoints
        /// since the last break, LastSpace a space to emit before the next word, and
        /// CurrentSpriteX/Y the pen position.
        /// </summary>
        private class WordParserState
        {
            public float TextAreaWidth;
            public string Align;
            public float LineSpacing;
            public int Index;
            public int? PrevCodepoint;
            public int CurrentLineWidth;
            public List<Sprite> CurrentLineSprites = new List<Sprite>();
            public int CurrentWordStartIndex;
            public List<int> CurrentWord = new List<int>();
            public int? LastSpace;
            public float CurrentSpriteX;
            public float CurrentSpriteY;
            public int NumLines;
            public bool IsFirstWordOfLine = true;

            public WordParserState()
            {
                // Clear resets the cursor but not Index or the options set by Init.
                Clear();
            }
            public void Init(float textAreaWidth, string align, float lineSpacing)
            {
                TextAreaWidth = textAreaWidth;
                Align = align;
                LineSpacing = lineSpacing;
            }
            public void Clear()
            {
                CurrentLineWidth = 0;
                PrevCodepoint = null;
                CurrentWord.Clear();
                CurrentLineSprites.Clear();
                LastSpace = null;
                CurrentSpriteY = 0;
                CurrentSpriteX = 0;
                CurrentWordStartIndex = 0;
                NumLines = 0;
                IsFirstWordOfLine = true;
            }
        }

        private struct FontInfo
        {
            public float LineHeight;
            public Dictionary<int, Glyph> Glyphs;
        }

        /// <summary>
        /// Measures a codepoint run, feeding each codepoint forward as the kerning left neighbour
        /// of the next, starting from prevCodepoint.
        /// </summary>
        private int GetStringWidth(List<int> word, int? prevCodepoint)
        {
            float stringWidth = 0;
            for (int i = 0; i < word.Count; ++i)
            {
                int curCodepoint = word[i];
                stringWidth += GetCodepointWidth(curCodepoint, prevCodepoint);
                prevCodepoint = curCodepoint;
            }
            return (int)(stringWidth);
        }

        /// <summary>
        /// An unknown codepoint measures as a space. If the font has no space either, it logs and
        /// returns 0. The width is advance plus kerning against prevCodepoint, truncated to int.
        /// </summary>
        private int GetCodepointWidth(int codepoint, int? prevCodepoint)
        {
            if (!fontInfo.Glyphs.ContainsKey(codepoint) && !fontInfo.Glyphs.ContainsKey(CodepointSpace))
            {
                Debug.LogError("No valid codepoints!");
                return 0;
            }
            Glyph glyph = fontInfo.Glyphs.ContainsKey(codepoint) ? fontInfo.Glyphs[codepoint] : fontInfo.Glyphs[CodepointSpace];
            float codepointWidth = glyph.advance;
            if (prevCodepoint != null)
            {
                codepointWidth += glyph.GetKerning(prevCodepoint.Value);
            }
            return (int)(codepointWidth);
        }

        /// <summary>
        /// Only ASCII space counts, so tabs stay inside words.
        /// </summary>
        private static bool IsWhitespace(int codepoint)
        {
            return codepoint == CodepointSpace;
        }

        private static bool IsLineBreak(int codepoint)
        {
            return codepoint == CodepointCR || codepoint == CodepointNL;
        }

        private static bool IsWordBreak(int codepoint)
        {
            return IsWhitespace(codepoint) || IsLineBreak(codepoint);
        }

        /// <summary>
        /// The number of UTF-16 units the codepoint takes in the text: 2 outside the basic plane.
        /// </summary>
        private static int Utf16Length(int codepoint)
        {
            return codepoint > 0xFFFF ? 2 : 1;
        }

        /// <summary>
        /// Width counts the pending space plus the word. With an area 100 wide, a line at 80, a
        /// 5-wide space and a 20-wide word: 80+25 &gt;= 100, so the line closes and the word starts
        /// the next line at width 20, without the space. The first word of a line never triggers a
        /// wrap.
        /// </summary>
        private void WordDone(WordParserState state)
        {
            int wordWidth = 0;
            int lastSpaceWidth = 0;

            int? prevCodepoint = state.PrevCodepoint;
            if (state.LastSpace != null)
            {
                int thisLastSpaceWidth = GetCodepointWidth(state.LastSpace.Value, prevCodepoint);
                wordWidth += thisLastSpaceWidth;
                lastSpaceWidth = thisLastSpaceWidth;
                prevCodepoint = state.LastSpace.Value;
            }
            wordWidth += GetStringWidth(state.CurrentWord, prevCodepoint);

            if (state.CurrentLineWidth + wordWidth >= state.TextAreaWidth && !state.IsFirstWordOfLine)
            {
                wordWidth -= lastSpaceWidth;
                LineDone(state);
            }
            // A word wider than the whole area is split, unless it is one character, which is
            // placed even if it overflows.
            if (state.CurrentWord.Count != 1 && GetStringWidth(state.CurrentWord, prevCodepoint) > state.TextAreaWidth)
            {
                BreakLineApart(state);
                return;
            }

            state.CurrentLineWidth += wordWidth;

            int index = state.CurrentWordStartIndex;
            if (state.LastSpace != null)
            {
                // The pending space belongs just before the word, so it gets index-1; each
                // codepoint then advances index by 1, or by 2 for a surrogate pair.
                AddLineSymbol(state, state.LastSpace.Value, index - 1);
            }
            for (int j = 0; j < state.CurrentWord.Count; ++j)
            {
                AddLineSymbol(state, state.CurrentWord[j], index);
                index += Utf16Length(state.CurrentWord[j]);
            }

            // Arms a single space for the next word, so a run of spaces collapses to one. Index
            // still points at the break character, so the next word starts one past it.
            state.LastSpace = CodepointSpace;
            state.IsFirstWordOfLine = false;
            state.CurrentWordStartIndex = state.Index + 1;
            state.CurrentWord.Clear();
        }

        private void LineDone(WordParserState state)
        {
            if (state.Align == "center")
            {
                float xOffset = (int)((state.TextAreaWidth - state.CurrentLineWidth) / 2f);
                foreach (var sprite in state.CurrentLineSprites)
                {
                    sprite.x += xOffset;
                }
            }
            else if (state.Align == "right")
            {
                float xOffset = (int)(state.TextAreaWidth - state.CurrentLineWidth);
                foreach (var sprite in state.CurrentLineSprites)
                {
                    sprite.x += xOffset;
                }
            }
            sprites.AddRange(state.CurrentLineSprites);
            state.LastSpace = null;
            ++state.NumLines;

            state.CurrentLineWidth = 0;
            state.CurrentLineSprites.Clear();
            state.CurrentSpriteX = 0;
            state.PrevCodepoint = null;
            // Moves the pen down by line height times spacing, truncated: height 16 at spacing 1.5
            // moves y by -24.
            state.CurrentSpriteY += (int)(-fontInfo.LineHeight * state.LineSpacing);
            state.IsFirstWordOfLine = true;
        }

        /// <summary>
        /// Spaces get no sprite but still take a layer and move the pen.
        /// </summary>
        private void AddLineSymbol(WordParserState state, int codepoint, int baseIndex)
        {
            if (!fontInfo.Glyphs.ContainsKey(codepoint) && !fontInfo.Glyphs.ContainsKey(CodepointSpace))
            {
                Debug.LogError("No valid codepoints!");
                return;
            }
            Glyph glyph = fontInfo.Glyphs.ContainsKey(codepoint) ? fontInfo.Glyphs[codepoint] : fontInfo.Glyphs[CodepointSpace];
            int layer = 0;
            // A texture not yet seen gets the next free layer number.
            if (fontLayerByTexture.ContainsKey(glyph.Texture))
            {
                layer = fontLayerByTexture[glyph.Texture];
            }
            else
            {
                layer = fontLayerByTexture.Count;
                fontLayerByTexture.Add(glyph.Texture, layer);
            }

            // Kerning is against the last codepoint placed on this line; PrevCodepoint is null at
            // line start, so the first glyph gets none.
            int kerning = state.PrevCodepoint != null ? glyph.GetKerning(state.PrevCodepoint.Value) : 0;
            Rect tc = glyph.texCoords;

            // The first symbol of a line sits at x = kerning, and the pen starts at its offset.x,
            // so later glyphs, placed at pen + kerning - offset.x, line up relative to it.
            if (state.CurrentLineSprites.Count == 0)
            {
                if (codepoint != CodepointSpace)
                {
                    state.CurrentLineSprites.Add(new Sprite(layer, kerning, state.CurrentSpriteY + glyph.offset.y, tc, codepoint, baseIndex));
                }
                state.CurrentSpriteX = glyph.offset.x;
            }
            else
            {
                if (codepoint != CodepointSpace)
                {
                    state.CurrentLineSprites.Add(new Sprite(layer, state.CurrentSpriteX + kerning - glyph.offset.x, state.CurrentSpriteY + glyph.offset.y, tc, codepoint, baseIndex));
                }
            }

            // The pen always moves by advance plus kerning, for spaces as well as glyphs.
            state.CurrentSpriteX += glyph.advance + kerning;
            state.PrevCodepoint = codepoint;
        }

        /// <summary>
        /// Rewinds Index to the word start and tries prefixes from longest (all but the last
        /// character) down. It takes the first prefix narrower than the area, or a single
        /// character. Eight 10-wide characters in a 50-wide area: prefixes of 70, 60 and 50 fail,
        /// 40 passes, giving 4 + 4.
        /// </summary>
        private void BreakLineApart(WordParserState state)
        {
            state.Index = state.CurrentWordStartIndex;
            for (int j = state.CurrentWord.Count - 1; j >= 0; --j)
            {
                List<int> firstHalf = state.CurrentWord.Take(j).ToList();
                if (GetStringWidth(firstHalf, null) < state.TextAreaWidth || firstHalf.Count == 1)
                {
                    // Copies the whole word before CurrentWord is replaced, so the remainder can
                    // be taken from it afterwards.
                    List<int> originalSecondHalf = state.CurrentWord.Take(state.CurrentWord.Count).ToList();
                    state.CurrentWord.Clear();
                    state.CurrentWord = firstHalf;
                    // Index advances by the UTF-16 length of each half, so the indexes WordDone
                    // assigns stay correct around surrogate pairs.
                    state.Index += firstHalf.Sum(c => Utf16Length(c));
                    WordDone(state);
                    // WordDone set the start to Index+1 for a real break character; here the
                    // second half starts exactly at Index.
                    state.CurrentWordStartIndex = state.Index;

                    List<int> secondHalf = originalSecondHalf.Skip(j).ToList();
                    state.CurrentWord = secondHalf;
                    state.Index += secondHalf.Sum(c => Utf16Length(c));
                    // The remainder goes through WordDone as a new word, which comes back here if
                    // it is still too wide.
                    WordDone(state);
                    return;
                }
            }
        }

        /// <summary>
        /// Each call replaces the previous Sprites and layers. A trailing WordDone and LineDone
        /// flush the last word and line, so empty text still counts one line.
        /// </summary>
        public void ComputeSprites(string text, float textAreaWidth, float textAreaHeight, string align = "left", float lineSpacing = 1f)
        {
            state.Init(textAreaWidth, align, lineSpacing);
            fontLayerByTexture.Clear();
            sprites.Clear();

            state.Index = 0;
            while (state.Index < text.Length)
            {
                // ConvertToUtf32 combines a surrogate pair at Index into one codepoint; the step
                // at the end then skips both units.
                int codepoint = Char.ConvertToUtf32(text, state.Index);
                if (IsWordBreak(codepoint))
                {
                    bool breakLine = IsLineBreak(codepoint);
                    if (breakLine)
                    {
                        // CR followed by LF is consumed as a single line break.
                        if (codepoint == CodepointCR && state.Index + 1 < text.Length)
                        {
                            int nextCodepoint = Char.ConvertToUtf32(text, state.Index + 1);
                            if (nextCodepoint == CodepointNL)
                            {
                                state.Index += 1;
                            }
                        }
                    }
                    else
                    {
                        // Skips the rest of a space run so that only one WordDone runs for it.
                        while (state.Index + 1 < text.Length && IsWhitespace(text[state.Index + 1]))
                        {
                            state.Index += 1;
                        }
                    }
                    // A line break finishes the word and then the line, so consecutive breaks
                    // produce empty lines.
                    WordDone(state);
                    if (breakLine)
                    {
                        LineDone(state);
                    }
                }
                else
                {
                    state.CurrentWord.Add(codepoint);
                }
                state.Index += char.IsSurrogatePair(text, state.Index) ? 2 : 1;
            }

            WordDone(state);
            LineDone(state);

            numLines = state.NumLines;
            //clear the state for the next string to be used
            state.Clear();
        }
    }
}
