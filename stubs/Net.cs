// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net: Xbox LIVE and System Link networking, which these machines
// lack. Sessions live in this process: each NetworkSession is one console's view of a session (the one that created
// it, or one that joined it), whose own gamers are local and the other consoles' gamers remote. Packets go from queue
// to queue, and each view's events are raised from its NetworkSession.Update, as in XNA.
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
        // The open sessions hosted in this process (their host's view), the only ones Find can see.
        private static List<NetworkSession> sSessions = new List<NetworkSession>();

        // No invites, and the host stays the host.
#pragma warning disable 0067
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<HostChangedEventArgs> HostChanged;
#pragma warning restore 0067
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        private List<NetworkGamer> mAllGamers = new List<NetworkGamer>();
        private List<LocalNetworkGamer> mLocalGamers = new List<LocalNetworkGamer>();
        private GamerCollection<NetworkGamer> mAllGamerCollection;
        private GamerCollection<LocalNetworkGamer> mLocalGamerCollection;
        private List<NetworkGamer> mRemoteGamers = new List<NetworkGamer>();
        private GamerCollection<NetworkGamer> mRemoteGamerCollection;
        // The host's view holds what the views share: the views themselves, the state and the properties.
        private NetworkSession mHostView;
        private List<NetworkSession> mViews = new List<NetworkSession>();
        private NetworkGamer mHost;
        private byte mNextGamerId;
        private int mMaxGamers;
        private int mPrivateGamerSlots;
        private NetworkSessionType mSessionType;
        private NetworkSessionState mSessionState = NetworkSessionState.Lobby;
        private NetworkSessionProperties mSessionProperties = new NetworkSessionProperties();
        private bool mIsDisposed;
        private Queue<Action> mEvents = new Queue<Action>();

        private NetworkSession(NetworkSession hostView, NetworkSessionType sessionType)
        {
            mAllGamerCollection = new GamerCollection<NetworkGamer>(mAllGamers);
            mLocalGamerCollection = new GamerCollection<LocalNetworkGamer>(mLocalGamers);
            mRemoteGamerCollection = new GamerCollection<NetworkGamer>(mRemoteGamers);
            mHostView = hostView ?? this;
            mSessionType = sessionType;
            mHostView.mViews.Add(this);
        }

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers,
            int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                NetworkSession session = new NetworkSession(null, sessionType);
                session.mMaxGamers = maxGamers;
                session.mPrivateGamerSlots = privateGamerSlots;
                session.mSessionProperties.CopyFrom(sessionProperties);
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

        // The joining console gets its own view, where the gamers already in the session are remote.
        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(delegate
            {
                NetworkSession hostView = availableSession.Session;
                if (hostView.mIsDisposed)
                {
                    throw new NetworkException("The session has ended");
                }
                // Neither the gamer limit nor the private slots are checked, so a full session
                // still takes this joiner, where XNA would fail the join because the session is
                // full.
                NetworkSession session = new NetworkSession(hostView, hostView.mSessionType);
                foreach (NetworkGamer gamer in hostView.mAllGamers)
                {
                    session.AddGamer(new NetworkGamer(session, gamer.Owner));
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

        // This console's gamers join every view: as local gamers here, as remote gamers in the others.
        private void AddLocalGamers(IEnumerable<SignedInGamer> signedInGamers)
        {
            foreach (SignedInGamer signedInGamer in signedInGamers)
            {
                LocalNetworkGamer gamer = new LocalNetworkGamer(this, signedInGamer, mHostView.mNextGamerId++);
                if (mHostView.mHost == null)
                {
                    mHostView.mHost = gamer;
                }
                foreach (NetworkSession view in mHostView.mViews)
                {
                    view.AddGamer(view == this ? gamer : new NetworkGamer(view, gamer));
                }
            }
        }

        private void AddGamer(NetworkGamer gamer)
        {
            mAllGamers.Add(gamer);
            if (gamer.IsLocal)
            {
                mLocalGamers.Add((LocalNetworkGamer)gamer);
            }
            else
            {
                mRemoteGamers.Add(gamer);
            }
            mEvents.Enqueue(delegate
            {
                if (GamerJoined != null)
                {
                    GamerJoined(this, new GamerJoinedEventArgs(gamer));
                }
            });
        }

        internal NetworkGamer Host
        {
            get { return mHostView.mHost; }
        }

        internal List<NetworkSession> Views
        {
            get { return mHostView.mViews; }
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

        public GamerCollection<NetworkGamer> RemoteGamers
        {
            get { return mRemoteGamerCollection; }
        }

        /// <summary>
        /// Stored but never read: a host leaving always ends the session here, while XNA with host
        /// migration turned on would pick a new host and raise HostChanged.
        /// </summary>
        public bool AllowHostMigration { get; set; }

        public bool AllowJoinInProgress { get; set; }

        public bool IsHost
        {
            get { return mHostView == this; }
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
            get { return mHostView.mSessionProperties; }
        }

        public NetworkSessionState SessionState
        {
            get { return mHostView.mSessionState; }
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
            // Any view may call this, not only the host's, and nothing checks the current state
            // first, unlike XNA, which lets only the host start or end the game.
            mHostView.mSessionState = NetworkSessionState.Playing;
            foreach (NetworkSession view in Views)
            {
                view.mEvents.Enqueue(delegate
                {
                    if (view.GameStarted != null)
                    {
                        view.GameStarted(view, new GameStartedEventArgs());
                    }
                });
            }
        }

        public void EndGame()
        {
            mHostView.mSessionState = NetworkSessionState.Lobby;
            foreach (NetworkSession view in Views)
            {
                view.mEvents.Enqueue(delegate
                {
                    if (view.GameEnded != null)
                    {
                        view.GameEnded(view, new GameEndedEventArgs());
                    }
                });
            }
        }

        // The host leaving ends the session on the other consoles; another console leaving takes its gamers out.
        public void Dispose()
        {
            if (mIsDisposed)
            {
                return;
            }
            mIsDisposed = true;
            Views.Remove(this);
            if (IsHost)
            {
                sSessions.Remove(this);
                foreach (NetworkSession view in mViews)
                {
                    view.mEvents.Enqueue(delegate
                    {
                        if (view.SessionEnded != null)
                        {
                            view.SessionEnded(view, new NetworkSessionEndedEventArgs(NetworkSessionEndReason.HostEndedSession));
                        }
                    });
                }
                return;
            }
            foreach (NetworkSession view in Views)
            {
                foreach (LocalNetworkGamer gamer in mLocalGamers)
                {
                    NetworkGamer left = view.FindGamerById(gamer.Id);
                    view.mAllGamers.Remove(left);
                    view.mRemoteGamers.Remove(left);
                    view.mEvents.Enqueue(delegate
                    {
                        if (view.GamerLeft != null)
                        {
                            view.GamerLeft(view, new GamerLeftEventArgs(left));
                        }
                    });
                }
            }
        }
    }

    // A gamer as one console's view sees it; the Owner is the gamer in the view of its own console.
    public class NetworkGamer : Gamer
    {
        private NetworkSession mSession;
        private LocalNetworkGamer mOwner;
        private byte mId;
        private bool mIsReady;

        internal NetworkGamer(NetworkSession session, LocalNetworkGamer owner)
            : this(session, owner.Gamertag, owner.Id)
        {
            mOwner = owner;
        }

        protected NetworkGamer(NetworkSession session, string gamertag, byte id)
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
            get { return mSession.Host.Id == mId; }
        }

        public bool IsLocal
        {
            get { return this is LocalNetworkGamer; }
        }

        public bool IsReady
        {
            get { return Owner.mIsReady; }
            set { Owner.mIsReady = value; }
        }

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

        internal LocalNetworkGamer Owner
        {
            get { return mOwner ?? (LocalNetworkGamer)this; }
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

        // Sends to every gamer in the session, the sender included; the writer is emptied. Each receiver sees the
        // sender as its own console's view has it.
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // The options are ignored. Each packet is queued and so always arrives, in send order,
            // even when the options are ones XNA treats as unreliable, where packets can be lost
            // or reordered.
            byte[] packet = data.TakePacket();
            foreach (NetworkSession view in Session.Views)
            {
                foreach (LocalNetworkGamer gamer in view.LocalGamers)
                {
                    gamer.mPackets.Enqueue(new Packet { mData = packet, mSender = view.FindGamerById(Id) });
                }
            }
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            LocalNetworkGamer receiver = recipient.Owner;
            // As in the broadcast overload, the options are ignored, so the packet is always
            // delivered and stays in order.
            receiver.mPackets.Enqueue(new Packet { mData = data.TakePacket(), mSender = receiver.Session.FindGamerById(Id) });
        }

        // Puts the oldest packet in the reader, from its start, and returns its length.
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            Packet packet = mPackets.Dequeue();
            data.SetPacket(packet.mData);
            sender = packet.mSender;
            return packet.mData.Length;
        }

        // There is no voice device.
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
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
