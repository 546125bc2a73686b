// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices: the Xbox LIVE sign-in service and the Guide,
// which these machines lack. One local profile (named after the OS user) is signed in on PlayerIndex.One and is
// never signed in to LIVE; the game stays in trial mode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

[assembly: InternalsVisibleTo("AstroCluster.Tests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }

    public class Gamer
    {
        private static SignedInGamerCollection sSignedInGamers = new SignedInGamerCollection();

        private string mGamertag;

        // The local profile of the OS user is signed in on the first controller from the start.
        static Gamer()
        {
            sSignedInGamers.Add(new SignedInGamer(Environment.UserName, PlayerIndex.One));
        }

        protected Gamer(string gamertag)
        {
            mGamertag = gamertag;
        }

        public string Gamertag
        {
            get { return mGamertag; }
        }

        public object Tag { get; set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get { return sSignedInGamers; }
        }
    }

    public class SignedInGamer : Gamer
    {
        // No code path here signs a profile out, so nothing raises it.
#pragma warning disable 0067
        public static event EventHandler<SignedOutEventArgs> SignedOut;
#pragma warning restore 0067

        private PlayerIndex mPlayerIndex;
        private GamerPrivileges mPrivileges;
        private GamerPresence mPresence = new GamerPresence();

        internal SignedInGamer(string gamertag, PlayerIndex playerIndex)
            : base(gamertag)
        {
            mPlayerIndex = playerIndex;
            mPrivileges = new GamerPrivileges(this);
        }

        public PlayerIndex PlayerIndex
        {
            get { return mPlayerIndex; }
        }

        // Only local profiles exist here, never guests of a LIVE account.
        public bool IsGuest
        {
            get { return false; }
        }

        // There is no LIVE service to sign in to.
        public bool IsSignedInToLive
        {
            get { return false; }
        }

        public GamerPrivileges Privileges
        {
            get { return mPrivileges; }
        }

        public GamerPresence Presence
        {
            get { return mPresence; }
        }
    }

    public class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        private List<SignedInGamer> mGamers;

        internal SignedInGamerCollection()
            : this(new List<SignedInGamer>())
        {
        }

        private SignedInGamerCollection(List<SignedInGamer> gamers)
            : base(gamers)
        {
            mGamers = gamers;
        }

        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer gamer in mGamers)
                {
                    if (gamer.PlayerIndex == index)
                    {
                        return gamer;
                    }
                }
                return null;
            }
        }

        internal void Add(SignedInGamer gamer)
        {
            mGamers.Add(gamer);
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(IList<T> gamers)
            : base(gamers)
        {
        }
    }

    public class GamerPrivileges
    {
        private SignedInGamer mGamer;

        internal GamerPrivileges(SignedInGamer gamer)
        {
            mGamer = gamer;
        }

        // Online play and purchases both go through LIVE.
        public bool AllowOnlineSessions
        {
            get { return mGamer.IsSignedInToLive; }
        }

        public bool AllowPurchaseContent
        {
            get { return mGamer.IsSignedInToLive; }
        }
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
    }

    public enum GamerPresenceMode
    {
        AtMenus,
        ConfiguringSettings,
        GameOver,
        LookingForGames,
        Multiplayer,
        SettingUpMatch,
        SinglePlayer,
        WaitingInLobby,
    }

    public static class Guide
    {
        // The game is unpaid: nothing in the program can change this, only a test's own call.
        public static bool IsTrialMode { get; internal set; } = true;

        // There is no Guide overlay to show.
        public static bool IsVisible
        {
            get { return false; }
        }

        // Signs a local profile into the next free PlayerIndex. A local profile cannot go online, so a sign-in
        // restricted to online profiles signs nobody in.
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (onlineOnly)
            {
                return;
            }
            for (PlayerIndex index = PlayerIndex.One; index <= PlayerIndex.Four; ++index)
            {
                if (Gamer.SignedInGamers[index] == null)
                {
                    Gamer.SignedInGamers.Add(new SignedInGamer(Environment.UserName + " " + ((int)index + 1), index));
                    return;
                }
            }
        }

        // There is no marketplace: nothing is bought.
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        // There is no LIVE party.
        public static void ShowParty(PlayerIndex player)
        {
        }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class InviteAcceptedEventArgs : EventArgs
    {
        public bool IsCurrentSession { get; private set; }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message)
            : base(message)
        {
        }
    }

    public class GamerPrivilegeException : Exception
    {
    }
}
