/*
 * Animator for a sprite that does not change over time: animTime is ignored and the result is
 * built from the first keyframe alone, placed relative to the parent frame. Unlike the base
 * composition, it also adds the parent's rotation, moves the collision sphere to the final
 * position and scales alpha by the tint color's alpha.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace GameProject1
{
    public class AnimatedTextureStatic : AnimatedTexture
    {
        #region Methods
        public AnimatedTextureStatic()
            : base()
        {
        }

        public AnimatedTextureStatic(AnimatedTexture animatedTexture)
            : base(animatedTexture)
        {
        }

        public override void GetAnimationFrameState(float animTime, ref TextureFrame resultState,
            TextureFrame parentState, Microsoft.Xna.Framework.Color color, Quaternion posRotation)
        {
            resultState.mTexture = mFrames[0].mTexture;
            resultState.mSourceRectangle = mFrames[0].mSourceRectangle;
            resultState.mOrigin = mFrames[0].mOrigin;
            resultState.mScale = mFrames[0].mScale * parentState.mScale;
            resultState.mPosition= parentState.mPosition + Vector2.Transform(mFrames[0].mPosition * resultState.mScale, posRotation);
            resultState.mCollisionSphere = mFrames[0].mCollisionSphere;
            if (resultState.mCollisionSphere.HasValue)
            {
                BoundingSphere sphere = resultState.mCollisionSphere.Value;
                // The sphere is shifted to the placed position in X and Y, while its radius grows
                // by the frame's own scale only, not the parent's.
                sphere.Center = sphere.Center + new Vector3(resultState.mPosition.X, resultState.mPosition.Y, 0.0f);
                sphere.Radius = sphere.Radius * mFrames[0].mScale;
                resultState.mCollisionSphere = sphere;
            }
            resultState.mRotation = mFrames[0].mRotation + parentState.mRotation;
            resultState.mColor = Microsoft.Xna.Framework.Color.Lerp(mFrames[0].mColor, color, this.mColorLerpVal);
            // Multiplies the blended alpha by the tint's alpha over 255; e.g. blended alpha 200
            // and tint alpha 128 give 200*128/255 ≈ 100.4, truncated to 100.
            resultState.mColor.A = (byte)((255.0f * resultState.mColor.A / 255.0f) * color.A / 255.0f);
            resultState.mTime = 1.0f;
        }
        #endregion
    }
}
