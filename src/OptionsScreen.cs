/*
 * Runs the options menu for the primary player: three adjustable rows (controller vibration, SFX
 * volume, music volume) plus Back, each found by a numeric id. HandleInput checks which row is
 * highlighted and applies left or right presses, or repeats while a direction is held, straight to
 * the profile data. Each change also updates the row text and plays a move sound. Any change sets
 * mSaveChanges, and ExitScreen saves the profile when the screen is left. EnterScreen must run
 * before input is handled, because it sets mPrimaryPlayerIndex and fills that player's entry list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameProject1
{
	public class OptionsScreen : MenuScreen
	{
		/// <summary>
		/// Set by any change made on this screen; ExitScreen saves the profile only when it is
		/// true.
		/// </summary>
		private bool            mSaveChanges;
		public OptionsScreen()
		{
		}

		/// <summary>
		/// Entry ids do not follow display order: vibration is shown first but has id 3, SFX is 0,
		/// music is 1 and Back is 2. HandleInput and GetEntryFromId depend on these ids, so an id
		/// changed here must be changed there too.
		/// </summary>
		public void EnterScreen()
		{
			TransitionOnTime	= TimeSpan.FromSeconds(0.5f);
			TransitionOffTime	= TimeSpan.FromSeconds(0.5f);
			TransitionType		= TransitionType.TransitionFromRight;

			int sfxVolume   = Game1.sInstance.ProfileManager.Data.SfxVolume;
			int musicVolume = Game1.sInstance.ProfileManager.Data.MusicVolume;

			// Rows are rebuilt from the current profile values each time the screen is entered.
			ClearMenuEntries();

			// Only the primary player's entry list is filled, and the same index selects that
			// player's InputState in HandleInput.
			mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
			MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(mRenderer.Font, 3, "Controller Vibration", Game1.sInstance.ProfileManager.Data.mVibration > 0 ? "On" : "Off", 340));
			MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(mRenderer.Font, 0, "SFX Volume", sfxVolume.ToString(), 340));
			MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntryPair(mRenderer.Font, 1, "Music Volume", musicVolume.ToString(), 340));
			MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 2, "Back"));

			MenuEntryList[mPrimaryPlayerIndex].UpdateSelectionScales();
		}

		public override void Update(GameTime gameTime, 
			bool otherScreenHasFocus, 
			bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

        }

		public override void HandleInput(System.Collections.Generic.List<InputState> input)
		{
            base.HandleInput(input);

			if (input == null)
			{
				return;
			}
			// Start, select and cancel each leave the screen with the back sound; select does so
			// whatever row is highlighted, including the adjustable ones.
			if (input[mPrimaryPlayerIndex].MenuStart)
			{
				ExitScreen();
				SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
			}

			if (input[mPrimaryPlayerIndex].MenuSelect)
			{
				ExitScreen();
				SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
			}
			if (input[mPrimaryPlayerIndex].MenuCancel)
			{
				ExitScreen();
				SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
			}
			// SFX volume moves one step at a time within 0 to 10 and is read from the profile on
			// each call. A step fires on a new full press or once the hold timer passes
			// InputState.HoldTime. At either end the bound check skips the step, the sound and the
			// save flag.
			if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == 0)
			{
                int sfxVolume = Game1.sInstance.ProfileManager.Data.SfxVolume;
                if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
				{
                    if (sfxVolume > 0)
                    {
                        // A fresh press sets the hold timer to zero. A repeat sets it to HoldTime
                        // - HoldDelta, so as the timer keeps rising the next repeat comes after
                        // only HoldDelta more, not the full first delay.
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;

                        mSaveChanges = true;
                        sfxVolume = Math.Max(sfxVolume - 1, 0);
                        Game1.sInstance.ProfileManager.Data.SfxVolume = sfxVolume;
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(0).Text = sfxVolume.ToString();
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
				}

				if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
				{
                    if (sfxVolume < 10)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;
                        mSaveChanges = true;
                        sfxVolume = Math.Min(sfxVolume + 1, 10);
                        Game1.sInstance.ProfileManager.Data.SfxVolume = sfxVolume;
                        MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(0).Text = sfxVolume.ToString();
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
				}
			}

			if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == 1)
            {
				// The music level comes from the sound manager's 0..1 volume, scaled to 0..10 and
				// rounded to nearest: 0.66 gives 6.6 + 0.5 = 7.1, cast to 7. That getter returns
				// the volume faded so far, not its target.
				int musicVolume = (int)(SoundManager.sInstance.MusicVolume * 10.0f + 0.5f);
                if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
				{
                    if (musicVolume > 0)
                    {
                        input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;
						mSaveChanges = true;
						musicVolume = Math.Max(musicVolume - 1, 0);
						Game1.sInstance.ProfileManager.Data.MusicVolume = musicVolume;
						MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(1).Text = musicVolume.ToString();
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
				}

				if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
				{
                    if (musicVolume < 10)
                    {
                        input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;
						mSaveChanges = true;
						musicVolume = Math.Min(musicVolume + 1, 10);
						Game1.sInstance.ProfileManager.Data.MusicVolume = musicVolume;
						MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(1).Text = musicVolume.ToString();
                        SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                    }
				}
			}

			if (MenuEntryList[mPrimaryPlayerIndex].SelectedEntry.mId == 3)
			{
                // Vibration has two states, and either direction toggles it: left from 0 gives -1,
                // wrapped to 1; right from 1 gives 2, wrapped to 0. Holding a direction keeps
                // toggling at the repeat rate, since there is no end bound as there is for the
                // volumes.
                int vibration = Game1.sInstance.ProfileManager.Data.mVibration;
                if (input[mPrimaryPlayerIndex].MenuLeftFull || input[mPrimaryPlayerIndex].LeftHoldFullTime > InputState.HoldTime)
				{
					input[mPrimaryPlayerIndex].LeftHoldFullTime = input[mPrimaryPlayerIndex].MenuLeftFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;
					mSaveChanges = true;
					vibration--;
					if (vibration < 0)
					{
						vibration = 1;
					}
					Game1.sInstance.ProfileManager.Data.mVibration = vibration;
					MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(3).Text = vibration > 0 ? "On" : "Off";
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
				}

                if (input[mPrimaryPlayerIndex].MenuRightFull || input[mPrimaryPlayerIndex].RightHoldFullTime > InputState.HoldTime)
				{
					input[mPrimaryPlayerIndex].RightHoldFullTime = input[mPrimaryPlayerIndex].MenuRightFull ? 0.0f : InputState.HoldTime - InputState.HoldDelta;
					mSaveChanges = true;
					vibration++;
					if (vibration > 1)
					{
						vibration = 0;
					}
					Game1.sInstance.ProfileManager.Data.mVibration = vibration;
					MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(3).Text = vibration > 0 ? "On" : "Off";
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
				}
			}
		}

		/// <summary>
		/// Selection, cancel and value changes are all handled in HandleInput, so this callback and
		/// OnCancel do nothing.
		/// </summary>
		protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
		{
		}

		protected override void OnCancel()
		{
		}

		/// <summary>
		/// Saving comes after the base exit call and only when some value changed, so leaving
		/// without edits writes nothing.
		/// </summary>
		public override void ExitScreen()
		{
			base.ExitScreen();

			if (mSaveChanges)
			{
				Game1.sInstance.ProfileManager.SaveGame();
			}
		}

		public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
		{
		}
	}
}
