// Stand-in for Steam's client API (a store and sign-in service, not served as a package): it
// keeps the achievements set in this run and prints what it is told, so the game runs without Steam.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init()
        {
            Console.WriteLine("Steam stand-in: started");
            return true;
        }

        public static void RunCallbacks()
        {
        }

        public static void Shutdown()
        {
            Console.WriteLine("Steam stand-in: shut down");
        }
    }

    public static class SteamUserStats
    {
        static readonly HashSet<string> achievements = new HashSet<string>();

        public static bool SetAchievement(string name)
        {
            achievements.Add(name);
            return true;
        }

        public static bool StoreStats()
        {
            Console.WriteLine("Steam stand-in: achievements stored: " + string.Join(",", achievements));
            return true;
        }
    }
}
