using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    // Runs the real Game1 (SDL_VIDEODRIVER=offscreen, ALSOFT_DRIVERS=null) on its own thread, as Program does,
    // and lets a test run code on the game thread between two updates. One Game1 per process: its statics are global.
    public class GameHost
    {
        /// <summary>
        /// Lazy builds the host once, on first use, even when several test classes ask for it at
        /// the same moment. Every class shares this one instance because Game1's statics cannot
        /// hold a second game.
        /// </summary>
        static readonly Lazy<GameHost> sHost = new Lazy<GameHost>(() => new GameHost());
        public static GameHost Instance { get { return sHost.Value; } }

        class HostedGame : Game1
        {
            /// <summary>
            /// The test thread enqueues and the game thread dequeues, so the queue must be safe for
            /// both threads at once.
            /// </summary>
            public ConcurrentQueue<Action> mActions = new ConcurrentQueue<Action>();
            // With SDL_VIDEODRIVER=offscreen no frame is ever presented, and Mesa keeps the work of every drawn frame
            // (some 20 MB a second in busy screens) until the machine stalls the game: finishing the GL work once per
            // update keeps the memory flat.
            delegate void GlFinish();
            [DllImport("libSDL2-2.0.so.0")] static extern IntPtr SDL_GL_GetProcAddress(string name);
            /// <summary>
            /// Looked up on the first update rather than in the constructor. SDL_GL_GetProcAddress
            /// can only answer once the game's window has loaded a GL library.
            /// </summary>
            GlFinish mFinish;

            protected override void Update(GameTime gameTime)
            {
                Action action;
                // Queued actions run before base.Update, so the game's next update sees what a
                // test changed. One update runs every action queued so far.
                while (mActions.TryDequeue(out action))
                {
                    action();
                }
                base.Update(gameTime);
                if (mFinish == null)
                {
                    mFinish = Marshal.GetDelegateForFunctionPointer<GlFinish>(SDL_GL_GetProcAddress("glFinish"));
                }
                // Runs after every update, so it waits for the GL work of every frame drawn before
                // it.
                mFinish();
            }
        }

        HostedGame mGame;
        Exception mError;

        GameHost()
        {
            // These variables are set before the game thread constructs Game1, so SDL reads them
            // when it starts.
            Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "offscreen");
            Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
            // The storage stand-in keeps Save.sav under the user's data folder: the tests keep theirs apart.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AstroClusterTests" + Environment.ProcessId));
            ManualResetEventSlim created = new ManualResetEventSlim();
            // Game.Run blocks until the game exits, so the game gets a thread of its own and the
            // test thread stays free to drive it.
            Thread thread = new Thread(() =>
            {
                try
                {
                    mGame = new HostedGame();
                    created.Set();
                    mGame.Run();
                }
                catch (Exception e)
                {
                    mError = e;
                    created.Set();
                }
            });
            // As a background thread, the game never keeps the test process alive after the last
            // test.
            thread.IsBackground = true;
            thread.Start();
            // mGame is assigned before the event is set, so it is readable from here on unless
            // construction threw.
            created.Wait();
            // mInitialised is private to Game1, so it is read through reflection. It is polled for
            // up to a minute while the game loads.
            WaitFor(() => (bool)typeof(Game1).GetField("mInitialised", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mGame), 60);
            // The offscreen window never gets the focus that a player's window has.
            Run(() =>
            {
                // Platform is a non-public field of Game. IsActive is found on the concrete
                // platform's base type.
                object platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mGame);
                platform.GetType().BaseType.GetProperty("IsActive").SetValue(platform, true);
            });
        }

        public Game1 Game { get { return mGame; } }
        public GameState State { get { return mGame.GameState; } }

        // Runs the action on the game thread before the next update and waits for it.
        public void Run(Action action)
        {
            // Never call this from the game thread. The action only runs in a later Update, which
            // the blocked game thread would never reach, so a Run nested inside another Run hangs.
            ManualResetEventSlim done = new ManualResetEventSlim();
            Exception error = null;
            mGame.mActions.Enqueue(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            // Polling every 100 ms lets a crash on the game thread fail the test instead of
            // leaving it to wait forever.
            while (!done.Wait(100))
            {
                Assert.True(mError == null, "The game stopped: " + mError);
            }
            if (error != null)
            {
                // The game-thread exception is wrapped rather than rethrown, so its own stack
                // trace stays whole as the inner exception.
                throw new AggregateException(error);
            }
        }

        public T Get<T>(Func<T> function)
        {
            // Run returns only after the action has run, so result is set by the time it is
            // returned.
            T result = default(T);
            Run(() => result = function());
            return result;
        }

        // Lets the game run until the condition (read on the game thread) holds.
        public void WaitFor(Func<bool> condition, double seconds)
        {
            // The condition is tried before the deadline is checked, so one that already holds
            // returns at once. A false reading after the deadline fails the test.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Get(condition))
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for the game");
                // 15 ms is about one frame at 60 updates a second, which gives the game a frame
                // between readings.
                Thread.Sleep(15);
            }
        }

        // "Press Start" on pad One and "Continue" on the trial's autosave box, as a player does: the profile loads.
        public void SignIn()
        {
            // The pad comes first because Press needs mPads[One]. The early return lets every test
            // call SignIn whether or not an earlier one signed in.
            AttachPad(PlayerIndex.One);
            if (Get(() => mGame.ProfileManager.mProfileLoaded))
            {
                return;
            }
            WaitFor(() => State.mMainMenuScreen.ScreenState == ScreenState.Active, 10);
            Press(PlayerIndex.One, ButtonStart);
            // A is pressed only once the box is both added and active.
            WaitFor(() => mGame.mScreenManager.ScreenAdded(State.GetMessageBoxScreen()) && State.GetMessageBoxScreen().ScreenState == ScreenState.Active, 10);
            Press(PlayerIndex.One, ButtonA);
            WaitFor(() => mGame.ProfileManager.mProfileLoaded && State.mMainMenuScreen.ScreenState == ScreenState.Active, 10);
        }

        // Back to the main menu as the game goes there from anywhere (Game1's invite path): the other screens leave,
        // the session and the world end.
        public void ToMainMenu()
        {
            SignIn();
            Run(() =>
            {
                // Both steps run in one action, so no update sees the screens gone while the state
                // is still the old one.
                mGame.mScreenManager.ExitScreens(State.mMainMenuScreen);
                State.SetState(GamerState.Menu);
            });
            WaitFor(() => State.mMainMenuScreen.ScreenState == ScreenState.Active, 10);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; ++i)
            {
                // Each empty action is waited for before the next one is queued.
                Run(() => { });
            }
        }

        // A virtual SDL game controller: MonoGame reports it as a connected GamePad (see the notes on these machines).
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        /// <summary>
        /// The button and axis numbers below follow SDL's game controller order. Button 5 and the
        /// stick clicks 7 and 8 are not used here, and 15 buttons cover 0 to 14. Device type 1 is
        /// SDL's game controller type.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        public const int ButtonA = 0, ButtonB = 1, ButtonX = 2, ButtonY = 3, ButtonBack = 4, ButtonStart = 6,
            ButtonLeftShoulder = 9, ButtonRightShoulder = 10, ButtonDPadUp = 11, ButtonDPadDown = 12, ButtonDPadLeft = 13, ButtonDPadRight = 14;
        public const int AxisLeftX = 0, AxisLeftY = 1, AxisRightX = 2, AxisRightY = 3, AxisLeftTrigger = 4, AxisRightTrigger = 5;

        IntPtr[] mPads = new IntPtr[4];

        // Attaches the pad of the next player (device index 0 is PlayerIndex.One) and waits until MonoGame sees it.
        public IntPtr AttachPad(PlayerIndex index)
        {
            // There is one pad per PlayerIndex, attached on the first call and kept for the rest
            // of the process. Later calls return the same handle.
            if (mPads[(int)index] == IntPtr.Zero)
            {
                Run(() =>
                {
                    // Attached on the game thread, the one that pumps SDL's events.
                    int device = SDL_JoystickAttachVirtual(1, 6, 15, 0);
                    mPads[(int)index] = SDL_JoystickOpen(device);
                    // The triggers rest at short.MinValue, the low end of the axis, rather than at
                    // 0, which is the middle of it.
                    SDL_JoystickSetVirtualAxis(mPads[(int)index], AxisLeftTrigger, short.MinValue);
                    SDL_JoystickSetVirtualAxis(mPads[(int)index], AxisRightTrigger, short.MinValue);
                });
                WaitFor(() => Microsoft.Xna.Framework.Input.GamePad.GetState(index).IsConnected, 10);
            }
            return mPads[(int)index];
        }

        public void SetAxis(PlayerIndex index, int axis, short value)
        {
            Run(() => SDL_JoystickSetVirtualAxis(mPads[(int)index], axis, value));
        }

        // Holds the button for a few updates, then lets it go, as a press.
        public void Press(PlayerIndex index, int button)
        {
            // Held over several ticks: a tick that catches up runs many updates on one read of the pad.
            Run(() => SDL_JoystickSetVirtualButton(mPads[(int)index], button, 1));
            // Three round trips plus 150 ms come to some nine updates at 60 a second. The release
            // is held just as long, so two presses of one button in a row read as two presses.
            Frames(3);
            Thread.Sleep(150);
            Run(() => SDL_JoystickSetVirtualButton(mPads[(int)index], button, 0));
            Frames(3);
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// Together with [Collection("Game")] on each class, this makes tests that share the one game
    /// run one at a time.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection
    {
    }
}
