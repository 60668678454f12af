/*
 * Playback side panel that collects a camera, a time interval and a destination folder, then
 * queues a blurring export. Init registers receivers for selected-camera changes, playback time
 * ticks and license changes. It then asks the client for the current camera, loads the license
 * label and the max video length, and publishes the panel on EvneVelBackgroundPlugin; Close
 * unregisters the receivers. On each playback tick the panel requests the timeline's selected
 * interval, fills the from, to and duration labels and re-evaluates the Start button through
 * SetButton, which also runs after a folder is chosen. Start shows a license expiry warning when
 * due, builds an ExportTask with a task-type progress message and hands it to the background
 * plugin.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using EvneVel.Background;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Windows;
using Application = System.Windows.Application;

namespace EvneVel.Client
{
    /// <summary>
    /// Interaction logic for EvneVelSidePanelWpfUserControl.xaml
    /// </summary>
    public partial class EvneVelSidePanelWpfUserControl : SidePanelWpfUserControl
    {
        /// <summary>
        /// Tokens returned by RegisterReceiver; Close passes each back to UnRegisterReceiver so the
        /// handlers stop firing after the panel closes.
        /// </summary>
        private object _selectedCameraChangedReceiver;
        private object _timelineSelectedIntervalReceiver;
        private object _licenseChangedReceiver;
        /// <summary>
        /// Last resolved camera; SetSelectedItem replaces it only when given a non-null id.
        /// </summary>
        private Item _selectedItem;
        /// <summary>
        /// Null until the first playback tick returns an interval; SetButton and btnStart_Click
        /// both read it.
        /// </summary>
        private TimeInterval _timeInterval;
        private DateTime _currentShownTime = DateTime.MinValue;
        private DateTimeFormatInfo dtfi;
        /// <summary>
        /// Null until a folder is picked, and the Start button stays disabled while it is null.
        /// </summary>
        private string _savePath = null;
        /// <summary>
        /// Upper bound in seconds for an export. It is read only in Init, so a value saved in the
        /// settings panel takes effect here only after Init runs again.
        /// </summary>
        private int _maxVideoLength;


        /// <summary>
        /// Constructor
        /// </summary>
        public EvneVelSidePanelWpfUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Do any initialization necessary for side panel
        /// </summary>
        public override void Init()
        {
            EnvironmentManager.Instance.Log(false, "EvneVel", "Init - Started");
            // receiver
            _selectedCameraChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(SelectedCameraChangedHandler, new MessageIdFilter("SmartClient.SelectedCameraChangedIndication"));
            // Subscribed to the playback time indication rather than a selection message; each
            // tick triggers a fresh request for the selected interval.
            _timelineSelectedIntervalReceiver = EnvironmentManager.Instance.RegisterReceiver(TimelineSelectedIntervalHandler, new MessageIdFilter("SmartClient.PlaybackCurrentTimeIndication"));

            EnvironmentManager.Instance.Log(false, "EvneVel", "_selectedCameraChangedReceiver Set");

            // Set initially selected camera if relevant
            EnvironmentManager.Instance.Log(false, "EvneVel", "Set initially selected camera if relevant");
            _licenseChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(LicenseChangedHandler, new MessageIdFilter(EvneVelDefinition.LicenseChanged));

            dtfi = CultureInfo.CurrentCulture.DateTimeFormat;
            EnvironmentManager.Instance.Log(false, "EvneVel", "Get Date and Time Format Info");

            // Asks the client for the currently selected camera, so the panel starts with a camera
            // without waiting for a change indication.
            var message = new VideoOS.Platform.Messaging.Message("SmartClient.GetSelectedCameraRequest");
            var result = EnvironmentManager.Instance.SendMessage(message);
            if (result != null && result.Count > 0)
            {
                EnvironmentManager.Instance.Log(false, "EvneVel", "result = " + result[0].ToString());
                // The first response is cast to FQID; a response of another type becomes null and
                // keeps the current selection.
                SetSelectedItem(result[0] as FQID);
            }
            else
            {
                SetSelectedItem(null);
            }

            LoadLicense();

            _maxVideoLength = Util.LoadSettings();

            // Exposes this instance through a static property on EvneVelBackgroundPlugin.
            EvneVelBackgroundPlugin.UserControl = this;
        }

        /// <summary>
        /// Unlike the settings panel, failures here are only logged, and a missing or empty key
        /// leaves the label as it was.
        /// </summary>
        private void LoadLicense()
        {
            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml"))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml");

                    XmlNode node = doc.DocumentElement.SelectSingleNode("/Settings/LicenseKey");

                    // Check if the fetched license key is empty
                    if (!string.IsNullOrEmpty(node.InnerText))
                    {
                        // Send this license to plugin for validation check
                        License.SetLicense(node.InnerText);

                        if (LicenseObject.IsLicensed)
                        {
                            lblLicensedTo.Content = "Licensed To: " + LicenseObject.LicensedTo;
                        }
                        else
                        {
                            lblLicensedTo.Content = "Unlicensed";
                        }
                    }
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(false, "EvneVel - LoadLicense", ex.Message);
                }
            }
        }


        internal void ShowStatus(string status, int percent)
        {
            // Calls from a non-UI thread are re-dispatched synchronously onto the control's
            // dispatcher.
            if (!CheckAccess())
            {
                Dispatcher.Invoke(() => ShowStatus(status, percent));
            }
        }

        private object SelectedCameraChangedHandler(VideoOS.Platform.Messaging.Message message, FQID destination, FQID source)
        {
            SetSelectedItem(message.RelatedFQID);
            return null;
        }
        private void SetSelectedItem(FQID selectedItemId)
        {
            EnvironmentManager.Instance.Log(false, "EvneVel", "SetSelectedItem");
            // A null id leaves _selectedItem unchanged, so the text box keeps the previous
            // camera's name; it is blank only if no camera was ever resolved.
            if (selectedItemId != null)
            {
                _selectedItem = VideoOS.Platform.Configuration.Instance.GetItem(selectedItemId);
                EnvironmentManager.Instance.Log(false, "EvneVel", "SelectedItem = " + _selectedItem?.Name);
            }
            if (_selectedItem != null)
            {
                txtSelectedCamera.Text = _selectedItem.Name;
            }
            else
            {
                txtSelectedCamera.Text = "";
            }
        }

        private object TimelineSelectedIntervalHandler(VideoOS.Platform.Messaging.Message message, FQID destination, FQID source)
        {
            var response =
                EnvironmentManager.Instance.SendMessage(new VideoOS.Platform.Messaging.Message(
                "SmartClient.GetTimelineSelectedIntervalRequest"));

            // Only the first response is used, and it must be a TimeInterval or the cast throws.
            if (response.Count > 0)
            {
                _timeInterval = (TimeInterval)response.First();

                // An unset DateTime formats as 01/01/0001 in the invariant culture, so this blanks
                // the label when the timeline has no start.
                if (_timeInterval.StartTime.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) != "01/01/0001")
                {
                    lblFromData.Content = _timeInterval.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else
                {
                    lblFromData.Content = "";
                }

                if (_timeInterval.EndTime.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) != "01/01/0001")
                {
                    lblToData.Content = _timeInterval.EndTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Duration is rounded with Math.Round's default banker's rounding: 12.6 s
                    // shows 13 Seconds and 12.5 s shows 12 Seconds.
                    lblDurationData.Content = Math.Round(_timeInterval.Duration.TotalSeconds, 0).ToString() + " Seconds";
                }
                else
                {
                    lblToData.Content = "";
                    lblDurationData.Content = "";
                }

                // Recomputed on every tick so the button follows the interval, camera and folder
                // together.
                SetButton();

            }

            return null;
        }

        /// <summary>
        /// Start is enabled only when the duration fits the limit, a camera and a folder are set,
        /// and both from and to labels hold text. Any exception is logged as an error rather than
        /// thrown, including one from _timeInterval still being null when a folder is chosen first.
        /// </summary>
        private void SetButton()
        {
            try
            {
                // Compares against the limit plus one: with a limit of 60, 60.9 s passes and 61 s
                // fails.
                if (_timeInterval.Duration.TotalSeconds < _maxVideoLength + 1)
                {
                    lblMessage.Content = string.Empty;
                    if (_selectedItem != null && _savePath != null)
                    {
                        // If either label is null, the button keeps its current state.
                        if (lblFromData.Content != null && lblToData.Content != null)
                        {
                            if (lblFromData.Content.ToString() != "" && lblToData.Content.ToString() != "")
                            {
                                btnStart.IsEnabled = true;
                            }
                            else
                            {
                                btnStart.IsEnabled = false;
                            }
                        }
                    }
                    else
                    {
                        if (btnStart != null)
                        {
                            btnStart.IsEnabled = false;
                        }
                    }
                }
                else
                {
                    // Over the limit, the message names the limit and Start is disabled whatever
                    // else is set.
                    lblMessage.Content = string.Format("Video greater than {0} sec", _maxVideoLength);
                    btnStart.IsEnabled = false;
                }
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(true, "EvneVel", "Error setting Start button: " + e.Source);
                EnvironmentManager.Instance.Log(true, "EvneVel", "Error setting Start button: " + e.Message);
                EnvironmentManager.Instance.Log(true, "EvneVel", "Error setting Start button: " + e.StackTrace);
            }
        }


        /// <summary>
        /// Do any clean-up necessary when client is shut down
        /// </summary>
        public override void Close()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_selectedCameraChangedReceiver);
            EnvironmentManager.Instance.UnRegisterReceiver(_timelineSelectedIntervalReceiver);
            EnvironmentManager.Instance.UnRegisterReceiver(_licenseChangedReceiver);
        }
        /// <summary>
        /// Fires when the settings panel accepts a license, refreshing this panel's label.
        /// </summary>
        private object LicenseChangedHandler(VideoOS.Platform.Messaging.Message message, FQID destination, FQID source)
        {
            LoadLicense();
            return null;
        }

        private void btnSelectDestFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen path is shown on the button itself and becomes ImagesPath of the next
                // task.
                _savePath = dialog.SelectedPath;
                btnSelectDestFolder.Content = _savePath;
                SetButton();
            }

        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Warns when the expiry falls within 14 days from now or has already passed; an expiry
            // 10 days ahead triggers it and one 20 days ahead does not. Either branch only
            // informs, and the export below is queued either way.
            if (LicenseObject.Expiry.ToLocalTime() <= DateTime.Now.AddDays(+14).ToLocalTime())
            {
                DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;

                // An unset expiry (DateTime.MinValue) means no license was loaded, so the message
                // asks for a license instead of quoting a date.
                if (LicenseObject.Expiry.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) != "01/01/0001")
                {
                    System.Windows.MessageBox.Show("The GALLENIA Video Blurring Plugin License Expiry Date: " + LicenseObject.Expiry.ToLocalTime().ToString((dtfi.ShortDatePattern)) + "\n\r\n\rPlease contact licensing@videoexport.example to renew the license", "GALLENIA Video Blurring Plugin License Expiry Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show("The GALLENIA Video Blurring Plugin requires a license. \n\r\n\rPlease contact licensing@videoexport.example for a license", "GALLENIA Video Blurring Plugin License Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            EnvironmentManager.Instance.Log(false, "EvneVel", "Adding Export Task");

            SmartClientMessageData exptaskSmartClientMessageData = new SmartClientMessageData();
            // A new GUID per export identifies the task message, which starts in Progress at 0
            // with a Cancel button and IsClosable set to false.
            exptaskSmartClientMessageData.MessageId = Guid.NewGuid().ToString();
            exptaskSmartClientMessageData.IsClosable = false;
            exptaskSmartClientMessageData.Message = "Exporting images to be used for blurring video";
            exptaskSmartClientMessageData.MessageType = SmartClientMessageDataType.Task;
            exptaskSmartClientMessageData.TaskState = SmartClientMessageDataTaskState.Progress;
            exptaskSmartClientMessageData.ButtonText = "Cancel";
            exptaskSmartClientMessageData.TaskProgress = 0;

            // Nothing is queued without a camera. The interval's start and end are passed as
            // stored, and VideoOutputPath is left unset.
            if (_selectedItem != null)
            {
                var taskData = new ExportTask
                {
                    Item = _selectedItem,
                    Start = _timeInterval.StartTime,
                    End = _timeInterval.EndTime,
                    TotalSeconds = _timeInterval.Duration.TotalSeconds,
                    ImagesPath = _savePath,
                    IsLicensed = LicenseObject.IsLicensed,
                    LicensedTo = LicenseObject.LicensedTo,
                    ExportMessageData = exptaskSmartClientMessageData
                };
                EvneVelBackgroundPlugin.AddTask(taskData);

            }
        }

    }
}
