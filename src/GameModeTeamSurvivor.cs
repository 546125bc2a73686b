/*
 * Runs survivor mode between two teams, counting each team's players still in on every frame on
 * top of the per-player counts and scoring kept by GameModeSurvivor. These team counts drive the
 * end check, the HUD's survivor line and the choice of winner in TeamFinalise. TeamFinalise also
 * unlocks campaign levels and updates every rank, comparing teammates on survival time and enemies
 * on team score.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    class GameModeTeamSurvivor : GameModeSurvivor
    {
        /// <summary>
        /// Players still in per team, indexed by team id, so only ids 0 and 1 are counted. It is
        /// rebuilt on every Update.
        /// </summary>
        int[] teamPlayersLeft = new int[2];

        public GameModeTeamSurvivor(GameState gameState) : base(gameState)
        {
        }

        public override void Initialize(int limit, float timeLimit)
        {
            base.Initialize(limit, timeLimit);
        }

        public override void Reset()
        {
            // These are cleared before base.Reset, in the same order the base class clears its own
            // counters.
            teamPlayersLeft[0] = 0;
            teamPlayersLeft[1] = 0;

            base.Reset();
        }

        public override void Update(GameTime gameTime)
        {
            if (mGameOver)
            {
                return;
            }

            teamPlayersLeft[0] = 0;
            teamPlayersLeft[1] = 0;

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                if (player.Actor != null)
                {
                    if (player.Actor.Alive || player.PlayerData.Lives > 0)
                    {
                        // Uses the same rule as the base count: an actor that is alive or has
                        // lives left. Players without an actor are skipped.
                        teamPlayersLeft[(int)player.PlayerData.mTeamId]++;
                    }
                }
            }

            // base.Update then refreshes scores and the human and local counters, and handles
            // respawns. Its free-for-all finish is skipped because this is a team game.
            base.Update(gameTime);

            // The match ends when a team is wiped out, no human remains, time runs out or, in a
            // campaign, no local player remains. Only the host finalises it.
            if (teamPlayersLeft[0] == 0 ||
                teamPlayersLeft[1] == 0 ||
                mHumanPlayersLeft == 0 ||
                mTimeRemaining == 0 ||
                (mGameState.Campaign && mLocalPlayersLeft == 0))
            {
                if (mGameState.IsHost())
                {
                    TeamFinalise(true);
                }
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            mTargetBackgroundAlpha = 0;

            Color c = localPlayer.PlayerData.TextColor;
            if (localPlayer.Actor == null || !localPlayer.Actor.Alive)
            {
                c = Color.Lerp(c, Color.Black, 0.25f);
            }

            // Any team id other than 0 makes team 0 the enemy.
            int enemyTeamIdx = localPlayer.PlayerData.mTeamId == 0 ? 1 : 0;

            int enemyTeamAlive = teamPlayersLeft[enemyTeamIdx];
            int localTeamAlive = teamPlayersLeft[(int)localPlayer.PlayerData.mTeamId];
            // The difference is positive when the local team has more players still in.
            int enemyDiff = localTeamAlive - enemyTeamAlive;
            DrawTime(renderer, localPlayer);

            Vector2 topLeft = Vector2.Zero;
            topLeft.X = 10;
            topLeft.Y = 10;
            renderer.ClampToSafeAreaTopLeft(ref topLeft);

            Util.CreateFree(textStr, "Survivors : ");
            Util.AppendFree(textStr, enemyTeamAlive);
            // The gap is shown only when it is nonzero, and a plus sign is added only for a
            // positive gap. For example, 3 of your own against 1 enemy reads "Survivors : 1 (+2)".
            if (enemyDiff != 0)
            {
                textStr.Append(" (");
                if (enemyDiff > 0)
                {
                    textStr.Append('+');
                }
                Util.AppendFree(textStr, enemyDiff);
                textStr.Append(')');
            }
            Vector2 dim = renderer.Font.MeasureString(textStr);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + dim.Y), c, 1, Vector2.Zero);

            Util.CreateFree(textStr, "Lives : ");
            Util.AppendFree(textStr, localPlayer.PlayerData.Lives);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + dim.Y * 2), c, 1, Vector2.Zero);

            if (localPlayer.Actor != null && !localPlayer.Actor.Alive)
            {
                if (localPlayer.PlayerData.Lives > 0)
                {
                    mTargetBackgroundAlpha = 1;
                    // The fade amount is 170 scaled by mBackgroundAlpha.
                    renderer.FadeBackBufferToBlack((byte)(170.0f * mBackgroundAlpha));

                    string str = "Respawn in : 0";
                    dim = renderer.LargeFont.MeasureString(str);

                    // Rounded up, so 0.2 seconds left still shows 1.
                    int intTimer = (int)Math.Ceiling(((Character)localPlayer.Actor).RespawnTimer);
                    Util.CreateFree(textStr, "Respawn in : ");
                    Util.AppendFree(textStr, intTimer);
                    topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);

                    renderer.DrawShadowString(renderer.LargeFont, textStr, topLeft, localPlayer.PlayerData.TextColor, 1, Vector2.Zero);
                }
                else if (!mGameOver)
                {
                    mTargetBackgroundAlpha = 1;
                    renderer.FadeBackBufferToBlack((byte)(170.0f * mBackgroundAlpha));

                    // Game Over!
                    string str = "Game Over";
                    dim = renderer.LargeFont.MeasureString(str);
                    topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);
                    // The title sits half a large line above centre and the subtitle half a normal
                    // line below.
                    topLeft.Y -= renderer.LargeFont.LineSpacing / 2;
                    renderer.DrawShadowString(renderer.LargeFont, str, topLeft, localPlayer.PlayerData.TextColor, 1, Vector2.Zero);

                    str = "waiting for other players";

                    dim = renderer.Font.MeasureString(str);
                    topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);
                    topLeft.Y += renderer.Font.LineSpacing / 2;
                    renderer.DrawShadowString(renderer.Font, str, topLeft, localPlayer.PlayerData.TextColor, 1, Vector2.Zero);
                }
            }
            else
            {
                // Health goes three and a half lines below the anchor, under the Survivors and
                // Lives lines.
                DrawHealth(renderer, localPlayer, new Vector2(topLeft.X, topLeft.Y + dim.Y * 3.5f));
            }
        }

        public override void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            mTargetBackgroundAlpha = 0;
            DrawTeamOverview("Time", renderer, localPlayer);

            // The overlay appears only for a local player who is dead with no lives left while the
            // match is still running.
            if (!mGameOver && localPlayer != null && localPlayer.Actor != null && !localPlayer.Actor.Alive && localPlayer.PlayerData.Lives <= 0)
            {
                mTargetBackgroundAlpha = 1;
                renderer.FadeBackBufferToBlack((byte)(170.0f * mBackgroundAlpha));

                // Game Over!
                string str = "Game Over";
                Vector2 dim = renderer.LargeFont.MeasureString(str);
                Vector2 topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);
                topLeft.Y -= renderer.LargeFont.LineSpacing / 2;
                renderer.DrawShadowString(renderer.LargeFont, str, topLeft, localPlayer.PlayerData.TextColor, 1, Vector2.Zero);

                str = "waiting for other players";
            
                dim = renderer.Font.MeasureString(str);
                topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);
                topLeft.Y += renderer.Font.LineSpacing / 2;
                renderer.DrawShadowString(renderer.Font, str, topLeft, localPlayer.PlayerData.TextColor, 1, Vector2.Zero);
            }
        }

        public override void TeamFinalise(bool updateRank)
        {
            if (!mGameOver)
            {
                // In a campaign, the first local player wins whenever any local player is still
                // in, whatever the team counts. Otherwise no winner is chosen here.
                if (mGameState.Campaign)
                {
                    if (mLocalPlayersLeft > 0)
                    {
                        Winner = mGameState.GetLocalPlayers()[0];
                    }
                }
                else if (teamPlayersLeft[0] > teamPlayersLeft[1] && teamPlayersLeft[0] > 0)
                {
                    // The team with strictly more players still in wins, represented by its first
                    // entry. Equal counts choose no winner, which leads to a draw.
                    Winner = mTeamPlayers[0][0];
                }
                else if (teamPlayersLeft[1] > teamPlayersLeft[0] && teamPlayersLeft[1] > 0)
                {
                    Winner = mTeamPlayers[1][0];
                }
            }

            byte winnerId = (byte)(Winner == null ? 0 : Winner.UniqueId);

            mGameOver = true;

            if (Winner != null)
            {
                // The result is judged by team, so a win by any teammate counts as LocalWin for
                // the primary player.
                mResult = Winner.PlayerData.mTeamId == mPrimaryPlayer.PlayerData.mTeamId ? GameModeResult.LocalWin : GameModeResult.Defeat;
            }
            else
            {
                // Without a winner, a campaign with no local player left is a plain Draw. Every
                // other case is LocalDraw, which still unlocks the next campaign level below.
                mResult = mGameState.Campaign && mLocalPlayersLeft == 0 ? GameModeResult.Draw : GameModeResult.LocalDraw;
            }

            bool save = false;

            if (mGameState.Campaign)
            {
                if (mResult == GameModeResult.LocalDraw || mResult == GameModeResult.LocalWin)
                {
                    // unlock next level
                    int maxLevel = Game1.sInstance.ProfileManager.Data.LevelUnlocked;
                    int newLevel = (mGameState.Level + 1);
                    // At most one level unlocks per game, and doing so sets mUnlockBonus.
                    if (maxLevel < newLevel)
                    {
                        Game1.sInstance.ProfileManager.Data.LevelUnlocked = maxLevel + 1;
                        mUnlockBonus = true;
                    }
                    // The selected map is clamped to the last campaign level.
                    newLevel = Math.Min(newLevel, LevelDB.sInstance.CampaignLevels.Count - 1);
                    Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.Map, (byte)newLevel);

                    save = true;

                    if (Game1.sInstance.ProfileManager.Data.mGamesWon < 10)
                    {
                        Game1.sInstance.ProfileManager.Data.mGamesWon += 1;
                    }
                }
            }

            // All changes are computed before any is applied, so every comparison uses the ranks
            // from before the match.
            if (updateRank)
            {
                for (int i = 0; i < mPlayers.Count; i++)
                {
                    Player rankedPlayer = mPlayers[i];
                    float rankDifference = 0;

                    foreach (Player player in mTeamPlayers[(int)rankedPlayer.PlayerData.mTeamId])
                    {
                        if (rankedPlayer == player)
                        {
                            continue;
                        }

                        // Teammates are compared on their personal survivor scores.
                        int playerScore = SurvivorScore(rankedPlayer);
                        int enemyScore = SurvivorScore(player);

                        if (!mGameState.IsLocal() || rankedPlayer is LocalPlayer == false || player is LocalPlayer == false)
                        {
                            rankDifference += calculateNewRankDifference(rankedPlayer.PlayerData.Rank, player.PlayerData.Rank, playerScore, enemyScore);
                        }
                    }

                    int enemyTeamIdx = rankedPlayer.PlayerData.mTeamId == 0 ? 1 : 0;
                    foreach (var player in mTeamPlayers[enemyTeamIdx])
                    {
                        if (!mGameState.IsLocal() || rankedPlayer is LocalPlayer == false || player is LocalPlayer == false)
                        {
                            // Each enemy is compared on the two team scores, so every enemy adds a
                            // pair with the same scores but its own rank.
                            rankDifference += calculateNewRankDifference(rankedPlayer.PlayerData.Rank, player.PlayerData.Rank, mTeamScore[(int)rankedPlayer.PlayerData.mTeamId], mTeamScore[enemyTeamIdx]);
                        }
                    }

                    // The divisor is the ranked player's own team size, which includes that
                    // player, with a minimum of 1. With 3 per team, that is 5 comparison terms
                    // over a count of 3.
                    float count = Math.Max(mTeamPlayers[(int)rankedPlayer.PlayerData.mTeamId].Count, 1);

                    // Adding 0.5 and truncating rounds negative averages toward zero; for example,
                    // -1.6 becomes -1.
                    rankedPlayer.PlayerData.RankChange = (int)(rankDifference / count + 0.5f);
                }

                foreach (Player player in mPlayers)
                {
                    player.PlayerData.Rank += player.PlayerData.RankChange;
                }

                // Results are sent with winnerId only after all ranks are updated.
                mGameState.World.SendGameResults(winnerId);
            }

            // The profile rank is written and saved on every finish, whether or not ranks were
            // recomputed.
            Game1.sInstance.ProfileManager.Data.Rank = mPrimaryPlayer.PlayerData.Rank;
            save = true;

            if (save)
            {
                Game1.sInstance.ProfileManager.SaveGame();
            }

            mSavedRank = true;
        }
    }
}
