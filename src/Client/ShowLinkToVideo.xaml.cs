/*
 * Dialog that shows FileName as hyperlink text and, on click, opens FilePath with the shell's
 * default application. Callers must set both properties before the window loads, because
 * Window_Loaded reads FileName only once.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;

namespace EvneVel.Client
{
    /// <summary>
    /// Interaction logic for ShowLinkToVideo.xaml
    /// </summary>
    public partial class ShowLinkToVideo : Window
    {
        internal string FilePath { get; set; }
        internal string FileName { get; set; }

        public ShowLinkToVideo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shell errors, such as a missing file or no associated application, appear in a message
        /// box instead of being thrown; an empty path does nothing.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(FilePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = FilePath,
                        UseShellExecute = true  // This opens the file with the default associated application
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open the file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Changes the owning window's Topmost flag; does nothing when no Owner was set.
        /// </summary>
        private void SetParentTopmost(bool isTopmost)
        {
            Window parentWindow = this.Owner;
            if (parentWindow != null)
            {
                parentWindow.Topmost = isTopmost;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Replaces the hyperlink text from the XAML with FileName.
            hypFile.Inlines.Clear();                        
            Run run = new Run(this.FileName);
            hypFile.Inlines.Add(run);
        }
    }
}
