/*
 * Draws a background level behind other screens. The constructor builds a World of the Background
 * creation type and a ViewportRenderer over a fixed 1280x720 viewport. Each frame, Draw runs the
 * world's PreDraw and Draw between the renderer's BeginDraw and EndDraw. IsVisible shows the
 * screen only while gameplay is not active, the overview is on, or the game is over.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace GameProject1
{
    public class BackgroundScreen : GameScreen, IDisposable
    {
        World mWorld;
        ViewportRendererParams mWorldRenderParams;
        ViewportRenderer mWorldRenderer;
        
        public override bool IsVisible()
        {
            // True if any one of three conditions holds: the gameplay screen is in any state other
            // than Active, the overview flag is set, or the game mode reports game over.
            return Game1.sInstance.GameState.mGameplayScreen.ScreenState != ScreenState.Active
                || Game1.sInstance.GameState.Overview
                || Game1.sInstance.GameState.GameMode.mGameOver;
        }

        public BackgroundScreen()
        {
            // Zero transition times make the screen appear and disappear at once, with no fade.
            this.TransitionOnTime = TimeSpan.Zero;
            this.TransitionOffTime = TimeSpan.Zero;

            // mWorld is passed by ref so CreateLevel can fill this field.
            World.CreateLevel(ref mWorld, Game1.sInstance, -2, World.WorldCreationType.Background, true);

            Viewport viewport = new Viewport();
            viewport.Height = 720;
            viewport.Width = 1280;
            viewport.X = 0;
            viewport.Y = 0;

            mWorldRenderParams = new ViewportRendererParams(viewport, 1.0f, new Vector2(600.0f, 330.0f), 1.0f, 1);

            mWorldRenderer = new ViewportRenderer(mWorld, Game1.sInstance, mWorldRenderParams, null);
        }


        public override void ExitScreen()
        {
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Always passes false for coveredByOtherScreen, so the base update is told this screen
            // is uncovered whatever lies above it.
            base.Update(gameTime, otherScreenHasFocus, false);
        }

        public override void Draw(GameTime gameTime)
        {
            mWorldRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);

            // PreDraw runs before Draw on every frame, and both run inside the renderer's
            // Begin/End pair.
            mWorld.PreDraw(gameTime);
            mWorld.Draw(gameTime, mWorldRenderer, SpriteBlendMode.AlphaBlend);

            mWorldRenderer.EndDraw(gameTime, false, false);
        }

        ~BackgroundScreen()
        {
                Dispose(false);
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no resources to release; the finalizer and the public Dispose both end here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
