using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Un4seen.Bass;
using Xunit;

namespace PelnoLix.Tests
{
    public class GameTests
    {
        /// <summary>Game1 as Program.Main runs it, stepping without the fixed 60 Hz wait.</summary>
        class Probe : Game1
        {
            /// <summary>
            /// Counted after base.Update, so the draw callback sees how many updates have fully
            /// finished.
            /// </summary>
            public int Updates;
            public Func<Probe, bool> OnDraw;

            public Probe() { IsFixedTimeStep = false; }

            protected override void Update(GameTime gameTime)
            {
                base.Update(gameTime);
                Updates++;
            }

            protected override void Draw(GameTime gameTime)
            {
                base.Draw(gameTime);
                // Exit ends the loop after this frame, so the callback's last capture is the state
                // the assertions see.
                if (!OnDraw(this))
                    Exit();
            }

            /// <summary>
            /// GetField returns null for an unknown name, so a renamed Game1 field fails here with
            /// a NullReferenceException.
            /// </summary>
            public T Field<T>(string name) =>
                (T)typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);

            public int Stream => Field<int>("intSongStream");

            public Color[] Grab()
            {
                // Sized for an 800 by 600 back buffer; Reach and Region use the same row width.
                var screen = new Color[800 * 600];
                GraphicsDevice.GetBackBufferData(screen);
                return screen;
            }

            /// <summary>
            /// Reads the X of each entry's public pos field through reflection, in list order, so
            /// successive calls can be paired by index.
            /// </summary>
            public float[] CubesX() =>
                Field<IList>("cubes").Cast<object>().Select(c => ((Vector2)c.GetType().GetField("pos").GetValue(c)).X).ToArray();
        }

        // MonoGame on Linux can't start a second game in one process, so each test runs in its own:
        // the test calls this assembly again with its name, and Main runs the body there.
        static bool child;

