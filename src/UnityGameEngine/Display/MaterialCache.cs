/*
 * Supplies materials for sprites, masks and masked sprites, built from three base materials loaded
 * on first use. Callers describe blending, stencil and greyscale settings with MaterialParameters,
 * whose GetKey text is joined with the material type and texture into a string key.
 * GetCachedMaterial keeps one shared material per key, including the texture's hash, and
 * TextureUnloaded destroys the ones tied to a texture. GetCachedTempMaterial instead hands out
 * pooled materials keyed without the texture hash, which callers give back through
 * ReturnTempMaterial under the key it returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityGameEngine.Display
{
	public class MaterialParameters
	{
		public int MaskLayer = 1;

		private bool grayscale;
		private bool additiveBlending;

		public int ReadMask = 0xFF;
		public int WriteMask = 0xFF;

		/// <summary>
		/// With 6 outer bits, the outer mask is 0x3F (the low six stencil bits) and the inner mask
		/// is 0xC0 (the top two bits).
		/// </summary>
		public static readonly int OuterMask_NumBits = 6;
		public static readonly int InnerMask_NumBits = 8 - OuterMask_NumBits;
		public static readonly byte OuterMask_BitMask = (byte)( (0xFF >> InnerMask_NumBits) & 0xFF );
		public static readonly byte InnerMask_BitMask = (byte)(((0xFF << OuterMask_NumBits) & 0xFF));

		public BlendMode SrcMode = BlendMode.SrcAlpha;
		public BlendMode DstMode = BlendMode.OneMinusSrcAlpha;

		public CompareFunction MaskCompOp = CompareFunction.Always;
		public CompareFunction ZTest = CompareFunction.LessEqual;

		public MaterialParameters()
		{
		}

		public bool AdditiveBlending
		{
			get
			{
				return additiveBlending;
			}
			// Overwrites SrcMode and DstMode, so any blend modes set earlier are replaced:
			// additive uses SrcAlpha/One, otherwise SrcAlpha/OneMinusSrcAlpha alpha blending.
			set
			{
				additiveBlending = value;
				if( additiveBlending )
				{
					SrcMode = BlendMode.SrcAlpha;
					DstMode = BlendMode.One;
				}
				else
				{
					SrcMode = BlendMode.SrcAlpha;
					DstMode = BlendMode.OneMinusSrcAlpha;
				}
			}
		}

		public bool Grayscale
		{
			get
			{
				return grayscale;
			}
			set
			{
				grayscale = value;
			}
		}

		/// <summary>
		/// Appends every field as comma-separated numbers; parameter sets with equal values give
		/// the same text and so share cached materials, which means any new field that changes
		/// rendering must be appended here too.
		/// </summary>
		public void GetKey( StringBuilder b)
		{
			b.Append(MaskLayer).Append(',').Append(Grayscale?'1':'0').Append(',').Append(AdditiveBlending?'1':'0').
				Append(',').Append((int)ZTest).Append(',').Append(ReadMask).Append(',').Append(WriteMask).Append(',').Append((int)MaskCompOp).Append(',').
				Append((int)SrcMode).Append(',').Append((int)DstMode).Append(',');
		}
	}

	public static class MaterialCache
	{
		private static Dictionary<string, Material> materialsByKey = new Dictionary<string, Material>();
		private static Dictionary<string, Queue<Material>> tmpMaterialsByKey = new Dictionary<string, Queue<Material>>();
		private static List<Material> baseMaterialsByType = new List<Material>();
		private static List<Shader> baseMaterialShadersByType = new List<Shader>();

		/// <summary>
		/// Counts each time a material had to be instantiated because no cached or pooled one
		/// matched.
		/// </summary>
		public static int notFoundCount
		{
			get;
			private set;
		}

		public enum MaterialType
		{
			Sprite,
			Mask,
			MaskedSprite
		}

		/// <summary>
		/// Matches by shader only: true when the material's shader is the one registered for the
		/// given type.
		/// </summary>
		public static bool MatchesMaterialType( this Material mat, MaterialType type )
		{
			CheckGenerateMaterials();
			if( mat.shader == baseMaterialShadersByType[ (int)type ] )
			{
				return true;
			}
			return false;
		}

		public static void TextureUnloaded( Texture texture )
		{
			//Delete non-tmp materials by texture.
			List<string> removeKeys = new List<string>();
			foreach( KeyValuePair<string, Material> pair in materialsByKey )
			{
				var mat = pair.Value;
				if( mat.mainTexture == texture )
				{
					removeKeys.Add( pair.Key );
					GameObject.Destroy( mat);
				}
			}

			// Keys are removed after the loop because a Dictionary cannot be modified while it is
			// being enumerated.
			removeKeys.ForEach( key => { materialsByKey.Remove( key ) ; });
			
		}

		private struct MaterialKey
		{
			public MaterialType Type;
			public bool HasTex;
			public int TexHashCode;
			public int MaskLayer;
			public bool Greyscale;
			public BlendMode SrcMode, DstMode;
			public CompareFunction ZTest;
			public int ReadMask;
			public CompareFunction MaskCompOp;
			public int WriteMask;
		}

		/// <summary>
		/// Shared by both lookup methods; each call clears it first, so its contents hold only
		/// until the next call.
		/// </summary>
		private static StringBuilder builder = new StringBuilder( 125);

		public static Material GetCachedTempMaterial( MaterialType type, out string materialKey, Texture texture = null, MaterialParameters parameters = null )
		{
			builder.Length = 0;
			// The key holds no texture hash, so pooled materials are reused across textures; for a
			// Sprite with no texture and no parameters it is "0,1,,".
			builder.Append( (int)type ).Append( ',' ).Append( texture == null?'1':'0' ).Append(',').Append(',');
			if( parameters != null )
			{
				parameters.GetKey( builder );
			}
			materialKey = builder.ToString();

			CheckGenerateMaterials();

			Material mat = null;

			//If tmp materials with the specified params exist, use one.
			if( tmpMaterialsByKey.ContainsKey( materialKey ) && tmpMaterialsByKey[ materialKey ].Count > 0 )
			{
				mat = tmpMaterialsByKey[ materialKey ].Dequeue();
			}

			//If no tmp materials exist in the cache, generate a new one.
			if( mat == null )
			{
				//Create a new material and store it in the cache.
				++notFoundCount;
				// The pool only receives materials through ReturnTempMaterial, so a newly made
				// temp material is stored nowhere until the caller returns it.
				Material newMat = GameObject.Instantiate( baseMaterialsByType[ (int)type ] );
				if( baseMaterialShadersByType[ (int)type ] != null )
				{
					newMat.shader = baseMaterialShadersByType[ (int)type ];
				}

				//set a temporary material.
				mat = newMat;
			}
			
			// Set on every hand-out, fresh or pooled, because a reused material still carries the
			// texture and parameters of its last user.
			mat.SetTexture( "_MainTex", texture );
			UpdateMaterialParams( mat, parameters );
			return mat;
		}

		public static void ReturnTempMaterial( string materialKey, Material material )
		{
			// Creates the queue on first return; the key must be the one GetCachedTempMaterial
			// gave out, or the material lands in a pool that no request reads.
			if( !tmpMaterialsByKey.ContainsKey( materialKey ) )
			{
				tmpMaterialsByKey.Add( materialKey, new Queue<Material>() );
			}
			tmpMaterialsByKey[ materialKey ].Enqueue( material );
		}

		public static Material GetCachedMaterial( MaterialType type, Texture texture = null, MaterialParameters parameters = null )
		{
			builder.Length = 0;
			// Includes the texture's hash, so each texture gets its own persistent material; for
			// an unparameterised Sprite with no texture the key is "0,1,-1,".
			builder.Append( (int)type ).Append( ',' ).Append( texture == null?'1':'0' ).Append(',').Append(texture == null ? -1 : texture.GetHashCode()).Append(',');
			if( parameters != null )
			{
				parameters.GetKey( builder );
			}
			string materialKey = builder.ToString();

			CheckGenerateMaterials();
			
			Material mat = null;
			
			materialsByKey.TryGetValue( materialKey, out mat );
			//If no pre-defined materials exist in the cache, generate a new one.
			if( mat == null )
			{
				//Create a new material and store it in the cache.
				++notFoundCount;
				Material newMat = GameObject.Instantiate( baseMaterialsByType[ (int)type ] );
				if( baseMaterialShadersByType[ (int)type ] != null )
				{
					newMat.shader = baseMaterialShadersByType[ (int)type ];
				}
				
				//set pre-defined parameters
				newMat.SetTexture( "_MainTex", texture );

				// The texture is set only at creation, since it is part of the key, while
				// parameters are reapplied on every call.
				materialsByKey.Add( materialKey, newMat );

				//set a temporary material.
				mat = newMat;
			}

			UpdateMaterialParams( mat, parameters );

			return mat;
		}

		public static void UpdateMaterial( Material material, Texture texture,  MaterialParameters parameters )
		{
			material.SetTexture( "_MainTex", texture );
			UpdateMaterialParams( material, parameters );
		}

		/// <summary>
		/// Does nothing for null parameters and sets only the properties the material's shader
		/// declares, so one parameter set serves sprite, mask and masked shaders alike;
		/// alpha-channel blend factors are always One.
		/// </summary>
		public static void UpdateMaterialParams( Material useMaterial, MaterialParameters parameters )
		{
			if( parameters != null )
			{
				if( useMaterial.HasProperty( "_StencilRef" ) )
				{
					useMaterial.SetInt( "_StencilRef", parameters.MaskLayer );
				}
				if( useMaterial.HasProperty( "_Greyscale" ) )
				{
					useMaterial.SetFloat( "_Greyscale", parameters.Grayscale ? 1 : 0 );
				}
				if( useMaterial.HasProperty( "_DstMode" ) )
				{
					useMaterial.SetInt( "_DstMode", (int)parameters.DstMode );
				}
				if( useMaterial.HasProperty( "_SrcMode" ) )
				{
					useMaterial.SetInt( "_SrcMode", (int)parameters.SrcMode );
				}
				if( useMaterial.HasProperty( "_DstModeA" ) )
				{
					useMaterial.SetInt( "_DstModeA", (int)BlendMode.One );
				}
				if( useMaterial.HasProperty( "_SrcModeA" ) )
				{
					useMaterial.SetInt( "_SrcModeA", (int)BlendMode.One );
				}
				if( useMaterial.HasProperty( "_ZTest" ) )
				{
					useMaterial.SetInt( "_ZTest", (int)parameters.ZTest );
				}
				if( useMaterial.HasProperty( "_ReadMask" ) )
				{
					useMaterial.SetInt( "_ReadMask", parameters.ReadMask );
				}
				if (useMaterial.HasProperty("_WriteMask"))
				{
					useMaterial.SetInt("_WriteMask", parameters.WriteMask);
				}
				if ( useMaterial.HasProperty( "_CompOp" ) )
				{
					useMaterial.SetInt( "_CompOp", (int)parameters.MaskCompOp );
				}
			}
		}

		/// <summary>
		/// Loads base materials and shaders once, adding them in MaterialType order Sprite, Mask,
		/// MaskedSprite, because both lists are indexed by the enum value.
		/// </summary>
		private static void CheckGenerateMaterials()
		{
			//Find a material for each type.
			if( baseMaterialsByType.Count == 0 )
			{
				var spriteMat = Resources.Load( "Materials/SpriteMat", typeof( Material ) ) as Material;
				baseMaterialsByType.Add( spriteMat );
				baseMaterialShadersByType.Add( Shader.Find( "Unlit/SpriteShaderB" ) );

				Material maskMat = Resources.Load( "Materials/MaskMat", typeof( Material )) as Material;
				baseMaterialsByType.Add( maskMat );
				baseMaterialShadersByType.Add( Shader.Find( "UI/StencilMask" ) );

				Material drawInMaskMat = Resources.Load( "Materials/DrawInMaskMat", typeof( Material ) ) as Material;
				baseMaterialsByType.Add( drawInMaskMat);
				baseMaterialShadersByType.Add( Shader.Find( "UI/StencilDrawInMask" ) );
			}
		}
	}
}
