/*
 * Runs a free-for-all mode where each player's score is the number of orbitrons their living
 * character holds, recounted every frame rather than accumulated. Update rewrites the scores and
 * hands off to the shared GameMode update. In free-for-all games the host then ends the match when
 * the first entry of mPlayers reaches the limit or time runs out, and the network host respawns
 * characters whose timer has run down. Draw and DrawOverview label the shared scoreboard
 * "Clusters", and Draw marks the first entry for players who trail it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    class GameModeClusterMaster : GameMode
    {
        public GameModeClusterMaster(GameState gameState) : base(gameState)
        {
            mPlayerComparer = new PlayerScoreComparer();
        }

        public override void Initialize(int limit, float timeLimit)
        {
            base.Initialize(limit, timeLimit);
        }

        public override void Update(GameTime gameTime)
        {
            if (mGameOver)
            {
                return;
            }

            // Scores are set before base.Update, so base.Update works with this frame's counts. A
            // dead or missing ship drops straight to zero, even if it held orbitrons a moment
            // earlier.
            foreach (Player player in mPlayers)
            {
                if (player.Actor != null && player.Actor.Alive)
                {
                    player.PlayerData.Score = ((Character)player.Actor).GetOrbitrons().Count;
                }
                else
                {
                    player.PlayerData.Score = 0;
                }
            }

            base.Update(gameTime);

            if (!mGameState.IsTeamGame())
            {
                if (mPlayers[0].PlayerData.Score >= mLimit || mTimeRemaining == 0)
                {
                    if (mGameState.IsHost())
                    {
                        Finalise(true);
                        // Returning here skips the respawn pass once the match has been finalised.
                        return;
                    }
                }
            }

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                Character c = player.Actor as Character;
                // Respawn is decided only on the network host, and only after the character's
                // RespawnTimer has reached zero or below.
                if (c != null && !c.Alive && c.RespawnTimer <= 0 && mGameState.NetworkSession.IsHost)
                {
                    mGameState.World.RespawnCharacter(c);
                }
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            Draw("Clusters", renderer, localPlayer);

            // No marker is drawn when the local player is the first entry. Otherwise that entry's
            // ship is marked only while alive and strictly ahead, so a tie shows nothing.
            if (mPlayers[0] != localPlayer)
            {
                Character character = mPlayers[0].Actor as Character;
                if (character != null && character.Alive && mPlayers[0].PlayerData.Score > localPlayer.PlayerData.Score)
                {
                    DrawTarget(renderer, localPlayer, character, character.GetColor());
                }
            }
        }

        public override void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawOverview("Clusters", renderer, localPlayer);
        }
    }
}
