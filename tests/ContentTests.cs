/*
 * Checks the game's shipped content in three ways: the LevelDB and AnimationDB that Game1 built
 * are read on the game thread through GameHost.Get, each map's XML is loaded directly by
 * LevelData.Load on the test thread, and the particle files go through a fresh
 * ParticleEffectManager on the game thread. A failing assertion names the map, level or type at
 * fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    [Collection("Game")]
    public class ContentTests
    {
        /// <summary>
        /// Every actor type a map may hold. The pairing check below also relies on "BlackHole"
        /// sorting before "WhiteHole".
        /// </summary>
        static readonly string[] sBodyTypes = { "Sun", "Planet", "Asteroid", "BlackHole", "WhiteHole" };

        // Issue 7: LevelDB.Init (run by Game1 at start) loads the 20 maps, the background and title levels, and one
        // campaign level per map with its six parameters, the campaign covering the eight game modes.
        [Fact]
        public void LevelDBLoadsEveryMapWithACampaignLevelForEach()
        {
            GameHost host = GameHost.Instance;
            // LevelDB.sInstance is read on the game thread. The host's constructor has already
            // waited for Game1 to finish initialising, so the database is filled by then.
            LevelDB levelDB = host.Get(() => LevelDB.sInstance);

            Assert.Equal(20, levelDB.Levels.Count);
            // Names must be unique because a lookup by name such as List.FindIndex returns only
            // the first match.
            Assert.Equal(20, levelDB.Levels.Select(l => l.Name).Distinct().Count());
            Assert.NotEmpty(levelDB.TitleLevel.Actors);
            Assert.NotEmpty(levelDB.BackgroundLevel.Actors);
            Assert.Equal(levelDB.Levels.Count, levelDB.CampaignLevels.Count);
            foreach (CampaignLevelData campaignLevel in levelDB.CampaignLevels)
            {
                List<byte> p = campaignLevel.Params;
                Assert.Equal(6, p.Count);
                // The params are bytes, so they are never negative, and each bound written as "<="
                // is a full range check. Desc labels the failing campaign level.
                Assert.True(p[0] <= (int)GameModeEnum.TeamClusterMuster && p[1] > 0 && p[2] >= 2 && p[2] <= 16
                    && p[3] <= (int)AILevel.Ultra && p[4] > 0 && p[5] <= 1, campaignLevel.Desc);
            }
            // Counts the distinct values of the first param. A campaign that reuses one mode for
            // several maps would give fewer than eight and fail here.
            Assert.Equal(8, levelDB.CampaignLevels.Select(c => c.Params[0]).Distinct().Count());
        }

        // Issue 7: each map holds the bodies its name says (one word per body that must be there), only bodies World
        // builds, each with an animation, and every white hole paired with a black hole through LinkName both ways.
        [Theory]
        [InlineData("SolarSystem", "Sun Planet")]
        [InlineData("BlackHole", "BlackHole")]
        [InlineData("AsteroidField", "Asteroid")]
        [InlineData("Star", "Sun")]
        [InlineData("SolarSystem2", "Sun Planet")]
        [InlineData("Empty", "")]
        [InlineData("BinarySystem", "Sun Sun")]
        [InlineData("DeadSystem", "Planet")]
        [InlineData("Holes", "BlackHole WhiteHole")]
        [InlineData("AsteroidField2", "Asteroid")]
        [InlineData("BinarySystem2", "Sun Sun")]
        [InlineData("BlackHoles", "BlackHole BlackHole")]
        [InlineData("AsteroidRings", "Asteroid")]
        [InlineData("Holes2", "BlackHole WhiteHole")]
        [InlineData("SolarSystem3", "Sun Planet")]
        [InlineData("AsteroidField3", "Asteroid")]
        [InlineData("AsteroidHole", "Asteroid BlackHole")]
        [InlineData("Holes3", "BlackHole WhiteHole")]
        [InlineData("PlanetParty", "Planet Planet")]
        [InlineData("MixedBag", "Sun Planet Asteroid BlackHole WhiteHole")]
        public void EachMapHoldsTheBodiesItsNameSays(string map, string bodies)
        {
            // The relative path resolves against the process's current directory, and no game
            // thread is needed.
            LevelData level = LevelData.Load("Content/Levels/" + map + ".xml");

            Assert.True(level.Size.X > 0 && level.Size.Y > 0);
            if (bodies == "")
            {
                // For "" the Split below with RemoveEmptyEntries yields no words, so the group
                // loop does nothing and emptiness is checked here instead.
                Assert.Empty(level.Actors);
            }
            // Grouping counts repeats. For example, "Sun Sun" gives one group of two, so
            // BinarySystem needs at least two Sun actors; extra bodies beyond those named are
            // allowed.
            foreach (IGrouping<string, string> body in bodies.Split(' ', StringSplitOptions.RemoveEmptyEntries).GroupBy(b => b))
            {
                Assert.True(level.Actors.Count(a => a.Type == body.Key) >= body.Count(), map + " lacks " + body.Key);
            }
            foreach (ActorData actor in level.Actors)
            {
                Assert.Contains(actor.Type, sBodyTypes);
                // NumAnimationID is skipped by the animation test below, so an actor carrying it
                // would have no checked animation.
                Assert.NotEqual(AnimationID.NumAnimationID, actor.AnimId);
                // A black hole with no LinkName passes, as in the BlackHole map. SingleOrDefault
                // throws if two actors share the linked name, which also fails the test.
                if (actor.Type == "WhiteHole" || actor.LinkName != null)
                {
                    ActorData linked = level.Actors.SingleOrDefault(a => a.Name == actor.LinkName);
                    Assert.True(linked != null && linked.LinkName == actor.Name, actor.Name + " is not paired");
                    // The sorted pair must be exactly BlackHole then WhiteHole, so a link between
                    // two black holes or two white holes fails.
                    Assert.Equal(new[] { "BlackHole", "WhiteHole" }, new[] { actor.Type, linked.Type }.OrderBy(t => t));
                }
            }
        }

        // Issue 7: AnimationDB.Init (run by Game1 at start) gives every AnimationID the code plays a set whose frames have textures.
        [Fact]
        public void AnimationDBHasATexturedSetForEveryAnimation()
        {
            GameHost host = GameHost.Instance;
            // ToList makes the query run inside Get on the game thread. A deferred query would run
            // later on the test thread.
            List<AnimationID> missing = host.Get(() => Enum.GetValues<AnimationID>()
                .Where(id => id != AnimationID.NumAnimationID)
                .Where(id => AnimationDB.GetAnimatedTextures(id).Count == 0
                    || AnimationDB.GetAnimatedTextures(id).Any(t => t.mFrames.Count == 0 || t.mFrames.Any(f => f.mTexture == null)))
                .ToList());

            Assert.Empty(missing);
        }

        // Issue 7: every particle file loads through ViewportRenderer.CreateParticleEffectManager, and each effect emits.
        [Fact]
        public void EveryParticleFileLoadsAndEmits()
        {
            GameHost host = GameHost.Instance;
            ParticleEffectType[] types =
            {
                ParticleEffectType.MusterTrail, ParticleEffectType.FireTrail, ParticleEffectType.PlasmaTrail,
                ParticleEffectType.FuzzTrail, ParticleEffectType.FuzzProjTrail, ParticleEffectType.PlasmaProjTrail,
                ParticleEffectType.FireProjTrail, ParticleEffectType.Spawn, ParticleEffectType.Explosion
            };
            List<ParticleEffectType> silent = host.Get(() =>
            {
                // A fresh manager keeps these effects apart from any world's particles.
                ParticleEffectManager manager = ViewportRenderer.CreateParticleEffectManager();
                manager.Init(new Vector2(4096, 4096));
                // ToList spawns every effect before the single update. The list keeps the order of
                // types, so index i pairs each type with its effect.
                List<ParticleEffect> effects = types.Select(t => manager.SpawnEffect(t, Vector2.Zero)).ToList();
                // One update of 0.1 seconds must be enough for each effect to emit at least one
                // particle.
                manager.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
                return types.Where((t, i) => effects[i].mParticles.Count == 0).ToList();
            });

            Assert.Empty(silent);
        }
    }
}
