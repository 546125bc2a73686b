/*
 * Holds every actor of one play field in pooled lists, moves and collides them each frame, applies
 * gravity from gravity actors to everything else, draws them, and keeps networked copies of the
 * field in step. Update drains incoming packets, rebuilds three spatial grids as each list
 * updates, runs gravity and collisions in UpdatePhysics, then sends outgoing packets on a counter
 * schedule. Actors are taken from pools when created and go back on death or in ClearActors. Every
 * packet starts with a header byte from WritePacketHeader, and each Send method's field order must
 * match its Receive counterpart exactly.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using GameProject1.Events;

#endregion

namespace GameProject1
{
    /// <summary>
    /// This class holds all of the objects and handles
    /// the physics and collision.
    /// </summary>
    public class World : DrawableGameComponent
    {
        /// <summary>
        /// Upper bounds that size pools and lists. MaximumOrbitrons also fixes how many orbitron
        /// entries ReceiveWorldSetup and ReceiveWorldData read, so it must equal the orbitron pool
        /// size of a Full world on every machine.
        /// </summary>
        public const int MaximumGamers = 8;
        public const int MaximumLocalPlayers = 2; // must be less than MaximumGamers
        public const int MaximumPlayers = 16;
        /// <summary>
        /// Number of neutral orbitrons GenerateWorld scatters, on top of the one Muster orbitron
        /// the muster modes add.
        /// </summary>
        public const int StartingOrbitrons = 8;
        public const int MaximumOrbitrons = 64;
        public const int MaximumAsteroids = 150;
        public const int MaximumPlanets = 26;
        public const int MaximumBlackHoles = 10;
        public const int MaximumWhiteHoles = 10;
        public const int MaximumSuns = 3;
        /// <summary>
        /// Counts of updates between sends; SendNetworkData traces the cadence that results.
        /// </summary>
        public const int updatesBetweenWorldDataSend = 30;
        const int updatesBetweenStatusDataSend = 3;
        const int updatesBetweenCriticalDataSend = 3;

        /// <summary>
        /// Each value is the low part of a header byte. MaxPacketTypes is 31, and a round-1 header
        /// adds 31 to the type, so every real type must stay below MaxPacketTypes or the type and
        /// round can no longer be told apart.
        /// </summary>
        public enum PacketTypes
        {
            None = 0,
            PlayerSet = 1,
            WorldSetup = 2,
            WorldData = 3,
            CharacterData = 4,
            CharacterInput = 5,
            CharacterSpawn = 6,
            CharacterDeath = 7,
            CharacterDamage = 8,
            PowerUpSpawn = 9,
            PowerUpCollect = 10,
            OrbitronSpawn = 11,
            OrbitronAttach = 12,
            OrbitronDetach = 13,
            ActorDeath = 14,
            PlanetDeath = 15,
            AsteroidDeath = 16,
            OrbitronDeath = 17,
            Collision = 18,
            CollisionGravityActor = 19,
            CollisionPlanet = 20,
            CollisionAsteroid = 21,
            CollisionCharacter = 22,
            CollisionOrbitron = 23,
            CollisionHole = 24,
            CollisionHoleGravityActor = 25,
            CollisionHolePlanet = 26,
            CollisionHoleAsteroid = 27,
            CollisionHoleCharacter = 28,
            CollisionHoleOrbitron = 29,
            GameResults = 30,
            MaxPacketTypes = 31
        }

        /// <summary>
        /// Delegates bound to the static-actor update, the gravity slices and the pre-draw passes;
        /// each takes an UpdateState, so one method can serve any slice of the work.
        /// </summary>
        private TaskFunction mUpdateStaticFunction;
        private TaskFunction[] mUpdateGravityFunctions;
        private UpdateState mUpdateStaticStateInfo = new UpdateState();

        /// <summary>
        /// Two gravity slices: the constructor gives them start 0 and 1 and divisor 2, which
        /// UpdateGravityFunction uses to pick its share of pairs and index ranges.
        /// </summary>
        private UpdateState[] mUpdateGravityStateInfo = new UpdateState[2] { new UpdateState(), new UpdateState() };
        private TaskFunction[] mPreDrawFunctions;
        /// <summary>
        /// Set once the round has been generated or received. SendNetworkData, SendWorldSetup, the
        /// event senders and WorldData handling do nothing while it is false.
        /// </summary>
        public bool Initialised = false;

        /// <summary>
        /// Shared scratch sets filled by spatial grid queries. mNearbySpawnObjects is kept apart so
        /// spawn searches never disturb the set used by collision and explosion queries.
        /// </summary>
        private Dictionary<GameObject, int> mNearbyObjects = new Dictionary<GameObject, int>(128);
        private Dictionary<GameObject, int> mNearbySpawnObjects = new Dictionary<GameObject, int>(128);

        private UpdateState mPreDrawStateInfo = new UpdateState();

        private Background mBackground;
        private Starfield starfield;

        private Texture2D mLensFlareTexture;
        private Texture2D mLensFlareTexture2;
        private Texture2D mLensFlareTexture3;
        private Texture2D mLensFlareTexture4;

        /// <summary>
        /// Scales every gravity force as G / distance² × dt, and also the circular-orbit speeds the
        /// debug generators print.
        /// </summary>
        private float mGravityConstant = 6000.0f;

        /// <summary>
        /// Dead actors waiting for reuse. The orbitron and character pools keep every instance for
        /// the world's life and use Alive to mark which are in use. The other pools shrink when an
        /// actor is taken and grow again when it is returned.
        /// </summary>
        private List<Orbitron> mOrbitronPool;
        private List<Projectile> mProjectilePool;
        private List<Explosion> mExplosionPool;
        private List<Asteroid> mAsteroidPool;
        private List<Planet> mPlanetPool;
        private List<WhiteHole> mWhiteHolePool;
        private List<BlackHole> mBlackHolePool;
        private List<Sun> mSunPool;
        private List<Character> mCharacterPool;

        /// <summary>
        /// Starts true; CreateLevel overwrites it on each load, and PlaySoundEffect returns null
        /// while it is set.
        /// </summary>
        private bool mDisableSoundEffects = true;

        /// <summary>
        /// Active actors, split by how Update, UpdatePhysics and the gravity pass treat them;
        /// AddActor decides which list an actor joins.
        /// </summary>
        private List<Actor> mStaticActors; // actors that do not move
        private List<Actor> mGravityActors; // actors that move but do not look at gravity
        private List<Actor> mPlanets; // actors that move and also look at gravity
        private List<Actor> mAsteroids;
        private List<Projectile> mProjectiles;
        private List<Character> mCharacters;
        private List<Orbitron> mOrbitrons;
        private List<PowerUp> mPowerUps;

        // passed to particle and drawables
        public Vector4 mExtents;
        /// <summary>
        /// Width and height of the field. mExtents is the same area given as min and max corners
        /// centred on the origin.
        /// </summary>
        public Vector2 mExtentsSize;
        private LevelData mLevelData;
        public GameState mGameState;
        /// <summary>
        /// Three grids, emptied and refilled every Update. The object grid holds gravity actors,
        /// planets, asteroids, characters and orbitrons, the character grid only characters, and
        /// the projectile grid only projectiles, so each query scans just the kind it needs.
        /// </summary>
        private SpatialManager mObjectSpatialManager = new SpatialManager();
        private SpatialManager mCharacterSpatialManager = new SpatialManager();
        private SpatialManager mProjectileSpatialManager = new SpatialManager();

        /// <summary>
        /// One writer and one reader serve every packet. Each Send method writes a header first.
        /// Each Receive method reads from packetReader right after ReceiveNetworkData has consumed
        /// the header byte.
        /// </summary>
        PacketWriter packetWriter = new PacketWriter();
        PacketReader packetReader = new PacketReader();

        /// <summary>
        /// Sets pool and list sizes in the constructor. Full gets gameplay sizes and particles,
        /// Overview only a large orbitron pool, and ProxyPlayer a small set for characters and
        /// projectiles. Any other value builds empty pools.
        /// </summary>
        public enum WorldCreationType
        {
            Background = 0,
            ProxyPlayer = 1,
            Overview = 2,
            Full = 3
        }

        public ParticleEffectManager mParticleEffectManager;

        /// <summary>
        /// Alternates between 0 and 1 with each GenerateWorld and tags every header. Starting at
        /// 255 makes the first increment wrap the byte to 0.
        /// </summary>
        public byte mRoundId = 255;

        /// <summary>
        /// Update counts since each kind of send, advanced and reset only by SendNetworkData.
        /// </summary>
        private int updatesSinceWorldDataSend = 0;
        private int updatesSinceStatusDataSend = 0;
        private int updatesSinceCriticalDataSend = 0;

        public WorldCreationType mCreationType;

        /// <summary>
        /// Index passed to Initialize. It is written as a byte into WorldSetup and WorldData
        /// packets so receivers can check they hold the same level.
        /// </summary>
        public int mLevel;

        /// <summary>
        /// Private: worlds are built through CreateLevel. It sizes every pool by creation type,
        /// then fills each pool up to its list capacity. A pool made with the parameterless List
        /// constructor therefore starts empty and grows on demand.
        /// </summary>
        private World(Game1 game, WorldCreationType creationType) : base(game)
        {
            mGameState = game.GameState;
            mCreationType = creationType;

            // Lens flare textures are loaded for every creation type, although only Draw uses them
            // for suns.
            mLensFlareTexture = AnimationDB.AddTexture(@"Textures\Suns\LensFlare1");
            mLensFlareTexture2 = AnimationDB.AddTexture(@"Textures\Suns\LensFlare2");
            mLensFlareTexture3 = AnimationDB.AddTexture(@"Textures\Suns\LensFlare3");
            mLensFlareTexture4 = AnimationDB.AddTexture(@"Textures\Suns\LensFlare4");

            mUpdateStaticStateInfo.world = this;
            mUpdateStaticFunction = new TaskFunction(UpdateStaticActors);

            // One delegate and one state per gravity slice; start is the slice number and divisor
            // the number of slices.
            mUpdateGravityFunctions = new TaskFunction[mUpdateGravityStateInfo.Length];

            for (int i = 0; i < mUpdateGravityStateInfo.Length; ++i)
            {
                mUpdateGravityStateInfo[i].world = this;
                mUpdateGravityStateInfo[i].start = i;
                mUpdateGravityStateInfo[i].divisor = mUpdateGravityStateInfo.Length;
                mUpdateGravityFunctions[i] = new TaskFunction(UpdateGravityFunction);
            }

            mPreDrawStateInfo.world = this;
            // PreDraw runs these in this order, one pass per actor group.
            mPreDrawFunctions = new TaskFunction[6] { new TaskFunction(PreDrawMisc), new TaskFunction(PreDrawAsteroids),
                                                        new TaskFunction(PreDrawCharacters), new TaskFunction(PreDrawOrbitrons),
                                                        new TaskFunction(PreDrawStaticActors), new TaskFunction(PreDrawProjectiles) };

            if (creationType == World.WorldCreationType.Full)
            {
                mParticleEffectManager = ViewportRenderer.CreateParticleEffectManager();
                mParticleEffectManager.Init(mExtentsSize);

                // make object pools
                mOrbitronPool = new List<Orbitron>(World.MaximumOrbitrons);
                // These sizes are only starting counts. Projectile, explosion, asteroid, planet,
                // hole and sun pools that run dry grow one actor at a time.
                mProjectilePool = new List<Projectile>(MaximumOrbitrons);
                mExplosionPool = new List<Explosion>(32);
                mAsteroidPool = new List<Asteroid>(World.MaximumAsteroids);
                mCharacterPool = new List<Character>(World.MaximumPlayers);
                mPlanetPool = new List<Planet>(World.MaximumPlanets);
                mBlackHolePool = new List<BlackHole>(MaximumBlackHoles);
                mWhiteHolePool = new List<WhiteHole>(MaximumWhiteHoles);
                mSunPool = new List<Sun>(MaximumSuns);

                // make lists
                mStaticActors = new List<Actor>(32);
                mGravityActors = new List<Actor>(20);
                mPlanets = new List<Actor>(World.MaximumPlanets);
                mAsteroids = new List<Actor>(World.MaximumAsteroids);
                mProjectiles = new List<Projectile>(World.MaximumOrbitrons);
                mCharacters = new List<Character>(World.MaximumPlayers);
                mOrbitrons = new List<Orbitron>(World.MaximumOrbitrons);
                mPowerUps = new List<PowerUp>((int)PowerUpType.NumPowerUpTypes);

                mBackground = new Background();
                starfield = new Starfield(this, 0);
            }
            else if (creationType == WorldCreationType.Overview)
            {
                // make object pools
                mOrbitronPool = new List<Orbitron>(World.MaximumOrbitrons * 2);
                // Overview worlds pre-build twice MaximumOrbitrons orbitrons (128) and nothing
                // else; every other pool starts empty.
                mProjectilePool = new List<Projectile>();
                mExplosionPool = new List<Explosion>();
                mAsteroidPool = new List<Asteroid>();
                mCharacterPool = new List<Character>();
                mPlanetPool = new List<Planet>();
                mBlackHolePool = new List<BlackHole>();
                mWhiteHolePool = new List<WhiteHole>();
                mSunPool = new List<Sun>();

                // make lists
                mStaticActors = new List<Actor>(12);
                mGravityActors = new List<Actor>(1);
                mPlanets = new List<Actor>(8);
                mAsteroids = new List<Actor>();
                mProjectiles = new List<Projectile>();
                mCharacters = new List<Character>();
                mOrbitrons = new List<Orbitron>(World.MaximumOrbitrons);
                mPowerUps = new List<PowerUp>();
            }
            else if (creationType == WorldCreationType.ProxyPlayer)
            {
                // Proxy worlds keep up to MaximumPlayers orbitrons and projectiles and four
                // characters, with particles and backdrop. CreateLevel gives them no level bodies.
                mParticleEffectManager = ViewportRenderer.CreateParticleEffectManager();
                mParticleEffectManager.Init(mExtentsSize);

                // make object pools
                mOrbitronPool = new List<Orbitron>(World.MaximumPlayers);
                mProjectilePool = new List<Projectile>(World.MaximumPlayers);
                mExplosionPool = new List<Explosion>();
                mAsteroidPool = new List<Asteroid>();
                mCharacterPool = new List<Character>(4);
                mPlanetPool = new List<Planet>();
                mBlackHolePool = new List<BlackHole>();
                mWhiteHolePool = new List<WhiteHole>();
                mSunPool = new List<Sun>();

                // make lists
                mStaticActors = new List<Actor>();
                mGravityActors = new List<Actor>();
                mPlanets = new List<Actor>();
                mAsteroids = new List<Actor>();
                mProjectiles = new List<Projectile>(World.MaximumPlayers);
                mCharacters = new List<Character>(4);
                mOrbitrons = new List<Orbitron>(World.MaximumPlayers);
                mPowerUps = new List<PowerUp>();

                mBackground = new Background();
                starfield = new Starfield(this, 0);
            }
            else
            {
                // make object pools
                mOrbitronPool = new List<Orbitron>();
                // The remaining creation type builds empty pools and lists, so any level body it
                // shows is made on demand by CreateObjects.
                mProjectilePool = new List<Projectile>();
                mExplosionPool = new List<Explosion>();
                mAsteroidPool = new List<Asteroid>();
                mCharacterPool = new List<Character>();
                mPlanetPool = new List<Planet>();
                mBlackHolePool = new List<BlackHole>();
                mWhiteHolePool = new List<WhiteHole>();
                mSunPool = new List<Sun>();

                // make lists
                mStaticActors = new List<Actor>();
                mGravityActors = new List<Actor>();
                mPlanets = new List<Actor>();
                mAsteroids = new List<Actor>();
                mProjectiles = new List<Projectile>();
                mCharacters = new List<Character>();
                mOrbitrons = new List<Orbitron>();
                mPowerUps = new List<PowerUp>();

                mBackground = new Background();
                starfield = new Starfield(this, 0);
            }

            // Populate pools
            for (int orbitronCtr = 0; orbitronCtr < mOrbitronPool.Capacity; ++orbitronCtr)
            {
                // Each orbitron gets its pool position as its byte Index. That index is the only
                // identity sent over the network, so the pool order must match on every machine.
                mOrbitronPool.Add(new Orbitron(this, (byte)orbitronCtr));
            }

            // Loops run to Capacity, not Count, because Count is still zero; the capacity set
            // above decides how many instances exist up front.
            for (int projectileCtr = 0; projectileCtr < mProjectilePool.Capacity; ++projectileCtr)
            {
                mProjectilePool.Add(new Projectile(this));
            }

            for (int explosionCtr = 0; explosionCtr < mExplosionPool.Capacity; ++explosionCtr)
            {
                mExplosionPool.Add(new Explosion(this));
            }

            for (int asteroidCtr = 0; asteroidCtr < mAsteroidPool.Capacity; ++asteroidCtr)
            {
                mAsteroidPool.Add(new Asteroid(this));
            }

            for (int planetCtr = 0; planetCtr < mPlanetPool.Capacity; ++planetCtr)
            {
                mPlanetPool.Add(new Planet(this));
            }

            for (int holeCtr = 0; holeCtr < mBlackHolePool.Capacity; ++holeCtr)
            {
                // Black holes also get their pool position as a byte identity.
                mBlackHolePool.Add(new BlackHole(this, (byte)holeCtr));
            }

            for (int holeCtr = 0; holeCtr < mWhiteHolePool.Capacity; ++holeCtr)
            {
                mWhiteHolePool.Add(new WhiteHole(this));
            }

            for (int sunCtr = 0; sunCtr < mSunPool.Capacity; ++sunCtr)
            {
                mSunPool.Add(new Sun(this));
            }

            for (int characterCtr = 0; characterCtr < mCharacterPool.Capacity; ++characterCtr)
            {
                // Characters start unowned and dead, so CreateCharacter sees them as free.
                Character character = new Character(this, null, Vector2.Zero, null);
                character.Alive = false;
                mCharacterPool.Add(character);
            }
        }

        /// <summary>
        /// Loads the level layout, then marks every pooled orbitron dead so none left over from an
        /// earlier round counts as live. base.Initialize runs last.
        /// </summary>
        public void Initialize(int levelIndex)
        {
            mLevel = levelIndex;
            InitLevel(levelIndex);

            for (int orbitronCtr = 0; orbitronCtr < mOrbitronPool.Capacity; ++orbitronCtr)
            {
                mOrbitronPool[orbitronCtr].Alive = false;
            }

            base.Initialize();
        }

        /// <summary>
        /// Picks level data by index: 0 and up from the level list, -1 for the title level, -2 for
        /// the background level. Any other negative keeps whatever mLevelData already held. It then
        /// derives extents, swaps in the background layers and resizes the three spatial grids.
        /// </summary>
        public void InitLevel(int levelIndex)
        {
            if (levelIndex >= 0)
            {
                mLevelData = LevelDB.sInstance.Levels[levelIndex];
            }
            else if (levelIndex == -1)
            {
                mLevelData = LevelDB.sInstance.TitleLevel;
            }
            else if (levelIndex == -2)
            {
                mLevelData = LevelDB.sInstance.BackgroundLevel;
            }

            // A level of 4000 by 3000 gives extents (-2000, -1500, 2000, 1500).
            mExtentsSize = new Vector2(mLevelData.Size.X, mLevelData.Size.Y);
            mExtents = new Vector4(-mExtentsSize.X / 2, -mExtentsSize.Y / 2, mExtentsSize.X / 2, mExtentsSize.Y / 2);

            // A level without background layers drops the Background entirely, so Draw and
            // DrawOverview skip it.
            if (mLevelData.BackgroundLayers.Count > 0)
            {
                if (mBackground == null)
                {
                    mBackground = new Background();
                }
                mBackground.Layers = mLevelData.BackgroundLayers;
                if (starfield != null)
                {
                    starfield.Reset(levelIndex);
                }
            }
            else
            {
                mBackground = null;
            }

            // All three grids span the same field with the same 512 argument; only the last
            // argument differs between them.
            mObjectSpatialManager.Setup((int)mExtentsSize.X, (int)mExtentsSize.Y, 512, 32);
            mCharacterSpatialManager.Setup((int)mExtentsSize.X, (int)mExtentsSize.Y, 512, World.MaximumPlayers);
            mProjectileSpatialManager.Setup((int)mExtentsSize.X, (int)mExtentsSize.Y, 512, World.MaximumPlayers);
        }

        /// <summary>
        /// Reuses an existing world by clearing it with Exit, or constructs one. A reused world
        /// keeps the pools built for its first creation type, so creationType then only decides
        /// whether level bodies are created; proxy worlds skip that step.
        /// </summary>
        public static void CreateLevel(ref World world, Game1 game, int levelIndex, WorldCreationType creationType, bool disableSoundEffects)
        {
            if (world != null)
            {
                world.Exit();
            }
            else
            {
                world = new World(game, creationType);
            }

            world.Initialize(levelIndex);
            world.mDisableSoundEffects = disableSoundEffects;

            if (creationType != WorldCreationType.ProxyPlayer)
            {
                world.CreateObjects();
            }
        }

        /// <summary>
        /// Starts a round: flips the round id, scatters neutral orbitrons, spawns every network and
        /// AI player with speed and health settings, adds power-ups, marks the world ready and
        /// broadcasts it with SendWorldSetup. Without a network session that has a local gamer,
        /// only the round flip happens.
        /// </summary>
        public void GenerateWorld()
        {
            // Byte arithmetic: 255 wraps to 0 on the first call, then 1, then 2, which resets to
            // 0, so the id alternates 0, 1, 0, 1.
            mRoundId++;
            if (mRoundId > 1)
            {
                mRoundId = 0;
            }

            if (mGameState.NetworkSession != null &&
                mGameState.NetworkSession.LocalGamers.Count > 0)
            {
                // Muster modes add one Muster orbitron ahead of the neutral ones.
                if (mGameState.GameMode is GameModeClusterMuster || mGameState.GameMode is GameModeTeamClusterMuster)
                {
                    Orbitron orbitron = CreateOrbitron(-1);
                    orbitron.Initialize(FindSpawnPoint(128), CharacterType.Muster, true);
                }

                // create neutral orbitrons for collection
                for (int orbitronCtr = 0; orbitronCtr < StartingOrbitrons; ++orbitronCtr)
                {
                    Orbitron orbitron = CreateOrbitron(-1);
                    // Next(3) returns 0 to 2, so only the first three CharacterType values appear.
                    orbitron.Initialize(FindSpawnPoint(128), (CharacterType)RandomMath.Random.Next(3), true);
                }

                // spawn all players
                for (int sessionCtr = 0; sessionCtr < mGameState.NetworkSession.AllGamers.Count; ++sessionCtr)
                {
                    // Each gamer's Tag is expected to hold its PlayerSet. Every player in it gets
                    // a character with orbitrons, registered in both grids at once, so later spawn
                    // searches in this same call already avoid it.
                    PlayerSet playerSet = mGameState.NetworkSession.AllGamers[sessionCtr].Tag as PlayerSet;

                    for (int playerCtr = 0; playerCtr < playerSet.Players.Count; ++playerCtr)
                    {
                        PlayerData playerData = playerSet.Players[playerCtr];
                        Character character = SpawnCharacter(null, playerData.Player, true);
                        mObjectSpatialManager.RegisterObject(character);
                        mCharacterSpatialManager.RegisterObject(character);

                        CharacterParams cp = CharacterDB.sInstance.GetParams(playerData.Player.PlayerData.CharacterType);

                        float maxVelocity = cp.mMaxVelocity;
                        // Human players keep full health scale and their character type's own
                        // speed.
                        float maxHealthScale = 1.0f;

                        playerData.Player.Actor.MaxVelocity = maxVelocity;
                        ((Character)playerData.Player.Actor).mMaxHealthScale = maxHealthScale;
                    }
                }

                for (int aiPlayerCtr = 0; aiPlayerCtr < mGameState.GetAIPlayers().Count; aiPlayerCtr++)
                {
                    PlayerData playerData = mGameState.GetAIPlayers()[aiPlayerCtr].PlayerData;
                    Character character = SpawnCharacter(mGameState.GetAIPlayers()[aiPlayerCtr].AI, playerData.Player, true);
                    mObjectSpatialManager.RegisterObject(character);
                    mCharacterSpatialManager.RegisterObject(character);

                    CharacterParams cp = CharacterDB.sInstance.GetParams(playerData.Player.PlayerData.CharacterType);
                    float maxVelocity = cp.mMaxVelocity;
                    float maxHealthScale = 1.0f;

                    // Difficulty scales AI speed by a random factor and sets health scale. Novice
                    // gets 0.75 to 0.9 speed and half health, Easy 0.8 to 0.95 and 0.8 health,
                    // Normal 0.9 to 1.0, Hard exactly 1.0, and Ultra 1.0 to 1.05 with 1.25 health.
                    // A base speed of 200 on Novice ends between 150 and 180.
                    AILevel aiLevel = mGameState.mProperties.mDifficulty;

                    switch (aiLevel)
                    {
                        case AILevel.Novice:
                            maxVelocity *= RandomMath.RandomBetween(0.75f, 0.9f);
                            maxHealthScale = 0.5f;
                            break;
                        case AILevel.Easy:
                            maxVelocity *= RandomMath.RandomBetween(0.8f, 0.95f);
                            maxHealthScale = 0.8f;
                            break;
                        case AILevel.Normal:
                            maxVelocity *= RandomMath.RandomBetween(0.9f, 1.0f);
                            break;
                        case AILevel.Hard:
                            maxVelocity *= RandomMath.RandomBetween(1.0f, 1.0f);
                            break;
                        case AILevel.Ultra:
                            maxVelocity *= RandomMath.RandomBetween(1.0f, 1.05f);
                            maxHealthScale = 1.25f;
                            break;
                    }

                    playerData.Player.Actor.MaxVelocity = maxVelocity;
                    ((Character)playerData.Player.Actor).mMaxHealthScale = maxHealthScale;
                }

                // Power-ups, Initialised and the setup broadcast come last, so the packet carries
                // every character, orbitron and power-up just made.
                AddPowerUps();
                Initialised = true;

                SendWorldSetup();
            }
        }

        /// <summary>
        /// Adds one power-up per PowerUpType in enum order, so mPowerUps[i] has type i.
        /// PowerUpSpawn and PowerUpCollect packets send the type as the list index and rely on that
        /// order. Each power-up gets a spawn point with 256 clearance, 60 as the fourth constructor
        /// argument and a random fifth argument between 0 and 60.
        /// </summary>
        private void AddPowerUps()
        {
            for (int i = 0; i < (int)PowerUpType.NumPowerUpTypes; ++i)
            {
                Vector2 pos = FindSpawnPoint(256);
                mPowerUps.Add(new PowerUp(this, pos, (PowerUpType)i, 60.0f, (float)(60.0 * RandomMath.Random.NextDouble())));
            }
        }

        /// <summary>
        /// Packs type and round into one byte: the type alone in round 0, type + 31 in round 1.
        /// CharacterData (4) in round 1 is written as 35. ReceiveNetworkData recovers 35 % 31 = 4,
        /// and because 35 ≥ 31, round 1.
        /// </summary>
        public void WritePacketHeader(PacketWriter packetWriter, PacketTypes packetType)
        {
            byte headerByte = (byte)packetType;
            if (mRoundId == 1)
            {
                headerByte += (byte)PacketTypes.MaxPacketTypes;
            }

            packetWriter.Write(headerByte);
        }

        /// <summary>
        /// Host only: moves a power-up to a fresh clear spot, revives it, and tells the other
        /// machines with a reliable PowerUpSpawn packet holding its type byte and position.
        /// </summary>
        public void RespawnPowerUp(PowerUp powerUp)
        {
            if (mGameState.NetworkSession.IsHost)
            {
                Vector2 pos = FindSpawnPoint(256);

                // A zero vector is treated as no usable spot, leaving the power-up where it is.
                if (pos != Vector2.Zero)
                {
                    // A power-up that is still live also gets a spawn effect where it disappears,
                    // not just where it reappears.
                    if (powerUp.Alive)
                    {
                        ParticleEffect effect1 = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                        effect1.SetBlendColor(powerUp.mColor);
                    }

                    powerUp.Position = pos;
                    powerUp.Age = 0.0f;
                    powerUp.Alive = true;

                    ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                    effect.SetBlendColor(powerUp.mColor);

                    WritePacketHeader(packetWriter, PacketTypes.PowerUpSpawn);
                    packetWriter.Write((byte)powerUp.mType);
                    // The position is a full Vector2 rather than a packed HalfVector2;
                    // SpawnPowerup reads it with ReadVector2.
                    packetWriter.Write(powerUp.mPosition);
                    mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);

                    PlaySoundEffect(SoundEffectID.PowerUpSpawn, powerUp, 0.0f, 0.0f);
                }
            }
        }

        /// <summary>
        /// Receives PowerUpSpawn, using the type byte as the index into mPowerUps. An out-of-range
        /// index skips the update, but both fields have already been read, so the reader stays
        /// aligned.
        /// </summary>
        private void SpawnPowerup()
        {
            int powerUpIndex = packetReader.ReadByte();
            Vector2 pos = packetReader.ReadVector2();

            if (powerUpIndex < mPowerUps.Count)
            {
                PowerUp powerUp = mPowerUps[powerUpIndex];
                powerUp.Position = pos;
                powerUp.Age = 0.0f;

                if (powerUp.Alive)
                {
                    ParticleEffect effect1 = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                    effect1.SetBlendColor(powerUp.mColor);
                }

                powerUp.Alive = true;

                PlaySoundEffect(SoundEffectID.PowerUpSpawn, powerUp, 0.0f, 0.0f);

                ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                effect.SetBlendColor(powerUp.mColor);
            }
        }

        /// <summary>
        /// Receives PowerUpCollect: marks the indexed power-up dead and gives its effect to the
        /// collecting player's character. The player must be known locally, because its Actor is
        /// read before any check.
        /// </summary>
        private void CollectPowerup()
        {
            int powerUpIndex = packetReader.ReadByte();
            byte playerID = packetReader.ReadByte();
            Player owner = mGameState.FindPlayerById(playerID);
            Character characterObject = (Character)owner.Actor;

            if (characterObject != null)
            {
                if (powerUpIndex < mPowerUps.Count)
                {
                    PowerUp powerUp = mPowerUps[powerUpIndex];

                    powerUp.Age = 0.0f;
                    powerUp.Alive = false;

                    characterObject.ReceivePowerUp(powerUp.mType, powerUp.mEffectLifetime);
                    ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                    effect.SetBlendColor(powerUp.mColor);
                }
            }
        }

        /// <summary>
        /// Linear search of mCharacters by the owner's UniqueId; returns null when no character has
        /// that owner. Receivers pass the result straight to Character.Deserialize or
        /// CreateOrbitron.
        /// </summary>
        public Character FindCharacterById(byte ownerId)
        {
            for (int index = 0; index < mCharacters.Count; ++index)
            {
                Character character = mCharacters[index];
                if (character.Owner.UniqueId == ownerId)
                {
                    return character;
                }
            }

            return null;
        }


        /// <summary>
        /// Prints an ActorData XML block for a planet on a circular orbit around a body of mass
        /// centerMass at the origin. The angle is in degrees. Position is (sin a, cos a) × radius
        /// and velocity is (-cos a, sin a) × √(G·M/r), which is perpendicular to the position. With
        /// G 6000, M 100 and r 600 the speed is √1000 ≈ 31.6.
        /// </summary>
        private void DebugCreatePlanet(float radius, float angle, float scale, AnimationID animId, float gravMod, float centerMass)
        {
            angle = MathHelper.ToRadians(angle);
            Vector2 pos = new Vector2((float)Math.Sin(angle), (float)Math.Cos(angle)) * radius;
            float speed = (float)Math.Sqrt(mGravityConstant * centerMass / radius);
            Vector2 vel = new Vector2(-(float)Math.Cos(angle), (float)Math.Sin(angle)) * speed;
            // Mass grows with the cube of scale: scale 2 gives 800.
            float mass = 100.0f*(float)Math.Pow(scale, 3);

            Console.WriteLine("    <ActorData>");
            Console.WriteLine("      <Type>Planet</Type>");
            Console.WriteLine("      <Position>");
            Console.WriteLine("        <X>" + pos.X + "</X>");
            Console.WriteLine("        <Y>" + pos.Y + "</Y>");
            Console.WriteLine("      </Position>");
            Console.WriteLine("      <Velocity>");
            Console.WriteLine("        <X>" + vel.X + "</X>");
            Console.WriteLine("        <Y>" + vel.Y + "</Y>");
            Console.WriteLine("      </Velocity>");
            Console.WriteLine("      <Scale>");
            Console.WriteLine("        <X>" +scale+ "</X>");
            Console.WriteLine("        <Y>" + scale + "</Y>");
            Console.WriteLine("      </Scale>");

            Console.WriteLine("      <Mass>" + mass + "</Mass>");
            Console.WriteLine("      <AnimId>" + AnimationDB.GetAnimationName(animId) + "</AnimId>");
            Console.WriteLine("      <GravityModifier>" + gravMod + "</GravityModifier>");
            Console.WriteLine("    </ActorData>");
        }

        /// <summary>
        /// Prints numAsteroids asteroid blocks at a random radius within the ring and a random
        /// angle, each moving at circular-orbit speed around sunMass. Mass is 10 × scale², so scale
        /// 0.5 gives 2.5 and scale 1 gives 10. AnimId picks one of Asteroid1 to Asteroid5.
        /// </summary>
        private void DebugCreateAsteroidBelt(float minRadius, float maxRadius, float sunMass, int numAsteroids)
        {
            for (int asteroidCtr = 0; asteroidCtr < numAsteroids; asteroidCtr++)
            {
                float radius = RandomMath.RandomBetween(minRadius, maxRadius);
                float scale = RandomMath.RandomBetween(0.5f, 1f);
                float mass = 10.0f * scale * scale;
                float angle = RandomMath.RandomBetween(0.0f, MathHelper.TwoPi);
                Vector2 pos = new Vector2((float)Math.Sin(angle), (float)Math.Cos(angle)) * radius;
                float speed = (float)Math.Sqrt(mGravityConstant * sunMass / radius);
                Vector2 vel = new Vector2(-(float)Math.Cos(angle), (float)Math.Sin(angle)) * speed;
                int id = RandomMath.Random.Next(5) + 1;

                Console.WriteLine("    <ActorData>");
                Console.WriteLine("      <Type>Asteroid</Type>");
                Console.WriteLine("      <Position>");
                Console.WriteLine("        <X>" + pos.X + "</X>");
                Console.WriteLine("        <Y>" + pos.Y + "</Y>");
                Console.WriteLine("      </Position>");
                Console.WriteLine("      <Velocity>");
                Console.WriteLine("        <X>" + vel.X + "</X>");
                Console.WriteLine("        <Y>" + vel.Y + "</Y>");
                Console.WriteLine("      </Velocity>");
                Console.WriteLine("      <Mass>" + mass + "</Mass>");
                Console.WriteLine("      <Scale>");
                Console.WriteLine("        <X>" + scale + "</X>");
                Console.WriteLine("        <Y>" + scale + "</Y>");
                Console.WriteLine("      </Scale>");
                Console.WriteLine("      <AnimId>Asteroid" + id + "</AnimId>");
                Console.WriteLine("    </ActorData>");
            }
        }


        /// <summary>
        /// Prints num ActorData blocks scattered uniformly over the current extents, with mass
        /// baseMass × scale³. A non-null velocityAngle in degrees fixes every direction; otherwise
        /// each direction is random. Holes are named by counter, so BlackHoleN links to WhiteHoleN,
        /// and printing the same count of both types pairs them one to one.
        /// </summary>
        private void DebugCreateObjects(int num, float minScale, float maxScale,
                                            float minVel, float maxVel,
                                            float? velocityAngle, float baseMass,
                                            string type)
        {
            for (int ctr = 0; ctr < num; ++ctr)
            {
                float scale = RandomMath.RandomBetween(minScale, maxScale);
                float mass = baseMass * scale * scale * scale;
                Vector2 pos = new Vector2(RandomMath.RandomBetween(mExtents.X, mExtents.Z), RandomMath.RandomBetween(mExtents.Y, mExtents.W));
                float angle = RandomMath.RandomBetween(0.0f, MathHelper.TwoPi);

                if (velocityAngle != null)
                {
                    angle = MathHelper.ToRadians((float)velocityAngle);
                }

                float velMag = RandomMath.RandomBetween(minVel, maxVel);
                Vector2 vel = new Vector2(-(float)Math.Cos(angle), (float)Math.Sin(angle)) * velMag;
                string name = null;
                string animName = null;
                float gravModifier = 1.0f;
                string linkName = null;
                int id;

                switch (type)
                {
                    case "Asteroid":
                        // Offsets from Asteroid1 and Planet1 assume each kind's animation IDs are
                        // consecutive, ten for asteroids and thirteen for planets.
                        id = RandomMath.Random.Next(10);
                        animName = AnimationDB.GetAnimationName(AnimationID.Asteroid1 + id);
                        break;
                    case "Planet":
                        id = RandomMath.Random.Next(13);
                        animName = AnimationDB.GetAnimationName(AnimationID.Planet1 + id);
                        break;
                    case "BlackHole":
                        name = "BlackHole" + ctr;
                        linkName = "WhiteHole" + ctr;
                        break;
                    case "WhiteHole":
                        name = "WhiteHole" + ctr;
                        // White holes get a gravity modifier of -1; only modifiers other than 1
                        // are printed.
                        gravModifier = -1.0f;
                        linkName = "BlackHole" + ctr;
                        break;
                }

                Console.WriteLine("    <ActorData>");

                if (name != null)
                    Console.WriteLine("      <Name>" + name + "</Name>");

                Console.WriteLine("      <Type>" + type + "</Type>");
                Console.WriteLine("      <Position>");
                Console.WriteLine("        <X>" + pos.X + "</X>");
                Console.WriteLine("        <Y>" + pos.Y + "</Y>");
                Console.WriteLine("      </Position>");
                Console.WriteLine("      <Velocity>");
                Console.WriteLine("        <X>" + vel.X + "</X>");
                Console.WriteLine("        <Y>" + vel.Y + "</Y>");
                Console.WriteLine("      </Velocity>");
                Console.WriteLine("      <Mass>" + mass + "</Mass>");
                Console.WriteLine("      <Scale>");
                Console.WriteLine("        <X>" + scale + "</X>");
                Console.WriteLine("        <Y>" + scale + "</Y>");
                Console.WriteLine("      </Scale>");

                if (animName != null)
                    Console.WriteLine("      <AnimId>" + animName + "</AnimId>");

                if (gravModifier != 1.0f)
                    Console.WriteLine("      <GravityModifier>" + gravModifier + "</GravityModifier>");

                if (linkName != null)
                    Console.WriteLine("      <LinkName>" + linkName + "</LinkName>");
                Console.WriteLine("    </ActorData>");
            }
        }

        /// <summary>
        /// Places every body in the level data. It takes the matching actor from the end of its
        /// pool, growing an empty pool by one, applies the data's animation, motion, name, colour,
        /// mass and scale, adds it to its list and registers it in the object grid. Unknown type
        /// names become new planets that come from no pool.
        /// </summary>
        private void CreateObjects()
        {
            for (int actorCtr = 0; actorCtr < mLevelData.Actors.Count; ++actorCtr)
            {
                ActorData actorData = mLevelData.Actors[actorCtr];
                Actor actor = null;

                switch (actorData.Type)
                {
                    case "Asteroid":
                        if (mAsteroidPool.Count == 0)
                        {
                            mAsteroidPool.Add(new Asteroid(this));
                        }

                        actor = mAsteroidPool[mAsteroidPool.Count - 1];
                        mAsteroidPool.RemoveAt(mAsteroidPool.Count - 1);
                        break;
                    // A pooled hole may still point at a partner from an earlier round, so the
                    // link is cleared here and set again in the second pass.
                    case "BlackHole":
                        if (mBlackHolePool.Count == 0)
                        {
                            mBlackHolePool.Add(new BlackHole(this, (byte)mBlackHolePool.Count));
                        }

                        actor = mBlackHolePool[mBlackHolePool.Count - 1];
                        mBlackHolePool.RemoveAt(mBlackHolePool.Count - 1);
                        ((BlackHole)actor).SetWhiteHole(null);
                        break;
                    case "WhiteHole":
                        if (mWhiteHolePool.Count == 0)
                        {
                            mWhiteHolePool.Add(new WhiteHole(this));
                        }

                        actor = mWhiteHolePool[mWhiteHolePool.Count - 1];
                        mWhiteHolePool.RemoveAt(mWhiteHolePool.Count - 1);
                        ((WhiteHole)actor).SetBlackHole(null);
                        break;
                    case "Sun":
                        if (mSunPool.Count == 0)
                        {
                            mSunPool.Add(new Sun(this));
                        }

                        actor = mSunPool[mSunPool.Count - 1];
                        mSunPool.RemoveAt(mSunPool.Count - 1);
                        break;
                    case "Planet":
                        if (mPlanetPool.Count == 0)
                        {
                            mPlanetPool.Add(new Planet(this));
                        }

                        actor = mPlanetPool[mPlanetPool.Count - 1];
                        mPlanetPool.RemoveAt(mPlanetPool.Count - 1);
                        break;
                    default:
                        actor = new Planet(this);
                        break;
                }

                if (actor != null)
                {
                    actor.Alive = true;

                    // NumAnimationID marks data without an animation, and the actor keeps its
                    // current one.
                    if (actorData.AnimId != AnimationID.NumAnimationID)
                    {
                        actor.PlayAnim(actorData.AnimId, true, true, true);
                    }

                    actor.Position = actorData.Position;
                    actor.mVelocity = actorData.Velocity;
                    // Facing is taken from the starting velocity.
                    actor.SetFacing(actorData.Velocity);
                    actor.SetFixedPos(actorData.FixedPos);
                    actor.SetGravityModifier(actorData.GravityModifier);
                    actor.SetName(actorData.Name);
                    actor.SetColor(actorData.Color);

                    // Mass and Scale are optional; when absent the actor keeps its own value. Only
                    // Scale.X is used.
                    if (actorData.Mass != null)
                    {
                        actor.mMass = (float)actorData.Mass;
                    }

                    if (actorData.Scale != null)
                    {
                        actor.SetDefaultScale(actorData.Scale.Value.X);
                    }

                    AddActor(actor);
                    mObjectSpatialManager.RegisterObject(actor);
                }
            }

            // can only link after the entire array of actors has been created
            for (int actorCtr = 0; actorCtr < mLevelData.Actors.Count; ++actorCtr)
            {
                // Each link is set from both sides, once for each hole entry that names a partner.
                // Name must match a gravity actor of this hole's own type for the lookup and cast
                // to work.
                ActorData actorData = mLevelData.Actors[actorCtr];

                if (actorData.LinkName != null)
                {
                    switch (actorData.Type)
                    {
                        case "BlackHole":
                            BlackHole blackHole = (BlackHole)GetGravityActor(actorData.Name);
                            blackHole.SetWhiteHole((WhiteHole)GetGravityActor(actorData.LinkName));
                            break;
                        case "WhiteHole":
                            WhiteHole whiteHole = (WhiteHole)GetGravityActor(actorData.Name);
                            whiteHole.SetBlackHole((BlackHole)GetGravityActor(actorData.LinkName));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Receives CharacterSpawn: owner id, packed position, then a count and, for each orbitron,
        /// its pool index and packed position. The whole packet is read even when the owner is
        /// unknown, which keeps the reader aligned; orbitrons are placed only when a character was
        /// found.
        /// </summary>
        private void SpawnCharacter(NetworkGamer sender)
        {
            byte ownerIndex = packetReader.ReadByte();
            Player player = mGameState.FindPlayerById(ownerIndex);

            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            Character character = null;

            if (player != null && player.Actor != null)
            {
                character = (Character)player.Actor;
                character.Initialize(hv.ToVector2(), true);

                ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, character.mPosition);
                effect.SetBlendColor(Color.Lerp(character.mDesiredColor, Color.White, 0.5f));
                PlaySoundEffect(SoundEffectID.CharacterSpawn, character, 0.0f, 0.0f);
            }

            byte childCount = packetReader.ReadByte();
            for (byte i = 0; i < childCount; i++)
            {
                byte orbitronIndex = packetReader.ReadByte();
                hv.PackedValue = packetReader.ReadUInt32();
                // A dead pooled orbitron is created through the character at that exact pool
                // index. A live one is re-initialised with this character as its parent.
                if (!mOrbitronPool[orbitronIndex].Alive)
                {
                    if(character!=null)
                      character.CreateOrbitron(hv.ToVector2(), true, orbitronIndex);
                }
                else
                {
                    if (character != null)
                    {
                        mOrbitronPool[orbitronIndex].Initialize(character, hv.ToVector2(), true);
                    }
                }
            }
        }

        /// <summary>
        /// Puts an existing character at a fresh clear point, plays spawn effects, gives it
        /// starting orbitrons and broadcasts CharacterSpawn. It always returns true.
        /// </summary>
        public bool RespawnCharacter(Character character)
        {
            Vector2 pos = FindSpawnPoint(256);
            character.Initialize(pos, true);

            ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, character.mPosition);
            effect.SetBlendColor(Color.Lerp(character.mDesiredColor, Color.White, 0.5f));
            PlaySoundEffect(SoundEffectID.CharacterSpawn, character, 0.0f, 0.0f);

            // A respawn gives up to 2 orbitrons (none in the cluster master modes), limited to
            // MaximumPlayers / player count and to the free slots under MaximumOrbitrons. With 10
            // players, 16 / 10 = 1 orbitron; with 4 players, min(4, 2) = 2.
            int maxSpawnOrbitrons = 2;
            if (mGameState.GameMode is GameModeClusterMaster || mGameState.GameMode is GameModeTeamClusterMaster)
            {
                maxSpawnOrbitrons = 0;
            }

            // The player count is floored at 1 so the division can never be by zero.
            int numPlayers = Math.Max(mGameState.GetPlayers().Count, 1);
            int orbitronCount = Math.Min(World.MaximumPlayers / numPlayers, maxSpawnOrbitrons);
            int maxCreatableOrbitrons = World.MaximumOrbitrons-GetOrbitrons().Count;
            character.CreateOrbitrons(Math.Min(orbitronCount, maxCreatableOrbitrons), true);

            SendCharacterSpawn(character);

            return true;
        }

        /// <summary>
        /// Initial spawn uses the same orbitron budget rule as RespawnCharacter but with a cap of
        /// 3, so with 4 players each gets min(4, 3) = 3.
        /// </summary>
        public Character SpawnCharacter(CharacterAI characterAI, Player player, Vector2 spawnPoint, bool createOrbitrons)
        {
            Character character = SpawnCharacter(characterAI, player, spawnPoint);

            if (createOrbitrons)
            {
                int maxSpawnOrbitrons = 3;
                if (mGameState.GameMode is GameModeClusterMaster || mGameState.GameMode is GameModeTeamClusterMaster)
                {
                    maxSpawnOrbitrons = 0;
                }

                int numPlayers = Math.Max(mGameState.GetPlayers().Count, 1);
                int orbitronCount = Math.Min(World.MaximumPlayers / numPlayers, maxSpawnOrbitrons);
                int maxCreatableOrbitrons = World.MaximumOrbitrons - GetOrbitrons().Count;
                character.CreateOrbitrons(Math.Min(orbitronCount, maxCreatableOrbitrons), true);
            }

            return character;
        }

        /// <summary>
        /// Spawns at a point found with 256 clearance.
        /// </summary>
        public Character SpawnCharacter(CharacterAI characterAI, Player player, bool createOrbitrons)
        {
            Vector2 pos = FindSpawnPoint(256);
            return SpawnCharacter(characterAI, player, pos, createOrbitrons);
        }

        /// <summary>
        /// Core spawn: claims a free pooled character, binds owner and AI, places it, colours it
        /// from the owner's data and sets its fire parameters, then adds it to mCharacters. The
        /// pool must still have a free character. Effects play only in Full worlds, and the sound
        /// plays only for local players.
        /// </summary>
        public Character SpawnCharacter(CharacterAI characterAI, Player player, Vector2 spawnPoint)
        {
            Character character = CreateCharacter();
            character.Owner = player;
            character.AI = characterAI;
            character.Initialize(spawnPoint, true);

            if (mCreationType == WorldCreationType.Full)
            {
                ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, character.mPosition);
                effect.SetBlendColor(Color.Lerp(character.mDesiredColor, Color.White, 0.5f));

                if (player is LocalPlayer)
                {
                    PlaySoundEffect(SoundEffectID.CharacterSpawn, character, 0.0f, 0.0f);
                }
            }

            character.SetColor(character.Owner.PlayerData.Color);
            // Lerp at 0.5 mixes the owner's colour halfway with white, so a red (255,0,0) owner
            // fires bullets of about (255,128,128).
            Color bulletColor = Color.Lerp(character.Owner.PlayerData.Color, Color.White, 0.5f);

            CharacterParams cp = CharacterDB.sInstance.GetParams(character.Owner.PlayerData.CharacterType);

            FireParams fireParams = cp.mFireParams;

            fireParams.mColor = bulletColor;

            character.SetFireParams(fireParams);

            AddActor(character);
            return character;
        }

        /// <summary>
        /// Announces an orbitron with OrbitronSpawn: pool index, type byte and packed position.
        /// Given null, it first claims a free pooled orbitron, picks a random type and clear spot,
        /// sends, then initialises it locally. Given an orbitron, it only sends that orbitron's
        /// current state. The header is written before the branch, so both paths share it.
        /// </summary>
        public void SpawnOrbitron(Orbitron orbitron)
        {
            WritePacketHeader(packetWriter, PacketTypes.OrbitronSpawn);

            if (orbitron == null)
            {
                // pick a random position in the universe
                orbitron = CreateOrbitron(-1); // create an uninitialized orbitron (-1)
                // Next(3) limits neutral orbitrons to the first three character types.
                CharacterType type = (CharacterType)RandomMath.Random.Next(3);
                Vector2 pos = FindSpawnPoint(128);
                HalfVector2 hv = new HalfVector2(pos);

                // pool index so the receiver can look up the same orbitron
                packetWriter.Write(orbitron.Index); 
                packetWriter.Write((byte)type);
                packetWriter.Write(hv.PackedValue);
                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
                orbitron.Initialize(pos, type, true);
            }
            else
            {
                // pool index so the receiver can look up the same orbitron
                packetWriter.Write(orbitron.Index);
                packetWriter.Write((byte)orbitron.mCharacterType);
                HalfVector2 hv = new HalfVector2(orbitron.mPosition);
                packetWriter.Write(hv.PackedValue);
                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// Mirrors SpawnOrbitron's field order. CreateOrbitron with the sent index returns that
        /// exact pool entry and adds it to the active list if it is not already there, so both
        /// machines use the same slot.
        /// </summary>
        public void ReceiveSpawnOrbitron()
        {
            // pool index of the orbitron to spawn
            byte index = packetReader.ReadByte();
            Orbitron orbitron = CreateOrbitron(index); 
            CharacterType type = (CharacterType)packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            orbitron.Initialize(hv.ToVector2(), type, true);
        }

        /// <summary>
        /// Tries random points until one has enough room around every live nearby actor, relaxing
        /// the required gap over three rounds: 20 tries at twice the radius, 30 at the radius, 20
        /// at half the radius, each plus the other actor's own radius. If all 70 fail, it returns
        /// the last random point unchecked. The grid query radius stays at radius in every round.
        /// </summary>
        public Vector2 FindSpawnPoint(float radius)
        {
            float searchRadius = radius * 2.0f;

            // Test for a range of mid-sized spawn positions
            Vector2 pos = new Vector2(RandomMath.RandomBetween(mExtents.X, mExtents.Z), RandomMath.RandomBetween(mExtents.Y, mExtents.W));

            // With radius 256, a candidate fails in this round if a live actor of radius 50 is
            // closer than 512 + 50 = 562 units.
            for (int count = 0; count < 20; ++count)
            {
                bool validPosition = true;

                // Cleared before each query so only this candidate's neighbours are tested.
                mNearbySpawnObjects.Clear();
                mObjectSpatialManager.GetNearby(ref pos, radius, ref mNearbySpawnObjects);

                foreach (Actor actor in mNearbySpawnObjects.Keys)
                {
                    if (actor.Alive)
                    {
                        // Wraps the candidate into the field-sized window around the actor, so an
                        // actor just across the wrap seam is measured by the short way round.
                        ApplyExtents(ref pos, ref actor.mPosition);
                        float desiredDistance = searchRadius + actor.mRadius;

                        // Squared lengths avoid a square root; the point fails if any live actor
                        // is strictly closer than the gap.
                        if ((actor.mPosition - pos).LengthSquared() < desiredDistance * desiredDistance)
                        {
                            validPosition = false;
                            break;
                        }
                    }
                }

                if (validPosition)
                {
                    return pos;
                }
                else
                {
                    pos = new Vector2(RandomMath.RandomBetween(mExtents.X, mExtents.Z), RandomMath.RandomBetween(mExtents.Y, mExtents.W));
                }
            }

            // Test for a range of shrinking spawn positions
            searchRadius = radius;
            // Second round: the gap shrinks to radius plus the actor's radius.
            for (int count = 0; count < 30; ++count)
            {
                bool validPosition = true;

                mNearbySpawnObjects.Clear();
                mObjectSpatialManager.GetNearby(ref pos, radius, ref mNearbySpawnObjects);

                foreach (Actor actor in mNearbySpawnObjects.Keys)
                {
                    if (actor.Alive)
                    {
                        ApplyExtents(ref pos, ref actor.mPosition);
                        float desiredDistance = searchRadius + actor.mRadius;

                        if ((actor.mPosition - pos).LengthSquared() < desiredDistance * desiredDistance)
                        {
                            validPosition = false;
                            break;
                        }
                    }
                }

                if (validPosition)
                {
                    return pos;
                }
                else
                {
                    pos = new Vector2(RandomMath.RandomBetween(mExtents.X, mExtents.Z), RandomMath.RandomBetween(mExtents.Y, mExtents.W));
                }
            }

            // Test for a range of shrinking spawn positions
            searchRadius = radius * 0.5f;
            // Last round uses half the radius, so with 256 a live actor of radius 50 blocks a
            // point only within 178 units.
            for (int count = 0; count < 20; ++count)
            {
                bool validPosition = true;

                mNearbySpawnObjects.Clear();
                mObjectSpatialManager.GetNearby(ref pos, radius, ref mNearbySpawnObjects);

                foreach (Actor actor in mNearbySpawnObjects.Keys)
                {
                    if (actor.Alive)
                    {
                        ApplyExtents(ref pos, ref actor.mPosition);
                        float desiredDistance = searchRadius + actor.mRadius;

                        if ((actor.mPosition - pos).LengthSquared() < desiredDistance * desiredDistance)
                        {
                            validPosition = false;
                            break;
                        }
                    }
                }

                if (validPosition)
                {
                    return pos;
                }
                else
                {
                    pos = new Vector2(RandomMath.RandomBetween(mExtents.X, mExtents.Z), RandomMath.RandomBetween(mExtents.Y, mExtents.W));
                }
            }

            // failed to find a spawn point
            return pos;
        }

        /// <summary>
        /// Calls the actor's Initialize, then files the actor by type at the first matching test:
        /// projectiles, explosions to static actors, orbitrons, asteroids, planets, the Object test
        /// to gravity actors, letters to static actors, then characters. A type that matches an
        /// earlier test never reaches a later one, so the order of the tests decides the list.
        /// </summary>
        public void AddActor(Actor actor)
        {
            actor.Initialize();

            if (actor is Projectile)
            {
                mProjectiles.Add((Projectile)actor);
            }
            else if (actor is Explosion)
            {
                mStaticActors.Add(actor);
            }
            else if (actor is Orbitron)
            {
                mOrbitrons.Add((Orbitron)actor);
            }
            else if (actor is Asteroid)
            {
                mAsteroids.Add(actor);
            }
            else if (actor is Planet)
            {
                mPlanets.Add(actor);
            }
            else if (actor is Object)
            {
                mGravityActors.Add(actor);
            }
            else if (actor is Letter)
            {
                mStaticActors.Add(actor);
            }
            else if (actor is Character)
            {
                mCharacters.Add((Character)actor);
            }
        }

        /// <summary>
        /// With index ≥ 0, returns that pool slot, adding it to mOrbitrons if absent, whether or
        /// not it is alive. With -1, returns the first pooled orbitron not in mOrbitrons, or null
        /// when every pooled orbitron is active. Contains makes each call a linear scan of the
        /// active list.
        /// </summary>
        public Orbitron CreateOrbitron(int index)
        {
            //Search for existing by index
            if (index >= 0)
            {
                Orbitron orbitron = mOrbitronPool[index];
                if (!mOrbitrons.Contains(orbitron))
                {
                    AddActor(orbitron);
                }
                return orbitron;
            }
            //Search for any unspawned orbitron
            else
            {
                foreach (Orbitron orbitron in mOrbitronPool)
                {
                    if (!mOrbitrons.Contains(orbitron))
                    {
                        AddActor(orbitron);
                        return orbitron;
                    }
                }
            }
            
            // all orbitrons in use
            return null;
        }

        /// <summary>
        /// Returns the first pooled character whose Alive is false without changing it, so until
        /// the caller's setup makes it alive, another call returns the same character.
        /// </summary>
        public Character CreateCharacter()
        {
            foreach (Character character in mCharacterPool)
            {
                if (!character.Alive)
                {
                    return character;
                }
            }

            // all characters in use
            return null;
        }

        /// <summary>
        /// Takes the last pooled explosion, growing the pool by one when empty, initialises it at
        /// pos and moves it to the static list. UpdateStaticActors returns it to the pool once it
        /// dies.
        /// </summary>
        public void CreateExplosion(Vector2 pos)
        {
            if (mExplosionPool.Count == 0)
            {
                mExplosionPool.Add(new Explosion(this));
            }

            int index = mExplosionPool.Count - 1;
            mExplosionPool[index].Initialize(pos);
            AddActor(mExplosionPool[index]);
            mExplosionPool.RemoveAt(index);
        }

        /// <summary>
        /// Damages characters and orbitrons within 64 units, with linear falloff in squared
        /// distance: damage = payload × max(0, 1 - d²/4096). At 32 units d² = 1024 and falloff is
        /// 0.75, so payload 40 deals 30; at 64 units it deals nothing. Credit goes to killer1, or
        /// to killer2 when killer1 owns the target.
        /// </summary>
        public void ApplyExplosionDamage(Vector2 pos, float payload, Player killer1, Player killer2)
        {
            // apply character damage
            mNearbyObjects.Clear();
            mCharacterSpatialManager.GetNearby(ref pos, 64, ref mNearbyObjects);

            foreach (Character character in mNearbyObjects.Keys)
            {
                // CanModifyHealth(-1) checks whether the target can take damage at all before any
                // falloff is computed.
                if (character.CanModifyHealth(-1.0f))
                {
                    // CalculateDir wraps pos toward the character, so a blast near the field edge
                    // still reaches across it.
                    Vector2 dir = CalculateDir(ref pos, character);
                    float distanceSquared = dir.LengthSquared();

                    const float attenuationDistanceSquared = 4096.0f;
                    float falloff = Math.Max(0.0f, 1.0f - distanceSquared / attenuationDistanceSquared);
                    float damage = payload * falloff;

                    if (damage > 0.0f)
                    {
                        if (killer1 == character.GetOwner())
                        {
                            character.ModifyHealth(-damage, killer2);
                        }
                        else
                        {
                            character.ModifyHealth(-damage, killer1);
                        }
                    }
                }
            }

            // apply orbitron damage
            mNearbyObjects.Clear();
            mObjectSpatialManager.GetNearby(ref pos, 64, ref mNearbyObjects);

            foreach (Actor actor in mNearbyObjects.Keys)
            {
                // The object grid also holds planets, asteroids and characters. Only orbitrons are
                // damaged in this pass, because characters were handled above.
                if (actor is Orbitron && actor.CanModifyHealth(-1.0f))
                {
                    Vector2 dir = CalculateDir(ref pos, actor);
                    float distanceSquared = dir.LengthSquared();

                    const float attenuationDistanceSquared = 4096.0f;
                    float falloff = Math.Max(0.0f, 1.0f - distanceSquared / attenuationDistanceSquared);
                    float damage = payload * falloff;

                    if (damage > 0.0f)
                    {
                        if (killer1 == actor.GetOwner())
                        {
                            actor.ModifyHealth(-damage, killer2);
                        }
                        else
                        {
                            actor.ModifyHealth(-damage, killer1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as Exit.
        /// </summary>
        public void End()
        {
            Exit();
        }

        /// <summary>
        /// Marks the world uninitialised, which stops the network sends, returns every actor to its
        /// pool and clears particles. CreateLevel calls this before reloading a reused world.
        /// </summary>
        public void Exit()
        {
            Initialised = false;
            ClearActors();

            if (mParticleEffectManager != null)
            {
                mParticleEffectManager.Clear();
            }
        }

        /// <summary>
        /// Kills and repools every active actor and empties all active lists and grids. Orbitrons
        /// and characters never leave their pools, so they are only marked dead with their trail
        /// effects stopped. Power-ups are dropped and rebuilt next round, and static actors other
        /// than explosions are dropped.
        /// </summary>
        private void ClearActors()
        {
            for (int index = 0; index < mProjectiles.Count; index++)
            {
                mProjectiles[index].Alive = false;
                mProjectilePool.Add(mProjectiles[index]);
            }
            mProjectiles.Clear();

            for (int index = 0; index < mStaticActors.Count; index++)
            {
                if (mStaticActors[index] is Explosion)
                {
                    mExplosionPool.Add((Explosion)mStaticActors[index]);
                }
            }
            mStaticActors.Clear();

            for (int index = 0; index < mAsteroids.Count; ++index)
            {
                mAsteroids[index].Alive = false;
                mAsteroidPool.Add((Asteroid)mAsteroids[index]);
            }
            mAsteroids.Clear();

            for (int index = 0; index < mPlanets.Count; ++index)
            {
                mPlanets[index].Alive = false;
                mPlanetPool.Add((Planet)mPlanets[index]);
            }
            mPlanets.Clear();

            for (int index = 0; index < mGravityActors.Count; ++index)
            {
                mGravityActors[index].Alive = false;

                if (mGravityActors[index] is WhiteHole)
                {
                    mWhiteHolePool.Add((WhiteHole)mGravityActors[index]);
                }
                else if (mGravityActors[index] is BlackHole)
                {
                    mBlackHolePool.Add((BlackHole)mGravityActors[index]);
                }
                else if (mGravityActors[index] is Sun)
                {
                    mSunPool.Add((Sun)mGravityActors[index]);
                }
            }
            mGravityActors.Clear();

            for (int index = 0; index < mOrbitrons.Count; ++index)
            {
                // Clearing the muster flag stops Update from reviving this orbitron in a later
                // round.
                mOrbitrons[index].mIsMuster = false;
                mOrbitrons[index].Alive = false;
                if (mOrbitrons[index].mTrailEffect != null)
                {
                    mOrbitrons[index].mTrailEffect.Stop(true);
                    mOrbitrons[index].mTrailEffect = null;
                }
            }
            for (int index = 0; index < mCharacters.Count; ++index)
            {
                mCharacters[index].Alive = false;
                if (mCharacters[index].mTrailEffect != null)
                {
                    mCharacters[index].mTrailEffect.Stop(true);
                    mCharacters[index].mTrailEffect = null;
                }
            }
            mCharacters.Clear();

            mOrbitrons.Clear();

            mPowerUps.Clear();

            mObjectSpatialManager.ClearBuckets();
            mCharacterSpatialManager.ClearBuckets();
            mProjectileSpatialManager.ClearBuckets();
        }

        /// <summary>
        /// Updates static actors from the end, so RemoveAt leaves the indices still to visit
        /// intact. Dead explosions go back to their pool; any other dead static actor is dropped.
        /// The world is read from the state object so the method fits the TaskFunction shape.
        /// </summary>
        public void UpdateStaticActors(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int index = world.mStaticActors.Count - 1; index >= 0; --index)
            {
                world.mStaticActors[index].Update(dt);

                if (!world.mStaticActors[index].Alive)
                {
                    if (world.mStaticActors[index] is Explosion)
                    {
                        world.mExplosionPool.Add((Explosion)world.mStaticActors[index]);
                    }
                    world.mStaticActors.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Same reverse walk for projectiles. Live ones are registered in the projectile grid right
        /// after their update, so this frame's collision queries see their new positions.
        /// </summary>
        private void UpdateProjectileActors(float dt)
        {
            for (int index = mProjectiles.Count - 1; index >= 0; --index)
            {
                Projectile projectile = mProjectiles[index];
                projectile.Update(dt);

                if (!projectile.Alive)
                {
                    mProjectilePool.Add(projectile);
                    mProjectiles.RemoveAt(index);
                }
                else
                {
                    mProjectileSpatialManager.RegisterObject(projectile);
                }
            }
        }

        /// <summary>
        /// Particle viewports follow the local player count, with a minimum of one.
        /// </summary>
        void UpdateParticleManager(GameTime gameTime)
        {
            if (mParticleEffectManager != null)
            {
                mParticleEffectManager.numViewports = Math.Max(Game1.sInstance.GameState.GetLocalPlayers().Count, 1);
                mParticleEffectManager.Update(gameTime);
            }
        }

        /// <summary>
        /// This is called when the game should update itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Update(GameTime gameTime)
        {
            // A paused game skips everything, including network receive and send.
            if (mGameState.Paused)
            {
                return;
            }

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Only Full worlds talk to the network; other creation types only simulate.
            if (mCreationType == WorldCreationType.Full)
            {
                ReceiveNetworkData();
            }

            // The grids are emptied and refilled from scratch each frame. Each list below
            // registers its live members right after their update, so UpdatePhysics and spawn
            // searches later in the frame query current positions.
            mObjectSpatialManager.ClearBuckets();
            mCharacterSpatialManager.ClearBuckets();
            mProjectileSpatialManager.ClearBuckets();

            mUpdateStaticStateInfo.gameTime = gameTime;
            UpdateStaticActors(mUpdateStaticStateInfo);

            UpdateProjectileActors(dt);

            // Dead gravity actors, planets and asteroids stay in their lists, which keeps their
            // indices stable for index-based packets. Only static actors, projectiles and
            // orbitrons leave their lists during Update.
            for (int index = mGravityActors.Count - 1; index >= 0; --index)
            {
                mGravityActors[index].Update(dt);

                if (mGravityActors[index].Alive)
                {
                    mObjectSpatialManager.RegisterObject(mGravityActors[index]);
                }
            }

            for (int index = mPlanets.Count - 1; index >= 0; --index)
            {
                mPlanets[index].Update(dt);

                if (mPlanets[index].Alive)
                {
                    mObjectSpatialManager.RegisterObject(mPlanets[index]);
                }
            }

            // Asteroids walk forward; no asteroid is removed during this walk.
            for (int index = 0; index < mAsteroids.Count; ++index)
            {
                mAsteroids[index].Update(dt);

                if (mAsteroids[index].Alive)
                {
                    mObjectSpatialManager.RegisterObject(mAsteroids[index]);
                }
            }

            for (int index = mCharacters.Count - 1; index >= 0; --index)
            {
                mCharacters[index].Update(dt);

                if (mCharacters[index].Alive)
                {
                    mObjectSpatialManager.RegisterObject(mCharacters[index]);
                    mCharacterSpatialManager.RegisterObject(mCharacters[index]);
                }
            }

            // A dead orbitron leaves mOrbitrons but stays in the pool. The muster orbitron is the
            // exception: on the host it is revived at a clear point and re-announced with
            // SpawnOrbitron; on other machines it stays listed but dead here.
            for (int index = mOrbitrons.Count - 1; index >= 0; --index)
            {
                Orbitron orbitron = mOrbitrons[index];

                orbitron.Update(dt);

                if (!orbitron.Alive)
                {
                    if (orbitron.mIsMuster)
                    {
                        if (mGameState.NetworkSession.IsHost)
                        {
                            // the muster orbitron never dies, it respawns elsewhere
                            orbitron.Alive = true;
                            orbitron.Position = FindSpawnPoint(128);
                            SpawnOrbitron(orbitron);
                        }
                    }
                    else
                    {
                        mOrbitrons.RemoveAt(index);
                    }
                }
                // Checked after the revive, so a revived muster is registered this same frame.
                if (orbitron.Alive)
                {
                    mObjectSpatialManager.RegisterObject(orbitron);
                }
            }

            for (int index = 0; index < mPowerUps.Count; ++index)
            {
                mPowerUps[index].Update(dt);
            }

            // Physics runs after every actor has moved and registered, and sending happens last so
            // the packets carry this frame's results.
            UpdatePhysics(gameTime);
            SendNetworkData();

            base.Update(gameTime);
        }

        /// <summary>
        /// Applies gravity, then resolves collisions by group. Projectiles are tested against the
        /// object grid and then against other projectiles; gravity actors, planets and asteroids
        /// are tested against their neighbours; and on the host only, power-up pickups are checked.
        /// Each group queries its grid into the shared mNearbyObjects, cleared before every query.
        /// </summary>
        public void UpdatePhysics(GameTime gameTime)
        {
            UpdateGravityObjects(gameTime);

            // Check for any projectile collisions
            int projectileComparisons = 0, projectilePairComparisons = 0, gravityComparisons = 0, asteroidComparisons=0;
            for (int index1 = 0; index1 < mProjectiles.Count; ++index1)
            {
                Projectile projectile = mProjectiles[index1];
                Vector2 projectilePos = projectile.mPosition;

                mNearbyObjects.Clear();
                mObjectSpatialManager.GetNearby(projectile, ref mNearbyObjects);

                foreach (Actor actor in mNearbyObjects.Keys)
                {
                    // Projectiles skip actors of their own owner and, in team games without
                    // friendly fire, actors of team mates; see CanCollide.
                    if (CanCollide(projectile, actor))
                    {               
                        ++projectileComparisons;

                        if (TestCollision(projectile, ref projectilePos, actor))
                        {
                            actor.ApplyProjectileCollision(projectile);
                            
                            // A projectile that dies on impact stops testing further actors.
                            if (!projectile.Alive)
                            {
                                break;
                            }
                        }
                    }
                }

                // Projectile-against-projectile hits use the projectile grid, so the same pair can
                // be tested from both sides.
                if (projectile.Alive)
                {
                    mNearbyObjects.Clear();
                    mProjectileSpatialManager.GetNearby(projectile, ref mNearbyObjects);

                    foreach (Actor actor in mNearbyObjects.Keys)
                    {
                        if (CanCollide(projectile, actor))
                        {
                            ++projectilePairComparisons;

                            if (TestCollision(projectile, ref projectilePos, actor))
                            {
                                actor.ApplyProjectileCollision(projectile);

                                if (!projectile.Alive)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // check gravity objects vs everything else
            for (int index1 = 0; index1 < mGravityActors.Count; ++index1)
            {
                Actor gravityActor1 = mGravityActors[index1];
                if (gravityActor1.Alive)
                {
                    Vector2 gravityActorPos = gravityActor1.mPosition;
                    mNearbyObjects.Clear();
                    mObjectSpatialManager.GetNearby(gravityActor1, ref mNearbyObjects);

                    foreach (Actor actor2 in mNearbyObjects.Keys)
                    {
                        ++gravityComparisons;

                        // Holes pass 0 as the other actor's radius, so a hit needs the other
                        // actor's centre inside the hole's own radius rather than the two discs
                        // merely touching.
                        if (gravityActor1 is BlackHole || gravityActor1 is WhiteHole)
                        {
                            // black holes and white holes can collide with everything
                            if (TestCollision(gravityActor1, ref gravityActorPos, actor2, 0.0f))
                            {
                                gravityActor1.ApplyCollision(actor2);
                            }
                        }
                        else
                        {
                            // everything else can't collide with black holes and white holes
                            if (!(actor2 is BlackHole || actor2 is WhiteHole))
                            {
                                if (TestCollision(gravityActor1, ref gravityActorPos, actor2))
                                {
                                    gravityActor1.ApplyCollision(actor2);
                                }
                            }
                        }
                    }
                }
            }

            // check planets vs other planets only and planets vs asteroids
            for (int index1 = 0; index1 < mPlanets.Count; ++index1)
            {
                Actor planet1 = mPlanets[index1];
                if (planet1.Alive)
                {
                    Vector2 planetPos = planet1.mPosition;
                    mNearbyObjects.Clear();
                    mObjectSpatialManager.GetNearby(planet1, ref mNearbyObjects);

                    foreach (Actor actor2 in mNearbyObjects.Keys)
                    {
                        if (!(actor2 is BlackHole || actor2 is WhiteHole))
                        {
                            // A pair is skipped only when both sides already collided this frame,
                            // so a body hit once can still be struck by one that has not been.
                            if (!planet1.CollidedThisFrame || !actor2.CollidedThisFrame)
                            {
                                if (TestCollision(planet1, ref planetPos, actor2))
                                {
                                    planet1.ApplyCollision(actor2);
                                }
                            }
                        }
                    }
                }
            }

            // check asteroids vs asteroids only and asteroids vs gravity objects and asteroids vs planets
            for (int index1 = 0; index1 < mAsteroids.Count; ++index1)
            {
                Actor asteroid1 = mAsteroids[index1];
                if (asteroid1.Alive)
                {
                    Vector2 asteroidPos = asteroid1.mPosition;
                    mNearbyObjects.Clear();
                    mObjectSpatialManager.GetNearby(asteroid1, ref mNearbyObjects);

                    foreach (Actor actor2 in mNearbyObjects.Keys)
                    {
                        if (!(actor2 is BlackHole || actor2 is WhiteHole))
                        {
                            if (!asteroid1.CollidedThisFrame || !actor2.CollidedThisFrame)
                            {
                                ++asteroidComparisons;

                                if (TestCollision(asteroid1, ref asteroidPos, actor2))
                                {
                                    asteroid1.ApplyCollision(actor2);
                                }
                            }
                        }
                    }
                }
            }

            // don't do this client-side
            if (mGameState.NetworkSession != null && mGameState.NetworkSession.IsHost)
            {

                // Pickup is decided on the host alone. Other machines learn of it from the
                // PowerUpCollect packet, which carries the type byte as the list index and the
                // collector's owner id.
                foreach (PowerUp powerUp in mPowerUps)
                {
                    if (powerUp.Alive)
                    {
                        // check all characters
                        Vector2 powerUpPos = powerUp.mPosition;

                        mNearbyObjects.Clear();
                        mObjectSpatialManager.GetNearby(powerUp, ref mNearbyObjects);

                        foreach (Actor actor in mNearbyObjects.Keys)
                        {
                            // A character picks up directly, and an orbitron picks up for its
                            // parent character; free orbitrons are ignored. The first collector
                            // ends the search for that power-up.
                            if (actor is Character)
                            {
                                Character character = (actor as Character);

                                if (TestCollision(powerUp, ref powerUpPos, character))
                                {
                                    character.ReceivePowerUp(powerUp.mType, powerUp.mEffectLifetime);
                                    powerUp.Age = 0.0f;
                                    powerUp.Alive = false;

                                    ParticleEffect effect = mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, powerUp.mPosition);
                                    effect.SetBlendColor(powerUp.mColor);

                                    WritePacketHeader(packetWriter, PacketTypes.PowerUpCollect);
                                    packetWriter.Write((byte)powerUp.mType);
                                    packetWriter.Write(character.GetOwnerId());
                                    mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
                                    break;
                                }
                            }
                            else if (actor is Orbitron)
                            {
                                Orbitron orbitron = (actor as Orbitron);
                                Character character = orbitron.GetParent();

                                if (character != null)
                                {
                                    if (TestCollision(powerUp, ref powerUpPos, orbitron))
                                    {
                                        character.ReceivePowerUp(powerUp.mType, powerUp.mEffectLifetime);
                                        powerUp.Alive = false;

                                        WritePacketHeader(packetWriter, PacketTypes.PowerUpCollect);
                                        packetWriter.Write((byte)powerUp.mType);
                                        packetWriter.Write(character.GetOwnerId());
                                        mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends on three counters. With the world interval of 30, a full snapshot goes out on
        /// every 31st update, together with critical events, character data and collisions.
        /// Otherwise the status branch fires once its counter reaches 3, about every fourth update,
        /// and sends critical events, collisions and stick input. Nothing is sent in local games,
        /// in non-Full worlds or before Initialised.
        /// </summary>
        private void SendNetworkData()
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            if (updatesSinceWorldDataSend >= updatesBetweenWorldDataSend)
            {
                SendCriticalEvents();
                // true: plain collision packets are dropped and their flags cleared, because the
                // character data and world snapshot sent next carry the same state. Hole
                // collisions still go out.
                SendCollisionEvents(true);
                SendCharacterData();
                SendWorldData();
                updatesSinceWorldDataSend = 0;
                updatesSinceStatusDataSend = 0;
                updatesSinceCriticalDataSend = 0;
            }
            else
            {
                ++updatesSinceWorldDataSend;

                if (updatesSinceStatusDataSend >= updatesBetweenStatusDataSend)
                {
                    SendCriticalEvents();
                    SendCollisionEvents(false);
                    SendCharacterInput();

                    updatesSinceStatusDataSend = 0;
                    updatesSinceCriticalDataSend = 0;
                }
                else
                {
                    ++updatesSinceStatusDataSend;

                    if (updatesSinceCriticalDataSend >= updatesBetweenCriticalDataSend)
                    {
                        SendCriticalEvents();
                        updatesSinceCriticalDataSend = 0;
                    }
                    else
                    {
                        ++updatesSinceCriticalDataSend;
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts the whole round reliably for ReceiveWorldSetup. Layout: header, level byte,
        /// player count byte. Each player gets a gamer id int (-1 for AI), local index byte,
        /// PlayerData, unique id, AI kind byte (1 for HunterAI), skill byte, packed position, max
        /// speed and health scale. Then comes one owner byte per pooled orbitron, each power-up's
        /// position and age, and the flagged state of movable gravity actors, planets and
        /// asteroids.
        /// </summary>
        public void SendWorldSetup()
        {
            if (mGameState.NetworkSession == null ||
                mGameState.NetworkSession.LocalGamers.Count == 0)
            {
                return;
            }

            if (Initialised)
            {
                WritePacketHeader(packetWriter, PacketTypes.WorldSetup);

                packetWriter.Write((byte)mLevel);
                // The count comes from GetPlayers, while the entries come from every gamer's
                // PlayerSet plus the AI list. The receiver reads exactly this many entries, so the
                // two sources must add up to the same number.
                packetWriter.Write((byte)mGameState.GetPlayers().Count);

                for (int sessionCtr = 0; sessionCtr < mGameState.NetworkSession.AllGamers.Count; ++sessionCtr)
                {
                    PlayerSet playerSet = mGameState.NetworkSession.AllGamers[sessionCtr].Tag as PlayerSet;

                    for (int playerCtr = 0; playerCtr < playerSet.Players.Count; ++playerCtr)
                    {
                        packetWriter.Write((int)mGameState.NetworkSession.AllGamers[sessionCtr].Id);
                        // Index within the gamer's set; the receiver starts a fresh PlayerSet when
                        // it sees 0.
                        packetWriter.Write((byte)playerCtr);

                        PlayerData playerData = playerSet.Players[playerCtr];
                        playerData.Serialize(packetWriter);
                        packetWriter.Write(playerData.Player.UniqueId);
                        packetWriter.Write((byte)((playerData.Player.AI is HunterAI) ? 1 : 0));
                        packetWriter.Write((byte)playerData.Player.AI.mSkillLevel);

                        HalfVector2 hv = new HalfVector2(playerData.Player.Actor.mPosition);
                        packetWriter.Write(hv.PackedValue);
                        packetWriter.Write(playerData.Player.Actor.mMaxVelocity);
                        packetWriter.Write(((Character)playerData.Player.Actor).mMaxHealthScale);
                    }
                }

                for (int aiPlayerCtr = 0; aiPlayerCtr < mGameState.GetAIPlayers().Count; aiPlayerCtr++)
                {
                    packetWriter.Write(-1); // marks an AI player, which has no network gamer
                    packetWriter.Write((byte)0); //Input index is always 0

                    PlayerData playerData = mGameState.GetAIPlayers()[aiPlayerCtr].PlayerData;
                    playerData.Serialize(packetWriter);
                    packetWriter.Write(playerData.Player.UniqueId);
                    packetWriter.Write((byte)((playerData.Player.AI is HunterAI) ? 1 : 0));
                    packetWriter.Write((byte)playerData.Player.AI.mSkillLevel);

                    HalfVector2 hv = new HalfVector2(playerData.Player.Actor.mPosition);
                    packetWriter.Write(hv.PackedValue);
                    packetWriter.Write(playerData.Player.Actor.mMaxVelocity);
                    packetWriter.Write(((Character)playerData.Player.Actor).mMaxHealthScale);
                }

                for (int orbitronIndex = 0; orbitronIndex < mOrbitronPool.Count; orbitronIndex++)
                {
                    // One entry per pool slot: 255 for a dead orbitron; otherwise the owner id, a
                    // type byte only when the owner id is 0, then a full Vector2 position.
                    if (mOrbitronPool[orbitronIndex].Alive)
                    {
                        packetWriter.Write(mOrbitronPool[orbitronIndex].GetOwnerId());
                        if (mOrbitronPool[orbitronIndex].GetOwnerId() == 0)
                        {
                            packetWriter.Write((byte)mOrbitronPool[orbitronIndex].mCharacterType);
                        }
                        packetWriter.Write(mOrbitronPool[orbitronIndex].mPosition);
                    }
                    else
                    {
                        packetWriter.Write((byte)255);
                    }
                }

                // Assumes mPowerUps holds one entry per PowerUpType in enum order, as AddPowerUps
                // builds it.
                for (int i = 0; i < (int)PowerUpType.NumPowerUpTypes; ++i)
                {
                    packetWriter.Write(mPowerUps[i].mPosition);
                    packetWriter.Write(mPowerUps[i].Age);
                }

                for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
                {
                    // Fixed-position gravity actors are left out entirely, and the receiver skips
                    // them the same way, so both sides must agree on which ones are fixed.
                    if (!mGravityActors[gravityCtr].GetFixedPos())
                    {
                        if (mGravityActors[gravityCtr].Alive)
                        {
                            // A live body writes 1 plus packed position and velocity; a dead one
                            // writes 0, and receivers kill their copy.
                            packetWriter.Write((byte)1);
                            HalfVector2 hv = new HalfVector2(mGravityActors[gravityCtr].mPosition);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(mGravityActors[gravityCtr].mVelocity);
                            packetWriter.Write(hv.PackedValue);
                        }
                        else
                        {
                            packetWriter.Write((byte)0);
                        }
                    }
                }
                for (int planetIndex = 0; planetIndex < mPlanets.Count; ++planetIndex)
                {
                    if (mPlanets[planetIndex].Alive)
                    {
                        packetWriter.Write((byte)1);
                        HalfVector2 hv = new HalfVector2(mPlanets[planetIndex].mPosition);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(mPlanets[planetIndex].mVelocity);
                        packetWriter.Write(hv.PackedValue);
                    }
                    else
                    {
                        packetWriter.Write((byte)0);
                    }
                }
                for (int asteroidCtr = 0; asteroidCtr < mAsteroids.Count; ++asteroidCtr)
                {
                    if (mAsteroids[asteroidCtr].Alive)
                    {
                        packetWriter.Write((byte)1);
                        HalfVector2 hv = new HalfVector2(mAsteroids[asteroidCtr].mPosition);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(mAsteroids[asteroidCtr].mVelocity);
                        packetWriter.Write(hv.PackedValue);
                    }
                    else
                    {
                        packetWriter.Write((byte)0);
                    }
                }

                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
            }

            mGameState.SetUpVoiceFilters();
        }

        /// <summary>
        /// Host-only periodic snapshot, sent in order but without Reliable, so a lost one is
        /// replaced by the next. It carries the level byte, the flagged state of movable gravity
        /// actors, planets and asteroids, then for each pooled orbitron its owner id plus position,
        /// velocity and facing when unowned, or 255 when dead. Packed HalfVector2 values keep 11
        /// significant bits: between 1024 and 2048 units, positions step by 1.
        /// </summary>
        private void SendWorldData()
        {
            if (mGameState.NetworkSession.IsHost)
            {
                WritePacketHeader(packetWriter, PacketTypes.WorldData);
                packetWriter.Write((byte)mLevel);

                for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
                {
                    if (!mGravityActors[gravityCtr].GetFixedPos())
                    {
                        if (mGravityActors[gravityCtr].Alive)
                        {
                            packetWriter.Write((byte)1);
                            HalfVector2 hv = new HalfVector2(mGravityActors[gravityCtr].mPosition);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(mGravityActors[gravityCtr].mVelocity);
                            packetWriter.Write(hv.PackedValue);
                        }
                        else
                        {
                            packetWriter.Write((byte)0);
                        }
                    }
                }

                for (int planetIndex = 0; planetIndex < mPlanets.Count; ++planetIndex)
                {
                    if (mPlanets[planetIndex].Alive)
                    {
                        packetWriter.Write((byte)1);
                        HalfVector2 hv = new HalfVector2(mPlanets[planetIndex].mPosition);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(mPlanets[planetIndex].mVelocity);
                        packetWriter.Write(hv.PackedValue);
                    }
                    else
                    {
                        packetWriter.Write((byte)0);
                    }
                }

                for (int asteroidCtr = 0; asteroidCtr < mAsteroids.Count; ++asteroidCtr)
                {
                    if (mAsteroids[asteroidCtr].Alive)
                    {
                        packetWriter.Write((byte)1);
                        HalfVector2 hv = new HalfVector2(mAsteroids[asteroidCtr].mPosition);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(mAsteroids[asteroidCtr].mVelocity);
                        packetWriter.Write(hv.PackedValue);
                    }
                    else
                    {
                        packetWriter.Write((byte)0);
                    }
                }

                for (int orbitronCtr = 0; orbitronCtr < mOrbitronPool.Count; ++orbitronCtr)
                {
                    if (mOrbitronPool[orbitronCtr].Alive)
                    {
                        packetWriter.Write(mOrbitronPool[orbitronCtr].GetOwnerId());

                        // An unowned orbitron is expected to report owner id 0, which is the value
                        // ReceiveWorldData tests before reading these three fields.
                        if (mOrbitronPool[orbitronCtr].GetOwner() == null)
                        {
                            HalfVector2 hv = new HalfVector2(mOrbitronPool[orbitronCtr].mPosition);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(mOrbitronPool[orbitronCtr].mVelocity);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(mOrbitronPool[orbitronCtr].GetFacing());
                            packetWriter.Write(hv.PackedValue);
                        }
                    }
                    else
                    {
                        packetWriter.Write((byte)255);
                    }
                }

                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// The host broadcasts the winner byte, the player count and, for each player, its unique
        /// id with rank, rank change, score and lives. ReceiveGameResults reads those four as
        /// Int32, so these PlayerData fields must be written as four-byte ints.
        /// </summary>
        public void SendGameResults(byte winnerIndex)
        {
            if (mGameState.NetworkSession.IsHost)
            {
                WritePacketHeader(packetWriter, PacketTypes.GameResults);
                packetWriter.Write(winnerIndex);

                packetWriter.Write((byte)mGameState.GetPlayers().Count);
                foreach (Player player in mGameState.GetPlayers())
                {
                    packetWriter.Write(player.UniqueId);
                    packetWriter.Write(player.PlayerData.Rank);
                    packetWriter.Write(player.PlayerData.RankChange);
                    packetWriter.Write(player.PlayerData.Score);
                    packetWriter.Write(player.PlayerData.Lives);
                }

                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// Sends one CharacterData packet for each live character in the first local gamer's
        /// PlayerSet, and on the host for each live AI character. Each packet holds the owner id,
        /// the character's own serialised state, then each attached orbitron's pool index with
        /// packed position, velocity and facing.
        /// </summary>
        private void SendCharacterData()
        {
            // Only the first local gamer's PlayerSet is read, and its Tag must hold one.
            PlayerSet localPlayers = mGameState.NetworkSession.LocalGamers[0].Tag as PlayerSet;

            for (int index = 0; index < localPlayers.Players.Count; ++index)
            {
                PlayerData playerData = localPlayers.Players[index];

                Character character = playerData.Player.Actor as Character;

                if (character != null && character.Alive)
                {
                    WritePacketHeader(packetWriter, PacketTypes.CharacterData);
                    packetWriter.Write(playerData.Player.UniqueId);
                    character.Serialize(packetWriter, PacketTypes.CharacterData);
                    packetWriter.Write((byte)character.GetOrbitrons().Count);
                    foreach (Orbitron orbitron in character.GetOrbitrons())
                    {
                        packetWriter.Write(orbitron.Index);
                        HalfVector2 hv = new HalfVector2(orbitron.mPosition);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(orbitron.mVelocity);
                        packetWriter.Write(hv.PackedValue);
                        hv = new HalfVector2(orbitron.GetFacing());
                        packetWriter.Write(hv.PackedValue);
                    }

                    mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
                }
            }

            if (mGameState.NetworkSession.IsHost)
            {
                for (int playerCtr = 0; playerCtr < mGameState.GetAIPlayers().Count; ++playerCtr)
                {
                    Player aiPlayer = mGameState.GetAIPlayers()[playerCtr];

                    Character character = aiPlayer.Actor as Character;

                    if (character != null && character.Alive)
                    {
                        WritePacketHeader(packetWriter, PacketTypes.CharacterData);
                        packetWriter.Write(aiPlayer.UniqueId);
                        character.Serialize(packetWriter, PacketTypes.CharacterData);
                        packetWriter.Write((byte)character.GetOrbitrons().Count);
                        foreach (Orbitron orbitron in character.GetOrbitrons())
                        {
                            packetWriter.Write(orbitron.Index);
                            HalfVector2 hv = new HalfVector2(orbitron.mPosition);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(orbitron.mVelocity);
                            packetWriter.Write(hv.PackedValue);
                            hv = new HalfVector2(orbitron.GetFacing());
                            packetWriter.Write(hv.PackedValue);
                        }

                        mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
                    }
                }
            }
        }

        /// <summary>
        /// Sends CharacterInput only for characters whose left or right stick moved more than 0.1
        /// since the previous reading. A change from (0,0) to (0.05,0.05) squares to 0.005 and is
        /// not sent; (0,0) to (0,0.2) squares to 0.04 and is. Returns whether any packet went out.
        /// </summary>
        private bool SendCharacterInput()
        {
            bool sentMessage = false;
            PlayerSet localPlayers = mGameState.NetworkSession.LocalGamers[0].Tag as PlayerSet;

            for (int index = 0; index < localPlayers.Players.Count; ++index)
            {
                PlayerData playerData = localPlayers.Players[index];

                Character character = playerData.Player.Actor as Character;

                if (character != null && character.Alive)
                {
                    float leftStickDistance = (character.LeftStick.Vector2 - character.PreviousLeftStick.Vector2).LengthSquared();
                    float rightStickDistance = (character.RightStick.Vector2 - character.PreviousRightStick.Vector2).LengthSquared();

                    if (leftStickDistance > 0.01f || rightStickDistance > 0.01f)
                    {
                        WritePacketHeader(packetWriter, PacketTypes.CharacterInput);
                        packetWriter.Write(character.GetOwnerId());
                        character.Serialize(packetWriter, PacketTypes.CharacterInput);
                        mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
                        sentMessage = true;
                    }
                }
            }

            if (mGameState.NetworkSession.IsHost)
            {
                for (int playerCtr = 0; playerCtr < mGameState.GetAIPlayers().Count; ++playerCtr)
                {
                    Player aiPlayer = mGameState.GetAIPlayers()[playerCtr];

                    Character character = aiPlayer.Actor as Character;

                    if (character != null && character.Alive)
                    {
                        float leftStickDistance = (character.LeftStick.Vector2 - character.PreviousLeftStick.Vector2).LengthSquared();
                        float rightStickDistance = (character.RightStick.Vector2 - character.PreviousRightStick.Vector2).LengthSquared();

                        if (leftStickDistance > 0.01f || rightStickDistance > 0.01f)
                        {
                            WritePacketHeader(packetWriter, PacketTypes.CharacterInput);
                            packetWriter.Write(character.GetOwnerId());
                            character.Serialize(packetWriter, PacketTypes.CharacterInput);
                            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
                            sentMessage = true;
                        }
                    }
                }
            }

            return sentMessage;
        }

        /// <summary>
        /// Turns pending collision flags into packets. Characters and their orbitrons are reported
        /// by whichever machine can modify them locally; unowned orbitrons, gravity actors, planets
        /// and asteroids only by the host. A plain Collision flag is cleared whether or not it was
        /// sent, while a CollisionHole flag is always sent. Returns whether anything was sent.
        /// </summary>
        private bool SendCollisionEvents(bool worldDataPending)
        {
            bool sentMessage = false;

            foreach (Character character in mCharacters)
            {
                if (character.CanModifyLocally())
                {
                    if (character.PendingPacket == PacketTypes.Collision)
                    {
                        if (!worldDataPending)
                        {
                            SendCollisionCharacter(character);
                            sentMessage = true;
                        }

                        character.PendingPacket = PacketTypes.None;
                    }
                    // Not an else, but a Collision flag cleared above reads None here, so each
                    // actor sends at most one of the two packets.
                    if (character.PendingPacket == PacketTypes.CollisionHole)
                    {
                        SendCollisionHoleCharacter(character);
                        character.PendingPacket = PacketTypes.None;
                        sentMessage = true;
                    }

                    foreach (Orbitron orbitron in character.GetOrbitrons())
                    {
                        if (orbitron.PendingPacket == PacketTypes.Collision)
                        {
                            if (!worldDataPending)
                            {
                                SendCollisionOrbitron(orbitron);
                                sentMessage = true;
                            }

                            orbitron.PendingPacket = PacketTypes.None;
                        }
                        if (orbitron.PendingPacket == PacketTypes.CollisionHole)
                        {
                            SendCollisionHoleOrbitron(orbitron);
                            orbitron.PendingPacket = PacketTypes.None;
                            sentMessage = true;
                        }
                    }
                }
            }

            if (mGameState.NetworkSession.IsHost)
            {
                for (int index = 0; index < mOrbitronPool.Count; ++index)
                {
                    Orbitron orbitron = mOrbitronPool[index];
                    if (orbitron.GetOwner() == null)
                    {
                        if (orbitron.Alive)
                        {
                            if (orbitron.PendingPacket == PacketTypes.Collision && !worldDataPending)
                            {
                                SendCollisionOrbitron(orbitron);
                                sentMessage = true;
                            }
                            if (orbitron.PendingPacket == PacketTypes.CollisionHole)
                            {
                                SendCollisionHoleOrbitron(orbitron);
                                sentMessage = true;
                            }
                        }
                        // Every unowned orbitron's flag is cleared here, whether sent or not,
                        // including those of dead orbitrons.
                        orbitron.PendingPacket = PacketTypes.None;
                    }
                }

                // Byte counters match the one-byte index on the wire. List position is the body's
                // only identity, so both machines must hold these lists in the same order.
                for (byte index = 0; index < mGravityActors.Count; ++index)
                {
                    Actor actor = mGravityActors[index];
                    if (actor.PendingPacket == PacketTypes.Collision)
                    {
                        if (!worldDataPending)
                        {
                            SendCollisionGravityActor(actor, index);
                            sentMessage = true;
                        }

                        actor.PendingPacket = PacketTypes.None;
                    }
                    if (actor.PendingPacket == PacketTypes.CollisionHole)
                    {
                        SendCollisionHoleGravityActor(actor, index);
                        actor.PendingPacket = PacketTypes.None;
                        sentMessage = true;
                    }
                }

                for (byte index = 0; index < mPlanets.Count; ++index)
                {
                    Actor actor = mPlanets[index];
                    if (actor.PendingPacket == PacketTypes.Collision)
                    {
                        if (!worldDataPending)
                        {
                            SendCollisionPlanet(actor, index);
                            sentMessage = true;
                        }

                        actor.PendingPacket = PacketTypes.None;
                    }
                    else if (actor.PendingPacket == PacketTypes.CollisionHole)
                    {
                        SendCollisionHolePlanet(actor, index);
                        actor.PendingPacket = PacketTypes.None;
                        sentMessage = true;
                    }
                }

                for (byte index = 0; index < mAsteroids.Count; ++index)
                {
                    Actor actor = mAsteroids[index];
                    if (actor.PendingPacket == PacketTypes.Collision)
                    {
                        if (!worldDataPending)
                        {
                            SendCollisionAsteroid(actor, index);
                            sentMessage = true;
                        }

                        actor.PendingPacket = PacketTypes.None;
                    }
                    else if (actor.PendingPacket == PacketTypes.CollisionHole)
                    {
                        SendCollisionHoleAsteroid(actor, index);
                        actor.PendingPacket = PacketTypes.None;
                        sentMessage = true;
                    }
                }
            }

            return sentMessage;
        }

        /// <summary>
        /// Sends death packets for orbitrons, gravity actors, planets and asteroids flagged
        /// ActorDeath. Character death flags are only cleared here; character deaths have their own
        /// CharacterDeath packet in SendCharacterDeath.
        /// </summary>
        private bool SendCriticalEvents()
        {
            bool sentMessage = false;

            foreach (Character character in mCharacters)
            {
                if (character.PendingPacket == PacketTypes.ActorDeath)
                {
                    character.PendingPacket = PacketTypes.None;
                }
            }

            foreach (Orbitron orbitron in mOrbitrons)
            {
                if (orbitron.PendingPacket == PacketTypes.ActorDeath)
                {
                    // Unlike the other deaths, orbitron deaths are sent reliably, identified by
                    // pool index.
                    SendOrbitronDeath(orbitron);
                    orbitron.PendingPacket = PacketTypes.None;
                    sentMessage = true;
                }
            }

            for (byte index = 0; index < mGravityActors.Count; ++index)
            {
                Actor actor = mGravityActors[index];
                if (actor.PendingPacket == PacketTypes.ActorDeath)
                {
                    SendGravityActorDeath(actor, index);
                    actor.PendingPacket = PacketTypes.None;
                    sentMessage = true;
                }
            }

            for (byte index = 0; index < mPlanets.Count; ++index)
            {
                Actor actor = mPlanets[index];
                if (actor.PendingPacket == PacketTypes.ActorDeath)
                {
                    SendPlanetDeath(actor, index);
                    actor.PendingPacket = PacketTypes.None;
                    sentMessage = true;
                }
            }

            for (byte index = 0; index < mAsteroids.Count; ++index)
            {
                Actor actor = mAsteroids[index];
                if (actor.PendingPacket == PacketTypes.ActorDeath)
                {
                    SendAsteroidDeath(actor, index);
                    actor.PendingPacket = PacketTypes.None;
                    sentMessage = true;
                }
            }

            return sentMessage;
        }

        /// <summary>
        /// Reliable CharacterSpawn in the layout that SpawnCharacter(NetworkGamer) reads: owner id,
        /// packed position, orbitron count, then index and packed position for each orbitron.
        /// </summary>
        private void SendCharacterSpawn(Character character)
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            WritePacketHeader(packetWriter, PacketTypes.CharacterSpawn);
            packetWriter.Write(character.GetOwnerId());
            HalfVector2 hv = new HalfVector2(character.mPosition);
            packetWriter.Write(hv.PackedValue);
            packetWriter.Write((byte)character.GetOrbitrons().Count);
            foreach (Orbitron orbitron in character.GetOrbitrons())
            {
                packetWriter.Write(orbitron.Index);
                hv = new HalfVector2(orbitron.mPosition);
                packetWriter.Write(hv.PackedValue);
            }

            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
        }

        /// <summary>
        /// Reliable victim and killer ids; KillCharacter applies a -999.9 health change credited to
        /// the killer.
        /// </summary>
        public void SendCharacterDeath(Character character)
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            WritePacketHeader(packetWriter, PacketTypes.CharacterDeath);
            packetWriter.Write(character.GetOwnerId());
            packetWriter.Write(character.KillerId);

            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
        }

        /// <summary>
        /// target is only checked for null, and the packet is broadcast like every other. damage is
        /// sent as given, and ReceiveCharacterDamage applies it with that same sign.
        /// </summary>
        public void SendCharacterDamage(NetworkGamer target, Character character, float damage, byte killerId)
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            if (target != null)
            {
                WritePacketHeader(packetWriter, PacketTypes.CharacterDamage);
                packetWriter.Write(character.GetOwnerId());
                packetWriter.Write(damage);
                packetWriter.Write(killerId);

                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// Reliable attach event: pool index, new parent's owner id, packed position, velocity and
        /// facing, health as Alpha8, and the offset from the parent wrapped once across the field.
        /// Alpha8 keeps 256 steps over 0 to 1, so health outside that range is clamped and values
        /// arrive within about 0.004.
        /// </summary>
        public void SendOrbitronAttach(Orbitron orbitron)
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            WritePacketHeader(packetWriter, PacketTypes.OrbitronAttach);
            packetWriter.Write(orbitron.Index);
            packetWriter.Write(orbitron.GetParent().GetOwnerId());
            HalfVector2 hv = new HalfVector2(orbitron.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(orbitron.mVelocity);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(orbitron.GetFacing());
            packetWriter.Write(hv.PackedValue);
            Alpha8 alpha = new Alpha8(orbitron.GetHealth());
            packetWriter.Write(alpha.PackedValue);
            // The offset lets the receiver place the orbitron at the right distance from its own
            // copy of the parent, which may sit elsewhere.
            Vector2 pos = orbitron.mPosition - orbitron.GetParent().mPosition;
            ApplyExtentsCheap(ref pos);
            hv = new HalfVector2(pos);
            packetWriter.Write(hv.PackedValue);

            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
        }

        /// <summary>
        /// Reliable detach event carrying the same state as an attach, minus parent and offset.
        /// </summary>
        public void SendOrbitronDetach(Orbitron orbitron)
        {
            if (mGameState.IsLocal() || mCreationType != WorldCreationType.Full || !Initialised)
            {
                return;
            }

            WritePacketHeader(packetWriter, PacketTypes.OrbitronDetach);
            packetWriter.Write(orbitron.Index);
            HalfVector2 hv = new HalfVector2(orbitron.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(orbitron.mVelocity);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(orbitron.GetFacing());
            packetWriter.Write(hv.PackedValue);
            Alpha8 alpha = new Alpha8(orbitron.GetHealth());
            packetWriter.Write(alpha.PackedValue);

            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
        }


        /// <summary>
        /// Character collisions reuse the CharacterInput serialisation, and
        /// ReceiveCollisionCharacter deserialises them the same way.
        /// </summary>
        private void SendCollisionCharacter(Character character)
        {
            if (character != null && character.Alive)
            {
                WritePacketHeader(packetWriter, PacketTypes.CollisionCharacter);
                packetWriter.Write(character.GetOwnerId());
                character.Serialize(packetWriter, PacketTypes.CharacterInput);
                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// Orbitron collision: pool index, then packed position, velocity and facing.
        /// </summary>
        private void SendCollisionOrbitron(Orbitron actor)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionOrbitron);
            packetWriter.Write(actor.Index);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.GetFacing());
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        /// <summary>
        /// Body collisions send only list index, packed position and velocity; receivers derive
        /// facing from velocity.
        /// </summary>
        private void SendCollisionGravityActor(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionGravityActor);
            packetWriter.Write(index);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendCollisionPlanet(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionPlanet);
            packetWriter.Write(index);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendCollisionAsteroid(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionAsteroid);
            packetWriter.Write(index);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        /// <summary>
        /// Hole variants add the mCollisionHole byte right after the id or index, and the receiver
        /// passes it to PlayPendingWhiteHoleSounds.
        /// </summary>
        private void SendCollisionHoleCharacter(Character character)
        {
            if (character != null && character.Alive)
            {
                WritePacketHeader(packetWriter, PacketTypes.CollisionHoleCharacter);
                packetWriter.Write(character.GetOwnerId());
                packetWriter.Write(character.mCollisionHole);
                character.Serialize(packetWriter, PacketTypes.CharacterInput);
                mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
            }
        }

        private void SendCollisionHoleOrbitron(Orbitron actor)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionHoleOrbitron);
            packetWriter.Write(actor.Index);
            packetWriter.Write(actor.mCollisionHole);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.GetFacing());
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendCollisionHoleGravityActor(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionHoleGravityActor);
            packetWriter.Write(index);
            packetWriter.Write(actor.mCollisionHole);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendCollisionHolePlanet(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionHolePlanet);
            packetWriter.Write(index);
            packetWriter.Write(actor.mCollisionHole);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendCollisionHoleAsteroid(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.CollisionHoleAsteroid);
            packetWriter.Write(index);
            packetWriter.Write(actor.mCollisionHole);
            HalfVector2 hv = new HalfVector2(actor.mPosition);
            packetWriter.Write(hv.PackedValue);
            hv = new HalfVector2(actor.mVelocity);
            packetWriter.Write(hv.PackedValue);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        /// <summary>
        /// Gravity actor deaths use the generic ActorDeath type, which ReceiveNetworkData routes to
        /// ReceiveGravityActorDeath.
        /// </summary>
        private void SendGravityActorDeath(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.ActorDeath);
            packetWriter.Write(index);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendPlanetDeath(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.PlanetDeath);
            packetWriter.Write(index);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        private void SendAsteroidDeath(Actor actor, byte index)
        {
            WritePacketHeader(packetWriter, PacketTypes.AsteroidDeath);
            packetWriter.Write(index);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
        }

        public void SendOrbitronDeath(Orbitron actor)
        {
            WritePacketHeader(packetWriter, PacketTypes.OrbitronDeath);
            packetWriter.Write(actor.Index);
            mGameState.NetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable | SendDataOptions.InOrder);
        }

        /// <summary>
        /// Drains every waiting packet of the first local gamer and ignores packets from local
        /// senders. The header byte is split back into type and round. PlayerSet and WorldSetup are
        /// handled in any round; every other type is dropped unless its round matches mRoundId,
        /// then passed to its handler, which reads the rest of the packet from packetReader.
        /// </summary>
        private void ReceiveNetworkData()
        {
            if (mGameState.NetworkSession != null && mGameState.NetworkSession.LocalGamers.Count > 0)
            {
                while (mGameState.NetworkSession.LocalGamers[0].IsDataAvailable)
                {
                    NetworkGamer sender;
                    mGameState.NetworkSession.LocalGamers[0].ReceiveData(packetReader, out sender);

                    if (!sender.IsLocal)
                    {
                        byte headerByte = packetReader.ReadByte();
                        // Header 34 gives type 34 % 31 = 3 (WorldData) in round 1; header 3 gives
                        // WorldData in round 0.
                        PacketTypes packetType =(PacketTypes)(headerByte % (byte)PacketTypes.MaxPacketTypes);
                        byte roundId = (byte)((headerByte >= (byte)PacketTypes.MaxPacketTypes) ? 1 : 0);

                        if (packetType == PacketTypes.PlayerSet)
                        {
                            ReceivePlayerData(sender);
                        }
                        else if (packetType == PacketTypes.WorldSetup)
                        {
                            // Only non-hosts rebuild from a setup packet. The level is recreated
                            // through CreateLevel on the game state's world and filled from the
                            // rest of the packet, then the game switches to the playing screen and
                            // resets the game mode.
                            if (!mGameState.IsHost())
                            {
                                int levelIndex = packetReader.ReadByte();
                                if (levelIndex != mLevel)
                                {
                                    mGameState.Level = levelIndex;
                                }

                                // The round id is taken from the setup header so that later
                                // packets of this round pass the round check.
                                mRoundId = roundId;
                                World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, levelIndex, World.WorldCreationType.Full, false);
                                mGameState.mWorld.ReceiveWorldSetup(packetReader);

                                GameplayScreen gameplayScreen = mGameState.SetState(GamerState.Playing) as GameplayScreen;
                                gameplayScreen.EnterScreen();
                                mGameState.GameMode.Reset();
                            }
                        }
                        // packets from another round are ignored
                        else if (roundId != mRoundId)
                        {
                            continue;
                        }
                        else if (packetType == PacketTypes.GameResults)
                        {
                            ReceiveGameResults();
                        }
                        else if (packetType == PacketTypes.CharacterData)
                        {
                            ReceiveCharacterData(sender);
                        }
                        else if (packetType == PacketTypes.WorldData)
                        {
                            // The host ignores world snapshots, and so does any machine that has
                            // not yet received the setup.
                            if (!mGameState.NetworkSession.IsHost)
                            {
                                if (Initialised)
                                {
                                    ReceiveWorldData();
                                }
                            }
                        }
                        else if (packetType == PacketTypes.CharacterInput)
                        {
                            ReceiveCharacterInput(sender);
                        }
                        else if (packetType == PacketTypes.CharacterSpawn)
                        {
                            SpawnCharacter(sender);
                        }
                        else if (packetType == PacketTypes.PowerUpSpawn)
                        {
                            SpawnPowerup();
                        }
                        else if (packetType == PacketTypes.PowerUpCollect)
                        {
                            CollectPowerup();
                        }
                        else if (packetType == PacketTypes.CharacterDeath)
                        {
                            KillCharacter(sender);
                        }
                        else if (packetType == PacketTypes.CharacterDamage)
                        {
                            ReceiveCharacterDamage();
                        }
                        else if (packetType == PacketTypes.OrbitronAttach)
                        {
                            // Every field is read before any branch, so the reader reaches the
                            // packet's end whichever path is taken.
                            byte orbitronIndex = packetReader.ReadByte();
                            byte ownerIndex = packetReader.ReadByte();
                            HalfVector2 hv;
                            hv = new HalfVector2();
                            HalfVector2 netVelocity;
                            netVelocity = new HalfVector2();
                            HalfVector2 netFacing;
                            netFacing = new HalfVector2();
                            Alpha8 alpha;
                            alpha = new Alpha8();
                            HalfVector2 offset;
                            offset = new HalfVector2();
                            hv.PackedValue = packetReader.ReadUInt32();
                            netVelocity.PackedValue = packetReader.ReadUInt32();
                            netFacing.PackedValue = packetReader.ReadUInt32();
                            alpha.PackedValue = packetReader.ReadByte();
                            offset.PackedValue = packetReader.ReadUInt32();
                            // If the owner is unknown, the orbitron is dead here or the parent is
                            // dead, only the sent position is applied. Otherwise the orbitron is
                            // attached and placed along its current bearing from the parent.
                            Player player = mGameState.FindPlayerById(ownerIndex);
                            if (player != null)
                            {
                                if (mOrbitronPool[orbitronIndex].Alive)
                                {
                                    Character parent = player.Actor as Character;
                                    if (!parent.Alive)
                                    {
                                        mOrbitronPool[orbitronIndex].NetPosition = hv.ToVector2();
                                    }
                                    else
                                    {
                                        parent.AttachOrbitron(mOrbitronPool[orbitronIndex]);
                                        // The distance used is the smaller of the sent offset and
                                        // the current local offset, keeping the local direction;
                                        // at 1 unit or less the local offset is left unscaled.
                                        float desiredDist = offset.ToVector2().Length();
                                        Vector2 curOffset = mOrbitronPool[orbitronIndex].mPosition - parent.mPosition;
                                        ApplyExtentsCheap(ref curOffset);
                                        float currentDist = curOffset.Length();
                                        desiredDist = Math.Min(desiredDist, currentDist);
                                        if (desiredDist > 1)
                                        {
                                            curOffset.Normalize();
                                            curOffset = curOffset * desiredDist;
                                        }
                                        // Compared with the detachment distance D from
                                        // CalculateDetachmentDist(256): beyond D + 256 the
                                        // orbitron jumps straight there; beyond D - 128 it gets
                                        // NetPosition and a detachment distance of 640; closer
                                        // than that it only gets NetPosition. With D = 400,
                                        // distances of 700, 300 and 200 take these three paths.
                                        float detachmentDist = mOrbitronPool[orbitronIndex].CalculateDetachmentDist(256.0f);
                                        if (desiredDist > detachmentDist + 256.0f)
                                        {
                                            mOrbitronPool[orbitronIndex].Position = parent.mPosition + curOffset;
                                        }
                                        else if (desiredDist > detachmentDist - 128.0f)
                                        {
                                            mOrbitronPool[orbitronIndex].NetPosition = parent.mPosition + curOffset;
                                            mOrbitronPool[orbitronIndex].mDetachmentDist = 640.0f;
                                        }
                                        else
                                        {
                                            mOrbitronPool[orbitronIndex].NetPosition = parent.mPosition + curOffset;
                                        }
                                    }
                                }
                                else
                                {
                                    mOrbitronPool[orbitronIndex].NetPosition = hv.ToVector2();
                                }
                            }
                            else
                            {
                                mOrbitronPool[orbitronIndex].NetPosition = hv.ToVector2();
                            }

                            mOrbitronPool[orbitronIndex].mVelocity = netVelocity.ToVector2();
                            mOrbitronPool[orbitronIndex].SetFacing(netFacing.ToVector2());
                            mOrbitronPool[orbitronIndex].SetHealth(alpha.ToAlpha());
                        }
                        else if (packetType == PacketTypes.OrbitronDetach)
                        {
                            byte orbitronIndex = packetReader.ReadByte();
                            HalfVector2 hv;
                            hv = new HalfVector2();
                            HalfVector2 netVelocity;
                            netVelocity = new HalfVector2();
                            HalfVector2 netFacing;
                            netFacing = new HalfVector2();
                            Alpha8 alpha;
                            alpha = new Alpha8();
                            hv.PackedValue = packetReader.ReadUInt32();
                            netVelocity.PackedValue = packetReader.ReadUInt32();
                            netFacing.PackedValue = packetReader.ReadUInt32();
                            alpha.PackedValue = packetReader.ReadByte();
                            // Only a live orbitron that still has a parent is detached; the sent
                            // state is applied in every case.
                            if (mOrbitronPool[orbitronIndex].Alive && mOrbitronPool[orbitronIndex].GetParent() != null)
                            {
                                mOrbitronPool[orbitronIndex].GetParent().DetachOrbitron(mOrbitronPool[orbitronIndex]);
                            }
                            mOrbitronPool[orbitronIndex].NetPosition = hv.ToVector2();
                            mOrbitronPool[orbitronIndex].mVelocity = netVelocity.ToVector2();
                            mOrbitronPool[orbitronIndex].SetFacing(netFacing.ToVector2());
                            mOrbitronPool[orbitronIndex].SetHealth(alpha.ToAlpha());
                        }
                        else if (packetType == PacketTypes.OrbitronSpawn)
                        {
                            ReceiveSpawnOrbitron();
                        }
                        else if (packetType == PacketTypes.CollisionCharacter)
                        {
                            ReceiveCollisionCharacter(sender);
                        }
                        else if (packetType == PacketTypes.CollisionOrbitron)
                        {
                            ReceiveCollisionOrbitron();
                        }
                        else if (packetType == PacketTypes.CollisionGravityActor)
                        {
                            ReceiveCollisionGravityActor();
                        }
                        else if (packetType == PacketTypes.CollisionPlanet)
                        {
                            ReceiveCollisionPlanet();
                        }
                        else if (packetType == PacketTypes.CollisionAsteroid)
                        {
                            ReceiveCollisionAsteroid();
                        }
                        else if (packetType == PacketTypes.CollisionHoleCharacter)
                        {
                            ReceiveCollisionHoleCharacter(sender);
                        }
                        else if (packetType == PacketTypes.CollisionHoleOrbitron)
                        {
                            ReceiveCollisionHoleOrbitron();
                        }
                        else if (packetType == PacketTypes.CollisionHoleGravityActor)
                        {
                            ReceiveCollisionHoleGravityActor();
                        }
                        else if (packetType == PacketTypes.CollisionHolePlanet)
                        {
                            ReceiveCollisionHolePlanet();
                        }
                        else if (packetType == PacketTypes.CollisionHoleAsteroid)
                        {
                            ReceiveCollisionHoleAsteroid();
                        }
                        else if (packetType == PacketTypes.OrbitronDeath)
                        {
                            ReceiveOrbitronDeath();
                        }
                        else if (packetType == PacketTypes.ActorDeath)
                        {
                            ReceiveGravityActorDeath();
                        }
                        else if (packetType == PacketTypes.PlanetDeath)
                        {
                            ReceivePlanetDeath();
                        }
                        else if (packetType == PacketTypes.AsteroidDeath)
                        {
                            ReceiveAsteroidDeath();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the round from a WorldSetup packet in SendWorldSetup's order. It resets
        /// properties and players, recreates each player as human or AI and spawns its character at
        /// the sent point with the sent speed and health scale, then places orbitrons, creates
        /// power-ups and applies body states. A gamer id of -1, or one no longer in the session,
        /// makes the player AI. Marks the world initialised at the end.
        /// </summary>
        public void ReceiveWorldSetup(PacketReader packetReaderIn)
        {
            mGameState.InitProperties();
            mGameState.ClearPlayers();

            byte playerCount = packetReaderIn.ReadByte();
            for (int playerCtr = 0; playerCtr < playerCount; ++playerCtr)
            {
                int id = packetReaderIn.ReadInt32();                
                byte localIndex = packetReaderIn.ReadByte();
                PlayerData playerData = new PlayerData();
                playerData.Deserialize(packetReader);
                byte uniqueId = packetReaderIn.ReadByte();
                byte aiType = packetReaderIn.ReadByte();
                AILevel level = (AILevel)packetReaderIn.ReadByte();
                HalfVector2 hv;
                hv = new HalfVector2();
                hv.PackedValue = packetReaderIn.ReadUInt32();
                float maxVelocity = packetReaderIn.ReadSingle();
                float maxHealthScale = packetReaderIn.ReadSingle();

                bool isAiPlayer = true;
                Player player = null;
                // A gamer id that is not found marks a departed human, who is kept as an AI player
                // with (AI) appended to the name.
                if (id >= 0)
                {
                    NetworkGamer gamer = mGameState.NetworkSession.FindGamerById((byte)id);
                    if (gamer != null)
                    {
                        // Local index 0 starts a fresh PlayerSet on the gamer's Tag and later
                        // indices append to it, so one gamer's entries must arrive in order
                        // starting at 0.
                        if (localIndex == 0)
                        {
                            gamer.Tag = new PlayerSet();
                        }
                        ((PlayerSet)gamer.Tag).Players.Add(playerData);
                        player = mGameState.CreateHumanPlayer(gamer, playerData);
                        isAiPlayer = false;
                    }
                    if (isAiPlayer)
                    {
                        playerData.Name = playerData.Name + " (AI)";
                    }
                }

                if (isAiPlayer)
                {
                    player = mGameState.CreateAIPlayer(playerData);
                }
                
                player.UniqueId = uniqueId;
                // AI kind and skill are attached to every player, human or not.
                mGameState.AttachAI(player, aiType, level);
                Character character = SpawnCharacter(player.AI, player, hv.ToVector2());
                character.MaxVelocity = maxVelocity;
                character.mMaxHealthScale = maxHealthScale;
            }

            mGameState.SetUpVoiceFilters();

            // Reads exactly MaximumOrbitrons entries, so the sender's orbitron pool must hold that
            // many.
            for (int orbitronIndex = 0; orbitronIndex < World.MaximumOrbitrons; ++orbitronIndex)
            {
                byte ownerIndex = packetReaderIn.ReadByte();
                if (ownerIndex != 255)
                {
                    // Owned orbitrons are created by their character at the same pool index, so
                    // the owner must already have a character from the player loop above.
                    if (ownerIndex != 0)
                    {
                        Character character = FindCharacterById(ownerIndex);
                        character.CreateOrbitron(packetReaderIn.ReadVector2(), true, orbitronIndex);
                    }
                    else
                    {
                        Orbitron orbitron = CreateOrbitron(orbitronIndex); 
                        CharacterType type = (CharacterType)packetReaderIn.ReadByte();
                        orbitron.Initialize(packetReaderIn.ReadVector2(), type, true);
                    }
                }
            }

            // Power-ups are appended in type order, which relies on mPowerUps being empty, as
            // ClearActors leaves it.
            for (int powerUpIndex = 0; powerUpIndex < (int)PowerUpType.NumPowerUpTypes; ++powerUpIndex)
            {
                mPowerUps.Add(new PowerUp(this, packetReaderIn.ReadVector2(), (PowerUpType)powerUpIndex, 60.0f, packetReaderIn.ReadSingle()));
            }

            // Setup assigns positions directly, while ReceiveWorldData sets NetPosition instead.
            for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
            {
                if (!mGravityActors[gravityCtr].GetFixedPos())
                {
                    byte active = packetReader.ReadByte();

                    if (active == 1)
                    {
                        HalfVector2 hv;
                        hv = new HalfVector2();
                        hv.PackedValue = packetReader.ReadUInt32();
                        mGravityActors[gravityCtr].Position = hv.ToVector2();
                        hv.PackedValue = packetReader.ReadUInt32();
                        mGravityActors[gravityCtr].mVelocity = hv.ToVector2();
                        mGravityActors[gravityCtr].SetFacing(mGravityActors[gravityCtr].mVelocity);
                    }
                    else if (mGravityActors[gravityCtr].Alive)
                    {
                        mGravityActors[gravityCtr].Kill(true);
                    }
                }
            }
            for (int planetIndex = 0; planetIndex < mPlanets.Count; ++planetIndex)
            {
                byte active = packetReader.ReadByte();

                if (active == 1)
                {
                    HalfVector2 hv;
                    hv = new HalfVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mPlanets[planetIndex].Position = hv.ToVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mPlanets[planetIndex].mVelocity = hv.ToVector2();
                    mPlanets[planetIndex].SetFacing(mPlanets[planetIndex].mVelocity);
                }
                else if (mPlanets[planetIndex].Alive)
                {
                    mPlanets[planetIndex].Kill(true);
                }
            }
            for (int asteroidCtr = 0; asteroidCtr < mAsteroids.Count; ++asteroidCtr)
            {
                byte active = packetReader.ReadByte();

                if (active == 1)
                {
                    HalfVector2 hv;
                    hv = new HalfVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mAsteroids[asteroidCtr].Position = hv.ToVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mAsteroids[asteroidCtr].mVelocity = hv.ToVector2();
                    mAsteroids[asteroidCtr].SetFacing(mAsteroids[asteroidCtr].mVelocity);
                }
                else if (mAsteroids[asteroidCtr].Alive)
                {
                    mAsteroids[asteroidCtr].Kill(true);
                }
            }

            Initialised = true;
        }

        /// <summary>
        /// Updates the sender's PlayerSet in place when the sender's Tag already holds one;
        /// otherwise the rest of the packet is left unread.
        /// </summary>
        private void ReceivePlayerData(NetworkGamer sender)
        {
            if ((mGameState.NetworkSession != null) && (mGameState.NetworkSession.LocalGamers.Count > 0) && (sender != null))
            {
                PlayerSet playerSet = sender.Tag as PlayerSet;

                if (playerSet != null)
                {
                    playerSet.Deserialize(packetReader);
                }
            }
        }

        /// <summary>
        /// Applies the sent health change to the victim's actor, credited to the killer. Both
        /// players must be known, and the victim's actor must be alive and accept the change.
        /// </summary>
        private void ReceiveCharacterDamage()
        {
            byte ownerIndex = packetReader.ReadByte();
            float damage = packetReader.ReadSingle();
            byte killerIndex = packetReader.ReadByte();

            Player owner = mGameState.FindPlayerById(ownerIndex);
            Player killer = mGameState.FindPlayerById(killerIndex);

            if (owner != null && killer != null && owner.Actor != null && owner.Actor.Alive)
            {
                if (owner.Actor.CanModifyHealth(damage))
                {
                    owner.Actor.ModifyHealth(damage, killer);
                }
            }
        }

        /// <summary>
        /// Applies a host snapshot in SendWorldData's order, and a level mismatch abandons the rest
        /// of the packet. Live bodies get NetPosition, velocity and facing from velocity; bodies
        /// reported dead are killed, with the black hole sound check. For orbitrons, an owner of 0
        /// carries state, which is applied when the local copy is free; otherwise the local copy is
        /// detached and the values discarded. Owned entries carry nothing, and 255 kills the local
        /// copy.
        /// </summary>
        private void ReceiveWorldData()
        {
            if (packetReader == null)
            {
                return;
            }

            byte levelIndex = packetReader.ReadByte();

            if (levelIndex != mLevel)
            {
                return;
            }

            for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
            {
                if (!mGravityActors[gravityCtr].GetFixedPos())
                {
                    byte active = packetReader.ReadByte();

                    if (active == 1)
                    {
                        HalfVector2 hv;
                        hv = new HalfVector2();
                        hv.PackedValue = packetReader.ReadUInt32();
                        mGravityActors[gravityCtr].NetPosition = hv.ToVector2();
                        hv.PackedValue = packetReader.ReadUInt32();
                        mGravityActors[gravityCtr].mVelocity = hv.ToVector2();
                        mGravityActors[gravityCtr].SetFacing(mGravityActors[gravityCtr].mVelocity);
                    }
                    else if (mGravityActors[gravityCtr].Alive)
                    {
                        mGravityActors[gravityCtr].Kill(true);
                        PlayPendingBlackHoleDeathSounds(mGravityActors[gravityCtr]);
                    }
                }
            }
            for (byte planetIndex = 0; planetIndex < mPlanets.Count; ++planetIndex)
            {
                byte active = packetReader.ReadByte();

                if (active == 1)
                {
                    HalfVector2 hv;
                    hv = new HalfVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mPlanets[planetIndex].NetPosition = hv.ToVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mPlanets[planetIndex].mVelocity = hv.ToVector2();
                    mPlanets[planetIndex].SetFacing(mPlanets[planetIndex].mVelocity);
                }
                else if (mPlanets[planetIndex].Alive)
                {
                    mPlanets[planetIndex].Kill(true);
                    PlayPendingBlackHoleDeathSounds(mPlanets[planetIndex]);
                }
            }
            for (byte asteroidCtr = 0; asteroidCtr < mAsteroids.Count; ++asteroidCtr)
            {
                byte active = packetReader.ReadByte();

                if (active == 1)
                {
                    HalfVector2 hv;
                    hv = new HalfVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mAsteroids[asteroidCtr].NetPosition = hv.ToVector2();
                    hv.PackedValue = packetReader.ReadUInt32();
                    mAsteroids[asteroidCtr].mVelocity = hv.ToVector2();
                    mAsteroids[asteroidCtr].SetFacing(mAsteroids[asteroidCtr].mVelocity);
                }
                else if (mAsteroids[asteroidCtr].Alive)
                {
                    mAsteroids[asteroidCtr].Kill(true);
                    PlayPendingBlackHoleDeathSounds(mAsteroids[asteroidCtr]);
                }
            }
            // Reads MaximumOrbitrons entries while the host writes one per pooled orbitron, so the
            // pool sizes must match.
            for (int orbitronCtr = 0; orbitronCtr < World.MaximumOrbitrons; ++orbitronCtr)
            {
                byte ownerIndex = packetReader.ReadByte();

                if (ownerIndex != 255)
                {
                    if (ownerIndex == 0)
                    {
                        if (mOrbitronPool[orbitronCtr].GetParent() == null)
                        {
                            HalfVector2 hv;
                            hv = new HalfVector2();
                            hv.PackedValue = packetReader.ReadUInt32();
                            mOrbitronPool[orbitronCtr].NetPosition = hv.ToVector2();
                            hv.PackedValue = packetReader.ReadUInt32();
                            mOrbitronPool[orbitronCtr].mVelocity = hv.ToVector2();
                            hv.PackedValue = packetReader.ReadUInt32();
                            mOrbitronPool[orbitronCtr].SetFacing(hv.ToVector2());
                        }
                        else
                        {
                            mOrbitronPool[orbitronCtr].GetParent().DetachOrbitron(mOrbitronPool[orbitronCtr]);
                            // the host sent its position, velocity and facing all the same
                            packetReader.ReadUInt32();
                            packetReader.ReadUInt32();
                            packetReader.ReadUInt32();
                        }
                    }
                }
                else if (mOrbitronPool[orbitronCtr].Alive)
                {
                    mOrbitronPool[orbitronCtr].Kill(false);
                    PlayPendingBlackHoleDeathSounds(mOrbitronPool[orbitronCtr]);
                }
            }
        }

        /// <summary>
        /// Copies rank, rank change, score and lives into known players; for unknown ids the four
        /// ints are still read to keep alignment. A winner of 0 means no winner. The game is then
        /// marked over and finalised as a team or solo game.
        /// </summary>
        private void ReceiveGameResults()
        {
            byte winnerIndex = packetReader.ReadByte();

            byte count = packetReader.ReadByte();
            for (int i = 0; i < count; ++i)
            {
                byte playerIndex = packetReader.ReadByte();
                Player player = mGameState.FindPlayerById(playerIndex);
                if (player != null)
                {
                    player.PlayerData.Rank = packetReader.ReadInt32();
                    player.PlayerData.RankChange = packetReader.ReadInt32();
                    player.PlayerData.Score = packetReader.ReadInt32();
                    player.PlayerData.Lives = packetReader.ReadInt32();
                }
                else
                {
                    packetReader.ReadInt32();
                    packetReader.ReadInt32();
                    packetReader.ReadInt32();
                    packetReader.ReadInt32();
                }
            }

            if (winnerIndex == 0)
            {
                mGameState.GameMode.Winner = null;
            }
            else
            {
                mGameState.GameMode.Winner = mGameState.FindPlayerById(winnerIndex);
            }

            mGameState.GameMode.mGameOver = true;
            if (mGameState.IsTeamGame())
            {
                mGameState.GameMode.TeamFinalise(false);
            }
            else
            {
                mGameState.GameMode.Finalise(false);
            }
        }

        /// <summary>
        /// Applies a CharacterData packet to the character owned by the sent id, then the orbitron
        /// states. Each orbitron's state is used only while the loop count is below the local
        /// character's orbitron count; the rest are read and discarded.
        /// </summary>
        private void ReceiveCharacterData(NetworkGamer sender)
        {
            if (sender != null)
            {
                byte ownerIndex = packetReader.ReadByte();
                Character character = FindCharacterById(ownerIndex);
                Character.Deserialize(character, packetReader, PacketTypes.CharacterData, false);
                byte orbitronCount = packetReader.ReadByte();

                for (byte i = 0; i < orbitronCount; ++i)
                {
                    byte orbitronIndex = packetReader.ReadByte();
                    HalfVector2 curPosition;
                    curPosition = new HalfVector2();
                    HalfVector2 curVelocity;
                    curVelocity = new HalfVector2();
                    HalfVector2 facing;
                    facing = new HalfVector2();
                    curPosition.PackedValue = packetReader.ReadUInt32();
                    curVelocity.PackedValue = packetReader.ReadUInt32();
                    facing.PackedValue = packetReader.ReadUInt32();

                    if (i < character.GetOrbitrons().Count)
                    {
                        mOrbitronPool[orbitronIndex].NetPosition = curPosition.ToVector2();
                        mOrbitronPool[orbitronIndex].mVelocity = curVelocity.ToVector2();
                        mOrbitronPool[orbitronIndex].SetFacing(facing.ToVector2());
                    }
                }
            }
        }

        private void ReceiveCharacterInput(NetworkGamer sender)
        {
            if (sender != null)
            {
                byte ownerIndex = packetReader.ReadByte();
                Character character = FindCharacterById(ownerIndex);
                Character.Deserialize(character, packetReader, PacketTypes.CharacterInput, false);
            }
        }

        /// <summary>
        /// Plays the black-hole-in sound for the first unlinked black hole whose centre lies within
        /// a third of its radius from the actor; a hole of radius 90 counts actors within 30 units.
        /// Holes linked to a white hole are skipped.
        /// </summary>
        private void PlayPendingBlackHoleDeathSounds(Actor actor)
        {
            if (actor == null)
            {
                return;
            }

            foreach (Object gravityActor in mGravityActors)
            {
                BlackHole blackHole = gravityActor as BlackHole;
                if (blackHole != null && blackHole.GetWhiteHole() == null)
                {
                    float effectRadius = blackHole.mRadius / 3.0f;
                    Vector2 separationVector = CalculateDir(actor, blackHole);
                    if (separationVector.LengthSquared() < effectRadius * effectRadius)
                    {
                        PlaySoundEffect(SoundEffectID.BlackHoleIn, blackHole, 0.0f, 0.0f);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Plays the in and out sounds for the black hole at holeIndex in the black hole pool and
        /// for its white hole. Nothing plays unless that entry exists, is alive and has a partner.
        /// </summary>
        private void PlayPendingWhiteHoleSounds(byte holeIndex)
        {
            if (holeIndex < mBlackHolePool.Count && mBlackHolePool[holeIndex] != null &&
                mBlackHolePool[holeIndex].Alive && mBlackHolePool[holeIndex].GetWhiteHole() != null)
            {
                PlaySoundEffect(SoundEffectID.BlackHoleIn, mBlackHolePool[holeIndex], 0.0f, 0.0f);
                PlaySoundEffect(SoundEffectID.WhiteHoleOut, mBlackHolePool[holeIndex].GetWhiteHole(), 0.0f, 0.0f);
            }
        }

        private void ReceiveCollisionCharacter(NetworkGamer sender)
        {
            byte ownerIndex = packetReader.ReadByte();
            Character character = FindCharacterById(ownerIndex);
            Character.Deserialize(character, packetReader, PacketTypes.CharacterInput, false);
        }

        /// <summary>
        /// Plain collisions set NetPosition, while the hole variants below assign Position
        /// directly.
        /// </summary>
        private void ReceiveCollisionOrbitron()
        {
            byte index = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netFacing;
            netFacing = new HalfVector2();
            netFacing.PackedValue = packetReader.ReadUInt32();
            mOrbitronPool[index].NetPosition = hv.ToVector2();
            mOrbitronPool[index].mVelocity = netVelocity.ToVector2();
            mOrbitronPool[index].SetFacing(netFacing.ToVector2());
        }

        private void ReceiveCollisionGravityActor()
        {
            byte index = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();

            if (index < mGravityActors.Count)
            {
                mGravityActors[index].NetPosition = hv.ToVector2();
                mGravityActors[index].mVelocity = netVelocity.ToVector2();
                mGravityActors[index].SetFacing(mGravityActors[index].mVelocity);
            }
        }

        private void ReceiveCollisionPlanet()
        {
            byte index = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();

            if (index < mPlanets.Count)
            {
                mPlanets[index].NetPosition = hv.ToVector2();
                mPlanets[index].mVelocity = netVelocity.ToVector2();
                mPlanets[index].SetFacing(mPlanets[index].mVelocity);
            }
        }

        private void ReceiveCollisionAsteroid()
        {
            byte index = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();
            if (index < mAsteroids.Count)
            {
                mAsteroids[index].NetPosition = hv.ToVector2();
                mAsteroids[index].mVelocity = netVelocity.ToVector2();
                mAsteroids[index].SetFacing(mAsteroids[index].mVelocity);
            }
        }

        /// <summary>
        /// The hole index comes before the character state, and the last Deserialize argument is
        /// true here, unlike in the plain collision receivers.
        /// </summary>
        private void ReceiveCollisionHoleCharacter(NetworkGamer sender)
        {
            byte ownerIndex = packetReader.ReadByte();
            byte holeIndex = packetReader.ReadByte();
            Character character = FindCharacterById(ownerIndex);
            Character.Deserialize(character, packetReader, PacketTypes.CharacterInput, true);
            PlayPendingWhiteHoleSounds(holeIndex);
        }

        private void ReceiveCollisionHoleOrbitron()
        {
            byte index = packetReader.ReadByte();
            byte holeIndex = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netFacing;
            netFacing = new HalfVector2();
            netFacing.PackedValue = packetReader.ReadUInt32();
            mOrbitronPool[index].Position = hv.ToVector2();
            mOrbitronPool[index].mVelocity = netVelocity.ToVector2();
            mOrbitronPool[index].SetFacing(netFacing.ToVector2());
            PlayPendingWhiteHoleSounds(holeIndex);
        }

        private void ReceiveCollisionHoleGravityActor()
        {
            byte index = packetReader.ReadByte();
            byte holeIndex = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();

            if (index < mGravityActors.Count)
            {
                mGravityActors[index].Position = hv.ToVector2();
                mGravityActors[index].mVelocity = netVelocity.ToVector2();
                mGravityActors[index].SetFacing(mGravityActors[index].mVelocity);
                PlayPendingWhiteHoleSounds(holeIndex);
            }
        }

        private void ReceiveCollisionHolePlanet()
        {
            byte index = packetReader.ReadByte();
            byte holeIndex = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();

            if (index < mPlanets.Count)
            {
                mPlanets[index].Position = hv.ToVector2();
                mPlanets[index].mVelocity = netVelocity.ToVector2();
                mPlanets[index].SetFacing(mPlanets[index].mVelocity);
                PlayPendingWhiteHoleSounds(holeIndex);
            }
        }

        private void ReceiveCollisionHoleAsteroid()
        {
            byte index = packetReader.ReadByte();
            byte holeIndex = packetReader.ReadByte();
            HalfVector2 hv;
            hv = new HalfVector2();
            hv.PackedValue = packetReader.ReadUInt32();
            HalfVector2 netVelocity;
            netVelocity = new HalfVector2();
            netVelocity.PackedValue = packetReader.ReadUInt32();

            if (index < mAsteroids.Count)
            {
                mAsteroids[index].Position = hv.ToVector2();
                mAsteroids[index].mVelocity = netVelocity.ToVector2();
                mAsteroids[index].SetFacing(mAsteroids[index].mVelocity);
                PlayPendingWhiteHoleSounds(holeIndex);
            }
        }

        /// <summary>
        /// Kills only an in-range body that is still alive, so a repeated death packet does
        /// nothing.
        /// </summary>
        private void ReceiveGravityActorDeath()
        {
            byte index = packetReader.ReadByte();

            if (index < mGravityActors.Count && mGravityActors[index].Alive)
            {
                mGravityActors[index].Kill(true);
                PlayPendingBlackHoleDeathSounds(mGravityActors[index]);
            }
        }

        private void ReceivePlanetDeath()
        {
            byte index = packetReader.ReadByte();

            if (index < mPlanets.Count && mPlanets[index].Alive)
            {
                mPlanets[index].Kill(true);
                PlayPendingBlackHoleDeathSounds(mPlanets[index]);
            }
        }

        private void ReceiveAsteroidDeath()
        {
            byte index = packetReader.ReadByte();

            if (index < mAsteroids.Count && mAsteroids[index].Alive)
            {
                mAsteroids[index].Kill(true);
                PlayPendingBlackHoleDeathSounds(mAsteroids[index]);
            }
        }

        private void ReceiveOrbitronDeath()
        {
            byte index = packetReader.ReadByte();

            if (mOrbitronPool[index].Alive)
            {
                mOrbitronPool[index].Kill(true);
                PlayPendingBlackHoleDeathSounds(mOrbitronPool[index]);
            }
        }

        /// <summary>
        /// True when the two centres lie within the sum of the radii, inclusive. A dead actor2 or
        /// the same actor never collides. The distance comes from CalculateDir, which wraps the
        /// difference once across the field. Radii 10 and 20 at 30 apart give 900 ≤ 900, a hit.
        /// </summary>
        public bool TestCollision(Actor actor1, ref Vector2 actor1Pos, Actor actor2)
        {
            if (!actor2.Alive || actor1 == actor2)
            {
                return false;
            }

            // Also wraps the caller's position copy toward actor2.
            ApplyExtents(ref actor1Pos, ref actor2.mPosition);
            Vector2 separationVector = CalculateDir(actor1, actor2);
            float distanceSquared = separationVector.LengthSquared();
            float collisionDistanceSquared = (float)Math.Pow(actor1.mRadius + actor2.mRadius, 2);

            if (distanceSquared <= collisionDistanceSquared)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same test with actor2's radius replaced by the given one; UpdatePhysics passes 0 for
        /// holes.
        /// </summary>
        public bool TestCollision(Actor actor1, ref Vector2 actor1Pos, Actor actor2, float actor2Radius)
        {
            if (!actor2.Alive || actor1 == actor2)
            {
                return false;
            }

            ApplyExtents(ref actor1Pos, ref actor2.mPosition);
            Vector2 separationVector = CalculateDir(actor1, actor2);
            float distanceSquared = separationVector.LengthSquared();
            float collisionDistanceSquared = (float)Math.Pow(actor1.mRadius + actor2Radius, 2);

            if (distanceSquared <= collisionDistanceSquared)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Force magnitude G / d² × dt, given with opposite signs to the two actors along the same
        /// unit vector. With d² = 10000 and dt = 1/60, 6000 / 10000 / 60 = 0.01. Each actor's own
        /// ApplyGravity turns this into motion.
        /// </summary>
        private void ApplyGravity(ref float dt, Actor actor1, Actor actor2, ref float separationDistanceSquared, ref Vector2 separationVector)
        {
            float force2 = mGravityConstant / separationDistanceSquared * dt;
            float force1 = -force2;

            actor1.ApplyGravity(ref force1, ref separationVector, actor2);
            actor2.ApplyGravity(ref force2, ref separationVector, actor1);
        }

        /// <summary>
        /// Only actor2 is pulled and actor1 is untouched; this is how gravity sources act on
        /// planets, asteroids, characters and orbitrons in UpdateGravity.
        /// </summary>
        private void ApplyGravitySingle(ref float dt, Actor actor1, Actor actor2, ref float separationDistanceSquared, ref Vector2 separationVector)
        {
            float force2 = mGravityConstant / separationDistanceSquared * dt;

            actor2.ApplyGravity(ref force2, ref separationVector, actor1);
        }

        /// <summary>
        /// The direction runs from actor2 to actor1, wrapped and normalised. The squared distance
        /// is floored at the squared sum of the radii, so overlapping bodies never get unbounded
        /// force: bodies of radius 40 and 60 that are closer than 100 are treated as 100 apart.
        /// </summary>
        public void ApplyGravity(ref float dt, Actor actor1, Actor actor2)
        {
            Vector2 separationVector = CalculateDir(actor2, actor1);
            float distanceSquared = separationVector.LengthSquared();
            float collisionDistanceSquared = (float)Math.Pow(actor1.mRadius + actor2.mRadius, 2);
            float minDistanceSquared = Math.Max(collisionDistanceSquared, distanceSquared);
            separationVector.Normalize();

            ApplyGravity(ref dt, actor1, actor2, ref minDistanceSquared, ref separationVector);
        }

        /// <summary>
        /// Same distance floor and direction as above, but the pull is one-way onto actor2.
        /// </summary>
        public void ApplyGravitySingle(ref float dt, Actor actor1, Actor actor2)
        {
            Vector2 separationVector = CalculateDir(actor2, actor1);
            float distanceSquared = separationVector.LengthSquared();
            float collisionDistanceSquared = (float)Math.Pow(actor1.mRadius + actor2.mRadius, 2);
            float minDistanceSquared = Math.Max(collisionDistanceSquared, distanceSquared);
            separationVector.Normalize();

            ApplyGravitySingle(ref dt, actor1, actor2, ref minDistanceSquared, ref separationVector);
        }

        /// <summary>
        /// Applies mutual gravity once to each pair of gravity actors; each inner loop starts just
        /// after the outer actor's own index, found with IndexOf.
        /// </summary>
        private static void UpdateGravityGravityObjects(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int index1 = 0; index1 < world.mGravityActors.Count; ++index1)
            {
                Actor actor1 = world.mGravityActors[index1];

                if (actor1.Alive)
                {
                    int lowerBound = world.mGravityActors.IndexOf(actor1) + 1;

                    for (int index2 = lowerBound; index2 < world.mGravityActors.Count; ++index2)
                    {
                        world.ApplyGravity(ref dt, actor1, world.mGravityActors[index2]);
                    }
                }
            }
        }

        /// <summary>
        /// Mutual gravity between each live gravity actor and every asteroid, dead or alive.
        /// </summary>
        private static void UpdateGravityAsteroids(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int index1 = 0; index1 < world.mGravityActors.Count; ++index1)
            {
                Actor actor1 = world.mGravityActors[index1];

                if (actor1.Alive)
                {
                    for (int index2 = 0; index2 < world.mAsteroids.Count; ++index2)
                    {
                        Actor actor2 = world.mAsteroids[index2];

                        world.ApplyGravity(ref dt, actor1, actor2);
                    }
                }
            }
        }

        /// <summary>
        /// Mutual gravity between each live gravity actor and each live character.
        /// </summary>
        private static void UpdateGravityCharacters(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int index1 = 0; index1 < world.mGravityActors.Count; ++index1)
            {
                Actor actor1 = world.mGravityActors[index1];

                if (actor1.Alive)
                {
                    for (int index2 = 0; index2 < world.mCharacters.Count; ++index2)
                    {
                        Character actor2 = world.mCharacters[index2];

                        if (actor2.Alive)
                        {
                            world.ApplyGravity(ref dt, actor1, actor2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mutual gravity between each live gravity actor and every active orbitron.
        /// </summary>
        private static void UpdateGravityOrbitrons(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int index1 = 0; index1 < world.mGravityActors.Count; ++index1)
            {
                Actor actor1 = world.mGravityActors[index1];

                if (actor1.Alive)
                {
                    for (int index2 = 0; index2 < world.mOrbitrons.Count; ++index2)
                    {
                        Orbitron actor2 = world.mOrbitrons[index2];

                        world.ApplyGravity(ref dt, actor1, actor2);
                    }
                }
            }
        }

        /// <summary>
        /// Does one slice of the gravity work, for the slice named in the state. Gravity-actor
        /// pairs are split by (start + second index) % divisor, so with two slices, slice 0 takes
        /// even second indices and slice 1 odd ones. Planets, asteroids and orbitrons are split
        /// into ranges from start × count / divisor to (start + 1) × count / divisor: with five
        /// asteroids, slice 0 takes 0–1 and slice 1 takes 2–4. All pulls here are mutual.
        /// </summary>
        private static void UpdateGravityFunction(object stateInfo)
        {
            UpdateState updateState = stateInfo as UpdateState;
            float dt = (float)updateState.gameTime.ElapsedGameTime.TotalSeconds;
            World world = updateState.world;

            int divisor = updateState.divisor;
            int start = updateState.start;
            int lowerBound = 0;
            int upperBound = 0;

            for (int obj1Ctr = 0; obj1Ctr < world.mGravityActors.Count; ++obj1Ctr)
            {
                Actor actor1 = world.mGravityActors[obj1Ctr];

                if (actor1.Alive)
                {
                    for (int obj2Ctr = obj1Ctr + 1; obj2Ctr < world.mGravityActors.Count; ++obj2Ctr)
                    {
                        if ((start + obj2Ctr) % divisor == 0)
                        {
                            world.ApplyGravity(ref dt, actor1, world.mGravityActors[obj2Ctr]);
                        }
                    }

                    // planets
                    int count = world.mPlanets.Count;
                    lowerBound = start * count / divisor;
                    upperBound = (start + 1) * count / divisor;

                    for (int obj2Ctr = lowerBound; obj2Ctr < upperBound; ++obj2Ctr)
                    {
                        Actor actor2 = world.mPlanets[obj2Ctr];

                        world.ApplyGravity(ref dt, actor1, actor2);
                    }

                    // asteroids
                    count = world.mAsteroids.Count;
                    lowerBound = start * count / divisor;
                    upperBound = (start + 1) * count / divisor;

                    for (int obj2Ctr = lowerBound; obj2Ctr < upperBound; ++obj2Ctr)
                    {
                        Actor actor2 = world.mAsteroids[obj2Ctr];

                        world.ApplyGravity(ref dt, actor1, actor2);
                    }

                    // characters
                    count = world.mCharacters.Count;
                    lowerBound = start * count / divisor;
                    upperBound = (start + 1) * count / divisor;

                    for (int obj2Ctr = 0; obj2Ctr < world.mCharacters.Count; ++obj2Ctr)
                    {
                        Character actor2 = world.mCharacters[obj2Ctr];

                        if (actor2.Alive)
                        {
                            world.ApplyGravity(ref dt, actor1, actor2);
                        }
                    }

                    // orbitrons
                    count = world.mOrbitrons.Count;
                    lowerBound = start * count / divisor;
                    upperBound = (start + 1) * count / divisor;

                    for (int obj2Ctr = lowerBound; obj2Ctr < upperBound; ++obj2Ctr)
                    {
                        Orbitron actor2 = world.mOrbitrons[obj2Ctr];

                        world.ApplyGravity(ref dt, actor1, actor2);
                    }
                }
            }
        }

        /// <summary>
        /// The pass that UpdatePhysics runs through UpdateGravityObjects. Each live gravity actor
        /// pulls, and is pulled by, every later gravity actor, and pulls one way on every planet,
        /// asteroid, live character and active orbitron. The work per frame grows with gravity
        /// actors times all bodies.
        /// </summary>
        private void UpdateGravity(float dt)
        {
            for (int index1 = 0; index1 < mGravityActors.Count; ++index1)
            {
                Actor gravityActor1 = mGravityActors[index1];

                if (gravityActor1.Alive)
                {
                    int lowerBound = index1 + 1;

                    for (int index2 = lowerBound; index2 < mGravityActors.Count; ++index2)
                    {
                        ApplyGravity(ref dt, gravityActor1, mGravityActors[index2]);
                    } foreach (Actor planet in mPlanets)
                    {
                        ApplyGravitySingle(ref dt, gravityActor1, planet);
                    } foreach (Actor asteroid in mAsteroids)
                    {
                        ApplyGravitySingle(ref dt, gravityActor1, asteroid);
                    } foreach (Character character in mCharacters)
                    {
                        if (character.Alive)
                        {
                            ApplyGravitySingle(ref dt, gravityActor1, character);
                        }
                    }
                    foreach (Orbitron orbitron in mOrbitrons)
                    {
                        ApplyGravitySingle(ref dt, gravityActor1, orbitron);
                    }
                }
            }
        }

        private void UpdateGravityObjects(GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            UpdateGravity(dt);
        }

        /// <summary>
        /// Returns null when sounds are disabled for this world, so callers must accept a null
        /// instance.
        /// </summary>
        public SoundEffectInstance PlaySoundEffect(SoundEffectID id, Actor actor, float emitterRadius, float pitchOffset)
        {
            if (!mDisableSoundEffects)
            {
                return SoundManager.sInstance.PlaySoundEffect(id, actor, emitterRadius, pitchOffset);
            }

            return null;
        }

        /// <summary>
        /// Pre-draw for gravity actors, planets and power-ups.
        /// </summary>
        public void PreDrawMisc(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int gravityCtr = 0; gravityCtr < world.mGravityActors.Count; ++gravityCtr)
            {
                Actor actor = world.mGravityActors[gravityCtr];

                actor.PreDraw(dt);
            }

            for (int planetCtr = 0; planetCtr < world.mPlanets.Count; ++planetCtr)
            {
                Actor actor = world.mPlanets[planetCtr];

                actor.PreDraw(dt);
            }

            for (int powerUpCtr = 0; powerUpCtr < world.mPowerUps.Count; ++powerUpCtr)
            {
                Actor actor = world.mPowerUps[powerUpCtr];

                actor.PreDraw(dt);
            }
        }

        public void PreDrawAsteroids(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int asteroidCtr = 0; asteroidCtr < world.mAsteroids.Count; ++asteroidCtr)
            {
                Actor actor = world.mAsteroids[asteroidCtr];

                actor.PreDraw(dt);
            }
        }

        public void PreDrawCharacters(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int characterCtr = 0; characterCtr < world.mCharacters.Count; ++characterCtr)
            {
                Actor actor = world.mCharacters[characterCtr];

                actor.PreDraw(dt);
            }
        }

        public void PreDrawOrbitrons(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int orbitronCtr = 0; orbitronCtr < world.mOrbitrons.Count; ++orbitronCtr)
            {
                Actor actor = world.mOrbitrons[orbitronCtr];

                actor.PreDraw(dt);
            }
        }

        public void PreDrawStaticActors(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int staticActorCtr = 0; staticActorCtr < world.mStaticActors.Count; ++staticActorCtr)
            {
                Actor actor = world.mStaticActors[staticActorCtr];

                actor.PreDraw(dt);
            }
        }

        public void PreDrawProjectiles(object stateInfo)
        {
            float dt = (float)((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds;
            World world = ((UpdateState)stateInfo).world;

            for (int projectileCtr = 0; projectileCtr < world.mProjectiles.Count; ++projectileCtr)
            {
                Actor actor = world.mProjectiles[projectileCtr];

                actor.PreDraw(dt);
            }
        }

        /// <summary>
        /// Slice version covering every list with the same range split as UpdateGravityFunction,
        /// start × count / divisor up to (start + 1) × count / divisor, so the slices together
        /// cover each list exactly once. With 7 planets and divisor 2 the ranges are 0–2 and 3–6.
        /// </summary>
        public void PreDrawFunction(object stateInfo)
        {
            UpdateState updateState = stateInfo as UpdateState;
            float dt = (float)updateState.gameTime.ElapsedGameTime.TotalSeconds;
            World world = updateState.world;

            int divisor = updateState.divisor;
            int start = updateState.start;

            int count = world.mGravityActors.Count;
            int lowerBound = start * count / divisor;
            int upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mGravityActors[objCtr].PreDraw(dt);
            }

            count = world.mPlanets.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mPlanets[objCtr].PreDraw(dt);
            }

            count = world.mPowerUps.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mPowerUps[objCtr].PreDraw(dt);
            }

            count = world.mAsteroids.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mAsteroids[objCtr].PreDraw(dt);
            }

            count = world.mCharacters.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mCharacters[objCtr].PreDraw(dt);
            }

            count = world.mOrbitrons.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mOrbitrons[objCtr].PreDraw(dt);
            }

            count = world.mStaticActors.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mStaticActors[objCtr].PreDraw(dt);
            }

            count = world.mProjectiles.Count;
            lowerBound = start * count / divisor;
            upperBound = (start + 1) * count / divisor;

            for (int objCtr = lowerBound; objCtr < upperBound; ++objCtr)
            {
                world.mProjectiles[objCtr].PreDraw(dt);
            }
        }

        /// <summary>
        /// Runs the six pre-draw passes in order on one shared state, then advances particles
        /// unless no game time elapsed.
        /// </summary>
        public virtual void PreDraw(GameTime gameTime)
        {
            mPreDrawStateInfo.gameTime = gameTime;

            for (int functionCtr = 0; functionCtr < mPreDrawFunctions.Length; ++functionCtr)
            {
                mPreDrawFunctions[functionCtr].Invoke(mPreDrawStateInfo);
            }

            // update the particle effect manager
            if (gameTime.ElapsedGameTime.TotalSeconds > 0.0)
            {
                UpdateParticleManager(gameTime);
            }
        }

        /// <summary>
        /// Gives color2 the alpha of color1, then draws the texture in the halfway mix of both
        /// colours, centred on texel (128,128), scaled, at depth 1.
        /// </summary>
        void DrawLensFlareTexture(ViewportRenderer renderer, Texture2D lensFlareTexture, Vector2 position, Color color1, Color color2, float scale)
        {
            color2.A = color1.A;
            Vector2 origin = new Vector2(128, 128);
            renderer.Draw(lensFlareTexture, position, null, Color.Lerp(color1, color2, 0.5f), 0.0f, origin, scale, SpriteEffects.None, 1.0f);
        }

        /// <summary>
        /// Called once per blend mode. Particles draw only in the additive pass, the background in
        /// both, and the starfield and asteroids only in the alpha pass. Gravity actors and planets
        /// draw in both, while characters, free orbitrons, projectiles, static actors, power-ups
        /// and sun lens flares draw only additively. Attached orbitrons are skipped here.
        /// </summary>
        public virtual void Draw(GameTime gameTime, ViewportRenderer renderer, SpriteBlendMode blendMode)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            if (mParticleEffectManager != null && blendMode == SpriteBlendMode.Additive)
            {
                mParticleEffectManager.Draw(renderer, blendMode);
            }

            if (mBackground != null)
            {
                mBackground.Draw(dt, renderer, blendMode);
            }

            if (blendMode == SpriteBlendMode.AlphaBlend)
            {
                if (starfield != null)
                {
                    starfield.Draw(renderer);
                }
            }

            for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
            {
                mGravityActors[gravityCtr].Draw(renderer);

                if (mGravityActors[gravityCtr] is Sun)
                {
                    if (blendMode == SpriteBlendMode.Additive)
                    {
                        Color sunColor = mGravityActors[gravityCtr].GetColor();
                        // The sun's scale is capped at 1.5 for the flare maths.
                        float sunScale = Math.Min(mGravityActors[gravityCtr].GetScale(), 1.5f);
                        // direction points from the sun toward the view centre, scaled by the
                        // sun's scale. Each flare sits at sun + k × direction, so k = 1 marks the
                        // view centre and a negative k lies behind the sun.
                        Vector2 origin = renderer.mParams.mViewPos;
                        Vector2 direction = -CalculateDir(ref origin, mGravityActors[gravityCtr]);
                        float distance = direction.Length() * sunScale;
                        // Visibility falls linearly to 0 at 3000 × scale units and is capped at 3.
                        // For scale 1 at 1500 units it is (1 - 0.5) × 5 = 2.5, so a flare with
                        // base alpha 8 draws at 20; at the sun itself it is capped at 3, giving
                        // 24.
                        float visibility = Math.Max(1.0f - distance / (3000.0f * sunScale), 0.0f) * 5.0f;

                        visibility = Math.Min(visibility, 3.0f);
                        direction *= sunScale;

                        DrawLensFlareTexture(renderer, mLensFlareTexture, mGravityActors[gravityCtr].mPosition + 0.89f * direction, new Color(128, 255, 128, (int)(byte)(8 * visibility)), sunColor, 0.8f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture, mGravityActors[gravityCtr].mPosition + -0.55f * direction, new Color(192, 192, 255, (int)(byte)(24 * visibility)), sunColor, 0.3f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture, mGravityActors[gravityCtr].mPosition + 1.45f * direction, new Color(64, 64, 255, (int)(byte)(24 * visibility)), sunColor, 0.8f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture2, mGravityActors[gravityCtr].mPosition + 0.82f * direction, new Color(255, 255, 128, (int)(byte)(16 * visibility)), sunColor, 0.4f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture2, mGravityActors[gravityCtr].mPosition + -0.38f * direction, new Color(255, 64, 255, (int)(byte)(32 * visibility)), sunColor, 0.5f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture3, mGravityActors[gravityCtr].mPosition + 1.17f * direction, new Color(255, 64, 255, (int)(byte)(8 * visibility)), sunColor, 0.67f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture3, mGravityActors[gravityCtr].mPosition + 1.8f * direction, new Color(255, 32, 192, (int)(byte)(16 * visibility)), sunColor, 1.4f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture3, mGravityActors[gravityCtr].mPosition + 0.58f * direction, new Color(255, 192, 96, (int)(byte)(16 * visibility)), sunColor, 0.6f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture3, mGravityActors[gravityCtr].mPosition + 0.4f * direction, new Color(255, 32, 0, (int)(byte)(32 * visibility)), sunColor, 0.35f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture3, mGravityActors[gravityCtr].mPosition + -0.65f * direction, new Color(255, 192, 255, (int)(byte)(16 * visibility)), sunColor, 0.7f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture4, mGravityActors[gravityCtr].mPosition + 1.3f * direction, new Color(128, 255, 255, (int)(byte)(16 * visibility)), sunColor, 0.6f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture4, mGravityActors[gravityCtr].mPosition + 0.32f * direction, new Color(128, 255, 96, (int)(byte)(32 * visibility)), sunColor, 0.5f * sunScale);
                        DrawLensFlareTexture(renderer, mLensFlareTexture4, mGravityActors[gravityCtr].mPosition + -0.45f * direction, new Color(96, 64, 255, (int)(byte)(16 * visibility)), sunColor, 0.2f * sunScale);
                    }
                }
            }

            for (int planetCtr = 0; planetCtr < mPlanets.Count; ++planetCtr)
            {
                mPlanets[planetCtr].Draw(renderer);
            }
            if (blendMode == SpriteBlendMode.AlphaBlend)
            {
                foreach (Asteroid asteroid in mAsteroids)
                {
                    asteroid.DrawQuick(renderer);
                }
            }

            if (blendMode == SpriteBlendMode.Additive)
            {
                for (int characterCtr = 0; characterCtr < mCharacters.Count; ++characterCtr)
                {
                    mCharacters[characterCtr].DrawQuick(renderer);
                }
                for (int orbitronCtr = 0; orbitronCtr < mOrbitrons.Count; ++orbitronCtr)
                {
                    if (mOrbitrons[orbitronCtr].GetParent() == null)
                    {
                        mOrbitrons[orbitronCtr].DrawQuick(renderer);
                    }
                }
                for (int projCtr = 0; projCtr < mProjectiles.Count; ++projCtr)
                {
                    mProjectiles[projCtr].DrawQuick(renderer);
                }
                for (int statActCtr = 0; statActCtr < mStaticActors.Count; ++statActCtr)
                {
                    mStaticActors[statActCtr].DrawQuick(renderer);
                }
                for (int powerUpCtr = 0; powerUpCtr < mPowerUps.Count; ++powerUpCtr)
                {
                    mPowerUps[powerUpCtr].DrawQuick(renderer);
                }
            }
        }

        /// <summary>
        /// Overview and radar drawing: like Draw, but without particles, lens flares, projectiles,
        /// static actors or power-ups. drawBackground false leaves out the starfield and
        /// background.
        /// </summary>
        public virtual void DrawOverview(GameTime gameTime, ViewportRenderer renderer, SpriteBlendMode blendMode, bool drawBackground)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            if (blendMode == SpriteBlendMode.AlphaBlend)
            {
                if (starfield != null)
                {
                    if (drawBackground)
                        starfield.DrawOverview(renderer);
                }
            }

            if (mBackground != null)
            {
                if (drawBackground)
                    mBackground.DrawOverview(dt, renderer, blendMode);
            }

            for (int gravityCtr = 0; gravityCtr < mGravityActors.Count; ++gravityCtr)
            {
                mGravityActors[gravityCtr].Draw(renderer);
            }
            for (int planetCtr = 0; planetCtr < mPlanets.Count; ++planetCtr)
            {
                mPlanets[planetCtr].Draw(renderer);
            }
            if (blendMode == SpriteBlendMode.AlphaBlend)
            {
                for (int asteroidCtr = 0; asteroidCtr < mAsteroids.Count; ++asteroidCtr)
                {
                    mAsteroids[asteroidCtr].DrawQuick(renderer);
                }
            }

            if (blendMode == SpriteBlendMode.Additive)
            {
                for (int characterCtr = 0; characterCtr < mCharacters.Count; ++characterCtr)
                {
                    mCharacters[characterCtr].DrawQuick(renderer);
                }
                for (int orbitronCtr = 0; orbitronCtr < mOrbitrons.Count; ++orbitronCtr)
                {
                    if (mOrbitrons[orbitronCtr].GetParent() == null)
                    {
                        mOrbitrons[orbitronCtr].DrawQuick(renderer);
                    }
                }
            }
        }

        /// <summary>
        /// Two passes: an alpha-blended pass over a black fill whose alpha follows the renderer's
        /// alpha (0.5 gives 127), then an additive pass.
        /// </summary>
        public void DrawOverview(GameTime gameTime, ViewportRenderer renderer, bool drawBackground)
        {
            renderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
            renderer.FillBackBuffer(new Color(0, 0, 0, (int)(byte)(255.0f * renderer.mParams.mAlpha)));
            DrawOverview(gameTime, renderer, SpriteBlendMode.AlphaBlend, drawBackground);
            renderer.EndDraw(gameTime, false, false);

            renderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
            DrawOverview(gameTime, renderer, SpriteBlendMode.Additive, drawBackground);

            renderer.EndDraw(gameTime, false, false);
        }

        /// <summary>
        /// Same sequence as DrawOverview.
        /// </summary>
        public void DrawRadar(GameTime gameTime, ViewportRenderer renderer, bool drawBackground)
        {
            renderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
            renderer.FillBackBuffer(new Color(0, 0, 0, (int)(byte)(255.0f * renderer.mParams.mAlpha)));
            DrawOverview(gameTime, renderer, SpriteBlendMode.AlphaBlend, drawBackground);
            renderer.EndDraw(gameTime, false, false);

            renderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
            DrawOverview(gameTime, renderer, SpriteBlendMode.Additive, drawBackground);

            renderer.EndDraw(gameTime, false, false);
        }

        /// <summary>
        /// Wraps a point into the field by whole widths and heights, looping so points several
        /// sizes out still land inside. In a field 4000 wide (-2000 to 2000), x = -9000 becomes
        /// -1000 after two additions. Values exactly on an edge are kept.
        /// </summary>
        public Vector2 ApplyExtents(Vector2 pos)
        {
            while (pos.X < mExtents.X)
            {
                pos.X = pos.X + mExtentsSize.X;
            }
            while (pos.Y < mExtents.Y)
            {
                pos.Y = pos.Y + mExtentsSize.Y;
            }
            while (pos.X > mExtents.Z)
            {
                pos.X = pos.X - mExtentsSize.X;
            }
            while (pos.Y > mExtents.W)
            {
                pos.Y = pos.Y - mExtentsSize.Y;
            }
            return pos;
        }

        public void ApplyExtents(ref Vector2 pos)
        {
            while (pos.X < mExtents.X)
            {
                pos.X = pos.X + mExtentsSize.X;
            }
            while (pos.Y < mExtents.Y)
            {
                pos.Y = pos.Y + mExtentsSize.Y;
            }
            while (pos.X > mExtents.Z)
            {
                pos.X = pos.X - mExtentsSize.X;
            }
            while (pos.Y > mExtents.W)
            {
                pos.Y = pos.Y - mExtentsSize.Y;
            }
        }

        /// <summary>
        /// Wraps at most once per axis, which is enough for the difference of two in-field points,
        /// since that never exceeds one size. In a field 4000 wide, x = 3500 becomes -500, the
        /// shorter way round; a point two sizes out would stay outside.
        /// </summary>
        public void ApplyExtentsCheap(ref Vector2 pos)
        {
            if (pos.X < mExtents.X)
            {
                pos.X = pos.X + mExtentsSize.X;
            }
            else if (pos.X > mExtents.Z)
            {
                pos.X = pos.X - mExtentsSize.X;
            }
            if (pos.Y < mExtents.Y)
            {
                pos.Y = pos.Y + mExtentsSize.Y;
            }
            else if (pos.Y > mExtents.W)
            {
                pos.Y = pos.Y - mExtentsSize.Y;
            }
        }

        /// <summary>
        /// Wraps into a field-sized window shifted by offset, giving the copy of pos that lies in
        /// the window centred on offset. With offset x of 1800 in a field 4000 wide, the window
        /// runs from -200 to 3800, so x = -1900 becomes 2100, which is 300 from the offset instead
        /// of 3700.
        /// </summary>
        public Vector2 ApplyExtents(Vector2 pos, ref Vector2 offset)
        {
            while (pos.X < mExtents.X + offset.X)
            {
                pos.X = pos.X + mExtentsSize.X;
            }
            while (pos.Y < mExtents.Y + offset.Y)
            {
                pos.Y = pos.Y + mExtentsSize.Y;
            }
            while (pos.X > mExtents.Z + offset.X)
            {
                pos.X = pos.X - mExtentsSize.X;
            }
            while (pos.Y > mExtents.W + offset.Y)
            {
                pos.Y = pos.Y - mExtentsSize.Y;
            }
            return pos;
        }

        public void ApplyExtents(ref Vector2 pos, ref Vector2 offset)
        {
            while (pos.X < mExtents.X + offset.X)
            {
                pos.X = pos.X + mExtentsSize.X;
            }
            while (pos.Y < mExtents.Y + offset.Y)
            {
                pos.Y = pos.Y + mExtentsSize.Y;
            }
            while (pos.X > mExtents.Z + offset.X)
            {
                pos.X = pos.X - mExtentsSize.X;
            }
            while (pos.Y > mExtents.W + offset.Y)
            {
                pos.Y = pos.Y - mExtentsSize.Y;
            }
        }

        public Vector4 GetExtents()
        {
            return mExtents;
        }

        public Vector2 GetExtentsSize()
        {
            return mExtentsSize;
        }

        /// <summary>
        /// A fire event takes a projectile from the end of the pool (growing it when empty),
        /// initialises it from the event and runs a zero-length update before adding it to the
        /// active list. Character destruction reaches the game mode only while playing.
        /// </summary>
        public void HandleActorEvents(object sender, GameProject1.Events.ActorEventArgs e)
        {
            if (e.eventType == GameProject1.Events.EventType.FireProjectile)
            {
                GameProject1.Events.FireEventArgs fireArgs = (GameProject1.Events.FireEventArgs)e;

                if (mProjectilePool.Count == 0)
                {
                    mProjectilePool.Add(new Projectile(this));
                }

                int index = mProjectilePool.Count - 1;
                mProjectilePool[index].Initialise(fireArgs.position, fireArgs.velocity, fireArgs.facing, fireArgs.actor);
                mProjectilePool[index].Update(0.0f);
                AddActor(mProjectilePool[index]);
                mProjectilePool.RemoveAt(index);
            }
            else if (e.eventType == GameProject1.Events.EventType.CharacterDestroyed)
            {
                if (mGameState.GamerState == GamerState.Playing)
                {
                    mGameState.GameMode.CharacterDestroyed(e.actor as Character, e.killer);
                }
            }
        }

        public List<PowerUp> GetPowerUps()
        {
            return mPowerUps;
        }

        public List<Character> GetCharacters()
        {
            return mCharacters;
        }

        /// <summary>
        /// Adds characters near pos to the caller's dictionary from the character grid, which holds
        /// this frame's live characters; callers here clear it before each query.
        /// </summary>
        public void GetCharacters(Vector2 pos, float radius, ref Dictionary<GameObject, int> nearbyCharacters)
        {
            mCharacterSpatialManager.GetNearby(ref pos, radius, ref nearbyCharacters);
        }

        public void GetActors(Vector2 pos, float radius, ref Dictionary<GameObject, int> nearbyActors)
        {
            mObjectSpatialManager.GetNearby(ref pos, radius, ref nearbyActors);
        }

        public List<Orbitron> GetOrbitrons()
        {
            return mOrbitrons;
        }

        public List<Actor> GetGravityActors()
        {
            return mGravityActors;
        }

        /// <summary>
        /// Returns the first gravity actor with the given name, or null; CreateObjects uses it to
        /// link holes.
        /// </summary>
        public Actor GetGravityActor(string name)
        {
            for (int actorCtr = 0; actorCtr < mGravityActors.Count; ++actorCtr)
            {
                if (mGravityActors[actorCtr].GetName() == name)
                {
                    return mGravityActors[actorCtr];
                }
            }

            return null;
        }

        /// <summary>
        /// Applies a -999.9 health change credited to the killer, so the victim dies through the
        /// normal health path; an unknown killer id passes null.
        /// </summary>
        private void KillCharacter(NetworkGamer sender)
        {
            if (sender != null)
            {
                byte victimIndex = packetReader.ReadByte();
                byte killerIndex = packetReader.ReadByte();

                Player killer = mGameState.FindPlayerById(killerIndex);
                Player victim = mGameState.FindPlayerById(victimIndex);

                if (victim != null && victim.Actor != null && victim.Actor.Alive)
                {
                    victim.Actor.ModifyHealth(-999.9f, killer);
                    PlayPendingBlackHoleDeathSounds(victim.Actor);
                }
            }
        }

        /// <summary>
        /// Returns actor2 minus actor1, wrapped once across the field. When the centres are within
        /// 0.1 of each other, it falls back to the unit relative velocity, or to Vector2.One if
        /// that is also tiny, so callers that normalise never get a zero vector.
        /// </summary>
        public Vector2 CalculateDir(Actor actor1, Actor actor2)
        {
            Vector2 separationVector1 = actor2.mPosition - actor1.mPosition;
            ApplyExtentsCheap(ref separationVector1);

            if (separationVector1.LengthSquared() <= 0.01f)
            {
                separationVector1 = actor2.mVelocity - actor1.mVelocity;

                if (separationVector1.LengthSquared() <= 0.01f)
                {
                    separationVector1 = Vector2.One;
                }
                else
                {
                    separationVector1.Normalize();
                }
            }

            return separationVector1;
        }

        /// <summary>
        /// Same fallback, but it uses actor2's own velocity, and it wraps actor1Pos into the window
        /// around actor2 with full loops before subtracting, changing the caller's position.
        /// </summary>
        public Vector2 CalculateDir(ref Vector2 actor1Pos, Actor actor2)
        {
            ApplyExtents(ref actor1Pos, ref actor2.mPosition);
            Vector2 actor2DistanceVector = actor2.mPosition - actor1Pos;

            if (actor2DistanceVector.LengthSquared() <= 0.01f)
            {
                actor2DistanceVector = actor2.mVelocity;

                if (actor2DistanceVector.LengthSquared() <= 0.01f)
                {
                    actor2DistanceVector = Vector2.One;
                }
                else
                {
                    actor2DistanceVector.Normalize();
                }
            }

            return actor2DistanceVector;
        }

        /// <summary>
        /// No fallback here: coincident points give a zero vector.
        /// </summary>
        public Vector2 CalculateDir(ref Vector2 actor1Pos, ref Vector2 actor2Pos)
        {
            ApplyExtents(ref actor1Pos, ref actor2Pos);
            Vector2 actor2DistanceVector = actor2Pos - actor1Pos;

            return actor2DistanceVector;
        }

        /// <summary>
        /// Unowned actors can always be hit. A projectile never hits its owner's actors, and in
        /// team games without friendly fire it skips actors of its owner's team. An unowned
        /// projectile passes the team test and hits any owned actor it does not share an owner
        /// with.
        /// </summary>
        public bool CanCollide(Projectile projectile, Actor actor)
        {
            if (actor.GetOwner() == null)
            {
                return true;
            }

            if (projectile.GetOwner() == actor.GetOwner())
            {
                return false;
            }

            if (mGameState.IsTeamGame() && !mGameState.FriendlyFire && projectile.GetOwner() != null && projectile.GetOwner().PlayerData.mTeamId == actor.GetOwner().PlayerData.mTeamId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Different owners count as enemies unless a team game puts them on the same team; the
        /// friendly fire setting plays no part here.
        /// </summary>
        public bool IsEnemy(Character character1, Character character2)
        {
            if (character1.GetOwner() == character2.GetOwner())
            {
                return false;
            }

            if (mGameState.IsTeamGame() && character1.Owner.PlayerData.mTeamId == character2.Owner.PlayerData.mTeamId)
            {
                return false;
            }

            return true;
        }
    }
}
