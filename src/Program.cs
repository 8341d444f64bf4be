/*
 * Builds the game, runs its loop until it quits, then disposes it.
 */
namespace AmazingPrincessSarah
{
    static class Program
    {
        static void Main()
        {
            using (MainPRG game = new MainPRG())
                game.Run();
        }
    }
}
