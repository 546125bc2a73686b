/*
 * Holds one player's settings and standing: character type, color index, controller index, name,
 * team, score, lives and a rank clamped to 0..4000. The displayed color is looked up from the team
 * and the color index, and TextColor brightens it. Serialize and Deserialize handle the same six
 * fields in the same order, so they must change together. Score, lives, rank change and the Player
 * link are not sent.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace GameProject1
{
    public class PlayerData
    {
        #region Constants

        public const int STARTING_RANK = 2000;
        public const int MIN_RANK = 0;
        public const int MAX_RANK = 4000;

        #endregion

        #region Fields

        CharacterType mCharacterType;
        float mColorIndex;
        PlayerIndex mPlayerIndex;
        Player mPlayer;
        string mName;
        int mScore;
        int mLives;
        /// <summary>
        /// A PlayerData built by the parameterless constructor, as PlayerSet does before
        /// deserializing, starts at this rank.
        /// </summary>
        int mRank = STARTING_RANK;
        public TeamEnum mTeamId = TeamEnum.TeamNone;
        int mRankChange;

        #endregion

        #region Properties
        public CharacterType CharacterType { get { return mCharacterType; } set { mCharacterType = value; } }
        public float ColorIndex
        {
            get { return mColorIndex; }
            set
            {
                mColorIndex = value;
            }
        }
        public Color Color { get { return CharacterDB.sInstance.GetColor(mTeamId, ColorIndex); } }
        public Color TextColor
        {
            get
            {
                Color color = Color;
                
                // Scales the channels so the largest becomes 255 and alpha is kept; for example,
                // (100,50,0) gives a scale of 2.55, and 50*2.55 = 127.5 truncates to 127, giving
                // (255,127,0).
                float max = Math.Max(Math.Max(color.R, color.G), color.B);
                float scale = 255.0f/max;

                color.R = (byte)(color.R * scale);
                color.G = (byte)(color.G * scale);
                color.B = (byte)(color.B * scale);

                return color;
            }
        }
        public PlayerIndex PlayerIndex { get { return mPlayerIndex; } set { mPlayerIndex = value; } }
        public Player Player { get { return mPlayer; } set { mPlayer = value; } }
        public string Name { get { return mName; } set { mName = value; } }
        public int Score { get { return mScore; } set { mScore = value; } }
        public int Lives { get { return mLives; } set { mLives = value; } }
        /// <summary>
        /// Out-of-range values are pinned to the nearest limit, so 4500 becomes 4000 and -10
        /// becomes 0.
        /// </summary>
        public int Rank { get { return mRank; } set { mRank = Math.Min(Math.Max(value, MIN_RANK), MAX_RANK); } }
        public int RankChange { get { return mRankChange; } set { mRankChange = value; } }
        #endregion

        #region Constructors

        public PlayerData()
        { }

        public PlayerData(CharacterType characterType, float colorIndex, PlayerIndex playerIndex, string name, TeamEnum teamId, int rank)
        {
            CharacterType = characterType;
            ColorIndex = colorIndex;
            PlayerIndex = playerIndex;
            Name = name;
            mTeamId = teamId;
            // Assigning through the property clamps the rank that was passed in.
            Rank = rank;
        }

        #endregion

        #region Methods

        public void Deserialize(PacketReader packetReader)
        {
            CharacterType = (CharacterType)packetReader.ReadByte();
            // ColorIndex travels as a byte, so any fractional part set locally is lost on the
            // wire.
            ColorIndex = packetReader.ReadByte();
            PlayerIndex = (PlayerIndex)packetReader.ReadByte();
            Name = packetReader.ReadString();
            mTeamId = (TeamEnum)packetReader.ReadByte();
            // Rank travels as a signed 16-bit value, which covers 0..4000, and the setter clamps
            // it again on receipt.
            Rank = packetReader.ReadInt16();
        }

        public void Serialize(PacketWriter packetWriter)
        {
            packetWriter.Write((byte)CharacterType);
            packetWriter.Write((byte)ColorIndex);
            packetWriter.Write((byte)PlayerIndex);
            packetWriter.Write(Name);
            packetWriter.Write((byte)mTeamId);
            packetWriter.Write((Int16)Rank);
        }

        #endregion
    }
}
