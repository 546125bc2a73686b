/*
 * Runs frag mode between two teams. The inherited Deathmatch update still respawns characters, but
 * its free-for-all finish is skipped in team games. Instead, this Update lets the host end the
 * match through TeamFinalise when either team score reaches the limit or time runs out.
 * CharacterDestroyed replaces the free-for-all scoring with rules that take teams into account.
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    class GameModeTeamDeathmatch : GameModeDeathmatch
    {
        public GameModeTeamDeathmatch(GameState gameState) : base(gameState)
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

            if (mTeamScore[0] >= mLimit || mTeamScore[1] >= mLimit || mTimeRemaining == 0)
            {
                if (mGameState.IsHost())
                {
                    TeamFinalise(true);
                }
            }
        }

        public override void CharacterDestroyed(Character character, Player killer)
        {
            if (mGameOver)
            {
                return;
            }

            if (killer != null)
            {
                // Killing an enemy gives the killer a point, and killing a teammate costs the
                // killer one. The free-for-all campaign rule does not apply here.
                if (killer.PlayerData.mTeamId != character.Owner.PlayerData.mTeamId)
                {
                    killer.PlayerData.Score += 1;
                }
                else
                {
                    killer.PlayerData.Score -= 1;
                }
            }
            else
            {
                // With no killer, the victim's owner loses a point.
                character.Owner.PlayerData.Score -= 1;
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            DrawTeam("Frags", renderer, localPlayer);

            // A marker is drawn only while the local team trails, and only on a living enemy whose
            // score beats the local player's.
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
            DrawTeamOverview("Frags", renderer, localPlayer);
        }
    }
}
