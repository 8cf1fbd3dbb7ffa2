/*
 * Decodes a zlib-compressed pack of sprite textures and named piece layouts, and turns each layout
 * into a loaded GraphicDef for the graphic factory. The stream holds a version, the sprite sheet
 * size, the PNG textures, and then the defs. Each piece is either a character export read by
 * SkeletalAnimationLoader or a rectangle on one of the textures. Textures fill the inherited
 * textures list and defs fill graphicDefs before AddToGraphicFactory runs, so everything read in
 * one call is registered together.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display.AnimationSets
{
	internal class AnimationPiecesLoader : GraphicLoader
	{
		public AnimationPiecesLoader ()
		{
		}

		public override void LoadFromBytes (byte[] bytes)
		{
			Stream ms = new MemoryStream(bytes);
			Ionic.Zlib.ZlibStream stream = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Decompress);
			BinaryReader reader = new BinaryReader(stream);

			uint version = reader.ReadUInt32();
			// A version of 128 or above, or below 3, stops the load before any texture or def is
			// created or registered.
			if (version >= 128) {
				return;
			}
			if (version < 3) {
				return;//We should always load V3 or higher
			}

			int spriteW = (int)reader.ReadUInt32();
			int spriteH = (int)reader.ReadUInt32();

			uint totalTextures = reader.ReadUInt32();
			// Halving is decided once for the whole pack, before any texture is decoded.
			if (allowScale && GraphicLoader.ScaleSpriteTextures) {
				textureScale = 0.5f;
			}
			for (int i = 0; i < totalTextures; ++i) {
				uint size = reader.ReadUInt32();

				byte[] bytePNG = reader.ReadBytes((int)size);
				Texture2D t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
				// The second argument of LoadImage marks the texture non-readable. When scaling is
				// on, the texture stays readable, because TextureScale.Point must read its pixels
				// afterwards.
				t.LoadImage(bytePNG, !allowScale || !GraphicLoader.ScaleSpriteTextures);
                if (textureScale != 1) {
					TextureScale.Point(t, (int)(t.width * textureScale), (int)(t.height * textureScale));
				}
				if (compress && EngineSettings.AllowTextureCompression) {
					t.Compress(true);
				}
				t.filterMode = FilterMode.Trilinear;
				textures.Add(t);
			}


			int totalDefs = (int)reader.ReadUInt32();
			for (int def = 0; def < totalDefs; ++def) {
				// Each string is an Int16 character count followed by that many chars.
				int strLen = (int)reader.ReadInt16();
				string defName = new string(reader.ReadChars(strLen));
				Dictionary<string, PieceBitmapInfo> pieceBitmapInfos = new Dictionary<string, PieceBitmapInfo>();
				int totalPieces = (int)reader.ReadUInt32();
				for (int piece = 0; piece < totalPieces; ++piece) {
					strLen = (int)reader.ReadInt16();
					string pieceName = new string(reader.ReadChars(strLen));
					bool isCharacterExport = reader.ReadBoolean();
					PieceBitmapInfo pinfo = null;
					if (isCharacterExport) {
						pinfo = new PieceBitmapInfo(SkeletalAnimationLoader.ReadCharacterExport(reader, spriteW, spriteH));
					} else {
						int texIndex = (int)reader.ReadUInt32();
						// Offsets and sizes become fractions of the sheet size: with spriteW 1024,
						// an x offset of 256 gives 0.25.
						float xOffset = (float)(reader.ReadUInt32()) / spriteW;
						float yOffset = (float)(reader.ReadUInt32()) / spriteH;
						uint spriteWidth = reader.ReadUInt32();
						uint spriteHeight = reader.ReadUInt32();
						float spriteWidthF = (float)spriteWidth / spriteW;
						float spriteHeightF = (float)spriteHeight / spriteH;
						int originX = (int)reader.ReadInt32();
						int originY = (int)reader.ReadInt32();

						// The rect's y becomes 1 - yOffset, flipping the top-based offset into
						// bottom-based UV space.
						pinfo = new PieceBitmapInfo(texIndex, new Rect(xOffset, 1 - yOffset, spriteWidthF, spriteHeightF), 
							(int)spriteWidth, (int)spriteHeight, new Vector2(originX, originY));
					}
					if (pinfo != null) {
						// A later piece with the same name replaces an earlier one within the same
						// def.
						pieceBitmapInfos[pieceName] = pinfo;
					}
				}
				GraphicDef def2 = new GraphicDef();
				def2.Name = defName;
				def2.Loaded(pieceBitmapInfos);
				graphicDefs.Add(def2);
			}
			AddToGraphicFactory();
		}
	}
}
