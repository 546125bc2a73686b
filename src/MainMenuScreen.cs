/*
 * Runs the title-screen menu, which is rebuilt whenever the sign-in state changes, over a small
 * animated world of letter actors that is drawn behind the menu. The menu starts as "Press Start",
 * so a player can become the primary player. Once a loaded profile and a signed-in gamer exist, it
 * becomes the full mode list for that player. A chosen entry either opens another screen through
 * the shared GameState or starts an asynchronous network session search. A busy screen follows
 * that search and calls back into SessionsFound. Exit requests and failures are shown as message
 * boxes, whose event handlers detach themselves when they run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace GameProject1
{
   public class MainMenuScreen : MenuScreen
   {
      /// <summary>
      /// Sign-in states that the State setter turns into menu contents; only SignedOut builds a
      /// different menu, while both signed-in states build the same mode list.
      /// </summary>
      private enum MainMenuState
      { Empty = 0, SignedOut, SignedInLocal, SignedInLive };

      /// <summary>
      /// Help image drawn under the menu in Draw when it is not null.
      /// </summary>
      private Texture2D mUIHelpTexture = null;
      private MainMenuState state;
      /// <summary>
      /// Screen switcher used to create message boxes and busy screens and to move to other menu
      /// screens.
      /// </summary>
      private GameState mGameState = null;
      /// <summary>
      /// Background world holding the letter actors, updated in Update and drawn in Draw.
      /// </summary>
      private World mWorld = null;
      private ViewportRendererParams mWorldRenderParams;
      private ViewportRenderer mWorldRenderer;
      /// <summary>
      /// Session type of the search in progress, kept so that SessionsFound can tell the results
      /// screen what it searched for.
      /// </summary>
      private NetworkSessionType mSessionSearchType = NetworkSessionType.Local;
      /// <summary>
      /// True from a successful BeginFind until SessionsFound or ExitSessions ends the search.
      /// </summary>
      private bool mFindingSessions = false;
      /// <summary>
      /// Player who tried to start with a guest profile, remembered until FailedStartMessageBox
      /// handles it.
      /// </summary>
      private PlayerIndex mGuestPlayerIndex = 0;

      /// <summary>
      /// Async handle of the pending session search, which ExitSessions needs to end it early.
      /// </summary>
      IAsyncResult mIAsyncResult = null;
      /// <summary>
      /// Set by ProfileLoaded and cleared by UpdateState whenever no signed-in gamer is found, so
      /// ProfileLoaded must be called again after a new sign-in.
      /// </summary>
      public bool mProfileLoaded = false;
      /// <summary>
      /// Asks the next Draw to run UpdateState once.
      /// </summary>
      private bool mdoUpdateState = false;

      /// <summary>
      /// Changing this rebuilds every menu list. Update sets it each frame, and the equality check
      /// makes a repeated value a no-op, so the menu and its selection are not reset every frame.
      /// </summary>
      private MainMenuState State
      {
         get { return state; }
         set
         {
            if (state == value)
               return;

            state = value;
            ClearMenuEntries();
            // Refreshed on each change because the primary player can differ between sign-ins, and
            // the lists below are indexed by it.
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();

            if (MenuEntryList[mPrimaryPlayerIndex] != null)
            {
               // Signed out, the only selectable entry is "Press Start" (id 0) in list 0, and
               // lists 1 to 3 get blank entries.
               if (state == MainMenuState.SignedOut)
               {
                  MenuEntryList[0].AddEntry(new MenuEntry(mRenderer.Font, 0, "Press Start"));
                  MenuEntryList[1].AddEntry(new MenuEntry(mRenderer.Font, 0, ""));
                  MenuEntryList[2].AddEntry(new MenuEntry(mRenderer.Font, 0, ""));
                  MenuEntryList[3].AddEntry(new MenuEntry(mRenderer.Font, 0, ""));
               }
               else
               {
                  // Entry ids here must match the cases in OnSelectEntry and the id lookups in
                  // Update and Draw.
                  var entries = MenuEntryList[mPrimaryPlayerIndex];
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 1, "Campaign"));
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 2, "Offline Match"));
                  // The purchase entry (id 9) exists only when the list is built in trial mode;
                  // Update later hides it and then removes it when trial mode ends.
                  if (Guide.IsTrialMode)
                  {
                     entries.AddEntry(new MenuEntry(mRenderer.Font, 9, "Purchase Game"));
                     entries.GetEntryFromId(9).mEnabled = Guide.IsTrialMode && Game1.sInstance.ProfileManager.CanBuyGame();
                     entries.GetEntryFromId(9).mVisible = Guide.IsTrialMode;
                  }
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 3, "XBox LIVE Match"));
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 4, "System Link Match"));
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 5, "Options"));
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 6, "Help"));
                  entries.AddEntry(new MenuEntry(mRenderer.Font, 8, "Exit"));

                  // Live matches need full mode and ProfileManager.CanPlayLive, and system link
                  // needs full mode; Update re-evaluates both each frame.
                  entries.GetEntryFromId(3).mEnabled = !Guide.IsTrialMode && Game1.sInstance.ProfileManager.CanPlayLive();
                  entries.GetEntryFromId(4).mEnabled = !Guide.IsTrialMode;
                  // Called after the enabled flags are set so the selection can account for them.
                  entries.UpdateSelection();
               }
            }

            // Runs even when the primary list is null, so scales are updated after every state
            // change.
            UpdateSelectionScales();
         }
      }

      public MainMenuScreen(GameState gameState)
      {
         this.mGameState = gameState;
         TransitionOnTime = TimeSpan.FromSeconds(0.5);
         TransitionOffTime = TimeSpan.FromSeconds(0.5);
         TransitionType = TransitionType.TransitionFade;

         // Builds an overview level; the letters below are added to it as actors.
         World.CreateLevel(ref mWorld, Game1.sInstance, -1, World.WorldCreationType.Overview, true);

         // Layout example: TopY = 250 - 150 / 2 = 175, so the top row of five sits at x = 510,
         // 630, 750, 870 and 990. The bottom row of seven sits at y = 325 and x = 390 to 1110 in
         // steps of 120.
         Vector2 center = new Vector2(750.0f, 250.0f);
         Vector2 offsets = new Vector2(120, 150);
         float TopY = center.Y - offsets.Y / 2;

         // Each letter's color comes from CharacterDB.GetColor with a value that starts at these
         // bases and rises by the range value (1) for each letter along its row.
         float alphaColorR = 16;
         float alphaColorXRange = 1;
         
         float alphaColorG = 4;
         float alphaColorYRange = 1;

         // Top row: five Elec letters, added to the world from left to right.
         Letter letter = new Letter(mWorld, new Vector2(center.X - offsets.X * 2, TopY),'A');
         letter.mCharacterType = CharacterType.Elec;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorR + 0.0f * alphaColorXRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X - offsets.X, TopY), 'S');
         letter.mCharacterType = CharacterType.Elec;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorR + 1.0f * alphaColorXRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X, TopY), 'T');
         letter.mCharacterType = CharacterType.Elec;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorR + 2.0f * alphaColorXRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X + offsets.X, TopY), 'R');
         letter.mCharacterType = CharacterType.Elec;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorR + 3.0f * alphaColorXRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X + offsets.X * 2, TopY), 'O');
         letter.mCharacterType = CharacterType.Elec;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorR + 4.0f * alphaColorXRange));
         mWorld.AddActor(letter);

         // Bottom row: seven Fire letters, added to the world from left to right.
         letter = new Letter(mWorld, new Vector2(center.X - offsets.X * 3, center.Y + offsets.Y / 2), 'C');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 0.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X - offsets.X * 2, center.Y + offsets.Y / 2), 'L');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 1.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X - offsets.X, center.Y + offsets.Y / 2), 'U');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 2.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X, center.Y + offsets.Y / 2), 'S');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 3.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X + offsets.X, center.Y + offsets.Y / 2), 'T');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 4.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X + offsets.X * 2, center.Y + offsets.Y / 2), 'E');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 5.0f * alphaColorYRange));
         mWorld.AddActor(letter);
         letter = new Letter(mWorld, new Vector2(center.X + offsets.X * 3, center.Y + offsets.Y / 2), 'R');
         letter.mCharacterType = CharacterType.Fire;
         letter.SetColor(CharacterDB.sInstance.GetColor(TeamEnum.TeamNone, alphaColorG + 6.0f * alphaColorYRange));
         mWorld.AddActor(letter);

         // Full 1280x720 viewport for the background world renderer.
         Viewport viewport = new Viewport();
         viewport.Height = 720;
         viewport.Width = 1280;
         viewport.X = 0;
         viewport.Y = 0;
         // The first Vector2 shares its x of 750 with the center of the letter rows.
         mWorldRenderParams = new ViewportRendererParams(viewport, 1, new Vector2(750, 412.5f), 0.75f, 1);
         mWorldRenderer = new ViewportRenderer(mWorld, Game1.sInstance, mWorldRenderParams, null);
      }

      /// <summary>
      /// Marks the profile as ready. The state update is deferred to the next Draw through
      /// mdoUpdateState instead of changing the menu here.
      /// </summary>
      public void ProfileLoaded()
      {
         mProfileLoaded = true;
         mdoUpdateState = true;
      }

      /// <summary>
      /// Picks the menu state from the profile flag and the signed-in gamers. A gamer counts as
      /// signed in only when a profile is loaded, ProfileManager has a SignedInGamer, and
      /// Gamer.SignedInGamers is not empty; otherwise the screen falls back to SignedOut and
      /// forgets the loaded profile.
      /// </summary>
      private void UpdateState()
      {
         bool signedInLive = false;
         if (mProfileLoaded && Game1.sInstance.ProfileManager.SignedInGamer != null && Gamer.SignedInGamers.Count > 0)
         {
            if (Game1.sInstance.ProfileManager.SignedInGamer.IsSignedInToLive)
            {
               signedInLive = true;
            }
            State = (signedInLive ? MainMenuState.SignedInLive : MainMenuState.SignedInLocal);
         }
         else
         {
            State = MainMenuState.SignedOut;
            mProfileLoaded = false;
         }
      }

      /// <summary>
      /// Each frame this re-derives the menu state, refreshes entry availability, advances the
      /// background world and then lets the base menu run.
      /// </summary>
      public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
      {
         UpdateState();

         // Entry 3 exists only in the signed-in menu, so this refresh is skipped while signed out
         // and in trial mode.
         if (!Guide.IsTrialMode && MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(3) != null)
         {
            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(3).mEnabled = Game1.sInstance.ProfileManager.CanPlayLive();
            MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(4).mEnabled = true;
         }
         // The purchase entry is dropped in two frames: while visible, its flags are recomputed,
         // so leaving trial mode sets mVisible to false. On the next frame the else branch removes
         // it and resizes the list.
         if (MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9) != null)
         {
            if (MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9).mVisible)
            {
               MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9).mEnabled = Guide.IsTrialMode && Game1.sInstance.ProfileManager.CanBuyGame();
               MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9).mVisible = Guide.IsTrialMode;
            }
            else // it already got set to not visible last time... its time to remove it!
            {
               MenuEntryList[mPrimaryPlayerIndex].Remove(MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9));
               MenuEntryList[mPrimaryPlayerIndex].UpdateSize();
            }
         }
         MenuEntryList[mPrimaryPlayerIndex].UpdateSelection();

         // The background world does not move while the screen is hidden.
         if(ScreenState != GameProject1.ScreenState.Hidden)
            mWorld.Update(gameTime);
         
         // Maps the screen's transition alpha to 0-1 for the world renderer, e.g. 255 gives 1.0
         // and 128 gives about 0.5, so the background fades with the menu.
         mWorldRenderer.mParams.mAlpha = (float)TransitionAlpha / 255;

         base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
      }

      /// <summary>
      /// A cancel press opens an exit prompt and stops the base menu from handling input that
      /// frame; otherwise the base menu handles it.
      /// </summary>
      public override void HandleInput(List<InputState> input)
      {
         PlayerIndex playerIndex = PlayerIndex.One;
         bool onMenuCancel = false;
         bool onMenuCancelExtended = false;
         // Signed out, any player's cancel counts; if several press it in the same frame, the last
         // one in the input list owns the prompt.
         if (state == MainMenuState.SignedOut)
         {
            foreach (InputState data in input)
            {
               if (data.MenuCancel)
               {
                  onMenuCancel = true;
                  playerIndex = data.PlayerIndex;
               }
            }
         }
         else
         {
            // Signed in, only the primary player's cancel counts, and it opens the prompt that
            // also offers a return to the main menu.
            if (Game1.sInstance.ProfileManager.SignedInGamer != null && input[mPrimaryPlayerIndex].MenuCancel)
            {
               onMenuCancelExtended = true;
               playerIndex = (PlayerIndex)mPrimaryPlayerIndex;
            }
         }

         if (onMenuCancel)
         {
            OnRequestExit((int)playerIndex);
         }
         else if (onMenuCancelExtended)
         {
            OnRequestExitExtended((int)playerIndex);
         }
         else
         {
            // Perform base class updating.
            base.HandleInput(input);
         }
      }

      /// <summary>
      /// Dispatches by entry id. The numbers stored in MainMenuSelection (0 to 3) record which mode
      /// was chosen in the profile data.
      /// </summary>
      protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
      {
         switch (entry.mId)
         {
            case 0: // Press Start
               // Press Start only acts while ProfileManager has no player index yet.
               if (!Game1.sInstance.ProfileManager.PlayerIndex.HasValue)
               {
                  // A guest profile cannot become the primary player, so a message box is shown
                  // and the index is kept for FailedStartMessageBox.
                  SignedInGamer signedInGamer = Gamer.SignedInGamers[index];
                  if (signedInGamer != null && signedInGamer.IsGuest)
                  {
                     MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen(
                         "Primary player cannot use a Guest Profile");

                     SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

                     mGuestPlayerIndex = index;
                     messageBox.ReEnterScreen((int)index);

                     messageBox.ClearMenuEntries();
                     messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), (int)index);
                     messageBox.UpdateSelectionScales();
                     
                     messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(FailedStartMessageBox);
                     messageBox.Cancelled += new EventHandler<EventArgs>(FailedStartMessageBox);
                     
                  }
                  else
                  {
                     // Hands the pressing player to ProfileManager as the pending player.
                     Game1.sInstance.ProfileManager.PendingPlayerIndex = index;
                     SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
                  }
               }
               break;
            case 1: // Campaign
               Game1.sInstance.ProfileManager.Data.MainMenuSelection = 0;
               SelectLevel(NetworkSessionType.Local, true);
               break;
            case 2: // Offline Match
               Game1.sInstance.ProfileManager.Data.MainMenuSelection = 1;
               SelectLevel(NetworkSessionType.Local, false);
               break;
            case 3: // Live Match
               Game1.sInstance.ProfileManager.Data.MainMenuSelection = 2;
               FindSession(NetworkSessionType.PlayerMatch);
               break;
            case 4: // System Link Match
               Game1.sInstance.ProfileManager.Data.MainMenuSelection = 3;
               FindSession(NetworkSessionType.SystemLink);
               break;
            case 5: // Options
               OptionsScreen screen = mGameState.SetState(GamerState.Options) as OptionsScreen;
               screen.EnterScreen();
               SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
               break;
            case 6: // Help
               HelpScreen helpScreen = mGameState.SetState(GamerState.Help) as HelpScreen;
               helpScreen.EnterScreen();
               SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
               break;
            case 8: // Exit
               OnRequestExitExtended((int)index);
               break;
            // Purchase entry: it opens the marketplace only when the guide is closed, the game is
            // in trial mode and CanBuyGame allows it. Any exception from ShowMarketplace is caught
            // and ignored.
            case 9:
               if(!Guide.IsVisible && Guide.IsTrialMode && Game1.sInstance.ProfileManager.CanBuyGame())
               {
                  try
                  {
                     Guide.ShowMarketplace((PlayerIndex)Game1.sInstance.ProfileManager.SignedInGamer.PlayerIndex);
                  }
                  catch
                  {
                  }
               }
               break;
            default:
               break;
         }
      }

      protected override void OnCancel()
      {
         //Do nothing...
      }

      /// <summary>
      /// Exit prompt used while signed out: "Exit Game" has id 0 and "Cancel" has id 2, which
      /// OnExitMessageBoxEvent tests.
      /// </summary>
      protected void OnRequestExit(int playerIndex)
      {
         MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Exit Astro Cluster?");

         messageBox.ReEnterScreen(playerIndex);
         messageBox.ClearMenuEntries();
         messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Exit Game"), playerIndex);
         messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Cancel"), playerIndex);
         messageBox.UpdateSelectionScales();

         messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnExitMessageBoxEvent);
         messageBox.Cancelled += new EventHandler<EventArgs>(OnExitMessageBoxEvent);
         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
      }

      /// <summary>
      /// Exit prompt used while signed in, which adds "Main Menu" with id 1; the ids match the
      /// branches of OnExitMessageBoxEvent.
      /// </summary>
      protected void OnRequestExitExtended(int playerIndex)
      {
         MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen("Exit Astro Cluster?");

         messageBox.ReEnterScreen(playerIndex);
         messageBox.ClearMenuEntries();
         messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Exit Game"), playerIndex);
         messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 1, "Main Menu"), playerIndex);
         messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 2, "Cancel"), playerIndex);
         messageBox.UpdateSelectionScales();

         messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(OnExitMessageBoxEvent);
         messageBox.Cancelled += new EventHandler<EventArgs>(OnExitMessageBoxEvent);
         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuMessage);
      }

      /// <summary>
      /// Handles the chosen exit-prompt entry. Both handlers are first removed from the box
      /// GetMessageBoxScreen returns; the new delegates compare equal to the ones added, so the
      /// removal matches.
      /// </summary>
      private void OnExitMessageBoxEvent(object sender, MessageBoxEventArgs e)
      {
         mGameState.GetMessageBoxScreen().EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnExitMessageBoxEvent);
         mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(OnExitMessageBoxEvent);

         // Id 0 stops the sound manager and then exits the game, id 1 asks ProfileManager to clear
         // the profile, and any other id plays the cancel sound.
         if (e.menuEntryId == 0)
         {
            SoundManager.sInstance.Exit();
            ScreenManager.Game.Exit();
         }
         else if (e.menuEntryId == 1)
         {
            Game1.sInstance.ProfileManager.mClearProfile = true;
         }
         else
         {
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
         }
      }

      /// <summary>
      /// Overload for the Cancelled event; it detaches the same pair of handlers and only plays the
      /// cancel sound.
      /// </summary>
      private void OnExitMessageBoxEvent(object sender, EventArgs e)
      {
         mGameState.GetMessageBoxScreen().EntrySelected -= new EventHandler<MessageBoxEventArgs>(OnExitMessageBoxEvent);
         mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(OnExitMessageBoxEvent);

         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
      }

      public override void ExitScreen()
      {
      }

      /// <summary>
      /// Ends a pending session search early: it detaches SessionsFound from the busy screen and
      /// calls EndFind on the stored handle. Any exception is written to the console and not
      /// rethrown; when no search is pending, nothing happens.
      /// </summary>
      public void ExitSessions()
      {
         if (mFindingSessions)
         {
            mFindingSessions = false;
            mGameState.GetBusyScreen().OperationCompleted -= new EventHandler<OperationCompletedEventArgs>(SessionsFound);

            try
            {
               NetworkSession.EndFind(mIAsyncResult);
            }
            catch (Microsoft.Xna.Framework.GamerServices.NetworkException e)
            {
               System.Console.WriteLine("Failed to search for sessions:  " + e.Message);
            }
            catch (Microsoft.Xna.Framework.GamerServices.GamerPrivilegeException e)
            {
               System.Console.WriteLine("Insufficient privilege to search for session:  " + e.Message);
            }
            catch (System.Exception e)
            {
               System.Console.WriteLine("Failed to search for sessions:  " + e.Message);
            }
         }
      }

      /// <summary>
      /// On returning from hidden to active, later transitions slide in from the left instead of
      /// the constructor's fade, and GameState is switched back to the menu.
      /// </summary>
      public override void OnScreenStateChanged(ScreenState previousScreenState, ScreenState screenState)
      {
         if (previousScreenState == ScreenState.Hidden && screenState == ScreenState.Active)
         {
            TransitionType = TransitionType.TransitionFromLeft;
            mGameState.SetState(GamerState.Menu);
         }
      }

      /// <summary>
      /// Moves to level selection; the flag tells it whether the campaign or an offline match was
      /// chosen.
      /// </summary>
      private void SelectLevel(NetworkSessionType sessionType, bool campaign)
      {
         LevelSelectMenuScreen screen = mGameState.SetState(GamerState.LevelSelect) as LevelSelectMenuScreen;
         screen.EnterScreen(sessionType, campaign);

         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
      }

      /// <summary>
      /// Starts an asynchronous search for the primary player only, with no search properties and
      /// no callback. The busy screen created with the handle raises OperationCompleted, which
      /// SessionsFound handles. Network and privilege errors raised by BeginFind show a message box
      /// instead, and mFindingSessions is not set.
      /// </summary>
      private void FindSession(NetworkSessionType sessionType)
      {
         try
         {
            mSessionSearchType = sessionType;

            List<SignedInGamer> gamerList = new List<SignedInGamer>(1);
            gamerList.Add(Gamer.SignedInGamers[(PlayerIndex)mPrimaryPlayerIndex]);

            IAsyncResult result = NetworkSession.BeginFind(sessionType, gamerList, null, null, null);

            mIAsyncResult = result;
            mFindingSessions = true;

            NetworkBusyScreen busyScreen = mGameState.CreateBusyScreen("Searching for available sessions...", result);
            busyScreen.OperationCompleted += new EventHandler<OperationCompletedEventArgs>(SessionsFound);
         }
         catch (Microsoft.Xna.Framework.GamerServices.NetworkException e)
         {
            MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen(
                "Failed searching for sessions");

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

            messageBox.ClearMenuEntries();
            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
            messageBox.UpdateSelectionScales();

            messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(FailedMessageBox);
            messageBox.Cancelled += new EventHandler<EventArgs>(FailedMessageBox);

            System.Console.WriteLine("Failed to search for session:  " + e.Message);
         }
         catch (Microsoft.Xna.Framework.GamerServices.GamerPrivilegeException e)
         {
            MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen(
                "You do not have permission to search for a session");

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);

            messageBox.ClearMenuEntries();
            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
            messageBox.UpdateSelectionScales();

            messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(FailedMessageBox);
            messageBox.Cancelled += new EventHandler<EventArgs>(FailedMessageBox);

            System.Console.WriteLine("Insufficient privilege to search for session:  " + e.Message);
         }
      }

      /// <summary>
      /// Completes the search: EndFind gives the sessions or rethrows the search error. Success
      /// opens the results screen with the stored session type; network or privilege errors show a
      /// message box and play the error sound.
      /// </summary>
      internal void SessionsFound(object sender, OperationCompletedEventArgs e)
      {
         // Cleared before EndFind so a later ExitSessions does not end the same search again.
         mFindingSessions = false;
         mGameState.GetBusyScreen().OperationCompleted -= new EventHandler<OperationCompletedEventArgs>(SessionsFound);

         try
         {
            AvailableNetworkSessionCollection sessions = NetworkSession.EndFind(e.AsyncResult);

            SearchResultsScreen searchResultsScreen = mGameState.SetState(GamerState.Search) as SearchResultsScreen;
            searchResultsScreen.EnterScreen(mSessionSearchType, sessions);

            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuForward);
         }
         catch (Microsoft.Xna.Framework.GamerServices.NetworkException e2)
         {
            MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen(
                "Failed searching for sessions");

            messageBox.ClearMenuEntries();
            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
            messageBox.UpdateSelectionScales();

            messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(FailedMessageBox);
            messageBox.Cancelled += new EventHandler<EventArgs>(FailedMessageBox);

            System.Console.WriteLine("Failed to search for sessions:  " + e2.Message);
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
         }
         catch (Microsoft.Xna.Framework.GamerServices.GamerPrivilegeException e2)
         {
            MessageBoxScreen messageBox = mGameState.CreateMessageBoxScreen(
                "You do not have permission to search for a session");

            messageBox.ClearMenuEntries();
            messageBox.AddMenuEntry(new MenuEntry(mRenderer.Font, 0, "Continue"), mPrimaryPlayerIndex);
            messageBox.UpdateSelectionScales();

            messageBox.EntrySelected += new EventHandler<MessageBoxEventArgs>(FailedMessageBox);
            messageBox.Cancelled += new EventHandler<EventArgs>(FailedMessageBox);

            System.Console.WriteLine("Insufficient privilege to search for session:  " + e2.Message);
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
         }
      }

      /// <summary>
      /// Handles dismissal of a search error box with the cancel sound.
      /// </summary>
      private void FailedMessageBox(object sender, EventArgs e)
      {
         mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(FailedMessageBox);
         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
      }

      /// <summary>
      /// Handles dismissal of the guest-profile error box. If no primary player has been set in the
      /// meantime, the guest's index is still passed on as the pending player. The stored index is
      /// then reset to PlayerIndex.One (0).
      /// </summary>
      private void FailedStartMessageBox(object sender, EventArgs e)
      {
         mGameState.GetMessageBoxScreen().Cancelled -= new EventHandler<EventArgs>(FailedStartMessageBox);
         SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
         if (!Game1.sInstance.ProfileManager.PlayerIndex.HasValue)
         {
            Game1.sInstance.ProfileManager.PendingPlayerIndex = mGuestPlayerIndex;
         }
         mGuestPlayerIndex = 0;
      }

      /// <summary>
      /// Runs a deferred state update first, so the menu is rebuilt before it is drawn.
      /// </summary>
      public override void Draw(GameTime gameTime)
      {
         if (mdoUpdateState)
         {
            mdoUpdateState = false;
            UpdateState();
         }
         
         // The background world is drawn in two passes on the same renderer: alpha-blended sprites
         // in deferred order, then additive sprites sorted by texture.
         TransitionViewportRenderer(mWorldRenderer, mWorldRenderParams);
         mWorld.PreDraw(gameTime);

         mWorldRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
         mWorld.Draw(gameTime, mWorldRenderer, SpriteBlendMode.AlphaBlend);
         mWorldRenderer.EndDraw(gameTime, true, false);

         mWorldRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);
         mWorld.Draw(gameTime, mWorldRenderer, SpriteBlendMode.Additive);
         mWorldRenderer.EndDraw(gameTime, false, false);


         if (mUIHelpTexture != null)
         {
            // Centers the help image horizontally and ends it at y = 648, e.g. a 400x60 image is
            // drawn at (440, 588). A half-transparent black copy 2 pixels down and right acts as
            // its shadow.
            Vector2 position = new Vector2(640 - mUIHelpTexture.Width / 2, 648 - mUIHelpTexture.Height);
            TransitionPoint(ref position);

            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
            mRenderer.DrawFixed(mUIHelpTexture, position + new Vector2(2, 2), new Color(0, 0, 0, 128), 1.0f);
            mRenderer.DrawFixed(mUIHelpTexture, position, Color.White, 1.0f);
            mRenderer.EndDraw(gameTime, false, false);
         }

         
         // While the purchase entry is visible, the menu is drawn 9 pixels higher to make room for
         // it.
         if (MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9) != null && MenuEntryList[mPrimaryPlayerIndex].GetEntryFromId(9).mVisible)
         {
            mMenuOffset = new Vector2(0, -9); //moving it for the buy option...
         }
         else
         {
            mMenuOffset = Vector2.Zero;
         }
         
         base.Draw(gameTime);
      }
   }
}
