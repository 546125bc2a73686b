/*
 * Keeps one player's saved settings and progress, and runs sign-in, storage-device selection and
 * autosave through the XNA gamer-services and storage APIs. Update is called each frame and works
 * as a small state machine. It first turns a pending controller index into a signed-in gamer, then
 * asks for a storage device, then shows a notice whose dismissal calls Load. Load and SaveGame
 * open the "Astro Cluster" container asynchronously, and each ignores the call while isLoading or
 * isSaving is set. Draw spins the save icon while either flag is set. Sign-out events only raise
 * flags, and Update acts on them on its next run.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using System.IO;
using Microsoft.Xna.Framework.Storage;
using System.Threading;

namespace GameProject1
{
    public class ProfileManager
    {
        /// <summary>
        /// Holds the saved values, storing enums and bools as ints so each fits one byte in the
        /// file. Serialize and Deserialize must list the fields in the same order. With the
        /// 13-entry index array the record is 37 bytes: five 4-byte values and bytes, plus the
        /// array.
        /// </summary>
        public class ProfileSaveData
        {
            /// <summary>
            /// Entries are addressed through LevelSelectIndices. The array length is the byte count
            /// that Serialize writes and Deserialize reads back, so changing it changes the file
            /// layout.
            /// </summary>
            public byte[] mLevelSelectIndices = new byte[] { 0, 0, 3, 1, 1, 3, 3, 0, 2, 2, 1, 1, 0 };
            private float mSecondaryColorIndex = 16f;
            private int mLevelUnlocked = 3;
            private int mRank = 2000;
            private int mMainMenuSelection;
            private int mTeam;
            private int mCharacterType = 2;
            private int mSecondaryTeam;
            private int mSecondaryCharacterType;
            /// <summary>
            /// Stored as 1 or 0 rather than bool so it is written as a single byte.
            /// </summary>
            private int mShowNames = 1;
            private int mSecondaryShowNames = 1;
            private int mSfxVolume = 10;
            private int mMusicVolume = 10;
            public int mVibration = 1;
            public int mGamesWon;

            public int LevelUnlocked
            {
                get 
                {
                    return mLevelUnlocked; 
                }
                set 
                { 
                    mLevelUnlocked = value; 
                }
            }

            public int Rank
            {
                get
                {
                    return mRank;
                }
                set
                {
                    // Takes the same lock as Serialize and Deserialize, so a rank change can't
                    // land halfway through writing the record. Values are clamped to 0..4000: 4500
                    // becomes 4000 and -10 becomes 0. Deserialize assigns mRank directly, so only
                    // values set through this property are clamped.
                    lock (this)
                    {
                        mRank = Math.Min(Math.Max(value, 0), 4000);
                    }
                }
            }

            public int MainMenuSelection
            {
                get
                {
                    return mMainMenuSelection;
                }
                set
                {
                    mMainMenuSelection = value;
                }
            }

            public TeamEnum Team
            {
                get
                {
                    return (TeamEnum)mTeam;
                }
                set
                {
                    mTeam = (int)value;
                }
            }

            public CharacterType CharacterType
            {
                get
                {
                    return (CharacterType)mCharacterType;
                }
                set
                {
                    mCharacterType = (int)value;
                }
            }

            private float mColorIndex;
            public float ColorIndex
            {
                get
                {
                    return mColorIndex;
                }
                set
                {
                    mColorIndex = value;
                }
            }

            public TeamEnum SecondaryTeam
            {
                get
                {
                    return (TeamEnum)mSecondaryTeam;
                }
                set
                {
                    mSecondaryTeam = (int)value;
                }
            }

            public CharacterType SecondaryCharacterType
            {
                get
                {
                    return (CharacterType)mSecondaryCharacterType;
                }
                set
                {
                    mSecondaryCharacterType = (int)value;
                }
            }

            public float SecondaryColorIndex
            {
                get
                {
                    return mSecondaryColorIndex;
                }
                set
                {
                    mSecondaryColorIndex = value;
                }
            }

            public bool ShowNames
            {
                get
                {
                    // Only an exact 1 counts as true, so any other byte read from a file turns
                    // names off.
                    return mShowNames == 1;
                }
                set
                {
                    mShowNames = value ? 1 : 0;
                }
            }

            public bool SecondaryShowNames
            {
                get
                {
                    return mSecondaryShowNames == 1;
                }
                set
                {
                    mSecondaryShowNames = value ? 1 : 0;
                }
            }

            /// <summary>
            /// The index must be within the array (0..12), or the array access throws.
            /// </summary>
            public byte GetLevelSelectIndex(int index)
            {
                return mLevelSelectIndices[index];
            }

            public void SetLevelSelectIndex(int index, byte value)
            {
                mLevelSelectIndices[index] = value;
            }

            public int SfxVolume
            {
                get { return mSfxVolume; }
                set 
                { 
                    // The field update and the push to SoundManager happen under one lock, so the
                    // stored value and the live volume are changed together.
                    lock (this)
                    {
                        mSfxVolume = value;
                        // Converts the 0..10 step to SoundManager's scale by multiplying by 0.1:
                        // 10 gives 1.0 and 5 gives 0.5.
                        SoundManager.sInstance.SfxVolume = mSfxVolume * .1f;
                    }
                }
            }

            public int MusicVolume
            {
                get { return mMusicVolume; }
                set 
                {
                    lock (this)
                    {
                        mMusicVolume = value;
                        SoundManager.sInstance.MusicVolume = mMusicVolume * .1f;
                    }
                }
            }

            /// <summary>
            /// Resets everything to defaults and randomizes the primary team and colour. It runs
            /// only when no save file is found and mInitData is still set.
            /// </summary>
            public void Init()
            {
                
                mLevelUnlocked = 3;
                mRank = 2000;
                mMainMenuSelection = 0;

                // Next(2) yields 0 or 1, so the team is one of the first two enum values.
                mTeam = RandomMath.Random.Next(2);
                mCharacterType = (int)CharacterType.Mech;

                float colorScale = CharacterDB.sInstance.GetMaxColorIndex(TeamEnum.TeamNone);
                // Picks one of 32 evenly spaced steps from 0 up to just below colorScale. With
                // colorScale 64 and a roll of 8, the index is 8 * 64 / 32 = 16.
                float randomIndex = RandomMath.Random.Next(32);
                mColorIndex = randomIndex * colorScale / 32f;

                // The secondary team is 0 when the primary is TeamRuby and 1 otherwise.
                mSecondaryTeam = (mTeam == (int)TeamEnum.TeamRuby ? 0 : 1);
                // The secondary character is the next type after the primary. It wraps to Human
                // when that would reach MaxCharacterTypes.
                mSecondaryCharacterType = mCharacterType + 1;
                if (mSecondaryCharacterType >= (int)CharacterType.MaxCharacterTypes)
                {
                    mSecondaryCharacterType = (int)CharacterType.Human;
                }
                // Offsets the secondary colour by half the colour range and wraps at 32. With
                // colorScale 32 and primary 8, the result is 8 + 16 = 24.
                mSecondaryColorIndex = (mColorIndex + colorScale * 0.5f) % 32f;
                mShowNames = 1;
                mSecondaryShowNames = 1;

                mLevelSelectIndices[(int)LevelSelectIndices.Map] = 0;
                mLevelSelectIndices[(int)LevelSelectIndices.GameMode] = 0;
                mLevelSelectIndices[(int)LevelSelectIndices.MaxPlayers] = 3;
                mLevelSelectIndices[(int)LevelSelectIndices.AIEnabled] = 1;
                mLevelSelectIndices[(int)LevelSelectIndices.FragLimit] = 1;
                mLevelSelectIndices[(int)LevelSelectIndices.MusterLimit] = 3;
                mLevelSelectIndices[(int)LevelSelectIndices.ClusterLimit] = 3;
                mLevelSelectIndices[(int)LevelSelectIndices.SurvivorLives] = 0;
                mLevelSelectIndices[(int)LevelSelectIndices.Difficulty] = 2;
                mLevelSelectIndices[(int)LevelSelectIndices.TimeLimit] = 2;
                mLevelSelectIndices[(int)LevelSelectIndices.FriendlyFire] = 1;
                mLevelSelectIndices[(int)LevelSelectIndices.CycleMap] = 1;
                mLevelSelectIndices[(int)LevelSelectIndices.PrivateMatch] = 0;

                mSfxVolume = 10;
                mMusicVolume = 10;
                mVibration = 1;
                mGamesWon = 0;
            }

            /// <summary>
            /// Writes the fixed 37-byte record. Each int written with WriteByte keeps only its low
            /// byte, so a games-won count of 256 is stored as 0. Rank and the two colour indices
            /// use BitConverter, which follows the platform's byte order.
            /// </summary>
            public void Serialize(Stream fileStream)
            {
                lock (this)
                {
                    fileStream.WriteByte((byte)mLevelUnlocked);
                    fileStream.Write(BitConverter.GetBytes(mRank), 0, 4);
                    fileStream.WriteByte((byte)mMainMenuSelection);
                    fileStream.Write(mLevelSelectIndices, 0, mLevelSelectIndices.Length);
                    fileStream.WriteByte((byte)mSfxVolume);
                    fileStream.WriteByte((byte)mMusicVolume);
                    fileStream.WriteByte((byte)mTeam);
                    fileStream.WriteByte((byte)mCharacterType);
                    fileStream.Write(BitConverter.GetBytes(mColorIndex), 0, 4);
                    fileStream.WriteByte((byte)mSecondaryTeam);
                    fileStream.WriteByte((byte)mSecondaryCharacterType);
                    fileStream.Write(BitConverter.GetBytes(mSecondaryColorIndex), 0, 4);
                    fileStream.WriteByte((byte)mShowNames);
                    fileStream.WriteByte((byte)mSecondaryShowNames);
                    fileStream.WriteByte((byte)mVibration);
                    fileStream.WriteByte((byte)mGamesWon);
                }
            }

            /// <summary>
            /// Reads the fields back in the order Serialize wrote them. The level-select bytes are
            /// read into the existing 13-byte array in place. Volumes go straight into their fields
            /// and bypass the setters, so SoundManager is not updated here; OpenContainerForRead
            /// does that afterwards.
            /// </summary>
            public void Deserialize(Stream fileStream)
            {
                lock (this)
                {
                    mLevelUnlocked = fileStream.ReadByte();
                    // One 4-byte buffer is reused for the rank and both floats, since each is
                    // converted before the next read.
                    byte[] intBuffer = new byte[4];
                    fileStream.Read(intBuffer, 0, 4);
                    mRank = BitConverter.ToInt32(intBuffer, 0);
                    mMainMenuSelection = fileStream.ReadByte();
                    fileStream.Read(mLevelSelectIndices, 0, mLevelSelectIndices.Length);
                    mSfxVolume = fileStream.ReadByte();
                    mMusicVolume = fileStream.ReadByte();
                    mTeam = fileStream.ReadByte();
                    mCharacterType = fileStream.ReadByte();
                    fileStream.Read(intBuffer, 0, 4);
                    mColorIndex = BitConverter.ToSingle(intBuffer, 0);
                    mSecondaryTeam = fileStream.ReadByte();
                    mSecondaryCharacterType = fileStream.ReadByte();
                    fileStream.Read(intBuffer, 0, 4);
                    mSecondaryColorIndex = BitConverter.ToSingle(intBuffer, 0);
                    mShowNames = fileStream.ReadByte();
                    mSecondaryShowNames = fileStream.ReadByte();
                    mVibration = fileStream.ReadByte();
                    mGamesWon = fileStream.ReadByte();
                }
            }
        }

        /// <summary>
        /// A single instance, read and written both from the game thread and from the storage
        /// callbacks. ProfileSaveData locks on itself when it serializes or changes volume or rank.
        /// </summary>
        private ProfileManager.ProfileSaveData mSaveData = new ProfileManager.ProfileSaveData();
        /// <summary>
        /// Set under the manager's lock by Load and SaveGame, and cleared by the completion
        /// callbacks. Draw reads them to decide whether to show the spinner.
        /// </summary>
        private bool isLoading;
        private bool isSaving;

        private ViewportRendererParams mRenderParams;
        private ViewportRenderer mRenderer;

        private Texture2D mSaveTexture;

        /// <summary>
        /// Armed each time PendingPlayerIndex is assigned. Update uses it to open the sign-in guide
        /// once per request.
        /// </summary>
        private bool mShowSignIn;

        private PlayerIndex? mPendingPlayerIndex = null;
        private PlayerIndex? mPlayerIndex = null;
        /// <summary>
        /// Assigning a controller here starts the sign-in flow in Update. If that controller has no
        /// non-guest gamer, the sign-in guide is shown.
        /// </summary>
        public PlayerIndex? PendingPlayerIndex
        {
            get { return mPendingPlayerIndex; }
            set 
            {
                mPendingPlayerIndex = value; 
                mShowSignIn = true;
            }
        }

        public PlayerIndex? PlayerIndex
        {
            get
            {
                return mPlayerIndex;
            }
            set
            {
                mPlayerIndex = value;
            }
        }

        /// <summary>
        /// Falls back to 0 when no player is set, so message-box entries then take input from the
        /// first controller.
        /// </summary>
        public int GetPrimaryPlayerIndex()
        {
            if (!mPlayerIndex.HasValue)
            {
                return 0;
            }
            return (int)mPlayerIndex.Value;
        }

        public bool IsPrimaryPlayerIndex(PlayerIndex playerIndex)
        {
            // Returns false while no primary player is set, whatever index is passed.
            return mPlayerIndex.HasValue && (mPlayerIndex.Value == playerIndex);
        }

        private SignedInGamer mSignedInGamer;
        public SignedInGamer SignedInGamer
        {
            get
            {
                return mSignedInGamer;
            }
            set
            {
                mSignedInGamer = value;
            }
        }

        /// <summary>
        /// Requires a signed-in gamer who is on Live and has the purchase-content privilege; any
        /// missing step gives false.
        /// </summary>
        public bool CanBuyGame()
        {
            if (mSignedInGamer == null)
            {
                return false;
            }
            if (!mSignedInGamer.IsSignedInToLive)
            {
                return false;
            }
            return mSignedInGamer.Privileges.AllowPurchaseContent;
        }

        /// <summary>
        /// Same checks as CanBuyGame, but ends on the online-sessions privilege.
        /// </summary>
        public bool CanPlayLive()
        {
            if (mSignedInGamer == null)
            {
                return false;
            }
            if (!mSignedInGamer.IsSignedInToLive)
            {
                return false;
            }
            return mSignedInGamer.Privileges.AllowOnlineSessions;
        }

        /// <summary>
        /// Set by OnSignedOut, which can run outside Update. Update handles them on its next run:
        /// mClearProfile first, then mClearSecondary.
        /// </summary>
        public bool mClearProfile = false;
        public bool mClearSecondary = false;
        /// <summary>
        /// Also cleared by ClearProfile, alongside the main menu screen's own flag of the same
        /// name.
        /// </summary>
        public bool mProfileLoaded = false;

        public ProfileSaveData Data
        {
            get
            {
                return mSaveData;
            }
        }

        /// <summary>
        /// Means selection has started, not that a device was obtained. mStorageDevice can still be
        /// null after a cancel or error.
        /// </summary>
        bool mStorageDeviceSelected = false;
        StorageDevice mStorageDevice;
        /// <summary>
        /// Set by the selector callback so the follow-up message box is created in Update instead
        /// of inside the async callback.
        /// </summary>
        bool mShowStorageMessage;

        /// <summary>
        /// While true, a load that finds no save file calls Init once. It is cleared after that and
        /// in trial mode, and ClearProfile sets it back to true.
        /// </summary>
        bool mInitData = true;
        bool mIsTrialMode = true;

        /// <summary>
        /// Subscribes to the static SignedOut event. The renderer viewport covers the bottom-right
        /// quarter of the default viewport: for 1280x720 that is X 640, Y 360, 640 wide and 360
        /// high. That is where Draw puts the save icon.
        /// </summary>
        public ProfileManager()
        {
            SignedInGamer.SignedOut += OnSignedOut;
            Viewport viewport = new Viewport();
            viewport.X = Game1.sInstance.mDefaultViewport.Width / 2;
            viewport.Y = Game1.sInstance.mDefaultViewport.Height / 2;
            viewport.Width = Game1.sInstance.mDefaultViewport.Width / 2;
            viewport.Height = Game1.sInstance.mDefaultViewport.Height / 2;
            mRenderParams = new ViewportRendererParams(viewport, 1, Vector2.Zero, 1, 1);

            mRenderer = new ViewportRenderer(null, Game1.sInstance, mRenderParams, null);
            mSaveTexture = AnimationDB.AddTexture("Textures/save");

            // Records the starting trial state so Update can spot a change from trial to full game
            // later.
            mIsTrialMode = Guide.IsTrialMode;
            mInitData = true;
        }

        /// <summary>
        /// Under the lock, a call made while saving or loading does nothing and still returns true.
        /// Without a connected device it reports the profile as loaded at once, using whatever is
        /// already in mSaveData.
        /// </summary>
        public bool Load()
        {
            lock (this)
            {
                if (!isSaving && !isLoading)
                {
                    isLoading = true;
                    if ((mStorageDevice != null) && mStorageDevice.IsConnected)
                    {
                        // The device is passed as the async state so the callback ends the open on
                        // the same device it began on, even if mStorageDevice changes in between.
                        mStorageDevice.BeginOpenContainer("Astro Cluster", OpenContainerForRead, mStorageDevice);
                    }
                    else
                    {
                        isLoading = false;
                        Game1.sInstance.GameState.ProfileLoaded();
                        mProfileLoaded = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Completion callback for the read open. If the save file exists it is read, volumes are
        /// applied and loading ends. Otherwise the data may be initialised and control falls
        /// through to SaveGame, which creates the file. It reports the profile as loaded on every
        /// path.
        /// </summary>
        void OpenContainerForRead(IAsyncResult result)
        {
            StorageDevice storageDevice = (StorageDevice)result.AsyncState;
            StorageContainer container = storageDevice.EndOpenContainer(result);
            // mStorageDevice is checked as well because Update or ClearProfile can null it while
            // the open is in flight; in that case nothing is read.
            if ((container != null) && (mStorageDevice != null) && storageDevice.IsConnected)
            {
                if (container.FileExists("Save.sav"))
                {
                    Stream fileStream = container.OpenFile("Save.sav", FileMode.Open, FileAccess.Read);
                    mSaveData.Deserialize(fileStream);
                    // Needed because Deserialize skips the volume setters. Dividing by 10 matches
                    // the setters' 0.1 scale.
                    SoundManager.sInstance.SfxVolume = mSaveData.SfxVolume / 10f;
                    SoundManager.sInstance.MusicVolume = mSaveData.MusicVolume / 10f;
                    fileStream.Close();

                    container.Dispose();
                    isLoading = false;
                    Game1.sInstance.GameState.ProfileLoaded();
                    mProfileLoaded = true;
                    return;
                }
                else
                {
                    if (mInitData)
                    {
                        mSaveData.Init();
                        mInitData = false;
                    }
                    container.Dispose();
                }
            }
            // isLoading must be cleared before SaveGame, because SaveGame ignores the request
            // while it is set.
            isLoading = false;
            SaveGame();

            Game1.sInstance.GameState.ProfileLoaded();
            mProfileLoaded = true;
        }

        /// <summary>
        /// Completion callback for the write open. An existing file is opened without truncation
        /// and overwritten from the start. Every record has the same 37-byte length, so the whole
        /// file is replaced. isSaving is cleared even when nothing could be written.
        /// </summary>
        void OpenContainerForWrite(IAsyncResult result)
        {
            StorageDevice storageDevice = (StorageDevice)result.AsyncState;
            StorageContainer container = storageDevice.EndOpenContainer(result);
            if ((container != null) && (mStorageDevice != null) && storageDevice.IsConnected)
            {
                Stream fileStream;
                bool fileExists = container.FileExists("Save.sav");
                if (fileExists)
                {
                    fileStream = container.OpenFile("Save.sav", FileMode.Open, FileAccess.Write);
                }
                else
                {
                    fileStream = container.OpenFile("Save.sav", FileMode.Create, FileAccess.Write);
                }
                mSaveData.Serialize(fileStream);
                fileStream.Close();
                container.Dispose();
            }
            isSaving = false;
        }

        /// <summary>
        /// Carries the manager into the static Save method through the thread-pool state object.
        /// </summary>
        private class ProfileSaveState
        {
            public ProfileManager profileManager;

            public ProfileSaveState(ProfileManager profileManager)
            {
                this.profileManager = profileManager;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and only starts the container open. isSaving stays set
        /// until OpenContainerForWrite finishes, or is cleared here when there is no connected
        /// device.
        /// </summary>
        static void Save(object stateInfo)
        {
            ProfileSaveState state = stateInfo as ProfileSaveState;
            ProfileManager profileManager = state.profileManager;
            StorageDevice storageDevice = profileManager.mStorageDevice;
            if (storageDevice != null && storageDevice.IsConnected)
            {
                storageDevice.BeginOpenContainer("Astro Cluster", profileManager.OpenContainerForWrite, storageDevice);                
            }
            else
            {
                profileManager.isSaving = false;
            }            
        }

        /// <summary>
        /// Completion callback for the device selector. Whether a device was returned, cancelled or
        /// lost to the exception, mShowStorageMessage is raised so Update shows the matching notice
        /// on the next frame.
        /// </summary>
        void GetStorageDevice(IAsyncResult result)
        {
            try
            {
                mStorageDevice = StorageDevice.EndShowSelector(result);
            }
            catch
            {
                // They pulled the memory unit
                mStorageDeviceSelected = false;
            }
            mShowStorageMessage = true;
        }

        /// <summary>
        /// Shared handler for every notice this class shows. Both events are unsubscribed before
        /// loading, so the message box screen won't call it again for a later notice. Load
        /// therefore runs only after the player dismisses the notice.
        /// </summary>
        void CloseMessageBox(object sender, EventArgs e)
        {
            Game1.sInstance.GameState.GetMessageBoxScreen().EntrySelected -= CloseMessageBox;
            Game1.sInstance.GameState.GetMessageBoxScreen().Cancelled -= CloseMessageBox;
            LoadGame();
            SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuCancel);
        }

        void LoadGame()
        {
            Load();
        }

        /// <summary>
        /// A request made while saving or loading is dropped rather than queued. The work goes to
        /// the thread pool so the caller's frame isn't held by storage.
        /// </summary>
        public void SaveGame()
        {
            lock (this)
            {
                if (!isSaving && !isLoading)
                {
                    isSaving = true;
                    ProfileSaveState profileSaveState = new ProfileSaveState(this);
                    ThreadPool.QueueUserWorkItem(Save, profileSaveState);                    
                }
            }            
        }

        /// <summary>
        /// Each call handles at most one pending request: a profile clear, then a secondary clear,
        /// then a storage notice. It then continues the sign-in and device flow, but only once a
        /// player is pending or set.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (mClearProfile)
            {
                ClearProfile();
            }
            else if (mClearSecondary)
            {
                mClearSecondary = false;
                Game1.sInstance.GameState.SetState(GamerState.Menu);
            }
            else if (mShowStorageMessage)
            {
                mShowStorageMessage = false;
                if (mStorageDevice != null && mStorageDevice.IsConnected)
                {
                    // The threshold is 64 * 1024 = 65536 bytes. Below it the device is dropped, so
                    // the load after this notice takes the no-device path and autosave stays off.
                    if (mStorageDevice.FreeSpace > 64 * 1024)
                    {
                        MessageBoxScreen messageBoxScreen = Game1.sInstance.GameState.CreateMessageBoxScreen("Astro Cluster uses autosave");
                        messageBoxScreen.AddMessage("Do not power off the console if");
                        messageBoxScreen.AddMessage("the following icon is displayed");
                        messageBoxScreen.Icon = mSaveTexture;
                        messageBoxScreen.ClearMenuEntries();
                        messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)MenuEntryName.Continue, "Continue"), GetPrimaryPlayerIndex());
                        messageBoxScreen.UpdateSelectionScales();
                        messageBoxScreen.EntrySelected += CloseMessageBox;
                        messageBoxScreen.Cancelled += CloseMessageBox;
                    }
                    else
                    {
                        mStorageDevice = null;

                        MessageBoxScreen messageBoxScreen = Game1.sInstance.GameState.CreateMessageBoxScreen("Storage Device full!");
                        messageBoxScreen.AddMessage("Astro Cluster requires 64k");
                        messageBoxScreen.AddMessage("of free space to autosave");
                        messageBoxScreen.ClearMenuEntries();
                        messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)MenuEntryName.Continue, "Continue"), GetPrimaryPlayerIndex());
                        messageBoxScreen.UpdateSelectionScales();
                        messageBoxScreen.EntrySelected += CloseMessageBox;
                        messageBoxScreen.Cancelled += CloseMessageBox;
                    }
                }
                else
                {
                    mStorageDevice = null;

                    MessageBoxScreen messageBoxScreen = Game1.sInstance.GameState.CreateMessageBoxScreen("No Storage Device Found");
                    messageBoxScreen.AddMessage("Autosave is disabled");
                    messageBoxScreen.ClearMenuEntries();
                    messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)MenuEntryName.Continue, "Continue"), GetPrimaryPlayerIndex());
                    messageBoxScreen.UpdateSelectionScales();
                    messageBoxScreen.EntrySelected += CloseMessageBox;
                    messageBoxScreen.Cancelled += CloseMessageBox;
                    SoundManager.sInstance.PlaySoundEffect(SoundEffectID.MenuError);
                }
            }

            // With no player pending or chosen there is nothing left to drive, so the sign-in and
            // storage steps are skipped.
            if (!mPendingPlayerIndex.HasValue && !mPlayerIndex.HasValue)
            {
                return;
            }

            // Waits while the guide is open, since the sign-in and selector screens both show
            // through it.
            if (!Guide.IsVisible)
            {
                if (mPendingPlayerIndex.HasValue)
                {
                    // The collection is indexed by controller and gives null when no one is signed
                    // in on it.
                    SignedInGamer signedInGamer = Gamer.SignedInGamers[mPendingPlayerIndex.Value];
                    // A guest is not accepted as the primary gamer and falls through to the
                    // sign-in guide instead.
                    if (signedInGamer != null && !signedInGamer.IsGuest)
                    {
                        mShowSignIn = false;
                        mPlayerIndex = mPendingPlayerIndex;
                        mSignedInGamer = signedInGamer;
                        mPendingPlayerIndex = null;
                    }
                    else if (mShowSignIn)
                    {
                        try
                        {
                            // Opens a one-pane sign-in guide that does not require online
                            // profiles. If it throws, mShowSignIn stays set, so the next Update
                            // tries again.
                            Guide.ShowSignIn(1, false);
                            mShowSignIn = false;
                        }
                        catch
                        {
                            mPlayerIndex = null;
                        }
                    }
                    else
                    {
                        // Reached after the sign-in guide has already been shown and closed
                        // without a usable gamer, so the request is dropped.
                        mPendingPlayerIndex = null;
                    }
                    // Returning here leaves storage selection for a later frame, after the player
                    // is settled.
                    return;
                }
                // The trial can close without resetting this
                if (mStorageDeviceSelected && mIsTrialMode && !Guide.IsTrialMode 
                    && Game1.sInstance.GameState.mMainMenuScreen.IsActive)
                {
                    // Runs when the game has been bought while the main menu is active. Clearing
                    // the flag lets the next step run selection again, this time outside trial
                    // mode.
                    mStorageDeviceSelected = false;
                    mIsTrialMode = false;
                }
                if (!mStorageDeviceSelected && !Guide.IsVisible)
                {
                    // Set before any branch, so this block runs once per selection cycle unless
                    // the selector call throws.
                    mStorageDeviceSelected = true;
                    if (!Guide.IsTrialMode)
                    {
                        mIsTrialMode = false;
                        // Guests get a notice instead of a device selector. mStorageDevice stays
                        // null, so the load after the notice uses the in-memory data.
                        if (mSignedInGamer.IsGuest)
                        {
                            MessageBoxScreen messageBoxScreen = Game1.sInstance.GameState.CreateMessageBoxScreen("Autosave disabled for guest profiles");
                            messageBoxScreen.ClearMenuEntries();
                            messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)MenuEntryName.Continue, "Continue"), GetPrimaryPlayerIndex());
                            messageBoxScreen.UpdateSelectionScales();
                            messageBoxScreen.EntrySelected += CloseMessageBox;
                            messageBoxScreen.Cancelled += CloseMessageBox;
                        }
                        else
                        {
                            try
                            {
                                // The selector runs for the primary player. If it throws, the flag
                                // is cleared and the next Update tries again.
                                StorageDevice.BeginShowSelector(mPlayerIndex.Value, GetStorageDevice, null);
                            }
                            catch
                            {
                                mStorageDeviceSelected = false;
                            }
                        }
                    }
                    else
                    {
                        // In trial mode no device is chosen, so Load goes straight to its
                        // no-device path. Init is turned off here.
                        mInitData = false;

                        MessageBoxScreen messageBoxScreen = Game1.sInstance.GameState.CreateMessageBoxScreen("Autosave disabled in trial mode");
                        messageBoxScreen.ClearMenuEntries();
                        messageBoxScreen.AddMenuEntry(new MenuEntry(mRenderer.Font, (int)MenuEntryName.Continue, "Continue"), GetPrimaryPlayerIndex());
                        messageBoxScreen.UpdateSelectionScales();
                        messageBoxScreen.EntrySelected += CloseMessageBox;
                        messageBoxScreen.Cancelled += CloseMessageBox;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the sign-in and storage state so the flow starts over when a new
        /// PendingPlayerIndex is set. mSaveData keeps its values, but mInitData is re-armed so a
        /// later load without a file reinitialises them. The game is then sent back to the menu
        /// state if it isn't there already.
        /// </summary>
        public void ClearProfile()
        {
            mShowStorageMessage = false;
            mClearProfile = false;
            mClearSecondary = false;
            mPlayerIndex = null;
            mSignedInGamer = null;
            mStorageDevice = null;
            mShowSignIn = false;
            mStorageDeviceSelected = false;
            mInitData = true;
            mProfileLoaded = false;
            Game1.sInstance.GameState.mMainMenuScreen.mProfileLoaded = false;
            Game1.sInstance.mScreenManager.ExitScreens(Game1.sInstance.GameState.mMainMenuScreen);
            if (Game1.sInstance.GameState.GamerState != GamerState.Menu)
            {
                Game1.sInstance.GameState.SetState(GamerState.Menu);
            }
        }

        /// <summary>
        /// May run outside Update, so it mostly raises flags. A sign-out by the primary gamer asks
        /// for a full clear. A sign-out by another gamer matters only in Playing or Lobby, in a
        /// session that is neither Local nor SystemLink, and only if that controller belongs to a
        /// player in the game.
        /// </summary>
        private void OnSignedOut(object sender, SignedOutEventArgs e)
        {
            if (e.Gamer == mSignedInGamer)
            {
                mClearProfile = true;
            }
            else if (Game1.sInstance.GameState.GamerState == GamerState.Playing
                || Game1.sInstance.GameState.GamerState == GamerState.Lobby)
            {
                if ((Game1.sInstance.GameState.NetworkSession != null)
                    && Game1.sInstance.GameState.NetworkSession.SessionType != NetworkSessionType.Local 
                    && Game1.sInstance.GameState.NetworkSession.SessionType != NetworkSessionType.SystemLink)
                {
                    if (Game1.sInstance.GameState.FindPlayerByPlayerIndex(e.Gamer.PlayerIndex) != null)
                    {
                        Game1.sInstance.mScreenManager.ExitScreens(Game1.sInstance.GameState.mMainMenuScreen);
                        if (Game1.sInstance.GameState.GamerState != GamerState.Menu)
                        {
                            // Outside the menu the return to the menu is left to Update, through
                            // this flag.
                            mClearSecondary = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While a load or save is in progress, draws the save icon rotated about its centre at
        /// mHalfViewportSize.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            if (isSaving || isLoading)
            {
                Vector2 origin = new Vector2(mSaveTexture.Width / 2, mSaveTexture.Height / 2);
                // Uses only the milliseconds part of the total time, 0..999, so the icon turns
                // once per second. For example, 250 ms gives 0.25 of a turn, π/2 radians.
                float secondFraction = gameTime.TotalGameTime.Milliseconds / 1000f;
                float rotation = (float)(2 * Math.PI * (secondFraction % 1f));
                mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, false);
                mRenderer.DrawFixed(mSaveTexture, mRenderParams.mHalfViewportSize, null, Color.White, rotation, origin,
                    1, SpriteEffects.None, 1);
                mRenderer.EndDraw(Game1.sNullGameTime, false, false);
            }
        }
    }
}
