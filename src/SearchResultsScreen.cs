/*
 * Lists network sessions found by a matchmaking search as a table under a "New Game" entry, and
 * lets the primary player join one, start a new game, refresh the search or filter it by game
 * mode. A search or join starts with an asynchronous NetworkSession call whose IAsyncResult is
 * handed to a busy screen. When that finishes, SessionsFound rebuilds the rows through EnterScreen
 * and ProcessAvailableSessions, or LoadLobbyScreen moves on to the lobby. The pending IAsyncResult
 * and two flags record which operation is in flight, so ExitSessions can end it and detach its
 * callback. Failures open a message box whose handlers either leave this screen or run the search
 * again with the current filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace GameProject1
{
    /// <summary>
    /// The host/join screen shows the results from an available gamer search
    /// and allows players to select a session to join.
    /// </summary>
    public class SearchResultsScreen : MenuScreen
    {
        #region Fields

        /// <summary>
        /// Caps the whole primary menu list, not just the session rows. "New Game", the blank
        /// spacer and the header take three slots, and rows are added only while the count is below
        /// 23, so at most 20 sessions are listed.
        /// </summary>
        const int maximumSessions = 23;
        /// <summary>
        /// Used to switch screens, create the busy and message box screens, and hold the joined
        /// network session.
        /// </summary>
        GameState mGameState;

        /// <summary>
        /// Search type passed in by EnterScreen and reused by every refresh and by the new-game
        /// path; Update also exits when it is PlayerMatch or Ranked and nobody is on Live.
        /// </summary>
        NetworkSessionType sessionType;
        /// <summary>
        /// Latest search results. Null means there are no results yet, which Draw shows as
        /// "Searching..." and which keeps OnCancel from exiting. Each session row stores its index
        /// into this collection as its menu id.
        /// </summary>
        AvailableNetworkSessionCollection availableSessions;
        /// <summary>
        /// True from BeginJoin until LoadLobbyScreen or ExitSessions runs; tells ExitSessions that
        /// mIAsyncResult belongs to a join.
        /// </summary>
        bool mJoiningSessions = false;
        /// <summary>
        /// True from BeginFind until SessionsFound or ExitSessions runs; tells ExitSessions that
        /// mIAsyncResult belongs to a search.
        /// </summary>
        bool mFindingSessions = false;

        /// <summary>
        /// Indexed by the numeric game mode taken from session properties or from mFilter, so its
        /// order must match the GameModeEnum values; HasDisplayableProperties checks session
        /// indexes against its length.
        /// </summary>
        string[] GAME_MODE_STRINGS = new string[] { "Deathmatch", "Team Deathmatch", "Survivor", "Team Survivor", "Cluster Master", 
                                                    "Team Cluster Master", "Muster Cluster", "Team Muster Cluster" };
        /// <summary>
        /// Indexed by the session's AILevel property, which is looked up only when AIEnabled is 32
        /// or more.
        /// </summary>
        string[] AI_DIFFICULTY_STRINGS = new string[] { "Novice", "Easy", "Normal", "Hard", "Ultra" };
        /// <summary>
        /// Pixel width of each of the nine table columns in header order, shared by the header row
        /// and every session row.
        /// </summary>
        List<int> widths = new List<int>();
        /// <summary>
        /// Scratch buffer reused for the players label and the filter label. Capacity and maximum
        /// capacity are both 64, so appending past 64 characters throws.
        /// </summary>
        StringBuilder textStr = new StringBuilder(64, 64);
        /// <summary>
        /// Game mode that searches are filtered by, or -1 for any mode. EnterScreen resets it,
        /// SessionsFound restores it, and Draw shows it beside the help graphic.
        /// </summary>
        int mFilter = -1;
        Texture2D mUIHelpTexture;

        /// <summary>
        /// Result of the last BeginJoin or BeginFind. The busy screen waits on it, and ExitSessions
        /// ends it if the matching flag is still set.
        /// </summary>
        IAsyncResult mIAsyncResult;
        #endregion

        #region Initialization


        /// <summary>
        /// Constructor.
        /// </summary>
        public SearchResultsScreen(GameState gameState)
        {
            // Help graphic drawn at the bottom of the screen; Draw skips it when this is null.
            mUIHelpTexture = AnimationDB.AddTexture("Textures/UI/Search");

            // Nine widths matching, in order, Host, Map, Game Mode, Limit, Time, Players, AI
            // Players, C.M. and F.F.; together they add up to 1024 pixels.
            widths.Add(324);
            widths.Add(146);
            widths.Add(204);
            widths.Add(50);
            widths.Add(50);
            widths.Add(72);
            widths.Add(98);
            widths.Add(40);
            widths.Add(40);
            
            mGameState = gameState;
        }

        /// <summary>
        /// Resets the screen for a new set of results: it clears the filter and both in-flight
        /// flags, reads the primary player, stores the search type and results, and rebuilds the
        /// menu. SessionsFound calls this too, which is why it saves mFilter first. A null
        /// collection leaves only New Game and the spacer.
        /// </summary>
        public void EnterScreen(NetworkSessionType sessionType,
                                                AvailableNetworkSessionCollection availableSessions)
        {
            mFilter = -1;
            // Must be read before ProcessAvailableSessions, which adds entries to this player's
            // menu list.
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
            this.mJoiningSessions = false;
            this.mFindingSessions = false;
            this.mIAsyncResult = null;
            this.sessionType = sessionType;
            this.availableSessions = availableSessions;

            ProcessAvailableSessions();
            
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            TransitionType = TransitionType.TransitionFromRight;
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Responds to user input, changing the selected entry and accepting
        /// or cancelling the menu.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            // Really bad hack to make this menu screen work.
            bool isLive = false;
            // Leaves the screen when no gamer is signed in at all, or when this is a PlayerMatch
            // or Ranked search and none of the signed-in gamers is on Live. The IsExiting checks
            // stop ExitScreen and the back sound from repeating on later frames.
            if (SignedInGamer.SignedInGamers.Count > 0)
            {
                foreach (SignedInGamer g in SignedInGamer.SignedInGamers)
                {
                    if (g.IsSignedInToLive)
                    {
                        isLive = true;
                        break;
                    }
                }
                if (!isLive && (sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked)
                    && !IsExiting)
                {
                    TransitionType = TransitionType.TransitionFromRight;
                    ExitScreen();
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
                }
            }
            else if (!IsExiting)
            {
                TransitionType = TransitionType.TransitionFromRight;
                ExitScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }
            // The screen also exits as soon as another screen covers it.
            if (coveredByOtherScreen && !IsExiting)
            {
                ExitScreen();
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// The entry id decides the action. -1 is New Game, which moves to level select with this
        /// search type. An id of 0 or more is an index into availableSessions, and selecting it
        /// starts joining that session. The spacer (-2) and the header (-3) fall through and do
        /// nothing.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex playerIndex, InputState inputState)
        {
            if (entry.mId == -1)// new game
            {
                LevelSelectMenuScreen levelSelect = mGameState.SetState(GamerState.LevelSelect) as LevelSelectMenuScreen;
                levelSelect.EnterScreen(sessionType, false);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
                TransitionType = TransitionType.TransitionFromLeft;
            }
            else if (availableSessions != null && entry.mId >= 0 && entry.mId < availableSessions.Count)
            {
                // Releases any session the game state holds before joining another one.
                mGameState.DisposeNetworkSession(false);
                // We tried to join a session.
                try
                {
                    IAsyncResult result;
                    // Only the start of the join runs here; the busy screen waits on the result
                    // and then calls LoadLobbyScreen, which calls EndJoin.
                    result = NetworkSession.BeginJoin(availableSessions[entry.mId],
                                                            null, null);
                    this.mIAsyncResult = result;

                    this.mJoiningSessions = true;

                    NetworkBusyScreen busyScreen = mGameState.CreateBusyScreen("Joining the session...", result);
                    busyScreen.OperationCompleted += LoadLobbyScreen;
                }
                catch (NetworkException e)
                {
                    // Errors thrown while starting the join show a message box. Closing it by
                    // either selecting or cancelling runs RefreshFailedMessageBox, which searches
                    // again.
                    MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("Failed joining the session");
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                    messageBoxScreen.ClearMenuEntries();
                    messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                    messageBoxScreen.UpdateSelectionScales();
                    messageBoxScreen.EntrySelected += RefreshFailedMessageBox;
                    messageBoxScreen.Cancelled += RefreshFailedMessageBox;

                    Console.WriteLine("Failed to join session:  " + e.Message);
                }
                catch (GamerPrivilegeException e)
                {
                    // This sample uses the LIVE session matching service, which requires 
                    // appropriate privileges. The guest account player 2 does not have
                    // these privileges.
                    MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("You do not have permission to join a session");
                    // Same handling as a network failure, with a different message and log text.
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                    messageBoxScreen.ClearMenuEntries();
                    messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                    messageBoxScreen.UpdateSelectionScales();
                    messageBoxScreen.EntrySelected += RefreshFailedMessageBox;
                    messageBoxScreen.Cancelled += RefreshFailedMessageBox;

                    Console.WriteLine("Insufficient privilege to join session:  " +
                                    e.Message);
                }
            }
        }

        /// <summary>
        /// Starts matchmaking to look for available sessions of the specified type.
        /// </summary>
        void FindSession(int gameMode)
        {
            // A gameMode of -1 leaves the GameMode property unset, so sessions of any mode match;
            // any other value must equal the session's GameMode. Only the primary player's gamer
            // is passed as the local gamer.
            try
            {
                NetworkSessionProperties networkSessionProperties = new NetworkSessionProperties();
                if (gameMode != -1)
                {
                    networkSessionProperties[(int)SessionProperty.GameMode] = gameMode;
                }
                List<SignedInGamer> gamers = new List<SignedInGamer>(1);
                // The primary player index is cast to PlayerIndex to pick that slot's signed-in
                // gamer.
                gamers.Add(Gamer.SignedInGamers[(PlayerIndex)mPrimaryPlayerIndex]);
                IAsyncResult result =
                    NetworkSession.BeginFind(sessionType, 
                                            gamers,
                                            networkSessionProperties,
                                            null, null);
                this.mIAsyncResult = result;
                this.mFindingSessions = true;
                // SessionsFound runs when the busy screen reports that the search is complete.
                NetworkBusyScreen busyScreen = mGameState.CreateBusyScreen("Searching for available sessions...", result);
                busyScreen.OperationCompleted += SessionsFound;
            }
            catch (NetworkException e)
            {
                // A search that fails to start opens a box whose handlers leave this screen rather
                // than retry.
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("Failed searching for sessions");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += FailedMessageBox;
                messageBoxScreen.Cancelled += FailedMessageBox;

                Console.WriteLine("Failed to search for session:  " +
                                e.Message);
            }
            catch (GamerPrivilegeException e)
            {
                // This sample uses the LIVE session matching service, which requires 
                // appropriate privileges. The guest account player 2 does not have
                // these privileges.
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("You do not have permission to search for a session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += FailedMessageBox;
                messageBoxScreen.Cancelled += FailedMessageBox;

                Console.WriteLine("Insufficient privilege to search for session:  " +
                                e.Message);
            }
        }

        /// <summary>
        /// Called when the search for sessions matching our requirements completes
        /// </summary>
        internal void SessionsFound(object sender, OperationCompletedEventArgs e)
        {
            // Clears the flag and detaches itself first, so ExitSessions will not end the same
            // result a second time and the busy screen cannot call back again.
            this.mFindingSessions = false;
            mGameState.GetBusyScreen().OperationCompleted -= SessionsFound;
            try
            {
                AvailableNetworkSessionCollection availableSessions;
                // EndFind rethrows the search's NetworkException or GamerPrivilegeException here,
                // and both are handled below.
                availableSessions = NetworkSession.EndFind(e.AsyncResult);
                // EnterScreen resets mFilter to -1, so the chosen filter is saved and put back.
                // Without this, the help label would show "Any" after a filtered refresh and the
                // next refresh would drop the filter.
                int savedFilter = mFilter;
                this.EnterScreen(sessionType, availableSessions);
                mFilter = savedFilter;
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
            }
            catch (NetworkException exception)
            {
                // A failed search leaves this screen once the box is closed.
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("Failed searching for sessions");
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += FailedMessageBox;
                messageBoxScreen.Cancelled += FailedMessageBox;

                Console.WriteLine("Failed to search for sessions:  " + exception.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }
            catch (GamerPrivilegeException exception)
            {
                // This sample uses the LIVE session matching service, which requires 
                // appropriate privileges. The guest account player 2 does not have
                // these privileges.
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("You do not have permission to search for a session");
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += FailedMessageBox;
                messageBoxScreen.Cancelled += FailedMessageBox;

                Console.WriteLine("Insufficient privilege to search for session:  " +
                                exception.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }
        }
        /// <summary>
        /// The base menu handles navigation, selection and cancel; this adds the refresh and filter
        /// buttons, read for the primary player only.
        /// </summary>
        public override void HandleInput(List<InputState> input)
        {
            base.HandleInput(input);

            // Returns before indexing the list when there is no input.
            if (input == null)
                return;
            // Refresh repeats the search with the current filter.
            if (input[mPrimaryPlayerIndex].MenuSearchRefresh)
            {
                // Kick off a matchmaking query to look for available sessions of the specified type.
                FindSession(mFilter);
            }
            if (input[mPrimaryPlayerIndex].MenuSearchFilter)
            {
                // Filter entry ids are the GameModeEnum values plus -1 for "Any"; the chosen id
                // goes straight to FindSession through OnFilterMessageBoxEvent.
                MessageBoxScreen selectFilterGameType = mGameState.CreateMessageBoxScreen("Select Game Mode");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
                selectFilterGameType.ClearMenuEntries();
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, -1, "Any"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.DeathMatch, "Deathmatch"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.Survivor, "Survivor"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.ClusterMaster, "Cluster Master"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.ClusterMuster, "Muster Cluster"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.TeamDeathMatch, "Team Deathmatch"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.TeamSurvivor, "Team Survivor"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.TeamClusterMaster, "Team Cluster Master"), mPrimaryPlayerIndex);
                selectFilterGameType.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)GameModeEnum.TeamClusterMuster, "Team Muster Cluster"), mPrimaryPlayerIndex);
                selectFilterGameType.UpdateSelectionScales();
                // Removing each handler before adding it keeps it attached only once if the same
                // message box instance is returned again.
                selectFilterGameType.EntrySelected -= OnFilterMessageBoxEvent;
                selectFilterGameType.EntrySelected += OnFilterMessageBoxEvent;
                selectFilterGameType.Cancelled -= OnCancelFilterMessageBoxEvent;
                selectFilterGameType.Cancelled += OnCancelFilterMessageBoxEvent;
            }
        }

        /// <summary>
        /// Detaches both filter handlers from the current message box before searching, so a later
        /// box does not call back into the filter logic. The selected id becomes the filter even
        /// before the search succeeds.
        /// </summary>
        void OnFilterMessageBoxEvent(object sender, MessageBoxEventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= OnFilterMessageBoxEvent;
            mGameState.GetMessageBoxScreen().Cancelled -= OnCancelFilterMessageBoxEvent;
            mFilter = e.menuEntryId;
            // Kick off a matchmaking query to look for available sessions of the specified type.
            FindSession(e.menuEntryId);
        }

        /// <summary>
        /// Cancelling only detaches the handlers; the filter and the listed sessions stay as they
        /// were.
        /// </summary>
        void OnCancelFilterMessageBoxEvent(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= OnFilterMessageBoxEvent;
            mGameState.GetMessageBoxScreen().Cancelled -= OnCancelFilterMessageBoxEvent;
        }
        /// <summary>
        /// Back exits only when results are present. While availableSessions is null the screen
        /// stays, although the back sound still plays.
        /// </summary>
        protected override void OnCancel()
        {
            if (availableSessions != null)
            {
                TransitionType = TransitionType.TransitionFromRight;
                ExitScreen();
            }
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
        }

        #endregion

        #region Draw

        /// <summary>
        /// Draws either the session menu or a "Searching..." label, then the help graphic with the
        /// current filter name beside it.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            TransitionViewportRenderer(mRenderer, mRenderParams);

            string searchingText;
            // The label is empty once results exist, and an empty label selects the menu branch
            // below.
            if (availableSessions == null)
            {
                searchingText = "Searching...";
            }
            else
            {
                searchingText = string.Empty;
            }

            if (string.IsNullOrEmpty(searchingText))
            {
                // Menu lists are centred at half the width and 47.5 percent of the viewport
                // height; on a 1280 by 720 viewport that is (640, 342).
                Vector2 position = new Vector2(mRenderParams.mViewport.Width * 0.5f, mRenderParams.mViewport.Height* 0.475f);
                TransitionPoint(ref position);
                mRenderer.mParams.mAlpha = TransitionAlpha / 255f;
                // Drawing takes two passes: an additive pass for the selection highlight, then an
                // alpha-blended pass for the entry text.
                mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
                bool selectionUpdated = false;
                foreach (MenuEntries entries in MenuEntryList)
                {
                    entries.UpdatePosFromCenter(position);
                    // Only the first list whose selection effect updates drives the particles and
                    // draws its highlight; later lists are positioned but get no highlight that
                    // frame.
                    if (!selectionUpdated)
                    {
                        if (entries.UpdateSelectionEffect(gameTime, ref mEffectRenderStart, ref mEffectRenderEnd))
                        {
                            selectionUpdated = true;
                            UpdateParticleManager(gameTime);
                            if(entries.SelectedEntry != null)
                                entries.SelectedEntry.DrawSelection(mRenderer, mEffectRenderStart, mEffectRenderEnd);
                        }
                    }
                }
                mRenderer.EndDraw(gameTime, true, false);
                mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                foreach (MenuEntries entries in MenuEntryList)
                {
                    entries.Draw(gameTime, IsActive);
                }
                mRenderer.EndDraw(gameTime, false, false);
            }
            else
            {
                // The label is placed at 10 percent of the height and centred by moving left half
                // its measured width; the origin lifts it by half a line.
                Vector2 searchingPosition = new Vector2(mRenderParams.mViewport.Width * 0.5f, mRenderParams.mViewport.Height * 0.1f);
                Vector2 searchingOrigin = new Vector2(0, mRenderer.Font.LineSpacing / 2);
                Vector2 searchingTextSize = mRenderer.Font.MeasureString(searchingText);
                searchingPosition.X -= searchingTextSize.X / 2;

                TransitionPoint(ref searchingPosition);
                mRenderer.mParams.mAlpha = TransitionAlpha / 255f;
                mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
                mRenderer.DrawShadowString(searchingText, searchingPosition,
                    Color.White, 1f, searchingOrigin);
                mRenderer.EndDraw(gameTime, false, false);
            }

            if (mUIHelpTexture != null)
            {
                // The graphic is centred on x = 640 with its bottom edge at y = 648, using fixed
                // numbers rather than the viewport size; a 200 by 40 texture lands at (540, 608).
                Vector2 position = new Vector2(640 - mUIHelpTexture.Width / 2, 648 - mUIHelpTexture.Height);
                TransitionPoint(ref position);
                mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
                // A drop shadow: the same texture two pixels down and right in half-transparent
                // black, drawn before the texture itself.
                mRenderer.DrawFixed(mUIHelpTexture, position + new Vector2(2, 2), new Color(0, 0, 0, 128/*a = 128*/), 1f);
                mRenderer.DrawFixed(mUIHelpTexture, position, Color.White, 1f);
                // Builds "(Any)" or a name such as "(Deathmatch)" in the reused buffer; mFilter
                // must be -1 or an index into GAME_MODE_STRINGS.
                Util.CreateFree(textStr, "(");
                if (mFilter == -1)
                {
                    textStr.Append("Any");
                }
                else
                {
                    textStr.Append(GAME_MODE_STRINGS[mFilter]);
                }
                textStr.Append(")");
                // The filter label sits 8 pixels right of the graphic and 4 pixels lower.
                position.X += 8 + mUIHelpTexture.Width;
                position.Y += 4;
                mRenderer.DrawShadowString(mRenderer.SmallFont, textStr, position,
                    new Color(170, 170, 170, 255), 1f, Vector2.Zero);
                mRenderer.EndDraw(gameTime, false, false);
            }
        }
        #endregion

        #region Process AvailableSessions
        /// <summary>
        /// Rebuilds the primary menu. It adds New Game (id -1), a disabled blank spacer (id -2),
        /// then a disabled header (id -3) and one column row per qualifying session, whose id is
        /// its index in availableSessions. Skipped sessions leave gaps in those ids, which is why
        /// OnSelectEntry uses the id rather than the row position.
        /// </summary>
        public void ProcessAvailableSessions()
        {
            ClearMenuEntries();
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, -1, "New Game"));
            MenuEntry emptyEntry = new MenuEntry(mRenderer.SmallFont, -2, "");
            emptyEntry.mEnabled = false;
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(emptyEntry);

            bool headerAdded = false;
            if (availableSessions != null)
            {
                for (int i = 0; i < availableSessions.Count; i++)
                {
                    AvailableNetworkSession availableSession = availableSessions[i];
                    // A session is listed only if it has an open public slot, the list is still
                    // under maximumSessions, and its properties pass HasDisplayableProperties,
                    // which keeps the lookups below in range.
                    if (availableSession.OpenPublicGamerSlots > 0
                        && MenuEntryList[mPrimaryPlayerIndex].Count < maximumSessions
                        && HasDisplayableProperties(availableSession.SessionProperties))
                    {
                        NetworkSessionProperties props = availableSession.SessionProperties;
                        // The header is added just before the first listed session, so an empty or
                        // fully filtered result shows no header.
                        if (!headerAdded)
                        {
                            List<string> columnTitles = new List<string>();
                            columnTitles.Add("Host");
                            columnTitles.Add("Map");
                            columnTitles.Add("Game Mode");
                            columnTitles.Add("Limit");
                            columnTitles.Add("Time");
                            columnTitles.Add("Players");
                            columnTitles.Add("AI Players");
                            columnTitles.Add("C.M.");
                            columnTitles.Add("F.F.");
                            MenuEntryColumns entry = new MenuEntryColumns(mRenderer.SmallFont, -3);
                            entry.ColumnWidths = widths;
                            entry.Text = columnTitles;
                            entry.mSelectable = false;
                            entry.mEnabled = false;
                            MenuEntryList[mPrimaryPlayerIndex].AddEntry(entry);
                            headerAdded = true;
                        }
                        List<string> names = new List<string>();
                        names.Add(availableSession.HostGamertag);
                        // Level and GameMode are cast from nullable ints; HasDisplayableProperties
                        // has already confirmed that both are set and in range.
                        names.Add(LevelDB.sInstance.Levels[(int)props[(int)SessionProperty.Level]].Name);
                        names.Add(GAME_MODE_STRINGS[(int)props[(int)SessionProperty.GameMode]]);
                        // Limit and TimeLimit are not checked, and an unset value formats as an
                        // empty string.
                        names.Add(props[(int)SessionProperty.Limit].ToString());
                        names.Add(props[(int)SessionProperty.TimeLimit].ToString());
                        // The left number of the Players column is AIEnabled modulo 32, and the
                        // right number is twice the current gamers plus open public slots.
                        // AIEnabled 37 with 3 gamers and 1 open slot gives "5/8".
                        int gamerCount = (int)props[(int)SessionProperty.AIEnabled] % 32;
                        Util.CreateFree(textStr, gamerCount);
                        textStr.Append('/');
                        Util.AppendFree(textStr, (availableSession.CurrentGamerCount + availableSession.OpenPublicGamerSlots)*2);
                        names.Add(textStr.ToString());
                        // An AIEnabled value of 32 or more turns on the AI column, which shows the
                        // AILevel name; anything lower shows "Off".
                        if(props[(int)SessionProperty.AIEnabled] >= 32)
                            names.Add(AI_DIFFICULTY_STRINGS[(int)props[(int)SessionProperty.AILevel]]);
                        else
                            names.Add("Off");
                        // FriendlyFire is read as two flags: 2 or more turns on C.M. and an odd
                        // value turns on F.F., so 3 shows both "On". An unset value shows both
                        // "Off" because comparisons with a null int? are false.
                        names.Add(props[(int)SessionProperty.FriendlyFire] >= 2 ? "On" : "Off");
                        names.Add((props[(int)SessionProperty.FriendlyFire] % 2) == 1 ? "On" : "Off");
                        MenuEntryColumns sessionEntry = new MenuEntryColumns(mRenderer.SmallFont, i);
                        sessionEntry.ColumnWidths = widths;
                        sessionEntry.Text = names;
                        MenuEntryList[mPrimaryPlayerIndex].AddEntry(sessionEntry);
                    }
                }
                // With at least one session row (more than three entries), selection starts on the
                // first session instead of New Game.
                if (MenuEntryList[mPrimaryPlayerIndex].Count > 3)
                {
                    MenuEntryList[mPrimaryPlayerIndex].mSelectedEntryIndex = 3;
                }
            }
            UpdateSelectionScales();
        }
        /// <summary>
        /// Refreshes rows already built without rebuilding the menu. It treats every entry from
        /// index 3 on as a session row, so it relies on the New Game, spacer and header layout and
        /// on availableSessions still holding the indexes the rows were built from.
        /// </summary>
        public void UpdateAvailableSessions()
        {
            for (int i = 3; i < MenuEntryList[mPrimaryPlayerIndex].Count; ++i)
            {
                MenuEntryColumns sessionEntry = (MenuEntryColumns)MenuEntryList[mPrimaryPlayerIndex][i];
                AvailableNetworkSession session = availableSessions[sessionEntry.mId];
                NetworkSessionProperties props = session.SessionProperties;
                // Re-enables every row, including any that were disabled before.
                sessionEntry.mEnabled = true;
                sessionEntry.mSelectable = true;
                // Column 1 (Map) is rewritten only when the level index is valid; otherwise the
                // old name stays.
                if (IsIndexInRange(props[(int)SessionProperty.Level], LevelDB.sInstance.Levels.Count()))
                    sessionEntry.Text[1] = LevelDB.sInstance.Levels[(int)props[(int)SessionProperty.Level]].Name;
                // Column 5 (Players) becomes current gamers over current plus open public slots,
                // so 3 gamers and 1 open slot give "3/4".
                Util.CreateFree(textStr, session.CurrentGamerCount);
                textStr.Append('/');
                Util.AppendFree(textStr, session.CurrentGamerCount + session.OpenPublicGamerSlots);
                sessionEntry.Text[5] = textStr.ToString();
                MenuEntryList[mPrimaryPlayerIndex].UpdateSelection();
            }
        }

        /// <summary>
        /// True only for a set value in the range [0, count); an unset or negative value is out of
        /// range, and 5 with a count of 5 gives false.
        /// </summary>
        private static bool IsIndexInRange(int? value, int count)
        {
            return value.HasValue && value.Value >= 0 && value.Value < count;
        }

        /// <summary>
        /// Requires Level and GameMode to be valid indexes into the level list and
        /// GAME_MODE_STRINGS, and AIEnabled to be set. AILevel is checked only when AIEnabled is 32
        /// or more, because only then is it looked up.
        /// </summary>
        private bool HasDisplayableProperties(NetworkSessionProperties props)
        {
            int? aiEnabledProperty = props[(int)SessionProperty.AIEnabled];
            return IsIndexInRange(props[(int)SessionProperty.Level], LevelDB.sInstance.Levels.Count())
                && IsIndexInRange(props[(int)SessionProperty.GameMode], GAME_MODE_STRINGS.Length)
                && aiEnabledProperty.HasValue
                && (aiEnabledProperty.Value < 32 || IsIndexInRange(props[(int)SessionProperty.AILevel], AI_DIFFICULTY_STRINGS.Length));
        }
        #endregion

        /// <summary>
        /// Completion handler for the join started in OnSelectEntry. It clears the join flag,
        /// detaches itself, then calls EndJoin, which rethrows any failure. On failure a message
        /// box leads to a new search; on success the session goes to the game state, campaign is
        /// turned off and the lobby screen is entered.
        /// </summary>
        void LoadLobbyScreen(object sender, OperationCompletedEventArgs e)
        {
            this.mJoiningSessions = false;
            mGameState.GetBusyScreen().OperationCompleted -= LoadLobbyScreen;
            // Stays null when EndJoin throws, which skips the lobby step below.
            NetworkSession networkSession = null;
            try
            {
                networkSession = NetworkSession.EndJoin(e.AsyncResult);
            }
            catch (NetworkException exception)
            {
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("Failed joining session");
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += RefreshFailedMessageBox;
                messageBoxScreen.Cancelled += RefreshFailedMessageBox;

                Console.WriteLine("Failed joining session:  " +
                                exception.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }
            catch (GamerPrivilegeException exception)
            {
                // This sample uses the LIVE session matching service, which requires 
                // appropriate privileges. The guest account player 2 does not have
                // these privileges.
                MessageBoxScreen messageBoxScreen = mGameState.CreateMessageBoxScreen("You do not have permission to join a session");
                messageBoxScreen.ClearMenuEntries();
                messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
                messageBoxScreen.UpdateSelectionScales();
                messageBoxScreen.EntrySelected += RefreshFailedMessageBox;
                messageBoxScreen.Cancelled += RefreshFailedMessageBox;

                Console.WriteLine("Insufficient privilege to join session:  " +
                                exception.Message);
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
            }

            if (networkSession != null)
            {
                mGameState.NetworkSession = networkSession;
                mGameState.Campaign = false;
                LobbyScreen lobbyScreen = mGameState.SetState(GamerState.Lobby) as LobbyScreen;
                lobbyScreen.EnterScreen();
                TransitionType = TransitionType.TransitionFromLeft;
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
            }
        }

        /// <summary>
        /// Exits any in-progress session-searching operations. This must be called
        /// before the network session is disposed.
        /// </summary>
        public void ExitSessions()
        {
            // If we are in the process of joining a session, kill it dead.
            if (this.mJoiningSessions)
            {
                // The flag and callback are cleared before EndJoin, so LoadLobbyScreen cannot run
                // for this join. EndJoin waits for the join to finish, and the session it returns
                // is disposed at once.
                this.mJoiningSessions = false;
                mGameState.GetBusyScreen().OperationCompleted -= LoadLobbyScreen;
                try
                {
                    NetworkSession.EndJoin(this.mIAsyncResult).Dispose();
                }
                catch (NetworkException exception)
                {
                    Console.WriteLine("Failed joining session:  " + exception.Message);
                }
                catch (GamerPrivilegeException exception)
                {
                    Console.WriteLine("Insufficient privilege to join session:  " +
                                    exception.Message);
                }
                catch (System.Exception exception)
                {
                    Console.WriteLine("Failed joining session:  " + exception.Message);
                }
            }
            if (this.mFindingSessions)
            {
                // A pending search is ended the same way, and its results are discarded.
                this.mFindingSessions = false;
                mGameState.GetBusyScreen().OperationCompleted -= SessionsFound;
                try
                {
                    NetworkSession.EndFind(this.mIAsyncResult);
                }
                catch (NetworkException exception)
                {
                    Console.WriteLine("Failed searching for sessions:  " +
                                    exception.Message);
                }
                catch (GamerPrivilegeException exception)
                {
                    Console.WriteLine("Insufficient privilege to search for sessions:  " +
                                    exception.Message);
                }
                catch (System.Exception exception)
                {
                    Console.WriteLine("Failed searching for sessions:  " +
                                    exception.Message);
                }
            }
        }
        /// <summary>
        /// Handler for failed searches: detaches itself from the current message box and leaves
        /// this screen with the back sound.
        /// </summary>
        private void FailedMessageBox(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= FailedMessageBox;
            mGameState.GetMessageBoxScreen().Cancelled -= FailedMessageBox;
            TransitionType = TransitionType.TransitionFromRight;
            ExitScreen();
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
        }
        /// <summary>
        /// Handler for failed joins: detaches itself and searches again with the current filter, so
        /// the list is refreshed instead of the screen closing.
        /// </summary>
        private void RefreshFailedMessageBox(object sender, EventArgs e)
        {
            mGameState.GetMessageBoxScreen().EntrySelected -= RefreshFailedMessageBox;
            mGameState.GetMessageBoxScreen().Cancelled -= RefreshFailedMessageBox;
            FindSession(mFilter);
        }

        public override void ExitScreen()
        {
            base.ExitScreen();
        }
    }
}
