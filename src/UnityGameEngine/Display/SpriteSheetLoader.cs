/*
 * Parses a binary sprite-sheet package into Unity textures and GraphicDefs. It reads an optional
 * version header, then each sheet image, then each named graphic with its sequences of frames.
 * Each frame's pixel rect is turned into a normalised UV rect, and its pixel rect is kept with y
 * flipped. A trailing JSON object may follow; each entry whose key matches a graphic name is
 * attached to that graphic as additional data. At the end, all graphics are registered through
 * AddToGraphicFactory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display
{
	public class SpriteSheetLoader : GraphicLoader
	{
		public SpriteSheetLoader() : base()
		{

		}

		public override void LoadFromBytes(byte[] bytes)
		{
			// load the bytes
			System.IO.Stream stream = new MemoryStream(bytes);
			BinaryReader reader = new BinaryReader(stream);

			// read off the version first
			int version = 0;
			// Version 0 files start straight with the sheet count. Later versions write -1 as a
			// marker, followed by the version and then the real count.
			int numSheets = reader.ReadInt32();
			if (numSheets == -1)
			{
				// this is a later version (version 1 + )
				version = reader.ReadInt32();

				// this is the real number of textures
				numSheets = reader.ReadInt32();
			}

			textures = new List<Texture2D>();

			// offset added to the texture indices of the frames
			int texturesIncrement = 0;

			// use half the scale!
			if (allowScale && GraphicLoader.ScaleSpriteTextures)
			{
				textureScale = 0.5f;
			}
			for (int i = 0; i < numSheets; i++)
			{
				int textureWidth = reader.ReadInt32();
				int textureHeight = reader.ReadInt32();
				int imageSize = reader.ReadInt32();
				byte[] imageData = reader.ReadBytes(imageSize);

				Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);

				// Textures are left readable only when they will be rescaled below. Otherwise the
				// second argument lets Unity drop the CPU copy of the pixels after upload.
				tex.LoadImage(imageData, !allowScale || !GraphicLoader.ScaleSpriteTextures); // imports the image and sizes the sprite

				if (textureScale != 1.0f)
				{
					// At scale 0.5, a sheet stored as 2048x1024 is resized to 1024x512.
					TextureScale.Point(tex, (int)(textureWidth * textureScale), (int)(textureHeight * textureScale));
				}

				textures.Add(tex);

				// compress
				if (compress && EngineSettings.AllowTextureCompression)
				{
					textures[i].Compress(true);
				}

				textures[i].filterMode = FilterMode.Trilinear;

			}

			int numSprites = reader.ReadInt32();

			// prepare the graphics
			graphicDefs = new List<GraphicDef>();

			// avoid n*n search
			Dictionary<string, GraphicDef> allGraphics = new Dictionary<string, GraphicDef>();
			// load each sprite
			for (int i = 0; i < numSprites; i++)
			{
				int graphicNameLength = reader.ReadInt32();

				string graphicName = new String(reader.ReadChars(graphicNameLength));

				GraphicDef graphic = new GraphicDef();
				graphic.AllowUnload = allowUnload;
				graphicDefs.Add(graphic);
				// With duplicate names, the dictionary keeps the last graphic, so JSON data goes
				// only to that one; both graphics stay in graphicDefs.
				allGraphics[ graphicName] = graphic;
				graphic.Name = (graphicNamePrefix + graphicName);

				// the tile size is only stored from version 1 on
				bool hasTileSize = false;
				// Version 0 has no tile-size flag. Version 1 stores the size with Default forced
				// to false, and version 2 and later also store Default.
				if (version > 0)
				{
					hasTileSize = reader.ReadBoolean();
				}
				if (hasTileSize)
				{
					if (version >= 2)
					{
						graphic.Size.Default = reader.ReadBoolean();
					}
					else
					{
						graphic.Size.Default = false;
					}
					graphic.Size.Width = reader.ReadInt32();
					graphic.Size.Height = reader.ReadInt32();
				}
				List<SpriteSequenceDef> sequences = new List<SpriteSequenceDef>();
				int seqLength = reader.ReadInt32();
				for (int j = 0; j < seqLength; j++)
				{
					SpriteSequenceDef seq = new SpriteSequenceDef();
					int numFrames = reader.ReadInt32();
					for (int k = 0; k < numFrames; k++)
					{
						int textureIndex = reader.ReadInt32();
						// An index that is not below numSheets throws here, and the stream is not
						// read any further.
						Texture2D texture = textures[textureIndex];

						// read the source rect
						Rect origSourceRect = new Rect(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

						Rect sourceRect = new Rect(0, 0, 0, 0);
						// Dividing by the scale gets back the size the rects were written against:
						// a 1024-wide texture at 0.5 gives 2048.
						int textureRealWidth = (int)(texture.width / textureScale);
						int textureRealHeight = (int)(texture.height/ textureScale); 
						sourceRect.x = origSourceRect.x / textureRealWidth;
						// Unity UVs start at the bottom. The file's top-down y therefore becomes 1
						// minus its fraction: y=0 in a 1024-tall sheet maps to 1.
						sourceRect.y = 1 - (origSourceRect.y / textureRealHeight);
						sourceRect.width = origSourceRect.width / textureRealWidth;
						sourceRect.height = origSourceRect.height / textureRealHeight;

						// the center point of the frame
						Vector2 centerRef = new Vector2(reader.ReadSingle(), reader.ReadSingle());

						// flip y on the original rect
						origSourceRect.y = textureRealHeight - origSourceRect.y - 1 - origSourceRect.height + 1;
						seq.AddFrame(centerRef, sourceRect, origSourceRect, textureIndex + texturesIncrement, 1);
					}
					sequences.Add(seq);
				}
				graphic.Loaded(sequences);
			}

			// The JSON block is optional. PeekChar returns -1 when the stream has no more data,
			// and non-object values or unknown keys are ignored.
			if (reader.PeekChar() != -1)
			{
				// now read the json
				int jsonLength = reader.ReadInt32();

				String jsonStr = new String(reader.ReadChars(jsonLength));
				var data = MiniJSON.Json.Deserialize(jsonStr);
				if (data is Dictionary<string, object>)
				{
					Dictionary<string, object> dict = data as Dictionary<string, object>;
					foreach (var key in dict.Keys)
					{
						if (dict[key] is Dictionary<string, object>)
						{
							if (allGraphics.ContainsKey(key))
							{
								allGraphics[key].AdditionalData = dict[key] as Dictionary<string, object>;
							}
						}
					}
				}
			}

			// add each graphic to the graphic factory
			AddToGraphicFactory();
		}
	}
}
