/*
 * Scores each player by the seconds their actor has held the muster orbitron, the orbitron flagged
 * mIsMuster, which counts as held while it has a parent. The held time accumulates as a float per
 * Player.UniqueId and is copied into the score truncated to whole seconds. Update adds the time,
 * runs the base update, has the host respawn dead characters whose timer ran out, and in
 * free-for-all ends the game on the host. Team games leave ending to the subclass.
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    class GameModeClusterMuster : GameMode
    {
        // seconds each player has held the muster orbitron, by Player.UniqueId
        float[] mHeldTime = new float[256];

        public GameModeClusterMuster(GameState gameState) : base(gameState)
        {
            mPlayerComparer = new PlayerScoreComparer();
        }

        public Orbitron MusterOrbitron
        {
            get
            {
                // The first flagged orbitron wins; null when none exists.
                foreach (Orbitron orbitron in mGameState.World.GetOrbitrons())
                {
                    if (orbitron.mIsMuster)
                    {
                        return orbitron;
                    }
                }
                return null;
            }
        }

        public Player Musterer
        {
            get
            {
                Orbitron orbitron = MusterOrbitron;
                // A muster orbitron with no parent is loose, so nobody holds it.
                if (orbitron == null || orbitron.GetParent() == null)
                {
                    return null;
                }
                return orbitron.GetParent().Owner;
            }
        }

        public override void Reset()
        {
            for (int i = 0; i < mHeldTime.Length; i++)
            {
                mHeldTime[i] = 0;
            }

            base.Reset();
        }

        public override void Update(GameTime gameTime)
        {
            if (mGameOver)
            {
                return;
            }

            Player musterer = Musterer;
            if (musterer != null)
            {
                // The fraction stays in mHeldTime: 2.6 s held gives a score of 2, and the 0.6
                // carries on.
                mHeldTime[musterer.UniqueId] += (float)gameTime.ElapsedGameTime.TotalSeconds;
                musterer.PlayerData.Score = (int)mHeldTime[musterer.UniqueId];
            }

            base.Update(gameTime);

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                Character c = player.Actor as Character;
                // Only the host respawns, and only once RespawnTimer has reached zero.
                if (c != null && !c.Alive && c.RespawnTimer <= 0 && mGameState.NetworkSession.IsHost)
                {
                    mGameState.World.RespawnCharacter(c);
                }
            }

            if (!mGameState.IsTeamGame())
            {
                // Only the first entry of mPlayers, read after base.Update, is compared with
                // mLimit.
                if (mPlayers[0].PlayerData.Score >= mLimit || mTimeRemaining == 0)
                {
                    if (mGameState.IsHost())
                    {
                        Finalise(true);
                    }
                }
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            Draw("Musters", renderer, localPlayer);

            Orbitron orbitron = MusterOrbitron;
            // The marker shows for every player except the holder.
            if (orbitron != null && orbitron.Alive && Musterer != localPlayer)
            {
                DrawTarget(renderer, localPlayer, orbitron, orbitron.GetColor());
            }
        }

        public override void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawOverview("Musters", renderer, localPlayer);
        }
    }
}
