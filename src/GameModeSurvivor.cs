/*
 * Runs a last-one-standing mode where each player starts with a set number of lives and scores one
 * point per whole second survived. Reset hands out the lives. Update counts who is still in,
 * updates their time scores, has the host end the match when the field is down to one or no human
 * is left, and respawns players who still have lives. Rank changes come from pairwise comparisons
 * of SurvivorScore. UpdateLocalPlayerRank saves the rank early in online games once the primary
 * player is eliminated, and Finalise updates everyone's rank at the end.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    class GameModeSurvivor : GameMode
    {
        /// <summary>
        /// Number of players still in at the last Update: those with an actor that is alive or has
        /// lives left. It is shown on the HUD and used by the end check.
        /// </summary>
        int playersLeft;
        /// <summary>
        /// Lives each player receives on Reset. Initialize fills it from its limit argument; until
        /// then it is 1.
        /// </summary>
        int mLives = 1;
        /// <summary>
        /// Seconds since Reset, added to every Update. Its whole part becomes each surviving
        /// player's score.
        /// </summary>
        protected float mTimer;
        /// <summary>
        /// Surviving local and human players counted at the last Update. They are read by the end
        /// checks here and in the team subclass.
        /// </summary>
        protected int mLocalPlayersLeft;
        protected int mHumanPlayersLeft;

        public GameModeSurvivor(GameState gameState) : base(gameState)
        {
            mPlayerComparer = new PlayerSurvivorComparer();
        }

        // A survivor's score for the rank change: its score, plus one while its ship is alive.
        protected static int SurvivorScore(Player player)
        {
            // Example: 12 seconds survived while still alive gives 13, so a living player outranks
            // a dead one with the same time.
            return player.PlayerData.Score + (player.Actor != null && player.Actor.Alive ? 1 : 0);
        }

        public override void Initialize(int limit, float timeLimit)
        {
            // The base limit is forced to 0 because survival has no score target; limit is reused
            // as the lives count instead.
            base.Initialize( 0, timeLimit);

            mLives = limit;
        }

        public override void Reset()
        {
            playersLeft = 0;
            mHumanPlayersLeft = 0;

            // Lives are assigned after base.Reset, so they are set on mPlayers as it stands after
            // the base reset.
            base.Reset();

            foreach (var player in mPlayers)
            {
                player.PlayerData.Lives = mLives;
            }

            // Restarts the survival clock so scores count up from zero.
            mTimer = 0;
        }

        public override void Update(GameTime gameTime)
        {
            if (mGameOver)
            {
                return;
            }

            float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            mTimer += elapsedSeconds;

            // The counters are rebuilt from scratch every frame, so they always match the current
            // player list.
            mLocalPlayersLeft = 0;
            playersLeft = 0;
            mHumanPlayersLeft = 0;

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                if (player.Actor != null)
                {
                    // A player with no actor is never counted. Only players still in get a new
                    // score, so an eliminated player keeps the whole seconds reached when knocked
                    // out; for example, mTimer 47.8 leaves 47.
                    if (player.Actor.Alive || player.PlayerData.Lives > 0)
                    {
                        player.PlayerData.Score = (int)mTimer;
                        ++playersLeft;
                        if (player.mIsHuman)
                        {
                            ++mHumanPlayersLeft;
                        }
                        if (player is LocalPlayer)
                        {
                            ++mLocalPlayersLeft;
                        }
                    }
                }
            }

            base.Update(gameTime);

            if (!mGameState.IsTeamGame())
            {
                // Any one of these conditions ends the match, and only the host finalises it. The
                // local-player rule applies only in local games, so such a game ends once every
                // local player is out, even if others remain.
                if (playersLeft <= 1 || mHumanPlayersLeft == 0 || mTimeRemaining == 0 || (mGameState.IsLocal() && mLocalPlayersLeft == 0))
                {
                    if (mGameState.IsHost())
                    {
                        Finalise(true);
                    }
                }
            }

            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player player = mGameState.GetPlayers()[i];
                // Players with no lives left are never respawned.
                if (player.PlayerData.Lives > 0)
                {
                    Character c = player.Actor as Character;
                    if (c != null && !c.Alive && c.RespawnTimer <= 0 && mGameState.NetworkSession.IsHost)
                    {
                        mGameState.World.RespawnCharacter(c);
                    }
                }
                else
                {
                    //Finalise Rank
                    if (player == mPrimaryPlayer && (player.Actor == null || !player.Actor.Alive) && !mSavedRank && !mGameOver)
                    {
                        // This runs for the primary player as soon as it is dead with no lives
                        // left, before the match ends. mSavedRank then stops it from running again
                        // on later frames.
                        UpdateLocalPlayerRank();
                    }
                }
            }
        }

        public override void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            // The target alpha is cleared every frame and set back to 1 only while one of the
            // overlays below is drawn.
            mTargetBackgroundAlpha = 0;

            Color c = localPlayer.PlayerData.TextColor;
            if (localPlayer.Actor == null || !localPlayer.Actor.Alive)
            {
                // A dead player's HUD text is moved a quarter of the way toward black.
                c = Color.Lerp(c, Color.Black, 0.25f);
            }

            DrawTime(renderer, localPlayer);

            Vector2 topLeft = Vector2.Zero;
            topLeft.X = 10;
            topLeft.Y = 10;
            // The HUD anchor is 10,10, pushed inside the safe area. The lines below stack at
            // multiples of one text line height from it.
            renderer.ClampToSafeAreaTopLeft(ref topLeft);

            Util.CreateFree(textStr, "Survivors : ");
            Util.AppendFree(textStr, playersLeft);
            Vector2 dim = renderer.Font.MeasureString(textStr);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + dim.Y), c, 1, Vector2.Zero);

            Util.CreateFree(textStr, "Lives : ");
            // Clamped so that a negative lives count shows as 0.
            Util.AppendFree(textStr, Math.Max(localPlayer.PlayerData.Lives, 0));
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + dim.Y * 2), c, 1, Vector2.Zero);

            if (localPlayer.Actor != null && !localPlayer.Actor.Alive)
            {
                if (localPlayer.PlayerData.Lives > 0)
                {
                    mTargetBackgroundAlpha = 1;
                    // The fade amount is 170 scaled by mBackgroundAlpha; for example, 0.5 gives
                    // 85.
                    renderer.FadeBackBufferToBlack((byte)(170.0f * mBackgroundAlpha));

                    string str = "Respawn in : 0";
                    // Centring uses a fixed one-digit sample rather than the live text, so the
                    // label keeps its position as the countdown changes.
                    dim = renderer.LargeFont.MeasureString(str);
                    
                    // Rounded up, so the count shows 1 until the timer reaches 0; for example, 2.1
                    // seconds shows 3.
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
                    // The title sits half a large line above centre and the subtitle half a normal
                    // line below, so the pair straddles the middle of the viewport.
                    topLeft = (renderer.mParams.mHalfViewportSize - dim / 2.0f);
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
            DrawOverview("Time", renderer, localPlayer);

            // The overview shows the Game Over overlay only for a local player who is out of lives
            // and dead while the match is still running.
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

        public override void UpdateLocalPlayerRank()
        {
            if (mSavedRank)
            {
                return;
            }

            // Only online games save the rank here. In a local game the method returns without
            // setting mSavedRank.
            if (mGameState.IsLocal() == false)
            {
                Player localPlayer = mGameState.GetLocalPlayers()[0];
                // A local player missing from mPlayers saves nothing, but mSavedRank is still set
                // below so the attempt is not repeated.
                if (mPlayers.Contains(localPlayer))
                {
                    float rankDifference = 0;
                    float count = 1;
                    if (!mGameState.IsTeamGame())
                    {
                        for (var i = 0; i < mPlayers.Count; i++)
                        {
                            Player player = mPlayers[i];
                            if (localPlayer == player)
                            {
                                continue;
                            }

                            if (mGameState.IsLocal() && localPlayer is LocalPlayer && player is LocalPlayer)
                            {
                                continue;
                            }

                            int playerScore = SurvivorScore(localPlayer);
                            int enemyScore = SurvivorScore(player);
                            // Each comparison uses both players' current ranks and survivor
                            // scores, so an opponent who is still alive scores one more than one
                            // with the same time who is dead.
                            rankDifference += calculateNewRankDifference(localPlayer.PlayerData.Rank, player.PlayerData.Rank, playerScore, enemyScore);
                        }
                        // The total is averaged over every other player, with a minimum divisor of
                        // 1.
                        count = Math.Max(mPlayers.Count - 1, 1);
                    }
                    else
                    {
                        foreach (Player player in mTeamPlayers[(int)localPlayer.PlayerData.mTeamId])
                        {
                            if (localPlayer == player)
                            {
                                continue;
                            }

                            if (mGameState.IsLocal() && localPlayer is LocalPlayer && player is LocalPlayer)
                            {
                                continue;
                            }

                            int playerScore = SurvivorScore(localPlayer);
                            int enemyScore = SurvivorScore(player);
                            rankDifference += calculateNewRankDifference(localPlayer.PlayerData.Rank, player.PlayerData.Rank, playerScore, enemyScore);
                        }

                        int enemyTeamIdx = localPlayer.PlayerData.mTeamId == 0 ? 1 : 0;
                        foreach (Player player in mTeamPlayers[enemyTeamIdx])
                        {
                            if (mGameState.IsLocal() && localPlayer is LocalPlayer && player is LocalPlayer)
                            {
                                continue;
                            }

                            // Enemies are compared on the two team scores rather than personal
                            // ones, so every enemy adds the same pair of scores with its own rank.
                            rankDifference += calculateNewRankDifference(localPlayer.PlayerData.Rank, player.PlayerData.Rank, mTeamScore[(int)localPlayer.PlayerData.mTeamId], mTeamScore[enemyTeamIdx]);
                        }
                        // The team total is divided by the size of the player's own team, which
                        // includes the local player, with a minimum of 1.
                        count = Math.Max(mTeamPlayers[(int)localPlayer.PlayerData.mTeamId].Count, 1);
                    }

                    // Adding 0.5 and then truncating rounds negatives toward zero. For example, 7
                    // over 3 gives 2.83, stored as 2; -7 over 3 gives -1.83, stored as -1.
                    int change = (int)(rankDifference / count + 0.5f);

                    // The profile rank becomes mPrimaryPlayer's current rank plus the change, and
                    // is then written to disk.
                    Game1.sInstance.ProfileManager.Data.Rank = mPrimaryPlayer.PlayerData.Rank + change;
                    Game1.sInstance.ProfileManager.SaveGame();
                }

                mSavedRank = true;
            }
        }

        public override void Finalise(bool updateRank)
        {
            if (!mGameOver)
            {
                // The first entry wins if it is alone, strictly ahead on score, holds more lives
                // while the second is below zero, or is a local player in a campaign. Otherwise
                // Winner is left as it was, and the match can end as a draw.
                if (mPlayers.Count < 2 || mPlayers[0].PlayerData.Score > mPlayers[1].PlayerData.Score || 
                    ((mPlayers[0].PlayerData.Lives > mPlayers[1].PlayerData.Lives && mPlayers[1].PlayerData.Lives < 0) || (mGameState.Campaign && mPlayers[0] is LocalPlayer)))
                {
                    Winner = mPlayers[0];
                }
            }

            // An id of 0 is sent when there is no winner.
            byte winnerId = (byte)(Winner == null ? 0 : Winner.UniqueId);

            mGameOver = true;

            if (Winner != null)
            {
                // When there is a winner, the result is LocalWin if the first entry is a local
                // player and Defeat otherwise.
                mResult = mPlayers[0] is LocalPlayer ? GameModeResult.LocalWin : GameModeResult.Defeat;
            }
            else
            {
                mResult = mPlayers[0] is LocalPlayer ? GameModeResult.LocalDraw : GameModeResult.Draw;
            }

            bool save = false;

            if (mGameState.Campaign)
            {
                if (mResult == GameModeResult.LocalDraw || mResult == GameModeResult.LocalWin)
                {
                    // unlock next level
                    int maxLevel = Game1.sInstance.ProfileManager.Data.LevelUnlocked;
                    int newLevel = (mGameState.Level + 1);
                    // At most one level unlocks per game. LevelUnlocked moves up by one only if
                    // the next level was not already open, and doing so sets mUnlockBonus.
                    if (maxLevel < newLevel)
                    {
                        Game1.sInstance.ProfileManager.Data.LevelUnlocked = maxLevel + 1;
                        mUnlockBonus = true;
                    }
                    // The selected map is clamped to the last campaign level, so finishing the
                    // final level leaves it selected.
                    newLevel = Math.Min(newLevel, LevelDB.sInstance.CampaignLevels.Count - 1);
                    Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.Map, (byte)newLevel);

                    save = true;

                    // The games-won counter stops at 10.
                    if (Game1.sInstance.ProfileManager.Data.mGamesWon < 10)
                    {
                        Game1.sInstance.ProfileManager.Data.mGamesWon += 1;
                    }
                }
            }

            if (updateRank)
            {
                // Every change is computed before any rank is applied, so all comparisons use the
                // ranks from before the match. Applying changes inside this loop would let earlier
                // players' new ranks skew the later ones.
                for (int i = 0; i < mPlayers.Count; i++)
                {
                    Player rankedPlayer = mPlayers[i];
                    float rankDifference = 0;
                    for (int j = 0; j < mPlayers.Count; j++)
                    {
                        if (i == j)
                        {
                            continue;
                        }

                        Player player = mPlayers[j];

                        int playerScore = SurvivorScore(rankedPlayer);
                        int enemyScore = SurvivorScore(player);

                        // In local games, pairs of two local players are skipped, but the count
                        // below still divides by all other players.
                        if (!mGameState.IsLocal() || rankedPlayer is LocalPlayer == false || player is LocalPlayer == false)
                        {
                            rankDifference += calculateNewRankDifference(rankedPlayer.PlayerData.Rank, player.PlayerData.Rank, playerScore, enemyScore);
                        }
                    }

                    float count = Math.Max(mPlayers.Count - 1, 1);

                    // Uses the same +0.5 truncation as UpdateLocalPlayerRank.
                    rankedPlayer.PlayerData.RankChange = (int)(rankDifference / count + 0.5f);
                }

                foreach (Player player in mPlayers)
                {
                    player.PlayerData.Rank += player.PlayerData.RankChange;
                }

                // Results are sent with winnerId only after all ranks have been updated.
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

            // Marks the rank as saved, so UpdateLocalPlayerRank does nothing afterwards.
            mSavedRank = true;
        }
    }
}
