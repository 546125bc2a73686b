/*
 * A menu screen that shows the credits image with a single "Back" entry for the primary player.
 * EnterScreen sets a half-second slide in from the right, rebuilds the entry list and records the
 * primary player index. It must run before HandleInput, which reads input only at that index.
 * Start, Select or Cancel from that player closes the screen and plays the back sound.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public class CreditsScreen : MenuScreen
    {
        Texture2D mTexture;


        public CreditsScreen()
        {
            // The texture is loaded once, when the screen is constructed.
            mTexture = AnimationDB.AddTexture("Textures/Credits");
        }

        public void EnterScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);

            TransitionType = TransitionType.TransitionFromRight;
            // Clearing before adding means entering the screen again does not add a second "Back"
            // entry.
            this.ClearMenuEntries();
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
            // The entry goes only into the primary player's menu list.
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 0, "Back"));
        }


        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);


        }

        public override void Draw(GameTime gameTime)
        {
            // The base menu is drawn first, so the credits image appears on top of it.
            base.Draw(gameTime);

            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);

            // Draws a shadow: the same image offset 2 pixels right and down, in black at alpha
            // 128. The full image is then drawn over it, so the order of these two calls matters.
            mRenderer.DrawFixed(mTexture, new Vector2(130.0f, 74.0f), new Color(0, 0, 0, 128), 1.0f);
            mRenderer.DrawFixed(mTexture, new Vector2(128.0f, 72.0f), Color.White, 1.0f);

            mRenderer.EndDraw(gameTime, false, false);
  
        }

        public override void HandleInput(List<InputState> input)
        {
            base.HandleInput(input);

            if (input == null)
                return;

            // These three checks are independent. If more than one is set in the same frame,
            // ExitScreen and the sound run once for each.
            if (input[this.mPrimaryPlayerIndex].MenuStart)
            {
                ExitScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }

            if (input[this.mPrimaryPlayerIndex].MenuSelect)
            {
                ExitScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }

            if (input[this.mPrimaryPlayerIndex].MenuCancel)
            {
                ExitScreen();
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }
        }

        /// <summary>
        /// Selecting or cancelling does nothing here; HandleInput handles leaving the screen.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {

        }

        protected override void OnCancel()
        {

        }

        public override void ExitScreen()
        {
            base.ExitScreen();
        }

        public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
        {
            if (previousScreenState == ScreenState.Inactive)
            {
            }
        }
    }
}
