/*
 * Extends Player with what a player on this machine needs: a main and a radar viewport renderer
 * with their parameters, overview and name-alpha settings, a view position and an audio listener.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    public class LocalPlayer : Player
    {
        public const int LocalPlayerLimit = 4;
        public ViewportRendererParams mRenderParams;
        public ViewportRenderer mRenderer;
        public ViewportRenderer mRadarRenderer;
        public ViewportRendererParams mRadarRenderParams;
        public bool mOverview;
        public byte mNamesAlpha;
        public Vector2 mViewPos = Vector2.Zero;

        AudioListener mAudioListener = new AudioListener();
        public AudioListener AudioListener { get { return mAudioListener; } }

        /// <summary>
        /// Only the main renderer is set here, so the radar renderer and both parameter sets stay
        /// null until assigned.
        /// </summary>
        public LocalPlayer(ViewportRenderer renderer, PlayerData playerData, byte uniqueId)
            : base(playerData, uniqueId, true)
        {
            mRenderer = renderer;
        }

        public void SetViewPos(Vector2 viewPos)
        {
            mViewPos = viewPos;
        }
    }
}
