/*
 * Team version of the muster mode. The base class still accumulates held time per player. This
 * class then ends the game on the host when either team score reaches the limit or time runs out.
 * It draws team scores and marks the orbitron only for players outside the holder's team.
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    class GameModeTeamClusterMuster : GameModeClusterMuster
    {
        public GameModeTeamClusterMuster(GameState gameState) : base(gameState)
        {
        }

        public override void Update(GameTime gameTime)
        {
            if (mGameOver)
            {
                return;
            }

            base.Update(gameTime);

            // Only team indices 0 and 1 are checked against the limit.
            if (mTeamScore[0] >= mLimit || mTeamScore[1] >= mLimit || mTimeRemaining == 0)
            {
                if (mGameState.IsHost())
                {
                    TeamFinalise(true);
                }
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawTeam("Musters", renderer, localPlayer);

            Orbitron orbitron = MusterOrbitron;
            Player musterer = Musterer;
            // The marker shows when the orbitron is loose or held by the other team, so the holder
            // and teammates don't see it.
            if (orbitron != null && orbitron.Alive &&
                (musterer == null || musterer.PlayerData.mTeamId != localPlayer.PlayerData.mTeamId))
            {
                DrawTarget(renderer, localPlayer, orbitron, orbitron.GetColor());
            }
        }

        public override void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawTeamOverview("Musters", renderer, localPlayer);
        }
    }
}
