// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net: Xbox LIVE and System Link networking, which these machines
// lack. Sessions live in this process (there are no other consoles): every gamer in a session is a local gamer,
// packets go from queue to queue, and the session's events are raised from NetworkSession.Update, as in XNA.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkSession : IDisposable
    {
        // The open sessions hosted in this process, the only ones Find can see.
        private static List<NetworkSession> sSessions = new List<NetworkSession>();

        // No invites, no gamer ever leaves a session but by its end, and the host stays the host.
#pragma warning disable 0067
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<HostChangedEventArgs> HostChanged;
#pragma warning restore 0067
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        private List<NetworkGamer> mAllGamers = new List<NetworkGamer>();
        private List<LocalNetworkGamer> mLocalGamers = new List<LocalNetworkGamer>();
        private GamerCollection<NetworkGamer> mAllGamerCollection;
        private GamerCollection<LocalNetworkGamer> mLocalGamerCollection;
        private GamerCollection<NetworkGamer> mRemoteGamerCollection = new GamerCollection<NetworkGamer>(new List<NetworkGamer>());
        private NetworkGamer mHost;
        private byte mNextGamerId;
        private int mMaxGamers;
        private int mPrivateGamerSlots;
        private NetworkSessionType mSessionType;
        private NetworkSessionState mSessionState = NetworkSessionState.Lobby;
        private NetworkSessionProperties mSessionProperties = new NetworkSessionProperties();
        private bool mIsDisposed;
        private Queue<Action> mEvents = new Queue<Action>();

        private NetworkSession(NetworkSessionType sessionType, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            mAllGamerCollection = new GamerCollection<NetworkGamer>(mAllGamers);
            mLocalGamerCollection = new GamerCollection<LocalNetworkGamer>(mLocalGamers);
            mSessionType = sessionType;
            mMaxGamers = maxGamers;
            mPrivateGamerSlots = privateGamerSlots;
            mSessionProperties.CopyFrom(sessionProperties);
        }

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers,
            int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                NetworkSession session = new NetworkSession(sessionType, maxGamers, privateGamerSlots, sessionProperties);
                session.AddLocalGamers(localGamers);
                sSessions.Add(session);
                return session;
            }, callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result)
        {
            return (NetworkSession)CompletedAsyncResult.End(result);
        }

        // Finds the sessions of that type still open to joiners whose properties match every slot the search sets.
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
                foreach (NetworkSession session in sSessions)
                {
                    if (session.mSessionType == sessionType
                        && (session.mSessionState == NetworkSessionState.Lobby || session.AllowJoinInProgress)
                        && session.mSessionProperties.Matches(searchProperties))
                    {
                        found.Add(new AvailableNetworkSession(session, localGamers));
                    }
                }
                return new AvailableNetworkSessionCollection(found);
            }, callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return (AvailableNetworkSessionCollection)CompletedAsyncResult.End(result);
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                NetworkSession session = availableSession.Session;
                if (session.mIsDisposed)
                {
                    throw new NetworkException("The session has ended");
                }
                session.AddLocalGamers(availableSession.LocalGamers);
                return session;
            }, callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return (NetworkSession)CompletedAsyncResult.End(result);
        }

        // Invites come through LIVE, so none is ever pending.
        public static IAsyncResult BeginJoinInvited(IEnumerable<SignedInGamer> localGamers, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                throw new NetworkException("There is no pending invite");
            }, callback, asyncState);
        }

        public static NetworkSession EndJoinInvited(IAsyncResult result)
        {
            return (NetworkSession)CompletedAsyncResult.End(result);
        }

        private void AddLocalGamers(IEnumerable<SignedInGamer> signedInGamers)
        {
            foreach (SignedInGamer signedInGamer in signedInGamers)
            {
                LocalNetworkGamer gamer = new LocalNetworkGamer(this, signedInGamer, mNextGamerId++);
                mAllGamers.Add(gamer);
                mLocalGamers.Add(gamer);
                if (mHost == null)
                {
                    mHost = gamer;
                }
                mEvents.Enqueue(delegate
                {
                    if (GamerJoined != null)
                    {
                        GamerJoined(this, new GamerJoinedEventArgs(gamer));
                    }
                });
            }
        }

        internal NetworkGamer Host
        {
            get { return mHost; }
        }

        internal int OpenPublicGamerSlots
        {
            get { return Math.Max(0, mMaxGamers - mPrivateGamerSlots - mAllGamers.Count); }
        }

        public GamerCollection<NetworkGamer> AllGamers
        {
            get { return mAllGamerCollection; }
        }

        public GamerCollection<LocalNetworkGamer> LocalGamers
        {
            get { return mLocalGamerCollection; }
        }

        // Every gamer is in this process, so none is remote.
        public GamerCollection<NetworkGamer> RemoteGamers
        {
            get { return mRemoteGamerCollection; }
        }

        public bool AllowHostMigration { get; set; }

        public bool AllowJoinInProgress { get; set; }

        public bool IsHost
        {
            get { return mHost.IsLocal; }
        }

        public bool IsEveryoneReady
        {
            get
            {
                foreach (NetworkGamer gamer in mAllGamers)
                {
                    if (!gamer.IsReady)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsDisposed
        {
            get { return mIsDisposed; }
        }

        public NetworkSessionProperties SessionProperties
        {
            get { return mSessionProperties; }
        }

        public NetworkSessionState SessionState
        {
            get { return mSessionState; }
        }

        public NetworkSessionType SessionType
        {
            get { return mSessionType; }
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            foreach (NetworkGamer gamer in mAllGamers)
            {
                if (gamer.Id == gamerId)
                {
                    return gamer;
                }
            }
            return null;
        }

        // Raises the events that happened since the last update, in order.
        public void Update()
        {
            while (mEvents.Count > 0)
            {
                mEvents.Dequeue()();
            }
        }

        public void StartGame()
        {
            mSessionState = NetworkSessionState.Playing;
            mEvents.Enqueue(delegate
            {
                if (GameStarted != null)
                {
                    GameStarted(this, new GameStartedEventArgs());
                }
            });
        }

        public void EndGame()
        {
            mSessionState = NetworkSessionState.Lobby;
            mEvents.Enqueue(delegate
            {
                if (GameEnded != null)
                {
                    GameEnded(this, new GameEndedEventArgs());
                }
            });
        }

        public void Dispose()
        {
            if (mIsDisposed)
            {
                return;
            }
            mIsDisposed = true;
            sSessions.Remove(this);
            mEvents.Enqueue(delegate
            {
                if (SessionEnded != null)
                {
                    SessionEnded(this, new NetworkSessionEndedEventArgs(NetworkSessionEndReason.HostEndedSession));
                }
            });
        }
    }

    public class NetworkGamer : Gamer
    {
        private NetworkSession mSession;
        private byte mId;

        internal NetworkGamer(NetworkSession session, string gamertag, byte id)
            : base(gamertag)
        {
            mSession = session;
            mId = id;
        }

        public byte Id
        {
            get { return mId; }
        }

        public bool IsHost
        {
            get { return mSession.Host == this; }
        }

        public bool IsLocal
        {
            get { return this is LocalNetworkGamer; }
        }

        public bool IsReady { get; set; }

        // There is no voice device.
        public bool IsTalking
        {
            get { return false; }
        }

        public bool HasVoice
        {
            get { return false; }
        }

        public bool IsMutedByLocalUser
        {
            get { return false; }
        }

        internal NetworkSession Session
        {
            get { return mSession; }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        private struct Packet
        {
            public byte[] mData;
            public NetworkGamer mSender;
        }

        private SignedInGamer mSignedInGamer;
        private Queue<Packet> mPackets = new Queue<Packet>();
        private Dictionary<NetworkGamer, bool> mSendVoice = new Dictionary<NetworkGamer, bool>();

        internal LocalNetworkGamer(NetworkSession session, SignedInGamer signedInGamer, byte id)
            : base(session, signedInGamer.Gamertag, id)
        {
            mSignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer
        {
            get { return mSignedInGamer; }
        }

        public bool IsDataAvailable
        {
            get { return mPackets.Count > 0; }
        }

        // Sends to every gamer in the session, the sender included; the writer is emptied.
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            Packet packet = new Packet { mData = data.TakePacket(), mSender = this };
            foreach (LocalNetworkGamer gamer in Session.LocalGamers)
            {
                gamer.mPackets.Enqueue(packet);
            }
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            Packet packet = new Packet { mData = data.TakePacket(), mSender = this };
            ((LocalNetworkGamer)recipient).mPackets.Enqueue(packet);
        }

        // Puts the oldest packet in the reader, from its start, and returns its length.
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            Packet packet = mPackets.Dequeue();
            data.SetPacket(packet.mData);
            sender = packet.mSender;
            return packet.mData.Length;
        }

        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
            mSendVoice[remoteGamer] = enable;
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter()
            : base(new MemoryStream())
        {
        }

        public void Write(Vector2 value)
        {
            Write(value.X);
            Write(value.Y);
        }

        internal byte[] TakePacket()
        {
            Flush();
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader()
            : base(new MemoryStream())
        {
        }

        public Vector2 ReadVector2()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            return new Vector2(x, y);
        }

        internal void SetPacket(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    public class NetworkSessionProperties
    {
        private int?[] mValues = new int?[8];

        public int? this[int index]
        {
            get { return mValues[index]; }
            set { mValues[index] = value; }
        }

        internal void CopyFrom(NetworkSessionProperties properties)
        {
            Array.Copy(properties.mValues, mValues, mValues.Length);
        }

        // True when every slot the search sets holds the same value here (no search matches all).
        internal bool Matches(NetworkSessionProperties search)
        {
            if (search == null)
            {
                return true;
            }
            for (int i = 0; i < mValues.Length; ++i)
            {
                if (search.mValues[i].HasValue && search.mValues[i] != mValues[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class AvailableNetworkSession
    {
        private NetworkSession mSession;
        private IEnumerable<SignedInGamer> mLocalGamers;

        internal AvailableNetworkSession(NetworkSession session, IEnumerable<SignedInGamer> localGamers)
        {
            mSession = session;
            mLocalGamers = localGamers;
        }

        internal NetworkSession Session
        {
            get { return mSession; }
        }

        internal IEnumerable<SignedInGamer> LocalGamers
        {
            get { return mLocalGamers; }
        }

        public int CurrentGamerCount
        {
            get { return mSession.AllGamers.Count; }
        }

        public string HostGamertag
        {
            get { return mSession.Host.Gamertag; }
        }

        public int OpenPublicGamerSlots
        {
            get { return mSession.OpenPublicGamerSlots; }
        }

        public NetworkSessionProperties SessionProperties
        {
            get { return mSession.SessionProperties; }
        }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class HostChangedEventArgs : EventArgs
    {
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason)
        {
            EndReason = endReason;
        }

        public NetworkSessionEndReason EndReason { get; private set; }
    }

    [Flags]
    public enum SendDataOptions
    {
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = Reliable | InOrder,
    }

    public enum NetworkSessionType
    {
        Local,
        SystemLink,
        PlayerMatch,
        Ranked,
    }

    public enum NetworkSessionState
    {
        Creating,
        Lobby,
        Playing,
    }

    public enum NetworkSessionEndReason
    {
        HostEndedSession = 1,
        RemovedByHost = 2,
        Disconnected = 3,
    }
}
