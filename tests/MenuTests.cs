/*
 * Menu behaviour is tested against the running game through the shared host: each test first calls
 * ToMainMenu, reads and changes game objects only inside host.Get and host.Run, presses pad
 * buttons with Press and polls with WaitFor until the game reaches an expected state. Tests that
 * change shared state (an entry's visibility, profile options, trial mode, an added screen) put it
 * back in a finally block, because the next test starts from the same game. RecordingMenuScreen
 * captures what MenuScreen's input handling passes to its overrides. The helper members find the
 * main menu's entries for its primary player and move its selection by entry id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    /// <summary>
    /// Tests in the Game collection run one at a time, which they need because they all drive the
    /// single GameHost.Instance.
    /// </summary>
    [Collection("Game")]
    public class MenuTests
    {
        GameHost host = GameHost.Instance;

        // A menu that records what reaches its OnSelectEntry and OnCancel.
        class RecordingMenuScreen : MenuScreen
        {
            /// <summary>
            /// Ids of the entries that reached OnSelectEntry, in the order they were chosen.
            /// </summary>
            public List<int> mSelected = new List<int>();
            /// <summary>
            /// The player index passed with each selection, kept parallel to mSelected.
            /// </summary>
            public List<PlayerIndex> mSelectedBy = new List<PlayerIndex>();
            /// <summary>
            /// Incremented once for each call to OnCancel.
            /// </summary>
            public int mCancelled;

            /// <summary>
            /// The test builds this screen inside host.Get, so the constructor and its
            /// mRenderer.Font read happen there.
            /// </summary>
            public RecordingMenuScreen()
            {
                // Entry order matters to PadSelectAndCancelReachTheScreen: it expects one DPadDown
                // from the starting selection to reach 9, so 7, the first entry, must start
                // selected.
                AddMenuEntry(new MenuEntry(mRenderer.Font, 7, "Seven"), 0);
                AddMenuEntry(new MenuEntry(mRenderer.Font, 9, "Nine"), 0);
            }

            protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
            {
                mSelected.Add(entry.mId);
                mSelectedBy.Add(index);
            }

            protected override void OnCancel()
            {
                mCancelled++;
            }
        }

        /// <summary>
        /// The main menu screen that the host's game state holds.
        /// </summary>
        MenuScreen MainMenu { get { return host.State.mMainMenuScreen; } }

        /// <summary>
        /// MenuEntryList holds a separate entry list for each player; these are the primary
        /// player's entries.
        /// </summary>
        MenuEntries MainMenuEntries { get { return MainMenu.MenuEntryList[MainMenu.mPrimaryPlayerIndex]; } }

        /// <summary>
        /// Reads the id of the main menu's selected entry on the game side.
        /// </summary>
        int SelectedMainMenuId()
        {
            return host.Get(() => MainMenuEntries.SelectedEntry.mId);
        }

        void SelectOnMainMenu(int id)
        {
            // Goes from id to entry to index and sets mSelectedEntryIndex directly, so a test
            // starts from a known entry without pressing any buttons.
            host.Run(() => MainMenuEntries.mSelectedEntryIndex = MainMenuEntries.IndexOf(MainMenuEntries.GetEntryFromId(id)));
        }

        T Screen<T>() where T : GameScreen
        {
            // Returns the first screen of type T in the screen manager, or null when there is
            // none; tests use this to wait for a screen to open or close.
            return host.Game.mScreenManager.GetScreens().OfType<T>().FirstOrDefault();
        }

        // Issue 5: up/down on the pad moves past entries a player cannot choose (disabled in the trial, hidden) and wraps at both ends.
        [Fact]
        public void DPadSkipsDisabledAndHiddenEntriesAndWraps()
        {
            host.ToMainMenu();
            try
            {
                // Entry 6 is the one that HelpOpensFromTheMainMenuAndBLeavesIt selects to open
                // Help; hiding it here lets the next press skip it.
                host.Run(() => MainMenuEntries.GetEntryFromId(6).mVisible = false);
                SelectOnMainMenu(2);

                // Starting on 2, one press down lands on 5, past 3 and 4.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                Assert.Equal(5, SelectedMainMenuId());
                // The next press passes the hidden 6 and also 7, and stops on 8.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                Assert.Equal(8, SelectedMainMenuId());
                // Down from the last selectable entry wraps to 1.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                Assert.Equal(1, SelectedMainMenuId());
                // Up from 1 wraps back to 8.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadUp);
                Assert.Equal(8, SelectedMainMenuId());
            }
            finally
            {
                // Entry 6 is made visible again so that later tests can select Help.
                host.Run(() => MainMenuEntries.GetEntryFromId(6).mVisible = true);
            }
        }

        // Issue 5: A hands the selected entry's id and the pad's player to OnSelectEntry; B and Back reach OnCancel.
        [Fact]
        public void PadSelectAndCancelReachTheScreen()
        {
            host.ToMainMenu();
            RecordingMenuScreen screen = host.Get(() => new RecordingMenuScreen());
            try
            {
                // Buttons are pressed only after the screen is Active, so no press lands while it
                // is still transitioning on.
                host.Run(() => host.Game.mScreenManager.AddScreen(screen));
                host.WaitFor(() => screen.ScreenState == ScreenState.Active, 5);

                // Moves the selection from 7 to 9; A then selects 9, so one id and one player are
                // recorded.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
                // B and Back each reach OnCancel, giving a count of 2.
                host.Press(PlayerIndex.One, GameHost.ButtonB);
                host.Press(PlayerIndex.One, GameHost.ButtonBack);

                Assert.Equal(new[] { 9 }, host.Get(() => screen.mSelected.ToArray()));
                Assert.Equal(new[] { PlayerIndex.One }, host.Get(() => screen.mSelectedBy.ToArray()));
                Assert.Equal(2, host.Get(() => screen.mCancelled));
            }
            finally
            {
                // Exits the recording screen so it does not stay over the main menu for later
                // tests.
                host.Run(() => screen.ExitScreen());
            }
        }

        // Issue 5: a screen comes on over its TransitionOnTime, and once told to exit goes off over its TransitionOffTime
        // and leaves the ScreenManager (the options screen, opened as GameState opens it).
        [Fact]
        public void TransitionsFollowGameTimeAndAnExitedScreenLeaves()
        {
            host.ToMainMenu();
            // Each Update call below advances the screen by 0.25 seconds.
            GameTime quarterSecond = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.25));
            List<string> steps = host.Get(() =>
            {
                // SetState hands back the screen for the new state, and EnterScreen opens it the
                // way GameState does.
                OptionsScreen options = host.State.SetState(GamerState.Options) as OptionsScreen;
                options.EnterScreen();
                List<string> seen = new List<string>();
                // The first quarter second gives alpha 127, about half of 255; the second
                // completes the transition, giving Active and 255.
                options.Update(quarterSecond, false, false);
                seen.Add(options.ScreenState + " " + options.TransitionAlpha);
                options.Update(quarterSecond, false, false);
                seen.Add(options.ScreenState + " " + options.TransitionAlpha);
                // After ExitScreen, one update leaves the screen in TransitionOff and still in the
                // manager; the next update removes it.
                options.ExitScreen();
                options.Update(quarterSecond, false, false);
                seen.Add(options.ScreenState + " " + host.Game.mScreenManager.ScreenAdded(options));
                options.Update(quarterSecond, false, false);
                seen.Add("added " + host.Game.mScreenManager.ScreenAdded(options));
                return seen;
            });

            Assert.Equal(new[] { "TransitionOn 127", "Active 255", "TransitionOff True", "added False" }, steps);
        }

        // Issue 5: a busy screen stays while its operation runs, then raises OperationCompleted with it and leaves.
        [Fact]
        public void BusyScreenRaisesOperationCompletedWhenTheOperationCompletes()
        {
            host.ToMainMenu();
            // The task is completed from the test thread at a chosen moment; a Task is an
            // IAsyncResult, so it can be compared with e.AsyncResult.
            System.Threading.Tasks.TaskCompletionSource<bool> operation = new System.Threading.Tasks.TaskCompletionSource<bool>();
            List<IAsyncResult> completed = new List<IAsyncResult>();
            NetworkBusyScreen busyScreen = host.Get(() => host.State.CreateBusyScreen("Working...", operation.Task));
            EventHandler<OperationCompletedEventArgs> handler = (sender, e) => completed.Add(e.AsyncResult);
            host.Run(() => busyScreen.OperationCompleted += handler);
            try
            {
                // Over ten frames with the task still pending, no event has been raised and the
                // busy screen is still added.
                host.Frames(10);
                Assert.Empty(host.Get(() => completed.ToArray()));
                Assert.True(host.Get(() => host.Game.mScreenManager.ScreenAdded(busyScreen)));

                operation.SetResult(true);
                // Waits for both the event and the screen's removal before checking that the event
                // carried this same task.
                host.WaitFor(() => completed.Count == 1 && !host.Game.mScreenManager.ScreenAdded(busyScreen), 5);
                Assert.Same(operation.Task, host.Get(() => completed[0]));
            }
            finally
            {
                // Unsubscribes so that the handler does not outlive the test.
                host.Run(() => busyScreen.OperationCompleted -= handler);
            }
        }

        // Job 20: Help on the main menu opens the help screen; B leaves it for the main menu again.
        [Fact]
        public void HelpOpensFromTheMainMenuAndBLeavesIt()
        {
            host.ToMainMenu();
            // Entry 6 is Help on the main menu.
            SelectOnMainMenu(6);
            host.Press(PlayerIndex.One, GameHost.ButtonA);
            host.WaitFor(() => Screen<HelpScreen>() != null && Screen<HelpScreen>().ScreenState == ScreenState.Active, 5);
            Assert.Equal(GamerState.Help, host.Get(() => host.State.GamerState));

            host.Press(PlayerIndex.One, GameHost.ButtonB);
            host.WaitFor(() => Screen<HelpScreen>() == null && MainMenu.ScreenState == ScreenState.Active, 5);
            Assert.Equal(GamerState.Menu, host.Get(() => host.State.GamerState));
        }

        // Job 19: on the options screen left/right change vibration, SFX and music volume in the profile and the sound manager.
        [Fact]
        public void OptionsChangesReachTheProfileAndTheSoundManager()
        {
            host.ToMainMenu();
            // data is the profile's save data object, so the later reads below see the changes
            // made through the options screen.
            ProfileManager.ProfileSaveData data = host.Get(() => host.Game.ProfileManager.Data);
            int vibration = host.Get(() => data.mVibration);
            int sfxVolume = host.Get(() => data.SfxVolume);
            int musicVolume = host.Get(() => data.MusicVolume);
            try
            {
                SelectOnMainMenu(5);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
                host.WaitFor(() => Screen<OptionsScreen>() != null && Screen<OptionsScreen>().ScreenState == ScreenState.Active, 5);

                // The first left toggles vibration between 0 and 1; each down then moves to SFX
                // and then to music, where left lowers the level by one.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadLeft);
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                host.Press(PlayerIndex.One, GameHost.ButtonDPadLeft);
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                host.Press(PlayerIndex.One, GameHost.ButtonDPadLeft);

                Assert.Equal(1 - vibration, host.Get(() => data.mVibration));
                Assert.Equal(sfxVolume - 1, host.Get(() => data.SfxVolume));
                // The sound manager's SFX volume is one tenth of the profile level, checked to
                // three decimal places.
                Assert.Equal((sfxVolume - 1) * 0.1f, host.Get(() => SoundManager.sInstance.SfxVolume), 3);
                Assert.Equal(musicVolume - 1, host.Get(() => data.MusicVolume));
                // Music volume is polled until it is within 0.001 of one tenth of the new level,
                // rather than asserted at once.
                host.WaitFor(() => Math.Abs(SoundManager.sInstance.MusicVolume - (musicVolume - 1) * 0.1f) < 0.001f, 5);

                host.Press(PlayerIndex.One, GameHost.ButtonB);
                host.WaitFor(() => Screen<OptionsScreen>() == null && MainMenu.ScreenState == ScreenState.Active, 5);
            }
            finally
            {
                // Puts the three profile values back directly, without going through the options
                // screen.
                host.Run(() =>
                {
                    data.mVibration = vibration;
                    data.SfxVolume = sfxVolume;
                    data.MusicVolume = musicVolume;
                });
            }
        }

        // Job 19: left held on Controller Vibration past half a second repeats like the volumes do (each repeat starts
        // the hold again), not on every frame.
        [Fact]
        public void VibrationHeldLeftTogglesOncePerRepeat()
        {
            host.ToMainMenu();
            ProfileManager.ProfileSaveData data = host.Get(() => host.Game.ProfileManager.Data);
            int vibration = host.Get(() => data.mVibration);
            // Declared outside the try block so that the finally block can exit the screen that
            // was opened inside host.Get.
            OptionsScreen options = null;
            try
            {
                List<int> seen = host.Get(() =>
                {
                    options = host.State.SetState(GamerState.Options) as OptionsScreen;
                    options.EnterScreen();
                    // One InputState for each of the four players; only the primary player's state
                    // has left held, for 0.6 s, past the half-second threshold.
                    List<InputState> input = Enumerable.Range(0, 4).Select(i => new InputState((PlayerIndex)i)).ToList();
                    input[options.mPrimaryPlayerIndex].LeftHoldFullTime = 0.6f;
                    List<int> values = new List<int>();
                    // The same held input is handled three times; if every frame past the
                    // threshold toggled, the values would alternate instead of all staying at 1 -
                    // vibration.
                    for (int frame = 0; frame < 3; frame++)
                    {
                        options.HandleInput(input);
                        values.Add(data.mVibration);
                    }
                    return values;
                });
                Assert.Equal(new[] { 1 - vibration, 1 - vibration, 1 - vibration }, seen);
            }
            finally
            {
                host.Run(() =>
                {
                    data.mVibration = vibration;
                    // Exits the options screen opened by SetState, and the wait below returns to
                    // an active main menu.
                    options.ExitScreen();
                });
                host.WaitFor(() => Screen<OptionsScreen>() == null && MainMenu.ScreenState == ScreenState.Active, 5);
            }
        }

        // Job 19: out of the trial, leaving the options screen after a change saves it in Save.sav on the storage device.
        [Fact]
        public void ChangedOptionsAreSavedWhenNotATrial()
        {
            host.ToMainMenu();
            ProfileManager.ProfileSaveData data = host.Get(() => host.Game.ProfileManager.Data);
            int sfxVolume = host.Get(() => data.SfxVolume);
            try
            {
                // Leaving trial mode brings up a message box, which A dismisses before any option
                // is changed.
                Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode = false;
                MessageBoxScreen messageBox = host.Get(() => host.State.GetMessageBoxScreen());
                host.WaitFor(() => host.Game.mScreenManager.ScreenAdded(messageBox) && messageBox.ScreenState == ScreenState.Active, 5);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
                host.WaitFor(() => !host.Game.mScreenManager.ScreenAdded(messageBox) && MainMenu.ScreenState == ScreenState.Active, 5);
                // The SFX volume is read again after the box closes, and the saved file is
                // compared with this value rather than the one read before.
                int loadedSfxVolume = host.Get(() => data.SfxVolume);

                SelectOnMainMenu(5);
                host.Press(PlayerIndex.One, GameHost.ButtonA);
                host.WaitFor(() => Screen<OptionsScreen>() != null && Screen<OptionsScreen>().ScreenState == ScreenState.Active, 5);
                // Down to SFX, left lowers it by one, and B leaves the options screen, which is
                // the point at which the test expects the save.
                host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
                host.Press(PlayerIndex.One, GameHost.ButtonDPadLeft);
                host.Press(PlayerIndex.One, GameHost.ButtonB);

                // Polls Save.sav under the local application data folder; an IOException, such as
                // a missing or busy file, returns false so that polling goes on until the
                // five-second limit.
                host.WaitFor(() =>
                {
                    ProfileManager.ProfileSaveData saved = new ProfileManager.ProfileSaveData();
                    string saveFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AstroCluster", "Astro Cluster", "Save.sav");
                    try
                    {
                        using (System.IO.Stream stream = System.IO.File.OpenRead(saveFile))
                        {
                            saved.Deserialize(stream);
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        return false;
                    }
                    return saved.SfxVolume == loadedSfxVolume - 1;
                }, 5);
            }
            finally
            {
                Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode = true;
                // Back to the title: the next sign-in builds the trial's main menu again (the full game drops "Purchase Game").
                host.Run(() =>
                {
                    data.SfxVolume = sfxVolume;
                    host.Game.ProfileManager.mClearProfile = true;
                });
                // Waits until the cleared profile is no longer loaded, so the next test signs in
                // again.
                host.WaitFor(() => !host.Game.ProfileManager.mProfileLoaded, 5);
            }
        }

        // Job 21: Exit on the main menu asks to exit, go to the title or cancel; Main Menu signs the profile out to "Press Start".
        [Fact]
        public void ExitAsksAndMainMenuGoesBackToTheTitle()
        {
            host.ToMainMenu();
            // Entry 8 is Exit on the main menu.
            SelectOnMainMenu(8);
            host.Press(PlayerIndex.One, GameHost.ButtonA);
            MessageBoxScreen messageBox = host.Get(() => host.State.GetMessageBoxScreen());
            host.WaitFor(() => host.Game.mScreenManager.ScreenAdded(messageBox) && messageBox.ScreenState == ScreenState.Active, 5);
            Assert.Equal(new[] { "Exit Game", "Main Menu", "Cancel" },
                host.Get(() => messageBox.MenuEntryList[messageBox.mPrimaryPlayerIndex].Select(e => e.Text).ToArray()));

            // Down moves from Exit Game to Main Menu, and A chooses it.
            host.Press(PlayerIndex.One, GameHost.ButtonDPadDown);
            host.Press(PlayerIndex.One, GameHost.ButtonA);
            // Once signed out, the main menu's first list holds just the single "Press Start"
            // entry.
            host.WaitFor(() => !host.Game.ProfileManager.mProfileLoaded && MainMenu.MenuEntryList[0].Count == 1
                && MainMenu.MenuEntryList[0][0].Text == "Press Start", 5);
        }
    }
}
