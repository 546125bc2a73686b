#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace GameProject1
{
    /// <summary>
    /// Base class for screens with a menu: one list of entries per player, moved
    /// through with up/down and chosen with select, plus the glowing particle band
    /// that marks the selected entry.
    /// </summary>
    public class MenuScreen : GameScreen
    {
        #region Fields

        // The selection effect shared by every menu: the particles of one effect spawned at (0,0),
        // drawn by MenuEntry.DrawSelection along the band of the selected entry.
        public static ParticleEffectManager sParticleEffectManager;
        public static List<Particle> sParticleList;
        // Set once per frame (Game1.Draw) so the shared particles update only once.
        public static bool sUpdateParticleManager;

        public int mPrimaryPlayerIndex = 0;
        public ViewportRenderer mRenderer;
        public ViewportRendererParams mRenderParams;

        protected Vector2 mEffectRenderStart;
        protected float mEffectRenderEnd;
        protected Vector2 mMenuOffset = Vector2.Zero;

        List<MenuEntries> mMenuEntryList = new List<MenuEntries>();

        #endregion

        #region Properties

        /// <summary>
        /// One list of entries per player (index = PlayerIndex unless swapped).
        /// </summary>
        public List<MenuEntries> MenuEntryList
        {
            get { return mMenuEntryList; }
        }

        #endregion

        #region Initialization

        public MenuScreen()
        {
            Viewport viewport = new Viewport();
            viewport.X = 0;
            viewport.Y = 0;
            viewport.Width = Game1.sInstance.mDefaultViewport.Width;
            viewport.Height = Game1.sInstance.mDefaultViewport.Height;

            mRenderParams = new ViewportRendererParams(viewport, 1.0f, Vector2.Zero, 1.0f, 1);
            mRenderer = new ViewportRenderer(null, Game1.sInstance, mRenderParams, null);

            // There are always four lists, one per PlayerIndex, so the index given to AddMenuEntry
            // and SwapMenuEntries must be 0 to 3.
            for (int i = 0; i < 4; i++)
            {
                mMenuEntryList.Add(new MenuEntries(mRenderer, (PlayerIndex)i));
            }
        }

        /// <summary>
        /// Creates the shared selection effect (called once by Game1 at start): one
        /// effect emitting at (0,0), whose particles DrawSelection draws along the band.
        /// </summary>
        public static void InitParticleManager()
        {
            sParticleEffectManager = new ParticleEffectManager(Game1.sInstance.Content);
            // No file of its own: the selection glow uses the muster trail's particles.
            sParticleEffectManager.RegisterParticleEffect(ParticleEffectType.MenuSelection, "Content/Particles/MusterTrail.xml", 1);

            ParticleEffect effect = sParticleEffectManager.SpawnEffect(ParticleEffectType.MenuSelection, Vector2.Zero);
            // This is the live particle list of the one spawned effect, and every menu reads it.
            sParticleList = effect.mParticles;
        }

        #endregion

        #region Menu Entries

        public void ClearMenuEntries()
        {
            foreach (MenuEntries entries in mMenuEntryList)
            {
                entries.ClearEntries();
            }
        }

        public void AddMenuEntry(MenuEntry entry, int playerIndex)
        {
            // Entries made without a font (Game1's invite messages) use the menu font.
            if (entry.mFont == null)
                entry.mFont = mRenderer.Font;

            mMenuEntryList[playerIndex].AddEntry(entry);
        }

        public void UpdateSelectionScales()
        {
            foreach (MenuEntries entries in mMenuEntryList)
            {
                entries.UpdateSelectionScales();
            }
        }

        /// <summary>
        /// Swaps two players' menus, e.g. to move a menu built for player one to the primary player.
        /// </summary>
        public void SwapMenuEntries(int fromPlayerIndex, int toPlayerIndex)
        {
            MenuEntries from = mMenuEntryList[fromPlayerIndex];
            mMenuEntryList[fromPlayerIndex] = mMenuEntryList[toPlayerIndex];
            mMenuEntryList[toPlayerIndex] = from;

            // Each list's mPlayerIndex is rewritten to its new slot, because HandleInput reads the
            // input of the player named there.
            mMenuEntryList[fromPlayerIndex].mPlayerIndex = (PlayerIndex)fromPlayerIndex;
            mMenuEntryList[toPlayerIndex].mPlayerIndex = (PlayerIndex)toPlayerIndex;
        }

        #endregion

        #region Transitions

        // How far the screen is moved sideways by its transition.
        float TransitionOffset()
        {
            // Squaring eases the slide: with TransitionPosition 0.5 and a 1280-wide viewport the
            // screen sits 320 pixels aside, and at 0 it sits in place.
            float offset = TransitionPosition * TransitionPosition * mRenderParams.mViewport.Width;

            if (TransitionType == TransitionType.TransitionFromLeft)
                return -offset;
            if (TransitionType == TransitionType.TransitionFromRight)
                return offset;
            return 0;
        }

        protected void TransitionPoint(ref Vector2 point)
        {
            point.X += TransitionOffset();
        }

        protected void TransitionRect(ref Rectangle rect)
        {
            // The cast truncates the fractional offset toward zero.
            rect.X += (int)TransitionOffset();
        }

        /// <summary>
        /// Moves the renderer's viewport from its place in renderParams by the transition.
        /// </summary>
        protected void TransitionViewportRenderer(ViewportRenderer renderer, ViewportRendererParams renderParams)
        {
            Viewport viewport = renderParams.mViewport;
            // Viewport is a struct, so this changes a copy. renderParams keeps the untransitioned
            // place, and the offset is applied afresh each call instead of piling up.
            viewport.X += (int)TransitionOffset();
            renderer.mParams.Viewport = viewport;
        }

        #endregion

        #region Selection Effect

        /// <summary>
        /// Moves the shared selection particles on, once per frame.
        /// </summary>
        protected void UpdateParticleManager(GameTime gameTime)
        {
            // The flag is static and cleared on first use, so when several menu screens draw in
            // one frame only the first advances the shared particles.
            if (!sUpdateParticleManager)
                return;

            sUpdateParticleManager = false;
            sParticleEffectManager.Update(gameTime);
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Each player's input moves the selection of their menu; select calls
        /// OnSelectEntry with the selected entry, cancel calls OnCancel.
        /// </summary>
        public override void HandleInput(List<InputState> input)
        {
            for (int i = 0; i < mMenuEntryList.Count; i++)
            {
                MenuEntries entries = mMenuEntryList[i];
                // Lists with no entries are skipped, so players without a menu neither move nor
                // select anything.
                if (entries.Count == 0)
                    continue;

                InputState inputState = input[(int)entries.mPlayerIndex];

                bool up = inputState.MenuUp || (entries.mEnableSticks && inputState.MenuUpStick);
                bool down = inputState.MenuDown || (entries.mEnableSticks && inputState.MenuDownStick);

                if (entries.mEnableSticks)
                {
                    up |= IsHeld(ref inputState.UpHoldFullTime);
                    down |= IsHeld(ref inputState.DownHoldFullTime);
                }
                else
                {
                    up |= IsHeld(ref inputState.UpHoldTime);
                    down |= IsHeld(ref inputState.DownHoldTime);
                }

                // MoveSelection reports whether the selection changed, and the sound and scale
                // update follow only a real move. Up and down in one frame can move away and back,
                // playing two sounds.
                if (up && entries.MoveSelection(-1))
                {
                    entries.UpdateSelectionScales();
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                }

                if (down && entries.MoveSelection(1))
                {
                    entries.UpdateSelectionScales();
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMove);
                }

                // One choice per frame: every player's input reads the same keyboard.
                if (inputState.MenuSelect || inputState.MenuStart)
                {
                    MenuEntry entry = entries.SelectedEntry;
                    // A select on a missing or unselectable entry does nothing, and because cancel
                    // sits in the else branch, cancel is not read in that frame either.
                    if (entry != null && entries.IsSelectable(entry))
                    {
                        OnSelectEntry(entry, inputState.PlayerIndex, inputState);
                        // Returning stops the later lists from reacting in the same frame once the
                        // screen has handled a choice.
                        return;
                    }
                }
                else if (inputState.MenuCancel)
                {
                    OnCancel();
                    return;
                }
            }
        }

        // A direction held down repeats after InputState.HoldTime, then every HoldDelta.
        static bool IsHeld(ref float holdTime)
        {
            if (holdTime > InputState.HoldTime)
            {
                // Setting the time back to HoldDelta below the threshold makes the next repeat
                // fire once HoldDelta more has been held. With HoldTime 0.5 and HoldDelta 0.1 the
                // time drops to 0.4 and fires again past 0.5.
                holdTime = InputState.HoldTime - InputState.HoldDelta;
                return true;
            }
            return false;
        }

        protected virtual void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {
        }

        protected virtual void OnCancel()
        {
        }

        #endregion

        #region Draw

        /// <summary>
        /// Draws the menus centred in the lower part of the screen (moved by mMenuOffset)
        /// with the selection effect behind the first selected entry.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // TransitionAlpha runs from 0 to 255. Dividing gives the renderer's 0 to 1 alpha, so
            // 255 gives 1.
            mRenderer.mParams.mAlpha = TransitionAlpha / 255f;

            // This uses integer division. A 1280 by 720 viewport puts the centre at (640, 480)
            // before mMenuOffset and the transition are added.
            Vector2 center = new Vector2(mRenderParams.mViewport.Width / 2, mRenderParams.mViewport.Height * 2 / 3) + mMenuOffset;
            TransitionPoint(ref center);

            // The selection glow is drawn additively in its own pass before the text pass, so the
            // entries' text lands on top of it.
            mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);

            bool effectDrawn = false;
            foreach (MenuEntries entries in mMenuEntryList)
            {
                entries.UpdatePosFromCenter(center);

                // Only the first list whose selection effect is live gets the glow, so the shared
                // particles are drawn once per screen.
                if (!effectDrawn && entries.UpdateSelectionEffect(gameTime, ref mEffectRenderStart, ref mEffectRenderEnd))
                {
                    effectDrawn = true;
                    UpdateParticleManager(gameTime);
                    entries.SelectedEntry.DrawSelection(mRenderer, mEffectRenderStart, mEffectRenderEnd);
                }
            }

            mRenderer.EndDraw(gameTime, true, false);

            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);

            foreach (MenuEntries entries in mMenuEntryList)
            {
                entries.Draw(gameTime, IsActive);
            }

            mRenderer.EndDraw(gameTime, false, false);
        }

        #endregion
    }
}
