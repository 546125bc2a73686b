/*
 * Static registry of animation sets and a cache of loaded textures. Init keeps the game,
 * deserializes the animation XML, then swaps each generic AnimatedTexture for a subclass chosen by
 * its mType. Set lookups by AnimationID and texture lookups by name are linear scans over lists.
 * AddTexture needs Init to have run first, since it loads through the stored game's content
 * manager.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
	/// <summary>
	/// Pairs a content asset name with the texture loaded for it, as one entry of the texture
	/// cache.
	/// </summary>
	struct TextureItem
	{
		public Texture2D mTexture;
		public string mName;
		public TextureItem(string name, Texture2D texture)
		{
			mName = name;
			mTexture = texture;
		}
	}
	public class AnimationDB
	{
		/// <summary>
		/// Set only by Init; AddTexture dereferences it, so calling AddTexture before Init throws.
		/// </summary>
		private static Microsoft.Xna.Framework.Game mGame;
		public static List<AnimatedTextureSet> mAnimatedTextureSetMap = new List<AnimatedTextureSet>();
		private static List<TextureItem> mTextureMap = new List<TextureItem>();
		/// <summary>
		/// Instance property over the static list, so deserializing an AnimationDB adds its sets
		/// straight into the shared static list.
		/// </summary>
		public List<AnimatedTextureSet> AnimatedTextureSetMap { get { return mAnimatedTextureSetMap; } }

		/// <summary>
		/// Returns the name of the first set whose id matches, or null when none does.
		/// </summary>
		public static string GetAnimationName(AnimationID id)
		{
			foreach (AnimatedTextureSet set in mAnimatedTextureSetMap)
			{
				if (set.mId == id)
					return set.mName;
			}
			return null;
		}
		public static AnimationDB Load(string filename)
		{
			System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AnimationDB));
			using (System.IO.FileStream stream = System.IO.File.OpenRead(filename))
			using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
			{
				return (AnimationDB)serializer.Deserialize(reader);
			}
		}

		public static void Init(Microsoft.Xna.Framework.Game game)
		{
			mGame = game;
			// The returned object is not kept; the loaded sets reach mAnimatedTextureSetMap
			// through the AnimatedTextureSetMap getter during deserialization.
			AnimationDB.Load("Content/Animation/AnimationDB.xml");
			// Must follow Load, because it rewrites the entries Load just added.
			UpdateStateAnimatedTextureTypes();
		}
		/// <summary>
		/// Replaces entries by index within each set, wrapping the original object in the subclass
		/// for its mType; an entry whose mType matches none of the four types stays as the base
		/// object.
		/// </summary>
		private static void UpdateStateAnimatedTextureTypes()
		{
			foreach (var textureSet in mAnimatedTextureSetMap)
			{
				for (int i = 0; i < textureSet.mAnimatedTextures.Count; i++)
				{
					AnimatedTexture animatedTexture = textureSet.mAnimatedTextures[i];
					if (animatedTexture.mType == (int)AnimationTypes.ANIMATE)
					{
						textureSet.mAnimatedTextures[i] = new AnimatedTextureRotate(textureSet.mAnimatedTextures[i]);
					}
					else if (animatedTexture.mType == (int)AnimationTypes.COLORSCALE)
					{
						textureSet.mAnimatedTextures[i] = new AnimatedTextureColorScale(textureSet.mAnimatedTextures[i]);
					}
					else if (animatedTexture.mType == (int)AnimationTypes.FRAME)
					{
						textureSet.mAnimatedTextures[i] = new AnimatedTextureFrame(textureSet.mAnimatedTextures[i]);
					}
					else if (animatedTexture.mType == (int)AnimationTypes.STATICFRAME)
					{
						textureSet.mAnimatedTextures[i] = new AnimatedTextureStatic(textureSet.mAnimatedTextures[i]);
					}
				}
			}
		}
		/// <summary>
		/// On a cache hit returns the texture already loaded under that name; otherwise loads it,
		/// stores the name and texture, and returns it, so each name is loaded once.
		/// </summary>
		public static Texture2D AddTexture(string name)
		{
			foreach (var texture in mTextureMap)
			{
				if (texture.mName == name)
					return texture.mTexture;
			}
			Texture2D tex = mGame.Content.Load<Texture2D>(name);
			TextureItem item = new TextureItem(name, tex);
			mTextureMap.Add(item);
			return item.mTexture;
		}

		/// <summary>
		/// Returns the registry's own list, so changes to it change the database; an unknown id
		/// yields a new empty list rather than null.
		/// </summary>
		public static List<AnimatedTexture> GetAnimatedTextures(AnimationID id)
		{
			foreach (AnimatedTextureSet set in mAnimatedTextureSetMap)
			{
				if (set.mId == id)
					return set.mAnimatedTextures;
			}
			return new List<AnimatedTexture>();
		}
	}

}
