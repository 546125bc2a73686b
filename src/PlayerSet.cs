/*
 * Keeps the session's list of player data and carries it over the network. The find methods scan
 * the list for an entry whose linked Player matches a controller index or a unique id. They skip
 * entries with no Player and return null when nothing matches. Deserialize reuses existing entries
 * in place, then appends or trims so the list ends with exactly the received count.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace GameProject1
{
    public class PlayerSet
    {
        #region Fields

        List<PlayerData> players = new List<PlayerData>(2);

        #endregion

        #region Properties

        public List<PlayerData> Players { get { return players; } set { players = value; } }

        #endregion

        #region Constructors

        public PlayerSet()
        {
        }

        #endregion

        #region Methods

        public Player FindPlayerByIndex(PlayerIndex playerIndex)
        {
            for (int i = 0; i < Players.Count; ++i)
            {
                PlayerData playerData = Players[i];
                // Compares the index stored on the Player's own PlayerData, not on this entry.
                if ((playerData.Player != null) && (playerData.Player.PlayerData.PlayerIndex == playerIndex))
                {
                    return playerData.Player;
                }
            }

            return null;
        }

        public Player FindPlayerById(byte uniqueId)
        {
            for (int i = 0; i < Players.Count; ++i)
            {
                PlayerData playerData = Players[i];
                if ((playerData.Player != null) && (playerData.Player.UniqueId == uniqueId))
                {
                    return playerData.Player;
                }
            }

            return null;
        }

        public void Deserialize(PacketReader packetReader)
        {
            if (packetReader == null)
            {
                throw new ArgumentNullException("packetReader");
            }

            // The count is a single byte, so at most 255 entries can be sent.
            int playerCount = packetReader.ReadByte();
            for (int i = 0; i < playerCount; ++i)
            {
                // Appends only once the loop passes the existing entries. Earlier entries are
                // overwritten in place and keep their Player link, which is never sent.
                if (i == Players.Count)
                {
                    Players.Add(new PlayerData());
                }
                Players[i].Deserialize(packetReader);
            }

            // Drops surplus entries from the end; for example, holding 4 and receiving 2 keeps the
            // first 2.
            while (Players.Count > playerCount)
            {
                Players.RemoveAt(Players.Count - 1);
            }
        }

        public void Serialize(PacketWriter packetWriter)
        {
            if (packetWriter == null)
            {
                throw new ArgumentNullException("packetWriter");
            }

            // Deserialize reads this count first, then one PlayerData per entry in the same order.
            packetWriter.Write((byte)Players.Count);
            for (int i = 0; i < Players.Count; ++i)
            {
                Players[i].Serialize(packetWriter);
            }
        }

        #endregion
    }
}
