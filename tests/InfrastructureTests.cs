using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace GameProject1.Tests
{
    // The infrastructure of issue 3 the game runs on: gamepad rumble (InputManager) and tasks off the game thread
    // (ThreadPoolComponent); and the utilities of issue 13: number text (Util), the safe area (ViewportRenderer), music.
    [Collection("Game")]
    public class InfrastructureTests
    {
        GameHost mHost = GameHost.Instance;

        // A virtual SDL game controller that reports the rumble it is given (SDL_VirtualJoystickDesc, SDL 2.26).
        [StructLayout(LayoutKind.Sequential)]
        struct VirtualJoystickDesc
        {
            /// <summary>
            /// The layout must match SDL_VirtualJoystickDesc field for field. Adding, removing or
            /// reordering a field shifts the offset at which SDL looks for Rumble.
            /// </summary>
            public ushort version, type, naxes, nbuttons, nhats, vendor_id, product_id, padding;
            public uint button_mask, axis_mask;
            public IntPtr name, userdata, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLED, SendEffect;
        }

        /// <summary>
        /// Cdecl matches the way SDL calls back into the rumble function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int RumbleFunction(IntPtr userdata, ushort lowFrequency, ushort highFrequency);

        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickAttachVirtualEx(ref VirtualJoystickDesc desc);
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickDetachVirtual(int deviceIndex);

        /// <summary>
        /// Kept in a static so the delegate stays alive. SDL holds only a native pointer to it,
        /// which does not stop the garbage collector from collecting the delegate.
        /// </summary>
        static RumbleFunction sRumble = Rumble;
        static int sLowFrequency, sHighFrequency;

        static int Rumble(IntPtr userdata, ushort lowFrequency, ushort highFrequency)
        {
            sLowFrequency = lowFrequency;
            sHighFrequency = highFrequency;
            return 0;
        }

        /// <summary>
        /// A stop reaches the pad as 0 for both motors, so any non-zero value counts as rumbling.
        /// </summary>
        bool Rumbling { get { return sLowFrequency > 0 || sHighFrequency > 0; } }

        // Issue 3: AddVibration rumbles the pad until its time has passed, and not while vibration is disabled.
        [Fact]
        public void VibrationRumblesThePadForItsTimeUnlessDisabled()
        {
            mHost.ToMainMenu();
            bool[] connected = mHost.Get(() => new[] { GamePad.GetState(PlayerIndex.One).IsConnected, GamePad.GetState(PlayerIndex.Two).IsConnected,
                GamePad.GetState(PlayerIndex.Three).IsConnected, GamePad.GetState(PlayerIndex.Four).IsConnected });
            // The first slot MonoGame reports as free, which is the one the new pad should take.
            PlayerIndex index = (PlayerIndex)Array.IndexOf(connected, false);
            int device = mHost.Get(() =>
            {
                // Version 1 is the description version SDL checks. Type 1, 6 axes and 15 buttons
                // match GameHost's pads.
                VirtualJoystickDesc desc = new VirtualJoystickDesc { version = 1, type = 1, naxes = 6, nbuttons = 15 };
                desc.Rumble = Marshal.GetFunctionPointerForDelegate(sRumble);
                return SDL_JoystickAttachVirtualEx(ref desc);
            });
            try
            {
                mHost.WaitFor(() => GamePad.GetState(index).IsConnected, 10);
                mHost.Run(() =>
                {
                    InputManager input = InputManager.sInstance;
                    input.Update(1.0f, true); // earlier vibrations run out

                    input.AddVibration(index, 0.5f, 1.0f, 1.0f);
                    // Updates of a quarter second each: rumbling after the first, stopped after
                    // the third.
                    input.Update(0.25f, false);
                    Assert.True(Rumbling);
                    input.Update(0.25f, false);
                    input.Update(0.25f, false);
                    Assert.False(Rumbling);

                    input.AddVibration(index, 0.5f, 1.0f, 1.0f);
                    // With true as the second argument, the same vibration gives no rumble at all.
                    input.Update(0.25f, true);
                    Assert.False(Rumbling);
                });
            }
            finally
            {
                // Detached even when an assert fails, so later tests do not find an extra pad in
                // this slot.
                mHost.Run(() => SDL_JoystickDetachVirtual(device));
                mHost.WaitFor(() => !GamePad.GetState(index).IsConnected, 10);
            }
        }

        // Issue 3: a task runs off the game thread while the game keeps updating, and completes on it from Update.
        [Fact]
        public void ATaskRunsOffTheGameThreadAndCompletesInUpdate()
        {
            mHost.ToMainMenu();
            ManualResetEventSlim release = new ManualResetEventSlim();
            int gameThread = mHost.Get(() => Environment.CurrentManagedThreadId);
            int taskThread = 0, completionThread = 0;
            // Built on the game thread. The wait below calls its Update directly.
            ThreadPoolComponent threadPool = mHost.Get(() => new ThreadPoolComponent(mHost.Game));

            // The five-second bound keeps a pool thread from waiting forever if the test fails
            // before release.Set.
            mHost.Run(() => threadPool.AddTask(state => { taskThread = Environment.CurrentManagedThreadId; release.Wait(5000); },
                (task, error) => completionThread = Environment.CurrentManagedThreadId, null, null));
            mHost.Frames(3); // the game keeps updating while the task waits
            release.Set();
            // The completion runs only from Update, so it is polled by calling Update on the game
            // thread.
            mHost.WaitFor(() => { threadPool.Update(new GameTime()); return completionThread != 0; }, 10);

            Assert.NotEqual(gameThread, taskThread);
            Assert.Equal(gameThread, completionThread);
        }

        // Issue 13: a fraction that rounds up to a whole unit carries into the integer part.
        [Fact]
        public void AppendFreeCarriesARoundedUpFraction()
        {
            // 1.996 to two places rounds to 2.00. 9.96 to one place carries into a second integer
            // digit, giving 10.0.
            Assert.Equal("2.00", new StringBuilder().AppendFree(1.996, 2).ToString());
            Assert.Equal("10.0", new StringBuilder().AppendFree(9.96, 1).ToString());
        }

        // Issue 13: a position clamped to the safe area stays in its viewport's coordinates (the right half of split screen).
        [Fact]
        public void SafeAreaClampKeepsTheViewportOffset()
        {
            mHost.ToMainMenu();
            Vector2 position = mHost.Get(() =>
            {
                // The right half of a 1280 by 720 screen, starting at x = 640.
                ViewportRendererParams rightHalf = new ViewportRendererParams(new Viewport(640, 0, 640, 720), 1, Vector2.Zero, 1, 1);
                Vector2 p = new Vector2(600, 10);
                new ViewportRenderer(null, mHost.Game, rightHalf, null).ClampToSafeAreaTopLeft(ref p);
                return p;
            });
            Assert.Equal(new Vector2(512, 72), position);
        }

        // Issue 13: PauseMusic pauses the music that PlayMusic started (at start).
        [Fact]
        public void PauseMusicPausesThePlayingMusic()
        {
            mHost.ToMainMenu();
            Cue music = mHost.Get(() =>
            {
                // The engine and its ActiveCues list are private, so they are reached through
                // reflection on the game thread.
                object engine = typeof(SoundManager).GetField("mEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SoundManager.sInstance);
                List<Cue> cues = (List<Cue>)engine.GetType().GetField("ActiveCues", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
                return cues.Single(cue => cue.Name == "Astro Cluster");
            });
            try
            {
                mHost.Run(() => SoundManager.sInstance.PauseMusic());
                Assert.True(mHost.Get(() => music.IsPaused));
            }
            finally
            {
                // Resumed even if the assert fails, so later tests find the music playing.
                mHost.Run(() => music.Resume());
            }
        }
    }
}
