using System;

namespace PelnoLix
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Disposing the game after Run returns triggers UnloadContent, which releases BASS.
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
