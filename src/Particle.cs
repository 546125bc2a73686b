/*
 * Steps one particle per call using fixed deltas that are not scaled by frame time, advancing its
 * velocity, position, rotation, scale and opacity together.
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class Particle : GameObject
    {
        public float mScale = 1.0f;
        public Color mColor = Color.White;
        public float mAlpha = 1.0f;
        public ParticleSystem mParticleSystem;
        public float mTimeRemaining;
        public Vector2 mVelocity;
        public Vector2 mAcceleration;
        public float mRotation;

        //This will update the physics of the particle, movement via acceleration, velocity etc
        public void Update(float rotationDelta, float scaleDelta, float opacityDelta)
        {
            this.mVelocity += this.mAcceleration;

            this.Position = this.mPosition + this.mVelocity;
            this.mRotation += rotationDelta;
            this.mScale += scaleDelta;
            // Scale is floored at zero, and the radius follows it at 32 units per unit of scale.
            if (this.mScale < 0.0f)
                this.mScale = 0.0f;
            this.mRadius = this.mScale * 32.0f;
            // Opacity delta is a fraction of full alpha: A of 200 with -0.1 gives 174.5, stored as
            // 174, and the clamp keeps the byte from wrapping.
            this.mColor.A = (byte)MathHelper.Clamp(this.mColor.A + (opacityDelta * 255.0f), 0f, 255.0f);
        }
    }
}