        /// <summary>
        /// Child entry point: args[0] names the test method. Its failures arrive wrapped in
        /// TargetInvocationException, so the inner exception goes to stderr for the parent's
        /// message.
        /// </summary>
        public static int Main(string[] args)
        {
            child = true;
            try
            {
                typeof(GameTests).GetMethod(args[0]).Invoke(new GameTests(), null);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling test's name, which the child's Main looks up
        /// again.
        /// </summary>
        static void InOwnProcess(Action body, [CallerMemberName] string name = null)
        {
            if (child)
            {
                body();
                return;
            }
            var start = new ProcessStartInfo("dotnet", new[] { typeof(GameTests).Assembly.Location, name }) { RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Stderr is read to the end before waiting, so a full pipe can't block the child
                // from exiting.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
        }

        static Probe Run(bool withSong, Func<Probe, bool> onDraw)
        {
            // A fresh directory per run keeps one test's song file from leaking into another.
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Content"));
            if (withSong)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "tone.mp3"), Path.Combine(dir, "Content", "Random - Hux flux deluxe.mp3"));
            // The game resolves Content relative to the working directory, so the song or its
            // absence is seen here.
            Directory.SetCurrentDirectory(dir);
            using (var game = new Probe { OnDraw = onDraw })
            {
                game.Run();
                // The game is returned after disposal; tests only read its fields and stream
                // handle.
                return game;
            }
        }

        /// <summary>How many pixels from (x, y) in steps of (dx, dy) stay lit.</summary>
        static int Reach(Color[] s, int x, int y, int dx, int dy, Func<Color, bool> lit)
        {
            int n = 0;
            // Stops at the right or bottom edge. For example, Reach(s, 0, 597, 1, 0, Lit) is the
            // progress bar's width along row 597.
            while (x + n * dx < 800 && y + n * dy < 600 && lit(s[(y + n * dy) * 800 + x + n * dx]))
                n++;
            return n;
        }

        /// <summary>
        /// Red plus green over 40, so a dark or purely blue pixel does not count as lit.
        /// </summary>
        static bool Lit(Color c) => c.R + c.G > 40;
        static bool Cyan(Color c) => c.B > 200 && c.G > 200 && c.R < 100;

        static IEnumerable<Color> Region(Color[] s, int x, int y, int width, int height) =>
            Enumerable.Range(y, height).SelectMany(row => s.Skip(row * 800 + x).Take(width));

        [Fact]
        public void StartShowsTheWindowAndWaitsFiveSeconds() => InOwnProcess(() =>
        {
            Color[] s = null;
            long position = -2;
            string title = null;
            Run(true, p =>
            {
                // Waits through 299 updates before capturing anything.
                if (p.Updates < 299) return true;
                title = p.Window.Title;
                s = p.Grab();
                position = Bass.BASS_ChannelGetPosition(p.Stream);
                return false;
            });
            Assert.Equal("BASS_ChannelGetData DEMO", title);
            // Zero means the stream exists but has not started playing.
            Assert.Equal(0, position);
            Assert.Contains(Region(s, 0, 580, 30, 18), Cyan); // the 0% label
            Assert.Contains(Region(s, 0, 566, 220, 14), c => c.R > 200 && c.G > 200 && c.B < 100); // the song's name
            Assert.Equal(0, Reach(s, 0, 597, 1, 0, Lit)); // no progress bar
            // The 256 bar columns sit at x = 16 + 3i; while quiet each reaches only 1 to 12 pixels
            // down.
            Assert.All(Enumerable.Range(0, 256), i => Assert.InRange(Reach(s, 16 + i * 3, 0, 0, 1, Lit), 1, 12));
        });

        [Fact]
        public void ToneShowsTallestBarAtItsBinWithPeakAndLeftMeter() => InOwnProcess(() =>
        {
            Color[] s = null;
            Run(true, p =>
            {
                s = p.Grab();
                return p.Updates < 310;
            });
            int[] reach = Enumerable.Range(0, 256).Select(i => Reach(s, 16 + i * 3, 0, 0, 1, Lit)).ToArray();
            // Bin 82 is at x = 16 + 82 * 3 = 262, the column sampled below.
            Assert.Equal(82, Array.IndexOf(reach, reach.Max()));
            Assert.True(reach[82] > 200);
            // Samples halfway down the bar and 3 pixels above where its lit run ends.
            Color bar = s[(reach[82] / 2) * 800 + 262], peak = s[(reach[82] - 3) * 800 + 262];
            Assert.True(bar.R > bar.G && peak.G > peak.R, "the bar is purple and its peak marker green below it");
            // Column 5 and column 792 are the two meters; the left must reach more than 5 pixels
            // further.
            Assert.True(Reach(s, 5, 0, 0, 1, c => c.R > 100) > Reach(s, 792, 0, 0, 1, c => c.R > 100) + 5);
        });

        [Fact]
        public void ProgressGrowsToTheSongsEnd() => InOwnProcess(() =>
        {
            Color[] mid = null, end = null;
            Run(true, p =>
            {
                long position = Bass.BASS_ChannelGetPosition(p.Stream), length = Bass.BASS_ChannelGetLength(p.Stream);
                // Captured once, on the first frame past a third of the song.
                if (mid == null && position > length / 3)
                    mid = p.Grab();
                end = p.Grab();
                return position < length;
            });
            int bar = Reach(mid, 0, 597, 1, 0, Lit);
            Assert.InRange(bar, 800 / 3, 780);
            Assert.Contains(Region(mid, bar, 580, 30, 18), Cyan);
            Assert.Equal(800, Reach(end, 0, 597, 1, 0, Lit));
            Assert.Contains(Region(end, 760, 580, 40, 18), Cyan);
        });

        [Fact]
        public void SquaresDriftRightFasterWhenLoudAndWrap() => InOwnProcess(() =>
        {
            float[] prev = null;
            double quiet = 0, loud = 0;
            bool wrapped = false;
            Run(true, p =>
            {
                // On the first frame prev is null, so every step is zero.
                float[] x = p.CubesX(), d = x.Zip(prev ?? x, (a, b) => a - b).ToArray();
                // A step between 0 and -800 is a leftward move; a step of -800 or less counts as a
                // wrap.
                Assert.All(d, v => Assert.False(v < 0 && v > -800, "a square moved left without wrapping"));
                wrapped |= d.Min() < 0;
                if (p.Updates == 250) quiet = d.Where(v => v > 0).Average();
                if (p.Updates == 310) loud = d.Where(v => v > 0).Average();
                prev = x;
                return p.Updates < 310;
            });
            Assert.True(wrapped);
            Assert.True(loud > quiet + 0.2, $"loud {loud} quiet {quiet}");
        });

        [Fact]
        public void ClosingReleasesTheStream() => InOwnProcess(() =>
        {
            var game = Run(true, p => p.Updates < 305);
            Assert.NotEqual(0, game.Stream);
            Assert.Equal(-1, Bass.BASS_ChannelGetLength(game.Stream));
            Assert.False(Bass.BASS_ChannelPlay(game.Stream, false));
        });

        [Fact]
        public void MissingSongLeavesNoStreamAndRunsOn() => InOwnProcess(() =>
        {
            var game = Run(false, p => p.Updates < 320);
            Assert.Equal(0, game.Stream);
            // Reaching all 320 updates shows the game kept running without a song.
            Assert.Equal(320, game.Updates);
        });
    }
}
