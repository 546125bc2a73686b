using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace GameProject1.Tests
{
    // Sessions (create, search, join, invites), the profile's Save.sav, the trial check behind them, and the second
    // local player. Tests that need the full game switch trial off for themselves only and sign the profile in again
    // as a trial player at the end.
    [Collection("Game")]
    public class SessionTests
    {
        /// <summary>
        /// One game instance is shared by every test in the "Game" collection, so each test must
        /// leave the profile signed in as a trial player for the next one.
        /// </summary>
        GameHost host = GameHost.Instance;

        bool Active(GameScreen screen)
        {
            // A screen counts only while the screen manager still holds it and it has finished
            // transitioning on. Checking either condition alone would accept a removed screen or
            // one still fading in.
            return host.Game.mScreenManager.ScreenAdded(screen) && screen.ScreenState == ScreenState.Active;
        }

        // The text of the message box on screen, or null (read on the game thread).
        string Message()
        {
            MessageBoxScreen box = host.State.GetMessageBoxScreen();
            // The box keeps its lines in a private field, so renaming "message" breaks this lookup
            // at run time, not at compile time.
            FieldInfo message = typeof(MessageBoxScreen).GetField("message", BindingFlags.NonPublic | BindingFlags.Instance);
            // Multi-line messages come back as one string with the lines joined by single spaces.
            return Active(box) ? string.Join(" ", (List<string>)message.GetValue(box)) : null;
        }

        List<string> Entries(MenuScreen screen, int index)
        {
            // Column entries count by their first column, which holds the gamertag or "New Game".
            // Reading on the game thread avoids racing the menu while it rebuilds the list.
            return host.Get(() => screen.MenuEntryList[index].Select(e => e is MenuEntryColumns ? ((MenuEntryColumns)e).Text[0] : e.Text).ToList());
        }

        // Selects the entry with this id in the primary player's menu and presses A on pad One.
        void Choose(MenuScreen screen, int id)
        {
            // The selection is set only once the screen is active, so the A press that follows
            // lands on this screen and not on the one it replaced.
            host.WaitFor(() => Active(screen), 10);
            host.Run(() =>
            {
                MenuEntries entries = screen.MenuEntryList[screen.mPrimaryPlayerIndex];
                entries.mSelectedEntryIndex = entries.IndexOf(entries.GetEntryFromId(id));
            });
            host.Press(PlayerIndex.One, GameHost.ButtonA);
        }

        // Signs the profile out to the title and in again with trial mode on or off: with the full game the profile
        // picks its storage device and loads Save.sav. Back in the trial, the profile manager's memory of the trial
        // it started in is put back too (a bought game never goes back to the trial).
        void SignInAgain(bool trial)
        {
            host.Run(() =>
            {
                // The trial flag is set before the profile is cleared, so the reload that follows
                // already sees the new mode.
                Guide.IsTrialMode = trial;
                host.Game.ProfileManager.mClearProfile = true;
                if (trial)
                {
                    // The profile manager keeps its own copy of the trial state. Without this
                    // reset, a profile that once ran as the full game would stay unlocked.
                    typeof(ProfileManager).GetField("mIsTrialMode", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Game.ProfileManager, true);
                }
            });
            // SignIn must wait until the old profile is unloaded, or it would find the previous
            // profile still loaded.
            host.WaitFor(() => !host.Game.ProfileManager.mProfileLoaded, 10);
            host.SignIn();
        }

        // SaveGame writes on a thread-pool thread.
        void WaitForSave()
        {
            FieldInfo saving = typeof(ProfileManager).GetField("isSaving", BindingFlags.NonPublic | BindingFlags.Instance);
            // isSaving is private and read by reflection. Until it drops, Save.sav may be half
            // written.
            host.WaitFor(() => !(bool)saving.GetValue(host.Game.ProfileManager), 10);
        }

        // Main menu, System Link Match: the search screen lists the System Link sessions.
        void SearchSystemLink()
        {
            // Entry 4 is System Link Match. It is disabled in the trial, which is why callers
            // first sign in with the full game.
            Choose(host.State.mMainMenuScreen, 4);
            host.WaitFor(() => Active(host.State.mSearchResultsScreen), 10);
        }

        // Another console on the System Link hosts a Survivor match, with the properties its level select writes.
        NetworkSession HostOnOtherConsole()
        {
            return host.Get(() =>
            {
                NetworkSessionProperties properties = new NetworkSessionProperties();
                properties[(int)SessionProperty.Level] = 1;
                properties[(int)SessionProperty.GameMode] = (int)GameModeEnum.Survivor;
                properties[(int)SessionProperty.MaxPlayers] = 8;
                // These values mirror what the level select writes. Only GameMode matters to the
                // search filter checks.
                properties[(int)SessionProperty.AIEnabled] = 32;
                properties[(int)SessionProperty.AILevel] = (int)AILevel.Normal;
                properties[(int)SessionProperty.Limit] = 3;
                properties[(int)SessionProperty.TimeLimit] = 5;
                properties[(int)SessionProperty.FriendlyFire] = 0;
                SignedInGamer[] gamers = { new SignedInGamer("Other Console", PlayerIndex.One) };
                // Up to 4 gamers with no private slots. The call is synchronous so the session
                // exists before this console searches.
                return NetworkSession.EndCreate(NetworkSession.BeginCreate(NetworkSessionType.SystemLink, gamers, 4, 0, properties, null, null));
            });
        }

        // Opens the level select from this menu entry (on the first map, which is never locked) and starts: the lobby.
        void ToLobby(MenuScreen screen, int id)
        {
            // Map 0 is never locked, so Start on the level select always reaches the lobby,
            // whatever map an earlier test left selected.
            host.Run(() => host.Game.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.Map, 0));
            Choose(screen, id);
            host.WaitFor(() => Active(host.State.mLevelSelectScreen), 10);
            host.Press(PlayerIndex.One, GameHost.ButtonStart);
            host.WaitFor(() => Active(host.State.mLobbyScreen), 10);
        }

        // Search filter box (Y): picks the game mode.
        void Filter(GameModeEnum mode)
        {
            host.Press(PlayerIndex.One, GameHost.ButtonY);
            // In the filter box, entry ids are the GameModeEnum values.
            Choose(host.State.GetMessageBoxScreen(), (int)mode);
            host.WaitFor(() => Active(host.State.mSearchResultsScreen), 10);
        }

        // Job 5: System Link, New Game, level select, Start: the console hosts a System Link session and waits in its lobby.
        [Fact]
        public void SystemLinkNewGameHostsASessionInTheLobby()
        {
            host.ToMainMenu();
            // System Link needs the full game. The finally block puts the trial back even when an
            // assert fails.
            SignInAgain(false);
            try
            {
                SearchSystemLink();
                // With no other sessions on the link, the list holds only New Game and a blank
                // entry.
                Assert.Equal(new[] { "New Game", "" }, Entries(host.State.mSearchResultsScreen, 0));
                // -1 is the New Game entry's id.
                ToLobby(host.State.mSearchResultsScreen, -1);

                NetworkSession session = host.State.NetworkSession;
                Assert.Equal(NetworkSessionType.SystemLink, session.SessionType);
                Assert.True(session.IsHost);
                // The hosted session advertises the game mode saved in the profile's level select.
                Assert.Equal(host.Get(() => (int)host.Game.ProfileManager.Data.GetLevelSelectIndex((int)LevelSelectIndices.GameMode)), session.SessionProperties[(int)SessionProperty.GameMode]);
                Assert.Contains("Start Game", Entries(host.State.mLobbyScreen, 0));
            }
            finally
            {
                SignInAgain(true);
            }
        }

        // Jobs 16-17: the search lists another console's session only under its own mode's filter, and joining it
        // opens the lobby as a guest of that console (not the host, under the player's own name).
        [Fact]
        public void SystemLinkSearchFiltersByModeAndJoinsTheLobby()
        {
            host.ToMainMenu();
            SignInAgain(false);
            // The session is hosted before the search so that the search finds it.
            NetworkSession other = HostOnOtherConsole();
            try
            {
                SearchSystemLink();
                Filter(GameModeEnum.DeathMatch);
                Assert.DoesNotContain("Other Console", Entries(host.State.mSearchResultsScreen, 0));
                Filter(GameModeEnum.Survivor);
                Assert.Contains("Other Console", Entries(host.State.mSearchResultsScreen, 0));

                Choose(host.State.mSearchResultsScreen, 0);
                host.WaitFor(() => Active(host.State.mLobbyScreen), 10);
                NetworkSession session = host.State.NetworkSession;
                Assert.False(session.IsHost);
                // Two gamers: the other console's own gamer plus the one that just joined.
                Assert.Equal(2, host.Get(() => other.AllGamers.Count));
                Assert.Equal(Environment.UserName, ((PlayerSet)session.LocalGamers[0].Tag).Players[0].Name);
                Assert.Contains("Mark Ready", Entries(host.State.mLobbyScreen, 0));
            }
            finally
            {
                // Sessions are disposed on the game thread, like every other session call here.
                host.Run(() => other.Dispose());
                SignInAgain(true);
            }
        }

        // Job 17's error path: a session that ends between search and join shows the failure box, and the refreshed
        // list no longer has it.
        [Fact]
        public void JoiningAnEndedSessionShowsTheFailureBox()
        {
            host.ToMainMenu();
            SignInAgain(false);
            NetworkSession other = HostOnOtherConsole();
            try
            {
                SearchSystemLink();
                Assert.Contains("Other Console", Entries(host.State.mSearchResultsScreen, 0));
                // The session ends after the list was built, so its entry is still listed when
                // chosen.
                host.Run(() => other.Dispose());

                Choose(host.State.mSearchResultsScreen, 0);
                host.WaitFor(() => Message() != null, 10);
                // Message reads game state, so it runs through host.Get.
                Assert.Equal("Failed joining session", host.Get(Message));
                Assert.Null(host.State.NetworkSession);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
                host.WaitFor(() => Active(host.State.mSearchResultsScreen), 10);
                Assert.DoesNotContain("Other Console", Entries(host.State.mSearchResultsScreen, 0));
            }
            finally
            {
                SignInAgain(true);
            }
        }

        // Job 24: with the full game the profile is saved in Save.sav, and the next sign-in loads the saved value back.
        [Fact]
        public void ProfileSavedToSaveSavLoadsBackOnTheNextSignIn()
        {
            host.ToMainMenu();
            SignInAgain(false);
            ProfileManager profile = host.Game.ProfileManager;
            int rank = host.Get(() => profile.Data.Rank);
            try
            {
                host.Run(() =>
                {
                    // +7 makes the saved value differ from anything the profile already had.
                    profile.Data.Rank = rank + 7;
                    profile.SaveGame();
                });
                WaitForSave();
                // The rank in memory is put back, so only a load from Save.sav can bring rank + 7
                // again.
                host.Run(() => profile.Data.Rank = rank);

                SignInAgain(false);
                Assert.Equal(rank + 7, host.Get(() => profile.Data.Rank));
            }
            finally
            {
                host.Run(() => profile.Data.Rank = rank);
                SignInAgain(true);
            }
        }

        // Job 22/24: a trial profile has autosave disabled: signing in and saving leave Save.sav as it was.
        [Fact]
        public void TrialProfileSavesNothing()
        {
            host.ToMainMenu();
            // DoNotVerify returns the path even when the folder does not exist yet.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "AstroCluster", "Astro Cluster", "Save.sav");
            // null stands for "no file", so a file that never appears compares equal.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            SignInAgain(true);
            ProfileManager profile = host.Game.ProfileManager;
            int rank = host.Get(() => profile.Data.Rank);
            try
            {
                host.Run(() =>
                {
                    profile.Data.Rank = rank + 3;
                    profile.SaveGame();
                });
                WaitForSave();
                // xUnit compares the byte arrays by content, so any write to Save.sav fails the
                // test.
                Assert.Equal(before, File.Exists(file) ? File.ReadAllBytes(file) : null);
            }
            finally
            {
                // No sign-in here, since the profile is already a trial one.
                host.Run(() => profile.Data.Rank = rank);
            }
        }

        // Job 18: accepting an invite leaves the open session for the main menu; with no invite pending the join fails
        // with the failure box.
        [Fact]
        public void InviteWithNonePendingShowsTheFailureBox()
        {
            host.ToMainMenu();
            // Offline Match (id 2) works in the trial and still opens a session and lobby.
            ToLobby(host.State.mMainMenuScreen, 2);

            // No invite is pending, so accepting one can only fail.
            host.Run(() => host.Game.TestInviteAccepted());
            host.WaitFor(() => Message() != null, 10);
            Assert.Equal("Failed joining the session", host.Get(Message));
            Assert.Null(host.State.NetworkSession);
            Assert.Equal(GamerState.Menu, host.State.GamerState);
            host.Press(PlayerIndex.One, GameHost.ButtonA);
            host.WaitFor(() => Active(host.State.mMainMenuScreen), 10);
        }

        // Job 18: an invite accepted while the level select still creates a session, or the search still joins one,
        // ends that session as well (here both complete at once, before the busy screen hands them on).
        [Fact]
        public void InviteWhileCreatingOrJoiningLeavesNoSessionOpen()
        {
            // Counts the Local sessions that pad One's gamer can find. A leftover session from the
            // create would raise this count.
            Func<int> localSessions = () => NetworkSession.EndFind(NetworkSession.BeginFind(NetworkSessionType.Local,
                new[] { Gamer.SignedInGamers[PlayerIndex.One] }, null, null, null)).Count;
            host.ToMainMenu();
            int before = host.Get(localSessions);
            Choose(host.State.mMainMenuScreen, 2);
            host.WaitFor(() => Active(host.State.mLevelSelectScreen), 10);
            host.Run(() =>
            {
                // Creating the session and accepting the invite happen in one game-thread call, so
                // both complete before any frame lets the busy screen hand the session on.
                typeof(LevelSelectMenuScreen).GetMethod("CreateSession", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.State.mLevelSelectScreen, null);
                host.Game.TestInviteAccepted();
            });
            // An unchanged count shows the session created by the level select was ended.
            Assert.Equal(before, host.Get(localSessions));
            host.WaitFor(() => Message() != null, 10);
            host.Press(PlayerIndex.One, GameHost.ButtonA);

            SignInAgain(false);
            NetworkSession other = HostOnOtherConsole();
            try
            {
                SearchSystemLink();
                host.Run(() =>
                {
                    SearchResultsScreen search = host.State.mSearchResultsScreen;
                    MenuEntry entry = search.MenuEntryList[search.mPrimaryPlayerIndex].OfType<MenuEntryColumns>().First(e => e.Text[0] == "Other Console");
                    // The entry is selected directly, in the same call as the invite, for the same
                    // reason as CreateSession above.
                    typeof(SearchResultsScreen).GetMethod("OnSelectEntry", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, new object[] { entry, PlayerIndex.One, null });
                    host.Game.TestInviteAccepted();
                });
                // Only the other console's own gamer is left: the join was ended.
                Assert.Equal(1, host.Get(() => other.AllGamers.Count));
                host.WaitFor(() => Message() != null, 10);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
            }
            finally
            {
                host.Run(() => other.Dispose());
                SignInAgain(true);
            }
        }

        // Job 6 on a client: with two local players in the lobby, A on a third pad changes nothing.
        [Fact]
        public void AThirdPadInAClientLobbyWithTwoLocalPlayersChangesNothing()
        {
            host.ToMainMenu();
            SignInAgain(false);
            NetworkSession other = HostOnOtherConsole();
            try
            {
                SearchSystemLink();
                Choose(host.State.mSearchResultsScreen, 0);
                host.WaitFor(() => Active(host.State.mLobbyScreen), 10);
                host.AttachPad(PlayerIndex.Two);
                // Start on pad Two makes the second local player, filling the two local places.
                host.Press(PlayerIndex.Two, GameHost.ButtonStart);
                host.AttachPad(PlayerIndex.Three);
                host.Press(PlayerIndex.Three, GameHost.ButtonA);

                Assert.True(host.Get(() => Active(host.State.mLobbyScreen)));
                // Both local players share one PlayerSet, held on the first local gamer's Tag.
                Assert.Equal(2, host.Get(() => ((PlayerSet)host.State.NetworkSession.LocalGamers[0].Tag).Players.Count));
                // Menu list 1 is the second local player's.
                Assert.Contains("Mark Ready", Entries(host.State.mLobbyScreen, 1));
            }
            finally
            {
                host.Run(() => other.Dispose());
                SignInAgain(true);
            }
        }

        // Job 6 and split screen: Start on pad Two joins the lobby as the second local player, and play gives each
        // local player half of the screen.
        [Fact]
        public void SecondLocalPlayerJoinsWithStartAndPlaysInSplitScreen()
        {
            host.ToMainMenu();
            // Pad Two is attached before the lobby opens, so the lobby offers it a place.
            host.AttachPad(PlayerIndex.Two);
            ToLobby(host.State.mMainMenuScreen, 2);
            Assert.Equal(new[] { "Press Start to Join" }, Entries(host.State.mLobbyScreen, 1));

            host.Press(PlayerIndex.Two, GameHost.ButtonStart);
            Assert.Contains("Mark Ready", Entries(host.State.mLobbyScreen, 1));
            // Pad Two marks ready first, so Start on pad One can begin play.
            host.Press(PlayerIndex.Two, GameHost.ButtonA);
            host.Press(PlayerIndex.One, GameHost.ButtonStart);
            host.WaitFor(() => host.State.GamerState == GamerState.Playing && Active(host.State.mGameplayScreen), 10);

            // A few frames let the gameplay screen lay out its viewports.
            host.Frames(30);
            List<LocalPlayer> players = host.Get(() => host.State.GetLocalPlayers().ToList());
            Assert.Equal(2, players.Count);
            Assert.Equal(PlayerIndex.Two, players[1].PlayerData.PlayerIndex);
            // A 1280 by 720 screen split side by side gives two 640-wide halves, the second
            // starting at x 640.
            Assert.Equal(new Rectangle(0, 0, 640, 720), players[0].mRenderParams.mViewport.Bounds);
            Assert.Equal(new Rectangle(640, 0, 640, 720), players[1].mRenderParams.mViewport.Bounds);
            Assert.Equal(GamerState.Playing, host.State.GamerState);
            // Returns to the main menu so the next test starts from the same place.
            host.ToMainMenu();
        }
    }
}
