/*
 * Holds an ordered list of background layers and forwards each frame's update to every layer,
 * while both draw passes forward only to layers whose blend mode matches the one requested, so a
 * caller draws each blend group in its own pass.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameProject1
{
    public class Background
    {
        /// <summary>
        /// Stays null until Layers is assigned, and Update and both draw methods read its Count, so
        /// it must be set before the first frame.
        /// </summary>
        private List<BackgroundLayer> mLayers;
        public List<BackgroundLayer> Layers { get { return mLayers; } set { mLayers = value;} }

        public Background()
        {
        }

        public void Update(GameTime gameTime)
        {
            for (int i = 0; i < mLayers.Count; ++i)
            {
                BackgroundLayer layer = mLayers[i];
                layer.Update(gameTime);
            }
        }

        public void Draw(float dt, ViewportRenderer renderer, SpriteBlendMode blendMode)
        {
            for (int i = 0; i < mLayers.Count; ++i)
            {
                BackgroundLayer layer = mLayers[i];
                if (layer.BlendMode == blendMode)
                {
                    layer.Draw(dt, renderer);
                }
            }
        }

        public void DrawOverview(float dt, ViewportRenderer renderer, SpriteBlendMode blendMode)
        {
            for (int i = 0; i < mLayers.Count; ++i)
            {
                BackgroundLayer layer = mLayers[i];
                if (layer.BlendMode == blendMode)
                {
                    layer.DrawOverview(dt, renderer);
                }
            }
        }
    }
}
