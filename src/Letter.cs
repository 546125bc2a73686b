/*
 * Makes a character that holds a fixed letter shape. The constructor picks a list of slot offsets
 * for 'A', 'S', 'T', 'R', 'O', 'C', 'L', 'U' or 'E'. Initialize spawns one massless, trail-less
 * orbitron per offset and places it on its slot, while the letter's own animation is made fully
 * transparent. Each frame, Update steers the letter back toward its spawn point through a virtual
 * left stick. CalculateCharacterAttractionForce ties each own orbitron to its slot and pulls
 * nearby foreign orbitrons toward one slot. DrawQuick draws only the orbitrons, so the shape is
 * what shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    class Letter : Character
    {
        char mValue;
        /// <summary>
        /// The point Update steers the letter toward; it is set once from the spawn position and is
        /// not changed in this class.
        /// </summary>
        Vector2 mDesiredPosition;
        /// <summary>
        /// Offsets from mPosition, one per orbitron slot, with y in -48..48 and x in about -33..33.
        /// An orbitron's slot is its orbit index modulo the count, so the order of this list
        /// decides which orbitron sits where.
        /// </summary>
        List<Vector2> mShapePositions = new List<Vector2>(10);

        public Letter(World world, Vector2 position, char value)
            : base(world, null, position, null)
        {
            mAge = 99.9f;

            mValue = value;
            mDesiredPosition = position;


            // Only these nine characters fill the list. For any other value it stays empty, and
            // the modulo by its count in CreateOrbitrons and CalculateCharacterAttractionForce
            // would then throw a DivideByZeroException. Counts differ per letter: 10 for 'A', 7
            // for 'T', 12 for 'R' and 'E'. That count is also how many orbitrons the letter
            // spawns.
            if (value == 'A' )
            {
                mShapePositions.Add(new Vector2(0, 24));
                mShapePositions.Add(new Vector2(0, -48));

                mShapePositions.Add(new Vector2(13, -27));
                mShapePositions.Add(new Vector2(-13, -27));

                mShapePositions.Add(new Vector2(-20, -2));
                mShapePositions.Add(new Vector2(20, -2));

                mShapePositions.Add(new Vector2(-26, 23));
                mShapePositions.Add(new Vector2(26, 23));

                mShapePositions.Add(new Vector2(-32, 48));
                mShapePositions.Add(new Vector2(32, 48));
            }
            else if (value == 'S')
            {

                // After the centre slot (0, 0), every 'S' entry comes in a point-symmetric pair
                // (x, y) and (-x, -y).
                mShapePositions.Add(new Vector2(0, 0));

                mShapePositions.Add(new Vector2(-23, -8));
                mShapePositions.Add(new Vector2(23, 8));

               

                mShapePositions.Add(new Vector2(-32, -31));
                mShapePositions.Add(new Vector2(32, 31));

                mShapePositions.Add(new Vector2(-13, -47));
                mShapePositions.Add(new Vector2(13, 47));

                mShapePositions.Add(new Vector2(10, -47));
                mShapePositions.Add(new Vector2(-10, 47));


                mShapePositions.Add(new Vector2(33, -34));
                mShapePositions.Add(new Vector2(-33, 34));
            }
            else if (value == 'T')
            {

                mShapePositions.Add(new Vector2(33, -48));
                
                mShapePositions.Add(new Vector2(0, -24));
                mShapePositions.Add(new Vector2(11, -48));
                mShapePositions.Add(new Vector2(0, 0));
                mShapePositions.Add(new Vector2(-11, -48));
                mShapePositions.Add(new Vector2(0, 24));
                mShapePositions.Add(new Vector2(-33, -48));
                mShapePositions.Add(new Vector2(0, 48));
            }
            else if (value == 'R')
            {
                mShapePositions.Add(new Vector2(-9, -48));
                mShapePositions.Add(new Vector2(-33, -48));
                

                mShapePositions.Add(new Vector2(16, -44));
                mShapePositions.Add(new Vector2(-33, -24));

                mShapePositions.Add(new Vector2(25, -22));
                mShapePositions.Add(new Vector2(-33, 0));

                mShapePositions.Add(new Vector2(12, 0));
                mShapePositions.Add(new Vector2(-11, 0));

                mShapePositions.Add(new Vector2(-33, 24));
                mShapePositions.Add(new Vector2(25, 24));

                mShapePositions.Add(new Vector2(-33, 48));
                mShapePositions.Add(new Vector2(33, 48));
            } 
            else if (value == 'O')
            {
                mShapePositions.Add(new Vector2(0, -48));
                mShapePositions.Add(new Vector2(0, 48));
                
                mShapePositions.Add(new Vector2(33, -13));
                mShapePositions.Add(new Vector2(-33, 13));

                mShapePositions.Add(new Vector2(23, 35));
                mShapePositions.Add(new Vector2(-23, -35));

                mShapePositions.Add(new Vector2(33, 13));
                mShapePositions.Add(new Vector2(-33, -13));

                mShapePositions.Add(new Vector2(23, -35));
                mShapePositions.Add(new Vector2(-23, 35));
            }
            else if (value == 'C')
            {
                mShapePositions.Add(new Vector2(0, -48));
                mShapePositions.Add(new Vector2(0, 48));

                
                mShapePositions.Add(new Vector2(-33, 13));

                mShapePositions.Add(new Vector2(23, 35));
                mShapePositions.Add(new Vector2(-23, -35));

                mShapePositions.Add(new Vector2(-33, -13));

                mShapePositions.Add(new Vector2(23, -35));
                mShapePositions.Add(new Vector2(-23, 35));
            }
            else if (value == 'L')
            {
                mShapePositions.Add(new Vector2(-33, 48));
                mShapePositions.Add(new Vector2(-33, 24));

                mShapePositions.Add(new Vector2(-11, 48));
                mShapePositions.Add(new Vector2(-33, 0));

                mShapePositions.Add(new Vector2(11, 48));
                mShapePositions.Add(new Vector2(-33, -24));

                mShapePositions.Add(new Vector2(33, 48));
                mShapePositions.Add(new Vector2(-33, -48));
            }
            else if (value == 'U')
            {
                mShapePositions.Add(new Vector2(-13, 48));
                mShapePositions.Add(new Vector2(13, 48));
                

                mShapePositions.Add(new Vector2(-30, 24));
                mShapePositions.Add(new Vector2(30, 24));

                mShapePositions.Add(new Vector2(-33, -2));
                mShapePositions.Add(new Vector2(33, -2));

               

                mShapePositions.Add(new Vector2(-33, -23));
                mShapePositions.Add(new Vector2(33, -23));

                mShapePositions.Add(new Vector2(-33, -48));
                mShapePositions.Add(new Vector2(33, -48));
            }
            else if (value == 'E')
            {
                // 'E' repeats the eight 'L' offsets in the same order, then adds three top-bar
                // slots and one middle slot.
                mShapePositions.Add(new Vector2(-33, 48));
                mShapePositions.Add(new Vector2(-33, 24));

                mShapePositions.Add(new Vector2(-11, 48));
                mShapePositions.Add(new Vector2(-33, 0));

                mShapePositions.Add(new Vector2(11, 48));
                mShapePositions.Add(new Vector2(-33, -24));

                mShapePositions.Add(new Vector2(33, 48));
                mShapePositions.Add(new Vector2(-33, -48));
                
                mShapePositions.Add(new Vector2(-11, -48));
                mShapePositions.Add(new Vector2(-6, 0));

                mShapePositions.Add(new Vector2(11, -48));
                mShapePositions.Add(new Vector2(33, -48));
            }
       }

        /// <summary>
        /// CreateOrbitrons must run before the loop below so the orbitrons exist. The letter's
        /// animation still plays, but with alpha forced to 0 it is invisible.
        /// </summary>
        public override void Initialize()
        {
            CreateOrbitrons();

            PlayAnim(CharacterDB.sInstance.GetParams(mCharacterType).mAnimId, true, true, true);
            Color color = GetColor();
            color.A = 0;
            mAnimControl.Color = color;

            foreach (Orbitron orbitron in mOrbitrons)
            {
                // Every spawned orbitron gets zero mass, and any trail is stopped with true and
                // its reference dropped.
                orbitron.Mass = 0;

                if (orbitron.mTrailEffect != null)
                {
                    orbitron.mTrailEffect.Stop(true);
                    orbitron.mTrailEffect = null;
                }
            }
        }

        /// <summary>
        /// This list is never filled in this class, so GetOrbitrons always hands back an empty
        /// list.
        /// </summary>
        private List<Orbitron> mNullOrbitrons = new List<Orbitron>();

        public override Vector2 CalculateCharacterAttractionForce(Orbitron orbitron)
        {
            Vector2 force = Vector2.Zero;

            float index = orbitron.mOrbitIndex;

            // Own orbitrons keep their orbit index; any other orbitron is given an index from the
            // orbitron count.
            if (this != orbitron.GetParent())
            {
                // GetOrbitrons returns the empty list, so this is always 1. Every foreign orbitron
                // therefore aims at slot 1 % count, which for 'A' is offset (0, -48).
                index = GetOrbitrons().Count+1;
            }

            int shapeIndex = ((int)index) % mShapePositions.Count;

            Vector2 targetPosition = mPosition + mShapePositions[shapeIndex];

            Vector2 dir = mWorld.CalculateDir(ref targetPosition, orbitron);

            float length = dir.Length();
            dir.Normalize();

            float time = 1f;
            // Attraction falls off as 6000 / (length + 1); time is 1, so the divisions by it
            // change nothing. At length 99 this gives 60.
            Vector2 attractForce = (dir / (length + 1f)) * 6000f / time;

            const float k_tightness = 30f;
            // Spring term, opposite in sign to attractForce and growing at 30 per unit of
            // distance: 2970 at length 99.
            Vector2 repelForce = -dir * k_tightness * length / time;

            if (this == orbitron.GetParent())
            {
                // Own orbitrons feel only the spring, which ties each one to its slot as the
                // letter moves.
                force += repelForce;
            }
            else
            {
                const float k_range = 256;
                // Foreign orbitrons 256 or more units from the target get a zero force.
                if (length < k_range)
                {
                    force += attractForce;

                    if (orbitron.GetParent() == null)
                    {
                        // Orbitrons with no parent get four times the spring.
                        repelForce *= 4;
                    }

                    // The spring fades toward the range edge and is halved. At length 99 the
                    // factor is (1 - 99/256) * 0.5 ≈ 0.31, giving about 910, or about 3640 for a
                    // parentless orbitron.
                    force += repelForce * (1 - length / k_range) * .5f;
                }
            }

            return force;
        }

        public override List<Orbitron> GetOrbitrons()
        {
            return mNullOrbitrons;
        }

        /// <summary>
        /// Draws the orbitrons from last to first, so lower-index orbitrons end up over higher
        /// ones; the letter's own animation is not drawn here.
        /// </summary>
        public override void DrawQuick(ViewportRenderer renderer)
        {
            for (int index = mOrbitrons.Count - 1; index >= 0; --index)
            {
                Orbitron orbitron = mOrbitrons[index];
                orbitron.DrawQuick(renderer);
            }
        }

        /// <summary>
        /// Spawns one orbitron per shape offset through the base overload, then snaps each one to
        /// mPosition plus its slot offset so the shape is formed at once.
        /// </summary>
        public void CreateOrbitrons()
        {
            CreateOrbitrons(mShapePositions.Count, true);

            foreach (Orbitron orbitron in mOrbitrons)
            {
                int shapeIndex = orbitron.mOrbitIndex % mShapePositions.Count;
                Vector2 targetPosition = mPosition + mShapePositions[shapeIndex];
                orbitron.mPosition = targetPosition;
            }
        }

 


        /// <summary>
        /// Sets the left stick before base.Update runs. The offset is divided by mMaxVelocity and
        /// clamped to unit length. With mMaxVelocity 200, an offset of 100 gives a stick of 0.5,
        /// while an offset of 400 gives 2, which is normalized to 1.
        /// </summary>
        public override void Update(float dt)
        {
            Vector2 dir = -mWorld.CalculateDir(ref mDesiredPosition, this);

            dir /= mMaxVelocity;

            if (dir.LengthSquared() > 1f)
            {
                dir.Normalize();
            }

            mLeftStick.Vector2 = dir;

            base.Update(dt);
        }

    }
}
