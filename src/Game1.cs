/*
 * Runs the game's startup and main loop. Initialize loads two textures and queues
 * InitialiseFunction on mThreadPool. Until that task sets mInitialised, Update only advances the
 * pool and Draw shows a spinning loading image. After that, Update drives input, components, the
 * profile manager and the game state, and Draw drives sound, the screen manager and the profile
 * manager. Accepted network invites start an asynchronous join through a busy screen.
 * JoinedInvited finishes the join and enters the lobby on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;

namespace GameProject1
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// A single instance reused on every Draw; its gameTime is overwritten just before
        /// UpdateSoundManager reads it.
        /// </summary>
        private UpdateState mUpdateSoundManagerStateInfo = new UpdateState();

        /// <summary>
        /// A default GameTime with zero elapsed and total time. It replaces the real time while a
        /// local game is inactive, and it is passed to the loading renderer's EndDraw.
        /// </summary>
        public static Microsoft.Xna.Framework.GameTime sNullGameTime = new Microsoft.Xna.Framework.GameTime();

        public GameState GameState
        {
            get { return mGameState; }
        }

        public ThreadPoolComponent mThreadPool;
        private TaskFunction mUpdateSoundManagerFunction;
        private TaskFunction mInitialiseFunction;

        /// <summary>
        /// Set only at the very end of InitialiseFunction. Update and Draw branch on it, so
        /// mProfileManager and mGameState are not touched before they exist.
        /// </summary>
        private bool mInitialised = false;
        // Special rendered used pre-initialisation to render the loading screen
        // Different from the ViewportRenderer used by the opaque client
        // Made before initialisation because initialisation is long and un-interuptable
        private ViewportRendererParams mLoadingRenderParams;
        private ViewportRenderer mLoadingRenderer;

        private Texture2D mLoadingBackground;
        private Texture2D mLoadingTexture;

        GraphicsDeviceManager mGraphics;
        public static Game1 sInstance = null;

        // The default user viewport
        public Viewport mDefaultViewport;

        private ProfileManager mProfileManager;

        public ProfileManager ProfileManager
        {
            get { return mProfileManager; }
        }

        public ScreenManager mScreenManager;

        GameState mGameState = new GameState();

        /// <summary>
        /// Makes sure the invite handler is subscribed once, on the first initialised Update. That
        /// handler dereferences mProfileManager, which is null until InitialiseFunction has run.
        /// </summary>
        private bool mGameRunning = false;

        public bool mRegisteredForInvites = false;
        
        private EventHandler<InviteAcceptedEventArgs> mInviteAccepted;

        public Game1()
        {
            // The pool is not added to Components. Update calls it by hand only while loading.
            mThreadPool = new ThreadPoolComponent(this);
            mUpdateSoundManagerFunction = new TaskFunction(UpdateSoundManager);
            mInitialiseFunction = new TaskFunction(InitialiseFunction);
      
            mInviteAccepted = new System.EventHandler<InviteAcceptedEventArgs>(NetworkSession_InviteAccepted);

            // Set before Initialize runs, which passes sInstance to the loading ViewportRenderer.
            Game1.sInstance = this;

            mGraphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            // Initialize XNA Live Server...
            Components.Add(new GamerServicesComponent(this));

            // Set the preferred default resolution to 720p
            mGraphics.PreferredBackBufferWidth = 1280;
            mGraphics.PreferredBackBufferHeight = 720;

            // Set multisampling for a smoother look...
            mGraphics.PreferMultiSampling = true;
            // The handler runs when the device is created and overrides the multisample count.
            mGraphics.PreparingDeviceSettings +=
                new EventHandler<PreparingDeviceSettingsEventArgs>(
                    graphics_PreparingDeviceSettings);

            mGraphics.IsFullScreen = false;

            // Create components...
            mScreenManager = new ScreenManager(this);

            Components.Add(mScreenManager);
        }

        void graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            PresentationParameters parameters = e.GraphicsDeviceInformation.PresentationParameters;
            // Forces four samples in place of whatever count PreferMultiSampling would have
            // chosen.
            parameters.MultiSampleCount = 4;
        }

        /// <summary>
        /// Determines whether a given rectangle if it is within the 
        /// safe area of this window scaled with a passed in percentage
        /// </summary>
        /// <param name="percent">The percentage to scale the title safe area with</param>
        /// <returns>A new rectangle that would represent the given 
        /// title safe area</returns>
        public Rectangle GetTitleSafeArea(float percent)
        {
            // The rectangle is shrunk around the viewport centre. For percent 0.9 on a 1280x720
            // viewport at the origin, the cut is 0.05, X and Y become 64 and 36, and the size
            // becomes 1152x648. A percent of 1 returns the viewport unchanged; above 1, the
            // offsets go negative and the rectangle grows.
            Rectangle retArea = new Rectangle();
            
            Viewport v = GraphicsDevice.Viewport;

            retArea = new Rectangle(v.X,
                GraphicsDevice.Viewport.Y,
                GraphicsDevice.Viewport.Width,
                GraphicsDevice.Viewport.Height);

            //scaling for hdtvs

            float percentageToCutOff = (1f - percent) / 2;
            // Half of the removed fraction is taken from each side. The casts truncate, so odd
            // sizes can lose a pixel.
            retArea.X += (int)(percentageToCutOff * retArea.Width);
            retArea.Y += (int)(percentageToCutOff * retArea.Height);
            retArea.Width = (int)(percent * retArea.Width);
            retArea.Height = (int)(percent * retArea.Height);

            return retArea;
        }

        private void CreateMenus()
        {
        }

        /// <summary>
        /// Runs as the task queued at the end of Initialize. The databases, input, particle
        /// manager, profile manager and game state are all set up before mInitialised flips.
        /// Setting the flag earlier would let Update and Draw use unbuilt objects.
        /// </summary>
        public void InitialiseFunction(object state)
        {
            AnimationDB.Init(this);
            CharacterDB.Init();
            InputManager.Initialize();
            LevelDB.Init();
            MenuScreen.InitParticleManager();

            CreateMenus();

            mProfileManager = new ProfileManager();


            mGameState.Initialise();
            // Collects the garbage left by the loading steps before music and normal frames start.
            System.GC.Collect();

            // Start initial music playback.
            SoundManager.sInstance.PlayMusic();

            // The flag is set before the pool is disposed. Update stops calling mThreadPool.Update
            // once the flag is true, so the disposed pool is not updated again.
            mInitialised = true;

            if (mThreadPool != null)
            {
                mThreadPool.Dispose();
            }
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Captured before any drawing changes it. Draw restores this viewport every frame
            // before clearing.
            mDefaultViewport = GraphicsDevice.Viewport;

            // Initializes the added components, such as GamerServicesComponent and the screen
            // manager. SoundManager.Init follows so it can rely on them.
            base.Initialize();
            SoundManager.Init(this);

            // Initialise custom renderer for loading screen
            Viewport loadingViewport = new Viewport();
            loadingViewport.X = 0;
            loadingViewport.Y = 0;
            loadingViewport.Width = mDefaultViewport.Width;
            loadingViewport.Height = mDefaultViewport.Height;

            // The loading renderer covers the full default viewport from the origin. It is built
            // here because InitialiseFunction cannot be interrupted to draw.
            mLoadingRenderParams = new ViewportRendererParams(loadingViewport, 1f, Vector2.Zero, 1f, 1);
            mLoadingRenderer = new ViewportRenderer(null, sInstance, mLoadingRenderParams, null);

            // Loaded synchronously so the first Draw already has both loading textures.
            mLoadingBackground = Content.Load<Texture2D>("Textures/Loading");
            mLoadingTexture = Content.Load<Texture2D>("Textures/save");

            // Queues the long initialisation; nothing else in this file sets mInitialised.
            mThreadPool.AddTask(mInitialiseFunction, null, null, null);
        }

        // TEST ONLY
        public void TestInviteAccepted()
        {
            // Same guard as the real handler. Passing null arguments makes the handler treat this
            // as an external invite and run the full join path.
            if (!mProfileManager.mProfileLoaded)
            {
                return;
            }

            NetworkSession_InviteAccepted(null, null);
        }

        void NetworkSession_InviteAccepted(object sender, InviteAcceptedEventArgs e)
        {
            // Invites are ignored until a profile is loaded, because the join below needs the
            // primary player index.
            if (!mProfileManager.mProfileLoaded)
            {
                return;
            }

            // A null e is not skipped, which is how TestInviteAccepted reaches the join.
            if (e != null && e.IsCurrentSession)
            {
                // Invite triggered by us... skip
                return;
            }

            // Close any sessions we have open, because they'll be disposed later
            mGameState.mMainMenuScreen.ExitSessions();
            // Every screen that may hold a session exits it before DisposeNetworkSession runs.
            mGameState.mSearchResultsScreen.ExitSessions();
            mGameState.mLevelSelectScreen.ExitSessions();

            mGameState.DisposeNetworkSession(true);


            // Reset screens
            sInstance.mScreenManager.ExitScreens(sInstance.GameState.mMainMenuScreen);
            // The state is reset to Menu before the join starts, so any failure leaves the player
            // on the menu behind a message box.
            mGameState.SetState(GamerState.Menu);
            
            try
            {
                List<SignedInGamer> players = new List<SignedInGamer>
                (1);

                // Only the primary player's signed-in gamer joins, hence the capacity of 1.
                players.Add(Gamer.SignedInGamers[mProfileManager.GetPrimaryPlayerIndex()]);

                IAsyncResult result =
                    NetworkSession.BeginJoinInvited(players, null, null);

                // The busy screen watches the async result and raises OperationCompleted.
                // JoinedInvited, hooked just below, completes the join.
                NetworkBusyScreen screen = mGameState.CreateBusyScreen("Joining the session...", result);

                screen.OperationCompleted += new EventHandler<OperationCompletedEventArgs>(JoinedInvited);
            }
            catch(NetworkException exception)
            {
                // Each of the three catch blocks builds the same message box with a single
                // Continue entry for the primary player. Only the text and the console log differ.
                MessageBoxScreen exitScreen =
                mGameState.CreateMessageBoxScreen("Failed joining the session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                exitScreen.ClearMenuEntries();
                exitScreen.AddMenuEntry(new MenuEntry(
                            null,
                            (int)MenuEntryName.Continue,
                            "Continue"),
                                        this.ProfileManager.GetPrimaryPlayerIndex());

                exitScreen.UpdateSelectionScales();
                Console.WriteLine("Failed to join session:  " +
                                      exception.Message);
            }
            catch(GamerPrivilegeException exception)
            {
                MessageBoxScreen exitScreen =
                   mGameState.CreateMessageBoxScreen("You do not have permission to join a session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                exitScreen.ClearMenuEntries();
                exitScreen.AddMenuEntry(new MenuEntry(
                            null,
                            (int)MenuEntryName.Continue,
                            "Continue"),
                                        this.ProfileManager.GetPrimaryPlayerIndex());

                exitScreen.UpdateSelectionScales();
                Console.WriteLine("Insufficient privilege to join session:  " +
                                  exception.Message);
            }
            catch(Exception exception)
            {
                MessageBoxScreen exitScreen =
               mGameState.CreateMessageBoxScreen("Failed joining the session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                exitScreen.ClearMenuEntries();
                exitScreen.AddMenuEntry(new MenuEntry(
                            null,
                            (int)MenuEntryName.Continue,
                            "Continue"),
                                        this.ProfileManager.GetPrimaryPlayerIndex());

                exitScreen.UpdateSelectionScales();
                Console.WriteLine("Failed to join session:  " +
                                     exception.Message);
            }
        }

        void JoinedInvited(object sender, OperationCompletedEventArgs e)
        {
            // Stop listening to the operation completed event.
            mGameState.GetBusyScreen().OperationCompleted -= this.JoinedInvited;
            try
            {

                // If EndJoinInvited throws one of the two caught exceptions, the assignment is
                // skipped. The check below then decides whether the lobby is entered. Other
                // exception types are not caught here.
                mGameState.NetworkSession = NetworkSession.EndJoinInvited(e.AsyncResult);
            }
            catch (NetworkException exception)
            {
                MessageBoxScreen exitScreen =
                    mGameState.CreateMessageBoxScreen("Failed joining the session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                exitScreen.ClearMenuEntries();
                exitScreen.AddMenuEntry(new MenuEntry(
                            null,
                            (int)MenuEntryName.Continue,
                            "Continue"),
                                        this.ProfileManager.GetPrimaryPlayerIndex());

                exitScreen.UpdateSelectionScales();
                Console.WriteLine("Failed to join session:  " +
                                      exception.Message);
            }
            catch (GamerPrivilegeException exception)
            {
                MessageBoxScreen exitScreen =
                   mGameState.CreateMessageBoxScreen("You do not have permission to join a session");
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                exitScreen.ClearMenuEntries();
                exitScreen.AddMenuEntry(new MenuEntry(
                            null,
                            (int)MenuEntryName.Continue,
                            "Continue"),
                                        this.ProfileManager.GetPrimaryPlayerIndex());

                exitScreen.UpdateSelectionScales();
                Console.WriteLine("Insufficient privilege to join session:  " +
                                  exception.Message);
            }

            // Runs only when a session is present. An invited game is never a campaign, and the
            // player moves straight into the lobby screen.
            if (mGameState.NetworkSession != null)
            {
                mGameState.Campaign = false;
                LobbyScreen newScreen = mGameState.SetState(GamerState.Lobby) as LobbyScreen;
                newScreen.EnterScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
            }
        }


        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Only local games freeze. A networked game keeps receiving real time while the window
            // is inactive.
            if (!this.IsActive && mGameState.IsLocal())
            {
                // If inactive, freeze time so that things don't really act up!
                gameTime = sNullGameTime;
            }

            if (!mInitialised)
            {
                // While loading, base.Update is not called, so components such as the screen
                // manager do not update yet.
                mThreadPool.Update(gameTime);
            }
            else
            {
                float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;


                // Rumble is off outside gameplay or when the profile's vibration setting is 0.
                bool disableVibration = !mGameState.isPlaying() || sInstance.ProfileManager.Data.mVibration == 0;
                // Input is updated before base.Update and the game state, so both see this frame's
                // input.
                InputManager.sInstance.Update(elapsedTime, disableVibration);

                base.Update(gameTime);


                mProfileManager.Update(gameTime);

                mGameState.Update(gameTime);

                // Subscribes the invite handler exactly once, now that mProfileManager exists.
                if (!mGameRunning)
                {
                    mGameRunning = true;
                    NetworkSession.InviteAccepted += mInviteAccepted;
                }
            }
        }

        public void UpdateSoundManager(object stateInfo)
        {
            // stateInfo must be an UpdateState, or the cast throws. The sound manager gets the
            // elapsed seconds, which are zero while a local game is frozen.
            SoundManager.sInstance.Update((float)(((UpdateState)stateInfo).gameTime.ElapsedGameTime.TotalSeconds));
        }

        public void DrawLoading(GameTime gameTime)
        {
            // Only the Milliseconds component is used, so time stays within 0 to 0.999 and the
            // image turns once per second. A total time of 2.25 s gives 250 ms, so time is 0.25
            // and rotation is π/2.
            float time = gameTime.TotalGameTime.Milliseconds / 1000.0f;
            float rotation = MathHelper.TwoPi * (time % 1f);

            mLoadingRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);

            // Background
            mLoadingRenderer.DrawFixed(mLoadingBackground, Vector2.Zero, Color.White, 1f);

            // Loading text
            Vector2 loadingOrigin = new Vector2(mLoadingTexture.Width / 2, mLoadingTexture.Height / 2);
            // The image is placed at a fixed offset of (180, 64) from the renderer's half-viewport
            // point.
            Vector2 loadingPos = mLoadingRenderParams.mHalfViewportSize + new Vector2(180f, 64f);
            mLoadingRenderer.DrawFixed(mLoadingTexture, loadingPos, null, Color.White, rotation, loadingOrigin, 1f, SpriteEffects.None, 1f);

            // End rendering
            mLoadingRenderer.EndDraw(sNullGameTime, false, false);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            if (!this.IsActive && mGameState.IsLocal())
            {
                // If inactive, freeze time so that things don't really act up!
                gameTime = sNullGameTime;
            }

            // Before initialisation, only the loading image is drawn, and the device is not
            // cleared here.
            if (!mInitialised)
            {
                // Special loading screen render
                DrawLoading(gameTime);
            }
            else
            {
                MenuScreen.sUpdateParticleManager = true;

                // Sound is advanced in Draw with the possibly frozen gameTime. PreUpdate and the
                // pause state are applied before the per-frame sound update.
                SoundManager.sInstance.PreUpdate(gameTime);
                SoundManager.sInstance.Pause(mGameState.Paused);

                mUpdateSoundManagerStateInfo.gameTime = gameTime;
                UpdateSoundManager(mUpdateSoundManagerStateInfo);


                // Restores the full default viewport so the black clear covers the whole back
                // buffer before the screens draw.
                GraphicsDevice.Viewport = mDefaultViewport;
                GraphicsDevice.Clear(Color.Black);

                mScreenManager.Draw(gameTime);

                // Drawn after the screen manager, so profile output appears on top of all screens.
                mProfileManager.Draw(gameTime);
            }
        }
    }
}
