// Stands in for the client's SDK (VideoOS.Platform.Data) and the recording server behind it: a camera's
// recording as JPEG frames at a fixed rate, each drawn here with the camera's name and the frame's time.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace VideoOS.Platform.Data
{
    public class JPEGData
    {
        public byte[] Bytes { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class JPEGVideoSource
    {
        private static readonly long FrameTicks = TimeSpan.FromMilliseconds(100).Ticks;
        private readonly Item _item;
        private DateTime _current;

        public JPEGVideoSource(Item item)
        {
            _item = item;
        }

        /// <summary>The JPEG quality of the frames, 1 to 100.</summary>
        public int Compression { get; set; } = 75;

        public void Init()
        {
        }

        public object GetNearest(DateTime time)
        {
            long ticks = time.ToUniversalTime().Ticks;
            // Rounds to the nearest 100 ms step, so 12:00:00.149 gives .100 and .150 gives .200.
            // Any time yields a drawn frame here, while the SDK's JPEGVideoSource returns only
            // recorded images.
            _current = new DateTime((ticks + FrameTicks / 2) / FrameTicks * FrameTicks, DateTimeKind.Utc);
            return Frame();
        }

        public object GetNext()
        {
            _current = _current.AddTicks(FrameTicks);
            return Frame();
        }

        public void Close()
        {
        }

        private JPEGData Frame()
        {
            using (var bitmap = new Bitmap(640, 480))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 28, GraphicsUnit.Pixel))
            using (var stream = new MemoryStream())
            using (var parameters = new EncoderParameters(1))
            {
                graphics.Clear(Color.DarkSlateGray);
                graphics.FillEllipse(Brushes.Orange, _current.Ticks / FrameTicks % 56 * 10, 240, 80, 80);
                graphics.DrawString(_item.Name, font, Brushes.White, 20, 20);
                graphics.DrawString(_current.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"), font, Brushes.White, 20, 60);

                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Compression);
                bitmap.Save(stream, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), parameters);
                return new JPEGData { Bytes = stream.ToArray(), DateTime = _current };
            }
        }
    }
}
