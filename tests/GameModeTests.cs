using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    [Collection("Game")]
    public class GameModeTests
    {
        /// <summary>
        /// Every test class gets the same process-wide host, so each test starts from whatever
        /// screen the one before it left.
        /// </summary>
        GameHost host = GameHost.Instance;

        internal static GameTime Seconds(float seconds)
        {
            // Only the elapsed time is set, and the total stays zero. For example, Seconds(2)
            // hands the mode two seconds in a single update.
            return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// 1/60 s is about 0.0167 s, one frame at 60 updates a second.
        /// </summary>
        static GameTime Frame { get { return Seconds(1 / 60.0f); } }

        static string Winner(GameState state, Player player)
        {
            if (state.IsTeamGame())
            {
                // TeamA is reported as "Blue Team". This is the text the results box puts before "
                // Wins!".
                return player.PlayerData.mTeamId == TeamEnum.TeamA ? "Blue Team" : "Red Team";
            }
            return player.PlayerData.Name;
        }

        MessageBoxScreen ResultsBox()
        {
            host.WaitFor(() => host.State.GamerState == GamerState.Results && host.State.GetMessageBoxScreen().ScreenState == ScreenState.Active, 30);
            return host.State.GetMessageBoxScreen();
        }

        internal static string Message(GameHost host, MessageBoxScreen box)
        {
            // The box's private message list is read through reflection on the game thread. Only
            // its first line is taken.
            return host.Get(() => ((List<string>)typeof(MessageBoxScreen).GetField("message", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box))[0]);
        }

        // The ship touches the orbitron: it joins the ship's cluster (taken from any ship that held it).
        internal static void Hold(Orbitron orbitron, Character ship)
        {
            // The orbitron is put at the ship's position so it is where the ship touches it before
            // being attached.
            orbitron.Position = ship.mPosition;
            ship.AttachOrbitron(orbitron);
        }

        // Ends the round through the mode's own rule, on the game thread, with the local player's side ahead.
        static void EndByTheModesRule(GameState state, LocalPlayer local)
        {
            GameMode mode = state.GameMode;
            Character ship = (Character)local.Actor;
            int limit = state.mProperties.mLimit;
            // In a free-for-all every other player is an enemy. In a team mode only the other
            // team's players are.
            List<Character> enemies = state.GetPlayers()
                .Where(p => p != local && (!state.IsTeamGame() || p.PlayerData.mTeamId != local.PlayerData.mTeamId))
                .Select(p => (Character)p.Actor).ToList();

            switch (state.mProperties.mGameModeEnum)
            {
                case GameModeEnum.DeathMatch:
                case GameModeEnum.TeamDeathMatch:
                    // The local ship destroys as many enemies as the frag limit; the world tells the mode of each.
                    foreach (Character enemy in enemies.Take(limit))
                    {
                        // Twice the maximum health destroys the ship however much health it has
                        // left.
                        enemy.ModifyHealth(-2 * enemy.MaxHealth, local);
                    }
                    break;
                case GameModeEnum.Survivor:
                case GameModeEnum.TeamSurvivor:
                    // Every enemy loses its only life; the local side survives two seconds longer.
                    foreach (Character enemy in enemies)
                    {
                        enemy.ModifyHealth(-2 * enemy.MaxHealth, local);
                    }
                    // The world handles the deaths before the mode counts who is left.
                    state.World.Update(Frame);
                    mode.Update(Seconds(2));
                    break;
                case GameModeEnum.ClusterMaster:
                case GameModeEnum.TeamClusterMaster:
                    // The local ship gathers as many free orbitrons as the cluster limit (the world spawns more).
                    while (ship.GetOrbitrons().Count < limit)
                    {
                        // The Muster orbitron and orbitrons already held are passed over. When
                        // none is free, one is spawned and the loop looks again, until the cluster
                        // reaches the limit.
                        Orbitron orbitron = state.World.GetOrbitrons().FirstOrDefault(o => o.GetParent() == null && !o.mIsMuster);
                        if (orbitron == null)
                        {
                            state.World.SpawnOrbitron(null);
                            continue;
                        }
                        Hold(orbitron, ship);
                    }
                    mode.Update(Frame);
                    break;
                case GameModeEnum.ClusterMuster:
                case GameModeEnum.TeamClusterMuster:
                    // The local ship holds the Muster orbitron for the limit in seconds.
                    Hold(((GameModeClusterMuster)mode).MusterOrbitron, ship);
                    // All the limit's seconds arrive in a single update.
                    mode.Update(Seconds(limit));
                    break;
            }
        }

        // Jobs 8-14 and 25: each of the eight modes ends through its own rule (frags, last survivors, cluster size,
        // Muster seconds) and shows its results box with the winner, and the win raises the local player's rank (Elo),
        // which the profile keeps.
        [Theory]
        [InlineData(GameModeEnum.DeathMatch)]
        [InlineData(GameModeEnum.TeamDeathMatch)]
        [InlineData(GameModeEnum.Survivor)]
        [InlineData(GameModeEnum.TeamSurvivor)]
        [InlineData(GameModeEnum.ClusterMaster)]
        [InlineData(GameModeEnum.TeamClusterMaster)]
        [InlineData(GameModeEnum.ClusterMuster)]
        [InlineData(GameModeEnum.TeamClusterMuster)]
        public void EachModePlaysToItsResultsBox(GameModeEnum gameMode)
        {
            PlayTests.StartMatch(host, false, gameMode);
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            host.WaitFor(() => local.Actor.Age > Character.SPAWN_TIME, 30);
            // The rank is read before the round ends so that the rise from the win can be
            // compared.
            int rank = host.Get(() => local.PlayerData.Rank);

            // The whole ending runs in one action, so no update of the game falls between its
            // steps.
            host.Run(() => EndByTheModesRule(host.State, local));

            MessageBoxScreen box = ResultsBox();
            Assert.Equal(Winner(host.State, local) + " Wins!", Message(host, box));
            Assert.Equal(new[] { "Restart", "Quit" }, host.Get(() => box.MenuEntryList[box.mPrimaryPlayerIndex].Select(e => e.Text).ToArray()));
            Assert.Equal(GameMode.GameModeResult.LocalWin, host.Get(() => host.State.GameMode.mResult));
            Assert.True(host.Get(() => local.PlayerData.Rank) > rank, "a win raises the rank");
            // The rank in the profile must equal the player's own, so the profile keeps the raised
            // value.
            Assert.Equal(host.Get(() => local.PlayerData.Rank), host.Get(() => host.Game.ProfileManager.Data.Rank));
            // Behind the box the play fades into the overview of the whole map with the scores.
            FieldInfo gameOverAlpha = typeof(GameplayScreen).GetField("mGameOverAlpha", BindingFlags.NonPublic | BindingFlags.Instance);
            // The comparison is exact, so the fade must end at exactly 1.0f.
            host.WaitFor(() => (float)gameOverAlpha.GetValue(host.State.mGameplayScreen) == 1.0f, 30);
            host.Frames(2);
        }

        // Issue 12: the modes' score loops allow for a player with no ship at that moment, and so do their rules after
        // them: Cluster Master goes on, Survivor ends when the only human is out of lives and has no ship.
        [Fact]
        public void AClusterMasterOrSurvivorRoundGoesOnWithAPlayerWhoHasNoShip()
        {
            PlayTests.StartMatch(host, false, GameModeEnum.ClusterMaster);
            host.Run(() =>
            {
                // The ships are saved so the finally block can give each player its own ship back,
                // even if Update throws. A later match then finds ships in place.
                Dictionary<Player, Actor> ships = host.State.GetPlayers().ToDictionary(p => p, p => p.Actor);
                host.State.GetPlayers().ForEach(p => p.Actor = null);
                try
                {
                    host.State.GameMode.Update(Frame);
                }
                finally
                {
                    host.State.GetPlayers().ForEach(p => p.Actor = ships[p]);
                }
                // Checked after the ships are back, so a failing assert leaves no player without a
                // ship.
                Assert.False(host.State.GameMode.mGameOver);
            });

            PlayTests.StartMatch(host, false, GameModeEnum.Survivor);
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            host.Run(() =>
            {
                Actor ship = local.Actor;
                // With no lives left and no ship, the only human is out of the round.
                local.PlayerData.Lives = 0;
                local.Actor = null;
                try
                {
                    host.State.GameMode.Update(Frame);
                }
                finally
                {
                    local.Actor = ship;
                }
                Assert.True(host.State.GameMode.mGameOver);
            });
            ResultsBox();
        }

        // Issue 12: when the local player's team survives, the local player wins, even when a team mate with more
        // lives heads the team; the ranking at the end counts players who have no ship.
        [Fact]
        public void TeamSurvivorIsWonByTheLocalTeamWhoeverHeadsIt()
        {
            PlayTests.StartMatch(host, false, GameModeEnum.TeamSurvivor);
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            host.WaitFor(() => local.Actor.Age > Character.SPAWN_TIME, 30);

            host.Run(() =>
            {
                GameState state = host.State;
                Player mate = state.GetAIPlayers().First(p => p.PlayerData.mTeamId == local.PlayerData.mTeamId);
                // One life more than the local player puts the team mate at the head of the team.
                mate.PlayerData.Lives = local.PlayerData.Lives + 1;
                List<Player> enemies = state.GetPlayers().Where(p => p.PlayerData.mTeamId != local.PlayerData.mTeamId).ToList();
                foreach (Player enemy in enemies)
                {
                    ((Character)enemy.Actor).ModifyHealth(-2 * ((Character)enemy.Actor).MaxHealth, local);
                }
                // The world handles the deaths before the mode ranks the players. Then one enemy
                // loses its ship as well, so the ranking meets a player with none.
                state.World.Update(Frame);
                Actor gone = enemies[0].Actor;
                enemies[0].Actor = null;
                try
                {
                    state.GameMode.Update(Frame);
                }
                finally
                {
                    enemies[0].Actor = gone;
                }
            });

            Assert.Equal(Winner(host.State, local) + " Wins!", Message(host, ResultsBox()));
            Assert.Equal(GameMode.GameModeResult.LocalWin, host.Get(() => host.State.GameMode.mResult));
        }

        // Issue 12: a ship that respawns while the map holds its orbitrons (more than there are players) still gets its
        // own cluster, as a ship that spawns does.
        [Fact]
        public void ARespawnedShipComesBackWithItsOrbitrons()
        {
            PlayTests.StartMatch(host, false, GameModeEnum.DeathMatch);
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            host.Run(() =>
            {
                Character ship = (Character)local.Actor;
                // With at least MaximumPlayers orbitrons on the map, the respawn happens while the
                // map holds more than the players.
                Assert.True(host.State.World.GetOrbitrons().Count >= World.MaximumPlayers);
                ship.ModifyHealth(-2 * ship.MaxHealth, null);
                host.State.World.Update(Frame);
                // Respawned straight after one world update, with no wait for the spawn timer.
                host.State.World.RespawnCharacter(ship);
                Assert.NotEmpty(ship.GetOrbitrons());
            });
        }

        // Issue 6: in Muster Cluster the player whose ship holds the Muster orbitron scores the seconds held, and
        // reaching the limit ends the round with that player as the winner.
        [Fact]
        public void HoldingTheMusterOrbitronScoresSecondsAndTheLimitEndsTheRoundWithTheHolder()
        {
            PlayTests.StartMatch(host, false, GameModeEnum.ClusterMuster);
            // An AI holder makes the expected result Win rather than LocalWin.
            Player holder = host.Get(() => host.State.GetAIPlayers().First(p => p.Actor.Alive));

            host.Run(() =>
            {
                GameModeClusterMuster mode = (GameModeClusterMuster)host.State.GameMode;
                Hold(mode.MusterOrbitron, (Character)holder.Actor);
                Assert.Same(holder, mode.Musterer);
                // A snapshot taken before any seconds pass, so each player's gain can be measured.
                Dictionary<Player, int> scores = host.State.GetPlayers().ToDictionary(p => p, p => p.PlayerData.Score);

                // Five seconds held add exactly 5 to the holder's score and nothing to anyone
                // else's.
                mode.Update(Seconds(5));
                Assert.Equal(scores[holder] + 5, holder.PlayerData.Score);
                Assert.All(host.State.GetPlayers().Where(p => p != holder), p => Assert.Equal(scores[p], p.PlayerData.Score));
                Assert.False(mode.mGameOver);

                // With a limit of L, 5 seconds and then L - 5 seconds add up to exactly L.
                mode.Update(Seconds(host.State.mProperties.mLimit - 5));
                Assert.True(mode.mGameOver);
            });

            Assert.Equal(holder.PlayerData.Name + " Wins!", Message(host, ResultsBox()));
            Assert.Equal(GameMode.GameModeResult.Win, host.Get(() => host.State.GameMode.mResult));
        }

        // Issue 6: in Team Muster Cluster the seconds a ship holds the Muster orbitron count for its team, and the
        // team that reaches the limit wins the round.
        [Fact]
        public void TheTeamHoldingTheMusterOrbitronReachesTheLimitAndWins()
        {
            PlayTests.StartMatch(host, false, GameModeEnum.TeamClusterMuster);
            LocalPlayer local = host.Get(() => host.State.GetLocalPlayers()[0]);
            // The holder comes from the other team, so the round is won by a side that is not the
            // local player's.
            Player holder = host.Get(() => host.State.GetAIPlayers().First(p => p.Actor.Alive && p.PlayerData.mTeamId != local.PlayerData.mTeamId));

            host.Run(() =>
            {
                GameModeTeamClusterMuster mode = (GameModeTeamClusterMuster)host.State.GameMode;
                Hold(mode.MusterOrbitron, (Character)holder.Actor);
                Assert.Same(holder, mode.Musterer);

                // L - 1 seconds leaves the team one second short. The next second reaches the
                // limit exactly, and that ends the round.
                mode.Update(Seconds(host.State.mProperties.mLimit - 1));
                Assert.False(mode.mGameOver);
                mode.Update(Seconds(1));
                Assert.True(mode.mGameOver);
            });

            Assert.Equal(Winner(host.State, holder) + " Wins!", Message(host, ResultsBox()));
            Assert.Equal(GameMode.GameModeResult.Win, host.Get(() => host.State.GameMode.mResult));
        }
    }
}
