/*
 * Keeps the whole game's shared state: the current and previous gamer state, the fixed
 * GameProperties, the player lists, the network session, the world and the active game mode.
 * Initialise must run first, since it builds every screen and game mode object that later calls
 * reuse. SetState drives screen changes and, on entering Playing, calls InitGame, which reads
 * properties from a campaign level or the session, rebuilds human and AI players on the host, then
 * lays out viewports and picks a game mode. AddPlayer and ClearPlayers keep the combined, local,
 * AI and team lists in step, and Update pumps the session, world and mode each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace GameProject1
{
    /// <summary>
    /// Screens and game modes are created in Initialise, so most members below fail on a null field
    /// if called before it.
    /// </summary>
    public class GameState
    {
        /// <summary>
        /// A struct to store various parameters used in actual gameplay, Once a gameplay has been started, these properties cannot be changed.
        /// </summary>
        public struct GameProperties
        {
            /// <summary>
            /// Passed as the first argument to GameMode.Initialize, next to the time limit.
            /// </summary>
            public int		mLimit;
            /// <summary>
            /// InitGame subtracts the human count from this to get the AI count, e.g. 6 max with 2
            /// humans gives 4 AI when AI is enabled.
            /// </summary>
            public int		mMaxPlayers;
            public bool		mAIEnabled;
            /// <summary>
            /// InitAI gives this exact level to every filler AI, and InitHumanPlayers uses it as
            /// the lowest level for AI attached to humans.
            /// </summary>
            public AILevel	mDifficulty; // Min difficulty is writ in stone, individual AI's computed dynamically with this being the starting value.
            /// <summary>
            /// Held in seconds; InitProperties multiplies the stored minutes by 60, so 5 becomes
            /// 300.
            /// </summary>
            public int		mTimeLimit;
            public bool		mFriendlyFire;
            /// <summary>
            /// Always true for campaign levels; for sessions it comes from the same session value
            /// as friendly fire (see InitProperties).
            /// </summary>
            public bool		mCycleMap;
            public GameModeEnum mGameModeEnum;
        }

        /// <summary>
        /// One instance per mode, built once in Initialise; InitGameMode points GameMode at one of
        /// these rather than constructing a new one, so each mode object is reused from game to
        /// game.
        /// </summary>
        private GameModeDeathmatch mGameModeDeathmatch;
        private GameModeTeamDeathmatch mGameModeTeamDeathmatch;
        private GameModeSurvivor mGameModeSurvivor;
        private GameModeTeamSurvivor mGameModeTeamSurvivor;
        private GameModeClusterMaster mGameModeClusterMaster;
        private GameModeTeamClusterMaster mGameModeTeamClusterMaster;
        private GameModeClusterMuster mGameModeClusterMuster;
        private GameModeTeamClusterMuster mGameModeTeamClusterMuster;

        /// <summary>
        /// InitAI indexes this and mAIColors by the same AI ordinal, so both hold 15 entries and at
        /// most 15 filler AI can be named.
        /// </summary>
        public static string[] mAINames		= { "Photon (AI)", "Thermo (AI)", "Subspace (AI)", "Disrupto (AI)", "Magno (AI)",
												"Nova (AI)", "Outburst (AI)", "Cosmic (AI)", "Vortex (AI)", "Nexus (AI)",
												"Quasar (AI)", "Flux (AI)", "Pulsar (AI)", "Helio (AI)", "Plume (AI)" };
		/// <summary>
		/// Fractions from 0 to 14/15 that InitAI scales by the team's maximum colour index; with a
		/// maximum of 15, AI 1 gets 10/15 * 15 = 10.
		/// </summary>
		public static float[] mAIColors		= { 0.0f / 15.0f, 10.0f / 15.0f, 5.0f / 15.0f, 7.0f / 15.0f, 12.0f / 15.0f,
												 6.0f / 15.0f,  3.0f / 15.0f,  13.0f / 15.0f,  4.0f / 15.0f,  14.0f / 15.0f,
												 9.0f / 15.0f,  2.0f / 15.0f,  8.0f / 15.0f,  1.0f / 15.0f,  11.0f / 15.0f };

        /// <summary>
        /// Screen instances built once in Initialise and reused; SetState re-adds them to the
        /// screen manager instead of creating new ones.
        /// </summary>
        public MainMenuScreen mMainMenuScreen;
        public LevelSelectMenuScreen mLevelSelectScreen;
        public LobbyScreen mLobbyScreen;
        public GameplayScreen mGameplayScreen;
		/// <summary>
		/// Shared by every CreateBusyScreen call, so only one busy screen can be shown at a time.
		/// </summary>
		private NetworkBusyScreen mBusyScreen;
		private MessageBoxScreen mMessageBoxScreen;
		private OptionsScreen mOptionsScreen;
		private HelpScreen mHelpScreen;
        public SearchResultsScreen mSearchResultsScreen;

		/// <summary>
		/// mLocalPlayers and mAIPlayers are subsets of mPlayers; every Add method also goes through
		/// AddPlayer, which fills mPlayers and the team lists.
		/// </summary>
		private List<LocalPlayer> mLocalPlayers = new List<LocalPlayer>();
		private List<Player> mAIPlayers = new List<Player>();
        private List<Player> mPlayers = new List<Player>();
        /// <summary>
        /// Indexed directly by (int)TeamEnum, so TeamA and TeamB must map to 0 and 1; TeamNone
        /// players are kept out of both lists.
        /// </summary>
        private List<Player>[] mTeams = new List<Player>[] { new List<Player>(), new List<Player>() };

        /// <summary>
        /// Created once in CreatePlayerViewports; InitPlayerViewports hands the renderer at each
        /// local player's index to that player and re-initialises it for the current world.
        /// </summary>
        private ViewportRenderer[] mPlayerRenderers = new ViewportRenderer[2];
        private ViewportRenderer[] mRadarRenderers = new ViewportRenderer[2];
        
        public GameProperties mProperties;
        /// <summary>
        /// Starts at Menu; mPreviousGamerState is what a Back request returns to.
        /// </summary>
        private GamerState mGamerState = GamerState.Menu;
        private GamerState mPreviousGamerState;
		/// <summary>
		/// Index into LevelDB.sInstance.CampaignLevels and the level number passed to
		/// World.CreateLevel.
		/// </summary>
		private int mCurrentLevel;
		private bool mCampaign;

		/// <summary>
		/// A null session counts as a local, hosted game in IsLocal and IsHost.
		/// </summary>
		private NetworkSession mNetworkSession;
        private GameMode mGameMode;
        public World mWorld;
        private bool mPaused;
        private bool mControllerDisconnected;

        /// <summary>
        /// One writer reused by every SendPlayerSet call.
        /// </summary>
        private PacketWriter packetWriter = new PacketWriter();

        /// <summary>
        /// Revives the single busy screen: it is re-entered with the new message and operation,
        /// IsExiting is cleared so a screen that was closing stays up, and it is added only when
        /// the manager does not already hold it, so it is never added twice.
        /// </summary>
        public NetworkBusyScreen CreateBusyScreen(string message, IAsyncResult asyncResult)
        {
            mBusyScreen.EnterScreen(message, asyncResult);
            mBusyScreen.IsExiting = false;
            if (Game1.sInstance.mScreenManager.ScreenAdded(mBusyScreen) == false)
            {
                Game1.sInstance.mScreenManager.AddScreen(mBusyScreen);
            }
            return mBusyScreen;
        }
        /// <summary>
        /// Returns the shared instance even when it is not on screen; null before Initialise.
        /// </summary>
        public NetworkBusyScreen GetBusyScreen()
        {
            return mBusyScreen;
        }

		/// <summary>
		/// Resets the shared message box: Icon is cleared so an earlier caller's icon does not
		/// carry over, and the text colour is set again on each call in case a caller changed it.
		/// </summary>
		public MessageBoxScreen CreateMessageBoxScreen(string message)
		{
			mMessageBoxScreen.Icon = null;
			mMessageBoxScreen.EnterScreen(message);
			mMessageBoxScreen.IsExiting = false;
			mMessageBoxScreen.MessageColor = new Color(255, 223, 160, 255);
			if (Game1.sInstance.mScreenManager.ScreenAdded(mMessageBoxScreen) == false)
			{
				Game1.sInstance.mScreenManager.AddScreen(mMessageBoxScreen);
			}
			return mMessageBoxScreen;
		}

		public MessageBoxScreen GetMessageBoxScreen()
		{
			return mMessageBoxScreen;
		}

		/// <summary>
		/// Setting this directly skips SetState, so the previous state is not recorded and no
		/// screens, session disposal or player setup happen.
		/// </summary>
		public GamerState GamerState
        {
            get { return mGamerState; }
            set { mGamerState = value; }
        }
        /// <summary>
        /// Set only by SetState, which also swaps it with the current state on Back.
        /// </summary>
        public GamerState PreviousGamerState { get { return mPreviousGamerState; } }
		public int Level
		{
			get { return mCurrentLevel; }
			set { mCurrentLevel = value; }
		}
		public bool FriendlyFire { get { return mProperties.mFriendlyFire; } }
        public bool CycleMap { get { return mProperties.mCycleMap; } }
		public bool Campaign
		{
			get { return mCampaign; }
			set { mCampaign = value; }
		}
		/// <summary>
		/// Setting disposes any session already held before storing the new one, so this object
		/// takes ownership; assigning null disposes the session and leaves none.
		/// </summary>
		public NetworkSession NetworkSession { get { return mNetworkSession; } set { if (mNetworkSession != null) { mNetworkSession.Dispose(); } mNetworkSession = value; } }
        public GameMode GameMode { get { return mGameMode; } set { mGameMode = value; } }
		public World World { get { return mWorld; } set { mWorld = value; } }
        /// <summary>
        /// In a session that is not local this always reads false, whatever mPaused holds; locally
        /// it is also true while a controller is disconnected or the game window is inactive.
        /// </summary>
        public bool Paused { get { if (IsLocal())return mPaused || mControllerDisconnected || Game1.sInstance.IsActive == false; else return false; } set { mPaused = value; } }
        public bool ControllerDisconnected { get { return mControllerDisconnected; } set { mControllerDisconnected = value; } }

        /// <summary>
        /// Reads mPaused rather than Paused, so a disconnected controller does not count here, and
        /// Lobby counts as playing as well as Playing.
        /// </summary>
        public bool isPlaying() { return mPaused == false && Game1.sInstance.IsActive && (GamerState == GamerState.Playing || GamerState == GamerState.Lobby); }
        /// <summary>
        /// True when at least one local player has overview on.
        /// </summary>
        public bool Overview { get { foreach (LocalPlayer player in mLocalPlayers) { if (player.mOverview) return true; } return false; } }

		/// <summary>
		/// CreatePlayerViewports runs before the menu level exists, so the renderers first get
		/// whatever mWorld holds at that moment; InitPlayerViewports later re-initialises them with
		/// the live world.
		/// </summary>
		public void Initialise()
        {
            CreatePlayerViewports();
            
			GameProject1.World.CreateLevel(ref mWorld, Game1.sInstance, 0, GameProject1.World.WorldCreationType.Full, true);

			// The screen manager is emptied so the background is the bottom screen and the main
			// menu sits above it.
			Game1.sInstance.mScreenManager.Clear();
			Game1.sInstance.mScreenManager.AddScreen(new BackgroundScreen());
            
            mMainMenuScreen = new MainMenuScreen(this);
            Game1.sInstance.mScreenManager.AddScreen(mMainMenuScreen);

            mLevelSelectScreen = new LevelSelectMenuScreen(this);
            
            mLobbyScreen = new LobbyScreen(this);
            mGameplayScreen = new GameplayScreen(this);
			mBusyScreen = new NetworkBusyScreen();
			mMessageBoxScreen = new MessageBoxScreen();
			mOptionsScreen = new OptionsScreen();
			mHelpScreen = new HelpScreen();
            mSearchResultsScreen = new SearchResultsScreen(this);

            // Runs the Menu path of SetState: any session is disposed, End is called on the world
            // just built, and all players are cleared. The game modes are only built after this,
            // so nothing here may reach GameMode.
            SetState(GamerState.Menu);

			// Game Modes.
			mGameModeDeathmatch         = new GameModeDeathmatch(this);
            mGameModeTeamDeathmatch     = new GameModeTeamDeathmatch(this);
            mGameModeSurvivor           = new GameModeSurvivor(this);
			mGameModeTeamSurvivor		= new GameModeTeamSurvivor(this);
            mGameModeClusterMaster      = new GameModeClusterMaster(this);
            mGameModeTeamClusterMaster  = new GameModeTeamClusterMaster(this);
            mGameModeClusterMuster      = new GameModeClusterMuster(this);
            mGameModeTeamClusterMuster  = new GameModeTeamClusterMuster(this);
		}

        /// <summary>
        /// Called after a profile loads: returns to Menu, then restores the primary player's saved
        /// main menu selection and refreshes the highlight before the lobby reads the profile too.
        /// </summary>
        public void ProfileLoaded()
        {
            mMainMenuScreen.ProfileLoaded();
            SetState(GamerState.Menu);
            mMainMenuScreen.MenuEntryList[Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex()].mSelectedEntryIndex = Game1.sInstance.ProfileManager.Data.MainMenuSelection;
            mMainMenuScreen.MenuEntryList[Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex()].UpdateSelection();
            mLobbyScreen.ProfileLoaded();
        }

		/// <summary>
		/// Intialise game properties from Campaign level settings or network session properties.
		/// </summary>
		public void InitProperties()
		{
			// Campaign level Params layout: [0] game mode, [1] limit, [2] max players, [3] AI
			// level, [4] time limit in minutes, [5] friendly fire when equal to 1. AI is always on
			// in campaign.
			if (mCampaign)
			{
				CampaignLevelData levelData = LevelDB.sInstance.CampaignLevels[Level];

				mProperties.mLimit			= levelData.Params[1];
				mProperties.mMaxPlayers		= levelData.Params[2];
				mProperties.mAIEnabled		= true;
				mProperties.mDifficulty		= (AILevel)levelData.Params[3];
				mProperties.mGameModeEnum	= (GameModeEnum)levelData.Params[0];
				mProperties.mTimeLimit		= levelData.Params[4] * 60; // Minutes to seconds.
				mProperties.mFriendlyFire	= levelData.Params[5] == 1;
                mProperties.mCycleMap       = true;
            }
			else
			{
				// Requires mNetworkSession to be set; each value is read from the session's
				// properties by SessionProperty index.
				mProperties.mLimit = mNetworkSession.SessionProperties[(int)SessionProperty.Limit].Value;
				mProperties.mMaxPlayers = mNetworkSession.SessionProperties[(int)SessionProperty.MaxPlayers].Value;
				mProperties.mAIEnabled = mNetworkSession.SessionProperties[(int)SessionProperty.AIEnabled].Value >= 32;
				mProperties.mDifficulty = (AILevel)mNetworkSession.SessionProperties[(int)SessionProperty.AILevel].Value;
				mProperties.mGameModeEnum = (GameModeEnum)mNetworkSession.SessionProperties[(int)SessionProperty.GameMode].Value;
				mProperties.mTimeLimit = mNetworkSession.SessionProperties[(int)SessionProperty.TimeLimit].Value * 60; // Minutes to seconds.
				// The FriendlyFire session value packs two flags: an odd value turns on friendly
				// fire and any value of 2 or more turns on map cycling, so 3 gives both, 2 only
				// cycling and 1 only friendly fire.
				mProperties.mFriendlyFire = mNetworkSession.SessionProperties[(int)SessionProperty.FriendlyFire].Value % 2 == 1;
				mProperties.mCycleMap = mNetworkSession.SessionProperties[(int)SessionProperty.FriendlyFire].Value >= 2;
			}
		}

		/// <summary>
		/// Initialise game, including AI, viewports, and game mode.
		/// </summary>
		public void InitGame()
		{
            // Non-hosts skip straight to viewports and game mode, so by then their mProperties and
            // player lists must already be filled in.
            if (IsHost()) // Only the host performs the following initialisation, the rest will sync.
            {
				InitProperties();

                // Players are cleared before being rebuilt, so a restarted game never keeps last
                // game's players or team lists.
                ClearPlayers();

                InitHumanPlayers();

				// Worked cases: max 4 with 1 human and AI on gives 3 AI; AI off with 1 human gives
				// 1 AI; AI off with 2 humans gives 0. If max players is below the human count the
				// result is negative and InitAI adds none.
				int numPlayers = mPlayers.Count;
				int numAI = 0;

				// Set number of AI.
				if (mProperties.mAIEnabled) 
					numAI = mProperties.mMaxPlayers - numPlayers;

				// If not in human-human mode, then make AI proper hostile opponents.
				if (numPlayers == 1) 
					numAI = Math.Max(numAI, 1);

				InitAI(numAI);
            }

            // Runs on every machine, since each lays out its own local players' screens.
            InitPlayerViewports();
            InitGameMode();
        }

        /// <summary>
        /// Create a local or network human player depending on the gamer.
        /// </summary>
        public Player CreateHumanPlayer(NetworkGamer gamer, PlayerData playerData)
        {
            // Local gamers also land in mLocalPlayers through AddLocalPlayer; the gamer is only
            // used to choose which path to take.
            if (gamer.IsLocal)
                return AddLocalPlayer(gamer, playerData);

            return AddNetworkPlayer(gamer, playerData);
        }

        /// <summary>
        /// Create an AI player.
        /// </summary>
        public Player CreateAIPlayer(PlayerData playerData)
        {
            // The new player goes into mAIPlayers and mPlayers, and into a team list when its
            // PlayerData names one.
            return AddAIPlayer(playerData);
        }

        /// <summary>
        /// Attach an AI of the given type and difficulty to a player.
        /// </summary>
        public void AttachAI(Player player, byte AIType, AILevel difficulty)
        {
            // Both Muster modes always get MusterAI and ignore AIType; otherwise an even AIType
            // gives HunterAI and an odd one RunnerAI, e.g. 3 gives a runner.
            if (mProperties.mGameModeEnum == GameModeEnum.ClusterMuster || mProperties.mGameModeEnum == GameModeEnum.TeamClusterMuster)
            {
                player.AI = new MusterAI(difficulty);
                return;
            }

            if (AIType % 2 == 0)
                player.AI = new HunterAI(difficulty);
            else
                player.AI = new RunnerAI(difficulty);
        }

        /// <summary>
        /// Only send voice to gamers on the same team.
        /// </summary>
        public void SetUpVoiceFilters()
        {
            // For each pair of a local gamer and another gamer, voice is sent only when the first
            // player of each set shares a team id; in games without teams both are TeamNone, so
            // voice reaches everyone. Every gamer's Tag must hold a PlayerSet with at least one
            // player.
            for (int i = 0; i < mNetworkSession.AllGamers.Count; ++i)
            {
                NetworkGamer gamer = mNetworkSession.AllGamers[i];
                PlayerSet playerSet = gamer.Tag as PlayerSet;

                for (int j = 0; j < mNetworkSession.LocalGamers.Count; ++j)
                {
                    LocalNetworkGamer localGamer = mNetworkSession.LocalGamers[j];
                    PlayerSet localPlayerSet = localGamer.Tag as PlayerSet;

                    if (localGamer != gamer)
                    {
                        localGamer.EnableSendVoice(gamer, localPlayerSet.Players[0].mTeamId == playerSet.Players[0].mTeamId);
                    }
                }
            }
        }

        /// <summary>
        /// Create and add various human players.
        /// </summary>
        private void InitHumanPlayers()
        {
            // Walks every gamer's PlayerSet, adds each of its players, attaches an AI to each
            // human player, then sets the voice filters for that gamer.
            for (int i = 0; i < mNetworkSession.AllGamers.Count; ++i)
            {
                NetworkGamer gamer = mNetworkSession.AllGamers[i];
                PlayerSet playerSet = gamer.Tag as PlayerSet;

                for (int j = 0; j < playerSet.Players.Count; ++j)
                {
                    PlayerData playerData = playerSet.Players[j];
                    // The team comes from the profile and is set before the player is added, so
                    // AddPlayer files the player in that team. IsTeamGame is false without a
                    // session, so this only applies when one exists.
                    if (Campaign && IsTeamGame())
                    {
                        playerData.mTeamId = Game1.sInstance.ProfileManager.Data.Team;
                    }
                    
                    // Either add local or network player depending on type.
                    if (gamer.IsLocal)
                        AddLocalPlayer(gamer, playerData);
                    else
                        AddNetworkPlayer(gamer, playerData);

                    // Rank thresholds: 2150 and up gives Ultra, above 2050 Hard, above 1950
                    // Normal, above 1850 Easy, else Novice. So rank 2100 gives Hard and rank
                    // exactly 1850 gives Novice.
                    AILevel AIDifficulty = AILevel.Novice;

                    if (playerData.Rank >= 2150)
                        AIDifficulty = AILevel.Ultra;
                    else if (playerData.Rank > 2050)
                        AIDifficulty = AILevel.Hard;
                    else if (playerData.Rank > 1950)
                        AIDifficulty = AILevel.Normal;
                    else if (playerData.Rank > 1850)
                        AIDifficulty = AILevel.Easy;
                    // Relies on AILevel ordering, so a rank-based level below the game's
                    // difficulty is raised to it.
                    if (AIDifficulty < mProperties.mDifficulty)
                        AIDifficulty = mProperties.mDifficulty;      

                    if (mProperties.mGameModeEnum == GameModeEnum.ClusterMuster || mProperties.mGameModeEnum == GameModeEnum.TeamClusterMuster)
                    {
                        // The AI is set through the Player held by the PlayerData, not the value
                        // returned by the Add call above.
                        playerSet.Players[j].Player.AI = new MusterAI(AIDifficulty);
                    }
                    else
                    {
                        // Next(2) yields 0 or 1, so hunter and runner are picked about equally;
                        // this uses the shared RandomMath generator, not the seeded one in InitAI.
                        int randomAI = RandomMath.Random.Next(2);

                        if ((randomAI & 1) == 0)
                            playerSet.Players[j].Player.AI = new HunterAI(AIDifficulty);
                        else
                            playerSet.Players[j].Player.AI = new RunnerAI(AIDifficulty);
                    }
                }
                
                // Same team-based voice rule as SetUpVoiceFilters, applied to this gamer against
                // every local gamer.
                for (int j = 0; j < mNetworkSession.LocalGamers.Count; ++j)
                {
                    LocalNetworkGamer localGamer = mNetworkSession.LocalGamers[j];
                    PlayerSet localPlayerSet = localGamer.Tag as PlayerSet;

                    if (localGamer != gamer)
                    {
                        localGamer.EnableSendVoice(gamer, localPlayerSet.Players[0].mTeamId == playerSet.Players[0].mTeamId);
                    }
                }
            }
        }

        /// <summary>
        /// Initialise AI settings and types.
        /// </summary>
        /// <param name="numAI"></param>
        private void InitAI(int numAI)
        {
			// A new generator is made per call, so the runner and hunter sequence starts over each
			// game.
			Random rand = new Random(63); // Want to make sure game properties and AI is identical everywhere.

            // Counts start from the humans already filed in each team and grow as AI are placed.
            // Example: TeamA 2, TeamB 0 and 3 AI gives B, B, then a 2 to 2 tie goes to A, ending 3
            // to 2.
            int[] numPlayers = { mTeams[0].Count, mTeams[1].Count };

            for (int i = 0; i < numAI; ++i)
            {
                TeamEnum teamId = TeamEnum.TeamNone;

                // Equalise teams out for team games.
                if (IsTeamGame())
                {
                    // Team A has more teammates.
                    if (numPlayers[(int)TeamEnum.TeamA] > numPlayers[(int)TeamEnum.TeamB])
                        teamId = TeamEnum.TeamB;
                    else
                        teamId = TeamEnum.TeamA;

                    // We just added a teammate to that team, so adjust the count accordingly.
                    numPlayers[(int)teamId]++;
                }
                
                // Bias AI difficulty by starting rank.
				int rank = 2000;

				// Starting rank by difficulty: Novice 1800, Easy 1900, Normal 2000, Hard 2100,
				// Ultra 2200, and 2000 for any other value.
				switch (mProperties.mDifficulty)
				{
					case AILevel.Novice: rank = 1800; break;
					case AILevel.Easy: rank = 1900; break;
					case AILevel.Normal: rank = 2000; break;
					case AILevel.Hard: rank = 2100; break;
					case AILevel.Ultra: rank = 2200; break;
				}

				// Created as Fire here, but the character type is replaced just below; the AI's
				// ordinal picks its name.
				PlayerData playerData = new PlayerData(CharacterType.Fire, 0.0f, PlayerIndex.One, mAINames[i], teamId, rank);
				
				Player player = AddAIPlayer(playerData);
                
                int characterIndex = i;

                // Character types cycle by ordinal: AI 0 Plasma, 1 Elec, 2 Fire, 3 Plasma again.
                if ((characterIndex % 3) == 0)
				    player.PlayerData.CharacterType = CharacterType.Plasma;
                else if ((characterIndex % 3) == 1)
                    player.PlayerData.CharacterType = CharacterType.Elec;
                else
                    player.PlayerData.CharacterType = CharacterType.Fire;

                if (mProperties.mGameModeEnum == GameModeEnum.ClusterMuster || mProperties.mGameModeEnum == GameModeEnum.TeamClusterMuster)
                {
                    player.AI = new MusterAI(mProperties.mDifficulty);
                }
                else
                {
                    // Next(3) yields 0 to 2 and only 1 makes a runner, so about one AI in three is
                    // a runner and the rest are hunters.
                    int randomAI = rand.Next(3);

                    if ((randomAI % 3) == 1)
                        player.AI = new RunnerAI(mProperties.mDifficulty);
                    else
                        player.AI = new HunterAI(mProperties.mDifficulty);
                }
				// Scaled by the maximum for this AI's team, so the same fraction gives a different
				// index per team.
				player.PlayerData.ColorIndex = mAIColors[i] * CharacterDB.sInstance.GetMaxColorIndex(player.PlayerData.mTeamId);
			}
        }

        /// <summary>
        /// Create and initialize game viewports. These are the maximum available granularity of potential game viewports. Other viewports are working versions of these.
        /// </summary>
        private void CreatePlayerViewports()
        {
            // Both slots start with full-screen default parameters; InitPlayerViewports gives each
            // its real size later.
            Viewport defaultViewport = Game1.sInstance.mDefaultViewport;

            for (int index = 0; index < 2; ++index)
            {
                ViewportRendererParams rendererParams = new ViewportRendererParams(defaultViewport, 1.0f, 
                    Vector2.Zero, 1.0f, 1); // Default parameters.

                mPlayerRenderers[index] = new ViewportRenderer(mWorld, Game1.sInstance, rendererParams, null);
                mRadarRenderers[index] = new ViewportRenderer(mWorld, Game1.sInstance, rendererParams, null);
            }
        }

        /// <summary>
        /// Initialise player viewports.
        /// </summary>
        private void InitPlayerViewports()
        {
            // Layout by local player count: one player keeps the full viewport with a 576 radar;
            // two split the width side by side with 500 radars; three or more use quadrants with
            // 284 radars.
            Viewport defaultViewport = Game1.sInstance.mDefaultViewport;
            for (int index = 0; index < mLocalPlayers.Count; ++index)
            {
				LocalPlayer player = mLocalPlayers[index];

                // Viewport is a struct, so it is reset from the default on every pass; without
                // this the halving below would build up from one player to the next.
                defaultViewport = Game1.sInstance.mDefaultViewport;

                Viewport radarViewport = new Viewport();
                radarViewport.Height = 576;
                radarViewport.Width = 576;
                int total = mLocalPlayers.Count;

                // Split viewport into 2 or 4 quadrants for multiple local players.
                if (total == 2)
                {
                    // Integer division, so an odd width loses a pixel.
                    defaultViewport.Width /= 2;
                    radarViewport.Height = 500;
                    radarViewport.Width = 500;
                }
                else if (total >= 3)
                {
                    defaultViewport.Width /= 2;
                    defaultViewport.Height /= 2;
                    radarViewport.Height = 284;
                    radarViewport.Width = 284;
                }
                
                // Place the radar centred in the player's viewport, keeping a minimum margin.
                if (index == 0)
                {
                    // Centres the radar in the player's area but keeps at least 128 from the left
                    // and 72 from the top; with a width of 1280 and one player, X = max(128, (1280
                    // - 576) / 2) = 352.
                    radarViewport.X = Math.Max(128, (defaultViewport.Width - radarViewport.Width) / 2);
                    radarViewport.Y = Math.Max(72, (defaultViewport.Height - radarViewport.Height) / 2);
                }
                else if (index == 1)
                {
                    defaultViewport.X = defaultViewport.Width;

                    // Player 2 sits in the right half; the radar's X mirrors the left-hand rule
                    // from the right edge of that half.
                    radarViewport.X = defaultViewport.X + defaultViewport.Width - radarViewport.Width - Math.Max(128, (defaultViewport.Width - radarViewport.Width) / 2);
                    radarViewport.Y = Math.Max(72, (defaultViewport.Height - radarViewport.Height) / 2);
                }
                else if (index == 2)
                {
                    // Player 3 takes the lower-left quadrant, with the vertical margin measured
                    // from its bottom edge.
                    defaultViewport.Y = defaultViewport.Height;

                    radarViewport.X = Math.Max(128, (defaultViewport.Width - radarViewport.Width) / 2);
                    radarViewport.Y = defaultViewport.Y + defaultViewport.Height - radarViewport.Height - Math.Max(72, (defaultViewport.Height - radarViewport.Height) / 2);
                }
                else
                {
                    // Player 4 takes the lower-right quadrant, mirroring both margins from the
                    // right and bottom edges.
                    defaultViewport.X = defaultViewport.Width;
                    defaultViewport.Y = defaultViewport.Height;

                    radarViewport.X = defaultViewport.X + defaultViewport.Width - radarViewport.Width - Math.Max(128, (defaultViewport.Width - radarViewport.Width) / 2);
                    radarViewport.Y = defaultViewport.Y + defaultViewport.Height - radarViewport.Height - Math.Max(72, (defaultViewport.Height - radarViewport.Height) / 2);
                }

                // The last argument passes the local player count to the renderer.
                ViewportRendererParams rendererParams = new ViewportRendererParams(defaultViewport, 1.0f, Vector2.Zero, 1.0f, mLocalPlayers.Count); // Default parameters.
                player.mRenderer = mPlayerRenderers[index];
                player.mRenderer.Init(mWorld, rendererParams, player);
                player.mRenderParams = rendererParams;

                // Radar scale is radar width over world width less 256; with a world 2304 wide, a
                // 576 radar gives 576 / 2048 = 0.28125.
                ViewportRendererParams radarParams = new ViewportRendererParams(radarViewport, 1.0f, Vector2.Zero, radarViewport.Width / (World.GetExtentsSize().X - 256.0f), 1); // Default parameters.
                player.mRadarRenderer = mRadarRenderers[index];
                player.mRadarRenderer.Init(mWorld, radarParams, player);
                player.mRadarRenderParams = radarParams;
			}
        }

        /// <summary>
        /// Initialise game mode.
        /// </summary>
        private void InitGameMode()
        {
			// Each enum value maps to the instance built in Initialise; a value not listed keeps
			// whatever mode was chosen before.
			switch (mProperties.mGameModeEnum) // Instantiate the game mode enum into a proper game mode.
			{
				case GameModeEnum.DeathMatch: 
					GameMode = mGameModeDeathmatch;
					break;

                case GameModeEnum.TeamDeathMatch:
					GameMode = mGameModeTeamDeathmatch;
					break;

				case GameModeEnum.Survivor: 
					GameMode = mGameModeSurvivor;
					break;

                case GameModeEnum.TeamSurvivor:
                    GameMode = mGameModeTeamSurvivor;
                    break;

                case GameModeEnum.ClusterMaster:
                    GameMode = mGameModeClusterMaster;
                    break;

                case GameModeEnum.TeamClusterMaster:
                    GameMode = mGameModeTeamClusterMaster;
                    break;

                case GameModeEnum.ClusterMuster:
                    GameMode = mGameModeClusterMuster;
                    break;

                case GameModeEnum.TeamClusterMuster:
                    GameMode = mGameModeTeamClusterMuster;
                    break;
			}

			// The time limit is already in seconds from InitProperties.
			mGameMode.Initialize(mProperties.mLimit, mProperties.mTimeLimit);
        }

        /// <summary>
        /// Clear all local, ai and all players respectively.
        /// </summary>
		public void ClearPlayers()
        {
            // Subset lists are only emptied; each player is then disposed once, through mPlayers,
            // which holds all of them.
            for (int index = 0; index < mTeams.Length; ++index)
            {
                mTeams[index].Clear();
            }

			mLocalPlayers.Clear();
            mAIPlayers.Clear();
            for (int index = 0; index < mPlayers.Count; ++index)
            {
                Player player = mPlayers[index];
                player.Dispose();
            }
            mPlayers.Clear();
            // Runs after every player is disposed, so Player's unique ids are cleared only once no
            // current player still uses one.
            Player.ClearUniqueIds();
        }

        /// <summary>
        /// Temporary method for sharing player set info for verification. The host already has this info. The client of low bandwith could be sent this instead.
        /// </summary>
        /// <param name="targetGamer">Gamer to send it to.</param>
        public void SendPlayerSet(NetworkGamer targetGamer)
        {
            // Sends the first local gamer's set behind a ClusterState.Data byte; needs at least
            // one local gamer whose Tag is a PlayerSet.
            PlayerSet playerSet = mNetworkSession.LocalGamers[0].Tag as PlayerSet;

            packetWriter.Write((byte)ClusterState.Data);
            playerSet.Serialize(packetWriter);

            // A null target sends the packet to every gamer in the session instead of one.
            if (targetGamer != null)
            {
                mNetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.ReliableInOrder, targetGamer);
            }
            else
            {
                mNetworkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.ReliableInOrder);
            }
        }

        /// <summary>
        /// Dispose Network session, possibly forcing the disposal to be entirely synchronous.
        /// </summary>
        /// <param name="wait">Force disposal to be synchronous.</param>
		public void DisposeNetworkSession(bool wait)
        {
            // Without wait, the field is cleared right after Dispose even if disposal has not
            // finished; with wait, the session is pumped until it reports disposed.
            if (mNetworkSession != null)
            {
                mNetworkSession.Dispose();

                while (mNetworkSession.IsDisposed == false && wait == true)
                {
                    mNetworkSession.Update();
                }
                
                mNetworkSession = null;
            }
        }

		/// <summary>
		/// Transition to a different game state.
		/// </summary>
		/// <param name="gamerState"></param>
		public MenuScreen SetState(GamerState gamerState)
        {
            // Going back swaps the current and previous states.

            if (gamerState == GamerState.Back)
            {
				// Back swaps states: going from Menu to Options and then Back gives target Menu
				// and previous Options.
				gamerState = mPreviousGamerState;
                mPreviousGamerState = mGamerState;
            }
            else
            {
				mPreviousGamerState = mGamerState;
            }

            MenuScreen newScreen = null;

            // Class is a network class, dispose if going back to entirely menu, through the level selection, or into network gameplay.
            if (gamerState == GamerState.Menu || gamerState == GamerState.LevelSelect || gamerState == GamerState.Search)
            {
                // Disposal here does not wait for the session to finish closing.
                DisposeNetworkSession(false);
            }

            // Clean up and clear players and world on main menu return.
            if (gamerState == GamerState.Menu)
            {
                // Leaving for the menu ends the world and clears all players; entering other
                // states keeps them.
                if (mWorld != null) mWorld.End();

				ClearPlayers();
            }

            // Initialise players, AI settings, and game mode from level, end game, or network lobby.
			if (gamerState == GamerState.Playing)
			{
				// mGamerState still holds the old state until it is set below, which is how a
				// start from the lobby is told apart from a restart.
				if (mGamerState == GamerState.Lobby)
				{
					InitGame();
				}
				else
				{
				    // A campaign restart rebuilds players and AI; a restart from a network session
				    // keeps the players and only lays out viewports again.
				    if (mCampaign)
                    {
                        InitGame();
                    }
					else
					{
						InitPlayerViewports();
					}

                    for (int index = 0; index < mLocalPlayers.Count; ++index)
				    {
					    // Overview and name fading are reset only on this restart path, not when
					    // starting from the lobby.
					    mLocalPlayers[index].mOverview = false;
						mLocalPlayers[index].mNamesAlpha = 0;
				    }
                }

                // Create and randomize a fresh world for the host machine. (check null if calling out of menu)
                if (mNetworkSession != null && mNetworkSession.IsHost && this.World != null)
                {
                    // Only the host of a live session with an existing world rebuilds the level
                    // for Level and resets the mode; other machines keep the world they have.
                    GameProject1.World.CreateLevel(ref mWorld, Game1.sInstance, Level, GameProject1.World.WorldCreationType.Full, false);
                    this.World.GenerateWorld();
				    this.GameMode.Reset();
                }
			}

            // From here on mGamerState is the new state, which the screen logic below reads.
            mGamerState = gamerState;

			// Show exiting screens. and configure presence mode for each screen.
			if (Game1.sInstance.ProfileManager.SignedInGamer != null)
			{
				// Menu and Results add no screen and return null; the level select screen is told
				// to exit on the way to Menu.
				if (mGamerState == GamerState.Menu)
				{
					mLevelSelectScreen.ExitScreen();
					Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.AtMenus;
				}
                else if (mGamerState == GamerState.Options)
                {
                    Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.ConfiguringSettings;
                    mOptionsScreen.IsExiting = false;
                    if (Game1.sInstance.mScreenManager.ScreenAdded(mOptionsScreen) == false)
                    {
                        Game1.sInstance.mScreenManager.AddScreen(mOptionsScreen);
                    }
                    newScreen = mOptionsScreen;
                }
                else if (mGamerState == GamerState.Help)
                {
                    Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.AtMenus;
                    mHelpScreen.IsExiting = false;
                    if (Game1.sInstance.mScreenManager.ScreenAdded(mHelpScreen) == false)
                    {
                        Game1.sInstance.mScreenManager.AddScreen(mHelpScreen);
                    }
                    newScreen = mHelpScreen;
                }
				else if (mGamerState == GamerState.Search)
				{
					Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.LookingForGames;
					mSearchResultsScreen.IsExiting = false;
					if (Game1.sInstance.mScreenManager.ScreenAdded(mSearchResultsScreen) == false)
					{
						Game1.sInstance.mScreenManager.AddScreen(mSearchResultsScreen);
					}
					newScreen = mSearchResultsScreen;
				}
				else if (mGamerState == GamerState.LevelSelect)
				{
					Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.SettingUpMatch;
					mLevelSelectScreen.IsExiting = false;
					if (Game1.sInstance.mScreenManager.ScreenAdded(mLevelSelectScreen) == false)
					{
						Game1.sInstance.mScreenManager.AddScreen(mLevelSelectScreen);
					}
					newScreen = mLevelSelectScreen;
				}
				else if (mGamerState == GamerState.Lobby)
				{
					Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.WaitingInLobby;
					mLobbyScreen.IsExiting = false;
					if (Game1.sInstance.mScreenManager.ScreenAdded(mLobbyScreen) == false)
					{
						Game1.sInstance.mScreenManager.AddScreen(mLobbyScreen);
					}
					newScreen = mLobbyScreen;
				}
				else if (mGamerState == GamerState.Playing)
				{
                    mGameplayScreen.IsExiting = false;
					if (Game1.sInstance.mScreenManager.ScreenAdded(mGameplayScreen) == false)
					{
                        Game1.sInstance.mScreenManager.AddScreen(mGameplayScreen);
					}

                    // Entering gameplay also closes the lobby if it is up, with the lobby set to
                    // transition from the left.
                    if (Game1.sInstance.mScreenManager.ScreenAdded(mLobbyScreen))
                    {
                        mLobbyScreen.ExitScreen();
                        mLobbyScreen.TransitionType = TransitionType.TransitionFromLeft;
                    }

                    newScreen = mGameplayScreen;

					if (IsLocal() == false)
					{
						Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.Multiplayer;
					}
					else
					{
						Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.SinglePlayer;
					}
				}
				else if (mGamerState == GamerState.Results)
				{
					Game1.sInstance.ProfileManager.SignedInGamer.Presence.PresenceMode = GamerPresenceMode.GameOver;
				}
			}

            return newScreen;
        }

        /// <summary>
        /// Returns true if game mode is team game.
        /// </summary>
        public bool IsTeamGame()
        {
            // Returns false with no session, even when the chosen mode is a team mode.
            if (mNetworkSession != null)
            {
                if (mProperties.mGameModeEnum == GameModeEnum.TeamDeathMatch || mProperties.mGameModeEnum == GameModeEnum.TeamSurvivor || mProperties.mGameModeEnum == GameModeEnum.TeamClusterMaster || mProperties.mGameModeEnum == GameModeEnum.TeamClusterMuster)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if current game environment is a local one.
        /// </summary>
        public bool IsLocal()
        {
            // A null session counts as local play.
            if (mNetworkSession == null)
                return true;

            return mNetworkSession.SessionType == NetworkSessionType.Local;
        }

        /// <summary>
        /// Returns true if current instance is host of the network session.
        /// </summary>
        public bool IsHost()
        {
            // A null session counts as host, so local play takes the host path in InitGame.
            if (mNetworkSession == null)
                return true;

            return mNetworkSession.IsHost;
        }

        /// <summary>
        /// Game state update.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // A disposed session is not updated; if its update throws, the session is disposed and
            // cleared, and the rest of this frame then runs the path for no session.
            if (mNetworkSession != null && mNetworkSession.IsDisposed == false)
            {
                try
                {
                    mNetworkSession.Update();
                }
                catch (NetworkException e)
                {
                    // We can get exceptions when the client leaves the match (when hosting), client times out (when hosting), or host leaves the match (when playing as client).
                    // We just stop updating the network session. This will happen on the next frame, which is harmless.

                    System.Console.WriteLine("Network failed to update:  " + e);

                    if (mNetworkSession != null)
                    {
                        mNetworkSession.Dispose();
                        mNetworkSession = null;
                    }
                }
            }


			// While paused, the world and mode get Game1.sNullGameTime instead of the real frame
			// time.
			if (Paused) gameTime = Game1.sNullGameTime;

			// With a session the world updates in every state, and the mode only while Playing;
			// without one only Results and LevelSelect update the world.
			if (mNetworkSession != null)
			{
				mWorld.Update(gameTime);
                
				if (mGameMode != null && mGamerState == GamerState.Playing)
				{
					mGameMode.Update(gameTime);
                }
			}
			else
			{
                switch (mGamerState)
                {
                    case GamerState.Results:
                    case GamerState.LevelSelect:
						mWorld.Update(gameTime);
                        break;
                }
			}
        }

        /// <summary>
        /// Add local player.
        /// </summary>
        public LocalPlayer AddLocalPlayer(NetworkGamer gamer, PlayerData playerData)
        {
			// The gamer argument is not used; every local player is built the same way and is also
			// put in mLocalPlayers.
			LocalPlayer player = new LocalPlayer(null, playerData, 0);
            mLocalPlayers.Add(player);
            AddPlayer(player);
            return player;
        }

        /// <summary>
        /// Add AI player.
        /// </summary>
        public Player AddAIPlayer(PlayerData playerData)
        {
			// AI players are built with false as the third argument and network players with true.
			Player player = new Player(playerData, 0, false);
			mAIPlayers.Add(player);
            AddPlayer(player);
            return player;
        }

        /// <summary>
        /// Add Network player.
        /// </summary>
        public Player AddNetworkPlayer(NetworkGamer gamer, PlayerData playerData)
        {
            Player player = new Player(playerData, 0, true);
            AddPlayer(player);
            return player;
        }
        
        /// <summary>
        /// Add player to team based on id.
        /// </summary>
        public void AddPlayer(Player player)
        {
	        // Every player goes into mPlayers; TeamNone players skip the team lists.
	        mPlayers.Add(player);
			
			if (player.PlayerData.mTeamId != TeamEnum.TeamNone)
			{
				mTeams[(int)player.PlayerData.mTeamId].Add(player);
			}
        }

        /// <summary>
        /// Returns local player list.
        /// </summary>
        public List<LocalPlayer> GetLocalPlayers() { return mLocalPlayers; }
        
        /// <summary>
        /// Returns AI list.
        /// </summary>
        public List<Player> GetAIPlayers() { return mAIPlayers; }

        /// <summary>
        /// Returns combined list of players.
        /// </summary>
        public List<Player> GetPlayers() { return mPlayers; }

        /// <summary>
        /// Returns specified team.
        /// </summary>
        public List<Player> GetTeam(TeamEnum team) { return team != TeamEnum.TeamNone ? mTeams[(int)team] : null; }

        /// <summary>
        /// Return opposite team of specified team.
        /// </summary>
        public List<Player> GetEnemyTeam(TeamEnum team) { if (team == TeamEnum.TeamA) return mTeams[(int)TeamEnum.TeamB]; else if (team == TeamEnum.TeamB) return mTeams[(int)TeamEnum.TeamA]; return null; }

        /// <summary>
        /// Given a user id, find the network session gamer object for it.
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public NetworkGamer FindGamerByPlayerId(byte uniqueId)
        {
            // Returns null when there is no session or no match is found.
            if (mNetworkSession == null)
                return null;

            NetworkGamer foundGamer = null;

            // Find player.
            Player player = FindPlayerById(uniqueId);
            
            // AI players map to whichever gamer is host; humans are found by matching their unique
            // id through each gamer's PlayerSet.
            if (player.mIsHuman == false)
            {
                // Granted player is AI, assign it to the host. That way in case the original host leaves and someone gets elected, existing AIs are sticking around.
                for (int index = 0; index < mNetworkSession.AllGamers.Count; ++index)
                {
                    foundGamer = mNetworkSession.AllGamers[index];
                    if (foundGamer.IsHost)
                        return foundGamer;
                }
            }
            else
            {
                // Humans require us to cycle through. ug.
                for (int gamerIndex = 0; gamerIndex < mNetworkSession.AllGamers.Count; ++gamerIndex)
                {
                    foundGamer = mNetworkSession.AllGamers[gamerIndex];
                    PlayerSet playerSet = foundGamer.Tag as PlayerSet;

                    for (int playerIndex = 0; playerIndex < playerSet.Players.Count; ++playerIndex)
                    {
                        PlayerData playerData = playerSet.Players[playerIndex];
                        if (playerData.Player != null && playerData.Player.UniqueId == uniqueId)
                        {
                            return foundGamer;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first local player using that controller index, or null.
        /// </summary>
        public LocalPlayer FindPlayerByPlayerIndex(PlayerIndex index)
        {
            for (int playerIndex = 0; playerIndex < mLocalPlayers.Count; ++playerIndex)
            {
                LocalPlayer player = mLocalPlayers[playerIndex];
                if (player.PlayerData.PlayerIndex == index)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search over every player; null when no player has that id.
        /// </summary>
        public Player FindPlayerById(byte uniqueId)
        {
            for (int playerIndex = 0; playerIndex < mPlayers.Count; ++playerIndex)
            {
                Player player = mPlayers[playerIndex];
                if (player.UniqueId == uniqueId)
                {
                    return player;
                }
            }

            return null;
        }

		/// <summary>
		/// Starts with one slot and is resized to the local player count when that changes.
		/// </summary>
		AudioListener[] mListeners = new AudioListener[1];
        /// <summary>
        /// Returns the same array on each call, refilled from the local players, so callers see its
        /// contents overwritten by the next call.
        /// </summary>
        public AudioListener[] GetAudioListeners()
        {
            if (mListeners.Length != mLocalPlayers.Count)
            {
                mListeners = new AudioListener[mLocalPlayers.Count];
            }

            for (int i = 0; i < mLocalPlayers.Count; ++i)
            {
                mListeners[i] = mLocalPlayers[i].AudioListener;
            }

            return mListeners;
        }
    }
}
