/*
 * Shows a popup with a message over a darkened screen until an IAsyncResult completes. The caller
 * constructs the screen and then calls EnterScreen with the message and the pending result. Each
 * Update polls IsCompleted. Once it is true, the screen clears its stored result, starts exiting
 * and raises OperationCompleted with that result, so the handler can call the matching End method.
 * Draw uses its own renderer built over the full default viewport, so the popup covers the whole
 * screen and not one player's split.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace GameProject1
{
    /// <summary>
    /// A popup that shows a message while a network operation runs, then raises
    /// OperationCompleted and goes away.
    /// </summary>
    public class NetworkBusyScreen : GameScreen
    {
        string mMessage = "";
        /// <summary>
        /// This is null until EnterScreen and again once completion has been reported, so
        /// OperationCompleted fires once per EnterScreen.
        /// </summary>
        IAsyncResult mAsyncResult;

        ViewportRendererParams mRenderParams;
        ViewportRenderer mRenderer;
        Color mMessageColor = new Color(255, 223, 160, 255);

        public event EventHandler<OperationCompletedEventArgs> OperationCompleted;

        public NetworkBusyScreen()
        {
            IsPopup = true;
            TransitionOnTime = TimeSpan.FromSeconds(0.25);
            TransitionOffTime = TimeSpan.FromSeconds(0.25);

            Viewport viewport = new Viewport();
            viewport.X = 0;
            viewport.Y = 0;
            viewport.Width = Game1.sInstance.mDefaultViewport.Width;
            viewport.Height = Game1.sInstance.mDefaultViewport.Height;

            mRenderParams = new ViewportRendererParams(viewport, 1.0f, Vector2.Zero, 1.0f, 1);
            mRenderer = new ViewportRenderer(null, Game1.sInstance, mRenderParams, null);
        }

        /// <summary>
        /// Shows message until asyncResult completes.
        /// </summary>
        public void EnterScreen(string message, IAsyncResult asyncResult)
        {
            mMessage = message;
            mAsyncResult = asyncResult;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (mAsyncResult != null && mAsyncResult.IsCompleted)
            {
                // Leave first: a handler may start another operation on this screen.
                IAsyncResult asyncResult = mAsyncResult;
                mAsyncResult = null;
                ExitScreen();

                if (OperationCompleted != null)
                    OperationCompleted(this, new OperationCompletedEventArgs(asyncResult));
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // Dividing by 255 turns TransitionAlpha into the 0..1 alpha the renderer params take.
            mRenderer.mParams.mAlpha = TransitionAlpha / 255f;
            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
            // The backdrop darkens to two thirds of the transition alpha in integer arithmetic, so
            // 255 gives 170 and the screen beneath stays faintly visible.
            mRenderer.FadeBackBufferToBlack(TransitionAlpha * 2 / 3);

            Vector2 center = mRenderParams.mHalfViewportSize;
            Vector2 size = mRenderer.Font.MeasureString(mMessage);

            // The box is centred on the viewport with 16 pixels of padding on each side. A 200×20
            // message at centre (640,360) gives a rectangle at (524,334) sized 232×52.
            Rectangle backgroundRect = new Rectangle((int)(center.X - size.X / 2) - 16, (int)(center.Y - size.Y / 2) - 16, (int)size.X + 32, (int)size.Y + 32);
            mRenderer.DrawRectangle(backgroundRect, new Color(0, 0, 0, 232));
            mRenderer.DrawBorder(backgroundRect, 1, Color.White);
            // An origin of size/2 centres the text on the same point as the box.
            mRenderer.DrawShadowString(mMessage, center, mMessageColor, 1.0f, size / 2);

            mRenderer.EndDraw(gameTime, false, false);
        }
    }
}
