/*
 * Parses a binary scene package: a name prefix, a list of placed elements, then two
 * length-prefixed payloads handed to a skeletal-animation loader and a sprite-sheet loader with
 * the same prefix. Finally one GraphicDef named by the prefix is built from the element list and
 * registered. Every field is read in a fixed order, so the layout must match exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class SceneLoader:GraphicLoader
	{
		public struct SceneElementData
		{
			public GraphicDef.ExportType Type;
			public string Name;
			public string GraphicName;
			public int X;
			public int Y;
			public float ScaleX;
			public float ScaleY;
			public float Rotation;

		}

		public override void LoadFromBytes(byte[] bytes)
		{
			Stream ms = new MemoryStream(bytes);
			BinaryReader br = new BinaryReader(ms);

			// Strings are a 32-bit character count followed by the characters as BinaryReader
			// decodes them; the count is in characters, not bytes.
			int stringLength = br.ReadInt32();
			string qname = new string(br.ReadChars(stringLength));

			List<SceneElementData> elements = new List<SceneElementData>();
			uint numElements = br.ReadUInt32();

			for (int i = 0; i < numElements; i++)
			{
				SceneElementData d = new SceneElementData();

				d.Type = (GraphicDef.ExportType)br.ReadUInt32();
				int nameLength = br.ReadInt32();
				d.Name = new string(br.ReadChars(nameLength));
				// Element name prefixed by qname, the same prefix given to both sub-loaders below.
				d.GraphicName = qname + d.Name;
				d.X = br.ReadInt32();
				d.Y = br.ReadInt32();
				// Stored as doubles and narrowed to float.
				d.ScaleX = (float)br.ReadDouble();
				d.ScaleY = (float)br.ReadDouble();
				d.Rotation = (float)br.ReadDouble();

				elements.Add(d);
			}

			// Each embedded payload is a 32-bit byte count followed by that many bytes.
			uint numBytes = br.ReadUInt32();
			byte[] data = br.ReadBytes((int)numBytes);

			SkeletalAnimationLoader skloader = new SkeletalAnimationLoader();
			skloader.GraphicNamePrefix = qname;
			skloader.Compress = compress;
			skloader.LoadFromBytes(data);

			uint numBytes2 = br.ReadUInt32();
			byte[] data2 = br.ReadBytes((int)numBytes2);

			SpriteSheetLoader ssLoader = new SpriteSheetLoader();
			ssLoader.GraphicNamePrefix = qname;
			ssLoader.Compress = compress;
			ssLoader.LoadFromBytes(data2);
			


			GraphicDef gd = new GraphicDef();


			gd.Name = qname;
			gd.Loaded(elements);

			graphicDefs.Add(gd);
			AddToGraphicFactory();
		}
	}
}
