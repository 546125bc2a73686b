/*
 * XML-serialized level descriptions. LevelData holds one level's name, description, size,
 * background layers, actors and start points; CampaignLevelData holds a description and a byte
 * list; LevelDB holds the level list plus the title and background levels. LevelDB.Init builds the
 * static sInstance by loading LevelDB.xml, then appending twenty level files in a fixed order,
 * then setting the background and title levels. GetLevelData looks a level up by name.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace GameProject1
{
    public class LevelData
    {
        string mName;
        /// <summary>
        /// Starts as an empty string rather than null when the XML gives no description.
        /// </summary>
        string mDesc = "";
        Vector2 mSize;
        /// <summary>
        /// These lists are created here and exposed only through getters, so XmlSerializer adds
        /// parsed items into them.
        /// </summary>
        List<BackgroundLayer> mBackgroundLayers = new List<BackgroundLayer>();
        List<ActorData> mActors = new List<ActorData>();
        List<CharacterStart> mCharacterStarts = new List<CharacterStart>();
        public LevelData()
        {

        }
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        public string Desc
        {
            get { return mDesc; }
            set { mDesc = value; }
        }
        public Vector2 Size
        {
            get { return mSize; }
            set { mSize = value; }
        }
        public List<BackgroundLayer> BackgroundLayers { get { return mBackgroundLayers; } }
        public List<ActorData> Actors { get { return mActors; } }
        public List<CharacterStart> CharacterStarts { get { return mCharacterStarts; } }

        /// <summary>
        /// Parses one level file with DTD processing prohibited, so a file that contains a DTD
        /// raises an error instead of being read; a missing file also throws.
        /// </summary>
        public static LevelData Load(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LevelData));
            using (FileStream stream = System.IO.File.OpenRead(filename))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                return (LevelData)serializer.Deserialize(reader);
            }
        }
        /// <summary>
        /// File.Create replaces any existing file of that name; the output can be read back with
        /// Load.
        /// </summary>
        public static void Save(string filename, LevelData data)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LevelData));
            using (FileStream stream = System.IO.File.Create(filename))
            {
                serializer.Serialize(stream, data);
            }
        }
    }
    public class CampaignLevelData
    {
        string mDesc = "";
        /// <summary>
        /// Exposed through a get-only property, so deserialization appends bytes to this list.
        /// </summary>
        List<byte> mParams = new List<byte>();
        public CampaignLevelData()
        {

        }
        public string Desc
        {
            get { return mDesc; }
            set { mDesc = value; }
        }
        public List<byte> Params
        {
            get { return mParams; }
        }
    }

    public class LevelDB
    {
        public List<LevelData> mLevels = new List<LevelData>();
        public LevelData mTitleLevel;
        public LevelData mBackgroundLevel;
        private List<CampaignLevelData> mCampaignLevels = new List<CampaignLevelData>();

        /// <summary>
        /// Null until Init has run.
        /// </summary>
        public static LevelDB sInstance;
        
        
        public List<LevelData> Levels { get { return mLevels; } }
        public LevelData TitleLevel { get { return mTitleLevel; } set { mTitleLevel = value; } }
        public LevelData BackgroundLevel { get { return mBackgroundLevel; } set { mBackgroundLevel = value; } }
        public List<CampaignLevelData> CampaignLevels { get { return mCampaignLevels; } }

        public static LevelDB Load(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LevelDB));
            using (FileStream stream = System.IO.File.OpenRead(filename))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                return (LevelDB)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Levels from LevelDB.xml come first, and each file below is appended after them, so list
        /// order follows these calls; any file that fails to load throws and leaves sInstance only
        /// partly filled.
        /// </summary>
        public static void Init()
        {
            sInstance = Load("Content/Levels/LevelDB.xml");

            sInstance.Levels.Add(LevelData.Load("Content/Levels/SolarSystem.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/BlackHole.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/AsteroidField.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/Star.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/SolarSystem2.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/Empty.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/BinarySystem.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/DeadSystem.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/Holes.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/AsteroidField2.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/BinarySystem2.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/BlackHoles.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/AsteroidRings.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/Holes2.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/SolarSystem3.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/AsteroidField3.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/AsteroidHole.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/Holes3.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/PlanetParty.xml"));
            sInstance.Levels.Add(LevelData.Load("Content/Levels/MixedBag.xml"));

            // Assigned after loading, so these replace any title or background level that
            // LevelDB.xml itself held.
            sInstance.mBackgroundLevel = LevelData.Load("Content/Levels/Background.xml");
            sInstance.mTitleLevel = LevelData.Load("Content/Levels/Title.xml");
        }

        /// <summary>
        /// Compares names with string equality and returns the first match, so with duplicate names
        /// later levels are never found; returns null when no level matches.
        /// </summary>
        public LevelData GetLevelData(string name)
        {
            foreach (LevelData level in Levels)
            {
                if (level.Name == name)
                    return level;
            }
            return null;
        }
    }
}
