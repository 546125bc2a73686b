using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace GameProject1.Tests
{
    // The play rules of the actors, in worlds built as the game builds them (World.CreateLevel on a level of
    // Content/Levels, ships of GameState's players spawned by World) and run by World.Update on the game thread.
    [Collection("Game")]
    public class ActorRuleTests
    {
        /// <summary>
        /// At 60 updates per second of game time, Play(world, 2.0f) runs about 120 updates.
        /// </summary>
        const float Frame = 1.0f / 60.0f;

        // One world for these tests, rebuilt for each level as GameState rebuilds its own.
        static World sWorld;

        GameHost mHost = GameHost.Instance;

        static World CreateWorld(string levelName)
        {
            // A name that is not in LevelDB gives -1 here.
            int level = LevelDB.sInstance.Levels.FindIndex(l => l.Name == levelName);
            // CreateLevel may put a new world in sWorld, so the world is read only after it
            // returns.
            World.CreateLevel(ref sWorld, Game1.sInstance, level, World.WorldCreationType.Full, true);
            return sWorld;
        }

        // The ship of a new computer player with no AI steering it (it only moves as the world moves it).
        static Character SpawnShip(World world, Vector2 position)
        {
            Player player = Game1.sInstance.GameState.AddAIPlayer(new PlayerData(CharacterType.Plasma, 0, PlayerIndex.One, "Ship", TeamEnum.TeamNone, PlayerData.STARTING_RANK));
            return world.SpawnCharacter(null, player, position, false);
        }

        // World.Update once per frame (as GameState.Update does) for up to seconds of game time, until the condition holds.
        static void Play(World world, float seconds, Func<bool> until)
        {
            // Every update sees one frame elapsed and a total game time that stays at zero.
            GameTime gameTime = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Frame));
            // The condition is checked before each update, so one that already holds runs no
            // update. The float sum of Frame decides the exact count, which can be one update more
            // or less than seconds × 60.
            for (float time = 0.0f; time < seconds && !until(); time += Frame)
            {
                world.Update(gameTime);
            }
        }

        static void Play(World world, float seconds)
        {
            // With no stop condition, this always runs the whole time.
            Play(world, seconds, () => false);
        }

        // Issue 3: a ship's fire event reaches World.HandleActorEvents, whose projectile hits the ship ahead, not the shooter.
        [Fact]
        public void AShipsShotIsSpawnedByTheWorldAndDamagesTheShipItHits()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Empty");
                Character shooter = SpawnShip(world, new Vector2(0, 0));
                Character target = SpawnShip(world, new Vector2(200, 0));
                Play(world, Character.SPAWN_TIME + 0.1f); // both leave their spawn invincibility

                shooter.FireDir = Vector2.UnitX;
                // Fires once directly, since no AI or input steers these ships.
                shooter.UpdateFire(0.0f);
                // Stops at the first damage, so later hits cannot change what is checked.
                Play(world, 2.0f, () => target.GetHealth() < target.MaxHealth);

                Assert.True(target.GetHealth() < target.MaxHealth);
                // Full health on the shooter shows that its own projectile never hit it.
                Assert.Equal(shooter.MaxHealth, shooter.GetHealth());
            });
        }

        // Issue 4: a shot that takes the last of a ship's health kills it, and the shooter is its killer.
        [Fact]
        public void AShotKillsAShipWithLessHealthThanItsDamage()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Empty");
                Character shooter = SpawnShip(world, new Vector2(0, 0));
                Character target = SpawnShip(world, new Vector2(0, 200));
                Play(world, Character.SPAWN_TIME + 0.1f);
                // Less than one shot's damage, so a single hit must kill.
                target.SetHealth(0.1f);

                shooter.FireDir = Vector2.UnitY;
                shooter.UpdateFire(0.0f);
                Play(world, 2.0f, () => !target.Alive);

                Assert.False(target.Alive);
                // The killer is the shooter's owning player, not its ship.
                Assert.Same(shooter.Owner, target.Killer);
            });
        }

        // Issue 4: a sun's gravity pulls a ship towards it.
        [Fact]
        public void GravityPullsAShipTowardsTheSun()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Star");
                Character ship = SpawnShip(world, new Vector2(800, 0));
                Play(world, 1.0f);

                // In one second the ship must move more than 10 units inwards from x = 800 while
                // drifting less than 1 unit sideways.
                Assert.True(ship.mPosition.X < 790.0f, "ship at " + ship.mPosition);
                Assert.True(Math.Abs(ship.mPosition.Y) < 1.0f, "ship at " + ship.mPosition);
            });
        }

        // Issue 4: a ship that touches a sun dies.
        [Fact]
        public void ASunKillsAShipThatTouchesIt()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Star");
                Actor sun = world.GetGravityActors()[0];
                // Spawned far away so it outlives its spawn invincibility before it is placed
                // against the sun.
                Character ship = SpawnShip(world, new Vector2(1800, 1800));
                Play(world, Character.SPAWN_TIME + 0.1f);

                // The centres are 4 units closer than the sum of the radii, so the two bodies
                // overlap by 4 units.
                ship.Position = sun.mPosition + new Vector2(sun.mRadius + ship.mRadius - 4.0f, 0);
                // 0.1 s is about 6 updates.
                Play(world, 0.1f, () => !ship.Alive);

                Assert.False(ship.Alive);
            });
        }

        // Issue 4: a ship that falls into a black hole comes out of the white hole it is linked to, which pushes it away.
        [Fact]
        public void ABlackHoleSendsAShipOutOfItsWhiteHole()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Holes");
                Actor blackHole = world.GetGravityActor("BlackHole0");
                Actor whiteHole = world.GetGravityActor("WhiteHole0");
                // The ship starts 8 units from the black hole's centre.
                Character ship = SpawnShip(world, blackHole.mPosition + new Vector2(8, 0));
                Play(world, 0.1f, () => Vector2.Distance(ship.mPosition, whiteHole.mPosition) < whiteHole.mRadius);

                float distance = Vector2.Distance(ship.mPosition, whiteHole.mPosition);
                Assert.True(distance < whiteHole.mRadius, "ship at " + ship.mPosition);
                Assert.True(ship.Alive);

                Play(world, 0.5f); // the white hole pushes it away
                // In 0.5 s it must move more than 10 units further from the white hole's centre
                // than where it came out.
                Assert.True(Vector2.Distance(ship.mPosition, whiteHole.mPosition) > distance + 10.0f, "ship at " + ship.mPosition);
            });
        }

        // Issue 12: an explosion (two shots that meet) damages the orbitrons around it, not only the ships.
        [Fact]
        public void AnExplosionDamagesTheOrbitronsNearIt()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Empty");
                Character ship = SpawnShip(world, new Vector2(0, 0));
                ship.CreateOrbitrons(2, true);
                Play(world, Character.SPAWN_TIME + 0.1f);
                Orbitron orbitron = ship.GetOrbitrons()[0];
                float health = orbitron.GetHealth();

                // Centred on the orbitron itself, so the orbitron lies inside the explosion.
                world.ApplyExplosionDamage(orbitron.mPosition, 10.0f, null, null);

                Assert.True(orbitron.GetHealth() < health);
            });
        }

        // Issue 12: a send tick sends the critical events before the collision events, and a collision of a ship or of
        // a free orbitron is still pending for the collision events after them.
        [Fact]
        public void CollisionsStayPendingPastTheCriticalEvents()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Empty");
                Character ship = SpawnShip(world, new Vector2(0, 0));
                Orbitron orbitron = world.CreateOrbitron(-1);
                orbitron.Initialize(new Vector2(20, 0), CharacterType.Fuzz, true);
                ship.ApplyCollision(orbitron);

                // SendCriticalEvents is not public, so it is reached by reflection. If it is
                // renamed, GetMethod gives null and the call throws.
                typeof(World).GetMethod("SendCriticalEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(world, null);

                Assert.Equal(World.PacketTypes.Collision, ship.PendingPacket);
                Assert.Equal(World.PacketTypes.Collision, orbitron.PendingPacket);
            });
        }

        // Issue 4: a black hole with no white hole destroys the ship that falls into it.
        [Fact]
        public void ABlackHoleWithNoWhiteHoleDestroysAShip()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Black Hole");
                Actor blackHole = world.GetGravityActors()[0];
                Character ship = SpawnShip(world, new Vector2(1800, 1800));
                Play(world, Character.SPAWN_TIME + 0.1f);

                ship.Position = blackHole.mPosition + new Vector2(8, 0);
                Play(world, 0.1f, () => !ship.Alive);

                Assert.False(ship.Alive);
            });
        }

        // Issue 4: in a hosted match a ship that touches a power-up collects it and has its effect for the effect's lifetime.
        [Fact]
        public void APowerUpIsCollectedAndWearsOff()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                GameState state = mHost.State;
                // An offline match's session as the level select creates it, its player as the lobby and GameState make it.
                NetworkSession session = NetworkSession.EndCreate(NetworkSession.BeginCreate(NetworkSessionType.Local,
                    new[] { Gamer.SignedInGamers[PlayerIndex.One] }, 4, 0, new NetworkSessionProperties(), null, null));
                state.NetworkSession = session;
                // The finally block ends the session even when an assertion fails, so later tests
                // do not start inside a match.
                try
                {
                    PlayerSet playerSet = new PlayerSet();
                    playerSet.Players.Add(new PlayerData(CharacterType.Plasma, 0, PlayerIndex.One, "Ship", TeamEnum.TeamNone, PlayerData.STARTING_RANK));
                    // The lobby keeps a gamer's PlayerSet in Tag.
                    session.LocalGamers[0].Tag = playerSet;
                    Player player = state.CreateHumanPlayer(session.LocalGamers[0], playerSet.Players[0]);
                    state.AttachAI(player, 0, AILevel.Novice);
                    World world = CreateWorld("Empty");
                    world.GenerateWorld();
                    Character ship = (Character)player.Actor;
                    // This needs GenerateWorld to have placed at least one power-up.
                    PowerUp powerUp = world.GetPowerUps()[0];

                    ship.Position = powerUp.mPosition;
                    // A single update is enough to collect it.
                    Play(world, Frame);
                    Assert.False(powerUp.Alive);
                    Assert.True(ship.HasPowerUp(powerUp.mType));

                    // A 0.5 s margin past the lifetime before the effect must be gone.
                    Play(world, powerUp.mEffectLifetime + 0.5f, () => !ship.HasPowerUp(powerUp.mType));
                    Assert.False(ship.HasPowerUp(powerUp.mType));
                }
                finally
                {
                    state.SetState(GamerState.Menu); // the session ends and the players go, as when a match is left
                }
            });
        }

        // Issue 4: a registered effect (Content/Particles/Spawn.xml) emits when spawned and dies out, again and again.
        [Fact]
        public void AParticleEffectSpawnsParticlesAndDies()
        {
            mHost.ToMainMenu();
            mHost.Run(() =>
            {
                World world = CreateWorld("Empty");
                GameTime gameTime = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Frame));
                // Twenty rounds show that an effect that has died can be spawned again.
                for (int spawn = 0; spawn < 20; ++spawn)
                {
                    ParticleEffect effect = world.mParticleEffectManager.SpawnEffect(ParticleEffectType.Spawn, new Vector2(100, 100));
                    world.PreDraw(gameTime); // the world's PreDraw updates its particles, as each drawn frame does
                    Assert.NotEmpty(effect.mParticles);

                    // 90 updates are 1.5 s of game time.
                    for (int frame = 0; frame < 90; ++frame)
                    {
                        world.PreDraw(gameTime);
                    }
                    Assert.True(effect.mStopped);
                    Assert.Empty(effect.mParticles);
                }
            });
        }
    }
}
