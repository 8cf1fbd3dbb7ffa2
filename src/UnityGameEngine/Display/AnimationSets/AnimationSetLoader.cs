/*
 * Decodes a zlib-compressed animation set and hands each sequence to the avatar named in its
 * record. For every record it builds SkeletalAnimationSequenceData from per-piece frame lists. It
 * then calls the avatar's SequenceLoaded, which runs any callbacks waiting on that animation. The
 * GraphicDefs behind the delivered sequences are gathered, marked as loaded assets and registered
 * with the graphic factory.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display.AnimationSets
{
	public class AnimationSetLoader : GraphicLoader
	{
		public AnimationSetLoader ()
		{
		}

		public override void LoadFromBytes (byte[] bytes)
		{
			HashSet<GraphicDef> animationDefs = new HashSet<GraphicDef> ();
			Stream ms = new MemoryStream(bytes);
			Ionic.Zlib.ZlibStream stream = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Decompress);
			BinaryReader reader = new BinaryReader(stream);
			int version = (int)reader.ReadUInt32();
			// Data at version 0 or 1 is dropped without registering anything.
			if (version < 2) {
				return;//Only support version 2+
			}
			int total = (int)reader.ReadUInt32();
			for (int i = 0; i < total; ++i) {
				int strLen = (int)reader.ReadInt16();
				string defName = new string(reader.ReadChars(strLen));
				strLen = (int)reader.ReadInt16();
				string animName = new string(reader.ReadChars(strLen));
				uint frameCount = reader.ReadUInt32();
				uint pieceCount = reader.ReadUInt32();
				SkeletalAnimationSequenceData seq = new SkeletalAnimationSequenceData("avatar_" + animName, (int)frameCount);

				for (int piece = 0; piece < pieceCount; ++piece) {
					strLen = (int)reader.ReadInt16();
					string pieceName = new string(reader.ReadChars(strLen));
					SkeletalAnimationPieceData pieceData = new SkeletalAnimationPieceDataAvatar(pieceName);
					List<SkeletalAnimationFrameData> frames = new List<SkeletalAnimationFrameData> ();
					// Every piece gets exactly frameCount entries; a missing frame is stored as
					// null so each list index still equals its frame number.
					for (int frame = 0; frame < frameCount; ++frame) {
						bool frameExists = reader.ReadBoolean();
						SkeletalAnimationFrameData frameData = null;
						if (frameExists) {
							uint spriteIndex = reader.ReadUInt32();
							double a = reader.ReadDouble();
							double b = reader.ReadDouble();
							double c = reader.ReadDouble();
							double d = reader.ReadDouble();
							double tx = reader.ReadDouble();
							frameData = new SkeletalAnimationFrameData((int)spriteIndex, a, b, c, d, tx);
						}
						frames.Add(frameData);
					}
					seq.AddPiece(pieceData, frames);
				}
				seq.AllPiecesAdded();
				// A record whose avatar is not found, or whose animation name the avatar lacks, is
				// fully decoded and then discarded.
				AnimationAvatar mySprite = GraphicFactory.Instance.GetAnimationAvatar(defName, false);
				if (mySprite != null) {
					AnimationSequence sequence = mySprite.SequenceLoaded(animName, seq);
					if (sequence != null) {
						animationDefs.Add (sequence.Source);
					}
				}
			}
			// The HashSet keeps each source def once, so several animations from the same def
			// count as one.
			if (animationDefs.Count > 1) {
				Debug.LogError ("More than 1 GraphicDef represented in an AnimationSet resource!");
			}
			graphicDefs.AddRange (animationDefs);
			foreach (GraphicDef g in graphicDefs) {
				g.LoadedAsAsset ();
			}
			AddToGraphicFactory ();
		}
	}
}
