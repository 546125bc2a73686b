/*
 * Shows a help page: a help image drawn over a small proxy World that holds three spawned
 * characters, four loose orbitrons and four power-ups as live examples. The constructor builds
 * that world once and stops the characters' trail effects. EnterScreen then sets the transitions
 * and a single "Back" entry for the primary player. Each Update advances the proxy world and pins
 * the examples in place by restoring power-up life and orbitron positions. Draw paints the image
 * with a drop shadow, then the proxy world additively on top; a start, select or cancel press
 * leaves the screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace GameProject1
{
    /// <summary>
    /// Help screen showing the characters, orbitrons and power ups.
    /// </summary>
    public class HelpScreen : MenuScreen
    {

        /// <summary>
        /// Help image loaded through AnimationDB in the constructor and drawn twice per frame in
        /// Draw.
        /// </summary>
        private Texture2D   mHelpTexture;

        Character mFuzzCharacter;
        Character mPlasmaCharacter;
        Character mFireCharacter;

        /// <summary>
        /// A world built only for this screen; every example object lives in it, so updating and
        /// drawing it shows them all.
        /// </summary>
        World mProxyWorld;

        Orbitron mFuzzOrbitron;
        Orbitron mPlasmaOrbitron;
        Orbitron mFireOrbitron;
        Orbitron mMusterOrbitron;

        /// <summary>
        /// Fixed world positions for the examples; the orbitron positions are written back every
        /// Update so the orbitrons stay on these spots.
        /// </summary>
        Vector2 mFuzzCharacterPos    = new Vector2(1630, 747);
        Vector2 mPlasmaCharacterPos  = new Vector2(1630, 863);
        Vector2 mFireCharacterPos    = new Vector2(1630, 979);

        Vector2 mFuzzOrbitronPos     = new Vector2(1220, 376);
        Vector2 mPlasmaOrbitronPos   = new Vector2(1340, 376);
        Vector2 mFireOrbitronPos     = new Vector2(1460, 376);

        Vector2 mMusterOrbitronPos   = new Vector2(1370, 826);

        /// <summary>
        /// Power-up positions are passed once to the PowerUp constructors, and nothing in this
        /// class moves them afterwards.
        /// </summary>
        Vector2 mPowerUpInvincibilityPos = new Vector2(450, 993);
        Vector2 mPowerUpSpeedPos         = new Vector2(771, 993);
        Vector2 mPowerUpInvisibilityPos  = new Vector2(996, 993);
        Vector2 mPowerUpDamagePos        = new Vector2(1293, 993);
        
        public HelpScreen()
        {
            mHelpTexture = AnimationDB.AddTexture("Textures/Help");

            // The proxy world has to exist before anything below, since every character, power-up
            // and orbitron is created through it.
            World.CreateLevel(ref mProxyWorld, Game1.sInstance, -1, World.WorldCreationType.ProxyPlayer, true);

            // Create three characters to show various powerups.
            
            PlayerData playerData = new PlayerData(CharacterType.Fire, 0.0f, PlayerIndex.One, "", TeamEnum.TeamNone, 2000);
            Player player1 = new LocalPlayer( null, playerData, 252 );
            player1.PlayerData.ColorIndex = 8;
            // Spawns the first example character, whose trail effect is then stopped and cleared;
            // this assumes SpawnCharacter gave it one, while orbitron trails are checked for null
            // first.
            mFuzzCharacter = mProxyWorld.SpawnCharacter( null, player1, mFuzzCharacterPos, false );
            mFuzzCharacter.Age = 99.9f;

            // Stop(true) halts the trail, and nulling the field leaves the character with no trail
            // effect at all.
            mFuzzCharacter.mTrailEffect.Stop( true );
            mFuzzCharacter.mTrailEffect = null;
            foreach ( Orbitron orbitron in mFuzzCharacter.GetOrbitrons() )
            {
                if ( orbitron.mTrailEffect != null )
                {
                    orbitron.mTrailEffect.Stop( true );
                    orbitron.mTrailEffect = null;
                }
            }

            PlayerData playerData2 = new PlayerData(CharacterType.Plasma, 0.0f, PlayerIndex.One, "", TeamEnum.TeamNone, 2000);
            Player player2 = new LocalPlayer( null, playerData2, 252 );
            player2.PlayerData.ColorIndex = 0;
            // Same setup as the first character, with the Plasma type and colour index 0.
            mPlasmaCharacter = mProxyWorld.SpawnCharacter( null, player2, mPlasmaCharacterPos, false );
            mPlasmaCharacter.Age = 99.9f;

            mPlasmaCharacter.mTrailEffect.Stop( true );
            mPlasmaCharacter.mTrailEffect = null;
            foreach ( Orbitron orbitron in mPlasmaCharacter.GetOrbitrons() )
            {
                if ( orbitron.mTrailEffect != null )
                {
                    orbitron.mTrailEffect.Stop( true );
                    orbitron.mTrailEffect = null;
                }
            }

            PlayerData playerData3 = new PlayerData(CharacterType.Elec, 0.0f, PlayerIndex.One, "", TeamEnum.TeamNone, 2000);
            Player player3 = new LocalPlayer( null, playerData3, 252 );
            player3.PlayerData.ColorIndex = 16;
            // This field's character is spawned as CharacterType.Elec with colour index 16; its
            // setup otherwise matches the first character.
            mFireCharacter = mProxyWorld.SpawnCharacter( null, player3, mFireCharacterPos, false );
            mFireCharacter.Age = 99.9f;

            mFireCharacter.mTrailEffect.Stop( true );
            mFireCharacter.mTrailEffect = null;
            foreach ( Orbitron orbitron in mFireCharacter.GetOrbitrons() )
            {
                if ( orbitron.mTrailEffect != null )
                {
                    orbitron.mTrailEffect.Stop( true );
                    orbitron.mTrailEffect = null;
                }
            }

            // Halves the renderer's view scale for this screen, so the proxy world is drawn
            // through mRenderer at half size.
            mRenderer.mParams.mViewScale = 0.5f;

            // Power-ups go straight into the world's list; Update resets their Alive and Age every
            // frame so they stay on show.
            mProxyWorld.GetPowerUps().Add( new PowerUp( mProxyWorld, mPowerUpInvincibilityPos, PowerUpType.Invincibility, 60, 0 ) );
            mProxyWorld.GetPowerUps().Add(new PowerUp(mProxyWorld, mPowerUpDamagePos, PowerUpType.Damage, 60, 0));
            mProxyWorld.GetPowerUps().Add(new PowerUp(mProxyWorld, mPowerUpSpeedPos, PowerUpType.Speed, 60, 0));
            mProxyWorld.GetPowerUps().Add(new PowerUp(mProxyWorld, mPowerUpInvisibilityPos, PowerUpType.Invisibility, 60, 0));

            // Each loose orbitron is created from the proxy world and given its type and position
            // by Initialize; Update keeps forcing it back to that position.
            mFuzzOrbitron = mProxyWorld.CreateOrbitron( -1 );
            mFuzzOrbitron.Initialize( mFuzzOrbitronPos, CharacterType.Fire, true );
            mFuzzOrbitron.Age = 99.9f;

            mPlasmaOrbitron = mProxyWorld.CreateOrbitron( -1 );
            mPlasmaOrbitron.Initialize( mPlasmaOrbitronPos, CharacterType.Plasma, true );
            mPlasmaOrbitron.Age = 99.9f;

            mFireOrbitron = mProxyWorld.CreateOrbitron( -1 );
            mFireOrbitron.Initialize( mFireOrbitronPos, CharacterType.Elec, true );
            mFireOrbitron.Age = 99.9f;

            mMusterOrbitron = mProxyWorld.CreateOrbitron( -1 );
            mMusterOrbitron.Initialize( mMusterOrbitronPos, CharacterType.Muster, true );
            mMusterOrbitron.Age = 99.9f;
            mMusterOrbitron.mTrailEffect.Stop( true );
        }

        /// <summary>
        /// Not called by the constructor; it resets the menu state each time the screen is entered,
        /// with 0.5 second transitions from the right and a single Back entry.
        /// </summary>
        public void EnterScreen()
        {

            mMenuOffset = new Vector2(0.0f, 67.0f);
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            this.TransitionType = TransitionType.TransitionFromRight;

            ClearMenuEntries();

            // mPrimaryPlayerIndex indexes both MenuEntryList here and the input list in
            // HandleInput, so this must run before input is handled.
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();

            this.MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 0, "Back"));
            UpdateSelectionScales();

        }

        // Update mProxyWorld, it's the one that's showing power up info.
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // The world updates first, so the resets below override whatever it did to the
            // power-ups and orbitrons this frame.
            mProxyWorld.Update( gameTime );

            // Keep the powerups alive.
            foreach ( PowerUp powerUp in mProxyWorld.GetPowerUps() )
            {
                // Forcing Alive and a zero Age every frame keeps the power-ups shown however long
                // the screen stays open.
                powerUp.Alive = true;
                powerUp.Age = 0.0f;
            }

            // Writing the fixed positions back after the world update undoes any movement, so the
            // orbitrons appear still.
            mFuzzOrbitron.mPosition = mFuzzOrbitronPos;
            mPlasmaOrbitron.mPosition = mPlasmaOrbitronPos;
            mFireOrbitron.mPosition = mFireOrbitronPos;
            mMusterOrbitron.mPosition = mMusterOrbitronPos;
            // The scale is reapplied every frame, like the positions, rather than once in the
            // constructor.
            mMusterOrbitron.SetDefaultScale( 0.6f );

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

        }

        /// <summary>
        /// Draw.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Base drawing comes first, so the help image and the proxy world land on top of the
            // menu.
            base.Draw( gameTime );

            // Draw help text.
            mRenderer.BeginDraw( BlendState.AlphaBlend );

            // The image is first drawn 2 pixels lower and to the right in black with alpha 128,
            // then in white at (128, 127), giving it a half-transparent drop shadow.
            mRenderer.DrawFixed( mHelpTexture, new Vector2( 130, 129 ), new Color( 0, 0, 0, 128 ), 1.0f );
            mRenderer.DrawFixed( mHelpTexture, new Vector2( 128, 127 ), Color.White, 1.0f );

            mRenderer.EndDraw( gameTime );

            // Draw proxy world.
            mProxyWorld.PreDraw( gameTime );
            // PreDraw runs before the additive batch opens, and sprites in the batch are sorted by
            // texture.
            mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture);
            mProxyWorld.Draw(gameTime, mRenderer, SpriteBlendMode.Additive );
            mRenderer.EndDraw(gameTime);

        }

        public override void HandleInput(List<InputState> input)
        {
            // The null check below guards the indexing of input by mPrimaryPlayerIndex.
            base.HandleInput(input);
            if (input == null)
                return;

            // Start, select and cancel are each checked on their own, and each one exits with the
            // MenuBack sound.
            if (input[mPrimaryPlayerIndex].MenuStart == true)
            {
                // start/enter exits screen.
                this.ExitScreen();

                // Play menu selection sound.
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }

            if (input[mPrimaryPlayerIndex].MenuSelect == true)
            {
                this.ExitScreen();

                // Play menu selection sound.
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }

            if (input[mPrimaryPlayerIndex].MenuCancel == true)
            {
                this.ExitScreen();

                // Play menu selection sound.
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuBack);
            }
        }

        /// <summary>
        /// Left empty; leaving the screen goes through HandleInput instead.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {
        }

        protected override void OnCancel()
        {
        }

        /// <summary>
        /// Exit the screen.
        /// </summary>
        public override void ExitScreen()
        {

            // Only passes the call on to the base screen.
            base.ExitScreen();

        }

        /// <summary>
        /// If screen became active.
        /// </summary>
        public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
        {
            if (previousScreenState == ScreenState.TransitionOn)
            {
            }
        }
    }
}
