/*
 * Tracks one player's keyboard and gamepad state across two frames and turns it into per-frame
 * actions. Update must run once per frame: it copies the current states into the last states,
 * reads fresh ones, then advances the hold timers. Almost every action property is an edge test,
 * true only on the frame a key or button goes from up to down, or an analog value first crosses a
 * threshold. The Full variants and their hold timers also count the left thumbstick, while the
 * plain ones use only arrow keys and the D-pad.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    /// <summary>
    /// Helper for reading input from keyboard and gamepad. This class tracks both
    /// the current and previous state of both input devices, and implements query
    /// properties for high level input actions such as "move up through the menu"
    /// or "pause the game".
    /// </summary>
    public class InputState
    {
        #region Fields
        
        public const float HoldTime = 0.5f;
        public const float HoldDelta = 0.25f;
        
        /// <summary>
        /// Overwritten by Update each frame; before the first Update both current and last states
        /// are defaults with nothing pressed.
        /// </summary>
        public KeyboardState CurrentKeyboardState;
        public GamePadState CurrentGamePadState;

        public KeyboardState LastKeyboardState;
        public GamePadState LastGamePadState;

        public float LeftHoldTime; // How long the left direction has been held for
        public float RightHoldTime;
        /// <summary>
        /// Each hold timer counts seconds and resets to zero unless its direction is the only one
        /// pressed; the Full timers read the thumbstick as well as keys and D-pad.
        /// </summary>
        public float LeftHoldFullTime; // How long the left direction has been held for
        public float RightHoldFullTime;
        public float DownHoldTime;
        public float UpHoldTime;
        public float DownHoldFullTime;
        public float UpHoldFullTime;
        public float SelectHoldTime; // How long the select button has been held for.

        /// <summary>
        /// Chooses which gamepad Update reads; the keyboard is read regardless of this value.
        /// </summary>
        private PlayerIndex mPlayerIndex;
        public PlayerIndex PlayerIndex
        {
            get { return mPlayerIndex; }
            set { mPlayerIndex = value; }
        }

        #endregion

        #region Properties

        public bool MenuUp
        {
            get
            {
                // Edge test: holding Up returns true on the first frame only, so a held key yields
                // one step rather than one per frame.
                return IsNewKeyPress(Keys.Up) ||
                       (CurrentGamePadState.DPad.Up == ButtonState.Pressed &&
                        LastGamePadState.DPad.Up == ButtonState.Released);
            }
        }

        public bool MenuUpStick
        {
            get
            {
                // Fires once as the stick crosses 0.5 upward, e.g. Y going from 0.3 to 0.7 in one
                // frame gives true, and staying at 0.7 next frame gives false until Y drops back
                // to 0.5 or below.
                return (CurrentGamePadState.ThumbSticks.Left.Y > 0.5f && 
                        LastGamePadState.ThumbSticks.Left.Y <= 0.5f);
            }
        }


        public bool MenuDown
        {
            get
            {
                return IsNewKeyPress(Keys.Down) ||
                    (CurrentGamePadState.DPad.Down == ButtonState.Pressed &&
                     LastGamePadState.DPad.Down == ButtonState.Released);
            }
        }

        public bool MenuDownStick
        {
            get
            {
                // Mirror of MenuUpStick: the stick must pass below -0.5 after being at or above
                // it.
                return (CurrentGamePadState.ThumbSticks.Left.Y < -0.5f &&
                        LastGamePadState.ThumbSticks.Left.Y >= -0.5f);
            }
        }


        public bool MenuLeft
        {
            get
            {
                return IsNewKeyPress(Keys.Left) ||
                    (CurrentGamePadState.DPad.Left == ButtonState.Pressed &&
                     LastGamePadState.DPad.Left == ButtonState.Released);
            }

        }

        public bool MenuLeftFull
        {
            get
            {
                // Like MenuLeft but also accepts the left stick crossing -0.5, so any of the three
                // inputs can trigger a single step.
                return IsNewKeyPress(Keys.Left) ||
                    (CurrentGamePadState.DPad.Left == ButtonState.Pressed &&
                     LastGamePadState.DPad.Left == ButtonState.Released) || 
                    (CurrentGamePadState.ThumbSticks.Left.X < -0.5f &&
                     LastGamePadState.ThumbSticks.Left.X >= -0.5f);
            }
        }

        public bool MenuRight
        {
            get
            {
                return IsNewKeyPress(Keys.Right) ||
                    (CurrentGamePadState.DPad.Right == ButtonState.Pressed &&
                     LastGamePadState.DPad.Right == ButtonState.Released);
            }

        }

        public bool MenuRightFull
        {
            get
            {
                // The stick crossing uses 0.5 here, matching the threshold UpdateHolds uses for
                // fullRight.
                return IsNewKeyPress(Keys.Right) ||
                    (CurrentGamePadState.DPad.Right == ButtonState.Pressed &&
                     LastGamePadState.DPad.Right == ButtonState.Released) ||
                               (CurrentGamePadState.ThumbSticks.Left.X > 0.5f &&
                                LastGamePadState.ThumbSticks.Left.X <= 0.5f);
            }

        }

        public bool MenuSearchRefresh
        {
            get
            {
                // Shares gamepad X with MarkReady, so one press makes both true on that frame.
                return IsNewKeyPress(Keys.R) ||
                    (CurrentGamePadState.Buttons.X == ButtonState.Pressed &&
                     LastGamePadState.Buttons.X == ButtonState.Released);
            }
        }

        public bool MenuSearchFilter
        {
            get
            {
                // Gamepad Y is also read by TestInviteAccept, so both become true together.
                return IsNewKeyPress(Keys.F) ||
                    (CurrentGamePadState.Buttons.Y == ButtonState.Pressed &&
                     LastGamePadState.Buttons.Y == ButtonState.Released);
            }
        }

        public bool MenuSelect
        {
            get
            {
                return IsNewKeyPress(Keys.Space) ||
                    (CurrentGamePadState.Buttons.A == ButtonState.Pressed &&
                     LastGamePadState.Buttons.A == ButtonState.Released);
            }
        }

        public bool MenuStart
        {
            get
            {
                return IsNewKeyPress(Keys.Enter) ||
                    (CurrentGamePadState.Buttons.Start == ButtonState.Pressed &&
                     LastGamePadState.Buttons.Start == ButtonState.Released);
            }
        }

        public bool MenuContinue
        {
            get
            {
                // Accepts either Space or Enter on the keyboard but only A on the gamepad.
                return IsNewKeyPress(Keys.Space) ||
                    IsNewKeyPress(Keys.Enter) ||
                    (CurrentGamePadState.Buttons.A == ButtonState.Pressed &&
                     LastGamePadState.Buttons.A == ButtonState.Released);
            }
        }


        public bool MenuCancel
        {
            get
            {
                // Back counts as cancel as well as B, and Back also drives Overview, so one Back
                // press sets both.
                return IsNewKeyPress(Keys.Escape) ||
                    (CurrentGamePadState.Buttons.B == ButtonState.Pressed &&
                     LastGamePadState.Buttons.B == ButtonState.Released) ||
                    (CurrentGamePadState.Buttons.Back == ButtonState.Pressed &&
                     LastGamePadState.Buttons.Back == ButtonState.Released);
            }
        }

        public bool PauseGame
        {
            get
            {
                // Same inputs as StartGame: Escape or Start.
                return IsNewKeyPress(Keys.Escape) || 
                       (CurrentGamePadState.Buttons.Start == ButtonState.Pressed &&
                        LastGamePadState.Buttons.Start == ButtonState.Released);
            }
        }

        public bool Overview
        {
            get
            {
                // Four ways in: Tab, left shoulder, Back, or the left trigger first reaching 0.5,
                // e.g. 0.4 last frame to 0.6 now.
                return IsNewKeyPress(Keys.Tab) || 
                       (CurrentGamePadState.Buttons.LeftShoulder == ButtonState.Pressed &&
                        LastGamePadState.Buttons.LeftShoulder == ButtonState.Released) ||
                       (CurrentGamePadState.Buttons.Back == ButtonState.Pressed &&
                        LastGamePadState.Buttons.Back == ButtonState.Released) || 
                       (CurrentGamePadState.Triggers.Left >= 0.5 &&
                        LastGamePadState.Triggers.Left < 0.5);
            }
        }

        public bool ShowNames
        {
            get
            {
                // Right-side counterpart of Overview: N, right shoulder, or the right trigger
                // crossing 0.5; the trigger test uses >= so exactly 0.5 counts as pressed.
                return IsNewKeyPress(Keys.N) ||
                       (CurrentGamePadState.Buttons.RightShoulder == ButtonState.Pressed &&
                        LastGamePadState.Buttons.RightShoulder == ButtonState.Released) ||
                        (CurrentGamePadState.Triggers.Right >= 0.5 &&
                        LastGamePadState.Triggers.Right < 0.5);
            }
        }

        public bool TestInviteAccept
        {
            get
            {
                return IsNewKeyPress(Keys.I) ||
                    (CurrentGamePadState.Buttons.Y == ButtonState.Pressed &&
                     LastGamePadState.Buttons.Y == ButtonState.Released);

            }
        }


        public bool CharacterColorChangeUp
        {
            get
            {
                // Same inputs as MenuRight; the color and type change pairs map onto the four
                // arrow keys and D-pad directions.
                return IsNewKeyPress(Keys.Right) ||
                   (CurrentGamePadState.DPad.Right == ButtonState.Pressed &&
                    LastGamePadState.DPad.Right == ButtonState.Released);
            }
        }

        public bool CharacterColorChangeDown
        {
            get
            {
                return IsNewKeyPress(Keys.Left) ||
                    (CurrentGamePadState.DPad.Left == ButtonState.Pressed &&
                     LastGamePadState.DPad.Left == ButtonState.Released);
            }
        }

        public bool CharacterTypeChangeUp
        {
            get
            {
                return IsNewKeyPress(Keys.Up) ||
                   (CurrentGamePadState.DPad.Up == ButtonState.Pressed &&
                    LastGamePadState.DPad.Up == ButtonState.Released);
            }
        }

        public bool CharacterTypeChangeDown
        {
            get
            {
                return IsNewKeyPress(Keys.Down) ||
                    (CurrentGamePadState.DPad.Down == ButtonState.Pressed &&
                     LastGamePadState.DPad.Down == ButtonState.Released);
            }
        }

        public bool ShipModelChangeUp
        {
            get
            {
                // The trigger must reach full travel, 1.0; a partial pull that stops at 0.9 never
                // fires, and the keyboard fallback shares Right with MenuRight.
                return IsNewKeyPress(Keys.Right) ||
                    (CurrentGamePadState.Triggers.Right >= 1f &&
                     LastGamePadState.Triggers.Right < 1f);
            }
        }

        public bool ShipModelChangeDown
        {
            get
            {
                return IsNewKeyPress(Keys.Left) ||
                    (CurrentGamePadState.Triggers.Left >= 1f &&
                    LastGamePadState.Triggers.Left < 1f);
            }
        }

        public bool MarkReady
        {
            get
            {
                return IsNewKeyPress(Keys.X) ||
                    (CurrentGamePadState.Buttons.X == ButtonState.Pressed &&
                     LastGamePadState.Buttons.X == ButtonState.Released);
            }
        }

        public bool StartGame
        {
            get
            {
                // Uses Escape rather than Enter on the keyboard, though the gamepad button is
                // Start as in MenuStart.
                return IsNewKeyPress(Keys.Escape) ||
                       (CurrentGamePadState.Buttons.Start == ButtonState.Pressed &&
                        LastGamePadState.Buttons.Start == ButtonState.Released);
            }
        }

        #endregion Properties

        #region Constructors

        public InputState(PlayerIndex playerIndex)
        {
            // Only the player index is set; since both last and current states start empty, a key
            // already held at the first Update is reported as a new press on that frame.
            PlayerIndex = playerIndex;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the latest state of both keyboard and gamepad.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // The copy must come before the reads; reading first would leave Last equal to Current
            // and no edge test could ever be true.
            LastKeyboardState = CurrentKeyboardState;
            LastGamePadState = CurrentGamePadState;

            // Read the current state of the keyboard and gamepad
            CurrentKeyboardState = Keyboard.GetState();
            CurrentGamePadState = GamePad.GetState(PlayerIndex);

            // Runs after the fresh reads so the hold timers reflect this frame's input.
            UpdateHolds(gameTime);
        }

        private void UpdateHolds(GameTime gameTime)
        {
            // Elapsed seconds for this frame; at 60 updates per second this is about 0.0167.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Plain directions come from arrow keys and D-pad only; the full ones below add the
            // left stick past half deflection.
            bool left = CurrentKeyboardState.IsKeyDown(Keys.Left) || 
                       (CurrentGamePadState.DPad.Left == ButtonState.Pressed);
            bool right = CurrentKeyboardState.IsKeyDown(Keys.Right) ||
                        (CurrentGamePadState.DPad.Right == ButtonState.Pressed);

            bool fullLeft = left || (CurrentGamePadState.ThumbSticks.Left.X < -0.5f);
            bool fullRight = right || (CurrentGamePadState.ThumbSticks.Left.X > 0.5f);

            bool up = CurrentKeyboardState.IsKeyDown(Keys.Up) ||
                (CurrentGamePadState.DPad.Up == ButtonState.Pressed);
            bool down = CurrentKeyboardState.IsKeyDown(Keys.Down) ||
                (CurrentGamePadState.DPad.Down == ButtonState.Pressed);

            bool select = CurrentKeyboardState.IsKeyDown(Keys.Space) ||
                (CurrentGamePadState.Buttons.A == ButtonState.Pressed);
         
            bool fullDown = down || (CurrentGamePadState.ThumbSticks.Left.Y < -0.5f);
            bool fullUp = up || (CurrentGamePadState.ThumbSticks.Left.Y > 0.5f);

            // A timer grows only while its direction is held alone: holding Left and Up together
            // resets both timers, and Left held for 30 frames at 60 per second reaches about 0.5
            // seconds.
            if (left && !right && !up && !down)
            {
                LeftHoldTime += dt;
            }
            else
            {
                LeftHoldTime = 0.0f;
            }

            // The full check excludes the other full directions, so a diagonal stick, e.g. X -0.8
            // and Y 0.6, counts as both left and up and resets LeftHoldFullTime.
            if (fullLeft && !fullRight && !fullUp && !fullDown)
            {
                LeftHoldFullTime += dt;
            }
            else
            {
                LeftHoldFullTime = 0.0f;
            }

            if (right && !left && !up && !down)
            {
                RightHoldTime += dt;
            }
            else
            {
                RightHoldTime = 0.0f;
            }

            if (fullRight && !fullLeft && !fullUp && !fullDown)
            {
                RightHoldFullTime += dt;
            }
            else
            {
                RightHoldFullTime = 0.0f;
            }

            if (down && !up && !left && !right)
            {
                DownHoldTime += dt;
            }
            else
            {
                DownHoldTime = 0.0f;
            }

            if (fullDown && !fullUp && !fullLeft && !fullRight)
            {
                DownHoldFullTime += dt;
            }
            else
            {
                DownHoldFullTime = 0.0f;
            }

            if (up && !down && !left && !right)
            {
                UpHoldTime += dt;
            }
            else
            {
                UpHoldTime = 0.0f;
            }

            if (fullUp && !fullDown && !fullLeft && !fullRight)
            {
                UpHoldFullTime += dt;
            }
            else
            {
                UpHoldFullTime = 0.0f;
            }

            // Select has no exclusivity rule; it counts while Space or A is down regardless of
            // directions.
            if (select)
            {
                SelectHoldTime += dt;
            }
            else
            {
                SelectHoldTime = 0.0f;
            }
        }

        /// <summary>
        /// Helper for checking if a key was newly pressed during this update.
        /// </summary>
        private bool IsNewKeyPress(Keys key)
        {
            // Needs both frames: down now and up last frame, so a held key is true for exactly one
            // Update.
            return (CurrentKeyboardState.IsKeyDown(key) &&
                    LastKeyboardState.IsKeyUp(key));
        }
        
        #endregion
    }
}
