/*
 * Builds a white 640x480 JPEG with black 20-pixel squares in a temporary folder of its own for
 * each test. It runs Util's blur, copy, video and file helpers on that frame, using ffmpeg at a
 * fixed path, and judges blurred output by the spread of grey levels in chosen areas. xUnit
 * creates a new instance per test, so every test gets a fresh folder, which Dispose deletes with
 * everything in it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using EvneVel.Client;
using Xunit;

namespace EvneVel.Tests
{
    /// <summary>
    /// Create Blurred Video's work through Util, on 640x480 checkerboard frames, with Debian's ffmpeg.
    /// </summary>
    public class BlurTests : IDisposable
    {
        // The box that btnCreateBlur_Click hands on: its size and its top left corner, at blur level 2.
        private const int BoxWidth = 200, BoxHeight = 200, BoxX = 220, BoxY = 140;
        private const double Sigma = 40;
        /// <summary>
        /// Inset 20 px from every edge of the box, covering 240..400 by 160..320, so the blur's
        /// seam along the box edge stays out of the sample.
        /// </summary>
        private static readonly Rectangle InsideBox = new Rectangle(BoxX + 20, BoxY + 20, BoxWidth - 40, BoxHeight - 40);
        /// <summary>
        /// Covers 0..180 by 0..120, which ends 40 px left of the box and 20 px above it.
        /// </summary>
        private static readonly Rectangle OutsideBox = new Rectangle(0, 0, 180, 120);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "EvneVel.Tests." + Guid.NewGuid());
        private readonly string _frame;
        private readonly string _output;

        public BlurTests()
        {
            Util.ffmpegFile = "/usr/bin/ffmpeg";
            Directory.CreateDirectory(_folder);
            _frame = Path.Combine(_folder, "Camera 1 - 20261218120000000.jpg");
            _output = Path.Combine(_folder, "blurred0000.jpg");
            using (var bitmap = new Bitmap(640, 480))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (int x = 0; x < 640; x += 20)
                {
                    // Columns start at y 0 or 20 in turn and step 40, so black and white alternate
                    // both ways. Column x=20, for example, fills 20..40, 60..80 and so on.
                    for (int y = (x / 20) % 2 * 20; y < 480; y += 40)
                    {
                        graphics.FillRectangle(Brushes.Black, x, y, 20, 20);
                    }
                }
                bitmap.Save(_frame, ImageFormat.Jpeg);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>The spread of the output's grey levels over an area: the checkerboard's near 128, a smoothed area's near 0.</summary>
        private double Contrast(Rectangle area)
        {
            // Reads the file the last helper wrote, so it throws if no output exists.
            using (var output = new Bitmap(_output))
            {
                double sum = 0, squares = 0;
                int count = 0;
                // Samples every third pixel; the 160x160 InsideBox gives 54 by 54, or 2916 values.
                for (int x = area.Left; x < area.Right; x += 3)
                {
                    for (int y = area.Top; y < area.Bottom; y += 3)
                    {
                        int grey = output.GetPixel(x, y).G;
                        sum += grey;
                        squares += grey * grey;
                        count++;
                    }
                }
                // Population standard deviation, as the square root of the mean square minus the
                // squared mean. Half 0 and half 255 gives sqrt(32512.5 - 16256.25) = 127.5. An
                // empty area gives NaN, which fails every comparison.
                return Math.Sqrt(squares / count - sum / count * sum / count);
            }
        }

        [Fact]
        public void BlurBackgroundKeepsTheBoxAndSmoothsTheRest()
        {
            Util.ApplyGaussianBlurWithMask(_frame, _output, BoxWidth, BoxHeight, BoxX, BoxY, Sigma);

            Assert.True(Contrast(InsideBox) > 90);
            Assert.True(Contrast(OutsideBox) < 20);
        }

        [Fact]
        public void BlurSelectionSmoothsTheBoxAndKeepsTheRest()
        {
            // The window's default box, 100x100, at the strongest level, 5.
            Util.ApplyGaussianBlurToBoundingBox(_frame, _output, 100, 100, BoxX, BoxY, 100);

            // A 60x60 area inset 20 px inside the 100x100 box, covering 240..300 by 160..220.
            Assert.True(Contrast(new Rectangle(BoxX + 20, BoxY + 20, 60, 60)) < 20);
            Assert.True(Contrast(OutsideBox) > 90);
        }

        [Fact]
        public void WithoutABoxBackgroundBlurSmoothsAllAndSelectionBlurCopies()
        {
            Util.ApplyGaussianBlur(_frame, _output, Sigma);
            Assert.True(Contrast(InsideBox) < 20);
            Assert.True(Contrast(OutsideBox) < 20);

            Util.ApplyNoBlur(_frame, _output);
            Assert.Equal(File.ReadAllBytes(_frame), File.ReadAllBytes(_output));
        }

        [Fact]
        public void FractionalSigmaWorksWhereTheCultureWritesADecimalComma()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 2.5 formats as "2,5", and a comma separates ffmpeg filters, so this
            // catches a sigma written with the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Util.ApplyGaussianBlur(_frame, _output, 2.5);
                Assert.True(File.Exists(_output));
                Util.ApplyGaussianBlurWithMask(_frame, Path.Combine(_folder, "blurred0001.jpg"), BoxWidth, BoxHeight, BoxX, BoxY, 2.5);
                Util.ApplyGaussianBlurToBoundingBox(_frame, Path.Combine(_folder, "blurred0002.jpg"), BoxWidth, BoxHeight, BoxX, BoxY, 2.5);
            }
            finally
            {
                // Restored in finally so the culture does not leak into later tests on this
                // thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void BoxPastTheFrameEdgeThrows()
        {
            // A box 700 px wide in a 640 px frame. Assert.Throws passes only for exactly
            // Exception, not for a derived type.
            Assert.Throws<Exception>(() => Util.ApplyGaussianBlurWithMask(_frame, _output, 700, BoxHeight, 0, BoxY, Sigma));
        }

        [Fact]
        public void BlurOfAMissingFrameLogsAndWritesNothing()
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                Util.ApplyGaussianBlur(Path.Combine(_folder, "missing.jpg"), _output, Sigma);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("ApplyGaussianBlur: FFmpeg error", log.ToString());
            Assert.False(File.Exists(_output));
        }

        [Fact]
        public void CreateVideoWritesOneFramePerImage()
        {
            for (int i = 0; i < 5; i++)
            {
                // Five copies named blurred0000.jpg to blurred0004.jpg, matching the %04d pattern
                // given below.
                File.Copy(_frame, Path.Combine(_folder, string.Format("blurred{0:D4}.jpg", i)), true);
            }
            string video = Path.Combine(_folder, "video.mp4");

            Util.CreateVideo(10, Path.Combine(_folder, "blurred%04d.jpg"), video);

            // ffprobe counts the packets of the first video stream and prints the codec name and
            // count as one CSV line with no section prefix.
            var ffprobe = Process.Start(new ProcessStartInfo("/usr/bin/ffprobe", "-v error -count_packets -select_streams v:0 -show_entries stream=codec_name,nb_read_packets -of csv=p=0 \"" + video + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            string streams = ffprobe.StandardOutput.ReadToEnd().Trim();
            ffprobe.WaitForExit();
            Assert.Equal("av1,5", streams);
        }

        [Fact]
        public void AvailableFileNameCountsUpAndCleanUpDeletesOnlyFrames()
        {
            string video = Path.Combine(_folder, "video.mp4");
            File.WriteAllText(video, "");
            // An existing name gets _1 before the extension, then _2 once _1 exists too.
            Assert.Equal(Path.Combine(_folder, "video_1.mp4"), Util.GetAvailableFileName(video));
            File.WriteAllText(Path.Combine(_folder, "video_1.mp4"), "");
            Assert.Equal(Path.Combine(_folder, "video_2.mp4"), Util.GetAvailableFileName(video));

            Util.FileCleanUp(_folder);
            // Only the two videos remain, so the checkerboard JPEG was deleted. The names are
            // sorted because GetFiles gives no set order.
            Assert.Equal(new[] { "video.mp4", "video_1.mp4" }, Array.ConvertAll(Directory.GetFiles(_folder), Path.GetFileName).OrderBy(n => n));
        }
    }
}
