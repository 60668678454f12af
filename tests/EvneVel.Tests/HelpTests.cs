/*
 * Checks that Image_Blurring_Controls.pdf lies in the folder the Util assembly loaded from and
 * begins with the PDF header.
 */
using System;
using System.IO;
using EvneVel.Client;
using Xunit;

namespace EvneVel.Tests
{
    public class HelpTests
    {
        [Fact]
        public void HelpFileLiesBesideThePlugin()
        {
            string pluginFolder = Path.GetDirectoryName(new Uri(typeof(Util).Assembly.CodeBase).LocalPath);

            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(pluginFolder, "Image_Blurring_Controls.pdf")));
        }
    }
}
