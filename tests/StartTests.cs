using System.Linq;
using Xunit;

namespace GameProject1.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        // Jobs 1-3: the loading screen hands over to the title, Start signs the profile in and the main menu offers
        // the offline jobs, with System Link and LIVE disabled while the game is a trial.
        [Fact]
        public void PressStartLoadsTheProfileAndShowsTheMainMenu()
        {
            GameHost host = GameHost.Instance;
            // The profile is signed in as a trial player, which is the state this test expects.
            host.ToMainMenu();

            MenuEntries entries = host.Get(() => host.State.mMainMenuScreen.MenuEntryList[host.State.mMainMenuScreen.mPrimaryPlayerIndex]);
            Assert.Equal(new[] { "Campaign", "Offline Match", "Purchase Game", "XBox LIVE Match", "System Link Match", "Options", "Help", "Exit" },
                entries.Select(e => e.Text).ToArray());
            // Ids 4 and 3 are the System Link and LIVE entries. They stay listed but disabled
            // while the game is a trial.
            Assert.False(entries.GetEntryFromId(4).mEnabled);
            Assert.False(entries.GetEntryFromId(3).mEnabled);
        }
    }
}
