/*
 * Starts Steam on construction and keeps whether it came up; Update, Shutdown and
 * SetAchievementByID do nothing without it. Each achievement is set by its AchievementType name
 * and stored at once.
 */
using Steamworks;

namespace AmazingPrincessSarah
{
    /// <summary>
    /// Talks to the Steam client: achievements are set by their AchievementType names.
    /// </summary>
    public class SteamWrapper
    {
        bool isSteamRunning;

        public SteamWrapper()
        {
            isSteamRunning = SteamAPI.Init();
        }

        public void Update()
        {
            if (isSteamRunning)
                SteamAPI.RunCallbacks();
        }

        public void Shutdown()
        {
            if (isSteamRunning)
                SteamAPI.Shutdown();
            // Cleared so that later calls, a second Shutdown among them, skip Steam.
            isSteamRunning = false;
        }

        public void SetAchievementByID(int id)
        {
            if (!isSteamRunning)
                return;
            SteamUserStats.SetAchievement(((AchievementType)id).ToString());
            SteamUserStats.StoreStats();
        }
    }
}
