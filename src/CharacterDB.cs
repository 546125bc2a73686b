/*
 * Holds game-wide tuning tables: per-character stats with firing settings, and a colour ramp per
 * team. CharacterDB.Init must run before sInstance is used. GetParams uses a CharacterType value
 * as a list index, and GetColor and GetMaxColorIndex use a TeamEnum value as an array index.
 * ColorInterpolator turns a float key into a colour by finding the entries on either side of it
 * and blending them linearly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    class CharacterParams
    {
        public AnimationID mAnimId;
        public AnimationID mOrbitronAnimId;
        public FireParams mFireParams;
        public float mMaxHealth = 1.0f;
        public float mRegenerationRate = .1f;
        public float mMaxVelocity = 800.0f;

        public CharacterParams(AnimationID animId, AnimationID orbitronAnimId, FireParams fireParams, float maxHealth, float regenerationRate, float maxVelocity)
        {
            mAnimId = animId;
            mOrbitronAnimId = orbitronAnimId;
            mFireParams = fireParams;
            mMaxHealth = maxHealth;
            mRegenerationRate = regenerationRate;
            mMaxVelocity = maxVelocity;
        }
    }

    /// <summary>
    /// This class represents a series of colors that will be interpolated from to
    /// to represent team colors for projectiles/ships/etc as they overcharge
    /// </summary>
    public class ColorInterpolator
    {
        public class ColorEntry
        {
            public float mLerpKey;
            public Color mColor;
            public ColorEntry(float lerpKey, Color color)
            {
                mLerpKey = lerpKey;
                mColor = color;
            }
        }

        List<ColorEntry> mColorEntries = new List<ColorEntry>();

        public void AddColor(float lerpKey, Color color)
        {
            mColorEntries.Add(new ColorEntry(lerpKey, color));
        }

        public float GetLastLerpKey()
        {
            // Reads the last entry, so this throws if no colours were added; the constructor below
            // ends each ramp at 24.
            return mColorEntries[mColorEntries.Count - 1].mLerpKey;
        }

        public Color GetColor(float lerpVal)
        {
            // Starting with the first and last entries assumes colours were added in ascending key
            // order.
            ColorEntry low = mColorEntries[0];
            ColorEntry high = mColorEntries[mColorEntries.Count - 1];

            // Wraps the key around the last key, so with a last key of 24 an input of 30 becomes
            // 6.
            lerpVal = lerpVal % high.mLerpKey;

            // After the loop, low holds the largest key not above lerpVal and high holds the
            // smallest key above it. For example, with the Neutral keys 0, 4, ..., 24 and lerpVal
            // 10, low becomes 8 and high becomes 12.
            foreach (ColorEntry entry in mColorEntries)
            {
                if (entry.mLerpKey > low.mLerpKey)
                {
                    if (entry.mLerpKey <= lerpVal)
                    {
                        low = entry;
                    }
                    if (entry.mLerpKey < high.mLerpKey && entry.mLerpKey > lerpVal)
                    {
                        high = entry;
                    }
                }
            }

            {
                // Continuing the example, t = (10 - 8) / (12 - 8) = 0.5, halfway between the two
                // colours.
                float t = (lerpVal - low.mLerpKey) / (high.mLerpKey - low.mLerpKey);
                t = Math.Min(t, 1.0f);
                return Color.Lerp(low.mColor, high.mColor, t);
            }
        }

    }

    class CharacterDB
    {
        public static CharacterDB sInstance;

        public Color GetColor(TeamEnum team, float colorIndex)
        {
            return mTeamColors[(int)team].GetColor(colorIndex);
        }

        public float GetMaxColorIndex(TeamEnum team)
        {
            return mTeamColors[(int)team].GetLastLerpKey();
        }

        public List<CharacterParams> mCharacterParams = new List<CharacterParams>();
        /// <summary>
        /// There are three slots, one per team, and each is indexed by casting TeamEnum to int.
        /// </summary>
        public ColorInterpolator[] mTeamColors = { new ColorInterpolator(), new ColorInterpolator(), new ColorInterpolator() };

        public CharacterDB()
        {
            // The Neutral ramp moves to a new hue every 4 units and ends at 24 on the same green
            // it starts with. Because GetColor wraps at 24, the colour cycle joins without a jump.
            mTeamColors[(int)TeamEnum.Neutral].AddColor(0.0f, new Color(12, 192, 12, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(4.0f, new Color(4, 128, 128, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(8.0f, new Color(12, 12, 192, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(12.0f, new Color(128, 4, 128, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(16.0f, new Color(192, 12, 12, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(20.0f, new Color(128, 128, 4, 255));
            mTeamColors[(int)TeamEnum.Neutral].AddColor(24.0f, new Color(12, 192, 12, 255));


            // Blue and Red each use the same colour at both ends, so their colour never changes.
            // Their last key is also 24, so GetMaxColorIndex returns 24 for every team.
            mTeamColors[(int)TeamEnum.Blue].AddColor(0.0f, new Color(12, 12, 192, 255));
            mTeamColors[(int)TeamEnum.Blue].AddColor(24.0f, new Color(12, 12, 192, 255));
            
            mTeamColors[(int)TeamEnum.Red].AddColor(0.0f, new Color(192, 12, 12, 255));
            mTeamColors[(int)TeamEnum.Red].AddColor(24.0f, new Color(192, 12, 12, 255));


            // GetParams looks entries up by their position in mCharacterParams. These four adds
            // must therefore stay in the order of the CharacterType values they serve. Across the
            // first three entries, fire rate, mass, payload, lifetime, health and regeneration
            // rise, while projectile speed and top speed fall.
            FireParams ffp = new FireParams(0.45f, 1300f, 1.0f, .8f, .8f, 2.5f, Color.White, AnimationID.ProjectileFuzz);
            CharacterParams fcp = new CharacterParams(AnimationID.CharacterFuzz, AnimationID.OrbitronFuzz, ffp, 1.0f, 0.1f, 900.0f);
            mCharacterParams.Add(fcp);


            FireParams pfp = new FireParams(0.5f, 1200f, 1.0f, 1.15f, 1.15f, 2.75f, Color.White, AnimationID.ProjectilePlasma);
            CharacterParams pcp = new CharacterParams(AnimationID.CharacterPlasma, AnimationID.OrbitronPlasma, pfp, 1.5f, 0.15f, 850.0f);
            mCharacterParams.Add(pcp);


            FireParams efp = new FireParams(0.55f, 1100f, 1.0f, 1.5f, 1.5f, 3.0f, Color.White, AnimationID.ProjectileElec);
            CharacterParams ecp = new CharacterParams(AnimationID.CharacterElec, AnimationID.OrbitronElec, efp, 2.0f, .2f, 800.0f);
            mCharacterParams.Add(ecp);


            // The fourth entry uses OrbitronMuster for both animations. Its fire settings have
            // zero speed, acceleration, mass, payload and lifetime.
            FireParams mfp = new FireParams(.33f, 0.0f, 0.0f, .0f, .0f, 0.0f, Color.White, AnimationID.ProjectileElec);
            CharacterParams mcp = new CharacterParams(AnimationID.OrbitronMuster, AnimationID.OrbitronMuster, mfp, 1.0f, .1f, 800.0f);
            mCharacterParams.Add(mcp);
        }


        public static void Init()
        {
            // Replaces any earlier instance, along with its tables.
            sInstance = new CharacterDB();
        }

        public CharacterParams GetParams(CharacterType characterType)
        {
            return mCharacterParams[(int)characterType];
        }
    }
}
