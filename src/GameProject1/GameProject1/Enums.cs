namespace GameProject1
{
    internal enum SessionProperty : int
    {
        Level,
        GameMode,
        MaxPlayers,
        AIEnabled,
        AILevel,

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
    }

    /*
     * The list of sound effect ids defined in sound manager are used to only need to load the cue 
     *      in sound manager
     * PlaySoundEffect assumes that these sound effect ids are in the correct order so that "GetCue(soundEffectID)" works
     */
    public enum SoundEffectID
    {
        MenuMove, MenuSelect, MenuCancel, MenuMessage, MenuForward, MenuBack, MenuError, MenuCountdown, //GUI
        Shoot, ShootBig, Explosion, ExplosionInvincible, Collision, // gameplay
        PowerUpSpawn, PowerUpCollect, CharacterSpawn, CharacterDeath,    // Postional Ambience
        BlackHoleIn, WhiteHoleOut, SunIdle, BlackHoleIdle, WhiteHoleIdle, //ambience loops
        NumSoundEffectID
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
        NumParticleEffectType
    }

    public enum PowerUpType
    {
        Invisibility,
        Invincibility,
        Speed,
        Damage,
        NumPowerUpTypes
    }
}
