/*
 * Draws 2D sprites, tiles, borders and text into one viewport through a SpriteBatch. World
 * positions become screen positions by wrapping them once across the world extents, scaling by the
 * view scale and adding an offset that puts the view position at the viewport centre. Most calls
 * first multiply their colour by the viewport alpha. BeginDraw must run before any draw call,
 * because it caches the extents and offset from the world and params, sets the device viewport and
 * begins the batch; EndDraw closes the batch. Fonts and border textures are static, so all
 * instances share them, and they are loaded by the first constructor.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace GameProject1
{
    /// <summary>
    /// One instance per viewport; each owns its own SpriteBatch but shares the static fonts and
    /// textures with every other instance.
    /// </summary>
    public class ViewportRenderer
    {

        public LocalPlayer mPlayer = null;

        SpriteBatch mSpriteBatch;
        
        /// <summary>
        /// Static, so it is loaded once for all renderers; the constructor also uses it being null
        /// as the sign that no shared content has been loaded yet.
        /// </summary>
        static Texture2D mBlankTexture;
        static Texture2D mLeftTexture;
        static Texture2D mRightTexture;
        static Texture2D mTopTexture;
        static Texture2D mBottomTexture;

        /// <summary>
        /// Supplies the viewport rectangle, view position, view scale, half viewport size and alpha
        /// that every coordinate and colour step below reads; Params and Init replace it as a
        /// whole.
        /// </summary>
        public ViewportRendererParams mParams = new ViewportRendererParams();
        World mWorld;

        static SpriteFont mFont;
        static SpriteFont mSmallFont;
        static SpriteFont mLargeFont;

        /// <summary>
        /// Recorded by BeginDraw from the BlendState passed in: AlphaBlend maps to AlphaBlend and
        /// every other state maps to Additive.
        /// </summary>
        public SpriteBlendMode mSpriteBlendMode;

        /// <summary>
        /// World extents shifted by the view position (X,Y minimum, Z,W maximum), refreshed in
        /// BeginDraw; until a BeginDraw with a world, it holds Vector4.One.
        /// </summary>
        public Vector4 mNormalisedExtents = Vector4.One;
        /// <summary>
        /// Width and height of the world, used as the distance a position jumps when it wraps.
        /// </summary>
        public Vector2 mNormalisedExtentsSize = Vector2.One;
        /// <summary>
        /// Screen offset added after scaling, equal to half the viewport size minus the scaled view
        /// position, so the view position lands at the viewport centre.
        /// </summary>
        public Vector2 mViewportOffset = Vector2.One;


        public ViewportRendererParams Params { set { this.mParams = value; } }


        /// <summary>
        /// Takes a position relative to the viewport, adds the viewport origin to get full-screen
        /// coordinates, clamps those to 128..1152 by 72..648, then converts back; e.g. viewport X
        /// 640 and pos.X -600 gives 40, below 128, so pos.X becomes 128-640 = -512.
        /// </summary>
        public void ClampToSafeAreaTopLeft(ref Vector2 pos) //only correct for 720p HD televisions, not 100% safe mode by any means.
        {
            if (mParams.mViewport.X + pos.X < 128) pos.X = 128 - mParams.mViewport.X;
            else if (mParams.mViewport.X + pos.X > 1152) pos.X = 1152 - mParams.mViewport.X;
            if (mParams.mViewport.Y + pos.Y < 72) pos.Y = 72 - mParams.mViewport.Y;
            else if (mParams.mViewport.Y + pos.Y > 648) pos.Y = 648 - mParams.mViewport.Y;
        }

        /// <summary>
        /// Here pos is in full-screen coordinates and is clamped to where the fixed safe rectangle
        /// and the viewport overlap; e.g. viewport (640,0,640,720) gives Left 640, Right 1152, Top
        /// 72, Bottom 648.
        /// </summary>
        public void ClampToSafeArea(ref Vector2 pos) //only correct for 720p HD televisions, not 100% safe mode by any means.
        {
            int Left = (int)Math.Max(128, mParams.mViewport.X);
            int Top = (int)Math.Max(72, mParams.mViewport.Y);
            int Right = (int)Math.Min(1152, mParams.mViewport.X + mParams.mViewport.Width);
            int Bottom = (int)Math.Min(648, mParams.mViewport.Y + mParams.mViewport.Height);
            if (pos.X < Left) pos.X = Left;
            else if (pos.X > Right) pos.X = Right;
            if (pos.Y < Top) pos.Y = Top;
            else if (pos.Y > Bottom) pos.Y = Bottom;
        }    

        


        public SpriteFont Font { get{ return mFont; } }
        public SpriteFont SmallFont { get { return mSmallFont; } }
        public SpriteFont LargeFont { get { return mLargeFont; } }


        
        /// <summary>
        /// Calls Init first so params, world and player are set before anything else; then it
        /// creates this instance's SpriteBatch on the game's device.
        /// </summary>
        public ViewportRenderer(World world,
                                  Game game, 
                                 ViewportRendererParams renderParams, 
                                 LocalPlayer player)
        {
            Init(world,renderParams,player);

            // Initialize the drawing utilites.
            mSpriteBatch = new SpriteBatch(game.GraphicsDevice);
            // All seven shared assets are loaded in this one block, so a non-null blank texture
            // means the fonts and border textures are already set and later instances skip
            // loading.
            if (mBlankTexture == null)
            {
                mFont = game.Content.Load<SpriteFont>("Fonts\\Miramonte20");
                mSmallFont = game.Content.Load<SpriteFont>("Fonts\\Miramonte14");
                mLargeFont = game.Content.Load<SpriteFont>("Fonts\\Miramonte48");
                mBlankTexture = game.Content.Load<Texture2D>("Textures/blank");
                mLeftTexture = game.Content.Load<Texture2D>("Textures/UI/BorderLeft");
                mRightTexture = game.Content.Load<Texture2D>("Textures/UI/BorderRight");
                mBottomTexture = game.Content.Load<Texture2D>("Textures/UI/BorderBottom");
                mTopTexture = game.Content.Load<Texture2D>("Textures/UI/BorderTop");
            }
        }

        /// <summary>
        /// Retargets an existing renderer without creating a new SpriteBatch or loading content;
        /// the cached extents and offset keep their old values until the next BeginDraw.
        /// </summary>
        public void Init(World world, ViewportRendererParams renderParams, LocalPlayer player)
        {
            mWorld = world;
            Params = renderParams;
            mPlayer = player;
        }


        /// <summary>
        /// Static and independent of any renderer: it builds a manager on the game's content and
        /// registers nine effect types with their XML files; the last argument is 1 for
        /// MusterTrail, 16 for Spawn and Explosion and 32 for the rest.
        /// </summary>
        public static ParticleEffectManager CreateParticleEffectManager()
        {
            ParticleEffectManager particleEffectManager = new ParticleEffectManager(Game1.sInstance.Content);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.MusterTrail, "Content/Particles/MusterTrail.xml", 1);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.FireTrail, "Content/Particles/FireTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.PlasmaTrail, "Content/Particles/PlasmaTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.FuzzTrail, "Content/Particles/FuzzTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.FuzzProjTrail, "Content/Particles/FuzzProjTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.PlasmaProjTrail, "Content/Particles/PlasmaProjTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.FireProjTrail, "Content/Particles/FireProjTrail.xml", 32);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.Spawn, "Content/Particles/Spawn.xml", 16);
            particleEffectManager.RegisterParticleEffect(ParticleEffectType.Explosion, "Content/Particles/Explosion.xml", 16);
            return particleEffectManager;
        }


        /// <summary>
        /// Unregisters the same nine types that CreateParticleEffectManager registers, so a type
        /// added or removed there should be matched here.
        /// </summary>
        public static void CloseParticleEffectManager(ParticleEffectManager particleEffectManager)
        {
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.MusterTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.FireTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.PlasmaTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.FuzzTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.FuzzProjTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.PlasmaProjTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.FireProjTrail);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.Explosion);
            particleEffectManager.UnregisterParticleEffect(ParticleEffectType.Spawn);
        }

        /// <summary>
        /// Wraps each axis at most once: a value below the minimum gains one world size and one
        /// above the maximum loses one. With extents -500..500 shifted by view X 400 to -100..900
        /// and size 1000, pos.X -300 becomes 700; a value more than a world size outside stays
        /// outside.
        /// </summary>
        public void ApplyExtentsCheap(ref Vector2 pos)
        {
            if (pos.X < mNormalisedExtents.X) pos.X += mNormalisedExtentsSize.X;
            else if (pos.X > mNormalisedExtents.Z) pos.X -= mNormalisedExtentsSize.X;
            if (pos.Y < mNormalisedExtents.Y) pos.Y += mNormalisedExtentsSize.Y;
            else if (pos.Y > mNormalisedExtents.W) pos.Y -= mNormalisedExtentsSize.Y;
        }


        /// <summary>
        /// World-to-screen mapping used by every normalised draw; it depends on the extents and
        /// offset cached by the last BeginDraw. With view position (400,300), scale 0.5 and half
        /// viewport (320,180), the offset is (120,30), so world (600,300) becomes (300,150) and
        /// then (420,180).
        /// </summary>
        public void NormalisePosition(ref Vector2 position)
        {
            ApplyExtentsCheap(ref position);
            position*= mParams.mViewScale; //scale client position to our screen scale
            position += mViewportOffset; 
            
        }

        /// <summary>
        /// Only scales and then subtracts the half viewport size, with no wrapping and no view
        /// position, so the result does not follow the camera.
        /// </summary>
        void NormaliseLite(ref Vector2 position) //centered version for nonscreen sim draws
        {
            position *= mParams.mViewScale; //scale client position to our screen scale
            position -= mParams.mHalfViewportSize;

        }


        // Helper drawing methods
        public void BeginDraw(BlendState blendMode, SpriteSortMode sortMode = SpriteSortMode.Deferred, bool clearPerformance = false)
        {
            // The sortMode argument is overwritten, so the batch always begins in Deferred mode
            // whatever the caller passes.
            sortMode = SpriteSortMode.Deferred;
            // With no world, the extents, size and offset keep whatever they held before (the
            // field defaults on first use), so normalised draws use stale or default values.
            if (mWorld != null)
            {
                 // Shifting the extents by the view position makes ApplyExtentsCheap wrap
                 // positions into a window that moves with the camera rather than into fixed world
                 // bounds.
                 mNormalisedExtents = mWorld.mExtents;
                 mNormalisedExtents.X += mParams.mViewPos.X;
                 mNormalisedExtents.Y += mParams.mViewPos.Y;
                 mNormalisedExtents.Z += mParams.mViewPos.X;
                 mNormalisedExtents.W += mParams.mViewPos.Y;
                 mNormalisedExtentsSize = mWorld.mExtentsSize;
                 // E.g. half viewport (320,180), view position (400,300) and scale 0.5 give
                 // (320-200, 180-150) = (120,30).
                 mViewportOffset = mParams.mHalfViewportSize - (mParams.mViewPos * mParams.mViewScale);
            }
            // Only an exact match with BlendState.AlphaBlend selects AlphaBlend; any other state,
            // including null, is recorded as Additive.
            if (blendMode == BlendState.AlphaBlend) mSpriteBlendMode = SpriteBlendMode.AlphaBlend;
            else mSpriteBlendMode = SpriteBlendMode.Additive;

            // Setting the viewport before Begin makes sprite coordinates relative to this
            // viewport, and gives the tiling loops' Viewport.Width and Height this viewport's
            // size.
            Game1.sInstance.GraphicsDevice.Viewport = mParams.mViewport;
            mSpriteBatch.Begin(sortMode, blendMode);
        }


        /// <summary>
        /// Ends the batch opened by BeginDraw, which draws the queued sprites; its parameters do
        /// not change what it does.
        /// </summary>
        public void EndDraw(GameTime gameTime, bool showPerformance = false, bool clear = false)
        {
            mSpriteBatch.End();
        }

        /// <summary>
        /// Covers the whole viewport with copies of the texture aligned to the normalised position.
        /// It first steps back by whole tiles until the start is at or before 0, then draws columns
        /// and rows until past the viewport edge. E.g. a 256-wide texture at scale 1 and view scale
        /// 0.5 gives 128-pixel tiles, so X 300 steps back to -84 and copies are drawn at -84, 44,
        /// 172 and onward. Texture size, scale and view scale must be positive, because every loop
        /// advances by the tile size.
        /// </summary>
        public void DrawTiled(Texture2D texture, Vector2 position, Color color, float scale, SpriteEffects spriteEffects)
        {
            color *= mParams.mAlpha;
            NormalisePosition(ref position);
            float TileScale = mParams.mViewScale * scale;
            Vector2 Size = new Vector2(texture.Width, texture.Height) * TileScale;
            while (position.X > 0) position.X -= Size.X;
            while (position.Y > 0) position.Y -= Size.Y;
            // Each column starts again from this row position after its inner loop has moved Y
            // past the bottom.
            float SaveY = position.Y;
            while (position.X < mSpriteBatch.GraphicsDevice.Viewport.Width)
            {
                while (position.Y < mSpriteBatch.GraphicsDevice.Viewport.Height)
                {
                    mSpriteBatch.Draw(texture, position, null, color, 0, new Vector2(0, 0), TileScale, spriteEffects, 1);
                    position.Y += Size.Y;
                }
                position.Y = SaveY;
                position.X += Size.X;
            }
        }

        /// <summary>
        /// Same tiling, but the scale argument is overwritten with 1 and the wrap is done by the
        /// world's own ApplyExtentsCheap on the position relative to the view, before scaling and
        /// centring; it reads mWorld directly, so a world must be set.
        /// </summary>
        public void DrawTiledOverview(Texture2D texture, Vector2 position, Color color, float scale)
        {
            scale = 1;
            color *= mParams.mAlpha;
            position -= mParams.mViewPos;
            mWorld.ApplyExtentsCheap(ref position);
            position *= mParams.mViewScale;
            position += mParams.mHalfViewportSize;
            float TileScale = mParams.mViewScale * scale;
            Vector2 Size = new Vector2(texture.Width, texture.Height) * TileScale;
            while (position.X > 0) position.X -= Size.X;
            while (position.Y > 0) position.Y -= Size.Y;
            float SaveY = position.Y;
            while (position.X < mSpriteBatch.GraphicsDevice.Viewport.Width)
            {
                while (position.Y < mSpriteBatch.GraphicsDevice.Viewport.Height)
                {
                    mSpriteBatch.Draw(texture, position, null, color, 0, new Vector2(0, 0), TileScale, SpriteEffects.None, 1);
                    position.Y += Size.Y;
                }
                position.Y = SaveY;
                position.X += Size.X;
            }
        }


        /// <summary>
        /// Draws in screen coordinates with no normalisation or view scaling; only the alpha is
        /// applied.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle rectangle, Color color) //nonscaled 2d draw (for texts, popups etc)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(texture, rectangle, color);
        }


        /// <summary>
        /// World-space draw: the position is normalised and the sprite scale is multiplied by the
        /// view scale, so size follows zoom as the position does.
        /// </summary>
        public void Draw(Texture2D texture,
                         Vector2 position,
                         Color color,
                         float scale)
        {
            color *= mParams.mAlpha;
            NormalisePosition(ref position);
            mSpriteBatch.Draw(texture, position, null, color, 0, Vector2.Zero, mParams.mViewScale * scale, SpriteEffects.None, 1);

        }

        /// <summary>
        /// Uses the centred NormaliseLite mapping, with no camera or wrap, and still multiplies the
        /// scale by the view scale.
        /// </summary>
        public void DrawLite(Texture2D texture,
                         Vector2 position,
                         Color color,
                         float scale)
        {
            color *= mParams.mAlpha;
            NormaliseLite(ref position);
            mSpriteBatch.Draw(texture, position, null, color, 0, Vector2.Zero, mParams.mViewScale * scale, SpriteEffects.None, 1);

        }


        /// <summary>
        /// Screen-space draw: the position and scale are used as given, only tinted by the alpha.
        /// </summary>
        public void DrawFixed(Texture2D texture,
               Vector2 position,
               Color color,
               float scale = 1.0f)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(texture, position, null, color, 0, new Vector2(0, 0), scale, SpriteEffects.None, 1);
        }

        public void DrawFixed(Texture2D texture,
               Vector2 position,
               Color color,
               float rotation,
               Vector2 origin,
               float scale)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(texture, position, null, color, rotation, origin, scale, SpriteEffects.None, 1);
        }

        /// <summary>
        /// Full world-space overload with a per-axis scale: both axes are multiplied by the view
        /// scale after the position is normalised.
        /// </summary>
        public void Draw(Texture2D texture,
                        Vector2 position,
                        Nullable<Rectangle> sourceRectangle,
                        Color color,
                        float rotation,
                        Vector2 origin,
                        Vector2 scale,
                        SpriteEffects effects,
                        float layerDepth)
        {
            color *= mParams.mAlpha;
            NormalisePosition(ref position);
            scale *= mParams.mViewScale;
            mSpriteBatch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);

        }


        /// <summary>
        /// The position is passed on as already in screen space, with no normalisation, but the
        /// scale is still multiplied by the view scale; the ref parameters pass the structs without
        /// copying them into the call.
        /// </summary>
        public void DrawQuick(Texture2D texture,
                       ref Vector2 position,
                       ref Nullable<Rectangle> sourceRectangle,
                       Color color,
                       float rotation,
                       ref Vector2 origin,
                       float scale,
                       SpriteEffects effects,
                       float layerDepth)
        {
            color *= mParams.mAlpha;
            scale *= mParams.mViewScale;
            mSpriteBatch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);

        }

        /// <summary>
        /// Same as the Vector2-scale overload but with one uniform scale.
        /// </summary>
        public void Draw(Texture2D texture,
                        Vector2 position,
                        Nullable<Rectangle> sourceRectangle,
                        Color color,
                        float rotation,
                        Vector2 origin,
                        float scale,
                        SpriteEffects effects,
                        float layerDepth)
        {
            color *= mParams.mAlpha;
            NormalisePosition(ref position);
            scale *= mParams.mViewScale;
            mSpriteBatch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);

        }

        /// <summary>
        /// Screen-space full overload: no normalisation and no view scaling.
        /// </summary>
        public void DrawFixed(Texture2D texture,
                       Vector2 position,
                       Nullable<Rectangle> sourceRectangle,
                       Color color,
                       float rotation,
                       Vector2 origin,
                       float scale,
                       SpriteEffects effects,
                       float layerDepth)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }


        /// <summary>
        /// Draws a source region into a screen rectangle, tinted by the alpha.
        /// </summary>
        public void DrawFixed(Texture2D texture,
                        Rectangle destinationRectangle,
                        Nullable<Rectangle> sourceRectangle,
                        Color color)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(texture, destinationRectangle, sourceRectangle, color);
        }

        /// <summary>
        /// Draws four 13-pixel strips centred on the edges (offset by -6), each 7 pixels longer
        /// than the edge; e.g. border (100,50,200,80) gives left (94,50,13,87), top (94,44,207,13),
        /// right (294,44,13,87) and bottom (100,124,207,13). Left takes the bottom end of its
        /// texture and bottom takes the right end, so each texture should be at least as long as
        /// its strip. The thickness argument does not affect the result.
        /// </summary>
        public void DrawBorder(Rectangle border, int thickness, Color color)
        {
            color *= mParams.mAlpha;
            Rectangle left = new Rectangle(border.X - 6, border.Y, 13, border.Height + 7);
            Rectangle leftSource = new Rectangle(0, mLeftTexture.Height - left.Height, 13,left.Height);
            Rectangle right = new Rectangle(border.X + border.Width - 6, border.Y - 6, 13, border.Height + 7);
            Rectangle rightSource = new Rectangle(0, 0, 13, right.Height);
            Rectangle top = new Rectangle(border.X - 6, border.Y - 6, border.Width + 7, 13);
            Rectangle topSource = new Rectangle(0, 0, top.Width, 13);
            Rectangle bottom = new Rectangle(border.X, border.Y + border.Height - 6, border.Width + 7, 13);
            Rectangle bottomSource = new Rectangle(mBottomTexture.Width - bottom.Width, 0, bottom.Width, 13);
            mSpriteBatch.Draw(mLeftTexture, left,leftSource, color);
            mSpriteBatch.Draw(mTopTexture, top, topSource, color);
            mSpriteBatch.Draw(mRightTexture, right, rightSource, color);
            mSpriteBatch.Draw(mBottomTexture, bottom, bottomSource, color);
        }

        /// <summary>
        /// A 13-pixel strip centred on startPos.Y and cut from the middle of the bottom texture;
        /// e.g. texture width 512 and length 200 give source X 156.
        /// </summary>
        public void DrawHorzLine(Vector2 startPos,int length, Color color)
        {
            color *= mParams.mAlpha;
            Rectangle pos = new Rectangle((int)startPos.X, (int)startPos.Y - 6, length, 13);
            Rectangle source = new Rectangle((mBottomTexture.Width-pos.Width)/2, 0, pos.Width, 13);
            mSpriteBatch.Draw(mBottomTexture, pos, source, color);
        }

        /// <summary>
        /// The strip's height is 52-2*offset, from Y-24+offset down to Y+28-offset, and its source
        /// is half the length wide starting at offset+64, stretched to fill; e.g. offset 4 gives
        /// height 44 from Y-20.
        /// </summary>
        public void DrawHorzLine(Vector2 startPos, int length,int offset, Color color)
        {
            color *= mParams.mAlpha;
            Rectangle pos = new Rectangle((int)startPos.X, (int)startPos.Y - 24+offset, length, 52-2*offset);
            Rectangle source = new Rectangle(offset+64, 0, pos.Width/2, 13);
            mSpriteBatch.Draw(mBottomTexture, pos, source, color);
        }


        /// <summary>
        /// The vertical counterpart: 13 pixels wide and centred on startPos.X, cut from the middle
        /// of the right border texture.
        /// </summary>
        public void DrawVertLine(Vector2 startPos, int length, Color color)
        {
            color *= mParams.mAlpha;
            Rectangle pos = new Rectangle((int)startPos.X - 6, (int)startPos.Y, 13, length);
            Rectangle source = new Rectangle(0, (mRightTexture.Height-pos.Height)/2, 13, pos.Height);
            mSpriteBatch.Draw(mRightTexture, pos, source, color);

        }

        /// <summary>
        /// Fills the rectangle in screen coordinates with the blank texture tinted by the colour.
        /// </summary>
        public void DrawRectangle(Rectangle rectangle, Color color)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.Draw(mBlankTexture, rectangle, color);
        }

        /// <summary>
        /// Covers the viewport in black without applying the viewport alpha; the cast to byte wraps
        /// values outside 0..255, so 300 becomes 44.
        /// </summary>
        public void FadeBackBufferToBlack(int alpha)
        {
            mSpriteBatch.Draw(mBlankTexture,
                              new Rectangle(0, 0, mParams.mViewport.Width, mParams.mViewport.Height),
                              new Color(0, 0, 0, (int)(byte)alpha));
        }

        /// <summary>
        /// Fills the viewport with the colour as given, not multiplied by the viewport alpha, at
        /// layer depth 0.
        /// </summary>
        public void FillBackBuffer(Color color)
        {
            mSpriteBatch.Draw(mBlankTexture,
                            new Rectangle(0, 0, mParams.mViewport.Width, mParams.mViewport.Height),
                            null,color, 0, Vector2.Zero, SpriteEffects.None, 0);


        }

        //Utility to draw text from the default font in the default location
        public void DrawString(string text, Vector2 pos, Color color, float scale)
        {
            // Screen-space text in the default font; the scale is used as given, not multiplied by
            // the view scale.
            color *= mParams.mAlpha;
            mSpriteBatch.DrawString(mFont, text, pos, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        //Utility to draw text from the default font in the default location
        public void DrawString(string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.DrawString(mFont, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }

        public void DrawString(SpriteFont font, string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.DrawString(font, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }



        //Utility to draw text from the default font in the default location with shadow
        public void DrawShadowString(string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            DrawShadowString(mFont, text, pos, color, scale, origin);
        }

        //Utility to draw text from the default font in the default location with shadow
        public void DrawShadowString(StringBuilder text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            DrawShadowString(mFont, text, pos, color, scale, origin);
        }


        /// <summary>
        /// Draws a black copy 2 pixels down and right, then the coloured text over it. The shadow's
        /// alpha comes from the viewport alpha alone (0.5 gives 127), not from the colour passed
        /// in.
        /// </summary>
        public void DrawShadowString(SpriteFont font, string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            color *= mParams.mAlpha;
            Color darkColor = new Color(0,0,0,(int)(byte)(mParams.mAlpha*255));
            float shadowOffset = 2;
            mSpriteBatch.DrawString(font, text, pos + new Vector2(shadowOffset, shadowOffset), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(font, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }


        /// <summary>
        /// Same two-pass shadow for a StringBuilder, passed straight to SpriteBatch.DrawString.
        /// </summary>
        public void DrawShadowString(SpriteFont font, StringBuilder text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            color *= mParams.mAlpha;
            Color darkColor = new Color(0, 0, 0, (int)(byte)(mParams.mAlpha * 255));
            int shadowOffset = 2;
            mSpriteBatch.DrawString(font, text, pos + new Vector2(shadowOffset, shadowOffset), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(font, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }





        //Utility to draw text from the default font in the default location with an outline
        public void DrawOutlineString(string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            // Nine passes: eight grey copies one pixel away in every direction, then the text
            // itself on top. The grey uses the faded colour's alpha, so the outline fades along
            // with the text.
            color *= mParams.mAlpha;
            Color darkColor = new Color(128, 128, 128, (int)color.A);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(-1, -1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(0, -1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(1, -1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(-1, 0), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(1, 0), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(-1, 1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(0, 1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos + new Vector2(1, 1), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(mFont, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }


        //Utility to draw text from the default font in the default location
        public void DrawString(string text, Vector2 pos, Color color)
        {
            // Default font, unscaled, with the alpha applied by the overload it forwards to.
            DrawString(mFont, text, pos, color);
        }

        public void DrawString(SpriteFont font, string text, Vector2 pos, Color color)
        {
            color *= mParams.mAlpha;
            mSpriteBatch.DrawString(font, text, pos, color);
        }

        /// <summary>
        /// The position is mapped from world to screen, but the glyph size does not follow the view
        /// scale.
        /// </summary>
        public void DrawStringNormalised(SpriteFont font, string text, Vector2 pos, Color color)
        {
            color *= mParams.mAlpha;
            NormalisePosition(ref pos);
            mSpriteBatch.DrawString(font, text, pos, color);
        }


        /// <summary>
        /// Normalises the position first, then draws a shadow at half the opacity of the other
        /// shadow methods (viewport alpha times 128); the scale is not multiplied by the view
        /// scale.
        /// </summary>
        public void DrawShadowStringNormalised(SpriteFont font, string text, Vector2 pos, Color color, float scale, Vector2 origin)
        {
            NormalisePosition(ref pos);
            color *= mParams.mAlpha;
            Color darkColor = new Color(0, 0, 0, (int)(byte)(mParams.mAlpha * 128));
            int shadowOffset = 2;
            mSpriteBatch.DrawString(font, text, pos + new Vector2(shadowOffset, shadowOffset), darkColor, 0, origin, scale, SpriteEffects.None, 0);
            mSpriteBatch.DrawString(font, text, pos, color, 0, origin, scale, SpriteEffects.None, 0);
        }



    }
}
