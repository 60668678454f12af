/*
 * Runs the plugin as a desktop WPF program. It answers the camera and interval requests on the
 * message bus, then starts the definition, every background plugin and the first side and settings
 * panels, and shows both panels side by side in one window. Main blocks in Application.Run until
 * that window closes, then closes each part, controls before their plugins and the definition
 * last.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;

namespace EvneVel.Example
{
    /// <summary>
    /// Does the client's part: loads the plugin, sets its parts going and shows them in one window,
    /// and answers on the stand-in's message bus what the client answers.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            // Set before the definition is created, so every plugin already sees the Smart Client
            // environment during Init.
            EnvironmentManager.Instance.EnvironmentType = EnvironmentType.SmartClient;

            // The selected camera and the timeline's selected interval: a few seconds of the stand-in's recording.
            var camera = new FQID { ObjectId = Guid.NewGuid() };
            // Five seconds ending five seconds ago. At JPEGVideoSource's 100 ms frame step this
            // spans about 50 frames.
            var interval = new TimeInterval { StartTime = DateTime.UtcNow.AddSeconds(-10), EndTime = DateTime.UtcNow.AddSeconds(-5) };
            // Each receiver returns the same object on every request. SendMessage collects only
            // non-null answers, so a requester gets a collection holding just this FQID or
            // interval.
            EnvironmentManager.Instance.RegisterReceiver((message, destination, source) => camera, new MessageIdFilter("SmartClient.GetSelectedCameraRequest"));
            EnvironmentManager.Instance.RegisterReceiver((message, destination, source) => interval, new MessageIdFilter("SmartClient.GetTimelineSelectedIntervalRequest"));

            var definition = new EvneVelDefinition();
            definition.Init();

            foreach (BackgroundPlugin backgroundPlugin in definition.BackgroundPlugins)
            {
                backgroundPlugin.Init();
            }

            // Only the first side panel is shown; an empty list throws ArgumentOutOfRangeException
            // here.
            SidePanelPlugin sidePanelPlugin = definition.SidePanelPlugins[0];
            sidePanelPlugin.Init();
            SidePanelWpfUserControl sidePanel = sidePanelPlugin.GenerateWpfUserControl();
            sidePanel.Init();

            SettingsPanelPlugin settingsPanelPlugin = definition.SettingsPanelPlugins[0];
            settingsPanelPlugin.Init();
            UserControl settingsPanel = settingsPanelPlugin.GenerateUserControl();

            var panels = new StackPanel { Orientation = Orientation.Horizontal };
            panels.Children.Add(new GroupBox { Header = sidePanelPlugin.Name, Content = sidePanel, Width = 320 });
            panels.Children.Add(new GroupBox { Header = settingsPanelPlugin.Title, Content = settingsPanel, Width = 420 });

            var icon = new MemoryStream();
            definition.Icon.Save(icon, ImageFormat.Png);
            // Save leaves the position at the end, so the stream is rewound for BitmapFrame.Create
            // to decode from the first byte.
            icon.Position = 0;
            var window = new Window { Title = definition.Name, Icon = BitmapFrame.Create(icon), Content = panels, SizeToContent = SizeToContent.WidthAndHeight };

            // The export's text and progress, as the client shows them.
            EnvironmentManager.Instance.RegisterReceiver((message, destination, source) =>
            {
                // Any message sent under this id must carry SmartClientMessageData, or the cast
                // throws inside the sender's SendMessage call.
                var data = (SmartClientMessageData)message.Data;
                // With P0, a TaskProgress of 0.42 shows as 42 %, with spacing and symbol placement
                // following the current culture.
                string title = string.Format("{0}: {1} {2:P0} {3}", definition.Name, data.TaskState, data.TaskProgress, data.Message);
                // SendMessage runs receivers on the sender's thread, which need not be the UI
                // thread, so the title is set through the window's dispatcher.
                window.Dispatcher.BeginInvoke(new Action(() => window.Title = title));
                // Returning null keeps this receiver out of the sender's answer collection.
                return null;
            }, new MessageIdFilter("SmartClient.SmartClientMessageCommand"));

            // During playback the client tells the time, upon which the side panel reads the interval.
            window.ContentRendered += (sender, e) => EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCurrentTimeIndication"));

            application.Run(window);

            sidePanel.Close();
            sidePanelPlugin.Close();
            settingsPanelPlugin.CloseUserControl();
            settingsPanelPlugin.Close();
            foreach (BackgroundPlugin backgroundPlugin in definition.BackgroundPlugins)
            {
                backgroundPlugin.Close();
            }
            definition.Close();
        }
    }
}
