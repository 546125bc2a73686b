/*
 * Interpolates a sprite's drawing state between timed keyframes stored as TextureFrame values.
 * GetKeyFramedState finds the two keyframes around a time and blends them. GetAnimationFrameState
 * builds on that result: it scales, rotates and offsets it relative to a parent frame and tints it
 * toward a given color. Both methods are virtual, so derived animators can choose which fields
 * vary over time while still using the parent composition.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion
namespace GameProject1
{
    /// <summary>
    /// Sprite animator
    /// </summary>
    public class AnimatedTexture
    {
        #region Properties
        public string mName;
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public int mType;
        public int Type
        {
            get { return mType; }
            set { mType = value; }
        }

        public int mParentIndex = -1;
        public int ParentIndex
        {
            get { return mParentIndex; }
            set { mParentIndex = value; }
        }

        public SpriteBlendMode mBlendMode;
        public SpriteBlendMode BlendMode
        {
            get { return mBlendMode; }
            set { mBlendMode = value; }
        }

        /// <summary>
        /// Weight of the caller's color in GetAnimationFrameState's tint: the default 1 replaces
        /// the keyframe color entirely, 0 keeps the keyframe color.
        /// </summary>
        public float mColorLerpVal = 1.0f;
        public float ColorLerpVal
        {
            get { return mColorLerpVal; }
            set { mColorLerpVal = value; }
        }

        public List<TextureFrame> mFrames = new List<TextureFrame>();
        public List<TextureFrame> Frames
        {
            get { return mFrames; }
        }
        #endregion

        public AnimatedTexture()
        {
        }

        public AnimatedTexture(string name, int parentIndex)
        {
            mName = name;
            mFrames = new List<TextureFrame>();
            mParentIndex = parentIndex;
        }

        public AnimatedTexture(AnimatedTexture animatedTexture)
        {
            mName = animatedTexture.mName;
            // The list is shared by reference, not copied, so frames added through either animator
            // appear in both; mType is not carried over.
            mFrames = animatedTexture.mFrames;
            mParentIndex = animatedTexture.mParentIndex;
            mBlendMode = animatedTexture.mBlendMode;
            mColorLerpVal = animatedTexture.mColorLerpVal;
        }

        public void Add(TextureFrame frame)
        {
            mFrames.Add(frame);
        }

        public virtual void GetAnimationFrameState(float animTime, ref TextureFrame resultState,
            TextureFrame parentState, Microsoft.Xna.Framework.Color color, Quaternion posRotation)
        {
            GetKeyFramedState(animTime, ref resultState);
            if (resultState.mCollisionSphere.HasValue)
            {
                BoundingSphere sphere = resultState.mCollisionSphere.Value;
                // The collision radius is scaled by the local keyframe scale only, before the
                // parent scale is folded in below.
                sphere.Radius = sphere.Radius * resultState.mScale;
                resultState.mCollisionSphere = sphere;
            }
            resultState.mScale *= parentState.mScale;
            // The local offset is scaled by the combined scale and rotated before the parent
            // position is added; e.g. offset (10,0), local scale 2, parent scale 1.5 and no
            // rotation place the sprite 30 units right of the parent.
            resultState.mPosition = parentState.mPosition + Vector2.Transform(resultState.mPosition * resultState.mScale, posRotation);
            resultState.mColor = Microsoft.Xna.Framework.Color.Lerp(resultState.mColor, color, this.mColorLerpVal);
            // Time left until the last keyframe, negative once animTime passes it.
            resultState.mTime = mFrames[mFrames.Count - 1].mTime - animTime;
        }

        // How far animTime lies from state1 to state2; a pair at the same time gives 1.
        protected static float KeyFrameLerp(float animTime, TextureFrame state1, TextureFrame state2)
        {
            return state2.mTime > state1.mTime ? (animTime - state1.mTime) / (state2.mTime - state1.mTime) : 1.0f;
        }

        public virtual void GetKeyFramedState(float animTime, ref TextureFrame resultState)
        {
            // With frames in ascending time order, the loop leaves state1 at the last keyframe
            // strictly before animTime (or the first frame) and state2 at the first one at or
            // after it; e.g. keys 0, 1, 2 with animTime 1.5 pick 1 and 2 for a blend of 0.5.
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
                // Capping at 1 holds the later keyframe instead of extrapolating; animTime 3 with
                // keys 0, 1, 2 picks 2 and 2, which KeyFrameLerp already maps to 1.
                lerpVal = Math.Min(lerpVal, 1.0f);
                resultState.Lerp(state1, state2, lerpVal);
                // The collision sphere always comes from the first keyframe rather than being
                // blended.
                resultState.mCollisionSphere = mFrames[0].mCollisionSphere;
            }
        }
    }
}
