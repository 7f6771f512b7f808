/*
 * Runs a side-scrolling phone game in which a plane must stay inside a wavy band that scrolls from
 * right to left across an 800 by 480 screen. Update builds the band by cubic interpolation between
 * random control points, steers the plane from touch input, scores survival time and calls
 * ResetGame on a crash. ResetGame records the top score in isolated storage and restarts a
 * five-second countdown. Draw renders stars, the band, the plane, text, the down arrow and an ad
 * image. The Countdown flag splits both Update and Draw into a waiting phase and a playing phase,
 * and LoadContent must load the plane texture before its ResetGame call measures it.
 */
namespace PaperAeroplane
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using Microsoft.Phone.Tasks;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Input.Touch;
    using SOMAWP7;

    /// <summary>
    /// This is the main type for your game.
    /// </summary>
    public class Game1 : Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        SomaAd somaAd;
        Texture2D textureSomaAd;
        Texture2D t2d_plane;
        Texture2D t2d_rainbow;
        Texture2D t2d_star1;
        Texture2D t2d_star2;
        Texture2D t2d_star3;
        Texture2D t2d_star4;
        SpriteFont font;
        Vector2 v2_plane_origin;
        Vector2 v2_plane_position;
        /// <summary>
        /// Vertical velocity in pixels per second, positive downward; gravity, holding and diving
        /// change it each frame and it is clamped to plus or minus 340.
        /// </summary>
        float f_plane_movement;
        /// <summary>
        /// Tilt in radians derived from the velocity each frame, added to the sprite's quarter-turn
        /// base rotation when drawn.
        /// </summary>
        float f_plane_rotation;
        List<SpacerPlacer> spacers;
        List<RainbowR> rainbows;
        /// <summary>
        /// True while waiting for the double tap and the five-second count; false while a run is in
        /// progress.
        /// </summary>
        bool Countdown;
        int CountDownTimer;
        /// <summary>
        /// Survival time of the current run in milliseconds; it is shown divided by 1000 as whole
        /// seconds.
        /// </summary>
        int Score;
        int TopScore;
        Texture2D t2d_down;
        /// <summary>
        /// Screen area of the down arrow, used both to draw it and to hit-test taps and presses.
        /// </summary>
        Rectangle r_down;
        /// <summary>
        /// Set by ResetGame when the run just ended beat the old top score; Draw uses it to colour
        /// the last score green.
        /// </summary>
        bool GotTopScore;
        /// <summary>
        /// Starts false so the first ResetGame, the one LoadContent makes at startup, stays silent.
        /// </summary>
        bool sndCrash = false;

        // The score of the last finished run
        int LastScore;

        // Interpolation stuff from old computer graphics
        List<float> GraphData = new List<float>();
        /// <summary>
        /// Four control points in the range plus or minus maxRange, kept as a sliding window;
        /// GraphData holds the interpolated band centre offsets in pixels from screen middle, one
        /// per scrolled column.
        /// </summary>
        float[] myInterpolateValues = new float[4];

        // Interpolate values graphing
        // y0 = f(x-1)
        // y1 = f(x)
        // y2 = f(x+1)
        // y3 = f(x+2)
        // mu = the function can give a blend value between y1 and y2
        private float CubicInterpolate(int y0, int y1, int y2, int y3, float mu)
        {
            int a0, a1, a2, a3;
            float mu2 = mu * mu;

            // Coefficients of a cubic that gives y1 at mu 0 and y2 at mu 1; for y0=0, y1=48,
            // y2=-24, y3=72 and mu 0.5 they are 144, -192, -24, 48 and the result is
            // 18-48-12+48=6.
            a0 = y3 - y2 - y0 + y1;
            a1 = y0 - y1 - a0;
            a2 = y2 - y0;
            a3 = y1;

            // The integer coefficients are promoted to float here, so only the mu terms carry
            // fractions.
            return (a0 * mu * mu2 + a1 * mu2 + a2 * mu + a3);
        }

        class SpacerPlacer
        {
            public Rectangle placement;
            public int Offset;

            public SpacerPlacer()
            {
                placement = new Rectangle(0, 0, 1, 480);
            }
        }

        class RainbowR
        {
            public Rectangle rect;

            public RainbowR()
            {
            }
        }

        // Star backgrounds!
        class Star
        {
            /// <summary>
            /// Star is a class, so stars1[i] yields a reference and UpdateStars can change v.X in
            /// place.
            /// </summary>
            public Vector2 v;

            public Star(int x, int y)
            {
                v = new Vector2(x, y);
            }
        }
        /// <summary>
        /// Four parallax layers of eight stars each; UpdateStars and Draw index them in parallel by
        /// stars1.Count, so the lists must stay the same length.
        /// </summary>
        List<Star> stars1 = new List<Star>();
        List<Star> stars2 = new List<Star>();
        List<Star> stars3 = new List<Star>();
        List<Star> stars4 = new List<Star>();
        Random spc_rand = new Random();

        // For storing the topscore
        IsolatedStorageFile myFile = IsolatedStorageFile.GetUserStoreForApplication();
        /// <summary>
        /// Holds the top score as the first line of text, overwritten whenever a run beats it.
        /// </summary>
        string sFile = "topscore.txt";

        // This is the somaAd position
        Vector2 somaAdPosition = new Vector2(320, 0);
        Vector2 somaAdSize = new Vector2(480, 80);
        /// <summary>
        /// Name of the ad image last loaded into textureSomaAd, so Update reloads only when the ad
        /// reports a new file.
        /// </summary>
        string currentAdImageFileName = "";

        // The area the ad is drawn in
        Rectangle somaAdRect = new Rectangle(320, 0, 480, 80);

        // Gather input from the Mouse and the touch panel.
        MouseState ms;

        // The difference between each wave as you go on. Makes it as hard as I can.
        int UpdateTick = 0;
        /// <summary>
        /// UpdateTick counts down the milliseconds left in the current curve span; UpdateTickNext
        /// is the span's length, shrinking by 15 ms each span to speed up the waves.
        /// </summary>
        int UpdateTickNext = 2000;

        // Helpful random numbers
        Random rand = new Random();

        // The randomness of the course
        float maxRange = 0.4f;

        // Speed of the course in pixels per frame
        int speed = 5;

        // height of the rainbow, in pixels
        int Height = 480;

        // The rectangle that you draw
        Rectangle DrawRect = new Rectangle(0, 0, 1, 480 - 240);

        // Positions for things like Score and instructions
        Vector2 countdownPos = new Vector2(800 / 2, 440 / 2);
        /// <summary>
        /// Score and top score share the top-left corner; only one of score or last score is drawn
        /// at a time.
        /// </summary>
        Vector2 scorePos = new Vector2(10, 10);
        Vector2 topScorePos = new Vector2(10, 50);
        Vector2 instructionsPos = new Vector2(160, 300);
        Vector2 rankingPos = new Vector2(320, 0);

        // Am I touching the screen?
        bool IsTouching;

        // Double taps to start, to speed up load times
        bool HasDoubleTapped;
        /// <summary>
        /// Compared with zero in Update to choose between two gesture loops that handle gestures
        /// the same way.
        /// </summary>
        int doubleTappedTime = 250;

        // Plays the new top score sound only once per run
        bool sndNewScore = false;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            // 333333 ticks is 33.3 ms, about 30 frames per second; the per-frame speeds of stars,
            // gravity and scrolling assume this rate.
            TargetElapsedTime = TimeSpan.FromTicks(333333);
            InactiveSleepTime = TimeSpan.FromSeconds(1);

            // Only tap to complete a touch and double tap for my countdown timer
            TouchPanel.EnabledGestures = GestureType.Tap | GestureType.DoubleTap;

            // Initialise the stars
            for (int i = 0; i < 8; i++)
            {
                // Random starting positions across the 800 by 480 landscape screen.
                stars1.Add(new Star(spc_rand.Next(800), spc_rand.Next(480)));
                stars2.Add(new Star(spc_rand.Next(800), spc_rand.Next(480)));
                stars3.Add(new Star(spc_rand.Next(800), spc_rand.Next(480)));
                stars4.Add(new Star(spc_rand.Next(800), spc_rand.Next(480)));
            }

            try
            {
                // A missing file is created empty, so TopScore keeps its default of 0.
                if (!myFile.FileExists(sFile))
                {
                    IsolatedStorageFileStream isoStream = myFile.CreateFile(sFile);
                    isoStream.Close();
                }
                else
                {
                    IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(sFile, FileMode.Open, myFile);
                    StreamReader sRead = new StreamReader(isoStream);
                    string myStr = sRead.ReadToEnd();
                    sRead.Close();

                    string[] split = new string[] { "\r\n" };

                    // Parse the first item into the top score
                    if (split.Length > 0)
                    {
                        // Splitting on newline leaves the trailing carriage return that WriteLine
                        // wrote, which the default integer style accepts as trailing white space;
                        // an empty file gives an empty string, fails to parse and falls back to 0.
                        if (!Int32.TryParse(myStr.Split('\n')[0], out TopScore))
                        {
                            TopScore = 0;
                        }
                    }
                }
            }
            catch { }
        }

        private void UpdateStars()
        {
            for (int i = 0; i < stars1.Count; i++)
            {
                // Each layer moves at its own per-frame speed, giving depth; a star passing x=0
                // re-enters at x=800 with a fresh random height.
                stars1[i].v.X -= 9f;
                stars2[i].v.X -= 8f;
                stars3[i].v.X -= 10f;
                stars4[i].v.X -= 11f;
                if (stars1[i].v.X < 0)
                {
                    stars1[i].v.Y = spc_rand.Next(480);
                    stars1[i].v.X = 800;
                }
                if (stars2[i].v.X < 0)
                {
                    stars2[i].v.Y = spc_rand.Next(480);
                    stars2[i].v.X = 800;
                }
                if (stars3[i].v.X < 0)
                {
                    stars3[i].v.Y = spc_rand.Next(480);
                    stars3[i].v.X = 800;
                }
                if (stars4[i].v.X < 0)
                {
                    stars4[i].v.Y = spc_rand.Next(480);
                    stars4[i].v.X = 800;
                }
            }
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                somaAd = new SomaAd();
                somaAd.Adspace = 0;
                somaAd.Pub = 0;
                somaAd.AdSpaceHeight = 80;
                somaAd.AdSpaceWidth = 480;

                // Ad size matches somaAdRect, 480 by 80; any failure is swallowed so the game
                // starts without a downloaded ad.
                somaAd.GetAd();
            }
            catch { }

            base.Initialize();
        }

        private void ResetGame()
        {
            // A score of 0 means no run has finished yet, as on the startup call, so the last and
            // top scores stay as they are.
            if (Score != 0)
            {
                LastScore = Score;
                GotTopScore = false;

                if (Score > TopScore)
                {
                    TopScore = Score;
                    GotTopScore = true;

                    try
                    {
                        string data = TopScore.ToString();

                        // FileMode.Create truncates the file, so it holds only the newest top
                        // score, which the constructor reads back from the first line.
                        IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(sFile, FileMode.Create, myFile);
                        StreamWriter sWrite = new StreamWriter(isoStream);
                        sWrite.WriteLine(data);
                        sWrite.Close();
                    }
                    catch { }
                }
            }
            Score = 0;

            // Reset the plane position and more
            v2_plane_origin = new Vector2(t2d_plane.Width / 2, t2d_plane.Height / 2);
            // x=176 is the column where the band sample GraphData[Count-624] is drawn, because
            // 800-624=176, so collision uses the band directly under the plane.
            v2_plane_position = new Vector2(176, 480 / 2);
            f_plane_movement = 0;
            f_plane_rotation = 0;
            spacers = new List<SpacerPlacer>();
            rainbows = new List<RainbowR>();
            Countdown = true;
            CountDownTimer = 5000;

            myInterpolateValues[0] = 0;
            myInterpolateValues[1] = 0;
            myInterpolateValues[2] = 0;
            myInterpolateValues[3] = 0;

            // With GraphData emptied, the collision test waits until more than 624 samples exist;
            // at 5 per frame that is 125 frames, about 4 seconds at 30 frames per second.
            GraphData.Clear();

            // Reset difficulty
            UpdateTick = 0;
            // The difficulty values go back to their starting points; DrawRect.Height takes the
            // new Height at the first span change of the next run.
            UpdateTickNext = 2000;
            maxRange = 0.4f;
            speed = 5;
            Height = 480;

            HasDoubleTapped = false;
            doubleTappedTime = 250;

            sndNewScore = false;

            // The first call only arms the flag; every later reset plays the crash sound.
            if (!sndCrash)
            {
                sndCrash = !sndCrash;
            }
            else
            {
                SoundWrapper.Play("crash");
            }
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            t2d_plane = this.Content.Load<Texture2D>("plane");
            t2d_rainbow = this.Content.Load<Texture2D>("rainbow");
            font = this.Content.Load<SpriteFont>("gamefont");
            t2d_star1 = this.Content.Load<Texture2D>("star1");
            t2d_star2 = this.Content.Load<Texture2D>("star2");
            t2d_star3 = this.Content.Load<Texture2D>("star3");
            t2d_star4 = this.Content.Load<Texture2D>("star4");
            t2d_down = this.Content.Load<Texture2D>("down");
			r_down = new Rectangle(16, 336, 128, 128);
            textureSomaAd = this.Content.Load<Texture2D>("sampleAd");

            SoundWrapper.Load(Content);

            // Reset the game
            ResetGame();
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            // On the phone the mouse state follows the primary touch, which gives the
            // press-and-hold input used below.
            ms = Mouse.GetState();

            // Graph
            if (!Countdown)
            {
                for (int i = 0; i < speed; i++)
                {
                    // Every sample added in one frame uses the same mu, so each frame scrolls the
                    // band by speed columns at one height; control points are scaled by 240,
                    // giving offsets up to 96 px at maxRange 0.4. mu rises toward 1 as UpdateTick
                    // counts down, e.g. span 2000 with 500 ms left gives 0.75.
                    GraphData.Add(CubicInterpolate((int)(myInterpolateValues[0] * 240.0f),
                                                    (int)(myInterpolateValues[1] * 240.0f),
                                                    (int)(myInterpolateValues[2] * 240.0f),
                                                    (int)(myInterpolateValues[3] * 240.0f),
                                                    (UpdateTickNext - UpdateTick) / (float)UpdateTickNext));
                }

                // When a span runs out, a new, shorter span begins and a new control point is
                // pushed, so each wave is quicker, narrower and a little flatter than the last.
                if (UpdateTick <= 0)
                {
                    UpdateTick += UpdateTickNext;

                    if (UpdateTickNext > 325)
                    {
                        // From 2000 in steps of 15 this stops at 320 ms after 112 spans.
                        UpdateTickNext -= 15;
                    }

                    if (Height > 160)
                    {
                        // From 480 in steps of 6 this stops at 156 px after 54 spans.
                        Height -= 6;
                        DrawRect.Height = Height;
                    }

                    if (maxRange > 0.35f)
                    {
                        // This stops just below 0.35 after 9 steps, about 0.346.
                        maxRange -= 0.006f;
                    }

                    // num is -1000 to 999, so f is -1 to 0.999 before clamping; e.g. -731 gives
                    // -0.731, clamped to -0.4, later scaled to -96 px.
                    int num = rand.Next(-1000, 1000);
                    float f = (num / 1000.0f);
                    f = MathHelper.Clamp(f, -maxRange, maxRange);
                    // Shifting the window makes the old y2 the new y1, and the curve gives y2 at
                    // mu 1 and y1 at mu 0, so the band continues from the height where the
                    // previous span ended.
                    myInterpolateValues[0] = myInterpolateValues[1];
                    myInterpolateValues[1] = myInterpolateValues[2];
                    myInterpolateValues[2] = myInterpolateValues[3];
                    myInterpolateValues[3] = f;
                }
                else
                {
                    // ElapsedGameTime.Milliseconds is about 33 per frame at the target rate.
                    UpdateTick -= gameTime.ElapsedGameTime.Milliseconds;
                }
            }

            // Update the stars
            UpdateStars();

            // Updates for the TAP START part
            if (Countdown)
            {
                if (HasDoubleTapped)
                {
                    // The five-second count runs only after a double tap.
                    CountDownTimer -= gameTime.ElapsedGameTime.Milliseconds;
                    if (CountDownTimer <= 0)
                    {
                        Countdown = false;
                        // Gestures queued during the countdown are discarded so they do not count
                        // as dive taps on the first frame of play.
                        while (TouchPanel.IsGestureAvailable)
                        {
                            TouchPanel.ReadGesture();
                        }
                    }
                }
                else
                {
                    if (doubleTappedTime <= 0)
                    {
                        while (TouchPanel.IsGestureAvailable)
                        {
                            // A double tap starts the countdown; a tap inside the ad area opens
                            // the ad's link in the browser, and a bad link or failed launch is
                            // ignored.
                            GestureSample gs = TouchPanel.ReadGesture();
                            if (gs.GestureType == GestureType.DoubleTap)
                            {
                                HasDoubleTapped = true;
                            }
                            if (gs.GestureType == GestureType.Tap)
                            {
                                Vector2 v2 = gs.Position;
                                if (v2.X >= somaAdPosition.X && v2.X < somaAdPosition.X + somaAdSize.X &&
                                    v2.Y >= somaAdPosition.Y && v2.Y < somaAdPosition.Y + somaAdSize.Y)
                                {
                                    try
                                    {
                                        WebBrowserTask wbt = new WebBrowserTask();
                                        wbt.Uri = new Uri(somaAd.Uri);
                                        wbt.Show();
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    else
                    {
                        while (TouchPanel.IsGestureAvailable)
                        {
                            // Same gesture handling as the loop above.
                            GestureSample gs = TouchPanel.ReadGesture();
                            if (gs.GestureType == GestureType.DoubleTap)
                            {
                                HasDoubleTapped = true;
                            }
                            if (gs.GestureType == GestureType.Tap)
                            {
                                Vector2 v2 = gs.Position;
                                if (v2.X >= somaAdPosition.X && v2.X < somaAdPosition.X + somaAdSize.X &&
                                    v2.Y >= somaAdPosition.Y && v2.Y < somaAdPosition.Y + somaAdSize.Y)
                                {
                                    try
                                    {
                                        WebBrowserTask wbt = new WebBrowserTask();
                                        wbt.Uri = new Uri(somaAd.Uri);
                                        wbt.Show();
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Add score
                Score += gameTime.ElapsedGameTime.Milliseconds;

                // Play new score sound
                if (Score > TopScore && !sndNewScore)
                {
                    SoundWrapper.Play("hiscore");
                    sndNewScore = !sndNewScore;
                }

                // Gravity: 6 px per second added to the downward velocity every frame.
                f_plane_movement += 6.0f;

                bool isDown = false;
                if (TouchPanel.IsGestureAvailable)
                {
                    while (TouchPanel.IsGestureAvailable)
                    {
                        // Every queued gesture is read this frame; any tap inside the down arrow
                        // makes this frame a dive, and taps inside the ad area open its link.
                        GestureSample gs = TouchPanel.ReadGesture();
                        // If we are tapping and it is on the down arrow, we are moving down
                        if (gs.GestureType == GestureType.Tap)
                        {
                            if (r_down.Contains(new Point((int)gs.Position.X,
                                                          (int)gs.Position.Y)))
                            {
                                isDown = true;
                            }
                        }
                        if (gs.GestureType == GestureType.Tap)
                        {
                            Vector2 v2 = gs.Position;
                            if (v2.X >= somaAdPosition.X && v2.X < somaAdPosition.X + somaAdSize.X &&
                                v2.Y >= somaAdPosition.Y && v2.Y < somaAdPosition.Y + somaAdSize.Y)
                            {
                                try
                                {
                                    WebBrowserTask wbt = new WebBrowserTask();
                                    wbt.Uri = new Uri(somaAd.Uri);
                                    wbt.Show();
                                }
                                catch { }
                            }
                        }
                    }
                }

                // A press outside the arrow and the ad area means holding to climb; a press on the
                // arrow leaves IsTouching as it was, a press on the ad opens it only once its
                // image is loaded, and releasing clears IsTouching.
                if (ms.LeftButton == ButtonState.Pressed)
                {
                    // If we aren't pressing the buttons, we are touching (dragging the screen)
                    if (!r_down.Contains(new Point(ms.X,
                                                  ms.Y)))
                    {
                        // handle ad press
                        if (somaAdRect.Contains(new Point(ms.X,
                                                  ms.Y)))
                        {
                            if (somaAd.ImageOK == true)
                            {
                                try
                                {
                                    WebBrowserTask wbt = new WebBrowserTask();
                                    wbt.Uri = new Uri(somaAd.Uri);
                                    wbt.Show();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            IsTouching = true;
                        }
                    }
                }
                else
                {
                    IsTouching = false;
                }

                if (isDown)
                {
                    // Each dive tap adds 80 px per second once; a dive takes priority over holding
                    // in the same frame.
                    f_plane_movement += 80.0f;
                }
                else
                {
                    if (IsTouching)
                    {
                        // Holding subtracts 18 per frame, a net climb of 12 after gravity.
                        f_plane_movement -= 18.0f;
                    }
                }

                f_plane_movement = MathHelper.Clamp(f_plane_movement, -340.0f, 340.0f);

                // At the 340 clamp the tilt is 0.68 radians.
                f_plane_rotation = 0.002f * f_plane_movement;
                // Velocity is in pixels per second, so 340 over a 33 ms frame moves about 11.2 px.
                v2_plane_position.Y += f_plane_movement * gameTime.ElapsedGameTime.Milliseconds / 1000.0f;

                // Play warning
                if (v2_plane_position.Y < 96.0f)
                {
                    // Warns within 96 px of the top or bottom edge; SoundWrapper ignores a name
                    // while it is already playing, so calling this every frame does not stack
                    // sounds.
                    SoundWrapper.Play("danger");
                }
                else if (v2_plane_position.Y > 384.0f)
                {
                    SoundWrapper.Play("danger");
                }

                // Reset the plane if we hit the floor or the ceiling
                if ((v2_plane_position.Y < 0) || (v2_plane_position.Y > 480))
                {
                    // Leaving the 0 to 480 range ends the run.
                    ResetGame();
                }

                // Reset the plane if we hit the rainbow
                if (GraphData.Count > 624)
                {
                    // The plane's X is fixed at 176, the column where this sample is drawn, so
                    // dist is the vertical gap from the band centre. With Height 480 the warning
                    // starts past 144 px and the crash past 240; at the minimum 156 they are about
                    // 46.8 and 78.
                    Vector2 graphVec = new Vector2(176, GraphData[GraphData.Count - 624] + 480 / 2);
                    double dist = Vector2.Distance(graphVec, v2_plane_position);

                    if (dist > (Height * 0.6f) / 2.0f)
                    {
                        SoundWrapper.Play("danger");
                    }

                    if (dist > Height / 2)
                    {
                        ResetGame();
                    }
                }
            }

            // retrieve the SomaAdImage from Isolated Storage after the ImageOK flag is set in a different thread
            try
            {
                if (somaAd.Status == "success"
                && somaAd.AdImageFileName != null
                && somaAd.ImageOK == true)
                {
                    try
                    {
                        // Comparing file names makes each downloaded ad image load into a texture
                        // once, not every frame.
                        if (currentAdImageFileName != somaAd.AdImageFileName)
                        {
                            currentAdImageFileName = somaAd.AdImageFileName;

                            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                            IsolatedStorageFileStream fileStream =
                                   new IsolatedStorageFileStream(somaAd.AdImageFileName, System.IO.FileMode.Open,
                                                                 isoStore);
                            this.textureSomaAd = Texture2D.FromStream(graphics.GraphicsDevice, fileStream);
                            fileStream.Close();
                            fileStream.Dispose();
                            isoStore.Dispose();
                        }
                    }
                    catch (IsolatedStorageException exception)
                    {
                        string str = exception.Message; // stop the "exception not used" compiler warning
                    }
                }
            }
            catch { }

            // Frees stopped sound instances so the same sounds can play again.
            SoundWrapper.Update();

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Clear screen
            GraphicsDevice.Clear(Color.Black);

            // Draw stars
            spriteBatch.Begin();

            // Stars
            for (int i = 0; i < stars1.Count; i++)
            {
                spriteBatch.Draw(t2d_star1, stars1[i].v, Color.White);
                spriteBatch.Draw(t2d_star2, stars2[i].v, Color.White);
                spriteBatch.Draw(t2d_star3, stars3[i].v, Color.White);
                spriteBatch.Draw(t2d_star4, stars4[i].v, Color.White);
            }

            // Draw Graph
            for (int i = GraphData.Count - 1; i > GraphData.Count - 800 && i > 0; i--)
            {
                // The newest sample is drawn at x=799 and older ones further left; with 1000
                // samples, i runs from 999 down to 201 and X from 799 down to 1.
                DrawRect.X = 800 - (GraphData.Count - i);
                // Offsetting by 240 minus half of Height centres the band on sample+240, the same
                // centre the collision test uses.
                DrawRect.Y = (int)GraphData[i] + (480 / 2 - Height / 2);
                spriteBatch.Draw(t2d_rainbow, DrawRect, Color.White);
            }

            // Draw aeroplane
            spriteBatch.Draw(t2d_plane, v2_plane_position, null, Color.White, f_plane_rotation + MathHelper.PiOver2, v2_plane_origin, 1.0f, SpriteEffects.None, 0.0f);

            // Teach the user to play
            if (Countdown)
            {
                if (!HasDoubleTapped)
                {
                    spriteBatch.DrawString(font, "Double Tap to start", countdownPos, Color.Red);
                }
                else
                {
                    // Adding 499 rounds to the nearest second: 4600 ms shows 5, 4400 shows 4, and
                    // 0 appears only below 501 ms.
                    spriteBatch.DrawString(font, ((CountDownTimer + 499) / 1000).ToString(), countdownPos, Color.Red);
                }

                // Display top score
                spriteBatch.DrawString(font, "Top Score: " + (TopScore / 1000).ToString(), topScorePos, Color.Red);
                spriteBatch.DrawString(font, "Survive by travelling on the \"rainbow\".\nHold to go up.\nTap the DOWN ARROW to dive.", instructionsPos, Color.Red);

                // Green marks a new top score; all scores are kept in milliseconds and shown as
                // whole seconds.
                if (GotTopScore)
                {
                    // Check your score
                    spriteBatch.DrawString(font, "Last Score: " + (LastScore / 1000).ToString(), scorePos, Color.LimeGreen);
                }
                else
                {
                    // Check your score
                    spriteBatch.DrawString(font, "Last Score: " + (LastScore / 1000).ToString(), scorePos, Color.White);
                }
            }
            else
            {
                // Check your score
                spriteBatch.DrawString(font, "Score: " + (Score / 1000).ToString(), scorePos, Color.White);
            }

            // Draw DOWN ARROW
            spriteBatch.Draw(t2d_down, r_down, Color.White);

            // Draw somaAd
            if (somaAd.ImageOK == true)
            {
                // textureSomaAd is the bundled sample image until Update replaces it with the
                // downloaded ad.
                spriteBatch.Draw(textureSomaAd,
                                somaAdRect,
                                Color.White);
            }

            spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
