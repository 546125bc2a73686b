/*
 * Holds one scrolling background image and draws it with a parallax offset taken from the
 * renderer's view position. Update moves the layer by its own velocity, in units per second. Draw
 * adds a share of the view position, set by ScrollRate, and then draws the texture either tiled or
 * once. DrawOverview draws the same layer for an overview, rescaling by the horizontal scroll rate
 * instead of offsetting by the view. The texture comes from AnimationDB through the Texture
 * property, so it must be set before either draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public class BackgroundLayer
    {
        /// <summary>
        /// Chooses between tiled and single drawing in Draw and DrawOverview; it starts true and no
        /// member here changes it.
        /// </summary>
        private bool mTiled = true;
        private Vector2 mPosition = new Vector2(0, 0);
        private Vector2 mVelocity = new Vector2(0, 0);
        private Vector2 mScrollRate;
        private float mScale = 1.0f;
        private Texture2D mTexture;
        public SpriteBlendMode mBlendMode;
        private Color mColor = Color.White;
        public SpriteEffects mSpriteEffects = SpriteEffects.None;

        public string Texture
        {
            get { return mTexture.Name; }
            // Setting a name loads or fetches the texture through AnimationDB; reading Name needs
            // a texture already set, which the parameterless constructor does not do.
            set { mTexture = AnimationDB.AddTexture(value); }
        }

        public Vector2 Position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }

        public Vector2 ScrollRate
        {
            get { return mScrollRate; }
            set { mScrollRate = value; }
        }

        public float Scale
        {
            get { return mScale; }
            set { mScale = value; }
        }

        public Vector2 Velocity
        {
            get { return mVelocity; }
            set { mVelocity = value; }
        }

        public SpriteBlendMode BlendMode
        {
            get { return mBlendMode; }
            set { mBlendMode = value; }
        }

        public Color Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public SpriteEffects SpriteEffects
        {
            get { return mSpriteEffects; }
            set { mSpriteEffects = value; }
        }

        public BackgroundLayer() { }

        public BackgroundLayer(string textureName, Vector2 scrollRate)
        {
            Texture = textureName;
            mScrollRate = scrollRate;
        }

        public void Update(GameTime gameTime)
        {
            // Velocity is per second: with velocity (10, 0) and a 0.5 second frame, the layer
            // moves 5 units along X.
            mPosition += mVelocity * (float)gameTime.ElapsedGameTime.TotalSeconds;
        }

        public void Draw(float dt, ViewportRenderer renderer)
        {
            // A scroll rate of 1 adds nothing, so the layer keeps its world position; a rate of 0
            // adds the whole view position. For example, rate 0.25 with view X 400 adds 300 on X.
            Vector2 position = mPosition + new Vector2(
                (renderer.mParams.mViewPos.X * (1.0f - mScrollRate.X)),
                (renderer.mParams.mViewPos.Y * (1.0f - mScrollRate.Y)));

            if (mTiled)
                renderer.DrawTiled(mTexture, position, mColor, mScale, mSpriteEffects);
            else
                renderer.Draw(mTexture, position, null, mColor, 0.0f, Vector2.Zero, mScale, mSpriteEffects, 1.0f);
        }

        public void DrawOverview(float dt, ViewportRenderer renderer)
        {
            Vector2 position = mPosition;
            if (mTiled)
            {
                float scale = mScale;
                // Tiled layers are scaled by the inverse horizontal rate, so rate 0.5 doubles both
                // the scale and the position; a zero rate skips the division, and the non-tiled
                // branch ignores the rate entirely.
                if (mScrollRate.X != 0)
                {
                    scale /= mScrollRate.X;
                    position /= mScrollRate.X;
                }
                renderer.DrawTiled(mTexture, position, mColor, scale, mSpriteEffects);
            }
            else
                renderer.Draw(mTexture, position, null, mColor, 0.0f, Vector2.Zero, mScale, mSpriteEffects, 1.0f);
        }
    }
}
