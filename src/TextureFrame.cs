using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace GameProject1
{
    /* A texture frame represents an image in an AnimatedTexture sequence
    */
    public class TextureFrame
    {
        public float mTime;
        public Vector2 mPosition = new Vector2(0, 0);
        /// <summary>
        /// Not serialized itself. The Texture property carries the texture by name instead.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Texture2D mTexture;
        /// <summary>
        /// Setting Texture or SourceRectangle resets mOrigin to the centre of the rectangle, or of
        /// the whole texture when there is no rectangle. Integer division turns a width of 33 into
        /// 16.
        /// </summary>
        public Rectangle? mSourceRectangle = null;
        public Color mColor = Color.White;
        public float mRotation = 0f;
        /// <summary>
        /// An Origin read from XML after Texture or SourceRectangle replaces the centred origin
        /// they set.
        /// </summary>
        public Vector2 mOrigin;
        public float mScale = 1f;
        public BoundingSphere? mCollisionSphere = null;

        /* Hook for animation IO from XML.  The time used for this frame
        */
        public float Time { get { return mTime; } set { mTime = value; } }
        /* Hook for animation IO from XML.  The texture used for this frame
        */
        public string Texture { get { return mTexture.Name; } set { mTexture = AnimationDB.AddTexture(value); if (!mSourceRectangle.HasValue) { Origin = new Vector2(mTexture.Width / 2, mTexture.Height / 2); } } }
        /* Hook for animation IO from XML.  The source rectagle of the texture into sprite sheets.
            If not set, then the full texture is assumed.
        */
        public Rectangle? SourceRectangle { get { return mSourceRectangle; } set { mSourceRectangle = value; if (value.HasValue) { Origin = new Vector2(mSourceRectangle.Value.Width / 2, mSourceRectangle.Value.Height / 2); } } }
        /* Hook for animation IO from XML.  The offset position of the frame relative to its parent's (the AnimationController's or the parent AnimatedTexture's)
        */
        public Vector2 Position { get { return mPosition; } set { mPosition = value; } }
        /* Hook for animation IO from XML.  The color tint of the frame.
        */
        public Color Color { get { return mColor; } set { mColor = value; } }
        /* Hook for animation IO from XML.  The rotation in radians of the frame; an AnimatedTextureStatic adds its parent's rotation
        */
        public float Rotation { get { return mRotation; } set { mRotation = value; } }
        public float Scale { get { return mScale; } set { mScale = value; } }
        /* Hook for animation IO from XML.  The origin of the texture as a pixel offset from
            the center of the texture.  Affects drawing only.
        */
        public Vector2 Origin { get { return mOrigin; } set { mOrigin = value; } }
        /* Hook for animation IO from XML.  The optional collision sphere for this frame.
            An AnimatedTexture uses the sphere of its first frame only.
        */
        public BoundingSphere? CollisionSphere { get { return mCollisionSphere; } set { mCollisionSphere = value; } }

        public TextureFrame()
        { }

        /// <summary>
        /// No source rectangle and no collision sphere are set, so the whole texture is drawn.
        /// </summary>
        public TextureFrame(float time, Vector2 position, Texture2D texture, Color color, float rotation, Vector2 origin, float scale)
        {
            mTime = time;
            mPosition = position;
            mTexture = texture;
            mSourceRectangle = null;
            mColor = color;
            mRotation = rotation;
            mOrigin = origin;
            mScale = scale;
        }

        /// <summary>
        /// The texture is shared by reference, not copied.
        /// </summary>
        public void CloneFrom(TextureFrame frame)
        {
            mTime = frame.mTime;
            mPosition = frame.mPosition;
            mTexture = frame.mTexture;
            mSourceRectangle = frame.mSourceRectangle;
            mColor = frame.mColor;
            mRotation = frame.mRotation;
            mOrigin = frame.mOrigin;
            mScale = frame.mScale;
            mCollisionSphere = frame.mCollisionSphere;
        }

        //Lerp between two frames
        public void Lerp(TextureFrame startFrame, TextureFrame endFrame, float lerpVal)
        {
            //texture can't really be lerped
            mTexture = startFrame.mTexture;
            // The texture and rectangle come from the start frame until lerpVal reaches the next
            // frame. mCollisionSphere is left unchanged.
            mSourceRectangle = startFrame.mSourceRectangle;

            //lerp
            mColor = Color.Lerp(startFrame.mColor, endFrame.mColor, lerpVal);
            mOrigin = Vector2.Lerp(startFrame.mOrigin, endFrame.mOrigin, lerpVal);
            mPosition = Vector2.Lerp(startFrame.mPosition, endFrame.mPosition, lerpVal);
            // Rotation is interpolated with no angle wrap, so going from 0 to 2π at lerpVal 0.5
            // gives π.
            mRotation = MathHelper.Lerp(startFrame.mRotation, endFrame.mRotation, lerpVal);
            mScale = MathHelper.Lerp(startFrame.mScale, endFrame.mScale, lerpVal);
            mTime = MathHelper.Lerp(startFrame.mTime, endFrame.mTime, lerpVal);
        }

        public void Draw(ViewportRenderer renderer)
        {
            renderer.Draw(mTexture, mPosition, mSourceRectangle, mColor, mRotation, mOrigin, mScale, SpriteEffects.None, 0.0f);
        }
        //a quick version that doesn't check for changes, etc.
        /* Draws the sprite loaded on this frame at the specified position using the specified renderer.
        */
        public void Draw(ViewportRenderer renderer, ref Vector2 position)
        {

            renderer.DrawQuick(mTexture, ref position, ref mSourceRectangle, mColor, mRotation, ref mOrigin, mScale, SpriteEffects.None, 0f);
        }
    }
}
