/*
 * Runs the shared rules of a timed match: it holds the player and team lists, counts the clock
 * down, keeps players sorted and team totals current, and on the network host spawns orbitrons at
 * a pace set by the time left. Initialize stores the score and time limits, Reset copies them into
 * the live state and finds the primary local player, and Update then runs each frame. The Draw
 * methods paint the clock, score line, health bar, respawn notice, scoreboards and off-screen
 * arrows into one viewport, building text in a single shared buffer. Finalise or TeamFinalise ends
 * the match: it picks a winner, advances campaign progress, applies Elo-style rank changes and
 * saves the profile.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Text;
#endregion

namespace GameProject1
{
    /// <summary>
    /// Most members are virtual, so a derived mode can replace the win check, the drawing or the
    /// rank update. The base class draws through Draw(string, ...) and DrawOverview(string, ...),
    /// while the GameTime overloads draw nothing.
    /// </summary>
    public class GameMode
    {
        /// <summary>
        /// Players split by team and indexed by the integer value of their TeamEnum. Reset fills
        /// these lists only in team games, and Update re-sorts them.
        /// </summary>
        protected List<Player>[] mTeamPlayers = new List<Player>[] { new List<Player>(32), new List<Player>(32) };
        /// <summary>
        /// Summed team scores, indexed the same way. In team games Update rebuilds them from each
        /// player's score every frame, so a value written anywhere else lasts only until the next
        /// frame.
        /// </summary>
        protected int[] mTeamScore = new int[2] { 0, 0 };

        /// <summary>
        /// Outcome recorded by Finalise or TeamFinalise; it stays None until one of them runs.
        /// </summary>
        public enum GameModeResult
        {
            None,
            LocalWin,
            LocalDraw,
            Win,
            Draw,
            /// <summary>
            /// Defeat takes the value of Win, so the two compare equal and a result of Win also
            /// reads as Defeat.
            /// </summary>
            Defeat = Win,
        }

        public GameModeResult mResult = GameModeResult.None;

        protected GameState mGameState;

        /// <summary>
        /// Current darkening behind the respawn notice. Update moves it toward
        /// mTargetBackgroundAlpha at 2 units a second, so a fade from 0 to 1 takes half a second.
        /// </summary>
        protected float mBackgroundAlpha;
        protected float mTargetBackgroundAlpha;

        /// <summary>
        /// Set when a campaign finish raises the unlocked level; Reset clears it.
        /// </summary>
        public bool mUnlockBonus = false;

        /// <summary>
        /// Score limit given to Initialize; in this class it only sizes the orbitron target for the
        /// cluster-master modes.
        /// </summary>
        protected int mLimit = 10;

        /// <summary>
        /// Match length in seconds. Reset copies it into mTimeRemaining, which Update counts down
        /// and clamps at zero.
        /// </summary>
        protected float mTimeLimit;
        protected float mTimeRemaining;

        /// <summary>
        /// Seconds since the host last spawned an orbitron.
        /// </summary>
        private float mOrbitronSpawnTime = 0;

        /// <summary>
        /// All players as fetched from the game state at Reset, sorted in place by mPlayerComparer
        /// each frame; Finalise treats its first entry as the leader.
        /// </summary>
        protected List<Player> mPlayers;
        /// <summary>
        /// The local player whose index the profile manager reports as primary; its rank is written
        /// to the saved profile.
        /// </summary>
        protected Player mPrimaryPlayer;

        /// <summary>
        /// Ordering used by SortPlayers; nothing in this class assigns it.
        /// </summary>
        protected IComparer<Player> mPlayerComparer;
        protected Texture2D mTexture;

        public bool mGameOver = false;
        /// <summary>
        /// Guards UpdateLocalPlayerRank so the profile rank is written only once per match.
        /// </summary>
        protected bool mSavedRank = false;

        public virtual float TimeLimit
        {
            get { return mTimeLimit; }
        }
        public virtual float TimeRemaining
        {
            get { return mTimeRemaining; }
        }

        private Player mWinner;
        public virtual Player Winner
        {
            get { return mWinner; }
            set { mWinner = value; }
        }

        /// <summary>
        /// In team games the winner stands for its whole team, so TeamA maps to "Blue Team" and
        /// TeamB to "Red Team". Otherwise, or for any other team id, the player's own name is
        /// returned, and with no winner the result is an empty string.
        /// </summary>
        public virtual string WinnerText
        {
            get
            {
                if (Winner != null)
                {
                    if (mGameState.IsTeamGame())
                    {
                        if (Winner.PlayerData.mTeamId == TeamEnum.TeamA)
                            return "Blue Team";
                        if (Winner.PlayerData.mTeamId == TeamEnum.TeamB)
                            return "Red Team";
                    }
                    return mWinner.PlayerData.Name;
                }
                return "";
            }
        }

        /// <summary>
        /// Loads the arrow texture that DrawTarget points toward off-screen targets.
        /// </summary>
        public GameMode(GameState gameState)
        {
            mGameState = gameState;
            mTexture = AnimationDB.AddTexture("Textures/arrow");
        }

        /// <summary>
        /// Only stores the limits. They take effect at the next Reset, which copies the time limit
        /// into the countdown, so this must be called before Reset.
        /// </summary>
        public virtual void Initialize(int limit, float timeLimit)
        {
            mLimit = limit;
            mTimeLimit = timeLimit;
        }

        /// <summary>
        /// Prepares a new match from the game state's current players. The order matters: the
        /// player list has to be fetched before the team lists are filled and before the primary
        /// player is searched for.
        /// </summary>
        public virtual void Reset()
        {
            mTimeRemaining = mTimeLimit;

            mPlayers = mGameState.GetPlayers();
            mTeamPlayers[0].Clear();
            mTeamPlayers[1].Clear();
            if (mGameState.IsTeamGame())
            {
                // A player's TeamEnum value is used directly as an index here, so it must be 0 or
                // 1.
                foreach (Player p in mPlayers)
                {
                    mTeamPlayers[(int)p.PlayerData.mTeamId].Add(p);
                }
            }

            mTeamScore[0] = 0;
            mTeamScore[1] = 0;

            mGameOver = false;
            Winner = null;
            foreach (Player p in mGameState.GetPlayers())
            {
                p.PlayerData.Score = 0;
            }

            // Spawn pacing starts over, so the first orbitron waits one full interval.
            mOrbitronSpawnTime = 0;

            mResult = GameModeResult.None;
            mSavedRank = false;

            // -1 matches no countdown second, so the first of the last five seconds will still
            // beep.
            mPreviousTimerSeconds = -1;
            mBackgroundAlpha = 0;
            mTargetBackgroundAlpha = 0;

            mPrimaryPlayer = null;
            // If several local players match, the last one in the list is kept.
            foreach (Player p in mPlayers)
            {
                if (p is LocalPlayer &&
                    Game1.sInstance.ProfileManager.IsPrimaryPlayerIndex(p.PlayerData.PlayerIndex))
                {
                    mPrimaryPlayer = p;
                }
            }
            // Finalise, TeamFinalise and UpdateLocalPlayerRank all read this player's rank, so
            // Reset throws rather than continue without one.
            if (mPrimaryPlayer == null)
            {
                throw new Exception("mPrimaryPlayer == null");
            }

            mUnlockBonus = false;
        }

        /// <summary>
        /// Sorts the full list and both team lists with the same comparer, so the order within a
        /// team matches the overall order.
        /// </summary>
        public virtual void SortPlayers()
        {
            mPlayers.Sort(mPlayerComparer);
            mTeamPlayers[0].Sort(mPlayerComparer);
            mTeamPlayers[1].Sort(mPlayerComparer);
        }

        /// <summary>
        /// Per-frame step in a fixed order: count the clock down, ease the background fade, re-sort
        /// the players, rebuild the team totals, and on the network host pace the orbitron spawns.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            mTimeRemaining -= dt;
            // The clamp keeps DrawTime from showing negative time and keeps the spawn pacing below
            // from dividing a negative time.
            mTimeRemaining = MathHelper.Max(mTimeRemaining, 0);

            // The fade moves 2 units a second and is clamped to the target, so it cannot overshoot
            // in either direction.
            if (mBackgroundAlpha < mTargetBackgroundAlpha)
            {
                mBackgroundAlpha += dt * 2.00f;
                mBackgroundAlpha = Math.Min(mBackgroundAlpha, mTargetBackgroundAlpha);
            }
            else if (mBackgroundAlpha > mTargetBackgroundAlpha)
            {
                mBackgroundAlpha -= dt * 2.00f;
                mBackgroundAlpha = Math.Max(mBackgroundAlpha, mTargetBackgroundAlpha);
            }

            // Sorting every frame keeps the scoreboards and the winner check in Finalise in
            // current score order.
            SortPlayers();

            if (mGameState.IsTeamGame())
            {
                // Totals are rebuilt from zero each frame by adding each player's score into their
                // team's slot.
                mTeamScore[0] = 0;
                mTeamScore[1] = 0;
                for (int i = 0; i < mGameState.GetPlayers().Count; i++)
                {
                    Player p = mGameState.GetPlayers()[i];
                    mTeamScore[(int)p.PlayerData.mTeamId] += p.PlayerData.Score;
                }
            }

            if (mGameState.NetworkSession.IsHost)
            {
                // Target population is 32 orbitrons. For the cluster-master modes it is the score
                // limit plus 16, capped at World.MaximumOrbitrons.
                float orbitronCount = 32;

                if (this is GameModeClusterMaster || this is GameModeTeamClusterMaster)
                {
                    orbitronCount = Math.Min(World.MaximumOrbitrons, mLimit + 16);
                }

                // From here on this holds the number of orbitrons still missing.
                orbitronCount -= mGameState.World.GetOrbitrons().Count;

                // Spreads the missing orbitrons evenly over the time left: with 60 seconds
                // remaining and 20 missing, one spawns about every 3 seconds. With none missing
                // the float division gives infinity, or NaN at zero time, so the spawn test fails
                // and the timer keeps counting. With more than the target the interval is
                // negative, and the count check blocks any spawn.
                float spawnTime = mGameState.GameMode.TimeRemaining / orbitronCount;

                if (mOrbitronSpawnTime > spawnTime)
                {
                    if (orbitronCount > 0)
                    {
                        // Spawns with a null argument and restarts the interval.
                        mGameState.mWorld.SpawnOrbitron(null);
                        mOrbitronSpawnTime = 0;
                    }
                }
                else
                {
                    mOrbitronSpawnTime += dt;
                }
            }
        }

        /// <summary>
        /// Draws nothing in the base class.
        /// </summary>
        public virtual void Draw(GameTime gameTime, ViewportRenderer renderer, LocalPlayer player)
        {
        }

        /// <summary>
        /// Draws one player's heads-up display: the clock, the score line compared with the best
        /// other player, and either a respawn notice or the health bar. The first loop finds the
        /// highest score among the other players. It starts at -999 when others are present so that
        /// negative scores still count, and at 0 when the local player is alone.
        /// </summary>
        public virtual void Draw(string scoreText, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            int max_score = mGameState.GetPlayers().Count > 1 ? -999 : 0;
            for (int i = 0; i < mGameState.GetPlayers().Count; i++)
            {
                Player p = mGameState.GetPlayers()[i];
                if (p != localPlayer && p.PlayerData.Score > max_score)
                {
                    max_score = p.PlayerData.Score;
                }
            }

            // A missing or dead actor dims the text 25% toward black.
            Color textCol = localPlayer.PlayerData.TextColor;
            if (localPlayer.Actor == null || !localPlayer.Actor.Alive)
            {
                textCol = Color.Lerp(textCol, Color.Black, 0.25f);
            }

            DrawTime(renderer, localPlayer);

            // The HUD is anchored at (10, 10), moved inside the renderer's safe area. The clock
            // sits on this line and the score one line lower.
            Vector2 topLeft = Vector2.Zero;
            topLeft.X = 10;
            topLeft.Y = 10;
            renderer.ClampToSafeAreaTopLeft(ref topLeft);

            // Example: an own score of 7 against a best rival on 5 gives "scoreText : 7 (+2)".
            // When the scores are level no bracket is added, and a negative lead already carries
            // its own minus sign.
            int diff = (localPlayer.PlayerData.Score - max_score);

            Util.CreateFree(textStr, scoreText);
            textStr.Append(" : ");
            Util.AppendFree(textStr, localPlayer.PlayerData.Score);
            if (diff != 0)
            {
                textStr.Append(" (");
                if (diff > 0)
                {
                    textStr.Append('+');
                }
                Util.AppendFree(textStr, diff);
                textStr.Append(')');
            }
            Vector2 nameSize = renderer.Font.MeasureString(textStr);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + nameSize.Y), textCol, 1.0f, Vector2.Zero);

            // Only an actor that exists but is dead gets the respawn overlay. A null actor falls
            // to the health branch, where DrawHealth draws nothing.
            if (localPlayer.Actor != null && !localPlayer.Actor.Alive)
            {
                // Tells Update to fade the darkening in; the back buffer darkens up to 170 of 255
                // as the fade reaches 1.
                mTargetBackgroundAlpha = 1.00f;
                renderer.FadeBackBufferToBlack((byte)(170 * mBackgroundAlpha));

                // The layout is measured on a fixed one-digit sample, so the text does not shift
                // as the countdown changes width.
                string deadText = "Respawn in : 0";
                Vector2 deadSize = renderer.LargeFont.MeasureString(deadText);

                // Rounding up shows 1 until the timer reaches zero; for example, 0.2 seconds left
                // reads as 1. The cast requires a dead actor here to be a Character.
                int seconds = (int)Math.Ceiling(((Character)localPlayer.Actor).RespawnTimer);
                Util.CreateFree(textStr, "Respawn in : ");
                Util.AppendFree(textStr, seconds);

                // Centres the sample text on the viewport.
                Vector2 respawnPos = renderer.mParams.mHalfViewportSize - deadSize / 2.0f;
                renderer.DrawShadowString(renderer.LargeFont, textStr, respawnPos, localPlayer.PlayerData.TextColor, 1.0f, Vector2.Zero);
            }
            else
            {
                DrawHealth(renderer, localPlayer, new Vector2(topLeft.X, topLeft.Y + nameSize.Y * 2.5f));
            }
        }

        /// <summary>
        /// The team id cast to an int, the same index that mTeamPlayers and mTeamScore use.
        /// </summary>
        public int GetTeamIndex(Player player)
        {
            return (int)player.PlayerData.mTeamId;
        }

        /// <summary>
        /// Team 0 maps to 1, and any other id maps to 0.
        /// </summary>
        public int GetEnemyTeamIndex(Player player)
        {
            return (int)player.PlayerData.mTeamId == 0 ? 1 : 0;
        }

        /// <summary>
        /// Draws the time left as minutes and zero-padded seconds at the HUD anchor, and plays the
        /// countdown sound in the final seconds.
        /// </summary>
        public virtual void DrawTime(ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            Color textCol = localPlayer.PlayerData.TextColor;
            if (localPlayer.Actor == null || !localPlayer.Actor.Alive)
            {
                textCol = Color.Lerp(textCol, Color.Black, 0.25f);
            }

            Vector2 topLeft = Vector2.Zero;
            topLeft.X = 10;
            topLeft.Y = 10;
            renderer.ClampToSafeAreaTopLeft(ref topLeft);

            // Rounding up makes 125.3 seconds read as 126, shown as 2:06; the last value shown
            // before the end is 0:01.
            int seconds = (int)Math.Ceiling(mTimeRemaining);
            int minutes = seconds / 60;
            seconds -= minutes * 60;

            Util.CreateFree(textStr, minutes);
            textStr.Append(':');
            if (seconds < 10)
            {
                textStr.Append('0');
            }
            Util.AppendFree(textStr, seconds);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y), textCol, 1.00f, Vector2.Zero);

            // Beeps once for each of the last five whole seconds. mPreviousTimerSeconds stops
            // repeats across the many frames that show the same second, and because the field
            // belongs to the mode, several viewports calling this in one frame beep only once
            // between them.
            if (minutes == 0 && seconds <= 5 && seconds > 0 && seconds != mPreviousTimerSeconds)
            {
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCountdown);
                mPreviousTimerSeconds = seconds;
            }
        }


        /// <summary>
        /// Draws the health bar at 32 pixels per health unit. A translucent frame MaxHealth*32+4
        /// pixels wide and 14 high holds a lighter bar health*32 pixels wide and 10 high, inset by
        /// 2. For example, a maximum of 3 and health of 2 give a 100-pixel frame around a 64-pixel
        /// bar.
        /// </summary>
        public virtual void DrawHealth(ViewportRenderer renderer, LocalPlayer localPlayer, Vector2 pos)
        {
            Actor character = localPlayer.Actor;
            if (character != null)
            {
                int totalWidth = (int)(character.MaxHealth * 32) + 4;
                int energyWidth = (int)(character.GetHealth() * 32);

                renderer.DrawRectangle(new Rectangle((int)(pos.X), (int)(pos.Y) - 8, totalWidth, 14), localPlayer.PlayerData.TextColor * 0.50f);
                Color col = Color.Lerp(localPlayer.PlayerData.TextColor, Color.White, 0.50f);
                renderer.DrawRectangle(new Rectangle((int)(pos.X) + 2, (int)(pos.Y) - 6, energyWidth, 10), col);
            }
        }

        /// <summary>
        /// Team version of the score line: the local player's team total against the enemy team's
        /// total, so 12 against 9 reads "scoreText : 12 (+3)". The clock, respawn notice and health
        /// bar work as in Draw.
        /// </summary>
        public virtual void DrawTeam(string scoreText, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            Color textCol = localPlayer.PlayerData.TextColor;
            if (localPlayer.Actor == null || !localPlayer.Actor.Alive)
            {
                textCol = Color.Lerp(textCol, Color.Black, 0.25f);
            }

            // Reads totals that Update rebuilds each frame, so the line reflects the last Update.
            int score = mTeamScore[GetEnemyTeamIndex(localPlayer)];
            DrawTime(renderer, localPlayer);

            Vector2 topLeft = Vector2.Zero;
            topLeft.X = 10;
            topLeft.Y = 10;
            renderer.ClampToSafeAreaTopLeft(ref topLeft);

            int diff = (mTeamScore[(int)(localPlayer.PlayerData.mTeamId)] - score);

            Util.CreateFree(textStr, scoreText);
            textStr.Append(" : ");
            Util.AppendFree(textStr, mTeamScore[(int)(localPlayer.PlayerData.mTeamId)]);
            if (diff != 0)
            {
                textStr.Append(" (");
                if (diff > 0)
                {
                    textStr.Append('+');
                }
                Util.AppendFree(textStr, diff);
                textStr.Append(')');
            }
            Vector2 nameSize = renderer.Font.MeasureString(textStr);
            renderer.DrawShadowString(textStr, new Vector2(topLeft.X, topLeft.Y + nameSize.Y), textCol, 1.0f, Vector2.Zero);

            if (localPlayer.Actor != null && !localPlayer.Actor.Alive)
            {
                mTargetBackgroundAlpha = 1.00f;
                renderer.FadeBackBufferToBlack((byte)(170 * mBackgroundAlpha));

                string deadText = "Respawn in : 0";
                Vector2 deadSize = renderer.LargeFont.MeasureString(deadText);

                int seconds = (int)Math.Ceiling(((Character)localPlayer.Actor).RespawnTimer);

                Util.CreateFree(textStr, "Respawn in : ");
                Util.AppendFree(textStr, seconds);

                Vector2 respawnPos = renderer.mParams.mHalfViewportSize - deadSize / 2.0f;
                renderer.DrawShadowString(renderer.LargeFont, textStr, respawnPos, localPlayer.PlayerData.TextColor, 1.0f, Vector2.Zero);
            }
            else
            {
                DrawHealth(renderer, localPlayer, new Vector2(topLeft.X, topLeft.Y + nameSize.Y * 2.5f));
            }
        }

        /// <summary>
        /// Empty in the base class.
        /// </summary>
        public virtual void DrawOverview(GameTime gameTime, ViewportRenderer renderer, LocalPlayer player)
        {
        }

        /// <summary>
        /// Scratch lists of local players still owed a row on the scoreboard; each overview call
        /// clears and reuses them.
        /// </summary>
        private List<LocalPlayer> mLocalPlayers = new List<LocalPlayer>(LocalPlayer.LocalPlayerLimit);
        private List<LocalPlayer> mLocalTeamPlayers = new List<LocalPlayer>(LocalPlayer.LocalPlayerLimit);

        /// <summary>
        /// Shared text buffer for every number and label drawn here. Its maximum capacity is 48
        /// characters, so appending past that throws.
        /// </summary>
        protected StringBuilder textStr = new StringBuilder(48,48);
        /// <summary>
        /// Last second that played the countdown sound; -1 means none yet.
        /// </summary>
        private int mPreviousTimerSeconds = -1;

        /// <summary>
        /// Draws the full scoreboard: a header with score, name and rank columns, then one row per
        /// player in sorted order. Rows that would pass the bottom of the viewport are skipped.
        /// Local players still waiting further down are pulled up into the last rows, so each
        /// viewer sees their own line. With a null localPlayer every local player is kept in view;
        /// otherwise only the one given.
        /// </summary>
        public virtual void DrawOverview(string scoreText, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            Vector2 posOffset = new Vector2(4, 0);
            Vector2 offset = Vector2.Zero;
            int min_spacing = 10;

            Vector2 rowPos = new Vector2(posOffset.X + offset.X, 0);

            Vector2 scoreHeaderSize = renderer.SmallFont.MeasureString(scoreText);
            renderer.DrawShadowString(renderer.SmallFont, scoreText, new Vector2(rowPos.X, rowPos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            string name = "Player";
            Vector2 namePos = new Vector2(rowPos.X + scoreHeaderSize.X + min_spacing, 0);
            Vector2 nameSize = renderer.SmallFont.MeasureString(name);
            renderer.DrawShadowString(renderer.SmallFont, name, new Vector2(namePos.X, namePos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            Vector2 rankHeaderSize = Vector2.Zero;
            Vector2 rankColumnPos = Vector2.Zero;
            string rankingText = "Rank";
            rankHeaderSize = renderer.SmallFont.MeasureString(rankingText);

            string rankingText2 = mGameOver ? "0000 (+0000)" : "0000";
            Vector2 widestRankSize = renderer.SmallFont.MeasureString(rankingText2);

            // The rank column is placed in from the right edge by half the sum of the header width
            // and the widest expected rank text, so the centred values fit. At game over the
            // sample also leaves room for the bracketed change.
            rankColumnPos = new Vector2(renderer.mParams.mViewport.Width - 4 - (widestRankSize.X + rankHeaderSize.X) / 2 - 4, 0);
            renderer.DrawShadowString(renderer.SmallFont, rankingText, new Vector2(rankColumnPos.X, rankColumnPos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            Vector2 scoreSize = Vector2.Zero;
            Vector2 scorePos = Vector2.Zero;

            mLocalPlayers.Clear();

            // mLocalPlayers now lists the local players not yet given a row.
            if (localPlayer == null)
            {
                for (int i = 0; i < mGameState.GetLocalPlayers().Count; i++)
                {
                    mLocalPlayers.Add(mGameState.GetLocalPlayers()[i]);
                }
            }
            else
            {
                mLocalPlayers.Add(localPlayer);
            }

            for (int i = 0; i < mPlayers.Count; i++)
            {
                Player p = mPlayers[i];
                rowPos.Y += scoreHeaderSize.Y;
                // A row is drawn only if it ends above the viewport's bottom edge; once one fails,
                // every later row fails too.
                if (rowPos.Y + scoreHeaderSize.Y < renderer.mParams.mViewport.Height)
                {
                    // Drawing a local player in its own place settles its reservation.
                    mLocalPlayers.Remove(p as LocalPlayer);

                    // When the remaining space cannot hold this row plus every local player still
                    // waiting, this non-local row goes to the next local player further down, with
                    // a faint line above it to mark the jump. Example: with room for 10 rows and
                    // one viewer ranked 15th, the 10th row shows the viewer instead.
                    if (mLocalPlayers.Count > 0 && rowPos.Y + (1 + mLocalPlayers.Count) * scoreHeaderSize.Y > renderer.mParams.mViewport.Height)
                    {
                        if (!(mPlayers[i] is LocalPlayer))
                        {
                            Vector2 pos = new Vector2(0, (int)rowPos.Y);
                            renderer.DrawHorzLine(pos, renderer.mParams.mViewport.Width, new Color(255, 255, 255, 64));

                            for (int j = i + 1; j < mPlayers.Count; ++j)
                            {
                                p = mPlayers[j];
                                if (p is LocalPlayer)
                                {
                                    mLocalPlayers.Remove(p as LocalPlayer);
                                    break;
                                }
                            }
                        }
                    }

                    // During play, players with no living actor are dimmed 25%; at game over every
                    // row keeps its full colour.
                    Color textCol = p.PlayerData.TextColor;
                    if (!mGameOver)
                    {
                        if (p.Actor == null || !p.Actor.Alive)
                        {
                            textCol = Color.Lerp(textCol, Color.Black, 0.25f);
                        }
                    }

                    Util.CreateFree(textStr, p.PlayerData.Score);
                    scoreSize = renderer.SmallFont.MeasureString(textStr);
                    // Each score is centred under the score header.
                    scorePos = new Vector2(rowPos.X + (scoreHeaderSize.X - scoreSize.X) / 2, rowPos.Y);
                    renderer.DrawShadowString(renderer.SmallFont, textStr, scorePos, textCol, 1, Vector2.Zero);

                    renderer.DrawShadowString(renderer.SmallFont, p.PlayerData.Name, new Vector2(namePos.X, rowPos.Y), textCol, 1, Vector2.Zero);

                    Util.CreateFree(textStr, p.PlayerData.Rank);
                    // At game over the rank is followed by its change, with a plus sign for zero
                    // or a gain, such as "1516 (+16)" or "1484 (-16)".
                    if (mGameOver)
                    {
                        if (p.PlayerData.RankChange >= 0)
                        {
                            textStr.Append(" (+");
                            Util.AppendFree(textStr, p.PlayerData.RankChange);
                            textStr.Append(')');
                        }
                        else
                        {
                            textStr.Append(" (");
                            Util.AppendFree(textStr, p.PlayerData.RankChange);
                            textStr.Append(')');
                        }
                    }

                    Vector2 rankSize = renderer.SmallFont.MeasureString(textStr);
                    scorePos = new Vector2(rankColumnPos.X + (rankHeaderSize.X - rankSize.X) / 2, rowPos.Y);
                    renderer.DrawShadowString(renderer.SmallFont, textStr, scorePos, textCol, 1, Vector2.Zero);
                }
            }

            // The underline below the header is drawn last, one line spacing from the top.
            Vector2 vLocation = new Vector2(0, renderer.SmallFont.LineSpacing);
            renderer.DrawHorzLine(vLocation, renderer.mParams.mViewport.Width, new Color(255, 255, 255, 64));
        }

        /// <summary>
        /// Builds a new list of one team's players in mPlayers order, allocating a fresh list on
        /// each call.
        /// </summary>
        protected List<Player> UpdateTeamList(TeamEnum team)
        {
            List<Player> list = new List<Player>(32);
            foreach (Player p in mPlayers)
            {
                if (p.PlayerData.mTeamId == team)
                {
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Splits the viewport between the two teams, Team A above. Each half holds about 8 rows.
        /// If Team A has more than 8, the divider moves down one line spacing per extra player;
        /// otherwise, if Team B has more, it moves up. Example: a line spacing of 20 with 11 Team A
        /// players moves the divider down 60 pixels. Only one adjustment applies, checked in that
        /// order.
        /// </summary>
        public virtual void DrawTeamOverview(string scoreText, ViewportRenderer renderer, LocalPlayer localPlayer)
        {
            float margin = renderer.SmallFont.LineSpacing;

            int spaceAdjust = 0;
            if (mTeamPlayers[0].Count > 8)
            {
                spaceAdjust = (int)((mTeamPlayers[0].Count - 8) * margin);
            }
            else if (mTeamPlayers[1].Count > 8)
            {
                spaceAdjust = -(int)((mTeamPlayers[1].Count - 8) * margin);
            }

            Rectangle teamAListView = new Rectangle(0, 0,
                    renderer.mParams.mViewport.Width, renderer.mParams.mViewport.Height / 2 + spaceAdjust);
            DrawTeamOverview(scoreText, teamAListView, renderer, localPlayer, TeamEnum.TeamA);

            Vector2 vLocation = new Vector2(0, renderer.mParams.mViewport.Height / 2 + spaceAdjust);
            renderer.DrawHorzLine(vLocation, renderer.mParams.mViewport.Width, new Color(255, 255, 255, 255));

            // Team B's section starts one pixel below the divider.
            Rectangle teamBListView = new Rectangle(0, renderer.mParams.mViewport.Height / 2 + 1 + spaceAdjust,
                renderer.mParams.mViewport.Width, renderer.mParams.mViewport.Height / 2 - spaceAdjust);
            DrawTeamOverview(scoreText, teamBListView, renderer, localPlayer, TeamEnum.TeamB);
        }

        /// <summary>
        /// Draws one team's scoreboard inside rect, with the same columns, dimming and local-player
        /// reservation as DrawOverview. It is bounded by the rect's bottom and draws from
        /// mTeamPlayers, which Reset fills and Update sorts.
        /// </summary>
        public virtual void DrawTeamOverview(string scoreText, Rectangle rect, ViewportRenderer renderer, LocalPlayer localPlayer, TeamEnum team)
        {
            List<Player> players = mTeamPlayers[(int)team];

            Vector2 posOffset = new Vector2(4, 0);
            Vector2 offset = Vector2.Zero;
            int min_spacing = 10;
            Vector2 rowPos = new Vector2(posOffset.X + offset.X, rect.Top);

            Vector2 scoreHeaderSize = renderer.SmallFont.MeasureString(scoreText);
            renderer.DrawShadowString(renderer.SmallFont, scoreText, new Vector2(rowPos.X, rowPos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            string name = "Player";
            Vector2 namePos = new Vector2(rowPos.X + scoreHeaderSize.X + min_spacing, rowPos.Y);
            Vector2 nameSize = renderer.SmallFont.MeasureString(name);
            renderer.DrawShadowString(renderer.SmallFont, name, new Vector2(namePos.X, namePos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            Vector2 rankHeaderSize = Vector2.Zero;
            Vector2 rankColumnPos = Vector2.Zero;
            string rankingText = "Rank";
            rankHeaderSize = renderer.SmallFont.MeasureString(rankingText);

            string rankingText2 = mGameOver ? "0000 (+0000)" : "0000";
            Vector2 widestRankSize = renderer.SmallFont.MeasureString(rankingText2);

            rankColumnPos = new Vector2(renderer.mParams.mViewport.Width - 4 - (widestRankSize.X + rankHeaderSize.X) / 2 - 4, rowPos.Y);
            renderer.DrawShadowString(renderer.SmallFont, rankingText, new Vector2(rankColumnPos.X, rankColumnPos.Y), new Color(255, 255, 255, 255), 1, Vector2.Zero);

            Vector2 scoreSize = Vector2.Zero;
            Vector2 scorePos = Vector2.Zero;

            mLocalTeamPlayers.Clear();

            // With a null localPlayer, every local player on this team is reserved; otherwise the
            // given player is reserved only if it is on this team.
            if (localPlayer == null)
            {
                foreach (LocalPlayer localP in mGameState.GetLocalPlayers())
                {
                    if (localP.PlayerData.mTeamId == team)
                    {
                        mLocalTeamPlayers.Add(localP);
                    }
                }
            }
            else
            {
                if (localPlayer.PlayerData.mTeamId == team)
                {
                    mLocalTeamPlayers.Add(localPlayer);
                }
            }

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];

                rowPos.Y += scoreHeaderSize.Y;

                if (rowPos.Y + scoreHeaderSize.Y < rect.Bottom)
                {
                    mLocalTeamPlayers.Remove(p as LocalPlayer);

                    if (mLocalTeamPlayers.Count > 0 && rowPos.Y + (1 + mLocalTeamPlayers.Count) * scoreHeaderSize.Y > rect.Bottom)
                    {
                        if (!(players[i] is LocalPlayer))
                        {
                            Vector2 pos = new Vector2(0, (int)rowPos.Y);
                            renderer.DrawHorzLine(pos, rect.Width, new Color(255, 255, 255, 64));

                            for (int j = i + 1; j < players.Count; ++j)
                            {
                                p = players[j];
                                if (p is LocalPlayer)
                                {
                                    mLocalTeamPlayers.Remove(p as LocalPlayer);
                                    break;
                                }
                            }
                        }
                    }

                    Color textCol = p.PlayerData.TextColor;
                    if (!mGameOver)
                    {
                        if (p.Actor == null || !p.Actor.Alive)
                        {
                            textCol = Color.Lerp(textCol, Color.Black, 0.25f);
                        }
                    }

                    // On viewports wider than 3000 pixels, the player's 1-based place in the team
                    // list is also drawn, centred on the left padding.
                    if (renderer.mParams.mViewport.Width > 3000)
                    {
                        Util.CreateFree(textStr, i + 1);

                        scoreSize = renderer.SmallFont.MeasureString(textStr);
                        scorePos = new Vector2(posOffset.X + (offset.X - scoreSize.X) / 2, rowPos.Y);
                        renderer.DrawShadowString(renderer.SmallFont, textStr, scorePos, textCol, 1, Vector2.Zero);
                    }

                    Util.CreateFree(textStr, p.PlayerData.Score);
                    scoreSize = renderer.SmallFont.MeasureString(textStr);
                    scorePos = new Vector2(rowPos.X + (scoreHeaderSize.X - scoreSize.X) / 2, rowPos.Y);
                    renderer.DrawShadowString(renderer.SmallFont, textStr, scorePos, textCol, 1, Vector2.Zero);


                    renderer.DrawShadowString(renderer.SmallFont, p.PlayerData.Name, new Vector2(namePos.X, rowPos.Y), textCol, 1, Vector2.Zero);

                    Util.CreateFree(textStr, p.PlayerData.Rank);
                    if (mGameOver)
                    {
                        if (p.PlayerData.RankChange >= 0)
                        {
                            textStr.Append(" (+");
                            Util.AppendFree(textStr, p.PlayerData.RankChange);
                            textStr.Append(')');
                        }
                        else
                        {
                            textStr.Append(" (");
                            Util.AppendFree(textStr, p.PlayerData.RankChange);
                            textStr.Append(')');
                        }
                    }

                    scoreSize = renderer.SmallFont.MeasureString(textStr);
                    scorePos = new Vector2(rankColumnPos.X + (rankHeaderSize.X - scoreSize.X) / 2, rowPos.Y);
                    renderer.DrawShadowString(renderer.SmallFont, textStr, scorePos, textCol, 1, Vector2.Zero);
                }
            }

            // Header underline for this section, measured from the rect's top but spanning the
            // whole viewport width.
            Vector2 vLocation = new Vector2(0, rect.Top + renderer.SmallFont.LineSpacing);
            renderer.DrawHorzLine(vLocation, renderer.mParams.mViewport.Width, new Color(255, 255, 255, 64));
        }

        /// <summary>
        /// Draws an arrow on a circle around the viewport centre, pointing toward a target beyond
        /// that circle. Nothing is drawn for a target inside it.
        /// </summary>
        public virtual void DrawTarget(ViewportRenderer renderer, LocalPlayer localPlayer, Actor target, Color color)
        {
            Vector2 viewPos = localPlayer.mRenderer.mParams.mViewPos;
            Vector2 dir = mGameState.mWorld.CalculateDir(ref viewPos, target) * renderer.mParams.mViewScale;
            // Atan2(x, -y) makes 0 point straight up the screen, with angles growing clockwise to
            // match screen coordinates where y grows downward.
            float angle = (float)Math.Atan2(dir.X, -dir.Y);

            float dist = dir.Length();
            // The circle's radius is 80% of the smaller half-dimension; a 1280x720 view gives 0.8
            // * 360 = 288 pixels.
            float limit = Math.Min(renderer.mParams.mHalfViewportSize.X * 0.80f,
                                   renderer.mParams.mHalfViewportSize.Y * 0.80f);


            if (dist > limit)
            {
                Vector2 arrowOffset = (dir / dist) * limit;

                // The arrow fades in with distance: a target at twice the radius gives an alpha of
                // 0.5, and one just past the radius is nearly invisible.
                float alpha = Math.Max(1.00f - (limit / dist), 0);
                color *= alpha;

                // The arrow scale pulses between 0.5 and 0.55, one cycle per second of the clock.
                float cycle = (0.50f + ((float)Math.Sin(mTimeRemaining * Math.PI * 2) + 1.00f) * 0.025f);
                renderer.DrawFixed(mTexture, renderer.mParams.mHalfViewportSize + arrowOffset, null,
                                   color, angle, new Vector2(mTexture.Width / 2, mTexture.Height / 2), cycle, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Takes a life from the destroyed character's owner. A count of 0 drops to -1, and any
        /// count at -1 or below is left unchanged.
        /// </summary>
        public virtual void CharacterDestroyed(Character character, Player killer)
        {
            if (character.Owner.PlayerData.Lives > -1)
            {
                character.Owner.PlayerData.Lives--;
            }
        }

        /// <summary>
        /// Once per match, and only in non-local games, writes the primary player's rank plus a
        /// predicted change to the profile. The change is worked out for the first local player
        /// against everyone else, but no PlayerData is modified.
        /// </summary>
        public virtual void UpdateLocalPlayerRank()
        {
            if (mSavedRank == false)
            {
                if (!mGameState.IsLocal())
                {
                    Player localPlayer = mGameState.GetLocalPlayers()[0];
                    // A local player who is no longer in the match list gets no rank change, but
                    // mSavedRank is still set so this does not run again.
                    if (mPlayers.Contains(localPlayer))
                    {
                        float totalRankGain = 0;
                        float total = 1;

                        if (!mGameState.IsTeamGame())
                        {
                            for (int i = 0; i < mPlayers.Count; i++)
                            {
                                Player p = mPlayers[i];
                                if (localPlayer != p)
                                {
                                    if (!mGameState.IsLocal() || !(localPlayer is LocalPlayer) || !(p is LocalPlayer))
                                    {
                                        totalRankGain += calculateNewRankDifference(localPlayer.PlayerData.Rank, p.PlayerData.Rank, localPlayer.PlayerData.Score, p.PlayerData.Score);
                                    }
                                }
                            }

                            // Free-for-all: the sum over all opponents is averaged over the
                            // opponent count, with a minimum of 1.
                            total = Math.Max(mPlayers.Count - 1, 1);
                        }
                        else
                        {
                            // Team game: teammates are compared on individual scores and enemies
                            // on the two team totals, and the sum is divided by the size of the
                            // player's own team.
                            foreach (Player p in mTeamPlayers[(int)localPlayer.PlayerData.mTeamId])
                            {
                                if (localPlayer != p)
                                {
                                    if (!mGameState.IsLocal() || !(localPlayer is LocalPlayer) || !(p is LocalPlayer))
                                    {
                                        totalRankGain += calculateNewRankDifference(localPlayer.PlayerData.Rank, p.PlayerData.Rank, localPlayer.PlayerData.Score, p.PlayerData.Score);
                                    }
                                }
                            }

                            int enemy_index = (int)localPlayer.PlayerData.mTeamId == 0 ? 1 : 0;
                            foreach (Player p in mTeamPlayers[enemy_index])
                            {
                                if (!mGameState.IsLocal() || !(localPlayer is LocalPlayer) || !(p is LocalPlayer))
                                {
                                    totalRankGain += calculateNewRankDifference(localPlayer.PlayerData.Rank, p.PlayerData.Rank,
                                        mTeamScore[(int)localPlayer.PlayerData.mTeamId], mTeamScore[enemy_index]);
                                }
                            }

                            total = Math.Max(mTeamPlayers[(int)localPlayer.PlayerData.mTeamId].Count, 1);
                        }

                        // Adding 0.5 before the int cast rounds gains to the nearest whole number.
                        // The cast truncates toward zero, so a change of -3.7 becomes -3.2 and
                        // then -3.
                        int rank_change = (int)(totalRankGain / total + 0.50f);

                        // The saved rank starts from mPrimaryPlayer's current rank.
                        Game1.sInstance.ProfileManager.Data.Rank = mPrimaryPlayer.PlayerData.Rank + rank_change;
                        Game1.sInstance.ProfileManager.SaveGame();
                    }

                    mSavedRank = true;
                }
            }
        }

        /// <summary>
        /// Ends a free-for-all match. It reads mPlayers in sorted order, so it expects Update to
        /// have sorted the list and at least one player to be present. It sets the winner and
        /// result, advances campaign progress on a local win or draw, optionally computes and
        /// applies rank changes and reports the results, then saves the profile.
        /// </summary>
        public virtual void Finalise(bool updateRank)
        {
            if (!mGameOver)
            {
                // The top player wins when alone or strictly ahead of the second, and a tie for
                // first counts as a draw. If the match is already over, or the top two tie, any
                // winner already set is kept.
                if (mPlayers.Count < 2 || mPlayers[0].PlayerData.Score > mPlayers[1].PlayerData.Score)
                {
                    Winner = mPlayers[0];
                }
            }

            // 0 is sent as the winner id when there is no winner.
            byte winnerId = Winner != null ? Winner.UniqueId : (byte)0;

            mGameOver = true;

            if (Winner != null)
            {
                // A win or draw is marked local when the top-sorted player is a local one.
                mResult = mPlayers[0] is LocalPlayer ? GameModeResult.LocalWin : GameModeResult.Win;
            }
            else
            {
                mResult = mPlayers[0] is LocalPlayer ? GameModeResult.LocalDraw : GameModeResult.Draw;
            }

            bool save = false;

            // Campaign progress unlocks at most one level past the current one. For example,
            // finishing level 3 with level 3 unlocked unlocks level 4 and sets mUnlockBonus; if
            // level 5 is already unlocked, nothing changes.
            if (mGameState.Campaign)
            {
                if (mResult == GameModeResult.LocalDraw || mResult == GameModeResult.LocalWin)
                {
                    int unlocked = Game1.sInstance.ProfileManager.Data.LevelUnlocked;
                    int next = mGameState.Level + 1;
                    if (unlocked < next)
                    {
                        Game1.sInstance.ProfileManager.Data.LevelUnlocked = unlocked + 1;
                        mUnlockBonus = true;
                    }

                    // The map selection moves to the next level, capped at the last campaign level
                    // and stored as a byte.
                    next = Math.Min(next, LevelDB.sInstance.CampaignLevels.Count - 1);
                    Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.Map, (byte)next);

                    save = true;

                    // Games won is counted up to 10 and no further.
                    if (Game1.sInstance.ProfileManager.Data.mGamesWon < 10)
                    {
                        Game1.sInstance.ProfileManager.Data.mGamesWon++;
                    }
                }
            }

            if (updateRank)
            {
                // Each player's change is averaged over all opponents and rounded as in
                // UpdateLocalPlayerRank. Pairs of two local players in a local game are skipped,
                // so players sharing one machine do not trade rank, though the average still
                // divides by every opponent.
                for (int i = 0; i < mPlayers.Count; i++)
                {
                    Player p1 = mPlayers[i];
                    float totalRankGain = 0;
                    for (int j = 0; j < mPlayers.Count; j++)
                    {
                        if (i != j)
                        {
                            Player p2 = mPlayers[j];
                            if (!mGameState.IsLocal() || !(p1 is LocalPlayer) || !(p2 is LocalPlayer))
                            {
                                totalRankGain += calculateNewRankDifference(p1.PlayerData.Rank, p2.PlayerData.Rank, p1.PlayerData.Score, p2.PlayerData.Score);
                            }
                        }
                    }

                    float total = Math.Max(mPlayers.Count - 1, 1);
                    p1.PlayerData.RankChange = (int)(totalRankGain / total + 0.50f);
                }

                // All changes are computed before any rank is updated, so every pairing uses
                // pre-match ranks.
                foreach (Player p in mPlayers)
                {
                    p.PlayerData.Rank += p.PlayerData.RankChange;
                }

                // Sends the winner id through the world, but only when ranks were updated.
                mGameState.World.SendGameResults(winnerId);
            }

            // The profile rank is copied from the primary player on every call, and the profile is
            // then saved.
            Game1.sInstance.ProfileManager.Data.Rank = mPrimaryPlayer.PlayerData.Rank;

            save = true;
            if (save)
            {
                Game1.sInstance.ProfileManager.SaveGame();
            }

            // Marks the rank as saved so UpdateLocalPlayerRank will not write it again.
            mSavedRank = true;
        }

        /// <summary>
        /// Team version of Finalise. The leading player of the higher-scoring team stands as
        /// Winner, so WinnerText names the team.
        /// </summary>
        public virtual void TeamFinalise(bool updateRank)
        {
            if (!mGameOver)
            {
                // Equal team totals leave no winner. The winning team's list must not be empty,
                // because its first sorted entry is taken.
                if (mTeamScore[0] > mTeamScore[1])
                {
                    Winner = mTeamPlayers[0][0];
                }
                else if (mTeamScore[1] > mTeamScore[0])
                {
                    Winner = mTeamPlayers[1][0];
                }
            }

            byte winnerId = Winner != null ? Winner.UniqueId : (byte)0;

            mGameOver = true;
            if (Winner != null)
            {
                // The result is judged from the primary player's team: LocalWin when that team
                // won, otherwise Win, which equals Defeat. A tie is always LocalDraw.
                mResult = Winner.PlayerData.mTeamId == mPrimaryPlayer.PlayerData.mTeamId ? GameModeResult.LocalWin : GameModeResult.Win;
            }
            else
            {
                mResult = GameModeResult.LocalDraw;
            }

            bool save = false;

            if (mGameState.Campaign)
            {
                if (mResult == GameModeResult.LocalDraw || mResult == GameModeResult.LocalWin)
                {
                    int unlocked = Game1.sInstance.ProfileManager.Data.LevelUnlocked;
                    int next = mGameState.Level + 1;
                    if (unlocked < next)
                    {
                        Game1.sInstance.ProfileManager.Data.LevelUnlocked = unlocked + 1;
                        mUnlockBonus = true;
                    }

                    next = Math.Min(next, LevelDB.sInstance.CampaignLevels.Count - 1);
                    Game1.sInstance.ProfileManager.Data.SetLevelSelectIndex((int)LevelSelectIndices.Map, (byte)next);

                    save = true;

                    if (Game1.sInstance.ProfileManager.Data.mGamesWon < 10)
                    {
                        Game1.sInstance.ProfileManager.Data.mGamesWon++;
                    }
                }
            }

            if (updateRank)
            {
                // For each player, teammates are compared on individual scores and enemies on team
                // totals, and the sum is divided by the player's own team size, the player
                // included. This is the same split that UpdateLocalPlayerRank uses.
                for (int i = 0; i < mPlayers.Count; i++)
                {
                    Player p1 = mPlayers[i];
                    float totalRankGain = 0;
                    foreach (Player p2 in mTeamPlayers[(int)p1.PlayerData.mTeamId])
                    {
                        if (p1 != p2)
                        {
                            if (!mGameState.IsLocal() || !(p1 is LocalPlayer) || !(p2 is LocalPlayer))
                            {
                                totalRankGain += calculateNewRankDifference(p1.PlayerData.Rank, p2.PlayerData.Rank, p1.PlayerData.Score, p2.PlayerData.Score);
                            }
                        }
                    }

                    int enemy_index = (int)p1.PlayerData.mTeamId == 0 ? 1 : 0;
                    foreach (Player p2 in mTeamPlayers[enemy_index])
                    {
                        if (!mGameState.IsLocal() || !(p1 is LocalPlayer) || !(p2 is LocalPlayer))
                        {
                            totalRankGain += calculateNewRankDifference(p1.PlayerData.Rank, p2.PlayerData.Rank,
                                mTeamScore[(int)p1.PlayerData.mTeamId], mTeamScore[enemy_index]);
                        }
                    }

                    float total = Math.Max(mTeamPlayers[(int)p1.PlayerData.mTeamId].Count, 1);
                    p1.PlayerData.RankChange = (int)(totalRankGain / total + 0.50f);
                }

                foreach (Player p in mPlayers)
                {
                    p.PlayerData.Rank += p.PlayerData.RankChange;
                }

                mGameState.World.SendGameResults(winnerId);
            }

            Game1.sInstance.ProfileManager.Data.Rank = mPrimaryPlayer.PlayerData.Rank;

            save = true;
            if (save)
            {
                Game1.sInstance.ProfileManager.SaveGame();
            }

            mSavedRank = true;
        }

        /// <summary>
        /// K-factor by rank: 32 below 2100, 16 above 2400, and 24 from 2100 to 2400 inclusive.
        /// </summary>
        private float calculateKValue(float rank)
        {
            if (rank < 2100) { return 32; }
            if (rank > 2400) { return 16; }
            return 24;
        }

        /// <summary>
        /// Elo-style rank change for player 1 from one pairing. The outcome is 1 for a higher
        /// score, 0.5 for an equal one and 0 for a lower one, and the change is K times the outcome
        /// minus the expected score. Example: 1500 beating 1500 expects 0.5 and gains 32 * 0.5 =
        /// 16; 1500 beating 1900 expects 1/11, about 0.09, and gains about 29.
        /// </summary>
        protected float calculateNewRankDifference(float player1Rank, float player2Rank, float player1Score, float player2Score)
        {
            float outcome = 0.50f;
            if (player1Score > player2Score)
            {
                outcome = 1;
            }
            else if (player1Score < player2Score)
            {
                outcome = 0;
            }

            float diff = (player2Rank - player1Rank);//difference in player ranks
            float div = diff / 400.00f;//to work out the power to raise 10 to in eq
            float calc = (float)Math.Pow(10, div);//raise 10 to that power
            float E_A = (1.00f / (1.00f + calc));//add 1 to the above result and divide that result into 1.00f.

            // K depends only on player 1's rank, so two players in different rank bands can gain
            // and lose different amounts from the same pairing.
            float K = this.calculateKValue(player1Rank);

            return K * (outcome - E_A);
        }
    }
}
