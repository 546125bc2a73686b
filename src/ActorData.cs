/*
 * Plain data records for a level's actors and player start points, each a private field behind a
 * public get/set property with a public parameterless constructor, the shape XmlSerializer needs
 * when LevelData.Load reads a level file. Mass and Scale are nullable, so an actor that never sets
 * them keeps null rather than a zero value; other fields start with the defaults set on them.
 */
using Microsoft.Xna.Framework;
using System;
namespace GameProject1
{
    public class ActorData
    {
        string mName;
        string mType;
        Vector2 mPosition;
        Vector2 mVelocity;
        float? mMass;
        Vector2? mScale;
        /// <summary>
        /// Starts at the NumAnimationID enum member until a value is assigned.
        /// </summary>
        AnimationID mAnimId = AnimationID.NumAnimationID;
        bool mFixedPos;
        /// <summary>
        /// Defaults to 1 so an actor keeps unchanged gravity unless its data sets another factor.
        /// </summary>
        float mGravityModifier = 1.0f;
        /// <summary>
        /// The three-float Color constructor gives opaque white.
        /// </summary>
        Color mColor = new Color(1.0f,1.0f,1.0f);
        /// <summary>
        /// Kept as a plain string; nothing in this type resolves it to another actor.
        /// </summary>
        string mLinkName;

        public ActorData()
        {
        }
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        public string Type
        {
            get { return mType; }
            set { mType = value; }
        }
        public Vector2 Position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }
        public Vector2 Velocity
        {
            get { return mVelocity; }
            set { mVelocity = value; }
        }
        public float? Mass
        {
            get { return mMass; }
            set { mMass = value; }
        }
        public Vector2? Scale
        {
            get { return mScale; }
            set { mScale = value; }
        }
        public AnimationID AnimId
        {
            get { return mAnimId; }
            set { mAnimId = value; }
        }
        public bool FixedPos
        {
            get { return mFixedPos; }
            set { mFixedPos = value; }
        }
        public float GravityModifier
        {
            get { return mGravityModifier; }
            set { mGravityModifier = value; }
        }
        public string LinkName
        {
            get { return mLinkName; }
            set { mLinkName = value; }
        }
        public Color Color
        {
            get { return mColor; }
            set { mColor = value; }
        }
    }
    /// <summary>
    /// Holds only a position; LevelData keeps these in its CharacterStarts list.
    /// </summary>
    public class CharacterStart
    {
        Vector2 mPosition;
        public CharacterStart()
        {

        }
        public Vector2 Position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }
    }
}
