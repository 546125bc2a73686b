namespace GameProject1
{
    internal enum SessionProperty : int
    {
        Level,
        GameMode,
        MaxPlayers,
        AIEnabled,
        AILevel,
        /// <summary>
        /// Difficulty has the same value as AILevel (4), so both name one key. Limit then counts on
        /// from it as 5, TimeLimit is 6 and FriendlyFire is 7.
        /// </summary>
        Difficulty = AILevel,

        // Mode Specific
        Limit,
        TimeLimit,

        FriendlyFire,
    }

    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
        /// <summary>
        /// Inactive has the same value as Hidden, so a test against Inactive also matches Hidden.
        /// </summary>
        Inactive = Hidden,
    }

    /// <summary>
    /// Possible blend modes for the SpriteBatch
    /// </summary>
    public enum SpriteBlendMode
    {
        AlphaBlend,
        Additive,
    }

    /// <summary>
    /// Possible types of screen transitions
    /// </summary>
    public enum TransitionType
    {
        TransitionNone,
        TransitionFade,
        TransitionFromLeft,
        TransitionFromRight,
    }
    
    /// <summary>
    /// The values are positions passed to SetLevelSelectIndex, with Map at 0. Reordering the
    /// members changes which slot each setting uses.
    /// </summary>
    public enum LevelSelectIndices : int
    {
        Map,
        GameMode,
        MaxPlayers,
        AIEnabled,

        // Mode specific entries
        FragLimit,
        MusterLimit,
        ClusterLimit,
        SurvivorLives,
        Difficulty,
        TimeLimit,

        FriendlyFire,
        CycleMap,

        // Game options
        PrivateMatch,
    };

    public enum PlayerState
    {
        Invalid,
        NotExist,
        NotReady,
        Ready,
    }

    public enum TeamEnum
    {
        TeamA,
        TeamB,
        TeamNone,
        /// <summary>
        /// TeamA and TeamB cast to 0 and 1, which GameMode uses to index its two-element team
        /// arrays. TeamNone is 2 and is outside those arrays.
        /// </summary>
        Blue = TeamA, Red = TeamB, TeamRuby = TeamB, Neutral = TeamNone,
    }

    /*
     * The list of sound effect ids defined in sound manager are used to only need to load the cue 
     *      in sound manager
     * PlaySoundEffect indexes SoundManager's sound instance pools by (int)soundEffectID, and ids from Shoot on are the gameplay sounds
     */
    public enum SoundEffectID
    {
        MenuMove, MenuSelect, MenuCancel, MenuMessage, MenuForward, MenuBack, MenuError, MenuCountdown, //GUI
        Shoot, ShootBig, Explosion, ExplosionInvincible, Collision, // gameplay
        PowerUpSpawn, PowerUpCollect, CharacterSpawn, CharacterDeath,    // Postional Ambience
        BlackHoleIn, WhiteHoleOut, SunIdle, BlackHoleIdle, WhiteHoleIdle, //ambience loops
        /// <summary>
        /// New ids go before NumSoundEffectID, so that it and Max stay equal to the number of ids.
        /// </summary>
        NumSoundEffectID, Max = NumSoundEffectID
    }

    public enum ParticleEffectType
    {
        Spawn,
        Explosion,
        MusterTrail,
        FireTrail,
        PlasmaTrail,
        FuzzTrail,
        FuzzProjTrail,
        PlasmaProjTrail,
        FireProjTrail,
        MenuSelection,
        /// <summary>
        /// Must stay last so its value equals the number of effect types.
        /// </summary>
        NumParticleEffectType
    }

    public enum PowerUpType
    {
        Invisibility,
        Invincibility,
        Speed,
        Damage,
        /// <summary>
        /// Must stay last so its value equals the number of power-up types.
        /// </summary>
        NumPowerUpTypes
    }

    public enum AILevel
    {
        Novice,
        Easy,
        Normal,
        Hard,
        Ultra,
    }

    public enum GameModeEnum
    {
        DeathMatch,
        TeamDeathMatch,
        Survivor,
        TeamSurvivor,
        ClusterMaster,
        TeamClusterMaster,
        ClusterMuster,
        TeamClusterMuster,
    }

    /// <summary>
    /// Character types in CharacterDB order; the first MaxCharacterTypes are the ones a player can pick
    /// </summary>
    public enum CharacterType
    {
        Fuzz = 0,
        Plasma = 1,
        Elec = 2,
        Muster = 3,

        Fire = Fuzz,
        Human = Fuzz,
        Mech = Elec,
        /// <summary>
        /// MaxCharacterTypes has the same value as Muster (3), so only Fuzz, Plasma and Elec are
        /// below it. Fire and Human share Fuzz's value, and Mech shares Elec's.
        /// </summary>
        MaxCharacterTypes = 3,
    }

    public enum AnimationID
    {
        Sun,
        Explosion,
        CharacterFuzz,
        CharacterPlasma,
        CharacterElec,
        OrbitronFuzz,
        OrbitronPlasma,
        OrbitronElec,
        OrbitronMuster,
        ProjectileFuzz,
        ProjectilePlasma,
        ProjectileElec,
        Asteroid1, Asteroid2, Asteroid3, Asteroid4, Asteroid5, Asteroid6, Asteroid7, Asteroid8, Asteroid9, Asteroid10,
        Planet1, Planet2, Planet3, Planet4, Planet5, Planet6, Planet7, Planet8, Planet9, Planet10, Planet11, Planet12, Planet13,
        BlackHole,
        WhiteHole,
        PowerUp,
        /// <summary>
        /// Must stay last so its value equals the number of animation ids.
        /// </summary>
        NumAnimationID
    }

    public enum GamerState
    {
        Menu,
        Back,
        /// <summary>
        /// Previous and Back are the same value and compare equal.
        /// </summary>
        Previous = Back,
        LevelSelect,
        Search,
        Options,
        Help,
        Lobby,
        Playing,
        Results,
    }

    /// <summary>
    /// The AnimatedTexture type number in AnimationDB.xml
    /// </summary>
    public enum AnimationTypes
    {
        ANIMATE,
        COLORSCALE,
        FRAME,
        STATICFRAME,
    }

    /// <summary>
    /// Menu entry ids of the level select screen
    /// </summary>
    public enum LevelSelectEntries
    {
        /// <summary>
        /// Numbering starts at 1, so entry id 0 matches no member. These values differ from
        /// LevelSelectIndices, which starts at 0 and has separate limit entries.
        /// </summary>
        Map = 1,
        GameMode,
        Limit,
        MaxPlayers,
        AIEnabled,
        Difficulty,
        TimeLimit,
        FriendlyFire,
        CycleMap,
        PrivateMatch,
    }

    public enum MenuEntryName
    {
        Continue,
    }

    /// <summary>
    /// Packet type bytes; Data is World.PacketTypes.PlayerSet
    /// </summary>
    public enum ClusterState
    {
        Data = 1,
    }
}
