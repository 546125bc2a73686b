/*
 * One named animation: an AnimationID with its list of AnimatedTexture steps, filled by XML
 * deserialization through AnimationDB.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
	public class AnimatedTextureSet
	{
		public AnimationID mId;
		public string mName;
		public AnimationID Id
		{
			get { return mId; }
			set { mId = value; }
		}
		public string Name { get { return mName; } set { mName = value; } }
		public List<AnimatedTexture> mAnimatedTextures = new List<AnimatedTexture>();
		/// <summary>
		/// Get-only, so XmlSerializer fills the existing list instead of replacing it.
		/// </summary>
		public List<AnimatedTexture> AnimatedTextures { get { return mAnimatedTextures;} }

		public AnimatedTextureSet()
		{
		}
	}
}
