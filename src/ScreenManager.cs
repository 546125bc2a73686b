#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace GameProject1
{
    /// <summary>
    /// Keeps the screens in a list where the last entry is topmost. Update walks it from the top
    /// down, and Draw walks it from the bottom up.
    /// </summary>
    public class ScreenManager : DrawableGameComponent
    {
        #region Fields

        List<GameScreen> screens = new List<GameScreen>();
        List<GameScreen> screensToUpdate = new List<GameScreen>();
        List<GameScreen> screensToDraw = new List<GameScreen>();

        /// <summary>
        /// There is one InputState per player, added in PlayerIndex order, so input[0] is player
        /// one. The whole list goes to the focused screen.
        /// </summary>
        public List<InputState> input = new List<InputState>();

        IGraphicsDeviceService graphicsDeviceService;

        ContentManager content;

        SpriteBatch spriteBatch;
        Texture2D blankTexture;

        Rectangle titleSafeArea;

        bool traceEnabled;

        #endregion

        #region Properties


        /// <summary>
        /// A shadow of the Game object.
        /// </summary>
        public new Game Game
        {
            get { return base.Game; }
        }


        /// <summary>
        /// A shadow of the Game.GraphicsDevice object.
        /// This must be used whenever a reference to graphics device is needed.
        /// </summary>
        public new GraphicsDevice GraphicsDevice
        {
            get { return base.GraphicsDevice; }
        }


        /// <summary>
        /// Gets the current ContentManager
        /// </summary>
        public ContentManager Content
        {
            get { return content; }
        }


        /// <summary>
        /// If true, the manager prints out a list of all the screens
        /// each time it is updated. This can be useful for making sure
        /// everything is being added and removed at the right times.
        /// </summary>
        public bool TraceEnabled
        {
            get { return traceEnabled; }
            set { traceEnabled = value; }
        }


        /// <summary>
        /// Gets the region of the screen that is safe for displaying essential
        /// items. This region should be used when a display is in a letterbox
        /// or overscan configuration or has other fixed bounds.
        /// </summary>
        public Rectangle TitleSafeArea
        {
            get { return titleSafeArea; }
        }


        #endregion

        #region Initialization


        /// <summary>
        /// Constructs a new screen manager component.
        /// </summary>
        public ScreenManager(Game game)
            : base(game)
        {
            // Load content belonging to the screen manager.
            content = new ContentManager(game.Services, "Content");

            graphicsDeviceService = game.Services.GetService(typeof(IGraphicsDeviceService))
                as IGraphicsDeviceService;

            // The constructor throws here, so a manager never exists without this service.
            if (graphicsDeviceService == null)
            {
                throw new InvalidOperationException("No graphics device service.");
            }

            // This order must match PlayerIndex, because screens index this list by player.
            input.Add(new InputState(PlayerIndex.One));
            input.Add(new InputState(PlayerIndex.Two));
            input.Add(new InputState(PlayerIndex.Three));
            input.Add(new InputState(PlayerIndex.Four));
        }

            
        /// <summary>
        /// Load your graphics content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // This texture comes from the manager's own ContentManager, so content.Unload in
            // UnloadContent releases it.
            blankTexture = content.Load<Texture2D>("Textures/blank");
            // Tell each of the screens to load their content.
            foreach (GameScreen screen in screens)
            {
                // This loads screens added before the graphics device existed, since AddScreen
                // skipped loading them.
                screen.LoadContent();
            }

            // Update our safe area in case the display mode changed (e.g.
            // via a graphics options screen, or if the device has dynamic
            // safe area such as TV overscan).
            titleSafeArea = new Rectangle(
                (int) Math.Floor(GraphicsDevice.Viewport.X + GraphicsDevice.Viewport.Width * .05f),
                (int) Math.Floor(GraphicsDevice.Viewport.Y + GraphicsDevice.Viewport.Height * .05f),
                (int) Math.Floor(GraphicsDevice.Viewport.Width * .90f),
                (int) Math.Floor(GraphicsDevice.Viewport.Height * .90f));

        }


        /// <summary>
        /// Unload your graphics content.
        /// </summary>
        protected override void UnloadContent()
        {
            // Unload content belonging to the screen manager.
            content.Unload();

            // Tell each of the screens to unload their content.
            foreach (GameScreen screen in screens)
            {
                screen.UnloadContent();
            }
        }


        #endregion

        #region Update and Draw


        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Read the keyboard and gamepad.
            for (int i=0;i<input.Count;i++)
                input[i].Update(gameTime);

            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            screensToUpdate.Clear();

            // Update works on a copy, so screens may be added or removed while they are being
            // updated.
            foreach (GameScreen screen in screens)
                screensToUpdate.Add(screen);

            // When the window is inactive and the game state is local, this starts true, so no
            // screen receives input this frame. In a non-local state, input is still handled while
            // the window is inactive.
            bool otherScreenHasFocus = !Game.IsActive && Game1.sInstance.GameState.IsLocal();
            bool coveredByOtherScreen = false;

            // Loop as long as there are screens waiting to be updated.
            while (screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];

                // Popping from the end visits screens topmost first, which the focus and cover
                // flags depend on.
                screensToUpdate.RemoveAt(screensToUpdate.Count - 1);

                // Update the screen.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                // Only screens that are transitioning on or active can take focus or cover the
                // screens below.
                if (screen.ScreenState == ScreenState.TransitionOn || screen.ScreenState == ScreenState.Active)
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.
                    if (!otherScreenHasFocus && screen.ScreenState == ScreenState.Active)
                    {
                        // Only the first Active screen gets input. A screen that is still
                        // transitioning on covers others but receives none.
                        screen.HandleInput(input);

                        // Every screen below now sees otherScreenHasFocus as true, both for input
                        // and in its own Update.
                        otherScreenHasFocus = true;
                    }

                    // If this is an active non-popup, inform any subsequent
                    // screens that they are covered by it.
                    if (!screen.IsPopup)
                        coveredByOtherScreen = true;
                }
            }
            // Print debug trace?
            if (traceEnabled)
                TraceScreens();
        }


        /// <summary>
        /// Prints a list of all the screens, for debugging.
        /// </summary>
        void TraceScreens()
        {
            List<string> screenNames = new List<string>();

            for (int i = 0; i < screens.Count; i++)
            {
                GameScreen screen = screens[i];
                screenNames.Add(screen.GetType().Name);
            }

            // Prints the names bottom to top, comma separated.
            System.Console.WriteLine(string.Join(", ", screenNames.ToArray()));
        }


        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Draw walks bottom to top, so the topmost screen is drawn last and appears over the
            // others.
            screensToDraw.Clear();
            
            // Make a copy of the master screen list, to avoid confusion if
            // the process of drawing one screen adds or removes others.
            foreach (GameScreen screen in screens)
                screensToDraw.Add(screen);

            // Draw each screen in the screens to draw list.
            foreach (GameScreen screen in screensToDraw)
            {
                // Screens that are not visible are skipped, but they stay in the list.
                if (screen.IsVisible())
                    screen.Draw(gameTime);
            }
        }


        #endregion

        #region Public Methods


        /// <summary>
        /// Adds a new Screen to the ScreenManager
        /// </summary>
        /// <param name="screen">The Screen to add.</param>
        public void AddScreen(GameScreen screen)
        {
            // This is set before LoadContent, so the screen already has its manager while loading.
            screen.ScreenManager = this;

            // If we have a graphics device, tell the screen to load content.
            if (graphicsDeviceService != null && graphicsDeviceService.GraphicsDevice != null)
            {
                // Without a device, loading waits for this class's LoadContent.
                screen.LoadContent();
            }
            // The new screen is appended, so it becomes the topmost screen.
            screens.Add(screen);
        }

        /// <summary>
        /// Checks whether a screen has been added to the ScreenManager.
        /// </summary>
        /// <param name="screen">The screen to look for.</param>
        public bool ScreenAdded(GameScreen screen)
        {
            return screens.Contains(screen);
        }

        /// <summary>
        /// Removes a screen from the ScreenManager. You should normally
        /// use GameScreen.ExitScreen instead of calling this directly, so
        /// the screen can gradually transition off rather than just being
        /// instantly removed.
        /// </summary>
        /// <param name="screen">The screen to remove.</param>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (graphicsDeviceService != null && graphicsDeviceService.GraphicsDevice != null)
            {
                screen.UnloadContent();
            }

            screens.Remove(screen);
            // Removing the screen from the pending update list as well stops it from being updated
            // later in the same frame.
            screensToUpdate.Remove(screen);
        }


        /// <summary>
        /// Clears the ScreenManager of all Screens.
        /// </summary>
        public void Clear()
        {
            foreach (GameScreen screen in screens)
            {
                if (graphicsDeviceService != null && graphicsDeviceService.GraphicsDevice != null)
                    screen.UnloadContent();
            }
            for (int i = 0; i < screensToUpdate.Count; i++)
            {
                var screen = screensToUpdate[i];
                if (graphicsDeviceService != null && graphicsDeviceService.GraphicsDevice != null)
                    screen.UnloadContent();
            }
            screens.Clear();
            screensToUpdate.Clear();
        }


        /// <summary>
        /// Exits all screens that are not already exiting.
        /// </summary>
        public void ExitScreens()
        {
            for (int i = 0; i < screens.Count; i++)
            {
                var screen = screens[i];
                if (!screen.IsExiting)
                    screen.ExitScreen();
            }
        }

        /// <summary>
        /// Exits GameScreen in order of the queue it is in.
        /// </summary>
        /// <param name="stopAtScreen">The GameScreen to stop at.</param>
        public void ExitScreens(GameScreen stopAtScreen)
        {
            // This unpauses the game before exiting, whether or not any screen actually exits.
            Game1.sInstance.GameState.Paused = false;
            // We cycle through each screen in the queue, ignoring the ones queued before the one specified
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                // Walks from the top down, exiting screens until stopAtScreen is found. That
                // screen and everything beneath it are left alone. If stopAtScreen is absent,
                // every screen not already exiting is told to exit.
                var screen = screens[i];
                if (screen == stopAtScreen)
                    return;
                else if (!screen.IsExiting)
                    screen.ExitScreen();
            }
        }
        /// <summary>
        /// Returns an array copy in bottom-to-top order, so callers cannot change the manager's
        /// list.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return screens.ToArray();
        }
        #endregion
    }
}
