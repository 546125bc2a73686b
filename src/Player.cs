/*
 * Represents a game participant that links itself to its PlayerData and can hold an Actor and an
 * AI. It also owns a small per-machine id drawn from a static table shared by every Player. The
 * constructor claims an id, Dispose releases it, and ClearUniqueIds resets the whole table.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace GameProject1
{
    public class Player
    {
        #region Fields

        public bool mIsHuman;

        CharacterAI mCharacterAI;

        /// <summary>
        /// Slot i marks id i as taken; slot 0 is never used, because 0 passed to the constructor
        /// means "generate one".
        /// </summary>
        static bool[] sUniqueIds = new bool[255];
        byte mUniqueId;

        Actor mActor;

        PlayerState mPlayerState = PlayerState.NotExist;

        PlayerData mPlayerData;

        #endregion

        #region Properties

        public CharacterAI AI { get { return mCharacterAI; } set { mCharacterAI = value; } }

        static byte GenerateUniqueId()
        {
            // Hands out the lowest free id from 1 to 254 and throws once all 254 are taken.
            for (byte i = 1; i < 255; ++i)
            {
                if (!sUniqueIds[i])
                {
                    sUniqueIds[i] = true;
                    return i;
                }
            }

            throw new Exception("Cannot find available UniqueId");
        }

        static void RemoveUniqueId(byte uniqueId)
        {
            sUniqueIds[uniqueId] = false;
        }

        public static void ClearUniqueIds()
        {
            for (byte i = 1; i < 255; ++i)
            {
                sUniqueIds[i] = false;
            }
        }

        /// <summary>
        /// Gets or sets the current state of the player instance.
        /// </summary>
        public PlayerState PlayerState
        {
            get { return mPlayerState; }
            set
            {
                mPlayerState = value;
            }
        }

        /// <summary>
        /// Gets or sets a unique number for this player on this machine.
        /// </summary>
        public byte UniqueId { get { return mUniqueId; } set { mUniqueId = value; } }

        /// <summary>
        /// Gets or sets our actor instance.
        /// </summary>
        public Actor Actor { get { return mActor; } set { mActor = value; } }

        /// <summary>
        /// Gets our PlayerData instance.
        /// </summary>
        public PlayerData PlayerData { get { return mPlayerData; } }

        #endregion

        #region Constructors

        public Player(PlayerData playerData, byte uniqueId, bool isHuman)
        {
            mIsHuman = isHuman;

            mPlayerData = playerData;
            playerData.Player = this;
            // A non-zero id is used as given and is not marked in the shared table, so a later
            // generated id can equal it.
            if (uniqueId == 0)
            {
                UniqueId = GenerateUniqueId();
            }
            else
            {
                UniqueId = uniqueId;
            }
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            if (this.Actor != null)
            {
                this.Actor = null;
            }
            // Frees the id's slot even when the id was supplied rather than generated.
            RemoveUniqueId(UniqueId);
        }

        #endregion
    }
}
