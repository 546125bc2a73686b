#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
#endregion

namespace GameProject1
{
    /// <summary>
    /// A screen is a single layer with update and draw logic, combined with other
    /// layers by the ScreenManager. It transitions on when it becomes visible and
    /// off when it is covered or exits.
    /// </summary>
    public abstract class GameScreen
    {
        #region Fields

        ScreenManager mScreenManager;
        ScreenState mScreenState = ScreenState.TransitionOn;
        // The state the screen last settled in (Active or Hidden), reported to OnScreenStateChanged.
        ScreenState mSettledState = ScreenState.TransitionOn;
        bool mIsPopup = false;
        bool mIsExiting = false;
        bool mOtherScreenHasFocus;
        TimeSpan mTransitionOnTime = TimeSpan.Zero;
        TimeSpan mTransitionOffTime = TimeSpan.Zero;
        /// <summary>
        /// This starts at 1 (fully off), so a new screen transitions on from fully off.
        /// </summary>
        float mTransitionPosition = 1;
        TransitionType mTransitionType = TransitionType.TransitionNone;

        #endregion

        #region Properties

        /// <summary>
        /// The manager this screen belongs to (set by ScreenManager.AddScreen).
        /// </summary>
        public ScreenManager ScreenManager
        {
            get { return mScreenManager; }
            internal set { mScreenManager = value; }
        }

        public ScreenState ScreenState
        {
            get { return mScreenState; }
            protected set { mScreenState = value; }
        }

        /// <summary>
        /// A popup does not cover the screens below it.
        /// </summary>
        public bool IsPopup
        {
            get { return mIsPopup; }
            protected set { mIsPopup = value; }
        }

        /// <summary>
        /// An exiting screen transitions off and then removes itself.
        /// </summary>
        public bool IsExiting
        {
            get { return mIsExiting; }
            set { mIsExiting = value; }
        }

        /// <summary>
        /// True while the screen is on (or coming on) and has the input focus.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !mOtherScreenHasFocus &&
                       (mScreenState == ScreenState.TransitionOn ||
                        mScreenState == ScreenState.Active);
            }
        }

        public TimeSpan TransitionOnTime
        {
            get { return mTransitionOnTime; }
            protected set { mTransitionOnTime = value; }
        }

        public TimeSpan TransitionOffTime
        {
            get { return mTransitionOffTime; }
            protected set { mTransitionOffTime = value; }
        }

        /// <summary>
        /// 0 when the screen is fully on, 1 when it is fully off.
        /// </summary>
        public float TransitionPosition
        {
            get { return mTransitionPosition; }
            set { mTransitionPosition = value; }
        }

        /// <summary>
        /// 255 when the screen is fully on, 0 when it is fully off.
        /// </summary>
        public byte TransitionAlpha
        {
            // Position 0.5 gives 127.5, which the byte cast truncates to 127.
            get { return (byte)(255 - mTransitionPosition * 255); }
        }

        public TransitionType TransitionType
        {
            get { return mTransitionType; }
            set { mTransitionType = value; }
        }

        #endregion

        #region Initialization

        public virtual void LoadContent()
        {
        }

        public virtual void UnloadContent()
        {
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Moves the transition on or off and removes an exiting screen once it is off.
        /// </summary>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            mOtherScreenHasFocus = otherScreenHasFocus;

            if (mIsExiting)
            {
                // Exiting overrides covered and uncovered: the screen only moves off.
                mScreenState = ScreenState.TransitionOff;

                if (!UpdateTransition(gameTime, mTransitionOffTime, 1))
                {
                    // This is set before removal so the state reported next has Hidden as its
                    // previous state.
                    mSettledState = ScreenState.Hidden;
                    ScreenManager.RemoveScreen(this);
                }
                return;
            }

            if (coveredByOtherScreen)
            {
                if (UpdateTransition(gameTime, mTransitionOffTime, 1))
                    mScreenState = ScreenState.TransitionOff;
                else
                    mScreenState = ScreenState.Hidden;
            }
            else
            {
                if (UpdateTransition(gameTime, mTransitionOnTime, -1))
                    mScreenState = ScreenState.TransitionOn;
                else
                    mScreenState = ScreenState.Active;
            }

            // The handler fires only when the screen settles in Active or Hidden and that differs
            // from the last settled state. Frames spent in transition never fire it.
            if ((mScreenState == ScreenState.Active || mScreenState == ScreenState.Hidden) && mScreenState != mSettledState)
            {
                ScreenState previousScreenState = mSettledState;
                mSettledState = mScreenState;
                OnScreenStateChanged(previousScreenState, mScreenState);
            }
        }

        /// <summary>
        /// Moves the transition position by this frame's share of the given time. It returns true
        /// while still moving and false once it reaches 0 or 1, clamped to that end. With a zero
        /// time it finishes in one step. A 16 ms frame against 500 ms moves it 0.032.
        /// </summary>
        bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float transitionDelta;

            if (time == TimeSpan.Zero)
                transitionDelta = 1;
            else
                transitionDelta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            mTransitionPosition += transitionDelta * direction;

            if ((direction < 0 && mTransitionPosition <= 0) || (direction > 0 && mTransitionPosition >= 1))
            {
                mTransitionPosition = MathHelper.Clamp(mTransitionPosition, 0, 1);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called when the screen settles in a new state (Active or Hidden), with the
        /// state it settled in before (TransitionOn for a new screen, Hidden for one
        /// that was removed).
        /// </summary>
        public virtual void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
        {
        }

        public virtual void HandleInput(List<InputState> input)
        {
        }

        public virtual void Draw(GameTime gameTime)
        {
        }

        public virtual bool IsVisible()
        {
            return mScreenState != ScreenState.Hidden;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Tells the screen to go away: it transitions off and then removes itself,
        /// or is removed at once when its TransitionOffTime is zero.
        /// </summary>
        public virtual void ExitScreen()
        {
            // With no off time, the screen is removed at once with no transition.
            if (mTransitionOffTime == TimeSpan.Zero)
            {
                mSettledState = ScreenState.Hidden;
                // A screen that was never added (e.g. GameplayScreen's pause box) has no manager.
                if (mScreenManager != null)
                    mScreenManager.RemoveScreen(this);
            }
            else
            {
                // Update then runs the off transition and removes the screen when it finishes.
                mIsExiting = true;
            }
        }

        #endregion
    }
}
