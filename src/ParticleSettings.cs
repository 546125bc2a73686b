using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GameProject1
{
    // The data of one particle effect, read from Content/Particles/NAME.xml (root element <ParticleSettings>).
    // Every element is optional; the defaults below apply to those left out.
    public class ParticleSettings
    {
        string mTextureName = "Textures/Particles/Particle";
        SpriteBlendMode mBlendMode = SpriteBlendMode.Additive;
        float mEmitRate;
        int mBurstCount;
        float mDuration;
        /// <summary>
        /// Life and scale default to 1, so a file that sets neither still gives one-second
        /// particles drawn at texture size.
        /// </summary>
        float mMinLife = 1.0f;
        float mMaxLife = 1.0f;
        float mMinSpeed;
        float mMaxSpeed;
        float mMinScale = 1.0f;
        float mMaxScale = 1.0f;
        float mScaleDelta;
        float mOpacityDelta;
        float mAngularVelocity;

        public string TextureName { get { return mTextureName; } set { mTextureName = value; } }        // Content.Load name
        public SpriteBlendMode BlendMode { get { return mBlendMode; } set { mBlendMode = value; } }
        public float EmitRate { get { return mEmitRate; } set { mEmitRate = value; } }                  // particles per second while emitting
        public int BurstCount { get { return mBurstCount; } set { mBurstCount = value; } }              // emitted at once when spawned
        public float Duration { get { return mDuration; } set { mDuration = value; } }                  // seconds of emitting, 0 = until stopped
        public float MinLife { get { return mMinLife; } set { mMinLife = value; } }                     // seconds
        public float MaxLife { get { return mMaxLife; } set { mMaxLife = value; } }
        public float MinSpeed { get { return mMinSpeed; } set { mMinSpeed = value; } }                  // pixels per update
        public float MaxSpeed { get { return mMaxSpeed; } set { mMaxSpeed = value; } }
        public float MinScale { get { return mMinScale; } set { mMinScale = value; } }
        public float MaxScale { get { return mMaxScale; } set { mMaxScale = value; } }
        public float ScaleDelta { get { return mScaleDelta; } set { mScaleDelta = value; } }            // scale change per second
        public float OpacityDelta { get { return mOpacityDelta; } set { mOpacityDelta = value; } }      // alpha change per second
        public float AngularVelocity { get { return mAngularVelocity; } set { mAngularVelocity = value; } } // radians per second

        public static ParticleSettings Load(string filename)
        {
            // XmlSerializer builds the object through the parameterless constructor, so any
            // element the file leaves out keeps the field initialiser value.
            XmlSerializer serializer = new XmlSerializer(typeof(ParticleSettings));
            // DTDs are prohibited, so a file that declares one fails to load instead of having it
            // processed.
            using (FileStream stream = File.OpenRead(filename))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                // Nothing is caught here: a missing file or XML that does not match the class
                // throws to the caller.
                return (ParticleSettings)serializer.Deserialize(reader);
            }
        }
    }
}
