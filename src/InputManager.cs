/*
 * Keeps a list of timed rumbles for each gamepad. Every Update drives each of the four pads with
 * the strongest left and right motor values among its rumbles, then ages them and drops the
 * expired ones. AddVibration only queues a rumble: nothing reaches the hardware until the next
 * Update. That Update also sends zero to pads with no rumble left, which stops them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GameProject1
{
    /// <summary>
    /// Gamepad rumble: each vibration runs its motors for its duration, the strongest running one wins.
    /// </summary>
    public class InputManager
    {
        /// <summary>
        /// Null until Initialize is called.
        /// </summary>
        public static InputManager sInstance;

        struct Vibration
        {
            public float mTimeLeft;
            public float mLeftMotor;
            public float mRightMotor;
        }

        // One list per PlayerIndex.
        private List<Vibration>[] mVibrations = new List<Vibration>[4];

        public static void Initialize()
        {
            sInstance = new InputManager();
        }

        private InputManager()
        {
            for (int i = 0; i < mVibrations.Length; ++i)
            {
                mVibrations[i] = new List<Vibration>();
            }
        }

        /// <summary>
        /// Rumbles the player's gamepad for duration seconds (a duration of 0 lasts one update).
        /// </summary>
        public void AddVibration(PlayerIndex playerIndex, float duration, float leftMotor, float rightMotor)
        {
            Vibration vibration = new Vibration();
            vibration.mTimeLeft = duration;
            vibration.mLeftMotor = leftMotor;
            vibration.mRightMotor = rightMotor;
            mVibrations[(int)playerIndex].Add(vibration);
        }

        public void Update(float elapsedTime, bool disableVibration)
        {
            for (int i = 0; i < mVibrations.Length; ++i)
            {
                List<Vibration> vibrations = mVibrations[i];
                float leftMotor = 0.0f;
                float rightMotor = 0.0f;

                // Walking backwards lets RemoveAt drop an entry without skipping the next one.
                for (int j = vibrations.Count - 1; j >= 0; --j)
                {
                    Vibration vibration = vibrations[j];
                    // The maximum is taken before the time is reduced, so an entry still counts on
                    // the update that expires it.
                    leftMotor = Math.Max(leftMotor, vibration.mLeftMotor);
                    rightMotor = Math.Max(rightMotor, vibration.mRightMotor);

                    // Vibration is a struct, so this changes a copy that must be stored back into
                    // the list.
                    vibration.mTimeLeft -= elapsedTime;
                    if (vibration.mTimeLeft <= 0.0f)
                        vibrations.RemoveAt(j);
                    else
                        vibrations[j] = vibration;
                }

                // Disabling still ages and removes the entries, so rumbles queued in the meantime
                // expire instead of piling up.
                if (disableVibration)
                {
                    leftMotor = 0.0f;
                    rightMotor = 0.0f;
                }

                GamePad.SetVibration((PlayerIndex)i, leftMotor, rightMotor);
            }
        }
    }
}
