namespace PaperAeroplane.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Reflection;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;

    // Runs the game as Program joins it, under Xvfb, with a script that acts between its frames and moves
    // the real pointer with xdotool. A script yields the frames to wait, or a script of its own to run.
    static class Play
    {
        // A slow machine runs several updates between two reads of the input
        const int Hold = 4;

        // Disposing a game quits SDL, after which Mesa cannot make another GL context in this process:
        // each game stays open until the tests end
        static readonly List<Game1> games = new List<Game1>();

        /// <summary>
        /// SoundWrapper is looked up by name through reflection.
        /// </summary>
        static readonly Type soundWrapper = typeof(Game1).Assembly.GetType("PaperAeroplane.SoundWrapper");
        static readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        // Every sound played, as the instances SoundWrapper made
        static Dictionary<string, HashSet<object>> sounds;

        public static void Run(Func<Game1, IEnumerable> script)
        {
            // SoundWrapper keeps its sounds for the life of the process, as the phone did
            foreach (FieldInfo f in soundWrapper.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                ((IDictionary)f.GetValue(null)).Clear();
            }
            sounds = new Dictionary<string, HashSet<object>>();

            Game1 game = Start();
            Script steps = new Script(game, script(game));
            game.Components.Add(steps);
            // Run blocks until Exit. Script calls Exit once its steps are done.
            game.Run();
            // A game that exits on its own, as Back does, leaves Done false.
            if (!steps.Done)
            {
                throw new InvalidOperationException("the game ended before its script");
            }
        }

        public static Game1 Start()
        {
            Game1 game = Program.CreateGame();
            games.Add(game);
            return game;
        }

        public static T Get<T>(object o, string field)
        {
            // GetField gives null for a wrong name, so a misspelt field fails here with
            // NullReferenceException.
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        public static int Played(string sound)
        {
            // Counts distinct instances, so a sound replayed on the same instance counts once.
            return sounds.TryGetValue(sound, out HashSet<object> played) ? played.Count : 0;
        }

        public static IEnumerable Press(Game game, int x, int y)
        {
            Pointer(game, x, y, "mousedown");
            yield return Hold;
        }

        public static IEnumerable Release(Game game, int x, int y)
        {
            Pointer(game, x, y, "mouseup");
            yield return Hold;
        }

        public static IEnumerable Tap(Game game, int x, int y)
        {
            yield return Press(game, x, y);
            yield return Release(game, x, y);
        }

        public static IEnumerable DoubleTap(Game game, int x, int y)
        {
            yield return Tap(game, x, y);
            yield return Tap(game, x, y);
        }

        // Waits for the countdown to start the run, or the run to end
        public static IEnumerable Until(Game1 game, bool countdown)
        {
            while (Get<bool>(game, "Countdown") != countdown)
            {
                yield return 1;
            }
        }

        // Begins a run and waits for it to start
        public static IEnumerable Begin(Game1 game)
        {
            // The double tap is placed away from the arrow and the ad.
            yield return DoubleTap(game, 600, 300);
            yield return Until(game, false);
        }

        // The top score the game keeps, or null when there is none
        public static string TopScoreFile
        {
            get
            {
                if (!store.FileExists("topscore.txt"))
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile("topscore.txt", FileMode.Open)))
                {
                    return reader.ReadToEnd();
                }
            }
            set
            {
                store.DeleteFile("topscore.txt");
                if (value != null)
                {
                    using (StreamWriter writer = new StreamWriter(store.CreateFile("topscore.txt")))
                    {
                        writer.Write(value);
                    }
                }
            }
        }

        // SDL reads the X pointer again only after a motion or a warp
        static void Pointer(Game game, int x, int y, string button)
        {
            Rectangle bounds = game.Window.ClientBounds;
            // xdotool takes screen coordinates, so the window's position is added. SetPosition
            // takes window coordinates.
            Process.Start("xdotool", $"mousemove {bounds.X + x} {bounds.Y + y} {button} 1").WaitForExit();
            Mouse.SetPosition(x, y);
        }

        class Script : GameComponent
        {
            readonly Stack<IEnumerator> steps = new Stack<IEnumerator>();
            readonly IDictionary playing = (IDictionary)soundWrapper.GetField("soundEffectInstances", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            int wait;
            int frames;

            public bool Done { get; private set; }

            public Script(Game game, IEnumerable script)
                : base(game)
            {
                steps.Push(script.GetEnumerator());
            }

            public override void Update(GameTime gameTime)
            {
                // Sounds are sampled once a frame, so only an instance still held at this point is
                // counted.
                foreach (DictionaryEntry sound in playing)
                {
                    if (!sounds.ContainsKey((string)sound.Key))
                    {
                        sounds[(string)sound.Key] = new HashSet<object>();
                    }
                    sounds[(string)sound.Key].Add(sound.Value);
                }

                // A script that never finishes fails after 3000 frames instead of running forever.
                if (++frames > 3000)
                {
                    throw new TimeoutException("the script ran for 3000 frames");
                }
                // A yield of n resumes after n updates, so both 1 and 0 resume on the next frame.
                if (--wait > 0)
                {
                    return;
                }
                while (steps.Count > 0)
                {
                    if (!steps.Peek().MoveNext())
                    {
                        // When a nested script ends, its parent carries on in the same frame.
                        steps.Pop();
                    }
                    else if (steps.Peek().Current is IEnumerable script)
                    {
                        steps.Push(script.GetEnumerator());
                    }
                    else
                    {
                        // Any yielded value that is not a script must be an int, or this cast
                        // throws.
                        wait = (int)steps.Peek().Current;
                        return;
                    }
                }
                Done = true;
                Game.Exit();
            }
        }
    }
}
