// Stands in for the client's SDK (VideoOS.Platform.UI, VideoOS.Platform.UI.Controls): an icon given by its URI.
using System;

namespace VideoOS.Platform.UI
{
    public abstract class VideoOSIconSourceBase
    {
    }
}

namespace VideoOS.Platform.UI.Controls
{
    public class VideoOSIconUriSource : VideoOS.Platform.UI.VideoOSIconSourceBase
    {
        public Uri Uri { get; set; }
    }
}
