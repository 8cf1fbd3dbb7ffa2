using System.Collections.Generic;
using System.IO;
using Ionic.Zlib;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display
{
    /// <summary>
    /// Same as a BitmapLoader - where really there's just a custom binary format that we convert to GameObjects
    /// </summary>
    class SkeletalAnimationLoader : GraphicLoader
    {
        protected int numCharacters;
        public SkeletalAnimationLoader()
        {
        }
        
        public int NumCharacters { get { return numCharacters; } }

        /// <summary>
        /// Zlib stream layout: sheet width, sheet height and texture count. Then each texture as
        /// length-prefixed image bytes. Then a character count, and per character a length-prefixed
        /// name followed by its clip.
        /// </summary>
        public override void LoadFromBytes(byte[] bytes)
        {

            var inStream = new MemoryStream(bytes);
            var zipStream = new ZlibStream(inStream, CompressionMode.Decompress);
            var reader = new BinaryReader(zipStream);

            // region data
            uint totalWidth = reader.ReadUInt32();
            uint totalHeight = reader.ReadUInt32();
            uint numTextures = reader.ReadUInt32();

            // The half scale is set only here; otherwise textureScale keeps whatever value it
            // already had.
            if (allowScale && ScaleSpriteTextures)
            {
                textureScale = 0.5f;
            }
            for (int i = 0; i < numTextures; i++)
            {
                uint dataLength = reader.ReadUInt32();
                var dataBytes = reader.ReadBytes((int)dataLength);

                var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                // The second argument marks the texture non-readable. A texture that will be
                // rescaled must stay readable for TextureScale.Point.
                t.LoadImage(dataBytes, !allowScale || !ScaleSpriteTextures);
                if (textureScale != 1)
                {
                    // Sizes truncate. At 0.5, 1024x512 becomes 512x256 and a 33-pixel side becomes
                    // 16.
                    TextureScale.Point(t, (int)(t.width * textureScale), (int)(t.height * textureScale));
                }
                if (compress && EngineSettings.AllowTextureCompression)
                {
                    t.Compress(true);
                }
                t.filterMode = FilterMode.Trilinear;
                textures.Add(t);
            }


            // character count
            numCharacters = (int)reader.ReadUInt32();
            for (int i = 0; i < numCharacters; i++)
            {
                // name string
                short nameLength = reader.ReadInt16();
                char[] charArray = reader.ReadChars(nameLength);
                string charName = new string(charArray);

                // each character is read as a mini-SWF
                // first their region data: how many frames and how many sub-pieces
                var clipData = ReadCharacterExport(reader, (int)totalWidth, (int)totalHeight);

                // build an animation from it
                var def = new GraphicDef();
                def.Name = graphicNamePrefix + charName;
                def.Loaded(clipData);

                graphicDefs.Add(def);
            }

            // note that for SkeletalAnimationData, the engine only stores graphicDefs
            // and textures, so we do not need to call SetupGraphicDefsForFactory here
            // or clear any of the sprite tables. However, we need to still add ourselves
            // to the factory
            AddToGraphicFactory();
        }

        /// <summary>
        /// Per sequence: frame count, piece count, then per piece its ID, pixel region, signed
        /// offset and one entry per frame.
        /// </summary>
        public static SkeletalAnimationClipData ReadCharacterExport(BinaryReader br, int sheetWidth, int sheetHeight)
        {
            // uses the aggressively flattened output of the SWF redefine sprite

            var clipData = new SkeletalAnimationClipData(SkeletalAnimationClipData.ClipType.Simple);

            // how many sequences
            uint numSeq = br.ReadUInt32();
            for (int i = 0; i < numSeq; i++)
            {
                // number of frames in the sequence
                uint frames = br.ReadUInt32();
                var seq = new SkeletalAnimationSequenceData("simple_" + i, (int)frames);
                // number of pieces
                uint numPieces = br.ReadUInt32();
                for (int j = 0; j < numPieces; j++)
                {
                    uint id = br.ReadUInt32();

                    // Pixel coordinates become UV fractions; 256 on a 1024-wide sheet is 0.25.
                    float uvX = (float)br.ReadUInt32() / sheetWidth;
                    float uvY = (float)br.ReadUInt32() / sheetHeight;
                    uint regionWidth = br.ReadUInt32();
                    uint regionHeight = br.ReadUInt32();

                    float uvW = (float)regionWidth / sheetWidth;
                    float uvH = (float)regionHeight / sheetHeight;

                    float offsetX = br.ReadInt32();
                    float offsetY = br.ReadInt32();

                    // piece data can be one of 2 types
                    var pieceData = new SkeletalAnimationPieceDataSimple((int)id,
                        new Rect(uvX, 1 - uvY, uvW, uvH),
                        (int)regionWidth, (int)regionHeight, new Vector2(offsetX, offsetY));

                    // add the frames
                    var frameDatas = new List<SkeletalAnimationFrameData>();

                    // how many frames were actually generated for this sequence
                    // each one has its own transformation in the linearized array
                    for (int k = 0; k < frames; k++)
                    {
                        // Each frame starts with a presence flag. Absent frames stay null, so the
                        // list always has one entry per frame and is indexed by frame number.
                        bool present = br.ReadBoolean();
                        SkeletalAnimationFrameData frameData = null;
                        if (present)
                        {
                            uint depth = br.ReadUInt32();
                            double rot = br.ReadDouble();
                            double sX = br.ReadDouble();
                            double sY = br.ReadDouble();
                            double x = br.ReadDouble();
                            double y = br.ReadDouble();

                            frameData = new SkeletalAnimationFrameData((int)depth, rot, sX, sY, x, y);
                        }

                        frameDatas.Add(frameData);
                    }

                    // add the whole thing to the sequence
                    seq.AddPiece(pieceData, frameDatas);
                }
                seq.AllPiecesAdded();
                clipData.AddSequence(seq);
            }

            return clipData;

        }
    }
}
