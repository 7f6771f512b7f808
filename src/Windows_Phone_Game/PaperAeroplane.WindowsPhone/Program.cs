namespace PaperAeroplane
{
    public static class Program
    {
        // The game as the phone started it, with the mouse as its touch screen
        public static Game1 CreateGame()
        {
            Game1 game = new Game1();
            // Play.Start builds every test game here, so tests get this touch screen too.
            game.Components.Add(new TouchScreen(game));
            return game;
        }

        static void Main()
        {
            using (Game1 game = CreateGame())
            {
                game.Run();
            }
        }
    }
}
