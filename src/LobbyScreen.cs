/*
 * Runs the pre-match lobby for a local or networked session. Two proxy players, each with its own
 * small World and ViewportRenderer, preview the primary player's and an optional second local
 * player's character, colour and team, while a roster table lists every gamer, AI fillers and
 * empty slots. EnterScreen needs a live NetworkSession: it hooks the session events, reads level
 * and game mode from the session properties, resets both proxies and broadcasts the local
 * PlayerSet. HandleInput maps each pad to a proxy, edits PlayerData and the saved profile, and
 * resends the roster when anything changed. Update and Draw both recount players per team, drive
 * readiness and the countdown that hands over to the gameplay screen, and rebuild menu lists whose
 * dirty flags are set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using System.Text;

namespace GameProject1
{
    /// <summary>
    /// Two menu lists are used throughout: MenuEntryList[0] belongs to the primary player and
    /// MenuEntryList[1] to the second local player, matching the order of mProxyPlayers,
    /// mProxyWorlds and mProxyCharacters.
    /// </summary>
    public class LobbyScreen : MenuScreen, IDisposable
    {
        /// <summary>
        /// Online sessions need at least this many remote gamers: with fewer, the host's Start
        /// press shows a waiting message, and a countdown already running is reset to idle while
        /// the host calls EndGame.
        /// </summary>
        public const int MIN_REMOTE_PLAYERS = 1;
        /// <summary>
        /// Update adds this offset, scaled by the current zoom, to the proxy camera's view
        /// position, and Draw adds it unscaled. The camera therefore looks below the character, so
        /// the character sits higher in its panel, above the menu drawn near the panel's bottom.
        /// </summary>
        const int PLAYER_MENU_OFFSET = 34;

        /// <summary>
        /// Last whole second for which the countdown tick sound played. Starting a countdown sets
        /// it to -1, so the first rounded value always differs and triggers a tick.
        /// </summary>
        private int mPreviousCountdownTimer = 0;
        /// <summary>
        /// Seconds left before the match, with 99.9 meaning idle. The overlay shows while the value
        /// is in (-9, 5], the host switches to gameplay once it reaches 0 or less, and local starts
        /// use -9.9 to skip the overlay. HandleInput accepts Start only while it is above 9.9.
        /// </summary>
        private float mCountdownTimer = 99.9f;
        string [] stateInstructions = { "Press Start to Join", "Press X to mark ready", "Press X unmark ready", "Connect Controller" };

        /// <summary>
        /// Scratch builder with a capacity and a maximum capacity of 64. The countdown text and
        /// every roster cell reuse it instead of building new strings each frame, and each use
        /// first resets it through Util.CreateFree.
        /// </summary>
        private StringBuilder textStr = new StringBuilder(64, 64);

        /// <summary>
        /// Handler for the error dialogs raised from HandleInput (waiting for players, empty team,
        /// second player not ready). It only detaches itself from the dialog's Cancelled event; the
        /// lobby simply stays open.
        /// </summary>
        private void FailedMessageBox(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(FailedMessageBox);
        }

        /// <summary>
        /// Runs after the "requires Online profile" dialog closes. It detaches itself, then opens
        /// the sign-in panel with one pane and online profiles only, so the second player can pick
        /// a suitable profile. It does this only when the Guide is not already showing, and any
        /// exception from the Guide call is swallowed so the lobby keeps running.
        /// </summary>
        private void FailedOnlineJoinMessageBox(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(FailedOnlineJoinMessageBox);

            if (!Guide.IsVisible)
            {
                try
                {
                    Guide.ShowSignIn(1, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Detaches the three session handlers before the base class exits, so later session events
        /// no longer reach this screen. EnterScreen attaches them again on the next visit. When the
        /// session is already gone there is nothing to detach.
        /// </summary>
        public override void ExitScreen()
        {

            if (mGameState.NetworkSession != null)
            {
                mGameState.NetworkSession.GamerJoined -= this.networkSession_GamerJoined;
                mGameState.NetworkSession.GameStarted -= this.networkSession_GameStarted;
                mGameState.NetworkSession.SessionEnded -= this.networkSession_SessionEnded;
            }
            base.ExitScreen();
        }

        /// <summary>
        /// Dirty flags, one per menu list. Whoever sets one asks for a full rebuild of that list,
        /// which Update performs through UpdatePlayerMenus in the lobby or playing state; the
        /// rebuild clears the flag.
        /// </summary>
        private bool[] mUpdateMenus = new bool[2];

        private bool mIsHost;
        /// <summary>
        /// Write-only mirror of the session's host flag, refreshed every Update. Only a real change
        /// marks the primary list dirty, because the host's list has a Start Game entry and no
        /// ready toggle while a client's has the reverse. Writing the same value again does
        /// nothing.
        /// </summary>
        private bool IsHost
        {
            set
            {
                if (mIsHost != value)
                {
                    mIsHost = value;
                    mUpdateMenus[0] = true;
                }
            }
        }

        /// <summary>
        /// mBackgroundAlpha eases toward mTargetBackgroundAlpha at 2 units per second in Update.
        /// Draw sets the target to 1 while the countdown overlay shows and back to 0 otherwise, and
        /// uses the eased value for the black fade behind the countdown.
        /// </summary>
        protected float mBackgroundAlpha = 0.0f;
        protected float mTargetBackgroundAlpha = 0.0f;
        private bool mIsLocalGame;
        private bool mIsTeamGame;
        private bool mShowPlayerList;
        /// <summary>
        /// Copied from the game properties in EnterScreen. When set, every roster place not taken
        /// by a human is filled by an AI entry, counted in UpdateNumPlayers and drawn in Draw.
        /// </summary>
        private bool mAIEnabled;
        /// <summary>
        /// Preview players built once in the constructor: index 0 stands for the primary player and
        /// index 1 for the optional second local player. Their PlayerData objects are the entries
        /// placed in the local gamer's PlayerSet, so edits to them are what SendPlayerSet shares.
        /// </summary>
        private List<LocalPlayer> mProxyPlayers = new List<LocalPlayer>();
        /// <summary>
        /// Indexed like mProxyPlayers: each proxy's spawned Character and the private World it runs
        /// in.
        /// </summary>
        private List<Character> mProxyCharacters = new List<Character>();
        private List<World> mProxyWorlds = new List<World>();
        /// <summary>
        /// Full-size panels used only when the constructor builds the proxy viewports. EnterScreen
        /// later replaces each viewport with the local or network layout below.
        /// </summary>
        Rectangle[] PLAYER_RECTS = new Rectangle[]
        {
            new Rectangle(136, 93, 496, 530),
            new Rectangle(648, 93, 496, 530),    
        };


        /// <summary>
        /// Panel layouts per mode. The network panels are narrower and start further left than
        /// PLAYER_DETAILS_RECT, which leaves room for the wider roster with its chat column.
        /// </summary>
        Rectangle[] PLAYER_RECTS_LOCAL = new Rectangle[]
        {
            new Rectangle(128, 213, 246, 294),
            new Rectangle(390, 213, 246, 294),    
        };
        Rectangle[] PLAYER_RECTS_NET = new Rectangle[]
        {
            new Rectangle(128, 213, 213, 294),
            new Rectangle(357, 213, 213, 294),    
        };

        /// <summary>
        /// Roster panel bounds for local and network games. Only X and Width are used as given:
        /// EnterScreen recomputes Height and Y to fit the number of rows and to centre the panel
        /// vertically.
        /// </summary>
        Rectangle PLAYER_DETAILS_RECT_LOCAL = new Rectangle(652, 213, 500, 294);
        Rectangle PLAYER_DETAILS_RECT = new Rectangle(586, 213, 566, 294);
        private Rectangle mPlayerDetailsRect;
        private Rectangle[] mPlayerRect;
        /// <summary>
        /// Human roster counts rebuilt by UpdateNumPlayers. Indices 0 and 1 are the two teams,
        /// taken from the team cast to int, and index 2 is the total. numTeamAIPlayers holds the
        /// same three counts for AI fillers.
        /// </summary>
        int[] numTeamPlayers = new int[3];
        int[] numTeamAIPlayers = new int[3];
        /// <summary>
        /// Each proxy's colour position, kept within [0, mMaxColorIndex) by the wrap loops in
        /// HandleInput and saved to the profile on every change.
        /// </summary>
        float[] mPlayerColorIndex = new float[2];
        /// <summary>
        /// Column centres of the roster table, written while Draw lays out the header: [0] chat
        /// icon, [1] names, [2] rank, [3] ready icon. DrawPlayerData places each cell on these X
        /// positions. [0] is set only for network games, which are also the only rows that read it.
        /// </summary>
        private float[] mRows = new float[4];

        /// <summary>
        /// mMaxColorIndex is the colour range reported by CharacterDB. The constructor sets the
        /// step to 1/32 of it, so 32 presses cycle once through all colours; a range of 1 gives
        /// steps of 0.03125.
        /// </summary>
        private float mMaxColorIndex = 1;
        private float mPlayerColorIndexStep = 0.1f;

        /// <summary>
        /// Closed and released by Dispose(true).
        /// </summary>
        private PacketWriter packetWriter = new PacketWriter();
        private PacketReader packetReader = new PacketReader();

        /// <summary>
        /// Team chosen for each proxy, loaded from the profile. In online or campaign team games
        /// both entries always move together.
        /// </summary>
        TeamEnum[] mTeams = new TeamEnum[2]{TeamEnum.TeamA, TeamEnum.TeamB};

        /// <summary>
        /// Chat-state icons drawn beside each gamer in network rosters, and the ready/not-ready
        /// icons for the last roster column.
        /// </summary>
        private Texture2D chatAbleTexture;
        private Texture2D chatMuteTexture;
        private Texture2D chatTalkingTexture;
        private Texture2D readyTexture;
        private Texture2D notReadyTexture;

        /// <summary>
        /// Pixel limit for a network roster row's name text, the gamer's name plus any appended
        /// second-player name. Longer text is trimmed and ends in "..".
        /// </summary>
        private static float maxNameWidth = 418;

        GameState mGameState = null;
        /// <summary>
        /// Recomputed each Update. It is true only for the host of a player match still in the
        /// lobby, with a signed-in profile and no Guide open; Draw then shows the party help
        /// texture.
        /// </summary>
        private bool mCanShowParty = false;
        Texture2D mUIHelpTexture;

        /// <summary>
        /// Builds both previews once. Each proxy gets an Ultra-level RunnerAI so its character
        /// wanders on its own, its own World created as a proxy-player level, a spawned character
        /// forced to full age, and a ViewportRenderer bound to that World. The second proxy starts
        /// a quarter of the way through the colour range, so the two previews differ before
        /// ProfileLoaded runs.
        /// </summary>
        public LobbyScreen(GameState gameState)
        {
            mUIHelpTexture = AnimationDB.AddTexture("Textures/UI/Lobby");
            mGameState = gameState;
            mCanShowParty = false;

            // The colour step depends on the range returned here, for example a range of 2 gives
            // steps of 0.0625.
            mMaxColorIndex = CharacterDB.sInstance.GetMaxColorIndex(TeamEnum.TeamNone);
            mPlayerColorIndexStep = mMaxColorIndex / 32.0f;

            // Proxy 0 is seeded with pad One and proxy 1 with pad Two, both with a default rank of
            // 2000. ProfileLoaded and HandleInput later replace these pad indices with the real
            // primary and second pads.
            mProxyPlayers.Add(new LocalPlayer(null, new PlayerData(CharacterType.Fire, 0.0f, PlayerIndex.One, "", TeamEnum.TeamNone, 2000), 252));
            mProxyPlayers.Add(new LocalPlayer(null, new PlayerData(CharacterType.Plasma, mMaxColorIndex * 0.25f, PlayerIndex.Two, "", TeamEnum.TeamNone, 2000), 253));
            // A longer maximum time between direction changes keeps the preview characters from
            // turning too often.
            mProxyPlayers[0].AI = new RunnerAI(AILevel.Ultra);
            mProxyPlayers[0].AI.mMaxDirChangeTime = 4.0f;

            mProxyPlayers[1].AI = new RunnerAI(AILevel.Ultra);
            mProxyPlayers[1].AI.mMaxDirChangeTime = 4.0f;

            for (int i = 0; i < 2; ++i)
            {
                World world = null;
                // CreateLevel fills world through the ref argument. EnterScreen later calls
                // InitLevel on the same world with the session's level, so the world is reused on
                // every lobby visit.
                World.CreateLevel(ref world, Game1.sInstance, -2, World.WorldCreationType.ProxyPlayer, true);

                mProxyWorlds.Add(world);

                LocalPlayer characterPlayer = mProxyPlayers[i];
                if (characterPlayer != null)
                {
                    mProxyWorlds[i].SpawnCharacter(characterPlayer.AI, characterPlayer, true);
                                        
                    // The Character cast is kept so that Update and Draw can reach the pawn
                    // directly.
                    mProxyCharacters.Add((Character)characterPlayer.Actor);

                    
                    (characterPlayer.Actor as Character).Age = 99.9f;//force max age

                    // Viewport from the full-size panel. EnterScreen overwrites mViewport with the
                    // current mode's layout before anything is drawn.
                    Viewport viewport = new Viewport();
                    Rectangle playerRect;
                    {//local player
                        playerRect = PLAYER_RECTS[i];
                        viewport.X = playerRect.X;
                        viewport.Y = playerRect.Y;
                        viewport.Width = playerRect.Width;
                        viewport.Height = playerRect.Height;
                    }
                    characterPlayer.mRenderParams = new ViewportRendererParams(viewport, 1.0f, Vector2.Zero, 1.0f, 1);
                    characterPlayer.mRenderer = new ViewportRenderer(mProxyWorlds[i], Game1.sInstance, characterPlayer.mRenderParams, null);
                }
            }
            // Icon textures loaded once through the content manager and used by every
            // DrawPlayerData overload.
            chatAbleTexture = Game1.sInstance.Content.Load<Texture2D>("Textures/chatAble");
            chatMuteTexture = Game1.sInstance.Content.Load<Texture2D>("Textures/chatMute");
            chatTalkingTexture = Game1.sInstance.Content.Load<Texture2D>("Textures/chatTalking");
            readyTexture = Game1.sInstance.Content.Load<Texture2D>("Textures/ready");
            notReadyTexture = Game1.sInstance.Content.Load<Texture2D>("Textures/notReady");
        }

        /// <summary>
        /// Copies the saved profile into the lobby: the primary pad, both character types, both
        /// colour indices and both teams. Character types go straight into the proxies' PlayerData.
        /// Teams and colours are only held in mTeams and mPlayerColorIndex, and EnterScreen turns
        /// them into each proxy's team and colour index.
        /// </summary>
        public void ProfileLoaded()
        {
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
            mProxyPlayers[0].PlayerData.PlayerIndex = (PlayerIndex)mPrimaryPlayerIndex;

            mPlayerColorIndex[0] = Game1.sInstance.ProfileManager.Data.ColorIndex;
            mProxyPlayers[0].PlayerData.CharacterType = Game1.sInstance.ProfileManager.Data.CharacterType;
            mTeams[0] = Game1.sInstance.ProfileManager.Data.Team;
            mPlayerColorIndex[1] = Game1.sInstance.ProfileManager.Data.SecondaryColorIndex;
            mProxyPlayers[1].PlayerData.CharacterType = Game1.sInstance.ProfileManager.Data.SecondaryCharacterType;
            mTeams[1] = Game1.sInstance.ProfileManager.Data.SecondaryTeam;
        }

        /// <summary>
        /// Prepares the lobby for the current session, so NetworkSession must be non-null because
        /// it is used right away. The steps are: hook the events and pump the session once, reset
        /// properties and counts, size the roster panel, read the level and game mode, assign teams
        /// and colours, reload each proxy world, bind viewports, and reset the second slot. Only
        /// then is the local roster sent and the menus built.
        /// </summary>
        public void EnterScreen()
        {
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
            
        // Removing the handlers before adding them keeps exactly one subscription per event, even
        // if the lobby is entered again without ExitScreen having run. Removing a handler that was
        // never added has no effect.
        mGameState.NetworkSession.GamerJoined -= this.networkSession_GamerJoined;
        mGameState.NetworkSession.GameStarted -= this.networkSession_GameStarted;
        mGameState.NetworkSession.SessionEnded -= this.networkSession_SessionEnded;

            mGameState.NetworkSession.GamerJoined += this.networkSession_GamerJoined;
            mGameState.NetworkSession.GameStarted += this.networkSession_GameStarted;
            mGameState.NetworkSession.SessionEnded += this.networkSession_SessionEnded;
            // Pumping the session raises any pending events, such as GamerJoined, through the
            // handlers that were just attached, so each gamer gets its PlayerSet tag before the
            // roster is used below.
            mGameState.NetworkSession.Update();

            mGameState.InitProperties();
            mCountdownTimer = 99.9f;
            mTargetBackgroundAlpha = 0.0f;
            mAllPlayersReady = false;

            numTeamPlayers[0] = 0;
            numTeamPlayers[1] = 0;
            numTeamPlayers[2] = 0;
            numTeamAIPlayers[0] = 0;
            numTeamAIPlayers[1] = 0;
            numTeamAIPlayers[2] = 0;
            mIsLocalGame = mGameState.IsLocal();
            mPlayerDetailsRect = mIsLocalGame ? PLAYER_DETAILS_RECT_LOCAL : PLAYER_DETAILS_RECT;

            mAIEnabled = mGameState.mProperties.mAIEnabled;
            mPlayerRect = PLAYER_RECTS;

            mShowPlayerList = true;
            mPlayerRect = mIsLocalGame ? PLAYER_RECTS_LOCAL : PLAYER_RECTS_NET;

            // The roster height is a 28-pixel header plus half a row of padding, plus one row per
            // listed entry at 1.2 times the line spacing. With AI, all mMaxPlayers places are
            // listed. For example, 8 players and a line spacing of 20 give 28 + 8.5 × 24 = 232
            // pixels, placed at Y = (720 − 232) / 2 = 244.
            if (mAIEnabled)
            {
                float maxPlayers = mGameState.mProperties.mMaxPlayers;
                mPlayerDetailsRect.Height = (int)(28 + (maxPlayers + 1.0f / 2.0f) * (mRenderer.SmallFont.LineSpacing * 1.2f));
                mPlayerDetailsRect.Y = (720 - mPlayerDetailsRect.Height) / 2;
            }
            else
            {
                // Without AI, a local game lists at most two players, and a network game lists
                // half of mMaxPlayers rows, the same number that Draw reaches with gamer rows plus
                // "Empty Slot" rows.
                float maxPlayers = mIsLocalGame ? 2 : mGameState.mProperties.mMaxPlayers / 2.0f;
                mPlayerDetailsRect.Height = (int)(28 + (maxPlayers + 1.0f / 2.0f) * (mRenderer.SmallFont.LineSpacing * 1.2f));
                mPlayerDetailsRect.Y = (720 - mPlayerDetailsRect.Height) / 2;

               
            }
            // Level and game mode come from the session properties, so clients use the host's
            // choice rather than local settings.
            mGameState.Level = mGameState.NetworkSession.SessionProperties[(int)SessionProperty.Level].Value;
            GameModeEnum gameMode = (GameModeEnum) mGameState.NetworkSession.SessionProperties[(int)SessionProperty.GameMode].Value;
            // Only these four modes count as team games. Every other mode is free-for-all, with
            // TeamNone and each player's own colour index.
            switch (gameMode)
            {
                case GameModeEnum.TeamDeathMatch:
                case GameModeEnum.TeamSurvivor:
                case GameModeEnum.TeamClusterMaster:
                case GameModeEnum.TeamClusterMuster:
                    mIsTeamGame = true;
                    break;
                default:
                    mIsTeamGame = false;
                    break;
            }

            //Unset ready and reset character, if not this is from a previous lobby visit
            NetworkGamer me = mGameState.NetworkSession.LocalGamers[0];

            mProxyPlayers[0].PlayerData.Player = mProxyPlayers[0];
            mProxyPlayers[1].PlayerData.Player = mProxyPlayers[1];

            // Team colours sit at the start and the middle of the colour range, picked by the team
            // cast to int. With a range of 1, the two teams get 0.0 and 0.5.
            float[] teamColorIndices = new float[2] { mMaxColorIndex * 0.0f, mMaxColorIndex * 0.5f};

            if (mIsTeamGame)
            {
                // Local non-campaign team games let each local player pick a team. Otherwise both
                // local players are put on the primary player's team, which HandleInput keeps by
                // moving them together.
                if (mIsLocalGame && mGameState.Campaign == false)
                {
                    mProxyPlayers[0].PlayerData.mTeamId = mTeams[0];
                    mProxyPlayers[1].PlayerData.mTeamId = mTeams[1];
                    mProxyPlayers[0].PlayerData.ColorIndex = teamColorIndices[(int)mTeams[0]];
                    mProxyPlayers[1].PlayerData.ColorIndex = teamColorIndices[(int)mTeams[1]];
                }
                else
                {
                    mProxyPlayers[0].PlayerData.mTeamId = mTeams[0];
                    mProxyPlayers[1].PlayerData.mTeamId = mTeams[0];
                    mProxyPlayers[0].PlayerData.ColorIndex = teamColorIndices[(int)mTeams[0]];
                    mProxyPlayers[1].PlayerData.ColorIndex = teamColorIndices[(int)mTeams[0]];
                }
            }
            else
            {
                for (int i = 0; i < 2; ++i)
                {
                    mProxyPlayers[i].PlayerData.mTeamId = TeamEnum.TeamNone;
                    mProxyPlayers[i].PlayerData.ColorIndex = mPlayerColorIndex[i];
                }
            }
            // Guards the rest of the setup, which reads LocalGamers and sends the roster through
            // the session.
            if (mGameState.NetworkSession == null)
            {
                throw new ArgumentNullException("networkSession");
            }

            // The first local gamer's tag holds the roster shared by both proxies;
            // networkSession_GamerJoined created it with proxy 0's PlayerData.
            PlayerSet players = me.Tag as PlayerSet;

            for (int i = 0; i < 2; ++i)
            {
                World proxyWorld = mProxyWorlds[i];
                // Each visit reloads the session's level into the proxy world, so the preview
                // backdrop follows the chosen level.
                proxyWorld.InitLevel(mGameState.Level);
                LocalPlayer characterPlayer = mProxyPlayers[i];
                if(characterPlayer != null)
                {
                    // resetState is true, so trails left from an earlier visit are reset and
                    // stopped before the character is rebuilt with the new type and colour.
                    UpdatePlayerActor(characterPlayer, true);

                    Viewport viewport = new Viewport();
                    Rectangle playerRect = mPlayerRect[i];
                    viewport.X = playerRect.X;
                    viewport.Y = playerRect.Y;
                    viewport.Width = playerRect.Width;
                    viewport.Height = playerRect.Height;
                    characterPlayer.mRenderParams.mViewport = viewport;
                    characterPlayer.mRenderer.Params = characterPlayer.mRenderParams;

                    if (i == 0)
                    {
                        characterPlayer.PlayerData.Name = me.Gamertag;
                        // The host counts as ready at once, because the host starts the match
                        // rather than toggling ready; Update also forces this every frame. Clients
                        // start not ready and must mark ready.
                        characterPlayer.PlayerState = (mGameState.NetworkSession.IsHost ? PlayerState.Ready : PlayerState.NotReady);
                        //original overwritten if profile was guest:
                        characterPlayer.PlayerData.Rank = Game1.sInstance.ProfileManager.Data.Rank;
                    }
                    else
                    {
                        // The second slot always starts empty on entry. UpdatePlayerState flags
                        // its menu for a rebuild, and removing its PlayerData keeps it out of the
                        // roster until that player presses Start again.
                        characterPlayer.PlayerData.Name = "Guest";
                        //this will add the menu if we were in a team match and this player was already on the roster
                        UpdatePlayerState(characterPlayer, PlayerState.NotExist, 1);
                        //remove from roster
                        players.Players.Remove(characterPlayer.PlayerData);                        
                    }
                }
            }

            // Shares the roster after the second player's removal. networkSession_GamerJoined
            // instead passes the single gamer that just joined.
            mGameState.SendPlayerSet(null);

            TransitionOnTime = System.TimeSpan.FromSeconds(0.5);
            TransitionOffTime = System.TimeSpan.FromSeconds(0.5);
            TransitionType = TransitionType.TransitionFromRight;
            // List 0 answers to the primary pad; list 1's pad is set when a second player joins.
            MenuEntryList[0].mPlayerIndex = (PlayerIndex)mPrimaryPlayerIndex;

            // Passing true rebuilds both lists whatever their flags, with the default selection on
            // each last entry.
            UpdatePlayerMenus(true);
            UpdateMenuItems();
            UpdateNumPlayers();
        }

        public override void LoadContent()
        {
            base.LoadContent();
        }

        /// <summary>
        /// Rebuilds a menu list when its dirty flag is set or resetSelection is true. Entry ids
        /// link the entries to HandleInput: 0 type, 1 colour, 2 Start Game, 3 ready toggle, 4 team,
        /// and -1 for prompt-only entries. The host's primary list has type, team or colour, and
        /// Start Game. Every other list has type, team or colour (disabled while ready) and a ready
        /// toggle.
        /// </summary>
        public void UpdatePlayerMenus(bool resetSelection)
        {
            for (int i = 0; i < mUpdateMenus.Length; ++i)
            {
                if (mUpdateMenus[i] || resetSelection)
                {
                    // Count and selection are read before clearing, so a rebuild of a list that
                    // already had its full entries can keep the highlighted entry.
                    int lastCount = MenuEntryList[i].Count;

                    int lastIndex = MenuEntryList[i].mSelectedEntryIndex;

                    MenuEntryList[i].ClearEntries();

                    Player player = mProxyPlayers[i];

                    // A disconnected pad shows only the "Connect Controller" prompt, whatever the
                    // proxy's state. Reconnecting sets the dirty flag again through HandleInput.
                    if (!GamePad.GetState(player.PlayerData.PlayerIndex).IsConnected)
                    {
                        MenuEntry menu = new MenuEntry(mRenderer.SmallFont, -1, "Connect Controller");
                        MenuEntryList[i].AddEntry(menu);

                    }
                    else
                    {
                        //joining
                        if (player.PlayerState == PlayerState.NotExist)
                        {
                            MenuEntry menu = new MenuEntry(mRenderer.SmallFont, -1, "Press Start to Join");
                            MenuEntryList[i].AddEntry(menu);
                        }
                        //choose your character / ready
                        else
                        {
                            MenuEntry typeMenu = new MenuEntry(mRenderer.SmallFont, 0, "< Change Type >");
                            MenuEntryList[i].AddEntry(typeMenu);
                            if ((int)MenuEntryList[i].mPlayerIndex == mPrimaryPlayerIndex && mGameState.NetworkSession.IsHost)
                            {
                                if (mIsTeamGame)
                                {
                                    MenuEntry teamMenu = new MenuEntry(mRenderer.SmallFont, 4, "< Change Team >");
                                    MenuEntryList[i].AddEntry(teamMenu);
                                }
                                else
                                {
                                    MenuEntry colorMenu = new MenuEntry(mRenderer.SmallFont, 1, "< Change Color >");
                                    MenuEntryList[i].AddEntry(colorMenu);
                                }
                                MenuEntry startMenu = new MenuEntry(mRenderer.SmallFont, 2, "Start Game");
                                MenuEntryList[i].AddEntry(startMenu);
                            }
                            else
                            {
                                typeMenu.mEnabled = player.PlayerState != PlayerState.Ready;
                                if (mIsTeamGame)
                                {
                                    // Local non-campaign team games give every local player a team
                                    // entry. Otherwise only the primary pad's list gets one,
                                    // because a team change there moves both local players
                                    // together.
                                    if ((mIsLocalGame && mGameState.Campaign == false) ||
                                        (!mIsLocalGame && (int)MenuEntryList[i].mPlayerIndex == mPrimaryPlayerIndex))
                                    {
                                        MenuEntry teamMenu = new MenuEntry(mRenderer.SmallFont, 4, "< Change Team >");
                                        teamMenu.mEnabled = player.PlayerState != PlayerState.Ready;
                                        MenuEntryList[i].AddEntry(teamMenu);
                                    }
                                }
                                else
                                {
                                    MenuEntry colorMenu = new MenuEntry(mRenderer.SmallFont, 1, "< Change Color >");
                                    colorMenu.mEnabled = player.PlayerState != PlayerState.Ready;
                                    MenuEntryList[i].AddEntry(colorMenu);
                                }

                                string readyText = player.PlayerState == PlayerState.NotReady ? "Mark Ready" : "Unmark Ready";
                                MenuEntry readyMenu = new MenuEntry(mRenderer.SmallFont, 3, readyText);

                                MenuEntryList[i].AddEntry(readyMenu);
                            }

                            //Make default option always be the 'ready/swap' option
                            if (lastCount < 2 || resetSelection)
                            {
                                MenuEntryList[i].mSelectedEntryIndex = MenuEntryList[i].Count - 1;
                            }
                            //or the last highlighted option if not our first entry
                            else
                            {
                                MenuEntryList[i].mSelectedEntryIndex = lastIndex;
                            }
                        }
                    }
                    MenuEntryList[i].UpdateSelection();
                    MenuEntryList[i].UpdateSelectionScales();
                    mUpdateMenus[i] = false;
                }
            }
        }

        /// <summary>
        /// Enables or disables the type, colour and team entries each frame. A ready player is
        /// locked, with one exception: the host's primary player stays editable while the session
        /// is still in the lobby. mIsHost is the value Update mirrors from the session.
        /// </summary>
        void UpdateMenuItems()
        {
            if (mGameState.NetworkSession == null)
            {
                return;
            }
            for (int i = 0; i < mProxyPlayers.Count; ++i)
            {
                Player player = mProxyPlayers[i];

                bool enableItems = true;

                // Example: a client marks ready, so enableItems turns false and all three entries
                // grey out until the player unmarks.
                if (player.PlayerState == PlayerState.Ready)
                {
                    if (i != 0 || !mIsHost || mGameState.NetworkSession.SessionState != NetworkSessionState.Lobby)
                    {
                        enableItems = false;
                    }
                }
                MenuEntry typeMenu = MenuEntryList[i].GetEntryFromId(0);
                if (typeMenu != null)
                {
                    typeMenu.mEnabled = enableItems;
                }
                MenuEntry colorMenu = MenuEntryList[i].GetEntryFromId(1);
                if (colorMenu != null)
                {
                    colorMenu.mEnabled = enableItems;
                }
                MenuEntry menuTeam = MenuEntryList[i].GetEntryFromId(4);
                if (menuTeam != null)
                {
                    menuTeam.mEnabled = enableItems;
                }
                MenuEntryList[i].UpdateSelection();
            }
        }

        /// <summary>
        /// Recomputed each Update. It starts true and any proxy can clear it; in the lobby it is
        /// copied to the first local gamer's IsReady, which other machines see.
        /// </summary>
        private bool mAllPlayersReady;

        /// <summary>
        /// Each frame this recounts players, eases the background alpha and mirrors host status,
        /// then advances or cancels the countdown. It also ticks the preview worlds, derives
        /// readiness, rebuilds dirty menus, starts gameplay when the host's timer runs out, and
        /// finally decides whether the party prompt may show.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            UpdateNumPlayers();
            // Tell the host gamer if we are ready. This lets other machines know when
            // they are allowed to start playing the game.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // The alpha moves 2 units per second and is clamped at the target. At 60 frames per
            // second dt is about 0.0167, so the alpha changes about 0.033 per frame and goes from
            // 0 to 1 in half a second.
            if (mBackgroundAlpha < mTargetBackgroundAlpha)
            {
                mBackgroundAlpha += dt * 2.0f;
                mBackgroundAlpha = Math.Min(mBackgroundAlpha, mTargetBackgroundAlpha);
            }
            else if (mBackgroundAlpha > mTargetBackgroundAlpha)
            {
                mBackgroundAlpha -= dt * 2.0f;
                mBackgroundAlpha = Math.Max(mBackgroundAlpha, mTargetBackgroundAlpha);
            }

            if (IsExiting == false)
            {
                if (mGameState.NetworkSession != null)
                {
                    IsHost = mGameState.NetworkSession.IsHost;
                }
                // The countdown only runs once started (at 5 or below) and after the session has
                // left the lobby through StartGame.
                if (mCountdownTimer <= 5.0f && mGameState.NetworkSession != null)
                {
                    if (mGameState.NetworkSession.SessionState != NetworkSessionState.Lobby)
                    {
                        // If remote gamers drop below the minimum during an online countdown, the
                        // timer returns to idle and the host ends the game, which takes the
                        // session back to the lobby.
                        if (!mIsLocalGame && mGameState.NetworkSession.RemoteGamers.Count < MIN_REMOTE_PLAYERS)
                        {
                            mCountdownTimer = 99.9f;
                            if (mGameState.NetworkSession.IsHost)
                            {
                                mGameState.NetworkSession.EndGame();
                            }
                        }
                        //Kill the game on the host
                        else if (mIsTeamGame && 
                            //if either team doesn't have any players
                            (numTeamPlayers[0] + numTeamAIPlayers[0] == 0 || numTeamPlayers[1] + numTeamAIPlayers[1] == 0))
                        {
                            mCountdownTimer = 99.9f;
                            if (mGameState.NetworkSession.IsHost)
                            {
                                mGameState.NetworkSession.EndGame();
                            }
                        }
                        else
                        {
                            // For a local start the timer begins at -9.9, so it is already at or
                            // below zero and the host switches to gameplay on this same frame.
                            mCountdownTimer -= dt;
                        }
                    }
                }

                // Readiness is cleared by a not-ready player, by an absent second player in a
                // local non-campaign game without AI, or by a ready player whose pad has
                // disconnected. An absent player in any other case does not block the start.
                mAllPlayersReady = true;
                for (int i = 0; i < mProxyPlayers.Count; ++i)
                {
                    // Every proxy world is ticked, even for an absent second player, so the faded
                    // preview keeps moving.
                    mProxyWorlds[i].Update(gameTime);


                    Character pawn = mProxyCharacters[i];
                    if (pawn != null)
                    {
                        // The host's primary player is forced ready each frame, matching the state
                        // set in EnterScreen.
                        if (i == 0 && mGameState.NetworkSession != null && mGameState.NetworkSession.IsHost)
                        {
                            mProxyPlayers[i].PlayerState = PlayerState.Ready;
                        }

                        if (mProxyPlayers[i].PlayerState == PlayerState.NotReady)
                        {
                            mAllPlayersReady = false;
                        }
                        //If we're missing a player that isn't AI
                        if (mProxyPlayers[i].PlayerState == PlayerState.NotExist &&
                            mIsLocalGame && !mAIEnabled && mGameState.Campaign == false)
                        {
                            mAllPlayersReady = false;
                        }
                        else if (mProxyPlayers[i].PlayerState == PlayerState.Ready)
                        {
                            GamePadState padState = GamePad.GetState(mProxyPlayers[i].PlayerData.PlayerIndex);
                            if (!padState.IsConnected)
                            {
                                mAllPlayersReady = false;
                            }
                        }
                    }
                }

                 // If everyone has pressed ready, we can start the game!
                if (mGameState.NetworkSession != null)
                {
                    if (mGameState.NetworkSession.SessionState == NetworkSessionState.Lobby)
                    {
                        // Only the first local gamer carries readiness, so it stands for both
                        // local players; the host checks NetworkSession.IsEveryoneReady before
                        // starting.
                        mGameState.NetworkSession.LocalGamers[0].IsReady = mAllPlayersReady;

                        if (mUpdateMenus[0] || mUpdateMenus[1])
                        {
                            UpdatePlayerMenus(false);
                        }
                    }
                    else if (mGameState.NetworkSession.SessionState == NetworkSessionState.Playing)
                    {
                        if (mUpdateMenus[0] || mUpdateMenus[1])
                        {
                            UpdatePlayerMenus(false);
                        }
                        // Only the host switches state when the timer runs out. SetState returns
                        // the new screen, which is entered here; the menu sound confirms the
                        // start.
                        if (mCountdownTimer <= 0.0f && mGameState.NetworkSession.IsHost)
                        {
                            //start the game
                            GameplayScreen screen = mGameState.SetState(GamerState.Playing) as GameplayScreen;
                            
                            screen.EnterScreen();                            
                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
                        }
                    }
                    UpdateMenuItems();
                }
            }
            mCanShowParty = false;
            // Same conditions as the party shortcut in HandleInput, except that the guest check is
            // made only there.
            if (mGameState.IsHost() && mGameState.NetworkSession != null &&
                mGameState.NetworkSession.SessionType == NetworkSessionType.PlayerMatch &&
                mGameState.NetworkSession.SessionState == NetworkSessionState.Lobby &&
                !Guide.IsVisible && Game1.sInstance.ProfileManager.SignedInGamer != null)
            {
                mCanShowParty = true;
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Recounts the roster from each gamer's PlayerSet tag and skips gamers that have none yet.
        /// Team slots count only in team games, while slot 2 always counts. With AI on, each free
        /// place becomes an AI entry placed on the currently smaller side, with ties going to
        /// TeamA. For example, 8 places with 2 humans on TeamA and 1 on TeamB adds 5 AI as B, A, B,
        /// A, B, leaving 4 and 4.
        /// </summary>
        void UpdateNumPlayers()
        {
            numTeamPlayers[0] = 0;
            numTeamPlayers[1] = 0;
            numTeamPlayers[2] = 0;
            numTeamAIPlayers[0] = 0;
            numTeamAIPlayers[1] = 0;
            numTeamAIPlayers[2] = 0;
            if (mGameState.NetworkSession != null)
            {
                foreach (NetworkGamer gamer in mGameState.NetworkSession.AllGamers)
                {
                    PlayerSet players = gamer.Tag as PlayerSet;
                    if (players != null)
                    {
                        foreach (PlayerData pData in players.Players)
                        {
                            if (mIsTeamGame)
                            {
                                numTeamPlayers[(int)pData.mTeamId]++;
                            }
                            //always increment
                            numTeamPlayers[2]++;
                        }
                    }
                }
                if (mAIEnabled)
                {
                    // Free places are mMaxPlayers minus the human total; a full or overfull lobby
                    // gives zero or fewer and adds no AI.
                    int max = mGameState.mProperties.mMaxPlayers - numTeamPlayers[2];
                    for (int i = 0; i < max; ++i)
                    {
                        string name = GameState.mAINames[i];

                        TeamEnum teamId = TeamEnum.TeamNone;
                        if (mIsTeamGame)
                        {
                            teamId = numTeamPlayers[0] + numTeamAIPlayers[0] > numTeamPlayers[1] + numTeamAIPlayers[1] ? TeamEnum.TeamB : TeamEnum.TeamA;
                            numTeamAIPlayers[(int)teamId]++;
                        }
                        //always increment
                        numTeamAIPlayers[2]++;
                    }
                }
            }

            {
                // The host writes the human count into the AIEnabled session property. When the
                // stored value was already 32 or more, 32 is kept on top, so 3 humans then give 35
                // and the offset survives each update.
                if (mGameState.NetworkSession != null && mGameState.IsHost())
                {
                    if(mGameState.NetworkSession.SessionProperties[(int)SessionProperty.AIEnabled] >= 32 &&  mGameState.NetworkSession.SessionProperties[(int)SessionProperty.AIEnabled] != null)
                    {
                        mGameState.NetworkSession.SessionProperties[(int)SessionProperty.AIEnabled] = numTeamPlayers[2] + 32;
                    }
                    else
                    {
                        mGameState.NetworkSession.SessionProperties[(int)SessionProperty.AIEnabled] = numTeamPlayers[2];
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies a proxy's character type and colour. The fire parameters for the type come
        /// from CharacterDB with the player's colour put in. When resetState is true, the trails of
        /// the actor and its orbitrons are reset and stopped before the character is rebuilt.
        /// Initialize rebuilds it in place, and the colour then goes to the actor, its orbitrons
        /// and their trail particles.
        /// </summary>
        private void UpdatePlayerActor(LocalPlayer player, bool resetState)
        {
            CharacterParams cParams = CharacterDB.sInstance.GetParams(player.PlayerData.CharacterType);
            FireParams newParams = cParams.mFireParams;
            newParams.mColor = player.PlayerData.Color;
            (player.Actor as Character).SetFireParams(newParams);
            if (resetState)
            {
                player.Actor.mTrailEffect.Reset();
                player.Actor.mTrailEffect.Stop(true);

                foreach (Orbitron o in (player.Actor as Character).GetOrbitrons())
                {
                    o.mTrailEffect.Reset();
                    o.mTrailEffect.Stop(true);
                }
            }
            (player.Actor as Character).Initialize(player.Actor.mPosition, resetState);
            // A zero-length Update applies the rebuilt state and the forced full age without
            // moving the character.
            player.Actor.Age = 99.9f;//force max life
            player.Actor.Update(0.0f);
            (player.Actor as Character).SetColor(player.PlayerData.Color);
            player.Actor.mTrailEffect.SetParticleColor();
            foreach (Orbitron o in (player.Actor as Character).GetOrbitrons())
            {
                o.SetColor(player.PlayerData.Color, true);
                o.mTrailEffect.SetParticleColor();
            }
        }
        /// <summary>
        /// Lighter than UpdatePlayerActor: it only recolours the actor, its orbitrons and their
        /// trail particles, which is all a colour-index change needs.
        /// </summary>
        private void UpdatePlayerColor(LocalPlayer player)
        {
            CharacterParams cParams = CharacterDB.sInstance.GetParams(player.PlayerData.CharacterType);
            (player.Actor as Character).SetColor(player.PlayerData.Color);
            player.Actor.mTrailEffect.SetParticleColor();
            foreach (Orbitron o in (player.Actor as Character).GetOrbitrons())
            {
                o.SetColor(player.PlayerData.Color, true);
                o.mTrailEffect.SetParticleColor();
            }
        }

        /// <summary>
        /// Changes a proxy's state and keeps its menu in step. Any move to or from NotExist changes
        /// which entries exist, so the list is flagged for a full rebuild. A Ready/NotReady toggle
        /// only relabels the id-3 entry in place, so the current selection is kept.
        /// </summary>
        void UpdatePlayerState(LocalPlayer player, PlayerState state, int index)
        {
            if (player.PlayerState == PlayerState.NotExist || state == PlayerState.NotExist)
            {
                mUpdateMenus[index] = true;
            }
            else if (state == PlayerState.Ready || state == PlayerState.NotReady)
            {
                MenuEntry menu = MenuEntryList[index].GetEntryFromId(3);
                if (menu != null)
                {
                    menu.Text = state == PlayerState.NotReady ? "Mark Ready" : "Unmark Ready";
                }
            }
            player.PlayerState = state;
        }

        /// <summary>
        /// Handles every input state in order. The primary pad maps to proxy 0, and the pad owning
        /// the second slot maps to proxy 1. Any other pad maps to 2 but still targets the second
        /// proxy, so it can join an empty slot while its menu and connection changes are ignored.
        /// Roster, type, colour and team changes set update, and the roster is sent once after the
        /// loop.
        /// </summary>
        public override void HandleInput(List<InputState> input)
        {
            if (input == null)
            {
                return;
            }
            if (mGameState.NetworkSession == null)
            {
                return;
            }

            bool update = false;

            bool foundSecond = false; //gets the second player, if there is one

                for (int i = 0; i < input.Count; ++i)
                {
                    // An earlier input state may have left the session, for example by exiting the
                    // screen, so the loop checks again before using it.
                    if (mGameState.NetworkSession == null)
                    {
                        return;
                    }
                    int playerIndex = (int)input[i].PlayerIndex;
                    LocalPlayer player = mProxyPlayers[0];

                    int proxyIndex = 0;
                    int deviceIndex = 0;

                    if (playerIndex != mPrimaryPlayerIndex)
                    {
                        player = mProxyPlayers[1];
                        // For example, with the primary on pad One and the second slot bound to
                        // pad Three, pad Three gives 1 and pad Two gives 2.
                        proxyIndex = playerIndex == (int)player.PlayerData.PlayerIndex ? 1 : 2;
                        deviceIndex = 1;
                    }

                    //who cares if a controller is absent when it was never connected to begin with.
                    if (proxyIndex < 2 && input[i].CurrentGamePadState.IsConnected != input[i].LastGamePadState.IsConnected)
                    {
                        // A pad that connects or disconnects switches its list between the normal
                        // entries and the "Connect Controller" prompt.
                        mUpdateMenus[proxyIndex] = true;
                    }
                    SignedInGamer signedInGamer = SignedInGamer.SignedInGamers[(PlayerIndex)playerIndex];
                    bool isGamerSignedIn = true;

                    // Local and system-link sessions accept any pad. Other session types need a
                    // signed-in gamer with the online-sessions privilege; otherwise
                    // isGamerSignedIn is false, and the second player can neither join nor stay.
                    if (mGameState.NetworkSession != null && mGameState.NetworkSession.SessionType != NetworkSessionType.Local && mGameState.NetworkSession.SessionType != NetworkSessionType.SystemLink)
                    {
                        isGamerSignedIn = false;
                        if (signedInGamer != null)
                        {
                            if (signedInGamer.Privileges.AllowOnlineSessions)
                            {
                                isGamerSignedIn = true;
                            }
                        }
                    }
                    // The second slot shows the pad's gamertag when that profile is usable here,
                    // and "Guest" otherwise.
                    if (proxyIndex == 1)
                    {
                        if (signedInGamer != null && isGamerSignedIn != false)
                        {
                            player.PlayerData.Name = signedInGamer.Gamertag;
                        }
                        else
                        {
                            player.PlayerData.Name = "Guest";
                        }
                    }
                    int currentCharacter = (int)player.PlayerData.CharacterType;

                    CharacterParams charParams = CharacterDB.sInstance.GetParams(player.PlayerData.CharacterType);

                    // Both local proxies share the roster held by the first local gamer's tag;
                    // joining and leaving add or remove PlayerData there.
                    PlayerSet players = mGameState.NetworkSession.LocalGamers[0].Tag as PlayerSet;

                    if (proxyIndex > 0)
                    {
                        //Player 2, search
                        if (input[i].CurrentGamePadState.IsConnected && !foundSecond && player.PlayerState == PlayerState.NotExist)
                        {
                            // The first connected pad other than the primary claims the empty
                            // second slot's pad index. From then on that pad maps to proxy 1 and
                            // drives list 1.
                            foundSecond = true;

                            player.PlayerData.PlayerIndex = (PlayerIndex)playerIndex;

                        }
                        if (!input[i].CurrentGamePadState.IsConnected || isGamerSignedIn == false)
                        {
                            //lost player one...corner case
                            if ((int)player.PlayerData.PlayerIndex == playerIndex && player.PlayerState != PlayerState.NotExist)
                            {
                                UpdatePlayerState(player, PlayerState.NotExist, 1);
                                //remove from roster
                                players.Players.Remove(player.PlayerData);

                                update = true;
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                            }
                        }
                    }
                    if (input[i].MenuCancel)
                    {
                        //back to menu
                        if (proxyIndex == 0)
                        {
                            //Go to local menu, if local game
                            if (mGameState.IsLocal())
                            {
                                // Cancelling from the primary pad leaves the lobby: local games go
                                // back to level select, others to the main menu, and nothing after
                                // this runs for the frame.
                                mGameState.SetState(GamerState.LevelSelect);
                            }
                            else
                            {
                                mGameState.SetState(GamerState.Menu);
                            }
                            TransitionType = TransitionType.TransitionFromRight;
                            ExitScreen();

                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);

                            return;
                        }
                        //cancel other player
                        if (proxyIndex == 1)
                        {
                            // Cancelling from the second pad only empties the second slot; the
                            // lobby stays open.
                            if (player.PlayerState != PlayerState.NotExist)
                            {
                                UpdatePlayerState(player, PlayerState.NotExist, 1);
                                //remove from roster
                                players.Players.Remove(player.PlayerData);
                                update = true;

                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                            }
                        }
                    }
                    else if (proxyIndex == 0 && input[i].MenuSearchRefresh)
                    {
                        // The refresh button opens the system party screen only for a non-guest
                        // host of a player match still in the lobby. Guide exceptions are
                        // swallowed so the lobby keeps running.
                        if (mGameState.IsHost() && mGameState.NetworkSession != null &&
                            mGameState.NetworkSession.SessionType == NetworkSessionType.PlayerMatch &&
                            mGameState.NetworkSession.SessionState == NetworkSessionState.Lobby &&
                            !Guide.IsVisible && Game1.sInstance.ProfileManager.SignedInGamer != null &&
                            !Game1.sInstance.ProfileManager.SignedInGamer.IsGuest)
                        {
                            try
                            {
                                Guide.ShowParty((PlayerIndex)mPrimaryPlayerIndex);
                                
                            }
                            catch { }
                        }
                    }
                    else if (input[i].MenuStart || input[i].MenuSelect)
                    {
                        //Start the game
                        if (mGameState.NetworkSession.IsHost && proxyIndex == 0)
                        {
                            // The host starts with Start, or with Select on the Start Game entry
                            // (id 2). The 9.9 check ignores presses once a countdown or a local
                            // start has moved the timer below its idle value of 99.9.
                            if ((input[i].MenuStart || (input[i].MenuSelect && MenuEntryList[0].SelectedEntry.mId == 2)) && mCountdownTimer > 9.9f)
                            {
                                float aiCount = numTeamAIPlayers[2];
                                //cannot happen if gamemode checked
                                if (!mIsLocalGame && mGameState.NetworkSession.RemoteGamers.Count < MIN_REMOTE_PLAYERS)
                                {
                                    MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Waiting for more players to join");
                                    messageBox.ClearMenuEntries();
                                    messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                                    messageBox.UpdateSelectionScales();
                                    messageBox.EntrySelected += this.FailedMessageBox;
                                    messageBox.Cancelled += this.FailedMessageBox;
                                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                                }
                                else if (mIsTeamGame && aiCount == 0 &&
                                     (numTeamPlayers[0] == 0 || numTeamPlayers[1] == 0))
                                {

                                    MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Team matches require players on both teams");
                                    messageBox.ClearMenuEntries();
                                    messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                                    messageBox.UpdateSelectionScales();
                                    messageBox.EntrySelected += this.FailedMessageBox;
                                    messageBox.Cancelled += this.FailedMessageBox;
                                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

                                }
                                else if (mGameState.NetworkSession.SessionState != NetworkSessionState.Playing)
                                {
                                    // With everyone ready, StartGame runs. Local games get -9.9,
                                    // so the next Update passes the countdown check at once and
                                    // starts gameplay without the overlay; online games get five
                                    // seconds.
                                    if (mAllPlayersReady && mGameState.NetworkSession.IsEveryoneReady)
                                    {
                                        mGameState.NetworkSession.StartGame();
                                        mCountdownTimer = mGameState.IsLocal() ? -9.9f : 5.0f;
                                        //if the countdown has started and only local players are waiting, don't bother counting down
                                        if (mCountdownTimer > 0)
                                        {
                                            mPreviousCountdownTimer = -1;
                                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuSelect);
                                        }
                                    }
                                    //Always start online games
                                    else if (!mIsLocalGame)
                                    {
                                        mGameState.NetworkSession.StartGame();
                                        mCountdownTimer = 5.0f;
                                        mPreviousCountdownTimer = -1;
                                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuSelect);
                                    }
                                    else
                                    {
                                        MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Second player not ready");
                                        messageBox.ClearMenuEntries();
                                        messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                                        messageBox.UpdateSelectionScales();
                                        messageBox.EntrySelected += this.FailedMessageBox;
                                        messageBox.Cancelled += this.FailedMessageBox;
                                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

                                    }
                                }
                            }
                        }
                        //Join
                        else if (player.PlayerState == PlayerState.NotExist)
                        {
                            // Joining marks the second player NotReady, adds its PlayerData to the
                            // local roster, and binds list 1 and the proxy to the pad that
                            // pressed. A pad whose profile lacks online rights gets an error shown
                            // on that pad, followed by the sign-in panel.
                            if (isGamerSignedIn)
                            {
                                UpdatePlayerState(player, PlayerState.NotReady, 1);
                                //update roster
                                players.Players.Add(player.PlayerData);
                                MenuEntryList[1].mPlayerIndex = (PlayerIndex)playerIndex;
                                player.PlayerData.PlayerIndex = (PlayerIndex)playerIndex;

                                update = true;

                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuSelect);

                            }
                            else
                            {
                                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Second player requires Online profile");
                                messageBox.ReEnterScreen(playerIndex);
                                messageBox.ClearMenuEntries();
                                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), playerIndex);
                                messageBox.UpdateSelectionScales();
                                messageBox.EntrySelected += this.FailedOnlineJoinMessageBox;
                                messageBox.Cancelled += this.FailedOnlineJoinMessageBox;
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

                            }
                        }
                        //swap character
                        else if (proxyIndex == 1 || (proxyIndex == 0 && !mGameState.NetworkSession.IsHost))
                        {
                            if (input[i].MenuSelect && MenuEntryList[proxyIndex].SelectedEntry.mId == 3)
                            {
                                if (mProxyPlayers[proxyIndex].PlayerState == PlayerState.NotReady)
                                {
                                    //lock the player except the host
                                    UpdatePlayerState(mProxyPlayers[proxyIndex], PlayerState.Ready, deviceIndex);

                                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuSelect);
                                }
                                //Hack for countdown state
                                else if (mProxyPlayers[proxyIndex].PlayerState == PlayerState.Ready && mGameState.NetworkSession.SessionState != NetworkSessionState.Playing)
                                {
                                    UpdatePlayerState(mProxyPlayers[proxyIndex], PlayerState.NotReady, deviceIndex);

                                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                                }
                            }
                           
                            else if (proxyIndex == 1 && input[i].MenuStart)
                            {
                                UpdatePlayerState(player, PlayerState.NotExist, 1);
                                //remove from roster
                                players.Players.Remove(player.PlayerData);

                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                            }

                            // Any press reaching this branch causes the roster to be resent, even
                            // when nothing changed.
                            update = true;
                        }
                    }

                    //UI player details - change character/color
                    if (proxyIndex < 2)
                    {

                        // Character types cycle through 0 to 2 with wrap-around: left from 0 gives
                        // 2, and right or Select from 2 gives 0. A fresh press restarts the hold
                        // timer at 0; a held repeat sets it to HoldTime - HoldDelta, which leaves
                        // HoldDelta until the next repeat instead of a full HoldTime.
                        if (MenuEntryList[proxyIndex].SelectedEntry.mId == 0)
                        {
                            if (input[i].MenuLeftFull || input[i].LeftHoldFullTime > InputState.HoldTime)
                            {
                                input[i].LeftHoldFullTime = input[playerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                                if (currentCharacter > 0)
                                {
                                    --currentCharacter;
                                }
                                else
                                {
                                    currentCharacter = 2;
                                }

                                if (proxyIndex == 0)
                                {
                                    // The choice is saved straight into the profile: the primary
                                    // slot and the second slot each have their own field.
                                    Game1.sInstance.ProfileManager.Data.CharacterType = (CharacterType)currentCharacter;
                                }
                                else
                                {
                                    Game1.sInstance.ProfileManager.Data.SecondaryCharacterType = (CharacterType)currentCharacter;
                                }

                                player.PlayerData.CharacterType = (CharacterType)currentCharacter;

                                // resetState is false, so existing trails stay while the type and
                                // colour are reapplied.
                                UpdatePlayerActor(player, false);

                                update = true;

                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                            }
                            if (input[i].MenuRightFull || input[i].RightHoldFullTime > InputState.HoldTime || input[i].MenuSelect || input[i].SelectHoldTime > InputState.HoldTime)
                            {
                                input[i].RightHoldFullTime = input[playerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                                input[i].SelectHoldTime = input[playerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                                if (currentCharacter < 2)
                                {
                                    ++currentCharacter;
                                }
                                else
                                {
                                    currentCharacter = 0;
                                }

                                if (proxyIndex == 0)
                                {
                                    Game1.sInstance.ProfileManager.Data.CharacterType = (CharacterType)currentCharacter;
                                }
                                else
                                {
                                    Game1.sInstance.ProfileManager.Data.SecondaryCharacterType = (CharacterType)currentCharacter;
                                }
                                player.PlayerData.CharacterType = (CharacterType)currentCharacter;

                                UpdatePlayerActor(player, false);
                                update = true;
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                            }
                        }
                        else if (MenuEntryList[proxyIndex].SelectedEntry.mId == 1)
                        {
                            // Colours step by mPlayerColorIndexStep and wrap within [0, range).
                            // With a range of 1 and a step of 0.03125, stepping left from 0.0
                            // gives -0.03125, which the loop turns into 0.96875.
                            if (input[i].MenuLeftFull || input[i].LeftHoldFullTime > InputState.HoldTime)
                            {
                                input[i].LeftHoldFullTime = input[playerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                                mPlayerColorIndex[proxyIndex] -= mPlayerColorIndexStep;

                                while (mPlayerColorIndex[proxyIndex] < 0)
                                {
                                    mPlayerColorIndex[proxyIndex] += mMaxColorIndex;
                                }
                                if (proxyIndex == 0)
                                {
                                    Game1.sInstance.ProfileManager.Data.ColorIndex = mPlayerColorIndex[proxyIndex];
                                }
                                else
                                {
                                    Game1.sInstance.ProfileManager.Data.SecondaryColorIndex = mPlayerColorIndex[proxyIndex];
                                }
                                player.PlayerData.ColorIndex = mPlayerColorIndex[proxyIndex];

                                UpdatePlayerColor(player);

                                update = true;
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);

                            }
                            if (input[i].MenuRightFull || input[i].RightHoldFullTime > InputState.HoldTime || input[i].MenuSelect || input[i].SelectHoldTime > InputState.HoldTime)
                            {
                                input[i].RightHoldFullTime = input[playerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                                input[i].SelectHoldTime = input[playerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;


                                mPlayerColorIndex[proxyIndex] += mPlayerColorIndexStep;

                                // Stepping right from 0.96875 reaches 1.0, which equals the range
                                // and wraps to 0.0.
                                while (mPlayerColorIndex[proxyIndex] >= mMaxColorIndex)
                                {
                                    mPlayerColorIndex[proxyIndex] -= mMaxColorIndex;
                                }

                                if (proxyIndex == 0)
                                {
                                    Game1.sInstance.ProfileManager.Data.ColorIndex = mPlayerColorIndex[proxyIndex];
                                }
                                else
                                {
                                    Game1.sInstance.ProfileManager.Data.SecondaryColorIndex = mPlayerColorIndex[proxyIndex];
                                }
                                player.PlayerData.ColorIndex = mPlayerColorIndex[proxyIndex];

                                UpdatePlayerColor(player);
                                update = true;
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);

                            }
                        }
                        else if (MenuEntryList[proxyIndex].SelectedEntry.mId == 4)
                        {
                            // In the team entry any direction or Select flips the team, since
                            // there are only two.
                            if (input[i].MenuLeftFull || input[i].MenuRightFull || input[i].LeftHoldFullTime > InputState.HoldTime || input[i].RightHoldFullTime > InputState.HoldTime || input[i].MenuSelect || input[i].SelectHoldTime > InputState.HoldTime)
                            {
                                input[i].LeftHoldFullTime = input[playerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                                input[i].RightHoldFullTime = input[playerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                                input[i].SelectHoldTime = input[playerIndex].MenuRightFull || input[playerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                                // A switch is allowed only while the team being left keeps more
                                // than a quarter of the joining team's size, counting AI on the
                                // side being left. Online or in campaign both local players move
                                // and count as 2, otherwise 1. Local example: TeamA 2, TeamB 0, no
                                // AI gives (2-1)/(0+1) = 1, allowed; TeamA 1, TeamB 1 gives 0/2 =
                                // 0, refused.
                                TeamEnum newTeam = mProxyPlayers[proxyIndex].PlayerData.mTeamId == TeamEnum.TeamA ? TeamEnum.TeamB : TeamEnum.TeamA;
                                float newTeamPlayers = 2;
                                float movingPlayers = !mIsLocalGame || mGameState.Campaign ? newTeamPlayers : 1;
                                float aiCount = numTeamAIPlayers[2];

                                if ((numTeamPlayers[(int)mProxyPlayers[proxyIndex].PlayerData.mTeamId] - movingPlayers + aiCount) / (numTeamPlayers[(int)newTeam] + movingPlayers) > 0.25f)
                                {
                                    // Here both proxies and the profile's primary team change
                                    // together, and each character, its orbitrons and their trail
                                    // particles are recoloured for the new team.
                                    if (!mIsLocalGame || mGameState.Campaign)
                                    {
                                        mTeams[0] = newTeam;
                                        mTeams[1] = newTeam;
                                        Game1.sInstance.ProfileManager.Data.Team = newTeam;

                                        foreach (LocalPlayer p in mProxyPlayers)
                                        {
                                            p.PlayerData.mTeamId = newTeam;
                                            (p.Actor as Character).SetColor(p.PlayerData.Color);
                                            p.Actor.mTrailEffect.SetParticleColor();

                                            foreach (Orbitron o in (p.Actor as Character).GetOrbitrons())
                                            {
                                                o.SetColor(p.PlayerData.Color, true);
                                                o.mTrailEffect.SetParticleColor();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Local non-campaign games move only the pressing player
                                        // and save the team into that slot's profile field.
                                        if (proxyIndex == 0)
                                        {
                                            Game1.sInstance.ProfileManager.Data.Team = newTeam;
                                        }
                                        else
                                        {
                                            Game1.sInstance.ProfileManager.Data.SecondaryTeam = newTeam;
                                        }
                                        mTeams[proxyIndex] = newTeam;
                                        player.PlayerData.mTeamId = newTeam;
                                        (player.Actor as Character).SetColor(player.PlayerData.Color);
                                        player.Actor.mTrailEffect.SetParticleColor();

                                        foreach (Orbitron o in (player.Actor as Character).GetOrbitrons())
                                        {
                                            o.SetColor(player.PlayerData.Color, true);
                                            o.mTrailEffect.SetParticleColor();
                                        }
                                    }
                                    update = true;
                                }
                                // The move sound plays whether or not the balance check allowed
                                // the switch.
                                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                            }
                        }

                    }
                }

            // One broadcast per call covers every change made by any pad this frame.
            if (update)
            {
                mGameState.SendPlayerSet(null);
            }
            base.HandleInput(input);
        }

        /// <summary>
        /// Selections are handled entry by entry in HandleInput, so the base menu's selection
        /// callback does nothing here.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {
        }
        /// <summary>
        /// Draws each proxy's world into its panel, then the menu selection effects, the menus and
        /// the panel borders, the roster table, the countdown overlay and the party help.
        /// UpdateNumPlayers runs first so the counts match this frame.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            UpdateNumPlayers();

            float alpha = TransitionAlpha / 255.0f; // Hack to work around Composite renderer not(yet) supporting TransitionAlpha

            foreach (LocalPlayer player in mProxyPlayers)
            {
                if (mGameState.Paused == false)
                {
                    // The camera zooms with motion. v is the larger of speed and facing length
                    // divided by maximum speed, and the target scale is 1 − 0.75v. The scale rises
                    // toward the target at a third of the rate it falls, and never drops below
                    // 0.75. For example, v = 0.4 gives a target of 0.7, which is then held at
                    // 0.75.
                    player.SetViewPos(player.Actor.mPosition);

                    float v1 = (player.Actor as Character).mVelocity.Length() / (player.Actor as Character).mMaxVelocity;
                    float v2 = (player.Actor as Character).GetFacing().Length() / (player.Actor as Character).mMaxVelocity;
                    float v = Math.Max(v2, v1);

                    float tScale = 1.0f - 0.75f * v;
                    float sNow = player.mRenderer.mParams.mViewScale;
                    float cMult = sNow < tScale ? 0.33f : 1.0f;
                    tScale = MathHelper.Lerp(sNow, tScale, cMult * (float)gameTime.ElapsedGameTime.TotalSeconds);
                    tScale = Math.Max(tScale, 0.75f);

                    player.mRenderer.mParams.mViewScale = tScale;
                    player.mRenderer.mParams.mViewPos = player.Actor.mPosition + new Vector2(0, PLAYER_MENU_OFFSET) * tScale;
                }

                TransitionViewportRenderer(player.mRenderer, player.mRenderParams);

                player.mRenderer.mParams.mViewPos = player.Actor.mPosition + new Vector2(0, PLAYER_MENU_OFFSET);
                // Absent players are drawn faded, at 0.25 of the transition alpha in the blended
                // pass and 0.33 in the additive pass.
                player.mRenderer.mParams.mAlpha = alpha * (player.PlayerState == PlayerState.NotExist ? 0.25f : 1.0f);

                // The world is chosen by the player's pad, index 0 for the primary pad and 1
                // otherwise, matching the proxy order in practice.
                int index = (int)player.PlayerData.PlayerIndex == mPrimaryPlayerIndex ? 0 : 1;
                //Both

                player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);

                // Each world is drawn twice, first alpha-blended over a black fill and then
                // additively, with the blend mode passed so the World draws the matching layer.
                player.mRenderer.FillBackBuffer(new Color(0,0,0,(int)(255.0f * alpha)));
                
                mProxyWorlds[index].PreDraw(gameTime);
                mProxyWorlds[index].Draw(gameTime, player.mRenderer, SpriteBlendMode.AlphaBlend);

                player.mRenderer.EndDraw(gameTime, false, false);

                player.mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
                player.mRenderer.mParams.mAlpha = alpha * (player.PlayerState == PlayerState.NotExist ? 0.33f : 1.0f);

                mProxyWorlds[index].Draw(gameTime, player.mRenderer, SpriteBlendMode.Additive);
                player.mRenderer.EndDraw(gameTime, false, false);
            }

            mRenderer.mParams.mAlpha = TransitionAlpha / 255.0f; // Hack to work around Composite renderer not(yet) supporting TransitionAlpha
            TransitionViewportRenderer(mRenderer, mRenderParams);
            mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);

//Player UI
            for (int i = 0; i < 2; ++i)
            {
                // Selection effects go in the additive batch; the menus themselves follow in the
                // alpha batch below.
                Rectangle playerRect = mPlayerRect[i];
                MenuEntries menus = MenuEntryList[i];
                // Each menu is centred horizontally at five-sixths of its panel's height. The left
                // local panel (128, 213, 246, 294) puts it at (251, 458).
                Vector2 pos = new Vector2(playerRect.X + playerRect.Width / 2, playerRect.Y + 5 * playerRect.Height / 6);
                TransitionPoint(ref pos);
                menus.UpdatePosFromCenter(pos);

                if (menus.UpdateSelectionEffect(gameTime, ref mEffectRenderStart, ref mEffectRenderEnd))
                {
                    UpdateParticleManager(gameTime);

                    if (menus.SelectedEntry != null)
                    {
                        menus.SelectedEntry.DrawSelection(mRenderer, mEffectRenderStart, mEffectRenderEnd);
                    }
                }
            }
            mRenderer.EndDraw(gameTime, true, false);
            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);


            for (int i = 0; i < 2; ++i)
            {
                Rectangle playerRect = mPlayerRect[i];
                MenuEntries menus = MenuEntryList[i];

                menus.Draw(gameTime, IsActive);

                //Player details
                Vector2 position = new Vector2(playerRect.X, playerRect.Y);
                TransitionPoint(ref position);
                // The border colour is halfway between the player's text colour and white, at half
                // strength while the player is absent.
                Color playerDetailsColor = Color.Lerp(mProxyPlayers[i].PlayerData.TextColor, Color.White, 0.5f);
                playerDetailsColor *= mProxyPlayers[i].PlayerState == PlayerState.NotExist ? 0.5f : 1.0f;
                mRenderer.DrawBorder(new Rectangle((int)position.X, (int)position.Y, playerRect.Width, playerRect.Height), 0, playerDetailsColor);
            }

            if (mShowPlayerList)
            {
                Rectangle rect = mPlayerDetailsRect;
                TransitionRect(ref rect);
                // The header row sits half a small-font line below the top of the panel; each
                // column heading is drawn centred on the X later stored in mRows.
                Vector2 rankTabPos = new Vector2(rect.X + 4, rect.Y + 4 + mRenderer.SmallFont.LineSpacing / 2);

                string readyText = "Ready";
                Vector2 readyTabSize = mRenderer.SmallFont.MeasureString(readyText);
                // Ready is right-aligned with 6 pixels of margin, and Rank sits 8 pixels to its
                // left.
                Vector2 readyTabPos = new Vector2(rect.X + rect.Width - 6 - readyTabSize.X / 2, rankTabPos.Y);
                mRenderer.DrawShadowString(mRenderer.SmallFont, readyText, readyTabPos, Color.White, 1.0f, readyTabSize / 2);
                mRows[3] = readyTabPos.X;

                Vector2 rankTabSize;
                if (mIsLocalGame)
                {
                    //Rank
                    {
                        string rankText = "Rank";
                        rankTabSize = mRenderer.SmallFont.MeasureString(rankText);
                        Vector2 divPos = new Vector2(readyTabPos.X - 8 - rankTabSize.X / 2 - readyTabSize.X / 2, rankTabPos.Y);
                        mRenderer.DrawShadowString(mRenderer.SmallFont, rankText, divPos, Color.White, 1.0f, rankTabSize / 2);
                        mRows[2] = divPos.X;
                    }


                    //Players
                    {
                        string playerText = "Players";
                        // In local games the Players column is centred in the width left after
                        // Ready and Rank.
                        Vector2 teamTabPos = new Vector2(rect.X + ((rect.Width - readyTabSize.X - rankTabSize.X) - 8) / 2, rankTabPos.Y);
                        Vector2 teamTabSize = mRenderer.SmallFont.MeasureString(playerText);
                        mRenderer.DrawShadowString(mRenderer.SmallFont, playerText, teamTabPos, Color.White, 1.0f, teamTabSize / 2);
                        mRows[1] = teamTabPos.X;
                    }
                }
                else
                {
                    Vector2 chatTabSize;
                    //Chat
                    {
                        string chatText = "Chat";
                        chatTabSize = mRenderer.SmallFont.MeasureString(chatText);
                        // In network games a Chat column takes the left edge, and Players is
                        // centred between it and Rank.
                        Vector2 divPos = new Vector2(rect.X + 6 + chatTabSize.X / 2, rankTabPos.Y);
                        mRenderer.DrawShadowString(mRenderer.SmallFont, chatText, divPos, Color.White, 1.0f, chatTabSize / 2);
                        mRows[0] = divPos.X;
                    }

                    //Rank
                    {
                        string rankText = "Rank";
                        rankTabSize = mRenderer.SmallFont.MeasureString(rankText);
                        Vector2 divPos = new Vector2(readyTabPos.X - 8 - rankTabSize.X / 2 - readyTabSize.X / 2, rankTabPos.Y);
                        mRenderer.DrawShadowString(mRenderer.SmallFont, rankText, divPos, Color.White, 1.0f, rankTabSize / 2);
                        mRows[2] = divPos.X;
                    }
                    
                    //Players
                    {
                        string playerText = "Players";
                        Vector2 divPos = new Vector2(rect.X + rect.Width / 2 + chatTabSize.X / 2 - readyTabSize.X / 2 - rankTabSize.X / 2 - 4, rankTabPos.Y);
                        Vector2 playerTabSize = mRenderer.SmallFont.MeasureString(playerText);
                        mRenderer.DrawShadowString(mRenderer.SmallFont, playerText, divPos, Color.White, 1.0f, playerTabSize / 2);
                        mRows[1] = divPos.X;
                    }
                }
                Vector2 linePos = new Vector2(rect.X, (int)(rankTabPos.Y + mRenderer.SmallFont.LineSpacing * 0.6f));
                mRenderer.DrawHorzLine(linePos, rect.Width, new Color(255,255,255,128));

                // Rows start one regular-font line below the header, just past the divider.
                rankTabPos.Y+= mRenderer.Font.LineSpacing * 1.00f;

                if (mGameState.NetworkSession != null)
                {
                    for (int i = 0; i < mGameState.NetworkSession.AllGamers.Count; ++i)
                    {
                        // Local games list each PlayerData of every gamer on its own row. Network
                        // games show one row per gamer, with a second local player's name appended
                        // to it.
                        if (mIsLocalGame)
                        {
                            PlayerSet players = mGameState.NetworkSession.AllGamers[i].Tag as PlayerSet;

                            for(int p = 0; p < players.Players.Count; ++p)
                            {
                                PlayerData pData = players.Players[p];
                                this.DrawPlayerData((float)gameTime.TotalGameTime.TotalSeconds, mRenderer, pData, rankTabPos, mGameState.NetworkSession.AllGamers[i], true, mRows);
                                rankTabPos.Y += mRenderer.SmallFont.LineSpacing * 1.2f;
                            }
                        }
                        else
                        {
                            this.DrawPlayerData((float)gameTime.TotalGameTime.TotalSeconds, mRenderer, mGameState.NetworkSession.AllGamers[i], rankTabPos, true, mRows);
                            rankTabPos.Y += mRenderer.SmallFont.LineSpacing * 1.2f;
                        }
                    }
                    if (mAIEnabled)
                    {
                        // AI rows are centred on the names column, with a displayed rank from 1800
                        // (Novice) to 2200 (Ultra) in steps of 100.
                        rankTabPos.X = mRows[1];
                        int aiRank = 2000;
                        switch(mGameState.mProperties.mDifficulty)
                        {
                            case AILevel.Novice:
                                aiRank = 1800;
                            break;
                            case AILevel.Easy:
                                aiRank = 1900;
                            break;
                            case AILevel.Normal:
                                aiRank = 2000;
                            break;
                            case AILevel.Hard:
                                aiRank = 2100;
                            break;
                            case AILevel.Ultra:
                                aiRank = 2200;
                            break;
                        }

                        int max = numTeamAIPlayers[2];
                        for (int i = 0; i < max; ++i)
                        {
                            string name = GameState.mAINames[i];

                            TeamEnum teamId = TeamEnum.TeamNone;
                            if (mIsTeamGame)
                            {
                                // The team split for display mirrors UpdateNumPlayers, but it
                                // compares human counts only and raises them as it goes; the next
                                // call to UpdateNumPlayers rebuilds them.
                                teamId = numTeamPlayers[0] > numTeamPlayers[1] ? TeamEnum.TeamB : TeamEnum.TeamA;
                                numTeamPlayers[(int)teamId]++;
                            }
                            //always increment
                            numTeamPlayers[2]++;

                            // Each AI colour is taken from its team and its own colour fraction,
                            // then scaled so that the brightest channel reaches 255. For example,
                            // (100, 50, 25) times 2.55 gives (255, 127, 63).
                            Color color = CharacterDB.sInstance.GetColor(teamId, GameState.mAIColors[i] * CharacterDB.sInstance.GetMaxColorIndex(teamId));

                            float maxV = Math.Max(Math.Max(color.R, color.G), color.B);
                            float m = 255.0f / maxV;
                            color.R = (byte)(color.R * m);
                            color.G = (byte)(color.G * m);
                            color.B = (byte)(color.B * m);
                            this.DrawPlayerData((float)gameTime.TotalGameTime.TotalSeconds, mRenderer, name, aiRank, color, rankTabPos, mRows);
                            rankTabPos.Y += mRenderer.SmallFont.LineSpacing * 1.2f;
                        }
                    }
                    else
                    {
                        rankTabPos.X = mRows[1];
                        Color color = new Color(128, 128, 128, 196);
                        // Without AI, a local game shows one empty slot while the second player is
                        // absent. Otherwise half of mMaxPlayers minus the gamer count rows are
                        // shown, so 8 places with 2 gamers give 2 empty rows.
                        if (mIsLocalGame && mProxyPlayers[1].PlayerState == PlayerState.NotExist)
                        {
                            this.DrawPlayerData((float)gameTime.TotalGameTime.TotalSeconds, mRenderer, "Empty Slot", -1, color, rankTabPos, mRows);
                        }
                        else
                        {
                            for (int i = 0; i < mGameState.mProperties.mMaxPlayers / 2 - mGameState.NetworkSession.AllGamers.Count; ++i)
                            {
                                this.DrawPlayerData((float)gameTime.TotalGameTime.TotalSeconds, mRenderer, "Empty Slot", -1, color, rankTabPos, mRows);
                                rankTabPos.Y += mRenderer.SmallFont.LineSpacing * 1.2f;

                            }
                        }
                    }
                }

                mRenderer.DrawBorder(rect, 2, new Color(255,255,255,255));
            }
            // The target alpha drops back every frame, and the countdown block below raises it
            // again while the overlay shows.
            mTargetBackgroundAlpha = 0.0f;

//Countdown
            {
                if (mGameState.NetworkSession != null)
                {
                    // The overlay shows while the timer is in (-9, 5], so a local start at -9.9
                    // never shows it.
                    if (mCountdownTimer <= 5.0f &&  mCountdownTimer > -9.0f)
                    {
                        mTargetBackgroundAlpha = 1.0f;

                        mRenderer.FadeBackBufferToBlack((byte)(170.0f * mBackgroundAlpha));

                        // The text is measured with a single placeholder digit, so its centred
                        // position stays fixed while the number changes.
                        string countdownText = "Round Starts in : 0";
                        Vector2 textSize = mRenderer.LargeFont.MeasureString(countdownText);
                        // Seconds are rounded up: 4.2 shows 5. The tick sound plays once for each
                        // new whole value above zero.
                        int roundedCount = Math.Max((int)Math.Ceiling(mCountdownTimer), 0);
                        if (roundedCount != mPreviousCountdownTimer && roundedCount > 0)
                        {
                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCountdown);
                            mPreviousCountdownTimer = roundedCount;

                        }
                        Util.CreateFree(textStr, "Round Starts in : ");
                        Util.AppendFree(textStr, roundedCount);
                        Vector2 textPos = mRenderer.mParams.mHalfViewportSize - textSize / 2;

                        mRenderer.DrawShadowString(mRenderer.LargeFont, textStr, textPos,
                            Color.White, 1.0f, Vector2.Zero);
                    }
                }
                // Closes the alpha-blended batch opened after the selection effects.
                mRenderer.EndDraw(gameTime, false, false);



                //Controller/Profile link
                {
                    if (mCanShowParty && mUIHelpTexture != null)
                    {
                        // The party hint is centred at x 640 with its bottom edge at y 648, and
                        // has a half-transparent black shadow offset 2 pixels.
                        Vector2 partyUIHelpPos = new Vector2(640 - mUIHelpTexture.Width / 2, 648 - mUIHelpTexture.Height);
                        TransitionPoint(ref partyUIHelpPos);

                        mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
                        mRenderer.DrawFixed(mUIHelpTexture, partyUIHelpPos + new Vector2(2,2), new Color(0,0,0,128), 1.0f);
                        mRenderer.DrawFixed(mUIHelpTexture, partyUIHelpPos, Color.White, 1.0f);
                        mRenderer.EndDraw(gameTime, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// One roster row per network gamer. The first PlayerData gives the name, colour and rank,
        /// and a second local player's name is appended as " + name". If the combined width exceeds
        /// maxNameWidth, the next-to-last character of the appended text is removed until that text
        /// plus ".." fits, and then ".." is added.
        /// </summary>
        public void DrawPlayerData(float totalTime, ViewportRenderer renderer, NetworkGamer gamer, Vector2 position, bool lobby, float[] rows)
        {
            PlayerSet players = gamer.Tag as PlayerSet;

            float scale = 1.0f;
            Color tColor = players.Players[0].TextColor;
            string tName = players.Players[0].Name;
            string tab = "..";
            Util.CreateFree(textStr, "");
            if (players.Players.Count > 1)
            {
                textStr.Append(" + ");
                textStr.Append(players.Players[1].Name);
            }

            //Name
            float nextTab = renderer.SmallFont.MeasureString(tName).X + renderer.SmallFont.MeasureString(textStr).X;

            if (nextTab > maxNameWidth)
            {
                while (nextTab > maxNameWidth)
                {

                    textStr.Remove(textStr.Length - 2, 1);
                    nextTab = renderer.SmallFont.MeasureString(tName).X + renderer.SmallFont.MeasureString(textStr).X + renderer.SmallFont.MeasureString(tab).X;
                }
                textStr.Append("..");
            }

            Vector2 nameSize = renderer.SmallFont.MeasureString(tName);
            // With a single player the appended width is zero, so the name alone is centred on the
            // names column; otherwise the pair is centred as a whole.
            Vector2 namesSize = players.Players.Count == 1 ? Vector2.Zero : renderer.SmallFont.MeasureString(textStr);
            Vector2 namePos = new Vector2(rows[1] - (nameSize.X + namesSize.X) * scale / 2, position.Y);
            renderer.DrawShadowString(renderer.SmallFont, tName, namePos, tColor, scale, new Vector2(0, nameSize.Y / 2));
            
            Vector2 namesPos = namePos + new Vector2(nameSize.X * scale, 0);
            // The appended text is drawn at 0.9 scale in the second player's colour, just right of
            // the first name.
            for (int i = 1; i < players.Players.Count; ++i)
            {
                Color color = players.Players[i].TextColor;
                renderer.DrawShadowString(renderer.SmallFont, textStr, namesPos, color, scale * 0.9f, new Vector2(0, nameSize.Y / 2));

            }

            //Rank
            {
                // The rank shown is the first player's.
                Util.CreateFree(textStr, players.Players[0].Rank);
                Vector2 rankTabSize = renderer.SmallFont.MeasureString(textStr);
                Vector2 rankTabPos = new Vector2(rows[2] - (rankTabSize.X * scale) / 2, position.Y);
                renderer.DrawShadowString(renderer.SmallFont, textStr, rankTabPos, tColor, scale, new Vector2(0, rankTabSize.Y / 2));

            }


            //chat status
            if (!mIsLocalGame)
            {
                Texture2D tex = null;
                // Chat icon priority is muted, then talking, then has voice; otherwise no icon is
                // drawn.
                if (gamer.IsMutedByLocalUser)
                {
                    tex = chatMuteTexture;
                }
                else if (gamer.IsTalking)
                {
                    tex = chatTalkingTexture;
                }
                else if (gamer.HasVoice)
                {
                    tex = chatAbleTexture;
                }
                if (tex != null)
                {
                    Color color = Color.Lerp(Color.White, tColor, 0.5f);
                    float iconScale = 0.9f * nameSize.Y / tex.Height;
                    Vector2 chatPos = new Vector2(rows[0], namePos.Y);
                    renderer.DrawFixed(tex, chatPos, null, color, 0.0f,
                        new Vector2(tex.Width / 2f, tex.Height / 2f), iconScale, SpriteEffects.None, 0.0f);
                }
            }


            if (lobby)
            {
                if (readyTexture != null)
                {
                    float iconScale = 0.9f * nameSize.Y / readyTexture.Height;
                    Vector2 readyPos = new Vector2(rows[3],position.Y);

                    // The icon follows the gamer's network IsReady, which Update sets from
                    // mAllPlayersReady in the lobby.
                    if (gamer.IsReady)
                    {
                        renderer.DrawFixed(readyTexture, readyPos, null, Color.White, 0.0f,
                      new Vector2(readyTexture.Width / 2f, readyTexture.Height / 2f), iconScale, SpriteEffects.None, 0.0f);
                    }
                    else
                    {
                        renderer.DrawFixed(notReadyTexture, readyPos, null, Color.White, 0.0f,
                           new Vector2(notReadyTexture.Width / 2f, notReadyTexture.Height / 2f), iconScale, SpriteEffects.None, 0.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Row overload for AI and empty slots: the name is centred on the given position, and the
        /// rank is drawn only when it is above 0, which is why empty slots pass -1.
        /// </summary>
        public void DrawPlayerData(float totalTime, ViewportRenderer renderer, string name, int rank, Color color, Vector2 position, float[] rows)
        {

            Vector2 nameSize = renderer.SmallFont.MeasureString(name);
            Vector2 namePos = position - new Vector2(nameSize.X / 2, 0);
            renderer.DrawShadowString(renderer.SmallFont, name, namePos, color, 1.0f, new Vector2(0, nameSize.Y / 2));

            //Rank
            {
                if (rank > 0)
                {
                    Util.CreateFree(textStr, rank);
                    Vector2 rankTabSize = renderer.SmallFont.MeasureString(textStr);
                    Vector2 rankTabPos = new Vector2(rows[2] - (rankTabSize.X * 1.0f) / 2, position.Y);
                    renderer.DrawShadowString(renderer.SmallFont, textStr, rankTabPos, color, 1.0f, new Vector2(0, rankTabSize.Y / 2));
                }
            }
        }
        /// <summary>
        /// Row overload for local games. Readiness comes from the owning proxy's PlayerState
        /// through PlayerData.Player, set in EnterScreen, so each local player shows its own state.
        /// </summary>
        public void DrawPlayerData(float totalTime, ViewportRenderer renderer, PlayerData playerData, Vector2 position, NetworkGamer gamer, bool isGuest, float[] rows)
        {
            float scale = 1.0f;

            Color tColor = playerData.TextColor;
            string tName = playerData.Name;

            //Name
            Vector2 nameSize = renderer.SmallFont.MeasureString(tName);
            Vector2 namePos = new Vector2(rows[1] - scale * nameSize.X / 2, position.Y);
            renderer.DrawShadowString(renderer.SmallFont, tName, namePos, tColor, scale, new Vector2(0, nameSize.Y / 2));

            //Rank
            {
                Util.CreateFree(textStr, playerData.Rank);
                Vector2 rankTabSize = renderer.SmallFont.MeasureString(textStr);
                Vector2 rankTabPos = new Vector2(rows[2] - (rankTabSize.X * scale) / 2, position.Y);
                renderer.DrawShadowString(renderer.SmallFont, textStr, rankTabPos, tColor, scale, new Vector2(0, rankTabSize.Y / 2));
            }

            //ready
            if (readyTexture != null)
            {
                float iconScale = 0.9f * nameSize.Y / readyTexture.Height;
                Vector2 readyPos = new Vector2(rows[3], position.Y);

                if (playerData.Player.PlayerState == PlayerState.Ready)
                {
                    renderer.DrawFixed(readyTexture, readyPos, null, Color.White, 0.0f,
                  new Vector2(readyTexture.Width / 2f, readyTexture.Height / 2f), iconScale, SpriteEffects.None, 0.0f);
                }
                else
                {
                    renderer.DrawFixed(notReadyTexture, readyPos, null, Color.White, 0.0f,
                       new Vector2(notReadyTexture.Width / 2f, notReadyTexture.Height / 2f), iconScale, SpriteEffects.None, 0.0f);
                }
            }
        }

        /// <summary>
        /// Cancel input is handled by MenuCancel in HandleInput, so the base callback does nothing
        /// here.
        /// </summary>
        protected override void OnCancel()
        {

        }
        /// <summary>
        /// Runs when Quit is chosen on the session-lost dialog: it detaches itself, returns to the
        /// main menu, and exits the lobby unless it is already exiting.
        /// </summary>
        void OnEndedMessageBoxEvent(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= OnEndedMessageBoxEvent;
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
            mGameState.SetState(GamerState.Menu);
            if (!IsExiting)
            {
                TransitionType = TransitionType.TransitionFromRight;
                ExitScreen();
            }            
        }

        /// <summary>
        /// Only removal by the host or a disconnection raises the dialog; other end reasons are
        /// ignored here. The session is disposed straight away, and the dialog's Quit entry leads
        /// back to the menu.
        /// </summary>
        private void networkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            if (e.EndReason == NetworkSessionEndReason.RemovedByHost || e.EndReason == NetworkSessionEndReason.Disconnected)       
            {
                string text = e.EndReason == NetworkSessionEndReason.Disconnected ? "Disconnected from Session" : "Removed by Host";
                MessageBoxScreen message = mGameState.CreateMessageBoxScreen(text);
                message.TransitionPosition = 1.0f;
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

                message.ClearMenuEntries();
                message.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                message.UpdateSelectionScales();
                message.MessageColor = new Color(255, 223, 160, 255);

                message.EntrySelected -= OnEndedMessageBoxEvent;
                message.EntrySelected += OnEndedMessageBoxEvent;
                mGameState.DisposeNetworkSession(false);

            }
        }

        private void networkSession_GameStarted(object sender, GameStartedEventArgs e)
        {
            // Clients start their own five-second countdown when the host's StartGame arrives; the
            // host already set its timer in HandleInput.
            if (!mGameState.NetworkSession.IsHost)
            {
                mCountdownTimer = 5.0f;
                mPreviousCountdownTimer = -1;
            }
        }

        /// <summary>
        /// Event handler for when a new local or remote gamer joins our network session.
        /// </summary>
        public void networkSession_GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            // Gives the joining gamer a PlayerSet tag. A local gamer gets the matching proxy's
            // PlayerData (primary pad to proxy 0, any other to proxy 1), and a remote gamer gets a
            // placeholder PlayerData with its gamertag.
            for (int i = 0; i < mGameState.NetworkSession.AllGamers.Count; ++i)
            {
                if (mGameState.NetworkSession.AllGamers[i] == e.Gamer)
                {
                    if (e.Gamer.IsLocal)
                    {
                        int proxyIndex = 0;
                        LocalNetworkGamer local = e.Gamer as LocalNetworkGamer;
                        proxyIndex = (int)local.SignedInGamer.PlayerIndex == mPrimaryPlayerIndex ? 0 : 1;

                        PlayerData playerData = mProxyPlayers[proxyIndex].PlayerData;
                        e.Gamer.Tag = new PlayerSet();
                        (e.Gamer.Tag as PlayerSet).Players.Add(playerData);
                    }
                    else
                    {
                        PlayerData remote = new PlayerData(CharacterType.Fire, 0, PlayerIndex.One, e.Gamer.Gamertag, TeamEnum.TeamA, 2000); 
                        e.Gamer.Tag = new PlayerSet();
                        (e.Gamer.Tag as PlayerSet).Players.Add(remote);
                    }
                }
            }

            // Send our local players to the remote gamer that just joined.
            if (mGameState.NetworkSession.LocalGamers.Count > 0 && !e.Gamer.IsLocal)
            {
                // The local roster is sent to the newcomer only when it exists.
                PlayerSet localPlayers = mGameState.NetworkSession.LocalGamers[0].Tag as PlayerSet;
                if (localPlayers != null)
                {
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuSelect);
                    mGameState.SendPlayerSet(e.Gamer);
                }
            }
        }

        ~LobbyScreen()
        {
            // The finalizer passes false, so the packet streams are left alone there.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes and drops the packet writer and reader only on an explicit Dispose; the null
        /// checks make a repeat call harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            
            if (disposing)
            {
                if (packetWriter != null)
                {
                    packetWriter.Close();
                    packetWriter = null;
                }
                if (packetReader != null)
                {
                    packetReader.Close();
                    packetReader = null;
                }
            }
        }


        /// <summary>
        /// Screen state changes need no handling in the lobby.
        /// </summary>
        public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
        {
        }
    }
}
