/*
 * Plays a multi-part sprite animation: Update advances a shared clock, and each AnimatedTexture of
 * the current animation turns it into a pose stored in its matching TextureFrame state. Each pose
 * is relative either to a root reference frame, set through the public properties, or to a parent
 * part's state. When the first part's state reports a time of zero or less, Update swaps in a
 * queued animation, loops or stops, while Play either starts an animation at once or queues it.
 * Collision spheres are gathered during each evaluation, and Draw and DrawQuick render the stored
 * states.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public class AnimationController
    {
        /// <summary>
        /// Position, Rotation, Scale and Color all read and write the root reference frame that
        /// parentless parts are posed against, so changes show at the next evaluation.
        /// </summary>
        public Vector2 Position
        {
            get
            {
                return this.mReferenceFrame.mPosition;
            }
            set
            {
                this.mReferenceFrame.mPosition = value;
            }
        }

        public float Rotation
        {
            get
            {
                return this.mReferenceFrame.mRotation;
            }

            set
            {
                this.mReferenceFrame.mRotation = value;
            }
        }

        public float Scale
        {
            get
            {
                return this.mReferenceFrame.mScale;
            }

            set
            {
                this.mReferenceFrame.mScale = value;
            }
        }

        public Color Color
        {
            get
            {
                return this.mReferenceFrame.mColor;
            }

            set
            {
                this.mReferenceFrame.mColor = value;
            }
        }
        private List<AnimatedTexture> mAnimatedTextures;

        /// <summary>
        /// Matched to mAnimatedTextures by index; it can hold more entries than there are textures
        /// because SetAnimatedTextures only grows it, and loops bounded by the texture count ignore
        /// the extras.
        /// </summary>
        private List<TextureFrame> mAnimatedTextureStates;

        private TextureFrame mReferenceFrame;

        private List<BoundingSphere> mCollisionSphereList = new List<BoundingSphere>();

        private float mAnimTime;

        private bool mLoop;

        private Quaternion mPositionRotation = Quaternion.Identity;

        /// <summary>
        /// NumAnimationID is used as the "no animation" value for both the current and the queued
        /// state.
        /// </summary>
        private AnimState mCurrentAnimState = new AnimState(AnimationID.NumAnimationID, true, true);
        private AnimState mPendingAnimState = new AnimState(AnimationID.NumAnimationID, true, true);

        private float mAnimSpeed;

        public struct AnimState
        {
            public AnimState(AnimationID id, bool loop, bool interupt)
            {
                this.mId = id;
                this.mLoop = loop;
                this.mInterupt = interupt;
            }

            public AnimationID mId;
            public bool mLoop;
            public bool mInterupt;
        }

        public AnimationController()
        {
            mAnimatedTextures = new List<AnimatedTexture>(2);
            mAnimatedTextureStates = new List<TextureFrame>(2);
            // The root frame starts at (100, 100), white, unrotated, at scale 1; no animation is
            // loaded until Play, so the texture list is empty and no part is evaluated or drawn.
            mReferenceFrame = new TextureFrame(0.0f, new Vector2(100.0f, 100.0f), null, Color.White, 0.0f, new Vector2(0.0f, 0.0f), 1.0f);
            mAnimTime = 0.0f;
            mAnimSpeed = 1.0f;
        }
        public void Initialize()
        {
            UpdateAnimatedTextures();
        }

        protected void LoadContent()
        {
        }

        public void UpdateAnimatedTextures()
        {
            mCollisionSphereList.Clear();

            for (int i = 0; i < mAnimatedTextures.Count; ++i)
            {
                AnimatedTexture animatedTexture = mAnimatedTextures[i];
                TextureFrame state = mAnimatedTextureStates[i];

                // Parentless parts are posed against the reference frame, and the others against
                // the state at mParentIndex, which this pass has already visited when the parent
                // is listed before the child. Every part gets the root colour and the position
                // rotation.
                if (animatedTexture.mParentIndex == -1)
                {
                    animatedTexture.GetAnimationFrameState(mAnimTime, ref state, mReferenceFrame, mReferenceFrame.mColor, mPositionRotation);

                    if (mAnimatedTextureStates[i].mCollisionSphere.HasValue)
                    {
                        mCollisionSphereList.Add(mAnimatedTextureStates[i].mCollisionSphere.Value);
                    }
                }
                else
                {
                    animatedTexture.GetAnimationFrameState(mAnimTime, ref state, mAnimatedTextureStates[animatedTexture.mParentIndex], mReferenceFrame.mColor, mPositionRotation);

                    if (mAnimatedTextureStates[i].mCollisionSphere.HasValue)
                    {
                        mCollisionSphereList.Add(mAnimatedTextureStates[i].mCollisionSphere.Value);
                    }
                }
            }
        }

        public void Update(float dt)
        {
            // Speed scales elapsed time: speed 2 with dt 0.016 advances the clock by 0.032, and
            // speed 0 holds it still.
            mAnimTime += mAnimSpeed * dt;

            UpdateAnimatedTextures();

            // Get parent animated texture state (index 0)
            if (mAnimatedTextures.Count >= 1)
            {
                // A queued animation takes priority over looping; with neither, the current id is
                // cleared so IsAnimPlaying reports false while the clock keeps running. A switch
                // or rewind only resets the clock here, so the new pose is first evaluated on the
                // next Update.
                if (mAnimatedTextureStates[0].mTime <= 0.0)
                {
                    if (mPendingAnimState.mId != AnimationID.NumAnimationID)
                    {
                        mCurrentAnimState = mPendingAnimState;
                        mPendingAnimState.mId = AnimationID.NumAnimationID;
                        SetAnimatedTextures(mCurrentAnimState.mId);
                        mLoop = mCurrentAnimState.mLoop;
                        mAnimTime = 0.0f;
                    }
                    else
                    {
                        if (mLoop)
                        {
                            mAnimTime = 0.0f;
                        }
                        else
                        {
                            mCurrentAnimState.mId = AnimationID.NumAnimationID;
                            mPendingAnimState.mId = AnimationID.NumAnimationID;
                        }
                    }
                }
            }
        }

        public virtual void Draw(ViewportRenderer renderer)
        {
            for (int i = 0; i < mAnimatedTextures.Count; ++i)
            {
                // Only parts whose blend mode matches the renderer's current one are drawn, so
                // each part appears on the pass for its own blend mode.
                if (mAnimatedTextures[i].BlendMode == renderer.mSpriteBlendMode)
                {
                    mAnimatedTextureStates[i].Draw(renderer);
                }
            }
        }

        public virtual void DrawQuick(ViewportRenderer renderer)
        {
            // The root position is normalised once and shared by every part, with no blend mode
            // filtering.
            Vector2 normalisePos = mReferenceFrame.mPosition;
            renderer.NormalisePosition(ref normalisePos);
            for (int i = 0; i < mAnimatedTextures.Count; ++i)
            {
                mAnimatedTextureStates[i].Draw(renderer, ref normalisePos);
            }
        }

        // Takes the animation's textures, with a state for each.
        void SetAnimatedTextures(AnimationID id)
        {
            mAnimatedTextures = AnimationDB.GetAnimatedTextures(id);
            for (int i = mAnimatedTextureStates.Count; i < mAnimatedTextures.Count; ++i)
            {
                mAnimatedTextureStates.Add(new TextureFrame());
            }
        }

        public void Play(AnimationID id, bool loop, bool interupt, bool randStart)
        {
            // With interupt the animation replaces the current one at once and drops any queued
            // one. Otherwise it overwrites the queued animation, which starts when Update next
            // sees the cycle end.
            if (interupt)
            {
                mCurrentAnimState.mId = id;
                mCurrentAnimState.mLoop = loop;
                mCurrentAnimState.mInterupt = interupt;

                mPendingAnimState.mId = AnimationID.NumAnimationID;

                SetAnimatedTextures(id);

                UpdateAnimatedTextures();

                if (randStart == true)
                {
                    // Picks a start time between zero and the last frame time of the first part;
                    // an empty part or frame list makes the index or Last() throw.
                    mAnimTime = RandomMath.RandomBetween(0.0f, mAnimatedTextures[0].Frames.Last().mTime);
                }
                else
                {
                    mAnimTime = 0.0f;
                }

                mLoop = loop;
            }
            else
            {
                mPendingAnimState.mId = id;
                mPendingAnimState.mLoop = loop;
                mPendingAnimState.mInterupt = interupt;
            }
        }

        public bool IsAnimPlaying(AnimationID id, bool includePending)
        {
            if (this.mCurrentAnimState.mId == id)
            {
                return true;
            }

            // With includePending a queued id also counts; passing NumAnimationID asks whether no
            // animation is current.
            if (includePending && this.mPendingAnimState.mId == id)
            {
                return true;
            }

            return false;
        }

        public void ClearPendingAnimation()
        {
            mPendingAnimState.mId = AnimationID.NumAnimationID;
        }

        public void SetAnimSpeed(float animSpeed)
        {
            mAnimSpeed = animSpeed;
        }

        public void SetPositionRotation(float rotation)
        {
            // Roll about the Z axis, in radians, passed to every part's evaluation.
            mPositionRotation = Quaternion.CreateFromYawPitchRoll(0.0f, 0.0f, rotation);
        }

        public List<BoundingSphere> GetCollisionSpheres()
        {
            // Returns the live list, which the next evaluation clears and refills, so callers
            // wanting to keep spheres must copy them.
            return this.mCollisionSphereList;
        }
    }
}
