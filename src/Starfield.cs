/*
 * Generates a seeded field of stars in twenty parallax layers across the world extents and draws
 * them around the camera. Reset fills every layer from one seeded Random, so the same seed and
 * unchanged extents reproduce the same field. Its arrays are allocated on the first call and
 * reused afterwards. Draw wraps each star relative to the view position and pulls it toward the
 * view by its layer's movement factor. DrawOverview draws only the first four layers, wrapped but
 * without parallax. The static tables are all indexed by layer, and each holds twenty entries.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public class Starfield : IDisposable
    {
        const int numberOfLayers = 20;
        /// <summary>
        /// Stars per layer: 8 in each of the first four, 12 in each of the next fourteen and 16 in
        /// each of the last two, 232 in all.
        /// </summary>
        static readonly int[] numberOfStars = new int[] { 8, 8, 8, 8, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 16, 16 };
        /// <summary>
        /// Multiplied into each star's colour in Reset, so later layers come out dimmer, down to
        /// 0.4 for the last.
        /// </summary>
        static readonly float[] layerAlpha = new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 0.95f, 0.9f, 0.85f, 0.8f, 0.75f, 0.7f, 0.65f, 0.6f, 0.55f, 0.5f, 0.45f, 0.4f };
        /// <summary>
        /// The fraction of a star's offset from the view that is kept when drawn; layer 0 keeps 0.9
        /// and the last layer keeps 0.3125.
        /// </summary>
        static readonly float[] movementFactors = new float[] { 0.9f, 0.85f, 0.8f, 0.76f, 0.72f, 0.68f, 0.64f, 0.58f, 0.53f, 0.48f, 0.455f, 0.430f, 0.410f, 0.390f, 0.370f, 0.35f, 0.3375f, 0.325f, 0.31875f, 0.3125f };
        /// <summary>
        /// Each entry holds a minimum and a maximum size for that layer, interpolated per star in
        /// Reset.
        /// </summary>
        static readonly Vector2[] starSize = new Vector2[] { 
            new Vector2(0.75f, 1f),new Vector2(0.65f, 1f),new Vector2(0.60f, 0.95f),new Vector2(0.60f, 0.95f),new Vector2(0.55f, 0.9f),
            new Vector2(0.55f, 0.9f),new Vector2(0.50f, 0.85f),new Vector2(0.50f, 0.85f) ,new Vector2(0.45f, 0.80f),new Vector2(0.45f, 0.80f),
            
            new Vector2(0.30f, 0.5f),new Vector2(0.30f, 0.5f),new Vector2(0.275f, 0.475f),new Vector2(0.275f, 0.475f),
            new Vector2(0.25f, 0.45f),new Vector2(0.25f, 0.45f), new Vector2(0.225f, 0.425f), new Vector2(0.2125f, 0.4125f), new Vector2(0.20f, 0.4f),
            new Vector2(0.15f, 0.35f)
        };

        static readonly string[] starTextureNames = new string[] {
            "Textures\\Background\\StarLarge","Textures\\Background\\StarLarge","Textures\\Background\\StarLarge",
            "Textures\\Background\\StarLarge","Textures\\Background\\StarLarge","Textures\\Background\\StarLarge",
            "Textures\\Background\\StarMedium","Textures\\Background\\StarMedium","Textures\\Background\\StarMedium",
            "Textures\\Background\\StarMedium","Textures\\Background\\StarMedium","Textures\\Background\\StarMedium",
            "Textures\\Background\\StarMedium","Textures\\Background\\StarMedium",
            "Textures\\Background\\StarSmall","Textures\\Background\\StarSmall","Textures\\Background\\StarSmall", "Textures\\Background\\StarSmall",
            "Textures\\Background\\StarSmall","Textures\\Background\\StarSmall"};

        struct Star
        {
            public Vector2 mPosition;
            public Color mColor;
            public float mSize;
        }

        Star[][] stars;
        Texture2D[] starTextures;
        private World mWorld;

        public Starfield(World world, int seed)
        {
            mWorld = world;
            Reset(seed);
        }

        public void Reset(int seed)
        {
            Random random = new Random(seed);
            Vector4 ex = mWorld.GetExtents();
            Vector2 exSize = mWorld.GetExtentsSize();

            // The jagged arrays are built only once; later calls overwrite the existing stars in
            // place, which relies on numberOfStars staying fixed.
            if (starTextures == null)
            {
                stars = new Star[numberOfLayers][];
                starTextures = new Texture2D[numberOfLayers];

                for (int cntr = 0; cntr < numberOfLayers; cntr++)
                    stars[cntr] = new Star[numberOfStars[cntr]];
            }

            for (int cntr = 0; cntr < numberOfLayers; cntr++)
            {
                // Textures are looked up again on every Reset.
                starTextures[cntr] = AnimationDB.AddTexture(starTextureNames[cntr]);

                for (int index = 0; index < stars[cntr].Length; index++)
                {
                    // Positions are uniform over the extents, with ex.X and ex.Y as the minimum
                    // corner and exSize as the span.
                    stars[cntr][index].mPosition = new Vector2(
                          (float)((ex.X + random.NextDouble() * exSize.X)),
                          (float)((ex.Y + random.NextDouble() * exSize.Y)));

                    stars[cntr][index].mSize = MathHelper.Lerp(starSize[cntr].X, starSize[cntr].Y, (float)random.NextDouble());
                    

                    Color col1 = new Color(225, 225, 255);
                    Color col2 = new Color(192, 255, 255);

                    Color col3 = new Color(255, 255, 192);
                    Color col4 = new Color(255, 225, 225);

                    float weight = (float)random.NextDouble();

                    // Picks one of three neighbouring colour pairs and blends along it, so each
                    // star lands somewhere on the chain col1, col2, col3, col4.
                    int which = random.Next(3);
                    stars[cntr][index].mColor = which == 0 ? Color.Lerp(col1, col2, weight) :
                        which == 1 ? Color.Lerp(col2, col3, weight) : Color.Lerp(col3, col4, weight);

                    // Scaling a Color by a float multiplies every channel, alpha included.
                    stars[cntr][index].mColor *= layerAlpha[cntr];
                }
            }
        }

        public void Draw(ViewportRenderer renderer)
        {
            Vector2 pos;

            int layerCount = stars.Length;
            for (int plane = 0; plane < layerCount; plane++)
            {
                /* Wrap each star around the view, then apply the parallax effect,
                 * which is centred on the camera position:
                 * position = wrap(position)
                 * position = viewPos + (position - viewPos) * movementFactor
                 */
                for (int index = 0; index < stars[plane].Length; index++)
                {
                    // Wrap first, then apply parallax: with view (100, 0), a wrapped star at (200,
                    // 0) and factor 0.5, the star is drawn at (150, 0).
                    pos = mWorld.ApplyExtents(stars[plane][index].mPosition, ref renderer.mParams.mViewPos);
                    Vector2 diff = pos - renderer.mParams.mViewPos;
                    pos = renderer.mParams.mViewPos + (diff * movementFactors[plane]);
                    renderer.Draw(starTextures[plane], pos, stars[plane][index].mColor, stars[plane][index].mSize);
                }
            }
            
        }

        public void DrawOverview(ViewportRenderer renderer)
        {
            Vector2 pos;
            // Only the first four layers are drawn here, without the movement factors.
            int layerCount = 4;
            for (int plane = 0; plane < layerCount; plane++)
            {
                for (int index = 0; index < stars[plane].Length; index++)
                {
                    pos = mWorld.ApplyExtents(stars[plane][index].mPosition, ref renderer.mParams.mViewPos);
                    renderer.Draw(starTextures[plane], pos, stars[plane][index].mColor, stars[plane][index].mSize);
                }
            }
        }

        /// <summary>
        /// The finalizer and Dispose both route to Dispose(bool); Dispose also suppresses
        /// finalization, so the finalizer does not run afterwards.
        /// </summary>
        ~Starfield()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

    }
}
