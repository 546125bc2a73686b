/*
 * Runs the match-setup menu: a map preview, a column of left/right option entries, and a help line
 * for the selected entry. Each option is a byte index kept in the profile data. IncrementIndex and
 * DecrementIndex step it with wrap-around, and the fixed arrays below turn it into the value that
 * is shown or sent. EnterScreen must run first, because it picks the controlling player, rebuilds
 * the preview world and fills the entries through UpdateText. Confirming starts an asynchronous
 * session create; a busy screen reports completion to SessionCreated, which opens the lobby, and
 * ExitSessions abandons a create that is still pending.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Resources;

namespace GameProject1
{
    /// <summary>
    /// Lets the player choose a map and the match settings
    /// before creating a session.
    /// </summary>
    public class LevelSelectMenuScreen : MenuScreen
    {
        #region Fields
        /// <summary>
        /// Shared game state: holds the selected level index, the preview world, the network
        /// session and the message and busy screens this menu opens.
        /// </summary>
        GameState mGameState;
        /// <summary>
        /// Kind of session to create. It decides whether Cancel returns to the menu or to search,
        /// whether Maximum Players must be at least 4, and whether the Invite Only entry is shown.
        /// </summary>
        Microsoft.Xna.Framework.Net.NetworkSessionType sessionType;

        /// <summary>
        /// Viewport settings for the map preview, placed over WORLD_RECT; Draw moves them with
        /// screen transitions and fades their alpha.
        /// </summary>
        ViewportRendererParams mWorldRenderParams;
        ViewportRenderer mWorldRenderer;
        /// <summary>
        /// Overlay drawn on the preview when the chosen level index is above the profile's unlocked
        /// level.
        /// </summary>
        Texture2D mLockedMapTexture;

        /// <summary>
        /// True when the menu was entered for a campaign level; set in EnterScreen, it makes the
        /// texts and the session properties come from the level's campaign data instead of the
        /// stored indices.
        /// </summary>
        bool mCampaign = false;
        /// <summary>
        /// Order of game modes as picked from the menu. The stored GameMode index points into this
        /// array and into GAME_MODE_STRINGS, GAME_MODE_DESCS and LIMIT_DESCS, so all four must keep
        /// the same order and length.
        /// </summary>
        GameModeEnum[] GAME_MODES = new GameModeEnum[] { GameModeEnum.DeathMatch, GameModeEnum.TeamDeathMatch, GameModeEnum.Survivor, GameModeEnum.TeamSurvivor,
            GameModeEnum.ClusterMaster, GameModeEnum.TeamClusterMaster, GameModeEnum.ClusterMuster, GameModeEnum.TeamClusterMuster};
        string[] GAME_MODE_STRINGS = new string[]{"Deathmatch", "Team Deathmatch", "Survivor", "Team Survivor", "Cluster Master", "Team Cluster Master",
            "Muster Cluster", "Team Muster Cluster"};
        /// <summary>
        /// Choices for Maximum Players. The session is created with half this number as its gamer
        /// cap, e.g. 8 gives 4, and network sessions skip the 2 entry.
        /// </summary>
        int[] MAX_PLAYERS = new int[] { 2, 4, 6, 8, 10, 12, 16 };
        /// <summary>
        /// Two-state tables like this one hold 0 for Off and 1 for On, so the stored index equals
        /// the value.
        /// </summary>
        int[] AI_ENABLED = new int[] { 0, 1 };
        /// <summary>
        /// Kill targets for the two deathmatch modes, picked through the FragLimit index.
        /// </summary>
        int[] FRAG_LIMIT = new int[] { 5, 10, 15, 20, 30, 40, 50 };
        /// <summary>
        /// Muster targets in seconds. Input handling keeps the chosen one no larger than the time
        /// limit in seconds, e.g. a 2-minute limit allows at most 120.
        /// </summary>
        int[] MUSTER_LIMIT = new int[] { 15, 30, 45, 60, 90, 120, 300 };
        /// <summary>
        /// Cluster targets for the cluster-master modes; this table has eight entries while the
        /// other limit tables have seven, and each is wrapped by its own length.
        /// </summary>
        int[] CLUSTER_LIMIT = new int[] { 8, 16, 24, 32, 40, 48, 56, 64 };
        /// <summary>
        /// Lives per player for the survivor modes.
        /// </summary>
        int[] SURVIVOR_LIVES = new int[] { 1, 2, 3, 5, 10, 15, 20 };
        /// <summary>
        /// Names of the AI levels; the session receives the index into this array, not the name.
        /// </summary>
        string[] AI_DIFFICULTY_STRINGS = new string[] { "Novice", "Easy", "Normal", "Hard", "Ultra" };
        /// <summary>
        /// Match length in minutes; multiplied by 60 when compared against MUSTER_LIMIT.
        /// </summary>
        int[] TIME_LIMIT = new int[] { 1, 2, 5, 10, 15, 20, 30 };
        int[] FRIENDLY_FIRE = new int[] { 0, 1 };
        int[] CYCLE_MAP = new int[] { 0, 1 };
        int[] PRIVATE_MATCH = new int[] { 0, 1 };

        /// <summary>
        /// Help text per game mode, shown while the Game Mode entry is selected; indexed like
        /// GAME_MODES.
        /// </summary>
        string[] GAME_MODE_DESCS = new string[]{
            "Destroy as many enemies\nas quickly as possible",
            "Help your team destroy as many\nenemies as quickly as possible",
            "Be the last player alive",
            "Be the last team alive",
            "Be the first to reach a target size",
            "Help your team be the first to\nreach a combined target size",
            "Hold the 'Muster' cluster for\n the longest time",
            "Help your team hold the 'Muster'\ncluster for the longest time"
        };

        /// <summary>
        /// Help text for the Limit entry, indexed by game mode, so each solo and team pair shares
        /// the same wording.
        /// </summary>
        string[] LIMIT_DESCS = new string[] { 
            "Target number of enemy kills to win",
            "Target number of enemy kills to win",
            "Number of lives for each player",
            "Number of lives for each player",
            "Target number of clusters to win",
            "Combined target number of\nclusters for team to win",
            "Total number of seconds to\nhold muster cluster to win",
            "Total number of seconds to\nhold muster cluster to win"
        };

        /// <summary>
        /// Screen rectangles in pixels: the map preview, the area the menu column is centred in,
        /// and the help-text area below it.
        /// </summary>
        Rectangle WORLD_RECT = new Rectangle(648, 112, 500, 500);
        Rectangle GAME_DETAILS_RECT = new Rectangle(128, 108, 504, 308);
        Rectangle HELP_RECT = new Rectangle(132, 416, 500, 200);

        private List<int> widths = new List<int>();

        /// <summary>
        /// True from a successful BeginCreate until SessionCreated or ExitSessions takes the
        /// result; mIAsyncResult is the handle that ExitSessions passes to EndCreate.
        /// </summary>
        bool mFindingSessions = false;
        IAsyncResult mIAsyncResult = null;
        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public LevelSelectMenuScreen(GameState gameState)
        {
            // The game state must already hold a world, since the preview scale below reads its
            // extents.
            mGameState = gameState;

            // Entries are added to the current primary player's list; EnterScreen later moves them
            // to whichever player is primary at that time.
            ClearMenuEntries();

            // Create our menu entries.
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.Map, "< Map >", LevelDB.sInstance.Levels[mGameState.Level].Name, 500));

            // The other value texts start as a placeholder; UpdateText fills them when EnterScreen
            // runs.
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.GameMode, "< Game Mode >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.Limit, "< Limit >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.TimeLimit, "< Time Limit >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.AIEnabled, "< AI Enabled >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.Difficulty, "< AI Difficulty >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                    mRenderer.Font, (int)LevelSelectEntries.MaxPlayers, "< Maximum Players >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.CycleMap, "< Cycle Map >", ".", 500));

            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.FriendlyFire, "< Friendly Fire >", ".", 500));
            
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(
                mRenderer.Font, (int)LevelSelectEntries.PrivateMatch, "< Invite Only >", ".", 500));

            // Selection scales are computed once all ten entries exist.
            MenuEntryList[mPrimaryPlayerIndex].UpdateSelectionScales();

            // The preview viewport covers WORLD_RECT exactly.
            Viewport worldViewport = new Viewport();
            worldViewport.Height = WORLD_RECT.Height;
            worldViewport.Width = WORLD_RECT.Width;
            worldViewport.X = WORLD_RECT.X;
            worldViewport.Y = WORLD_RECT.Y;

            // Zoom is the viewport width divided by the world's extent width minus 50, so the map
            // nearly fills the 500-pixel box; e.g. an extent of 1050 gives 500 / 1000 = 0.5.
            mWorldRenderParams = new ViewportRendererParams(worldViewport, 1.0f, Vector2.Zero, worldViewport.Width / (mGameState.World.GetExtentsSize().X - 50), 1);
            // Renders the world held by the game state into that viewport.
            mWorldRenderer = new ViewportRenderer(mGameState.World, Game1.sInstance, mWorldRenderParams, null);           

            mLockedMapTexture = AnimationDB.AddTexture("Textures/lockedMap");
        }
        
        #endregion

        #region Handle Input

        public void EnterScreen(Microsoft.Xna.Framework.Net.NetworkSessionType sessionType, bool campaign)
        {
            // Invite Only is reset to Off on every entry to the screen, so it never carries over
            // from a previous match.
            Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.PrivateMatch, 0);
            // Clears any pending-create state from an earlier visit.
            mFindingSessions = false;
            mIAsyncResult = null;
            mCampaign = campaign;
            this.sessionType = sessionType;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            // Both transitions take half a second and slide in from the right.
            TransitionType = GameProject1.TransitionType.TransitionFromRight;

            // The entries are moved from the old primary index to the current one before the field
            // changes, because the swap needs the old index.
            SwapMenuEntries(mPrimaryPlayerIndex, Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex());
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();

            // The level comes from the stored Map index, so the last map picked is restored; it
            // must be set before the world is rebuilt and the texts are filled.
            mGameState.Level = GetIndex(LevelSelectIndices.Map);

            // Friendly Fire is enabled only in the four team modes; the loop below overrides this
            // for every entry, and UpdateText applies the team rule again outside campaign.
            GameModeEnum gameMode = GAME_MODES[GetIndex(LevelSelectIndices.GameMode)];
            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.FriendlyFire).mEnabled = gameMode == GameModeEnum.TeamDeathMatch || gameMode == GameModeEnum.TeamSurvivor ||
                gameMode == GameModeEnum.TeamClusterMaster || gameMode == GameModeEnum.TeamClusterMuster;

            // Rebuilds the preview world for the chosen level.
            World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, true);

            // Walks every entry id from GameMode to PrivateMatch, which relies on those ids being
            // contiguous. In campaign all of them are disabled so only the map can change, and ids
            // without an entry are skipped by the null test.
            for( int iEntry = (int)LevelSelectEntries.GameMode; iEntry <= (int)LevelSelectEntries.PrivateMatch; ++iEntry)
            {
                if(MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(iEntry) != null)
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(iEntry).mEnabled = !mCampaign;
            }
            
            // Fills every value text, visibility and enabled state from the current indices or
            // campaign data.
            UpdateText();

            // Refreshes the selection after entries may have been disabled or hidden.
            MenuEntryList[mPrimaryPlayerIndex].UpdateSelection();
        }

        /// <summary>
        /// Adds nothing to the base update; input handling and drawing do this screen's work.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        public override void Draw(GameTime gameTime)
        {
            // Moves the preview viewport with the screen transition and fades it with the
            // transition alpha, converted from 0–255 to 0–1.
            TransitionViewportRenderer(mWorldRenderer, mWorldRenderParams);
            float alpha = TransitionAlpha / 255f;         

            int level = mGameState.Level;
            int levelsUnlocked = Game1.sInstance.ProfileManager.Data.LevelUnlocked;

            mWorldRenderer.mParams.mAlpha = alpha;
            // PreDraw runs on the world every frame before its overview is drawn.
            mGameState.World.PreDraw(gameTime);
            mGameState.mWorld.DrawOverview(gameTime, mWorldRenderer, true);

            // Same lock test as HandleInput: a level index above LevelUnlocked is locked, e.g.
            // with LevelUnlocked 3, level 4 gets the overlay.
            if (level > Game1.sInstance.ProfileManager.Data.LevelUnlocked)
            {
                mWorldRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
                mWorldRenderer.DrawFixed(mLockedMapTexture, Vector2.Zero, Color.White, 1.0f);

                mWorldRenderer.EndDraw(gameTime, false, false);
            }

            // Switches to the main menu renderer for the entries and text.
            TransitionViewportRenderer(mRenderer, mRenderParams);
            mRenderer.mParams.mAlpha = TransitionAlpha / 255f;

            // The menu column is centred in GAME_DETAILS_RECT and shifted by the transition.
            Vector2 pos = new Vector2(GAME_DETAILS_RECT.X + GAME_DETAILS_RECT.Width / 2, GAME_DETAILS_RECT.Y + GAME_DETAILS_RECT.Height / 2);
            TransitionPoint(ref pos);

            // First pass: the selection effect, drawn additively.
            mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);

            // Only the first entry list that reports an updated effect advances the particles and
            // draws its selection, so the effect is drawn at most once per frame.
            bool effectEndSet = false;
            foreach (MenuEntries entryList in MenuEntryList)
            {
                entryList.UpdatePosFromCenter(pos);
                if (!effectEndSet && entryList.UpdateSelectionEffect(gameTime, ref mEffectRenderStart, ref mEffectRenderEnd))
                { 
                    effectEndSet = true;
                    UpdateParticleManager(gameTime);
                    if (entryList.SelectedEntry != null)
                        entryList.SelectedEntry.DrawSelection(mRenderer, mEffectRenderStart, mEffectRenderEnd);
                }
            }

            mRenderer.EndDraw(gameTime, true, false);

            // Second pass: entry text, help text and the preview border, alpha-blended over the
            // effect.
            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);

            for (int i = 0; i < MenuEntryList.Count; i++)
            {
                MenuEntries curEntry = MenuEntryList[i];
                curEntry.Draw(gameTime, base.IsActive);
            }            

            // Help text defaults to the level description, or to a lock notice when the level is
            // locked; the notice's wording depends on campaign mode.
            string mapDesc = LevelDB.sInstance.Levels[mGameState.Level].Desc;
            if (level > levelsUnlocked)
            {
                if (mCampaign)
                    mapDesc = "Level Locked\nComplete the previous level to unlock";
                else
                    mapDesc = "Level Locked\nUnlock in Campaign Mode";
            }

            // The selected entry replaces the help text; Map, and any id without a case, keep the
            // text chosen above.
            switch (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId)
            {
                case (int)LevelSelectEntries.GameMode:
                    mapDesc = GAME_MODE_DESCS[GetIndex(LevelSelectIndices.GameMode)];
                    break;
                case (int)LevelSelectEntries.Limit:
                    // Limit help is looked up by game mode, since what the limit counts changes
                    // with the mode.
                    mapDesc = LIMIT_DESCS[GetIndex(LevelSelectIndices.GameMode)];
                    break;
                case (int)LevelSelectEntries.MaxPlayers:
                    mapDesc = "Maximum number of players\n(Two players per Console)";
                    break;
                case (int)LevelSelectEntries.AIEnabled:
                    mapDesc = "Maximum number of AI players\nPads game with AI players on start";
                    break;
                case (int)LevelSelectEntries.Difficulty:
                    mapDesc = "Difficulty level for additional AI players";
                    break;
                case (int)LevelSelectEntries.TimeLimit:
                    mapDesc = "Time limit for game";
                    break;                
                case (int)LevelSelectEntries.FriendlyFire:
                    mapDesc = "Allows weapons to hit team members";
                    break;
                case (int)LevelSelectEntries.CycleMap:
                    mapDesc = "Allows map rotation for each round";
                    break;
                case (int)LevelSelectEntries.PrivateMatch:
                    mapDesc = "Only invited players can join";
                    break;
            }

            // The measured height of the text is used to centre it vertically.
            Vector2 descFontSize = mRenderer.Font.MeasureString(mapDesc);

            Vector2 vec = new Vector2(HELP_RECT.X + HELP_RECT.Width / 2, HELP_RECT.Y + HELP_RECT.Height / 2);
            // The origin is half the help area's width and half the text height, so the text is
            // centred on the area's middle; the transition offset is applied next.
            Vector2 origin = new Vector2(HELP_RECT.Width / 2, descFontSize.Y / 2);

            TransitionPoint(ref vec);
            mRenderer.DrawShadowString(mapDesc, vec, new Color(255, 223, 160, 255), 1.0f, origin);

            // Border around the preview at WORLD_RECT's transitioned corner.
            vec = new Vector2(WORLD_RECT.X, WORLD_RECT.Y);
            TransitionPoint(ref vec);
            mRenderer.DrawBorder(new Rectangle((int)vec.X, (int)vec.Y, WORLD_RECT.Width, WORLD_RECT.Height), 0, Color.White);

            mRenderer.EndDraw(gameTime, false, false);            
        }

        /// <summary>
        /// Rewrites every entry's value text, visibility and enabled state. Campaign mode reads the
        /// level's campaign parameters; otherwise the stored indices are used and the AI,
        /// player-count and team-mode rules are applied. It is called from EnterScreen and, in
        /// campaign, after each map change.
        /// </summary>
        private void UpdateText()
        {
            MenuEntryPair limitEntry;
            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Map).Text = LevelDB.sInstance.Levels[mGameState.Level].Name;

            if (mCampaign)
            {
                // Campaign parameters by position: 0 game mode, 1 limit, 2 maximum players, 3 AI
                // difficulty index, 4 time limit in minutes, 5 friendly-fire index. Params[0] is
                // used both as an index into GAME_MODE_STRINGS and as a GameModeEnum value, so
                // those two orders must match.
                CampaignLevelData campaignLevelData = LevelDB.sInstance.CampaignLevels[mGameState.Level];
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.GameMode).Text = GAME_MODE_STRINGS[campaignLevelData.Params[0]]; 

                limitEntry = (MenuEntryPair)MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit);
                // The Limit title follows the mode, e.g. Survivor gives "< Lives >".
                limitEntry.MenuText = BuildLimitTitle((GameModeEnum)campaignLevelData.Params[0]);
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit).Text = campaignLevelData.Params[1].ToString();

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();

                // AI Enabled and Cycle Map are hidden in campaign.
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.AIEnabled).mVisible = false;
                // This campaign value is the one shown; it replaces the text set from the stored
                // index just above.
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = campaignLevelData.Params[2].ToString();
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).Text = AI_DIFFICULTY_STRINGS[campaignLevelData.Params[3]];

                // Pluralises the minutes: 1 gives "1 Minute", 5 gives "5 Minutes".
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.TimeLimit).Text = campaignLevelData.Params[4] + " Minute" + (campaignLevelData.Params[4] == 1 ? "" : "s");

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.FriendlyFire).Text = FRIENDLY_FIRE[campaignLevelData.Params[5]] == 0 ? "Off" : "On";
                // Cycle Map reads On; CreateSession always adds the cycle-map flag for campaign
                // levels.
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.CycleMap).Text = "On";
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.CycleMap).mVisible = false;
            }
            else
            {
                // Custom match: each text comes from the stored index for its option.
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.GameMode).Text = GAME_MODE_STRINGS[GetIndex(LevelSelectIndices.GameMode)];

                limitEntry = (MenuEntryPair)MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit);
                limitEntry.MenuText = BuildLimitTitle(GAME_MODES[GetIndex(LevelSelectIndices.GameMode)]);
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit).Text = BuildLimitString();

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.AIEnabled).mVisible = true;
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.AIEnabled).Text = (AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] == 0) ? "Off" : "On";

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).Text = AI_DIFFICULTY_STRINGS[GetIndex(LevelSelectIndices.Difficulty)];

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.TimeLimit).Text = TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)].ToString() + 
                    " Minute" + (TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] == 1 ? "" : "s");

                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.FriendlyFire).Text = FRIENDLY_FIRE[GetIndex(LevelSelectIndices.FriendlyFire)] == 0 ? "Off" : "On";
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.CycleMap).Text = CYCLE_MAP[GetIndex(LevelSelectIndices.CycleMap)] == 0 ? "Off" : "On";
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.CycleMap).mVisible = true;

                // Network sessions need at least 4 players, so a stored 2 is stepped up to 4 here;
                // the text is rewritten below.
                if (sessionType != NetworkSessionType.Local)
                {
                    while (MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)] < 4)
                        IncrementIndex(LevelSelectIndices.MaxPlayers, (byte)(MAX_PLAYERS.Length - 1));
                }

                // With AI off in a local session, the player count is fixed at 2 and the entry is
                // disabled, matching what CreateSession sends. AI Difficulty is disabled whenever
                // AI is off.
                if (AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] == 0)
                {
                    //even if AI is off we need to set max players to snap player position/room and disable diff

                    //for local play max players to 2
                    if (sessionType == NetworkSessionType.Local)
                    {
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = "2";
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = false;
                    }
                    else
                    {
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text =
                            MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = true;
                    }

                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).mEnabled = false;
                }
                else
                {
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = 
                        MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = true;
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).mEnabled = true;
                }

                // Friendly Fire can be changed only in the four team modes.
                GameModeEnum gameMode = GAME_MODES[GetIndex(LevelSelectIndices.GameMode)];
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.FriendlyFire).mEnabled = gameMode == GameModeEnum.TeamDeathMatch || gameMode == GameModeEnum.TeamSurvivor ||
                    gameMode == GameModeEnum.TeamClusterMaster || gameMode == GameModeEnum.TeamClusterMuster;
            }

            // Invite Only is hidden for Local and PlayerMatch sessions; CreateSession also gives
            // those sessions no private slots.
            if (sessionType == NetworkSessionType.Local || sessionType == NetworkSessionType.PlayerMatch)
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.PrivateMatch).mVisible = false;
            else
            {
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.PrivateMatch).Text = PRIVATE_MATCH[GetIndex(LevelSelectIndices.PrivateMatch)] == 0 ? "Off" : "On";
                MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.PrivateMatch).mVisible = true;
            }                

            // Re-measures the list after texts and visibility changed.
            MenuEntryList[mPrimaryPlayerIndex].UpdateSize();
        }

        /// <summary>
        /// Reads one option's stored index from the profile; callers use it directly to index a
        /// table, so it must be below that table's length.
        /// </summary>
        public byte GetIndex(LevelSelectIndices indexType)
        {
            return Game1.sInstance.ProfileManager.Data.GetLevelSelectIndex((int)indexType);
        }

        /// <summary>
        /// Stores an index; the Map option uses this to remember the last level.
        /// </summary>
        public void SetIndex(LevelSelectIndices indexType, byte newIndex)
        {
            Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)indexType, newIndex);
        }

        /// <summary>
        /// Steps the index down, wrapping from 0 to maxIndex; e.g. with maxIndex 6, 0 becomes 6 and
        /// 3 becomes 2. Callers pass the table length minus one.
        /// </summary>
        public void DecrementIndex(LevelSelectIndices indexType, byte maxIndex)
        {
            byte curValue = Game1.sInstance.ProfileManager.Data.GetLevelSelectIndex((int)indexType);

            if (curValue == 0)
                Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)indexType, maxIndex);
            else
                Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)indexType, (byte)(curValue - 1));
        }

        /// <summary>
        /// Steps the index up, wrapping from maxIndex to 0; e.g. with maxIndex 6, 5 becomes 6 and 6
        /// becomes 0.
        /// </summary>
        public void IncrementIndex(LevelSelectIndices indexType, byte maxIndex)
        {
            byte curValue = Game1.sInstance.ProfileManager.Data.GetLevelSelectIndex((int)indexType);

            if (curValue == maxIndex)
                Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)indexType, 0);
            else
                Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)indexType, (byte)(curValue + 1));
        }

        /// <summary>
        /// Event handler for when the user closes the level locked message box.
        /// </summary>
        void LevelUnlockMessageBox(object sender, EventArgs e)
        {
            // Only unsubscribes, so a later message box does not call this handler; the player
            // stays on this screen.
            mGameState.GetMessageBoxScreen().EntrySelected -= LevelUnlockMessageBox;
            mGameState.GetMessageBoxScreen().Cancelled -= LevelUnlockMessageBox;
        }

        /// <summary>
        /// Handle user input for the level select screen.
        /// </summary>
        public override void HandleInput(List<InputState> input)
        {
            // Select or Start confirms the settings. This is checked before the base input
            // handling, which therefore does not run on that frame.
            if (input[mPrimaryPlayerIndex].MenuSelect || input[mPrimaryPlayerIndex].MenuStart)
            {
                // Unlocked levels go straight to session creation; locked ones show a message box
                // with a single Continue entry and an error sound.
                if (mGameState.Level <= Game1.sInstance.ProfileManager.Data.LevelUnlocked)
                    CreateSession();
                else
                {
                    MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Level Locked");
                    if (mCampaign)
                        messageBox.AddMessage("Complete the previous level to unlock");
                    else
                        messageBox.AddMessage("Unlock in Campaign Mode");
                    // The message box's default entries are replaced by one Continue entry for the
                    // primary player.
                    messageBox.ClearMenuEntries();
                    messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                    messageBox.UpdateSelectionScales();                    
                    messageBox.EntrySelected += LevelUnlockMessageBox;
                    messageBox.Cancelled += LevelUnlockMessageBox;

                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                }
            }
            else
            {
                // Base handling moves the selection between entries; the per-entry code below
                // reads the selected entry after that move.
                base.HandleInput(input);

                if (input == null)
                    return;

                // Cancel returns to the main menu for local play or to the session search
                // otherwise.
                if (input[mPrimaryPlayerIndex].MenuCancel)
                {
                    if (sessionType == Microsoft.Xna.Framework.Net.NetworkSessionType.Local)
                        mGameState.SetState(GamerState.Menu);
                    else
                        mGameState.SetState(GamerState.Search);
                    // This runs the override below, so the screen leaves with the from-right
                    // transition.
                    ExitScreen();
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
                }

                //--------------------------------------------------------------
                // Map
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.Map)
                {
                    // Fires on a fresh press, or when the held time passes HoldTime. A fresh press
                    // resets the timer to 0, while a repeat sets it to HoldTime minus HoldDelta,
                    // so the next repeat comes after HoldDelta more. Every entry below uses the
                    // same pattern for both directions.
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        // Levels wrap: left from level 0 goes to the last one.
                        if (mGameState.Level > 0)
                            mGameState.Level -= 1;
                        else
                            mGameState.Level = LevelDB.sInstance.Levels.Count - 1;

                        // The preview world is rebuilt and the Map index is saved as a byte, so
                        // the level count must fit in a byte.
                        World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, true);
                        SetIndex(LevelSelectIndices.Map, (byte)mGameState.Level);

                        // In campaign the other settings depend on the level, so every text is
                        // refreshed.
                        if( mCampaign)
                            UpdateText();

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        // Right from the last level wraps to level 0.
                        if (mGameState.Level < LevelDB.sInstance.Levels.Count - 1)
                            mGameState.Level += 1;
                        else
                            mGameState.Level = 0;
                        
                        World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, true);

                        SetIndex(LevelSelectIndices.Map, (byte)mGameState.Level);

                        if (mCampaign)
                            UpdateText();

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    // The map name is rewritten every frame while this entry is selected.
                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = LevelDB.sInstance.Levels[mGameState.Level].Name;
                }
                //--------------------------------------------------------------
                // Game Mode
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.GameMode)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        // Modes wrap through all eight entries of GAME_MODES.
                        DecrementIndex(LevelSelectIndices.GameMode, (byte)(GAME_MODES.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        IncrementIndex(LevelSelectIndices.GameMode, (byte)(GAME_MODES.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    // A mode change can change which limit table applies, so the Limit title and
                    // value are rebuilt, along with the Friendly Fire rule.
                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = GAME_MODE_STRINGS[GetIndex(LevelSelectIndices.GameMode)];
                    MenuEntryPair entryPair = (MenuEntryPair)MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit);
                    entryPair.MenuText = BuildLimitTitle(GAME_MODES[GetIndex(LevelSelectIndices.GameMode)]);                    
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Limit).Text = BuildLimitString();

                    GameModeEnum gameMode = GAME_MODES[GetIndex(LevelSelectIndices.GameMode)];
                    MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.FriendlyFire).mEnabled = gameMode == GameModeEnum.TeamDeathMatch || gameMode == GameModeEnum.TeamSurvivor ||
                        gameMode == GameModeEnum.TeamClusterMaster || gameMode == GameModeEnum.TeamClusterMuster;
                }
                //--------------------------------------------------------------
                // Limit
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.Limit)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        // Each mode pair has its own stored limit index, so switching modes keeps
                        // each pair's last choice.
                        switch (GAME_MODES[GetIndex(LevelSelectIndices.GameMode)])
                        {
                            case GameModeEnum.DeathMatch:
                            case GameModeEnum.TeamDeathMatch:
                                DecrementIndex(LevelSelectIndices.FragLimit, (byte)(FRAG_LIMIT.Length - 1));
                                break;
                            case GameModeEnum.Survivor:
                            case GameModeEnum.TeamSurvivor:
                                DecrementIndex(LevelSelectIndices.SurvivorLives, (byte)(SURVIVOR_LIVES.Length - 1));
                                break;
                            case GameModeEnum.ClusterMaster:
                            case GameModeEnum.TeamClusterMaster:
                                DecrementIndex(LevelSelectIndices.ClusterLimit, (byte)(CLUSTER_LIMIT.Length - 1));
                                break;
                            case GameModeEnum.ClusterMuster:
                            case GameModeEnum.TeamClusterMuster:
                                DecrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                                // Targets longer than the time limit in seconds are skipped. E.g.
                                // at 2 minutes, stepping left from 15 wraps to 300, which is over
                                // 120, so the selection stops at 120. The loop ends because 15
                                // fits even the 1-minute limit.
                                while (MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)] > TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] * 60)
                                    DecrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                                break;
                        }

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        switch (GAME_MODES[GetIndex(LevelSelectIndices.GameMode)])
                        {
                            case GameModeEnum.DeathMatch:
                            case GameModeEnum.TeamDeathMatch:
                                IncrementIndex(LevelSelectIndices.FragLimit, (byte)(FRAG_LIMIT.Length - 1));
                                break;
                            case GameModeEnum.Survivor:
                            case GameModeEnum.TeamSurvivor:
                                IncrementIndex(LevelSelectIndices.SurvivorLives, (byte)(SURVIVOR_LIVES.Length - 1));
                                break;
                            case GameModeEnum.ClusterMaster:
                            case GameModeEnum.TeamClusterMaster:
                                IncrementIndex(LevelSelectIndices.ClusterLimit, (byte)(CLUSTER_LIMIT.Length - 1));
                                break;
                            case GameModeEnum.ClusterMuster:
                            case GameModeEnum.TeamClusterMuster:
                                IncrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                                // Stepping up past the time limit keeps going and wraps to the
                                // start: at 2 minutes, right from 120 goes to 300, which is too
                                // long, and then wraps to 15.
                                while (MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)] > TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] * 60)
                                    IncrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                                break;
                        }

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = BuildLimitString();
                }
                //--------------------------------------------------------------
                // Max Players
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.MaxPlayers)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        // Network sessions skip the 2 entry, so stepping left from 4 wraps past 2
                        // to 16.
                        DecrementIndex(LevelSelectIndices.MaxPlayers, (byte)(MAX_PLAYERS.Length - 1));

                        //if system link, ensure we don't go below 4
                        if (sessionType != NetworkSessionType.Local)
                        {
                            while (MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)] < 4)
                                DecrementIndex(LevelSelectIndices.MaxPlayers, (byte)(MAX_PLAYERS.Length - 1));                        
                        }
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        IncrementIndex(LevelSelectIndices.MaxPlayers, (byte)(MAX_PLAYERS.Length - 1));
                        //if system link, ensure we don't go below 4
                        if (sessionType != NetworkSessionType.Local)
                        {
                            // Stepping right from 16 wraps to 2, which is skipped, landing on 4.
                            while (MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)] < 4)
                                IncrementIndex(LevelSelectIndices.MaxPlayers, (byte)(MAX_PLAYERS.Length - 1));                            
                        }
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();
                }
                //--------------------------------------------------------------
                // AI Enabled
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.AIEnabled)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        DecrementIndex(LevelSelectIndices.AIEnabled, (byte)(AI_ENABLED.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        IncrementIndex(LevelSelectIndices.AIEnabled, (byte)(AI_ENABLED.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    // Turning AI on or off also updates the Max Players and AI Difficulty entries,
                    // following the same rules as UpdateText.
                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] == 0 ? "Off" : "On";

                    //---------------------------------
                    //update to reflect difficulty update
                    //---------------------------------
                    if (AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] == 0)
                    {
                        //for local play max players to 2
                        if (sessionType == NetworkSessionType.Local)
                        {
                            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text = "2";
                            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = false;
                        }
                        else
                        {
                            // Network sessions keep the chosen count and the entry stays editable.
                            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = true;
                        }

                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).mEnabled = false;
                    }
                    else
                    {
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).Text =
                            MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)].ToString();
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.MaxPlayers).mEnabled = true;
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId((int)LevelSelectEntries.Difficulty).mEnabled = true;
                    }
                }
                //--------------------------------------------------------------
                // AI Difficulty
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.Difficulty)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        DecrementIndex(LevelSelectIndices.Difficulty, (byte)(AI_DIFFICULTY_STRINGS.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        IncrementIndex(LevelSelectIndices.Difficulty, (byte)(AI_DIFFICULTY_STRINGS.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = AI_DIFFICULTY_STRINGS[GetIndex(LevelSelectIndices.Difficulty)];
                }
                //--------------------------------------------------------------
                // Time Limit
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.TimeLimit)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        DecrementIndex(LevelSelectIndices.TimeLimit, (byte)(TIME_LIMIT.Length - 1));
                        // Shortening the time limit pulls the muster target down to fit, whatever
                        // the mode; e.g. dropping to 1 minute turns 90 into 60. The time limit
                        // itself wraps from 1 to 30 minutes.
                        while( MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)] > TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] * 60)
                            DecrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;
                        IncrementIndex(LevelSelectIndices.TimeLimit, (byte)(TIME_LIMIT.Length - 1));
                        // A longer limit only needs trimming when the time limit wraps from 30
                        // back to 1 minute; then the same rule applies.
                        while (MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)] > TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] * 60)
                            DecrementIndex(LevelSelectIndices.MusterLimit, (byte)(MUSTER_LIMIT.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)].ToString() + 
                        " Minute" + (TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)] == 1 ? "" : "s");
                }
                //--------------------------------------------------------------
                // Friendly Fire
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.FriendlyFire)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        DecrementIndex(LevelSelectIndices.FriendlyFire, (byte)(FRIENDLY_FIRE.Length - 1));

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        IncrementIndex(LevelSelectIndices.FriendlyFire, (byte)(FRIENDLY_FIRE.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    // The index is 0 or 1, shown as Off or On.
                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = FRIENDLY_FIRE[GetIndex(LevelSelectIndices.FriendlyFire)] == 0 ? "Off" : "On";
                }
                //--------------------------------------------------------------
                // Cycle Map
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.CycleMap)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        DecrementIndex(LevelSelectIndices.CycleMap, (byte)(CYCLE_MAP.Length - 1));

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        IncrementIndex(LevelSelectIndices.CycleMap, (byte)(CYCLE_MAP.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = CYCLE_MAP[GetIndex(LevelSelectIndices.CycleMap)] == 0 ? "Off" : "On";
                }
                //--------------------------------------------------------------
                // Private Match
                //--------------------------------------------------------------
                if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == (int)LevelSelectEntries.PrivateMatch)
                {
                    if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        DecrementIndex(LevelSelectIndices.PrivateMatch, (byte)(PRIVATE_MATCH.Length - 1));

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
                    if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0 : InputState.HoldTime - InputState.HoldDelta;

                        IncrementIndex(LevelSelectIndices.PrivateMatch, (byte)(PRIVATE_MATCH.Length - 1));
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }

                    MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.Text = PRIVATE_MATCH[GetIndex(LevelSelectIndices.PrivateMatch)] == 0 ? "Off" : "On";
                }
            }
        }

        /// <summary>
        /// Returns the Limit entry's label for a mode; a mode without a case gives an empty string.
        /// </summary>
        private string BuildLimitTitle(GameModeEnum gameModeEnum)
        {
            string limit = "";
            switch (gameModeEnum)
            {
                case GameModeEnum.DeathMatch:
                case GameModeEnum.TeamDeathMatch:
                    limit = "< Frags >";
                    break;
                case GameModeEnum.Survivor:
                case GameModeEnum.TeamSurvivor:
                    limit = "< Lives >";
                    break;
                case GameModeEnum.ClusterMaster:
                case GameModeEnum.TeamClusterMaster:
                    limit = "< Clusters >";
                    break;
                case GameModeEnum.ClusterMuster:
                case GameModeEnum.TeamClusterMuster:
                    limit = "< Musters >";
                    break;
            }
            return limit;
        }

        /// <summary>
        /// Returns the current limit value as text, read from the table that the stored game mode
        /// selects.
        /// </summary>
        private string BuildLimitString()
        {
            string limit = "";
            switch (GAME_MODES[GetIndex(LevelSelectIndices.GameMode)])
            {
                case GameModeEnum.DeathMatch:
                case GameModeEnum.TeamDeathMatch:
                    limit = FRAG_LIMIT[GetIndex(LevelSelectIndices.FragLimit)].ToString();
                    break;
                case GameModeEnum.Survivor:
                case GameModeEnum.TeamSurvivor:
                    limit = SURVIVOR_LIVES[GetIndex(LevelSelectIndices.SurvivorLives)].ToString();
                    break;
                case GameModeEnum.ClusterMaster:
                case GameModeEnum.TeamClusterMaster:
                    limit = CLUSTER_LIMIT[GetIndex(LevelSelectIndices.ClusterLimit)].ToString();
                    break;
                case GameModeEnum.ClusterMuster:
                case GameModeEnum.TeamClusterMuster:
                    limit = MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)].ToString();
                    break;
            }
            return limit;
        }

        /// <summary>
        /// Builds the session properties from the campaign data or the stored indices and starts an
        /// asynchronous create. Errors thrown while starting show a message box whose Continue
        /// leaves this screen through FailedMessageBox.
        /// </summary>
        private void CreateSession()
        {
            // Any earlier session is disposed first.
            mGameState.DisposeNetworkSession(false);

            try
            {                
                NetworkSessionProperties props = new NetworkSessionProperties();
                // Properties carry option values rather than indices, except Difficulty and
                // FriendlyFire.
                props[(int)SessionProperty.Level] = mGameState.Level;

                if (mCampaign)
                {
                    CampaignLevelData campaignLevelData = LevelDB.sInstance.CampaignLevels[mGameState.Level];
                    props[(int)SessionProperty.GameMode] = campaignLevelData.Params[0];
                    props[(int)SessionProperty.MaxPlayers] = campaignLevelData.Params[2];
                    // Campaign sessions always send the same value that the AI-on case sends
                    // below.
                    props[(int)SessionProperty.AIEnabled] = 32;
                    props[(int)SessionProperty.Difficulty] = campaignLevelData.Params[3];
                    props[(int)SessionProperty.TimeLimit] = campaignLevelData.Params[4];
                    // FriendlyFire packs two flags: the friendly-fire index, plus 2 when maps
                    // cycle. Campaign always adds 2, so friendly fire on gives 3.
                    props[(int)SessionProperty.FriendlyFire] = campaignLevelData.Params[5] + 2;
                    props[(int)SessionProperty.Limit] = campaignLevelData.Params[1];
                }
                else
                {
                    props[(int)SessionProperty.GameMode] = (int)GAME_MODES[GetIndex(LevelSelectIndices.GameMode)];

                    //if not sys link always snap players to two, when using ai dont snap but still use difficulty
                    if (AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] == 0 && sessionType == NetworkSessionType.Local)
                        props[(int)SessionProperty.MaxPlayers] = 2;
                    else
                        props[(int)SessionProperty.MaxPlayers] = MAX_PLAYERS[GetIndex(LevelSelectIndices.MaxPlayers)];
                    // AI is sent as 32 when on and 0 when off.
                    props[(int)SessionProperty.AIEnabled] = AI_ENABLED[GetIndex(LevelSelectIndices.AIEnabled)] > 0 ? 32 : 0;
                    // Difficulty is sent as its index into AI_DIFFICULTY_STRINGS.
                    props[(int)SessionProperty.Difficulty] = GetIndex(LevelSelectIndices.Difficulty);
                    props[(int)SessionProperty.TimeLimit] = TIME_LIMIT[GetIndex(LevelSelectIndices.TimeLimit)];
                    props[(int)SessionProperty.FriendlyFire] = GetIndex(LevelSelectIndices.FriendlyFire);
                    // Cycle Map adds 2 to the friendly-fire index, e.g. friendly fire off with
                    // cycling on gives 2.
                    if (GetIndex(LevelSelectIndices.CycleMap) > 0)
                        props[(int)SessionProperty.FriendlyFire] += 2;
                    // The limit sent is the value from the table for the mode's pair.
                    switch (GAME_MODES[GetIndex(LevelSelectIndices.GameMode)])
                    {
                        case GameModeEnum.DeathMatch:
                        case GameModeEnum.TeamDeathMatch:
                            props[(int)SessionProperty.Limit] = FRAG_LIMIT[GetIndex(LevelSelectIndices.FragLimit)];
                            break;
                        case GameModeEnum.Survivor:
                        case GameModeEnum.TeamSurvivor:
                            props[(int)SessionProperty.Limit] = SURVIVOR_LIVES[GetIndex(LevelSelectIndices.SurvivorLives)];
                            break;
                        case GameModeEnum.ClusterMaster:
                        case GameModeEnum.TeamClusterMaster:
                            props[(int)SessionProperty.Limit] = CLUSTER_LIMIT[GetIndex(LevelSelectIndices.ClusterLimit)];
                            break;
                        case GameModeEnum.ClusterMuster:
                        case GameModeEnum.TeamClusterMuster:
                            props[(int)SessionProperty.Limit] = MUSTER_LIMIT[GetIndex(LevelSelectIndices.MusterLimit)];
                            break;
                    }


                }

                // Only the primary player's signed-in gamer is passed as a local gamer.
                List<SignedInGamer> gamers = new List<SignedInGamer>(1);
                gamers.Add(Gamer.SignedInGamers[(PlayerIndex)mPrimaryPlayerIndex]);

                // The gamer cap is half the player count, e.g. 16 gives 8. When Invite Only is on
                // for a session type that shows it, every slot but one is private, so 8 gives 7.
                int maxGamers = (int)props[(int)SessionProperty.MaxPlayers] / 2;
                int maxPrivate = 0;
                if (sessionType != NetworkSessionType.Local && sessionType != NetworkSessionType.PlayerMatch)
                {
                    if (PRIVATE_MATCH[GetIndex(LevelSelectIndices.PrivateMatch)] != 0)
                        maxPrivate = maxGamers - 1;
                }

                // No callback is passed; the busy screen watches for completion.
                mIAsyncResult = NetworkSession.BeginCreate(sessionType,
                                                                        gamers, maxGamers, maxPrivate, props,
                                                                        null, null);
                // Set only after BeginCreate returns, so if it throws, the flag stays false and
                // ExitSessions has nothing to end.
                mFindingSessions = true;

                NetworkBusyScreen busyScreen = mGameState.CreateBusyScreen("Creating a session...", mIAsyncResult);
                // SessionCreated runs when the busy screen sees the operation finish.
                busyScreen.OperationCompleted += SessionCreated;
            }
            catch (NetworkException ex)
            {
                // Errors thrown while starting the create are reported the same way as errors from
                // EndCreate in SessionCreated.
                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Failed creating the session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBox.ClearMenuEntries();
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBox.UpdateSelectionScales();
                messageBox.EntrySelected += FailedMessageBox;
                messageBox.Cancelled += FailedMessageBox;

                Console.WriteLine("Failed to create session:  " + ex.Message);
            }
            catch (GamerPrivilegeException gx)
            {
                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("You do not have permission to create a session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBox.ClearMenuEntries();
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBox.UpdateSelectionScales();
                messageBox.EntrySelected += FailedMessageBox;
                messageBox.Cancelled += FailedMessageBox;

                Console.WriteLine("Insufficient privilege to create session:  " + gx.Message);
            }            
        }

        /// <summary>
        /// Completes the create: unsubscribes, ends the operation and, on success, configures the
        /// session and opens the lobby. On failure it shows a message box, and this screen stays
        /// open until Continue is chosen.
        /// </summary>
        void SessionCreated(object sender, OperationCompletedEventArgs e)
        {
            mFindingSessions = false;

            // Unsubscribed first so this handler runs only once for this create.
            mGameState.GetBusyScreen().OperationCompleted -= SessionCreated;

            NetworkSession networkSession = null;
            try
            {
                // EndCreate raises the errors of the asynchronous create here.
                networkSession = NetworkSession.EndCreate(e.AsyncResult);
            }
            catch (NetworkException ex)
            {
                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Failed creating the session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBox.ClearMenuEntries();
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBox.UpdateSelectionScales();
                messageBox.EntrySelected += FailedMessageBox;
                messageBox.Cancelled += FailedMessageBox;

                Console.WriteLine("Failed to create session:  " + ex.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }
            catch (GamerPrivilegeException gx)
            {
                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("You do not have permission to create a session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBox.ClearMenuEntries();
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBox.UpdateSelectionScales();
                messageBox.EntrySelected += FailedMessageBox;
                messageBox.Cancelled += FailedMessageBox;

                Console.WriteLine("Insufficient privilege to create session:  " + gx.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }

            if (networkSession != null)
            {
                // Host migration is on and joining after the start is off; the session is handed
                // to the game state along with the campaign flag.
                networkSession.AllowHostMigration = true;
                networkSession.AllowJoinInProgress = false;
                mGameState.NetworkSession = networkSession;
                mGameState.Campaign = mCampaign;

                LoadLobbyScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
            }
        }

        /// <summary>
        /// Abandons a pending create by ending it and disposing any session it produced, logging
        /// any error; does nothing unless a create is pending.
        /// </summary>
        public void ExitSessions()
        {
            if (mFindingSessions)
            {
                mFindingSessions = false;

                mGameState.GetBusyScreen().OperationCompleted -= SessionCreated;

                try
                {
                    // The session produced is disposed at once, so leaving during creation does
                    // not leave it open.
                    NetworkSession.EndCreate(mIAsyncResult).Dispose();
                }
                catch (NetworkException ex)
                {
                    Console.WriteLine("Failed to create session:  " + ex.Message);
                }
                catch (GamerPrivilegeException gx)
                {
                    Console.WriteLine("Insufficient privilege to create session:  " + gx.Message);
                }
                catch (Exception x)
                {
                    Console.WriteLine("Failed to create session:  " + x.Message);
                }
            }
        }


        /// <summary>
        /// Switches the game state to the lobby and enters it; does nothing if no session has been
        /// set.
        /// </summary>
        private void LoadLobbyScreen()
        {
            if (mGameState.NetworkSession != null)
            {
                LobbyScreen lobby = mGameState.SetState(GamerState.Lobby) as LobbyScreen;
                lobby.EnterScreen();

                // Switches this screen's transition type to from-left; the ExitScreen override
                // sets it back to from-right.
                TransitionType = TransitionType.TransitionFromLeft;
            }
        }
        
        /// <summary>
        /// Selection and cancel are handled directly in HandleInput, so these base hooks do
        /// nothing.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {            
        }

        protected override void OnCancel() 
        {
        }

        /// <summary>
        /// Closes a failure message: unsubscribes, returns the game state to its previous state and
        /// leaves this screen.
        /// </summary>
        void FailedMessageBox(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= FailedMessageBox;
            mGameState.GetMessageBoxScreen().Cancelled -= FailedMessageBox;
            mGameState.SetState(GamerState.Previous);
            ExitScreen();
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
        }

        /// <summary>
        /// Always leaves with the from-right transition, undoing the change made in
        /// LoadLobbyScreen.
        /// </summary>
        public override void ExitScreen()
        {
            TransitionType = TransitionType.TransitionFromRight;
            base.ExitScreen();
        }

        /// <summary>
        /// Screen state changes need no handling here.
        /// </summary>
        public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
        {
        }


        #endregion


    }
}
