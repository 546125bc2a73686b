/*
 * Runs the in-game screen for one round after another. Update watches the game mode for game over,
 * fades in a whole-world overview and builds a results message box whose choices come back through
 * OnResultsMessageBoxEvent to continue, restart, quit or return to the lobby. HandleInput opens
 * the pause box and toggles each player's overview and name labels. Draw renders each local
 * player's viewport through DrawPlayerViewport and then crossfades to the overview as
 * mGameOverAlpha climbs from 0 to 1. Session events are hooked in EnterScreen and unhooked in
 * ExitScreen or ExitToLobby, and each round-restart path clears mGameOver, resets every local
 * player's zoom to 1 and recreates the world before returning to GamerState.Playing.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Audio;
using System.Media;

namespace GameProject1
{
    /// <summary>
    /// This screen implements the actual game logic.
    /// </summary>
    public class GameplayScreen : MenuScreen, IDisposable
    {
        /// <summary>
        /// Lower bound for the speed-driven zoom in DrawPlayerViewport. It is static, so
        /// EnterScreen overwrites it for every instance: 0.45 when more than one local player
        /// shares the screen, otherwise 0.5.
        /// </summary>
        private static float sMinViewScale = 0.5f;

        /// <summary>
        /// Last whole second written into the results box by Draw, which rewrites the countdown
        /// text only when the rounded-up timer differs from this value. It is set to -1 when a
        /// networked countdown starts, and no positive rounded timer can equal -1, so the first
        /// Draw always writes the text.
        /// </summary>
        private int mPreviousCountdownTimer = 0;

        #region Fields

        /// <summary>
        /// Seconds left before the host restarts the round. Update counts it down only while it is
        /// at or below 30, so the 99.9 and 99.0 values stored elsewhere freeze the countdown. The
        /// networked game-over path stores 15 to start it.
        /// </summary>
        float mCountdownTimer = 99.9f;

        /// <summary>
        /// Rises from 0 to 1 once the game mode reports game over. Draw shows the player viewports
        /// while it is below 1 and the world overview while it is above 0, so both are drawn during
        /// the fade.
        /// </summary>
        float mGameOverAlpha = 0.0f;
        /// <summary>
        /// Seconds since the results box opened. After 0.5 s, Update may turn thumbstick navigation
        /// back on for that box.
        /// </summary>
        float mResultsTimer = 0.0f;

        /// <summary>
        /// Supplies the world, game mode, network session and player lists that nearly every method
        /// here reads. It is shared with the lobby and the message box screens.
        /// </summary>
        private GameState mGameState = null;
        /// <summary>
        /// Becomes true once this screen has handled the mode's game over and built the results
        /// box. It stops that block from running again on every frame, and each path that recreates
        /// the level clears it.
        /// </summary>
        bool mGameOver = false;
        /// <summary>
        /// Headline placement and colour computed at game over: centred horizontally, with the
        /// text's middle a quarter of the way down the viewport; white when there is no winner.
        /// </summary>
        Vector2 winnerStringPosition;
        Color winnerColor;

        /// <summary>
        /// Both builders have capacity and maximum capacity 64, so appending past 64 characters
        /// throws ArgumentOutOfRangeException instead of growing. textStr holds the countdown line,
        /// and winnerString holds the result headline that also titles the results box.
        /// </summary>
        StringBuilder textStr = new StringBuilder(64, 64);
        StringBuilder winnerString = new StringBuilder(64, 64);

        // Store some handy info for drawing each player's viewport.
        struct DrawState
        {
            /// <summary>
            /// The two values DrawPlayerViewport needs, packed together so they travel as a single
            /// object argument through mDrawFunction.
            /// </summary>
            public LocalPlayer player;
            public GameTime gameTime;
        }


        // Help Textures
        static Texture2D mHelpMoveTexture = null;
        /// <summary>
        /// Help overlays drawn during the first campaign levels. They are static, so each
        /// construction reloads them through AnimationDB.AddTexture and all instances share the
        /// latest set.
        /// </summary>
        static Texture2D mHelpShootTexture = null;
        static Texture2D mHelpSurvivorTexture = null;
        static Texture2D mHelpDeathmatchTexture = null;
        static Texture2D mHelpClusterMasterTexture = null;
        static Texture2D mHelpMusterClusterTexture = null;
        static Texture2D mHelpPowerupTexture = null;
        static Texture2D mHelpOverviewTexture = null;
        static Texture2D mHelpArrowTexture = null;

        /// <summary>
        /// One reusable slot per local player. An array initializer with a constant size must list
        /// exactly that many elements, so this compiles only while LocalPlayerLimit is 4. Writing
        /// fields through the array index updates the stored struct in place, and each call to
        /// mDrawFunction receives a boxed copy.
        /// </summary>
        DrawState[] mDrawStateInfo = new DrawState[LocalPlayer.LocalPlayerLimit]
                                                {new DrawState(),
                                                 new DrawState(),
                                                 new DrawState(),
                                                 new DrawState()};

        /// <summary>
        /// Wraps the static DrawPlayerViewport. DrawPlayerViewports calls it once per local player
        /// with that player's filled DrawState slot.
        /// </summary>
        TaskFunction mDrawFunction = new TaskFunction(DrawPlayerViewport);

        PacketWriter packetWriter = new PacketWriter();
        /// <summary>
        /// These two boxes are reused for every quit confirmation and every pause. Their handlers
        /// are attached when a box is shown and detached by whichever handler fires.
        /// </summary>
        private MessageBoxScreen confirmQuitMessageBox = new MessageBoxScreen();
        private MessageBoxScreen pauseMessageBox = new MessageBoxScreen();

        /// <summary>
        /// Parameters and renderer for the end-of-round overview of the whole world, kept apart
        /// from each player's own renderer and radar renderer.
        /// </summary>
        ViewportRendererParams mWorldRenderParams;
        ViewportRenderer mWorldRenderer;

        /// <summary>
        /// Set when a campaign start box is due. Update shows it on its next pass and then clears
        /// the flag, so event handlers and EnterScreen can request it without building the box
        /// themselves.
        /// </summary>
        private bool mShowStartMessage = false;

        /// <summary>
        /// Null until the first game over. After that it refers to the most recent results box,
        /// which Update, Draw and the session handlers keep changing.
        /// </summary>
        private MessageBoxScreen resultsMessageBox = null;

        #endregion

        #region Initialization


        /// <summary>
        /// Constructor.
        /// </summary>
        public GameplayScreen(GameState gameState)
        {
            mHelpMoveTexture = AnimationDB.AddTexture("Textures/UI/HelpMove");
            mHelpShootTexture = AnimationDB.AddTexture("Textures/UI/HelpShoot");
            mHelpSurvivorTexture = AnimationDB.AddTexture("Textures/UI/HelpSurvivor");
            mHelpDeathmatchTexture = AnimationDB.AddTexture("Textures/UI/HelpDeathmatch");
            mHelpClusterMasterTexture = AnimationDB.AddTexture("Textures/UI/HelpClusterMaster");
            mHelpMusterClusterTexture = AnimationDB.AddTexture("Textures/UI/HelpMusterCluster");
            mHelpPowerupTexture = AnimationDB.AddTexture("Textures/UI/HelpPowerup");
            mHelpOverviewTexture = AnimationDB.AddTexture("Textures/UI/HelpOverview");
            mHelpArrowTexture = AnimationDB.AddTexture("Textures/UI/HelpArrow");

            mGameState = gameState;

            // The overview viewport is a fixed 576 by 576 rectangle whose top-left corner is at
            // (352, 72), independent of the player viewports.
            Viewport wholeScreen = new Viewport();
            wholeScreen.Height = 576;
            wholeScreen.Width = 576;
            wholeScreen.X = 352;
            wholeScreen.Y = 72;
            // The fourth argument scales the world so that its X extent minus 50 fills the
            // 576-pixel width. For example, an extent of 626 gives 576 / 576 = 1.0, and an extent
            // of 1202 gives 0.5.
            mWorldRenderParams = new ViewportRendererParams(wholeScreen, 1.0f, Vector2.Zero, wholeScreen.Width / (mGameState.World.GetExtentsSize().X - 50.0f), 1);
            mWorldRenderer = new ViewportRenderer(mGameState.mWorld, Game1.sInstance, mWorldRenderParams, null);
        }

        /// <summary>
        /// Prepares this instance for a new round: it closes leftover message boxes, saves the
        /// profile, sets the zoom floor and primary player, queues the campaign start box for
        /// levels below 4 and hooks the session events. It can run again on the same instance,
        /// which is why each handler is removed before it is added.
        /// </summary>
        public void EnterScreen()
        {
            mGameOverAlpha = 0.0f;

            // Both the shared message box and the pause box are closed, so a box left open from
            // the lobby or the last round does not carry over into play.
            mGameState.GetMessageBoxScreen().ExitScreen();
            pauseMessageBox.ExitScreen();
            Game1.sInstance.ProfileManager.SaveGame();

            sMinViewScale = mGameState.GetLocalPlayers().Count > 1 ? 0.45f : 0.5f;

            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();

            if (mGameState.Campaign && mGameState.Level < 4)
            {
                mShowStartMessage = true;
            }

            // Removing a handler that is not attached does nothing. This remove-then-add pair
            // therefore leaves exactly one subscription per event, however many times EnterScreen
            // runs.
            mGameState.NetworkSession.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
            mGameState.NetworkSession.GameEnded -= new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
            mGameState.NetworkSession.GamerJoined -= new EventHandler<GamerJoinedEventArgs>(networkSession_GamerJoined);
            mGameState.NetworkSession.GamerLeft -= new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
            mGameState.NetworkSession.HostChanged -= new EventHandler<HostChangedEventArgs>(networkSession_HostChanged);

            mGameState.NetworkSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
            mGameState.NetworkSession.GameEnded += new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
            mGameState.NetworkSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(networkSession_GamerJoined);
            mGameState.NetworkSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
            mGameState.NetworkSession.HostChanged += new EventHandler<HostChangedEventArgs>(networkSession_HostChanged);

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            TransitionType = TransitionType.TransitionFade;
            // Clearing mGameOver lets Update detect the new round's game over; mGameOverAlpha was
            // already reset to 0 above.
            mGameOver = false;

            // Each viewport starts unzoomed instead of keeping the last round's speed zoom, which
            // DrawPlayerViewport then eases from.
            foreach (LocalPlayer player in mGameState.GetLocalPlayers())
            {
                player.mRenderer.mParams.mViewScale = 1.0f;
            }
        }


        /// <summary>
        /// Load graphics content for the game.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
        }


        /// <summary>
        /// Unload graphics content used by the game.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
        }

        #endregion

        #region Update and Draw


        /// <summary>
        /// Fills a message box with the level name, the mode title (with the AI difficulty only in
        /// campaign games) and the mode's objective lines. When resetTitleMessage is true, the name
        /// goes in through EnterScreen and opens the box with it. When it is false, the name is
        /// appended as a message; UpdateResultsBox uses this to repeat the briefing under a failed
        /// campaign result.
        /// </summary>
        private void InitLevelMessageBox(MessageBoxScreen messageBox, bool resetTitleMessage)
        {
            int limit = mGameState.mProperties.mLimit;
            // Whole minutes by integer division: a 150-second limit shows "2 minutes", 60 shows "1
            // minute" and anything under 60 shows "0 minutes".
            int time = mGameState.mProperties.mTimeLimit / 60;
            AILevel difficulty = mGameState.mProperties.mDifficulty;

            // Levels is indexed by the world's own level number, not by mGameState.Level.
            string levelName = LevelDB.sInstance.Levels[mGameState.mWorld.mLevel].Name;
            if (resetTitleMessage)
            {
                messageBox.EnterScreen(levelName);
            }
            else
            {
                messageBox.AddMessage(levelName);
            }
            // A mode not listed here gets only the level name, and a difficulty outside the five
            // listed adds no title line.
            switch (mGameState.mProperties.mGameModeEnum)
            {
                case GameModeEnum.DeathMatch:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Deathmatch : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Deathmatch : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Deathmatch : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Deathmatch : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Deathmatch : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Deathmatch");
                    }
                    messageBox.AddMessage("Destroy the most enemies");
                    messageBox.AddMessage("Frag Limit :" + limit);
                    break;
                case GameModeEnum.TeamDeathMatch:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Team Deathmatch : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Team Deathmatch : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Team Deathmatch : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Team Deathmatch : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Team Deathmatch : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Team Deathmatch");
                    }
                    messageBox.AddMessage("Help your team");
                    messageBox.AddMessage("destroy the most enemies");
                    messageBox.AddMessage("Frag Limit :" + limit);
                    break;
                case GameModeEnum.Survivor:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Survivor : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Survivor : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Survivor : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Survivor : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Survivor : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Survivor");
                    }
                    // The singular form is used only when time is exactly 1.
                    messageBox.AddMessage("Survive for " + time + (time == 1 ? " minute" : " minutes"));
                    messageBox.AddMessage("or destroy all enemies");
                    break;
                case GameModeEnum.TeamSurvivor:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Team Survivor : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Team Survivor : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Team Survivor : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Team Survivor : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Team Survivor : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Team Survivor");
                    }
                    messageBox.AddMessage("Survive for " + time + (time == 1 ? " minute" : " minutes"));
                    messageBox.AddMessage("or destroy all enemies");
                    break;
                case GameModeEnum.ClusterMaster:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Cluster Master : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Cluster Master : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Cluster Master : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Cluster Master : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Cluster Master : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Cluster Master");
                    }
                    messageBox.AddMessage("Become the biggest cluster");
                    messageBox.AddMessage("Cluster Limit :" + limit);
                    break;
                case GameModeEnum.TeamClusterMaster:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Team Cluster Master : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Team Cluster Master : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Team Cluster Master : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Team Cluster Master : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Team Cluster Master : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Team Cluster Master");
                    }
                    messageBox.AddMessage("Help your team");
                    messageBox.AddMessage("hold the most clusters");
                    messageBox.AddMessage("Cluster Limit :" + limit);
                    break;
                case GameModeEnum.ClusterMuster:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Muster Cluster : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Muster Cluster : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Muster Cluster : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Muster Cluster : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Muster Cluster : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Muster Cluster");
                    }
                    messageBox.AddMessage("Hold the 'Muster' cluster");
                    messageBox.AddMessage("for the longest time");
                    messageBox.AddMessage("Score Limit :" + limit);
                    break;
                case GameModeEnum.TeamClusterMuster:
                    if (mGameState.Campaign)
                    {
                        switch (difficulty)
                        {
                            case AILevel.Novice: messageBox.AddMessage("Team Muster Cluster : Novice"); break;
                            case AILevel.Easy: messageBox.AddMessage("Team Muster Cluster : Easy"); break;
                            case AILevel.Normal: messageBox.AddMessage("Team Muster Cluster : Normal"); break;
                            case AILevel.Hard: messageBox.AddMessage("Team Muster Cluster : Hard"); break;
                            case AILevel.Ultra: messageBox.AddMessage("Team Muster Cluster : Ultra"); break;
                        }
                    }
                    else
                    {
                        messageBox.AddMessage("Team Muster Cluster");
                    }
                    messageBox.AddMessage("Help your team");
                    messageBox.AddMessage("hold the 'Muster' cluster");
                    messageBox.AddMessage("for the longest time");
                    messageBox.AddMessage("Score Limit :" + limit);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Opens the campaign start box with the level briefing and a single Start entry (id 1) for
        /// the primary player. It pauses the game until OnStartMessageBoxEvent unpauses it. Outside
        /// campaign games it does nothing, though Update still clears mShowStartMessage.
        /// </summary>
        private void ShowStartMessage()
        {
            if (mGameState.Campaign)
            {
                MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("..");
                messageBox.TransitionPosition = 1.0f;
                InitLevelMessageBox(messageBox, true);
                // The briefing lines stay, and any entries left on the reused box are replaced by
                // the single Start entry; UpdateSelectionScales runs after the entry is added.
                messageBox.ClearMenuEntries();
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Start"), mPrimaryPlayerIndex);
                messageBox.UpdateSelectionScales();
                messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnStartMessageBoxEvent);

                // Play stays frozen behind the briefing until the player picks Start.
                mGameState.Paused = true;
            }
        }

        /// <summary>
        /// Updates the state of the game. This method checks the GameScreen.IsActive
        /// property, so the game will stop updating when the pause menu is active,
        /// or if you tab away to a different application.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Frame time in seconds. It drives both the results-box stick delay and the game-over
            // fade rate.
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // The start box is built here, on the update pass after the flag is set. This lets
            // handlers that recreate the level request it safely.
            if (mShowStartMessage)
            {
                ShowStartMessage();
                mShowStartMessage = false;
            }

            // Sticks on the results box stay disabled until 0.5 s have passed and the primary
            // player's left stick is near rest, with a squared length of at most 0.1 (a deflection
            // of about 0.32). A stick still held from play therefore cannot move the selection.
            // Once sticks are enabled, the mEnableSticks test stops this check.
            if (resultsMessageBox != null)
            {
                if (resultsMessageBox.IsActive && !resultsMessageBox.MenuEntryList[mPrimaryPlayerIndex].mEnableSticks)
                {
                    mResultsTimer += elapsed;
                    if (mResultsTimer > 0.5f)
                    {
                        GamePadState controller = GamePad.GetState((PlayerIndex)mPrimaryPlayerIndex);
                        if (controller.ThumbSticks.Left.LengthSquared() <= 0.1f)
                        {
                            resultsMessageBox.MenuEntryList[mPrimaryPlayerIndex].mEnableSticks = true;
                        }
                    }
                }
            }

            // Without a session or world, only the base screen updates, because everything below
            // reads both.
            if (mGameState.NetworkSession == null || mGameState.World == null)
            {
                base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
                return;
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            // The fade runs at 0.5 per second, so mGameOverAlpha reaches 1 two seconds after game
            // over. GC.Collect runs once, on the frame the value first reaches 1, because the
            // clamp keeps it at 1 and the outer test then fails. While play continues, the alpha
            // is held at 0.
            if (mGameState.GameMode.mGameOver)
            {
                if (mGameOverAlpha < 1.0f)
                {
                    mGameOverAlpha += elapsed * 0.5f;
                    if (mGameOverAlpha >= 1.0f)
                    {
                        GC.Collect();
                    }
                }
                mGameOverAlpha = Math.Min(mGameOverAlpha, 1.0f);
            }
            else
            {
                mGameOverAlpha = 0.0f;
            }
            if (mGameState.World != null)
            {
                // Countdown for a round that has already ended. Only the host acts when the timer
                // expires, and only with more than one gamer in the session. It then cycles or
                // repeats the level, recreates it, returns to Playing and closes the results box.
                if (mGameOver)
                {
                    // Timers above 30 mean "no countdown": the 99.9 and 99.0 values never reach
                    // this decrement.
                    if (mCountdownTimer <= 30.0f)
                    {
                        mCountdownTimer -= elapsed;
                        if (mGameState.NetworkSession.IsHost && (mCountdownTimer < 0.0f && mGameState.NetworkSession.AllGamers.Count > 1))
                        {
                            mGameOver = false;
                            foreach (LocalPlayer player in mGameState.GetLocalPlayers())
                            {
                                player.mRenderer.mParams.mViewScale = 1.0f;
                            }
                            // With map cycling, the level advances and wraps to 0 past the last
                            // unlocked level or at the end of the campaign list. For example, with
                            // 10 campaign levels all unlocked, level 9 becomes 10 and then 0, and
                            // the start box is queued again.
                            if (mGameState.CycleMap)
                            {
                                mGameState.Level++;
                                if (mGameState.Level > Game1.sInstance.ProfileManager.Data.LevelUnlocked || mGameState.Level == LevelDB.sInstance.CampaignLevels.Count)
                                {
                                    mGameState.Level = 0;
                                    mShowStartMessage = true;
                                }
                            }
                            // The world is rebuilt in place through the ref field, so every reader
                            // of mGameState.mWorld sees the new level.
                            World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, false);
                            mGameState.SetState(GamerState.Playing);
                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                            resultsMessageBox.ExitScreen();
                        }
                    }
                }

                // Runs once per round, on the first update in which the game mode reports game
                // over; setting mGameOver stops it from repeating.
                if (mGameOver == false && mGameState.GameMode.mGameOver)
                {
                    Vector2 textSize;

                    mGameOver = true;

                    if (mGameState.Campaign)
                    {
                        // The last campaign level shows "Campaign Complete!" whatever the result.
                        // Earlier levels count a local win or draw as complete and anything else
                        // as failed.
                        if (mGameState.Level >= LevelDB.sInstance.CampaignLevels.Count - 1)
                        {
                            Util.CreateFree(winnerString, "Campaign Complete!");
                        }
                        else
                        {
                            Util.CreateFree(winnerString, (mGameState.GameMode.mResult == GameMode.GameModeResult.LocalWin || mGameState.GameMode.mResult == GameMode.GameModeResult.LocalDraw) ? "Level Complete" : "Level Failed");
                        }
                    }
                    else if (mGameState.GameMode.Winner == null)
                    {
                        // With no winner, the two Survivor modes report a loss unless the result
                        // is a local draw. Every other mode reports a draw.
                        if ((mGameState.GameMode is GameModeSurvivor ||
                            mGameState.GameMode is GameModeTeamSurvivor) && mGameState.GameMode.mResult != GameMode.GameModeResult.LocalDraw)
                        {
                            Util.CreateFree(winnerString, "You Lost!");
                        }
                        else
                        {
                            Util.CreateFree(winnerString, "Round Drawn!");
                        }
                    }
                    else
                    {
                        // WinnerText plus " Wins!" has to fit within winnerString's fixed
                        // 64-character capacity.
                        Util.CreateFree(winnerString, mGameState.GameMode.WinnerText);
                        winnerString.Append(" Wins!");
                    }
                    textSize = mRenderer.Font.MeasureString(winnerString);
                    // Centring example: a viewport at X 0 that is 1280 wide, with text 200 wide,
                    // gives X = 640 - 100 = 540. The Y puts the text's middle a quarter of the way
                    // down. Flooring keeps the text on whole pixels.
                    winnerStringPosition = new Vector2(ScreenManager.GraphicsDevice.Viewport.X + ScreenManager.GraphicsDevice.Viewport.Width / 2 - (float)Math.Floor(textSize.X / 2), ScreenManager.GraphicsDevice.Viewport.Y + ScreenManager.GraphicsDevice.Viewport.Height / 4 - (float)Math.Floor(textSize.Y / 2));
                    winnerColor = mGameState.GameMode.Winner != null ? mGameState.GameMode.Winner.PlayerData.TextColor : Color.White;

                    // A pause box still open at game over is closed and play is unpaused before
                    // the results box is created.
                    if (!pauseMessageBox.IsExiting && ScreenManager.ScreenAdded(pauseMessageBox))
                    {
                        pauseMessageBox.ExitScreen();
                        mGameState.Paused = false;
                    }

                    // The results box is built in a fixed order: create it with the headline,
                    // clear its entries, add entries through UpdateResultsBox and only then call
                    // UpdateSelectionScales. The same sequence appears in both
                    // OnConfirmQuitMessageBoxEvent overloads, which rebuild the box after a
                    // declined quit.
                    resultsMessageBox = mGameState.CreateMessageBoxScreen(winnerString.ToString());
                    resultsMessageBox.TransitionPosition = 1.0f;
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);

                    resultsMessageBox.ClearMenuEntries();
                    UpdateResultsBox();

                    resultsMessageBox.UpdateSelectionScales();
                    resultsMessageBox.BackBufferAlpha = 0.25f;
                    resultsMessageBox.BackgroundAlpha = 0.9f;
                    resultsMessageBox.mMinSize.X = 260.0f;
                    // Team games show the message at offset 0, while other games push it down by
                    // half a small-font line. The title takes the winner's text colour, or the
                    // fixed colour (255, 223, 160) when there is no winner.
                    if (mGameState.IsTeamGame())
                    {
                        resultsMessageBox.mMessageOffset = 0.0f;
                    }
                    else
                    {
                        resultsMessageBox.mMessageOffset = mRenderer.SmallFont.LineSpacing / 2.0f;
                    }
                    resultsMessageBox.MessageColor = mGameState.GameMode.Winner != null ? mGameState.GameMode.Winner.PlayerData.TextColor : new Color(255, 223, 160, 255);
                    // Remove-then-add leaves exactly one OnResultsMessageBoxEvent subscription
                    // even if this box was hooked before.
                    resultsMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);
                    resultsMessageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);
                    // Stick navigation for the primary player's entries stays off until Update's
                    // results check turns it back on, and the timer for that check starts from 0
                    // here.
                    resultsMessageBox.MenuEntryList[mPrimaryPlayerIndex].mEnableSticks = false;
                    mResultsTimer = 0.0f;

                    // The unlock notice appears only while some campaign level is still locked,
                    // judged by LevelUnlocked being below the campaign level count.
                    if (mGameState.Campaign && mGameState.GameMode.mUnlockBonus && Game1.sInstance.ProfileManager.Data.LevelUnlocked < LevelDB.sInstance.CampaignLevels.Count)
                    {
                        resultsMessageBox.AddMessage("New Level Unlocked!");
                    }

                    // Only networked games with at least two gamers get a countdown, starting at
                    // 15 s; Draw rewrites this line with the live count on its first pass because
                    // mPreviousCountdownTimer is -1. Networked games with one gamer, and all local
                    // games, store 99.9, which Update never counts down, so those rounds wait for
                    // a menu choice.
                    if (!mGameState.IsLocal())
                    {
                        if (mGameState.NetworkSession.AllGamers.Count > 1)
                        {
                            resultsMessageBox.AddMessage("Round Starts in : 20");
                            mCountdownTimer = 15.0f;
                            mPreviousCountdownTimer = -1;
                            mGameState.SetState(GamerState.Results);
                        }
                        else
                        {
                            resultsMessageBox.AddMessage("Not Enough Players");
                            mCountdownTimer = 99.9f;
                            mPreviousCountdownTimer = 0;
                            mGameState.SetState(GamerState.Results);
                        }
                    }
                    else
                    {
                        mCountdownTimer = 99.9f;
                        mPreviousCountdownTimer = 0;
                        mGameState.SetState(GamerState.Results);
                    }
                }
            }
        }


        /// <summary>
        /// Left empty, because this screen's choices are handled in the message box event handlers
        /// instead.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {
        }

        protected override void OnCancel()
        {
        }

        /// <summary>
        /// Reads input for each player and updates the game
        /// state accordingly.
        /// </summary>
        public override void HandleInput(List<InputState> input)
        {
            // Null input also skips base.HandleInput.
            if (input == null)
            {
                return;
            }

            if (!IsExiting)
            {
                if (mGameState.World != null)
                {
                    // The pause box opens only on the primary player's pause press, and only when
                    // the game is not already paused, the box is not already on the screen stack
                    // and the round is not over. It pauses first, fills the briefing, then adds
                    // Continue (id 0), Restart (id 2, local games only) and Quit (id 1).
                    if (input[mPrimaryPlayerIndex].PauseGame && !mGameState.Paused && !ScreenManager.ScreenAdded(pauseMessageBox) && !mGameState.GameMode.mGameOver)
                    {
                        mGameState.Paused = true;
                        InitLevelMessageBox(pauseMessageBox, true);
                        pauseMessageBox.ClearMenuEntries();
                        // These two registrations bind to different OnPauseMessageBoxEvent
                        // overloads. EntrySelected gets the MessageBoxEventArgs version, which
                        // acts on the choice, and Cancelled gets the EventArgs version, which only
                        // resumes. Both overloads remove both registrations, so each showing of
                        // the box subscribes once.
                        pauseMessageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnPauseMessageBoxEvent);
                        pauseMessageBox.Cancelled += new EventHandler<EventArgs>(OnPauseMessageBoxEvent);
                        pauseMessageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);

                        if (mGameState.IsLocal())
                        {
                            pauseMessageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Restart"), mPrimaryPlayerIndex);
                            pauseMessageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                        }
                        else
                        {
                            pauseMessageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                        }

                        pauseMessageBox.UpdateSelectionScales();
                        ScreenManager.AddScreen(pauseMessageBox);
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
                    }

                    // Recomputed from scratch on every call, so ControllerDisconnected is true
                    // only while at least one local player's pad reports disconnected.
                    bool controllerDisconnected = false;

                    // loop through all players and handle input
                    for (int index = 0; index < input.Count; index++)
                    {
                        // input is walked by list position, and entries whose PlayerIndex matches
                        // no local player are skipped entirely.
                        InputState playerInput = input[index];
                        LocalPlayer player = mGameState.FindPlayerByPlayerIndex(playerInput.PlayerIndex);
                        if (player != null)
                        {
                            if (playerInput.CurrentGamePadState.IsConnected == false)
                            {
                                controllerDisconnected = true;
                            }
                            // Overview is a per-player toggle read by DrawPlayerViewport to choose
                            // between the normal view and the radar view.
                            if (playerInput.Overview)
                            {
                                player.mOverview = !player.mOverview;
                            }
                            // The input entry at mPrimaryPlayerIndex flips ShowNames. Any other
                            // player flips the one shared SecondaryShowNames setting, which
                            // DrawPlayerNames reads for every non-primary player.
                            if (playerInput.ShowNames)
                            {
                                if (index == mPrimaryPlayerIndex)
                                {
                                    Game1.sInstance.ProfileManager.Data.ShowNames = !Game1.sInstance.ProfileManager.Data.ShowNames;
                                }
                                else
                                {
                                    Game1.sInstance.ProfileManager.Data.SecondaryShowNames = !Game1.sInstance.ProfileManager.Data.SecondaryShowNames;
                                }
                            }
                        }
                    }

                    mGameState.ControllerDisconnected = controllerDisconnected;
                }
            }
            // Base input handling runs even while exiting or with no world.
            base.HandleInput(input);
        }


        /// <summary>
        /// Event handler for a selection in the pause menu.
        /// </summary>
        private void OnPauseMessageBoxEvent(object sender, MessageBoxEventArgs e)
        {
            // Pause box choices by entry id: 1 quits (storing the local rank first if the round is
            // still running), 0 resumes, 3 returns to the lobby, and any other id restarts the
            // current level. Every choice ends with the game unpaused.
            pauseMessageBox.Cancelled -= new EventHandler<EventArgs>(OnPauseMessageBoxEvent);
            pauseMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnPauseMessageBoxEvent);

            if (e.menuEntryId == 1)
            {
                if (!mGameOver)
                {
                    mGameState.GameMode.UpdateLocalPlayerRank();
                }
                ExitScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }
            else if (e.menuEntryId == 0)
            {
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
            }
            else if (e.menuEntryId == 3)
            {
                ExitToLobby();
            }
            else
            {
                // Restart follows the results box's restart path: clear mGameOver, reset the zoom,
                // recreate the same level and go back to Playing.
                mGameOver = false;
                foreach (LocalPlayer player in mGameState.GetLocalPlayers())
                {
                    player.mRenderer.mParams.mViewScale = 1.0f;
                }
                World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, false);
                mGameState.SetState(GamerState.Playing);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
            }

            mGameState.Paused = false;
        }


        /// <summary>
        /// Event handler for a selection in the quit confirmation box.
        /// </summary>
        private void OnConfirmQuitMessageBoxEvent(object sender, MessageBoxEventArgs e)
        {
            // Quit confirmation: id 0 leaves through ExitScreen, and id 1 after game over rebuilds
            // the results box with its current countdown. Any other id only unpauses and plays the
            // sound.
            mGameState.Paused = false;
            confirmQuitMessageBox.Cancelled -= new EventHandler<EventArgs>(OnConfirmQuitMessageBoxEvent);
            confirmQuitMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnConfirmQuitMessageBoxEvent);

            if (e.menuEntryId == 0)
            {
                ExitScreen();

                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }
            else if (e.menuEntryId == 1 && mGameOver)
            {
                resultsMessageBox = mGameState.CreateMessageBoxScreen(winnerString.ToString());
                resultsMessageBox.TransitionPosition = 1.0f;

                resultsMessageBox.ClearMenuEntries();
                UpdateResultsBox();

                resultsMessageBox.UpdateSelectionScales();
                resultsMessageBox.BackBufferAlpha = 0.25f;
                resultsMessageBox.BackgroundAlpha = 0.9f;
                resultsMessageBox.mMinSize.X = 260.0f;
                if (mGameState.IsTeamGame())
                {
                    resultsMessageBox.mMessageOffset = 0.0f;
                }
                else
                {
                    resultsMessageBox.mMessageOffset = mRenderer.SmallFont.LineSpacing / 2.0f;
                }
                resultsMessageBox.MessageColor = mGameState.GameMode.Winner != null ? mGameState.GameMode.Winner.PlayerData.TextColor : new Color(255, 223, 160, 255);
                resultsMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);
                resultsMessageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);

                if (mGameState.NetworkSession.AllGamers.Count > 1)
                {
                    // The countdown line resumes from the current timer rounded up; for example,
                    // 7.3 s shows "8". With one gamer left, the timer is parked at 99.9, so no
                    // restart happens.
                    int countdown = (int)Math.Ceiling(mCountdownTimer);
                    Util.CreateFree(textStr, "Round Starts in : ");
                    Util.AppendFree(textStr, countdown);
                    resultsMessageBox.AddMessage(textStr.ToString());
                }
                else
                {
                    resultsMessageBox.AddMessage("Not Enough Players");
                    mCountdownTimer = 99.9f;
                    mPreviousCountdownTimer = 0;
                }
            }

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
        }

        /// <summary>
        /// Unpauses the game once the campaign start box is answered. The handler is removed from
        /// the box that GetMessageBoxScreen returns. Both ids play the same sound.
        /// </summary>
        private void OnStartMessageBoxEvent(object sender, MessageBoxEventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnStartMessageBoxEvent);

            mGameState.Paused = false;

            if (e.menuEntryId == 0)
            {
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
            }
            else
            {
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
            }
        }


        /// <summary>
        /// Cancelled handler for the pause box: it drops both registrations and resumes without
        /// acting on any entry.
        /// </summary>
        private void OnPauseMessageBoxEvent(object sender, EventArgs e)
        {
            pauseMessageBox.Cancelled -= new EventHandler<EventArgs>(OnPauseMessageBoxEvent);
            pauseMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnPauseMessageBoxEvent);

            mGameState.Paused = false;

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
        }

        /// <summary>
        /// Cancelling the quit confirmation unpauses the game. If the round is over, it also
        /// rebuilds the results box with the same settings and countdown line as the
        /// MessageBoxEventArgs overload.
        /// </summary>
        private void OnConfirmQuitMessageBoxEvent(object sender, EventArgs e)
        {
            mGameState.Paused = false;
            confirmQuitMessageBox.Cancelled -= new EventHandler<EventArgs>(OnConfirmQuitMessageBoxEvent);
            confirmQuitMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnConfirmQuitMessageBoxEvent);

            if (mGameOver)
            {
                resultsMessageBox = mGameState.CreateMessageBoxScreen(winnerString.ToString());
                resultsMessageBox.TransitionPosition = 1.0f;

                resultsMessageBox.ClearMenuEntries();
                UpdateResultsBox();

                resultsMessageBox.UpdateSelectionScales();
                resultsMessageBox.BackBufferAlpha = 0.25f;
                resultsMessageBox.BackgroundAlpha = 0.9f;
                resultsMessageBox.mMinSize.X = 260.0f;
                if (mGameState.IsTeamGame())
                {
                    resultsMessageBox.mMessageOffset = 0.0f;
                }
                else
                {
                    resultsMessageBox.mMessageOffset = mRenderer.SmallFont.LineSpacing / 2.0f;
                }
                resultsMessageBox.MessageColor = mGameState.GameMode.Winner != null ? mGameState.GameMode.Winner.PlayerData.TextColor : new Color(255, 223, 160, 255);
                resultsMessageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);
                resultsMessageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);

                if (mGameState.NetworkSession.AllGamers.Count > 1)
                {
                    int countdown = (int)Math.Ceiling(mCountdownTimer);
                    Util.CreateFree(textStr, "Round Starts in : ");
                    Util.AppendFree(textStr, countdown);
                    resultsMessageBox.AddMessage(textStr.ToString());
                }
                else
                {
                    resultsMessageBox.AddMessage("Not Enough Players");
                    mCountdownTimer = 99.9f;
                    mPreviousCountdownTimer = 0;
                }
            }

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
        }

        /// <summary>
        /// Handler for the session-ended box's Quit entry. ExitScreen runs only if the screen is
        /// not already exiting, so its teardown is not repeated.
        /// </summary>
        private void OnEndedMessageBoxEvent(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnEndedMessageBoxEvent);

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);

            if (!IsExiting)
            {
                ExitScreen();
            }
        }

        /// <summary>
        /// Results box choices by id: 0 moves to the next level and queues the start box, 1 quits
        /// (asking first in networked games), 2 replays the same level, 3 does nothing and 4
        /// returns to the lobby. The handler removes itself first, so any rebuilt box must hook it
        /// again, as each build path does.
        /// </summary>
        private void OnResultsMessageBoxEvent(object sender, MessageBoxEventArgs e)
        {
            MessageBoxScreen messageBox = mGameState.GetMessageBoxScreen();
            messageBox.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnResultsMessageBoxEvent);

            switch (e.menuEntryId)
            {
                case 0:
                    mGameOver = false;
                    foreach (LocalPlayer player in mGameState.GetLocalPlayers())
                    {
                        player.mRenderer.mParams.mViewScale = 1.0f;
                    }
                    // Wrap example: with 10 campaign levels and LevelUnlocked at 3, level 3
                    // advances to 4. That exceeds 3, so play returns to level 0.
                    mGameState.Level = mGameState.Level + 1;
                    if (mGameState.Level > Game1.sInstance.ProfileManager.Data.LevelUnlocked || mGameState.Level == LevelDB.sInstance.CampaignLevels.Count)
                    {
                        mGameState.Level = 0;
                    }
                    World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, false);
                    mGameState.SetState(GamerState.Playing);
                    mShowStartMessage = true;
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                    break;
                case 1:
                    // Networked games push a confirmation box, adding it to the screen stack only
                    // if it is absent and hooking both its answer and cancel events. Local games
                    // exit straight away.
                    if (!mGameState.IsLocal())
                    {
                        mGameState.Paused = true;
                        confirmQuitMessageBox.EnterScreen("Are you sure you want to Quit?");
                        confirmQuitMessageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnConfirmQuitMessageBoxEvent);
                        confirmQuitMessageBox.Cancelled += new EventHandler<EventArgs>(OnConfirmQuitMessageBoxEvent);
                        confirmQuitMessageBox.UpdateSelectionScales();
                        if (!ScreenManager.ScreenAdded(confirmQuitMessageBox))
                        {
                            ScreenManager.AddScreen(confirmQuitMessageBox);
                        }

                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
                    }
                    else
                    {
                        ExitScreen();
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
                    }
                    break;
                case 2:
                    mGameOver = false;
                    foreach (LocalPlayer player in mGameState.GetLocalPlayers())
                    {
                        player.mRenderer.mParams.mViewScale = 1.0f;
                    }
                    World.CreateLevel(ref mGameState.mWorld, Game1.sInstance, mGameState.Level, World.WorldCreationType.Full, false);
                    mGameState.SetState(GamerState.Playing);
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
                    break;
                case 3:
                    break;
                case 4:
                    ExitToLobby();
                    break;
            }
        }

        /// <summary>
        /// Leaves the game and returns all players to the lobby.
        /// </summary>
        public void ExitToLobby()
        {
            // Returns to the lobby without closing the session. It closes the result and pause
            // boxes, unhooks this screen's session events and exits the world. It then calls
            // base.ExitScreen directly, which skips this class's override with its session
            // disposal and switch to the menu.
            mGameState.ControllerDisconnected = false;
            if (resultsMessageBox!=null)
            {
                resultsMessageBox.ExitScreen();
            }
            if (pauseMessageBox != null)
            {
                pauseMessageBox.ExitScreen();
            }
            mGameState.NetworkSession.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
            mGameState.NetworkSession.GameEnded -= new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
            mGameState.NetworkSession.GamerJoined -= new EventHandler<GamerJoinedEventArgs>(networkSession_GamerJoined);
            mGameState.NetworkSession.GamerLeft -= new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
            mGameState.NetworkSession.HostChanged -= new EventHandler<HostChangedEventArgs>(networkSession_HostChanged);
            mGameState.mWorld.Exit();
            base.ExitScreen();

            // The current level is stored in the session properties before EndGame. The lobby's
            // GamerJoined handler is attached exactly once by the remove-then-add pair.
            mGameState.NetworkSession.SessionProperties[(int)SessionProperty.Level] = mGameState.Level;
            mGameState.NetworkSession.GamerJoined -= new EventHandler<GamerJoinedEventArgs>(mGameState.mLobbyScreen.networkSession_GamerJoined);
            mGameState.NetworkSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(mGameState.mLobbyScreen.networkSession_GamerJoined);
            mGameState.NetworkSession.EndGame();

            // SetState returns the lobby screen. Its EnterScreen runs before its transition type
            // is set to slide in from the left.
            LobbyScreen lobby = mGameState.SetState(GamerState.Lobby) as LobbyScreen;
            lobby.EnterScreen();
            lobby.TransitionType = TransitionType.TransitionFromLeft;
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
        }

        /// <summary>
        /// Leaves the game, closes the session and returns to the menu.
        /// </summary>
        public override void ExitScreen()
        {
            // Full teardown back to the menu. It exits the world and disposes the network session,
            // then unhooks the session events only if a session object still exists afterwards.
            // The state switches to Menu before the sound manager is closed.
            mGameState.ControllerDisconnected = false;
            mGameState.mWorld.Exit();
            mGameState.DisposeNetworkSession(false);
            if (mGameState.NetworkSession != null)
            {
                mGameState.NetworkSession.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
                mGameState.NetworkSession.GamerJoined -= new EventHandler<GamerJoinedEventArgs>(networkSession_GamerJoined);
                mGameState.NetworkSession.GameEnded -= new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
                mGameState.NetworkSession.GamerLeft -= new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
                mGameState.NetworkSession.HostChanged -= new EventHandler<HostChangedEventArgs>(networkSession_HostChanged);
            }
            base.ExitScreen();
            mGameState.SetState(GamerState.Menu);
            SoundManager.sInstance.Close();
        }

        #endregion

        #region Draw

        /// <summary>
        /// Fades name labels in by 6 alpha steps per call and out by 8, clamped to 0 to 255, so a
        /// full fade takes 43 calls in and 32 calls out. Each living player's name is drawn at its
        /// actor, with half the text size plus 20 pixels down as the shadow-string offset. Other
        /// players with the invisibility power-up are skipped, and the local player's own name
        /// appears only when drawLocal is true.
        /// </summary>
        static private void DrawPlayerNames(LocalPlayer localPlayer, ViewportRenderer renderer, bool drawLocal)
        {
            bool showNames = false;
            // The primary player reads ShowNames, and every other local player reads the shared
            // SecondaryShowNames.
            if (Game1.sInstance.ProfileManager.IsPrimaryPlayerIndex(localPlayer.PlayerData.PlayerIndex))
            {
                showNames = Game1.sInstance.ProfileManager.Data.ShowNames;
            }
            else
            {
                showNames = Game1.sInstance.ProfileManager.Data.SecondaryShowNames;
            }
            if (showNames)
            {
                // mNamesAlpha is a byte, so the arithmetic is done in int and clamped before the
                // cast back; without the clamp, 253 + 6 would wrap.
                localPlayer.mNamesAlpha = (byte)Math.Min(localPlayer.mNamesAlpha + 6, 255);
            }
            else
            {
                localPlayer.mNamesAlpha = (byte)Math.Max(localPlayer.mNamesAlpha - 8, 0);
            }
            if (localPlayer.mNamesAlpha > 0)
            {
                Vector2 shadowOffset = new Vector2(0, 20);
                foreach (Player player in Game1.sInstance.GameState.GetPlayers())
                {
                    if (player != localPlayer || drawLocal)
                    {
                        if (player.Actor.Alive)
                        {
                            if (player == localPlayer || !((Character)player.Actor).HasPowerUp(PowerUpType.Invisibility))
                            {
                                shadowOffset = renderer.SmallFont.MeasureString(player.PlayerData.Name) / 2 + new Vector2(0,20);
                                Color c = player.PlayerData.TextColor;
                                // Multiplying the Color by alpha / 255 scales every channel,
                                // including alpha, so the label fades as a whole.
                                c *= localPlayer.mNamesAlpha / 255.0f;
                                renderer.DrawShadowStringNormalised(renderer.SmallFont, player.PlayerData.Name,
                                                    player.Actor.mPosition,
                                                    c, 1.0f, shadowOffset);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the viewport of a single local player.
        /// </summary>
        static void DrawPlayerViewport(object stateInfo)
        {
            // Runs once per local player through mDrawFunction. The camera follows the player's
            // actor, and zoom changes only while the actor is alive and play is not paused. It
            // then draws either the normal view with help overlays or the overview and radar view.
            // Last, it adds a dimmed reconnect notice if that player's pad is disconnected.
            LocalPlayer player = ((DrawState)stateInfo).player;
            GameTime gameTime = ((DrawState)stateInfo).gameTime;

            bool overview = player.mOverview;

            Actor actor = player.Actor;
            if (actor != null)
            {
                player.SetViewPos(actor.mPosition);
                if (actor.Alive && !Game1.sInstance.GameState.Paused)
                {
                    float viewZoom = 1.0f;
                    // Calc view scale.
                    float speedRatio = actor.mVelocity.Length() / actor.mMaxVelocity;
                    // The zoom target comes from the larger of the speed and facing ratios to max
                    // velocity. At rest it is 1.0, at half speed 1 - 0.375 = 0.625, and at full
                    // speed 0.25, which the floor raises to 0.5 (0.45 in split screen).
                    float facingRatio = actor.GetFacing().Length() / actor.mMaxVelocity;
                    float motionRatio = Math.Max(facingRatio, speedRatio);
                    viewZoom = 1.0f - 0.75f * motionRatio;

                    float prevZoom = player.mRenderer.mParams.mViewScale;
                    // Zooming out (target below the current scale) uses rate 1.0, and zooming back
                    // in uses 0.33, each multiplied by elapsed seconds. At 60 frames per second,
                    // each frame closes about 1.7% or 0.55% of the remaining gap.
                    float zoomRate = prevZoom < viewZoom ? 0.33f : 1.0f;
                    viewZoom = MathHelper.Lerp(prevZoom, viewZoom, zoomRate * (float)gameTime.ElapsedGameTime.TotalSeconds);
                    viewZoom = Math.Max(viewZoom, sMinViewScale);
                    player.mRenderer.mParams.mViewScale = viewZoom;
                }
                // mViewPos is set to the actor position every frame, even while dead or paused;
                // only the zoom is frozen then.
                player.mRenderer.mParams.mViewPos = actor.mPosition;

                if (Game1.sInstance.GameState.GetLocalPlayers().Count > 1)
                {
                    // In split screen, the view centre shifts in proportion to the viewport's X
                    // distance from 320, and more when zoomed out. Viewport X 0 at scale 0.5
                    // shifts by (0 - 320) / 0.5 * 0.1 = -64, and viewport X 640 shifts by +64.
                    player.mRenderer.mParams.mViewPos.X += (player.mRenderer.mParams.mViewport.X - 320) / player.mRenderer.mParams.mViewScale * 0.1f;
                }
            }

            if (!overview)
            {
                // The normal view takes two passes. The alpha-blended pass clears to black at the
                // screen's fade alpha and draws the world, then the names and mode HUD once the
                // world is initialised. The additive pass then draws the world's additive layer on
                // top.
                player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, player.PlayerData.PlayerIndex == PlayerIndex.One);
                // The fill alpha is 255 times the renderer alpha, truncated by the byte cast; for
                // example, 0.5 gives 127.
                player.mRenderer.FillBackBuffer(new Color(0, 0, 0, (int)((byte)(255.0f * player.mRenderer.mParams.mAlpha))));
                Game1.sInstance.GameState.World.Draw(gameTime, player.mRenderer, SpriteBlendMode.AlphaBlend);
                if (Game1.sInstance.GameState.World.Initialised)
                {
                    DrawPlayerNames(player, player.mRenderer, false);
                    Game1.sInstance.GameState.GameMode.Draw(gameTime, player.mRenderer, player);
                }
                player.mRenderer.EndDraw(gameTime, false, false);

                player.mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
                Game1.sInstance.GameState.World.Draw(gameTime, player.mRenderer, SpriteBlendMode.Additive);
                player.mRenderer.EndDraw(gameTime, true, false);

                // Help overlays for campaign levels 0 to 3, timed by the seconds elapsed in the
                // round (TimeLimit minus TimeRemaining).
                if (Game1.sInstance.GameState.Campaign && Game1.sInstance.GameState.Level < 4)
                {
                    // Vertical position is 282 minus a tenth of the viewport width; a 640-wide
                    // viewport gives 218.
                    float yOffset = 282 - (player.mRenderParams.mViewport.Width / 10.0f);
                    player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
                    float timer = Game1.sInstance.GameState.GameMode.TimeLimit - Game1.sInstance.GameState.GameMode.TimeRemaining;
                    float offset = 0;

                    // Players with no wins see the move hint (4 to 10 s), the shoot hint (12 to 18
                    // s) and the overview hint (20 to 26 s) first. Their mode hint is then pushed
                    // back by 24 s.
                    if (Game1.sInstance.ProfileManager.Data.mGamesWon == 0)
                    {
                        offset = 24;
                        if (timer > 4 && timer < 10)
                        {
                            // Each hint fades in over its first second and out over its last. At
                            // timer 4.5, alpha = min(0.5, 5.5, 1) = 0.5, and from 5 to 9 it is 1.
                            // A half-opacity black copy, offset by 2 pixels, is drawn underneath
                            // as a shadow.
                            float alpha = Math.Min(Math.Min(timer - 4, 10 - timer), 1);

                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpMoveTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpMoveTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpMoveTexture, pos, color);
                        }
                        else if (timer > 12 && timer < 18)
                        {
                            float alpha = Math.Min(Math.Min(timer - 12, 18 - timer), 1);

                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpShootTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpShootTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpShootTexture, pos, color);
                        }
                        else if (timer > 20 && timer < 26)
                        {
                            float alpha = Math.Min(Math.Min(timer - 20, 26 - timer), 1);

                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpOverviewTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpOverviewTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpOverviewTexture, pos, color);
                        }
                    }

                    // The mode hint is chosen by game mode type, with survivor art for every type
                    // not tested first. It shows from 4 to 10 s, or from 28 to 34 s for players
                    // without wins.
                    if (timer > 4 + offset && timer < 10 + offset)
                    {
                        float alpha = Math.Min(Math.Min(timer - (4 + offset), 10 + offset - timer), 1);
                        if (Game1.sInstance.GameState.GameMode is GameModeDeathmatch)
                        {
                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpDeathmatchTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpDeathmatchTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpDeathmatchTexture, pos, color);
                        }
                        else if (Game1.sInstance.GameState.GameMode is GameModeClusterMaster)
                        {
                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpClusterMasterTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpClusterMasterTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpClusterMasterTexture, pos, color);
                        }
                        else if (Game1.sInstance.GameState.GameMode is GameModeClusterMuster)
                        {
                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpMusterClusterTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpMusterClusterTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpMusterClusterTexture, pos, color);
                        }
                        else
                        {
                            Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpSurvivorTexture.Width) / 2.0f, yOffset);
                            Color color = new Color(255, 255, 255, 255) * alpha;
                            player.mRenderer.DrawFixed(mHelpSurvivorTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                            player.mRenderer.DrawFixed(mHelpSurvivorTexture, pos, color);
                        }
                    }
                    else if (Game1.sInstance.ProfileManager.Data.mGamesWon >= 1)
                    {
                        // Players with wins get a second hint from 12 to 18 s: the arrow for
                        // muster cluster, or the power-up hint only for exactly one win. offset is
                        // 0 on this path, because it is 24 only with zero wins.
                        if (Game1.sInstance.GameState.GameMode is GameModeClusterMuster)
                        {
                            if (timer > 12 + offset && timer < 18 + offset)
                            {
                                float alpha = Math.Min(Math.Min(timer - (12 + offset), 18 + offset - timer), 1);

                                Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpArrowTexture.Width) / 2.0f, yOffset);
                                Color color = new Color(255, 255, 255, 255) * alpha;
                                player.mRenderer.DrawFixed(mHelpArrowTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                                player.mRenderer.DrawFixed(mHelpArrowTexture, pos, color);
                            }
                        }
                        else if (Game1.sInstance.ProfileManager.Data.mGamesWon == 1)
                        {
                            if (timer > 12 + offset && timer < 18 + offset)
                            {
                                float alpha = Math.Min(Math.Min(timer - (12 + offset), 18 + offset - timer), 1);

                                Vector2 pos = new Vector2((player.mRenderParams.mViewport.Width - mHelpPowerupTexture.Width) / 2.0f, yOffset);
                                Color color = new Color(255, 255, 255, 255) * alpha;
                                player.mRenderer.DrawFixed(mHelpPowerupTexture, pos + new Vector2(2, 2), new Color(0, 0, 0, 128) * alpha);
                                player.mRenderer.DrawFixed(mHelpPowerupTexture, pos, color);
                            }
                        }
                    }
                    player.mRenderer.EndDraw(gameTime, false, false);
                }
            }

            // Overview mode draws the time on the main renderer, then the radar world, every name
            // including the player's own, and the mode's overview. It finishes with a 2-pixel
            // white border around the radar area, whose X is made relative to the player's
            // viewport.
            if (overview)
            {
                player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, player.PlayerData.PlayerIndex == PlayerIndex.One);
                if (Game1.sInstance.GameState.World.Initialised)
                {
                    Game1.sInstance.GameState.GameMode.DrawTime(player.mRenderer, player);
                }
                player.mRenderer.EndDraw(gameTime, false, false);

                Game1.sInstance.GameState.World.DrawRadar(gameTime, player.mRadarRenderer, true);
                player.mRadarRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                if (Game1.sInstance.GameState.World.Initialised)
                {
                    DrawPlayerNames(player, player.mRadarRenderer, true);
                }
                Game1.sInstance.GameState.GameMode.DrawOverview(gameTime, player.mRadarRenderer, player);
                player.mRadarRenderer.EndDraw(gameTime, false, false);
                player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, player.PlayerData.PlayerIndex == PlayerIndex.One);
                Rectangle scr = new Rectangle(player.mRadarRenderer.mParams.mViewport.X - player.mRenderer.mParams.mViewport.X,
                                              player.mRadarRenderer.mParams.mViewport.Y,
                                              player.mRadarRenderer.mParams.mViewport.Width,
                                              player.mRadarRenderer.mParams.mViewport.Height);
                player.mRenderer.DrawBorder(scr, 2, new Color(255, 255, 255, 255));
                player.mRenderer.EndDraw(gameTime, false, false);
            }
            // The pad is polled directly on each draw, so the reconnect notice appears and
            // disappears without input handling.
            GamePadState controller = GamePad.GetState(player.PlayerData.PlayerIndex);
            if (controller.IsConnected == false)
            {
                player.mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                player.mRenderer.FadeBackBufferToBlack(170);
                string deviceReconnect = "Please reconnect controller";
                Vector2 deviceReconnectPosition = new Vector2(player.mRenderParams.mViewport.Width,
                                                              player.mRenderParams.mViewport.Height) / 2;
                // Centring example: a 640 by 360 viewport with text measuring 300 by 40 gives (320
                // - 150, 180 - 20) = (170, 160).
                deviceReconnectPosition -= player.mRenderer.Font.MeasureString(deviceReconnect) / 2;
                Color deviceReconnectColor = new Color(255, 223, 160, 255) * 1.0f;
                player.mRenderer.DrawShadowString(player.mRenderer.Font, deviceReconnect,
                                                    deviceReconnectPosition, deviceReconnectColor,
                                                    1.0f, Vector2.Zero);
                player.mRenderer.EndDraw(gameTime, false, false);
            }
        }


        /// <summary>
        /// blacken = max(4a - 3, 0). It stays 0 until mGameOverAlpha reaches 0.75, 1.5 s into the
        /// fade, then climbs to 1 at alpha 1; at 0.875 it is 0.5. Each viewport's alpha is the
        /// screen transition alpha times (1 - blacken), and sound effects stay muted while blacken
        /// is positive.
        /// </summary>
        private void DrawPlayerViewports(GameTime gameTime)
        {
            // Split up the screen into a section for each player.
            int player_index = 0;
            // Fade the viewports to black as the game over overview appears.
            float blacken = Math.Max(mGameOverAlpha * 4.0f - 3.0f, 0.0f);
            SoundManager.sInstance.MuteSfxVolume(blacken > 0.0f);

            foreach (LocalPlayer player in mGameState.GetLocalPlayers())
            {
                // Both renderers are fitted to the screen transition before their alpha is set for
                // this frame.
                TransitionViewportRenderer(player.mRenderer, player.mRenderParams);
                TransitionViewportRenderer(player.mRadarRenderer, player.mRadarRenderParams);
                float alpha = (TransitionAlpha / 255.0f) * (1.0f - blacken);
                player.mRenderer.mParams.mAlpha = alpha;
                player.mRadarRenderer.mParams.mAlpha = alpha;

                // player_index counts local players in list order. It indexes mDrawStateInfo, so
                // there can be at most LocalPlayerLimit local players.
                mDrawStateInfo[player_index].gameTime = gameTime;
                mDrawStateInfo[player_index].player = player;
                mDrawFunction(mDrawStateInfo[player_index]);
                
            player_index++;
            }
        }



        /// <summary>
        /// Draws the gameplay screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // The world pre-draws only when a session exists and play is not paused. Viewports are
            // drawn while mGameOverAlpha is below 1 and the overview while it is above 0, so both
            // appear during the crossfade.
            float alpha = TransitionAlpha / 255.0f;
            mRenderer.mParams.mAlpha = alpha;

            if (mGameState.World != null)
            {
                if (mGameState.NetworkSession != null && !mGameState.Paused)
                {
                    mGameState.World.PreDraw(gameTime);
                }
                if (mGameOverAlpha < 1.0f)
                {
                    DrawPlayerViewports(gameTime);

                    if (mGameState.GetLocalPlayers().Count > 1)
                    {
                        mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                        mRenderer.DrawVertLine(new Vector2(640, 0), 720, Color.White);
                        mRenderer.EndDraw(gameTime, false, false);
                    }
                }
                if (mGameOverAlpha>0.0f)
                {
                    // The overview uses the same curve as blacken, so it fades in exactly as the
                    // viewports fade out; both are at 0.5 when mGameOverAlpha is 0.875.
                    float overViewAlpha = Math.Max(mGameOverAlpha * 4.0f - 3.0f, 0.0f);
                    mWorldRenderer.mParams.mAlpha = alpha *  overViewAlpha;
                    Game1.sInstance.GameState.World.DrawOverview(gameTime, mWorldRenderer, true);
                    mWorldRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                    Game1.sInstance.GameState.GameMode.DrawOverview(gameTime, mWorldRenderer, null);
                    // scr is taken from the overview viewport and then used for the border drawn
                    // on the main renderer at the overview's fade level.
                    Rectangle scr = new Rectangle(mWorldRenderParams.mViewport.X,
                                              mWorldRenderParams.mViewport.Y,
                                              mWorldRenderParams.mViewport.Width,
                                              mWorldRenderParams.mViewport.Height);
                    mWorldRenderer.EndDraw(gameTime, false, false);

                    mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                    mRenderer.DrawBorder(scr, 2, new Color(255, 255, 255, 255) * overViewAlpha);
                    mRenderer.EndDraw(gameTime, false, false);
                    if (mGameState.NetworkSession != null)
                    {
                        // The countdown text refreshes only in networked games with an active
                        // countdown, meaning the timer is in (-0.9, 30]. The beep plays once for
                        // each whole second from 5 down to 1, since the rounded value must change
                        // and stay positive; for example, 4.2 rounds up to 5.
                        if (mCountdownTimer <= 30.0f && mCountdownTimer > -0.9f)
                        {
                            if (resultsMessageBox != null)
                            {
                                if (!mGameState.IsLocal())
                                {
                                    int countdown = (int)Math.Ceiling(mCountdownTimer);
                                    if (countdown != mPreviousCountdownTimer && countdown > 0)
                                    {
                                        if (countdown <= 5)
                                        {
                                            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCountdown);
                                        }
                                        mPreviousCountdownTimer = countdown;
                                        Util.CreateFree(textStr, "Round Starts in : ");
                                        Util.AppendFree(textStr, countdown);
                                        // Replaces the results box message at index 1 with the
                                        // live count.
                                        resultsMessageBox.SetMessage(1, textStr.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Session related functions

        void networkSession_GameEnded(object sender, GameEndedEventArgs e)
        {
        }

        /// <summary>
        /// Handles only disconnection and removal by host. It shows a box with a single Quit entry
        /// (id 1), routes its selection to OnEndedMessageBoxEvent and disposes the session straight
        /// away. Any other end reason leaves the screen as it is.
        /// </summary>
        private void networkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            if (e.EndReason == NetworkSessionEndReason.Disconnected ||
                e.EndReason == NetworkSessionEndReason.RemovedByHost)
            {
                string messageBoxText = e.EndReason == NetworkSessionEndReason.Disconnected ?
                                        "Disconnected from Session" : "Removed by Host";
                MessageBoxScreen message = mGameState.CreateMessageBoxScreen(messageBoxText);
                message.TransitionPosition = 1.0f;
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                message.ClearMenuEntries();
                message.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                message.UpdateSelectionScales();
                message.MessageColor = new Color(255, 223, 160, 255);
                message.EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnEndedMessageBoxEvent);
                message.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnEndedMessageBoxEvent);

                mGameState.DisposeNetworkSession(false);
            }
        }

        void networkSession_GamerJoined(object sender, GamerJoinedEventArgs e)
        {
        }

        /// <summary>
        /// Every human player of the gamer who left becomes AI-controlled: it is flagged non-human,
        /// gets " (AI)" appended to its name, is added to the AI player list and has its character
        /// take that player's AI. The gamer's Tag is expected to hold a PlayerSet.
        /// </summary>
        void networkSession_GamerLeft(object sender, GamerLeftEventArgs e)
        {
            PlayerSet data = e.Gamer.Tag as PlayerSet;
            for (int index = 0; index < data.Players.Count; index++)
            {
                if (data.Players[index].Player != null)
                {
                    if (data.Players[index].Player.mIsHuman)
                    {
                        data.Players[index].Player.mIsHuman = false;
                        data.Players[index].Name = data.Players[index].Name + " (AI)";
                        mGameState.GetAIPlayers().Add(data.Players[index].Player);
                        ((Character)data.Players[index].Player.Actor).AI = data.Players[index].Player.AI;
                    }
                }
            }
            // After game over, if one gamer or none remains, the countdown message is cleared,
            // "Not Enough Players" is added and the timer is parked at 99.0. That is above the 30
            // s threshold, so the host's restart never fires.
            if (mGameOver)
            {
                MessageBoxScreen messageBox = mGameState.GetMessageBoxScreen();
                if ((mGameState.NetworkSession == null) || (mGameState.NetworkSession.AllGamers.Count <= 1))
                {
                    messageBox.ClearMessage(1);
                    resultsMessageBox.AddMessage("Not Enough Players");
                    mCountdownTimer = 99.0f; // just set to large number, otherwise someone may quit just after timer and then the next guy will restart ?
                    mPreviousCountdownTimer = 0;
                }
            }
        }

        /// <summary>
        /// Applies the same "Not Enough Players" handling, but only after game over and only on the
        /// machine that is now host.
        /// </summary>
        void networkSession_HostChanged(object sender, HostChangedEventArgs e)
        {
            if (mGameOver)
            {
                if (mGameState.IsHost())
                {
                    MessageBoxScreen messageBox = mGameState.GetMessageBoxScreen();
                    if ((mGameState.NetworkSession == null) || (mGameState.NetworkSession.AllGamers.Count <= 1))
                    {
                        messageBox.ClearMessage(1);
                        resultsMessageBox.AddMessage("Not Enough Players");
                        mCountdownTimer = 99.0f; // just set to large number, otherwise someone may quit just after timer and then the next guy will restart ?
                        mPreviousCountdownTimer = 0;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds the results menu entries to the box that GetMessageBoxScreen returns. Callers run
        /// it right after creating and clearing the results box and before UpdateSelectionScales.
        /// Clients get only Quit (id 1). Hosts get entries that depend on campaign and local play.
        /// </summary>
        private void UpdateResultsBox()
        {
            MessageBoxScreen messageBox = mGameState.GetMessageBoxScreen();

            if (mGameState.NetworkSession.IsHost == true)
            {
                if (mGameState.Campaign == false)
                {
                    // Local non-campaign host: Continue (0) when map cycling is on, otherwise
                    // Restart (2), then Quit. A networked non-campaign host gets only Quit,
                    // whatever the gamer count.
                    if (mGameState.IsLocal())
                    {
                        if (mGameState.CycleMap)
                        {
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);// continue to next level
                        }
                        else
                        {
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Restart"), mPrimaryPlayerIndex);// restart level
                        }
                        messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                    }
                    else
                    {
                        if (mGameState.NetworkSession.AllGamers.Count <= 1)
                        {
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                        }
                        else
                        {
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                        }
                    }
                }
                else
                {
                    // Before the last campaign level, a win or draw offers Continue and Restart. A
                    // loss repeats the level briefing and offers only Restart. Quit follows both
                    // cases.
                    if (mGameState.Level < LevelDB.sInstance.CampaignLevels.Count - 1)
                    {
                        if (mGameState.GameMode.mResult == GameMode.GameModeResult.LocalWin || mGameState.GameMode.mResult == GameMode.GameModeResult.LocalDraw)
                        {
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);//continue to next level
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Restart"), mPrimaryPlayerIndex);// restart level
                        }
                        else
                        {
                            InitLevelMessageBox(messageBox, false);
                            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Restart"), mPrimaryPlayerIndex);// restart level
                        }
                        messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                    }
                    else
                    {
                        // "Restart Campaign" uses id 0, the next-level choice. From the last
                        // level, OnResultsMessageBoxEvent's wrap turns count into 0, which
                        // restarts the campaign.
                        messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Restart Campaign"), mPrimaryPlayerIndex);// restart campaign
                        messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
                    }
                }
            }
            else // client
            {
                messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Quit"), mPrimaryPlayerIndex);
            }
        }

        #region Dispose

        /// <summary>
        /// The finalizer calls Dispose(false). Dispose() calls Dispose(true) and then suppresses
        /// finalization, so the finalizer does not run again for a disposed instance. Dispose(bool)
        /// has an empty body, so neither path releases anything here.
        /// </summary>
        ~GameplayScreen()
        {
            Dispose(false);
        }


        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Disposes the object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
