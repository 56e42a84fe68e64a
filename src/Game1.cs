/*
 * Plays an MP3 through BASS after a countdown and draws an audio spectrum visualizer with
 * MonoGame. LoadContent starts BASS, opens the stream, builds the 1x1 white texture that every
 * rectangle is drawn from, and seeds 125 drifting squares. Each Update counts down 300 frames
 * before starting playback, then reads the stream's FFT into fft, rescales its first 256 bins and
 * sums them into maxfft, with del_maxfft as a decaying envelope. Draw turns fft, peaks and that
 * envelope into bars, falling peak caps, side meters, a progress bar, fading text and the squares.
 * UnloadContent stops and frees the stream and BASS.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Un4seen.Bass;

namespace PelnoLix
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        private GraphicsDeviceManager g;
        private SpriteBatch sb;
        private SpriteFont f;
        private Texture2D px;

        /// <summary>
        /// Frames left before playback; Update decrements it once per call.
        /// </summary>
        short ttime = 300;
        string strMp3Name = "Random - Hux flux deluxe.mp3";
        float meter;
        float[] fft = new float[2048];
        /// <summary>
        /// Cap height per bin; Draw raises it to the bar and then decays it each frame.
        /// </summary>
        float[] peaks = new float[2048];
        /// <summary>
        /// maxfft is the clamped sum of the 256 scaled bins; del_maxfft follows it upward and falls
        /// by 100 per Update.
        /// </summary>
        float maxfft, del_maxfft;

        /// <summary>
        /// One drifting square: pos is its top-left corner, size its scale in pixels, angle its
        /// rotation in radians.
        /// </summary>
        private class PoleCube 
        {
            public Vector2 pos;
            public float size;
            public float Acolor;
            public float angle;
        }
        private List<PoleCube> cubes = new List<PoleCube>();

        int intSongStream;

        public Game1()
            : base()
        {
            g = new GraphicsDeviceManager(this);

            g.PreferredBackBufferWidth = 800;
            g.PreferredBackBufferHeight = 600;
            g.IsFullScreen = false;

            IsMouseVisible = true;
            Content.RootDirectory = "Content";
        }

        protected override void Initialize()
        {
            Window.Title = "BASS_ChannelGetData DEMO";
            base.Initialize();
        }

        protected override void LoadContent()
        {
            f = Content.Load<SpriteFont>("terminator");

            BassNet.Registration("", ""); // You’ll need to register Bass.Net to get rid of the splash screen

            // Device 1 at 44100 Hz; the stream is only created when initialisation succeeds.
            if (Bass.BASS_Init(1, 44100, 0, IntPtr.Zero))
            {
                intSongStream = Bass.BASS_StreamCreateFile("Content\\" + strMp3Name, 0, 0, 0); // no looping for streams       
            }

            sb = new SpriteBatch(GraphicsDevice);

            // Every rectangle in Draw is this white pixel stretched by a scale vector and tinted.
            px = new Texture2D(GraphicsDevice, 1, 1);
            px.SetData(new[] { Color.White });

            Random r = new Random();
            for(byte i = 0; i < 125;i++)
            {
                // x falls in 0..799, y in 450..539 since Next's upper bound is exclusive, size in
                // 0..15, angle in 0..1 radian.
                cubes.Add(new PoleCube { pos = new Vector2(r.Next(800), r.Next(450, 540)), size = (float)r.NextDouble() * 15, Acolor = (float)r.NextDouble(), angle = (float)r.NextDouble() });
            }
        }

        protected override void UnloadContent()
        {
            // The channel and stream are released before BASS itself is stopped and freed.
            Bass.BASS_ChannelStop(intSongStream);
            Bass.BASS_StreamFree(intSongStream);
            Bass.BASS_Stop();
            Bass.BASS_Free();

            sb.Dispose();
            px.Dispose();
        }

        protected override void Update(GameTime gameTime)
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Escape))
                Exit();

            if (ttime > 0)
            {
                // Pre-decrement reaches 0 on the 300th call, so playback starts once and later
                // frames take the else branch.
                if (--ttime == 0)
                {
                    Bass.BASS_ChannelPlay(intSongStream, false);
                }
            }
            else
            {
                fft = null;
                // BASS_DATA_FFT8192 returns 4096 values, so the buffer is sized to hold them.
                fft = new float[4096];
                Bass.BASS_ChannelGetData(intSongStream, fft, (int)BASSData.BASS_DATA_FFT8192);
                maxfft = 0f;
                for (short i = 0; i < 256; i++)
                {
                    // The square root compresses the range before scaling by 640; a 0.01 magnitude
                    // gives 0.1 * 640 - 1 = 63 pixels, and silence gives -1.
                    fft[i] = ((float)Math.Sqrt(fft[i]) * 8 * 80f) - 1f;
                    maxfft += fft[i];
                }
                if (maxfft > 30000) maxfft = 30000f;

                del_maxfft -= 100f;
                // The envelope jumps up to a louder sum but falls gradually: 5000 followed by a
                // sum of 2000 gives 4900.
                if (del_maxfft < maxfft) del_maxfft = maxfft;
            }


            // Squares also drift during the countdown while maxfft is 0; at the 30000 clamp the
            // music adds about 8.3 px per frame, and wrapping by 830 re-enters them from off the
            // left edge.
            if (maxfft >= 0f)
            {
                for (byte i = 0; i < cubes.Count; i++)
                {
                    cubes[i].angle += 0.01f;
                    cubes[i].pos.X += (maxfft / 3600) + (cubes[i].size * 0.1f);
                    if (cubes[i].pos.X > 800)
                        cubes[i].pos.X -= 830;

                    if (cubes[i].angle > 360)
                        cubes[i].angle = 0;
                }
            }


            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The blue channel is del_maxfft / 80000, so at most 0.375 given the clamp.
            GraphicsDevice.Clear(new Color(0, 0, (del_maxfft / 800f) * 0.01f));

            sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            for (short i = 0; i < 256; i++)
            {
                // The cap jumps 1 above a bar that passes it, then loses a thirtieth of its height
                // each frame.
                if (peaks[i] < fft[i])
                    peaks[i] = fft[i] + 1;
              

                // Bars hang from the top edge at x = 15 + 3i, spanning 15..780; the green peak
                // column is drawn first, then the purple live bar, then a half-transparent cap.
                sb.Draw(px, new Vector2(15 + i * 3, 0), null, new Color(new Vector3(i * 0.005f, 0.5f, 0.3f)),
                                0f, Vector2.Zero, new Vector2(2.5f, peaks[i] + 5), SpriteEffects.None, 0f);
                sb.Draw(px, new Vector2(15 + i * 3, 0), null, new Color(new Vector3(0.3f, 0f, 0.3f)),
                               0f, Vector2.Zero, new Vector2(2.5f, 1f + fft[i]), SpriteEffects.None, 0f);

                sb.Draw(px, new Vector2(15 + i * 3 - 2, 0f + peaks[i] - 2), null, new Color(new Vector3(i * 0.005f, 0.5f, 0.3f)) * 0.5f,
                                             0f, Vector2.Zero, new Vector2(6.5f, 10f), SpriteEffects.None, 0f);

                peaks[i] += -(peaks[i] / 30);
            }

            // The left meter sums bins 0..127 divided by 24 and the right meter bins 128..255,
            // each drawn as a red bar with a purple cap.
            meter = 0;
            for (short i = 0; i < 128; i++)
            {
                meter += fft[i] / 24;
            }

            sb.Draw(px, new Vector2(0, 0f), null, Color.Red * 0.75f,
              0f, Vector2.Zero, new Vector2(12f, 1f + meter), SpriteEffects.None, 0f);
            sb.Draw(px, new Vector2(0, 0f + meter + 3), null, Color.Purple,
              0f, Vector2.Zero, new Vector2(12f, 10f), SpriteEffects.None, 0f);

            meter = 0;
            for (short i = 128; i < 256; i++)
            {
                meter += fft[i] / 24;
            }


            sb.Draw(px, new Vector2(800 - 14, 0f), null, Color.Red * 0.75f,
              0f, Vector2.Zero, new Vector2(12f, 1f + meter), SpriteEffects.None, 0f);
            sb.Draw(px, new Vector2(800 - 14, 0f + meter + 3), null, Color.Purple,
              0f, Vector2.Zero, new Vector2(12f, 10f), SpriteEffects.None, 0f);

           
            // Playback position is scaled to 0..800 pixels and to a percentage; halfway gives 400
            // and 50.
            float poss = Bass.BASS_ChannelGetPosition(intSongStream) * 800 / Bass.BASS_ChannelGetLength(intSongStream);
            byte percent = (byte)(Bass.BASS_ChannelGetPosition(intSongStream) * 100 / Bass.BASS_ChannelGetLength(intSongStream));


            sb.DrawString(f,percent + "%",new Vector2(poss > 760 ? 760 : poss, 580),Color.Cyan);
            // As percent goes from 0 to 100, green fades and blue rises.
            sb.Draw(px, new Vector2(0f, 595f), null, new Color(1f, 1f - (percent * 0.01f), percent * 0.01f),
                            0f, Vector2.Zero, new Vector2(poss, 5f), SpriteEffects.None, 0f);

            sb.DrawString(f, strMp3Name, new Vector2(5, 566), Color.Yellow);

            // Text opacity is del_maxfft / 30000, fully opaque only at the clamp value.
            sb.DrawString(f, "Visualization on MonoGame (C# XNA)\n Using BASS.NET\n  DEMO by SampleAuthor", new Vector2(300, 400), Color.Pink * ((del_maxfft / 300) * 0.01f));
            for (byte i = 0; i < cubes.Count; i++)
            {
                // Each square rotates about its top-left corner in half-opaque black.
                sb.Draw(px, cubes[i].pos, null, Color.Black * 0.5f, cubes[i].angle, Vector2.Zero, cubes[i].size, SpriteEffects.None, 0f);
            }

            sb.End();
            base.Draw(gameTime);
        }
    }
}
