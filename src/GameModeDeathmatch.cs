/*
 * Runs a free-for-all frag mode where kills reported through CharacterDestroyed change player
 * scores, which build up across the match. Update runs the shared GameMode update and has the
 * network host respawn characters whose timer has run down. In free-for-all games it then lets the
 * host end the match when the first entry of mPlayers reaches the limit or time runs out. Draw
 * labels the scoreboard "Frags" and marks the leader for players who trail it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    class GameModeDeathmatch : GameMode
    {
        public GameModeDeathmatch(GameState gameState) : base(gameState)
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

            // Scores change only through CharacterDestroyed, so unlike cluster mode nothing has to
            // be set before base.Update.
            base.Update(gameTime);

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                Character c = player.Actor as Character;
                // Only the network host respawns, and only characters whose RespawnTimer has
                // reached zero or below.
                if (c != null && !c.Alive && c.RespawnTimer <= 0 && mGameState.NetworkSession.IsHost)
                {
                    mGameState.World.RespawnCharacter(c);
                }
            }

            if (!mGameState.IsTeamGame())
            {
                // This check runs only in free-for-all games; the team subclass makes its own
                // check on team scores.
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
            Draw("Frags", renderer, localPlayer);

            // The first entry is marked only if it is not the local player, its ship is alive and
            // it is strictly ahead, so a tie draws no marker.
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
            DrawOverview("Frags", renderer, localPlayer);
        }

        public override void CharacterDestroyed(Character character, Player killer)
        {
            if (mGameOver)
            {
                return;
            }

            if (killer != null)
            {
                // The killer gains a frag, unless this is a campaign game and both killer and
                // victim belong to local players. In that case neither earns anything from hitting
                // the other.
                if (!mGameState.Campaign || killer is LocalPlayer == false || character.Owner is LocalPlayer == false)
                {
                    killer.PlayerData.Score += 1;
                }
            }
            else
            {
                // With no killer, the victim's owner loses a point, so a score can go below zero.
                character.Owner.PlayerData.Score -= 1;
            }
        }
    }
}
