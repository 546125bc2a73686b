using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    /// <summary>
    /// Every test in this collection drives the one shared GameHost.Instance, so xUnit must run
    /// them one after another. State such as the profile data carries over from test to test.
    /// </summary>
    [Collection("Game")]
    public class PlayTests
    {
        GameHost host = GameHost.Instance;

        /// <summary>
        /// A value of 1 holds the virtual button down and 0 lets it go. The pad handle comes from
        /// host.AttachPad.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        // Holds a button of pad One down until the game has answered it, then lets it go. (MonoGame reads the pad
        // once per tick, and a tick that catches up runs several updates: a press of a fixed number of updates can
        // begin and end inside one tick and never be seen.)
        internal static void Press(GameHost host, int button, Func<bool> answered)
        {
            Press(host, PlayerIndex.One, button, answered);
        }

        internal static void Press(GameHost host, PlayerIndex index, int button, Func<bool> answered)
        {
            // The release sits in finally, so a WaitFor that runs out still leaves the button up
            // for the next test. The three frames after it let the game read the release before
            // any following press.
            IntPtr pad = host.AttachPad(index);
            host.Run(() => SDL_JoystickSetVirtualButton(pad, button, 1));
            try
            {
                host.WaitFor(answered, 30);
            }
            finally
            {
                host.Run(() => SDL_JoystickSetVirtualButton(pad, button, 0));
                host.Frames(3);
            }
        }

        // Moves the selection of the screen's menu to the entry with this text (or title, for a pair) with the D-pad,
        // as a player does.
        internal static void Select(GameHost host, MenuScreen screen, string text)
        {
            Select(host, PlayerIndex.One, host.Get(() => screen.MenuEntryList[screen.mPrimaryPlayerIndex]), text);
        }

        internal static void Select(GameHost host, PlayerIndex index, MenuEntries entries, string text)
        {
            // Matches either an entry's Text or, for a MenuEntryPair, its MenuText. FindIndex
            // gives -1 when nothing matches, which the assert turns into a clear failure.
            int target = host.Get(() => entries.FindIndex(e => e.Text == text || (e is MenuEntryPair && ((MenuEntryPair)e).MenuText == text)));
            Assert.True(target >= 0, "No entry " + text);
            // The selection is read again on each pass, so a press that moves by more than one
            // entry is still followed up. The loop ends only on the exact target.
            while (host.Get(() => entries.mSelectedEntryIndex) != target)
            {
                int selected = host.Get(() => entries.mSelectedEntryIndex);
                Press(host, index, selected < target ? GameHost.ButtonDPadDown : GameHost.ButtonDPadUp, () => entries.mSelectedEntryIndex != selected);
            }
        }

        // From the main menu into play as a player goes: Offline Match (or Campaign), A on the level select (the
        // match settings are the ones the profile keeps from the last match: here 10 players (or the MAX_PLAYERS
        // entry given) with AI at Normal, 1 minute, the lowest limits, no map cycle), Start in the lobby.
        internal static void StartMatch(GameHost host, bool campaign, GameModeEnum mode, byte map = 0, byte players = 4)
        {
            ToLobby(host, campaign, mode, map, players);
            // The state can read Playing before the gameplay screen has finished coming on, so
            // both are waited for.
            Press(host, GameHost.ButtonStart, () => host.State.GamerState == GamerState.Playing && host.State.mGameplayScreen.ScreenState == ScreenState.Active);
        }

        internal static void ToLobby(GameHost host, bool campaign, GameModeEnum mode, byte map, byte players = 4)
        {
            // An ai value of 1 enables AI. The lobby path always fills with AI, while
            // ToLevelSelect callers can pass 0.
            ToLevelSelect(host, campaign, mode, map, 1, players);
            Press(host, GameHost.ButtonA, () => host.State.GamerState == GamerState.Lobby && host.State.mLobbyScreen.ScreenState == ScreenState.Active);
        }

        internal static void ToLevelSelect(GameHost host, bool campaign, GameModeEnum mode, byte map, byte ai, byte players = 4)
        {
            host.ToMainMenu();
            // These are written into the profile before Offline Match or Campaign is opened, so
            // the level select shows them as the last match's settings. The players value is an
            // entry index, not a head count: entry 4 gives 10 players (see the first test) and
            // entry 0 gives a match of two.
            host.Run(() =>
            {
                ProfileManager.ProfileSaveData data = host.Game.ProfileManager.Data;
                data.SetLevelSelectIndex((int)LevelSelectIndices.Map, map);
                data.SetLevelSelectIndex((int)LevelSelectIndices.GameMode, (byte)mode);
                data.SetLevelSelectIndex((int)LevelSelectIndices.AIEnabled, ai);
                data.SetLevelSelectIndex((int)LevelSelectIndices.MaxPlayers, players);
                data.SetLevelSelectIndex((int)LevelSelectIndices.Difficulty, 2);
                data.SetLevelSelectIndex((int)LevelSelectIndices.TimeLimit, 0);
                data.SetLevelSelectIndex((int)LevelSelectIndices.FragLimit, 0);
                data.SetLevelSelectIndex((int)LevelSelectIndices.MusterLimit, 0);
                data.SetLevelSelectIndex((int)LevelSelectIndices.ClusterLimit, 0);
                data.SetLevelSelectIndex((int)LevelSelectIndices.SurvivorLives, 0);
                data.SetLevelSelectIndex((int)LevelSelectIndices.CycleMap, 0);
            });
            Select(host, host.State.mMainMenuScreen, campaign ? "Campaign" : "Offline Match");
            Press(host, GameHost.ButtonA, () => host.State.mLevelSelectScreen.ScreenState == ScreenState.Active);
        }

        internal static List<Projectile> Projectiles(World world)
        {
            // The private list itself is returned, not a copy, so what it holds changes as the
            // game runs.
            return (List<Projectile>)typeof(World).GetField("mProjectiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
        }

        // Jobs 4-7: Offline Match goes through the level select and the lobby into play, where the left stick moves
        // the player's ship, the right stick fires, LB shows the overview and RB the names.
        [Fact]
        public void OfflineMatchGoesFromLevelSelectAndLobbyIntoPlayWhereThePadSteersAndFires()
        {
            StartMatch(host, false, GameModeEnum.DeathMatch);

            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            Character ship = host.Get(() => (Character)local.Actor);
            Assert.Equal(GameModeEnum.DeathMatch, host.Get(() => host.State.mProperties.mGameModeEnum));
            Assert.Equal(10, host.Get(() => host.State.GetPlayers().Count));
            // Steering begins only once the spawn time has passed, so the checks below are not
            // made during the spawn.
            host.WaitFor(() => ship.Age > Character.SPAWN_TIME, 30);

            host.SetAxis(PlayerIndex.One, GameHost.AxisLeftX, short.MaxValue);
            // An SDL axis at its minimum points up, so shots fired this way travel with a negative
            // Y velocity.
            host.SetAxis(PlayerIndex.One, GameHost.AxisRightY, short.MinValue);
            host.WaitFor(() => Projectiles(host.State.World).Any(p => p.GetOwner() == local && p.mVelocity.Y < 0), 30);
            host.Frames(10);
            // Both sticks go back to rest before the assert, so no later test starts with a stick
            // held.
            host.SetAxis(PlayerIndex.One, GameHost.AxisLeftX, 0);
            host.SetAxis(PlayerIndex.One, GameHost.AxisRightY, 0);
            Assert.True(host.Get(() => ship.mVelocity.X) > 0, "the ship flies to the right");

            // LB toggles: the first press waits for the overview to show, the second for it to go.
            Press(host, GameHost.ButtonLeftShoulder, () => local.mOverview);
            host.Frames(5);
            Press(host, GameHost.ButtonLeftShoulder, () => !local.mOverview);
            // ShowNames is read first rather than assumed, because it stays in the shared profile
            // between tests.
            bool names = host.Get(() => host.Game.ProfileManager.Data.ShowNames);
            Press(host, GameHost.ButtonRightShoulder, () => host.Game.ProfileManager.Data.ShowNames != names);
        }

        // Job 6: in the lobby each player changes the ship type and colour, a second pad joins with Start and marks
        // ready with A, and the host's Start begins the match in split screen with both players' ships as chosen.
        [Fact]
        public void LobbyPlayersChooseShipAndColourASecondPadJoinsAndStartSplitsTheScreen()
        {
            ToLobby(host, false, GameModeEnum.DeathMatch, 0);
            LobbyScreen lobby = host.State.mLobbyScreen;
            MenuEntries one = host.Get(() => lobby.MenuEntryList[0]);
            Assert.Equal(new[] { "< Change Type >", "< Change Color >", "Start Game" }, host.Get(() => one.Select(e => e.Text).ToArray()));

            CharacterType type = host.Get(() => host.Game.ProfileManager.Data.CharacterType);
            Select(host, PlayerIndex.One, one, "< Change Type >");
            Press(host, GameHost.ButtonDPadRight, () => host.Game.ProfileManager.Data.CharacterType != type);
            CharacterType chosenType = host.Get(() => host.Game.ProfileManager.Data.CharacterType);
            // The type cycles through three values: from 2, one step right gives 0.
            Assert.Equal((CharacterType)(((int)type + 1) % 3), chosenType);
            float color = host.Get(() => host.Game.ProfileManager.Data.ColorIndex);
            Select(host, PlayerIndex.One, one, "< Change Color >");
            Press(host, GameHost.ButtonDPadRight, () => host.Game.ProfileManager.Data.ColorIndex != color);
            float chosenColor = host.Get(() => host.Game.ProfileManager.Data.ColorIndex);

            // The second pad becomes player Two only after pressing Start on the join prompt.
            host.AttachPad(PlayerIndex.Two);
            MenuEntries two = host.Get(() => lobby.MenuEntryList[1]);
            host.WaitFor(() => two.Count > 0 && two[0].Text == "Press Start to Join", 30);
            Press(host, PlayerIndex.Two, GameHost.ButtonStart, () => two.Any(e => e.Text == "Mark Ready"));
            Select(host, PlayerIndex.Two, two, "Mark Ready");
            Press(host, PlayerIndex.Two, GameHost.ButtonA, () => two.Any(e => e.Text == "Unmark Ready"));

            Press(host, GameHost.ButtonStart, () => host.State.GamerState == GamerState.Playing && host.State.mGameplayScreen.ScreenState == ScreenState.Active);
            List<LocalPlayer> locals = host.Get(() => host.State.GetLocalPlayers().ToList());
            Assert.Equal(2, locals.Count);
            Assert.Equal(new[] { PlayerIndex.One, PlayerIndex.Two }, locals.Select(p => p.PlayerData.PlayerIndex).ToArray());
            // The screen splits side by side, with the second viewport starting at x 640.
            Assert.Equal(new[] { 0, 640 }, host.Get(() => locals.Select(p => p.mRenderer.mParams.mViewport.X).ToArray()));
            Assert.Equal(chosenType, host.Get(() => locals[0].PlayerData.CharacterType));
            Assert.Equal(chosenColor, host.Get(() => locals[0].PlayerData.ColorIndex));
            // The total stays at 10 with two humans in the match.
            Assert.Equal(10, host.Get(() => host.State.GetPlayers().Count));
        }

        // Jobs 4 and 6 refuse what cannot be played: the level select keeps a locked map from starting ("Level
        // Locked"), and the lobby of an offline match without AI does not start until a second player is ready.
        [Fact]
        public void ALockedMapAndALobbyWithoutASecondPlayerDoNotStart()
        {
            // An ai value of 0 gives the lobby without AI used below.
            ToLevelSelect(host, false, GameModeEnum.DeathMatch, 19, 0);
            // The message box is taken before it shows. The game reuses this one instance for
            // later messages, which the rest of this test relies on.
            MessageBoxScreen box = host.State.GetMessageBoxScreen();
            Press(host, GameHost.ButtonA, () => box.ScreenState == ScreenState.Active);
            Assert.Equal("Level Locked", GameModeTests.Message(host, box));
            Assert.Null(host.Get(() => host.State.NetworkSession));
            Press(host, GameHost.ButtonA, () => !host.Game.mScreenManager.ScreenAdded(box));

            LevelSelectMenuScreen levelSelect = host.State.mLevelSelectScreen;
            Select(host, levelSelect, "< Map >");
            // Right from map 19 is expected to wrap round to map 0.
            Press(host, GameHost.ButtonDPadRight, () => host.State.Level == 0);
            Press(host, GameHost.ButtonA, () => host.State.GamerState == GamerState.Lobby && host.State.mLobbyScreen.ScreenState == ScreenState.Active);
            Press(host, GameHost.ButtonStart, () => box.ScreenState == ScreenState.Active);
            Assert.Equal("Second player not ready", GameModeTests.Message(host, box));
            Assert.Equal(GamerState.Lobby, host.Get(() => host.State.GamerState));
        }

        // Job 6, team matches: the host changes team in the lobby, plays on that team, and the AI fill both teams evenly.
        [Fact]
        public void LobbyTeamChangeCarriesIntoPlayWithEvenTeams()
        {
            ToLobby(host, false, GameModeEnum.TeamDeathMatch, 0);
            MenuEntries one = host.Get(() => host.State.mLobbyScreen.MenuEntryList[0]);
            TeamEnum team = host.Get(() => host.Game.ProfileManager.Data.Team);
            Select(host, PlayerIndex.One, one, "< Change Team >");
            Press(host, GameHost.ButtonDPadRight, () => host.Game.ProfileManager.Data.Team != team);
            TeamEnum chosen = host.Get(() => host.Game.ProfileManager.Data.Team);

            Press(host, GameHost.ButtonStart, () => host.State.GamerState == GamerState.Playing && host.State.mGameplayScreen.ScreenState == ScreenState.Active);
            Assert.Equal(chosen, host.Get(() => host.State.GetLocalPlayers()[0].PlayerData.mTeamId));
            // Ten players split evenly: 5 on each team.
            Assert.Equal(5, host.Get(() => host.State.GetTeam(TeamEnum.TeamA).Count));
            Assert.Equal(5, host.Get(() => host.State.GetTeam(TeamEnum.TeamB).Count));
        }

        // A fresh shot flies within some 25 degrees of the straight line to the ship.
        static bool AimsAt(Projectile shot, Character ship)
        {
            // Vector2.Normalize of a zero vector gives NaN, and a comparison with NaN is false. A
            // shot with no facing, or one sitting on the ship, therefore never counts.
            Vector2 facing = Vector2.Normalize(shot.GetFacing());
            Vector2 toShip = Vector2.Normalize(ship.mPosition - shot.mPosition);
            // acos(0.9) is about 25.8 degrees.
            return Vector2.Dot(facing, toShip) > 0.9f;
        }

        // Job 7, AI opponents: in a match of two, the AI ship that comes near the player's ship fires at it.
        [Fact]
        public void AnAiShipNearThePlayersShipFiresAtIt()
        {
            StartMatch(host, false, GameModeEnum.DeathMatch, 0, 0);
            Character ship = host.Get(() => (Character)host.State.GetLocalPlayers()[0].Actor);
            Player ai = host.Get(() => host.State.GetAIPlayers()[0]);
            host.WaitFor(() => ai.Actor.Age > Character.SPAWN_TIME, 30);

            // Placing the AI 300 units to the right of the ship brings it near without waiting for
            // it to fly there.
            host.Run(() => ai.Actor.Position = ship.mPosition + new Vector2(300, 0));
            // Only shots younger than 0.1 are judged, since an older shot has moved off the line
            // to the ship's present position.
            host.WaitFor(() => Projectiles(host.State.World).Any(p => p.GetOwner() == ai && p.Age < 0.1f && AimsAt(p, ship)), 30);
        }

        // Jobs 4 and 25 in the Campaign: the level's own settings (LevelDB) make the match, a briefing opens it, and
        // winning the last unlocked level completes it, unlocks the next one, and Continue goes on to that level.
        [Fact]
        public void CampaignLevelOpensWithItsBriefingAndAWinUnlocksAndContinuesToTheNextLevel()
        {
            host.ToMainMenu();
            // Level 3 is made the last unlocked one, so winning it must raise LevelUnlocked to 4.
            host.Run(() => host.Game.ProfileManager.Data.LevelUnlocked = 3);
            StartMatch(host, true, GameModeEnum.ClusterMuster, 3);
            Assert.Equal(GameModeEnum.ClusterMuster, host.Get(() => host.State.mProperties.mGameModeEnum));
            Assert.Equal(60, host.Get(() => host.State.mProperties.mLimit));
            // The 60 limit and 4 players come from the level's own data, not from the profile
            // entries written by ToLevelSelect, where entry 4 would give 10.
            Assert.Equal(4, host.Get(() => host.State.GetPlayers().Count));
            MessageBoxScreen box = host.State.GetMessageBoxScreen();
            host.WaitFor(() => box.ScreenState == ScreenState.Active, 30);
            Assert.True(host.Get(() => host.State.Paused));
            Assert.Equal("Start", host.Get(() => box.MenuEntryList[box.mPrimaryPlayerIndex].SelectedEntry.Text));
            Press(host, GameHost.ButtonA, () => !host.State.Paused);

            host.Run(() =>
            {
                GameModeTests.Hold(((GameModeClusterMuster)host.State.GameMode).MusterOrbitron, (Character)host.State.GetLocalPlayers()[0].Actor);
                // Holding the orbitron and then advancing the mode by 60 seconds reaches the 60
                // limit in a single update.
                host.State.GameMode.Update(GameModeTests.Seconds(60));
            });
            host.WaitFor(() => host.State.GamerState == GamerState.Results && box.ScreenState == ScreenState.Active, 30);
            Assert.Equal("Level Complete", GameModeTests.Message(host, box));
            Assert.Equal(4, host.Get(() => host.Game.ProfileManager.Data.LevelUnlocked));
            Assert.Equal(new[] { "Continue", "Restart", "Quit" }, host.Get(() => box.MenuEntryList[box.mPrimaryPlayerIndex].Select(e => e.Text).ToArray()));

            Select(host, box, "Continue");
            // The same box closes after the results and opens again with the briefing. The
            // IsExiting check keeps the closing box from passing for the new one.
            Press(host, GameHost.ButtonA, () => host.State.GamerState == GamerState.Playing && host.State.Paused && !box.IsExiting && box.ScreenState == ScreenState.Active);
            Assert.Equal(4, host.Get(() => host.State.Level));
            Assert.Equal(host.Get(() => LevelDB.sInstance.Levels[4].Name), GameModeTests.Message(host, box));
            Assert.Equal(GameModeEnum.TeamDeathMatch, host.Get(() => host.State.mProperties.mGameModeEnum));
        }

        // Job 15: Start in play pauses it (the clock stands still) with Continue, Restart and Quit: Continue plays
        // on, Restart begins the round afresh, Quit ends the match and goes back to the main menu.
        [Fact]
        public void StartPausesPlayAndThePauseBoxContinuesRestartsAndQuits()
        {
            StartMatch(host, false, GameModeEnum.DeathMatch);
            // The pause box is a private field of GameplayScreen, read through reflection.
            MessageBoxScreen pause = host.Get(() => (MessageBoxScreen)typeof(GameplayScreen).GetField("pauseMessageBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.State.mGameplayScreen));
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);

            Press(host, GameHost.ButtonStart, () => pause.ScreenState == ScreenState.Active);
            Assert.True(host.Get(() => host.State.Paused));
            Assert.Equal(new[] { "Continue", "Restart", "Quit" }, host.Get(() => pause.MenuEntryList[pause.mPrimaryPlayerIndex].Select(e => e.Text).ToArray()));
            float paused = host.Get(() => host.State.GameMode.TimeRemaining);
            host.Frames(10);
            Assert.Equal(paused, host.Get(() => host.State.GameMode.TimeRemaining));

            Select(host, pause, "Continue");
            Press(host, GameHost.ButtonA, () => !host.State.Paused);
            host.WaitFor(() => host.State.GameMode.TimeRemaining < paused, 30);

            host.Run(() =>
            {
                Character enemy = (Character)host.State.GetAIPlayers()[0].Actor;
                // Twice the maximum health kills the AI ship from any health up to that, giving
                // the local player a score of 1.
                enemy.ModifyHealth(-2 * enemy.MaxHealth, local);
            });
            // Waiting for the pause box to leave the screen manager keeps the next Start from
            // landing on a box that is still closing.
            host.WaitFor(() => local.PlayerData.Score == 1 && !host.Game.mScreenManager.ScreenAdded(pause), 30);
            Press(host, GameHost.ButtonStart, () => pause.ScreenState == ScreenState.Active);
            Select(host, pause, "Restart");
            float played = host.Get(() => host.State.GameMode.TimeRemaining);
            // After Restart the clock counts from the start again, so it reads more than it did
            // just before.
            Press(host, GameHost.ButtonA, () => !host.State.Paused && host.State.GameMode.TimeRemaining > played);
            Assert.Equal(0, host.Get(() => local.PlayerData.Score));
            Assert.Equal(GamerState.Playing, host.Get(() => host.State.GamerState));

            host.WaitFor(() => !host.Game.mScreenManager.ScreenAdded(pause), 30);
            Press(host, GameHost.ButtonStart, () => pause.ScreenState == ScreenState.Active);
            Select(host, pause, "Quit");
            Press(host, GameHost.ButtonA, () => host.State.mMainMenuScreen.ScreenState == ScreenState.Active);
            Assert.Equal(GamerState.Menu, host.Get(() => host.State.GamerState));
            Assert.Null(host.Get(() => host.State.NetworkSession));
        }
    }
}
