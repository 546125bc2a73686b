/*
 * Runs cluster mode between two teams. The inherited Update still sets each player's score to its
 * orbitron count and respawns characters, but skips its free-for-all finish in team games. This
 * Update then lets the host end the match through TeamFinalise once either team score reaches the
 * limit or time runs out. Drawing switches to the team scoreboard labelled "Clusters".
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    class GameModeTeamClusterMaster : GameModeClusterMaster
    {
        public GameModeTeamClusterMaster(GameState gameState) : base(gameState)
        {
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

            base.Update(gameTime);

            // Either team reaching the limit is enough; only team indices 0 and 1 are checked.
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
            DrawTeam("Clusters", renderer, localPlayer);

            // The enemy team's first entry gets a marker only when the local team trails, and only
            // if that ship is alive and its own score beats the local player's.
            if (mTeamScore[GetTeamIndex(localPlayer)] < mTeamScore[GetEnemyTeamIndex(localPlayer)] && mTeamPlayers[GetEnemyTeamIndex(localPlayer)][0] != null)
            {
                Character character = mTeamPlayers[GetEnemyTeamIndex(localPlayer)][0].Actor as Character;
                if (character != null && character.Alive &&
                    mTeamPlayers[GetEnemyTeamIndex(localPlayer)][0].PlayerData.Score > localPlayer.PlayerData.Score)
                {
                    DrawTarget(renderer, localPlayer, character, character.GetColor());
                }
            }
        }

        public override void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawTeamOverview("Clusters", renderer, localPlayer);
        }
    }
}
