/*
 * Holds per-viewport rendering settings: the viewport and its half size, the view position and
 * scale, alpha, clear colour and viewport count. The half size is derived from the viewport
 * whenever one is set, either through the constructor or through the write-only Viewport property.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;


using GameProject1;

namespace GameProject1
{
    public struct ViewportRendererParams
    {
        public float            mAlpha;
        public Vector2          mViewPos;
        public float            mViewScale;
        public Vector2          mHalfViewportSize;
        public Viewport         mViewport;
        public Color            mClearColor;
        public int              mNumViewports;
        /// <summary>
        /// Write-only; setting it also recomputes mHalfViewportSize, so the two fields stay
        /// consistent.
        /// </summary>
        public Viewport Viewport 
        { 
            set
            {
                mViewport = value;
                // Uses integer division before conversion, so a width of 1279 gives 639, not
                // 639.5.
                mHalfViewportSize = new Vector2(mViewport.Width / 2, mViewport.Height / 2);
            }
        }

        public ViewportRendererParams( Viewport viewport, float alpha, Vector2 viewPos, float viewScale, int numViewports )
        {
            mViewport = viewport;
            mHalfViewportSize = new Vector2(mViewport.Width / 2, mViewport.Height / 2);
            
            mAlpha = alpha;
            mViewPos = viewPos;
            mViewScale = viewScale;
            mNumViewports = numViewports;
            // The clear colour starts as black, since the constructor has no parameter for it.
            mClearColor = Color.Black;
        }
    }
}
