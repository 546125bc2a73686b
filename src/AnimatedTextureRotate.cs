/*
 * Keyframe animator that varies only rotation. The result is copied from the first keyframe
 * through CloneFrom, and then its rotation is blended between the keyframes around animTime. The
 * blend is capped at 1, so the rotation stops at the later keyframe.
 */
using System;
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
    public class AnimatedTextureRotate : AnimatedTexture
    {
        #region Methods
        public AnimatedTextureRotate()
            : base()
        {
        }

        public AnimatedTextureRotate(AnimatedTexture animatedTexture)
            : base(animatedTexture)
        {
        }

        public override void GetKeyFramedState(float animTime, ref TextureFrame resultState)
        {
            TextureFrame state1 = mFrames[0];
            TextureFrame state2 = mFrames[mFrames.Count - 1];
            foreach (var frame in mFrames)
            {
                if (frame.mTime > state1.mTime)
                {
                    if (frame.mTime < animTime)
                        state1 = frame;
                    else if (frame.mTime < state2.mTime)
                        state2 = frame;
                }
            }
            {
                float lerpVal = KeyFrameLerp(animTime, state1, state2);
                lerpVal = Math.Min(lerpVal, 1.0f);
                resultState.CloneFrom(mFrames[0]);
                // MathHelper.Lerp blends the raw stored values, so e.g. rotations 0 and 2 at a
                // blend of 0.25 give 0.5.
                resultState.mRotation = MathHelper.Lerp(state1.mRotation, state2.mRotation, lerpVal);
            }
        }
        #endregion
    }
}
