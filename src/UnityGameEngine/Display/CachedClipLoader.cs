/*
 * Reads a binary cache of graphic definitions and textures, then registers them with the graphic
 * factory. The stream is a run of records, each led by an int type: 0 keeps a named entry blob
 * unparsed, and 1 decodes image bytes into a texture appended to textures. Entries are parsed only
 * after the whole stream is read, because their frames refer to textures by list position. Each
 * entry blob starts with its own type: 0 means a list of sequences read by ReadCacheByFrame, and 1
 * a single clip read by ReadCachedMovieClip.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display
{
    class CachedClipLoader : GraphicLoader
    {

        public CachedClipLoader()
            : base()
        {
        }

        public override void LoadFromBytes(byte[] bytes)
        {
            Stream stream = new MemoryStream(bytes);
            BinaryReader ba = new BinaryReader(stream, Encoding.UTF8);
            while (ba.BaseStream.Position != ba.BaseStream.Length)
            {
                int type = ba.ReadInt32();
                if (type == 0)
                {
                    // The name is a 16-bit character count followed by that many characters,
                    // decoded as UTF-8 by the reader.
                    int namelen = ba.ReadInt16();
                    string cachename = new string(ba.ReadChars(namelen));
                    int compressedlen = ba.ReadInt32();
                    byte[] cb = ba.ReadBytes(compressedlen);
                    entries.Add(cb); // as compressed byte array was in file
                    entryNames.Add(cachename);
                }

                if (type == 1)
                {
                    int texlen = ba.ReadInt32();
                    byte[] cb = ba.ReadBytes(texlen);
                    Texture2D ctex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    // LoadImage's second argument marks the texture non-readable, so pixel data
                    // stays readable only when both scaling flags are set.
                    ctex.LoadImage(cb, !allowScale || !ScaleSpriteTextures);
                    if (compress && EngineSettings.AllowTextureCompression)
                    {
                        ctex.Compress(true);
                    }
                    ctex.filterMode = FilterMode.Trilinear;
                    textures.Add(ctex);
                }
            }
            Debug.Log("Cache Loaded ");
            for (int c = 0; c < entries.Count; c++)
            {
                byte[] cb = entries[c];
                BinaryReader br = new BinaryReader(new MemoryStream(cb));
                // A type other than 0 or 1 gives a def with no sequences, which is still added.
                int cachetype = br.ReadInt32();
                GraphicDef def = new GraphicDef();
                def.Name = entryNames[c];
                List<SpriteSequenceDef> defs = new List<SpriteSequenceDef>();
                if (cachetype == 0)
                    defs.AddRange(ReadCacheByFrame(br));
                if (cachetype == 1)
                    defs.Add(ReadCachedMovieClip(br));

                def.Loaded(defs);
                graphicDefs.Add(def);
            }

            Debug.Log("Sequences Created");
            this.AddToGraphicFactory();
        }

        protected List<SpriteSequenceDef> ReadCacheByFrame(BinaryReader ba)
        {
            List<SpriteSequenceDef> defs = new List<SpriteSequenceDef>();

            int sequences = ba.ReadInt32();
            for (int i = 0; i < sequences; i++)
            {
                // An entry of 0 carries nothing more; any other value is followed by an int and
                // then a full clip record.
                int idx = ba.ReadInt32();
                if (idx != 0)
                {
                    int seq = ba.ReadInt32();
                    SpriteSequenceDef d = this.ReadCachedMovieClip(ba);

                    defs.Add(d);
                }
            }
            return defs;
        }

        protected SpriteSequenceDef ReadCachedMovieClip(BinaryReader ba)
        {
            Rect cRect = new Rect();
            cRect.x = (float)ba.ReadDouble();
            cRect.y = (float)ba.ReadDouble();
            cRect.width = (float)ba.ReadDouble();
            cRect.height = (float)ba.ReadDouble();
            double fr = ba.ReadDouble();
            int fcount = ba.ReadInt32();
            bool hm = ba.ReadBoolean();
            int tex = ba.ReadInt32();
            fcount = ba.ReadInt32();
            int symbols = ba.ReadInt32();
            // Each symbol record is a name, then points of one int and six doubles each; the int
            // is the point's slot in the array and the last two doubles its x and y.
            for (int s = 0; s < symbols; s++)
            {
                int nale = ba.ReadInt16();
                string tname = new string(ba.ReadChars(nale));
                int pointsInChar = ba.ReadInt32();
                Vector3[] pnts = new Vector3[pointsInChar];
                for (int h = 0; h < pointsInChar; h++)
                {
                    int tgnum = ba.ReadInt32();
                    double ld1 = ba.ReadDouble();
                    double ld2 = ba.ReadDouble();
                    double ld3 = ba.ReadDouble();
                    double ld4 = ba.ReadDouble();
                    double lx = ba.ReadDouble();
                    double ly = ba.ReadDouble();
                    pnts[tgnum] = new Vector3((float)lx, (float)ly, 0);
                }
            }

            SpriteSequenceDef ssd = new SpriteSequenceDef();
            for (int f = 0; f < fcount; f++)
            {
                // Each frame has an optional pivot, read as two negated doubles, then a texture
                // index; -1 means no frame is added and no rect follows.
                bool pp = ba.ReadBoolean();
                Vector2 pvec = new Vector2(0, 0);
                if (pp)
                {
                    pvec = new Vector2(-((float)ba.ReadDouble()), (float)-ba.ReadDouble());
                }
                int idx = ba.ReadInt32();
                if (idx != -1)
                {
                    Rect re = new Rect((float)ba.ReadDouble(), (float)ba.ReadDouble(), (float)ba.ReadDouble(), (float)ba.ReadDouble());
                    Texture2D ct = textures[idx];
                    Rect tc = new Rect(0, 0, 0, 0);
                    // Converts the pixel rect to normalized texture coordinates with y flipped: in
                    // a texture 256 high, y 32 gives tc.y 0.875.
                    tc.x = re.x / ct.width;
                    tc.y = 1f - (re.y / ct.height);
                    tc.width = re.width / ct.width;
                    tc.height = re.height / ct.height;
                    // The -1 and +1 cancel, so y becomes texture height minus y minus rect height:
                    // 256 - 32 - 16 = 208.
                    re.y = ct.height - re.y - 1f - re.height + 1f;
                    ssd.AddFrame(pvec, tc, re, idx, 1);
                }
            }
            return ssd;
        }

    }

}
