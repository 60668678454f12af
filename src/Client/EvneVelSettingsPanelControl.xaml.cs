/*
 * Settings panel view that edits a license key and a maximum video length. On load and on Cancel
 * it re-reads both values from disk. The license key comes from an XML file under the common
 * application data folder, is validated through License.SetLicense and is reported via
 * LicenseObject; the length comes from Util.LoadSettings. Save writes through Util and then
 * reloads both, and a valid license read broadcasts the LicenseChanged message that the side panel
 * listens for. The length box accepts only digits, whether typed or pasted.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;



namespace EvneVel.Client
{
    /// <summary>
    /// Interaction logic for EvneVelSettingsPanelControl.xaml
    /// </summary>
    public partial class EvneVelSettingsPanelControl : UserControl
    {
        private readonly EvneVelSettingsPanelPlugin _plugin;

        public EvneVelSettingsPanelControl(EvneVelSettingsPanelPlugin plugin)
        {
            _plugin = plugin;
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLicense();
            LoadSettings();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Creates the data folder before either write, so neither save targets a missing
            // directory. An empty license box leaves the stored key untouched, while the length is
            // always saved and re-read, so the box shows whatever Util.LoadSettings returns.
            Util.CheckandCreateFolder();

            if (!string.IsNullOrEmpty(textBoxLicense.Text))
            {
                Util.SaveLicense(textBoxLicense.Text);
                LoadLicense();
            }

            Util.SaveSettings(textMaxVideoLength.Text);

            LoadSettings();
        }

        /// <summary>
        /// Discards edits by reloading both values from storage.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            LoadLicense();
            LoadSettings();
        }

        private void LoadSettings()
        {
            textMaxVideoLength.Text = Util.LoadSettings().ToString();
        }

        private void LoadLicense()
        {
            // Cleared first, and never refilled from the file, so a stored key is not shown back
            // in the box.
            textBoxLicense.Text = "";

            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml"))
            {
                try
                {
                    System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
                    System.Globalization.DateTimeFormatInfo dtfi = ci.DateTimeFormat;

                    XmlDocument doc = new XmlDocument();
                    doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml");

                    // Any failure from here on, such as malformed XML or a missing LicenseKey node
                    // leaving node null, lands in the catch and shows Invalid License.
                    XmlNode node = doc.DocumentElement.SelectSingleNode("/Settings/LicenseKey");

                    // Check if the fetched license key is empty
                    if (!string.IsNullOrEmpty(node.InnerText))
                    {
                        // Send this license to plugin for validation check
                        License.SetLicense(node.InnerText);

                        if (LicenseObject.IsLicensed)
                        {
                            // Show Licensed To
                            labelLicensedTo.Content = LicenseObject.LicensedTo;

                            // Show Expiry
                            if (!LicenseObject.IsExpired)
                            {
                                // Expiry is converted to local time and shown in the current
                                // culture's short date pattern.
                                labelLicenseExpiry.Content = LicenseObject.Expiry.ToLocalTime().ToString(dtfi.ShortDatePattern);
                            }
                            else
                            {
                                labelLicenseExpiry.Content = "License Expired";
                            }

                            // Inform listeners that the license has changed
                            var message = new VideoOS.Platform.Messaging.Message(EvneVelDefinition.LicenseChanged);
                            // Sent for any valid license, expired or not, so the side panel's
                            // LicenseChangedHandler reloads its label.
                            EnvironmentManager.Instance.SendMessage(message);

                        }
                        else
                        {
                            labelLicensedTo.Content = "Invalid License";
                            labelLicenseExpiry.Content = "";
                        }
                    }
                    else
                    {
                        labelLicensedTo.Content = "Invalid License";
                        labelLicenseExpiry.Content = "";
                    }
                }
                catch
                {
                    labelLicensedTo.Content = "Invalid License";
                    labelLicenseExpiry.Content = "";
                }
            }
            else
            {
                // A missing license file is reported differently from a file whose key fails
                // validation.
                labelLicensedTo.Content = "Unlicensed";
                labelLicenseExpiry.Content = "";
            }
        }

        private void textMaxVideoLength_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled blocks the input whenever the typed text holds any non-digit.
            e.Handled = !IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string text)
        {
            // Matches any run of non-digits, so "42" passes while "4a" or "-1" fails; an empty
            // string also passes.
            Regex regex = new Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }

        private void textMaxVideoLength_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard data is refused outright; text is refused when it contains any
            // non-digit.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextNumeric(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

    }
}
