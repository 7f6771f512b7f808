/*
 * Each test drives the real game through Play.Run with a local iterator that yields frame counts
 * or input scripts and, between frames, reads the game's private fields by reflection to check
 * what it did. Most tests first set or delete the stored top score, because the game reads it at
 * start. Tests run one at a time because they share process-wide state: the top score file in the
 * isolated store, SoundWrapper's static dictionaries, the X pointer, Console.Out and environment
 * variables.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PaperAeroplane.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Xunit;
    using static Play;

    // One test for each thing the game does, then the rules they rest on
    public class GameTests
    {
        [Fact]
        public void StartShowsTheTitleScreenWithTheStoredTopScore()
        {
            // The game parses this text at start; the trailing line end matches what the game
            // writes, as the top score test shows.
            TopScoreFile = "42000\n";
            Run(game => Title(game));

            IEnumerable Title(Game1 game)
            {
                // A star's x is read before and after 10 frames, so a change shows the title
                // screen is animating rather than frozen.
                object star = Get<IList>(game, "stars1")[0];
                float x = Get<Vector2>(star, "v").X;
                yield return 10;
                Assert.NotEqual(x, Get<Vector2>(star, "v").X);
                // The client area is 800 by 480, the space in which every tap position below is
                // given.
                Assert.Equal(new Point(800, 480), game.Window.ClientBounds.Size);
                Assert.True(Get<bool>(game, "Countdown"));
                Assert.False(Get<bool>(game, "HasDoubleTapped"));
                Assert.Equal(42000, Get<int>(game, "TopScore"));
                Assert.Equal(0, Get<int>(game, "LastScore"));
            }
        }

        [Fact]
        public void DoubleTapCountsDownThenStartsTheRun()
        {
            // Null deletes the file, so the game starts with no stored score.
            TopScoreFile = null;
            Run(game => Countdown(game));

            IEnumerable Countdown(Game1 game)
            {
                // One tap is not enough
                yield return Tap(game, 600, 300);
                // Twenty frames after a single tap, the game must still not report a double tap.
                yield return 20;
                Assert.False(Get<bool>(game, "HasDoubleTapped"));

                yield return DoubleTap(game, 600, 300);
                Assert.True(Get<bool>(game, "HasDoubleTapped"));
                // Even 140 frames after the double tap the countdown is still running and no
                // course has been made, so the run must not start at once.
                yield return 140;
                Assert.True(Get<bool>(game, "Countdown"));
                Assert.Empty(Get<List<float>>(game, "GraphData"));

                yield return Until(game, false);
                yield return 10;
                // Ten frames into the run the score already lies between 300 and 400 and exactly
                // 50 course values exist; the wide score range absorbs timing jitter.
                Assert.InRange(Get<int>(game, "Score"), 300, 400);
                Assert.Equal(50, Get<List<float>>(game, "GraphData").Count);
            }
        }

        [Fact]
        public void HoldingClimbsReleasingFallsAndTheArrowDives()
        {
            TopScoreFile = null;
            Run(game => Fly(game));

            IEnumerable Fly(Game1 game)
            {
                yield return Begin(game);
                yield return Press(game, 600, 300);
                yield return 6;
                // Press holds for Hold frames, then 6 more; y below 240, the middle of the 480
                // high window, means the plane rose, and a negative rotation means its nose turned
                // up.
                Assert.True(Get<Vector2>(game, "v2_plane_position").Y < 240);
                Assert.True(Get<float>(game, "f_plane_rotation") < 0);

                yield return Release(game, 600, 300);
                yield return 25;
                Assert.True(Get<float>(game, "f_plane_rotation") > 0);

                // Falling adds 6 a frame; the arrow adds 80 once, and holding it does not climb
                float movement = Get<float>(game, "f_plane_movement");
                yield return Tap(game, 80, 400);
                // Tap waits Hold frames pressed and Hold released, 8 frames of falling at 6 each:
                // 80 + 48 = 128, and the upper bound of 134 allows one extra frame.
                Assert.InRange(Get<float>(game, "f_plane_movement") - movement, 80 + 6 * 8, 80 + 6 * 9);
            }
        }

        [Fact]
        public void TheCourseNarrowsAndSpeedsUpUntilThePlaneLeavesIt()
        {
            TopScoreFile = null;
            Run(game => Course(game));

            IEnumerable Course(Game1 game)
            {
                yield return Begin(game);

                // Follow the rainbow for eight seconds
                bool holding = false;
                // Each pass waits at least 4 frames, since Press and Release each wait Hold, so 60
                // passes last at least 240 frames.
                for (int i = 0; i < 60; i++)
                {
                    List<float> course = Get<List<float>>(game, "GraphData");
                    // The value 624 entries back is taken as the course under the plane, offset by
                    // 240; until that many exist, the middle height 240 is the target.
                    float target = course.Count > 624 ? course[course.Count - 624] + 240 : 240;
                    // The plane climbs when its position, projected ahead by 0.3 of its movement,
                    // lies below the target: y 250 with movement 20 gives 256 > 240, so press.
                    bool climb = Get<Vector2>(game, "v2_plane_position").Y + Get<float>(game, "f_plane_movement") * 0.3f > target;
                    // The button changes only when the decision flips; otherwise the script just
                    // waits 4 frames.
                    yield return climb == holding ? 4 : climb ? Press(game, 600, 300) : Release(game, 600, 300);
                    holding = climb;
                }
                Assert.False(Get<bool>(game, "Countdown"));
                // Height has narrowed from its starting 480 into 450 to 462, and UpdateTickNext
                // has reached 1925 to 1955.
                Assert.InRange(Get<int>(game, "Height"), 450, 462);
                Assert.InRange(Get<int>(game, "UpdateTickNext"), 1925, 1955);

                // Let go: the plane leaves the course and the run ends
                yield return Release(game, 600, 300);
                yield return Until(game, true);
                // After the crash the title screen keeps the run's score as LastScore, while Score
                // and Height go back to their starting values.
                Assert.True(Get<int>(game, "LastScore") >= 8000);
                Assert.Equal(0, Get<int>(game, "Score"));
                Assert.Equal(480, Get<int>(game, "Height"));
            }
        }

        [Fact]
        public void ANewTopScoreIsShownAndStoredForTheNextStart()
        {
            // A stored score of 1 lets any scoring run beat it.
            TopScoreFile = "1\n";
            int last = 0;
            Run(game => Crash(game, () =>
            {
                last = Get<int>(game, "LastScore");
                Assert.True(Get<bool>(game, "GotTopScore"));
                Assert.Equal(last, Get<int>(game, "TopScore"));
            }));

            // The file now holds the new score and a line end, and a fresh game from Start reads
            // it back as its top score.
            Assert.Equal(last + Environment.NewLine, TopScoreFile);
            Assert.Equal(last, Get<int>(Start(), "TopScore"));
        }

        [Fact]
        public void ALowerScoreLeavesTheTopScore()
        {
            // The run's score must stay below this, so the file must be left unchanged.
            TopScoreFile = "999999\n";
            Run(game => Crash(game, () =>
            {
                Assert.InRange(Get<int>(game, "LastScore"), 1, 999998);
                Assert.False(Get<bool>(game, "GotTopScore"));
                Assert.Equal(999999, Get<int>(game, "TopScore"));
            }));
            Assert.Equal("999999\n", TopScoreFile);
        }

        [Fact]
        public void SoundsPlayForTheTopScoreTheDangerAndTheCrash()
        {
            TopScoreFile = null;
            Run(game => Crash(game, () =>
            {
                // Played counts distinct sound instances seen across frames, so the top score and
                // crash sounds must each have started exactly once.
                Assert.Equal(1, Played("hiscore"));
                Assert.True(Played("danger") > 0);
                Assert.Equal(1, Played("crash"));
            }));
        }

        // Begins a run, lets the plane fall to the floor and checks the title screen
        static IEnumerable Crash(Game1 game, Action check)
        {
            yield return 10;
            // No crash sound may play on the title screen, so the single crash counted later comes
            // from the run.
            Assert.Equal(0, Played("crash"));
            yield return Begin(game);
            yield return Until(game, true);
            check();
        }

        [Fact]
        public void TappingTheAdOpensItsAddress()
        {
            // WebBrowserTask.Show writes its Uri to the console, so the output is the opened
            // address plus a line end.
            string opened = "http://ads.example/paper" + Environment.NewLine;
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Environment.SetEnvironmentVariable("SOMA_AD_IMAGE", Path.Combine(AppContext.BaseDirectory, "ad.png"));
            Environment.SetEnvironmentVariable("SOMA_AD_URI", "http://ads.example/paper");
            Console.SetOut(output);
            try
            {
                Run(game => Ad(game));
            }
            finally
            {
                // Console and environment are restored even on failure, since later tests share
                // them.
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("SOMA_AD_IMAGE", null);
                Environment.SetEnvironmentVariable("SOMA_AD_URI", null);
            }

            IEnumerable Ad(Game1 game)
            {
                yield return 2;
                // After two frames the ad texture must differ from the bundled sampleAd, showing
                // the image named by SOMA_AD_IMAGE was loaded.
                Assert.NotSame(game.Content.Load<Texture2D>("sampleAd"), Get<Texture2D>(game, "textureSomaAd"));

                // The right part of the drawn ad opens it; the top left, where no ad is, does not, nor during a run
                yield return Tap(game, 790, 70);
                Assert.Equal(opened, output.ToString());
                yield return Tap(game, 100, 40);
                yield return 10;
                Assert.Equal(opened, output.ToString());
                yield return Begin(game);
                yield return Tap(game, 100, 40);
                Assert.Equal(opened, output.ToString());
            }
        }

        [Fact]
        public void TheBackButtonExitsTheGame()
        {
            int pad = -1;
            try
            {
                // Back exits the game before the script ends, so Run throws this exception, which
                // is how the test passes.
                Assert.Throws<InvalidOperationException>(() => Run(game => Back()));
            }
            finally
            {
                Sdl.SDL_JoystickDetachVirtual(pad);
            }

            IEnumerable Back()
            {
                // A gamepad with the standard buttons, Back the fifth
                pad = Sdl.SDL_JoystickAttachVirtual(1, 6, 21, 0);
                IntPtr joystick = Sdl.SDL_JoystickOpen(pad);
                yield return 4;
                // Button 4 is the fifth, Back; setting it to 1 presses it, and the game should
                // exit within the 30 frames that follow.
                Sdl.SDL_JoystickSetVirtualButton(joystick, 4, 1);
                yield return 30;
            }
        }

        // The course must join up: each stretch runs from one value to the next
        [Fact]
        public void TheCourseRunsThroughEachValueInTurn()
        {
            MethodInfo cubic = typeof(Game1).GetMethod("CubicInterpolate", BindingFlags.Instance | BindingFlags.NonPublic);
            Game1 game = Start();
            // The fifth argument is the position along the stretch: at 0 the result is the second
            // value, -96, and at 1 the third, 80.
            Assert.Equal(-96f, cubic.Invoke(game, new object[] { 50, -96, 80, 0, 0f }));
            Assert.Equal(80f, cubic.Invoke(game, new object[] { 50, -96, 80, 0, 1f }));
        }
    }

    // The phone's Back key: a virtual gamepad in the SDL that MonoGame loaded
    static class Sdl
    {
        /// <summary>
        /// Each call binds by name to the SDL 2 shared library that MonoGame loaded in this
        /// process.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")]
        public static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);

        [DllImport("libSDL2-2.0.so.0")]
        public static extern int SDL_JoystickDetachVirtual(int index);

        [DllImport("libSDL2-2.0.so.0")]
        public static extern IntPtr SDL_JoystickOpen(int index);

        [DllImport("libSDL2-2.0.so.0")]
        public static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    }
}
