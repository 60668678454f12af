using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.UI;
using VideoOS.Platform.UI.Controls;
using EvneVel.Background;
using System.Windows.Media.Imaging;
using EvneVel.Client;

namespace EvneVel
{
    /// <summary>
    /// PluginDefinition that defines a settings panel, a side panel and a background plugin.
    /// </summary>
    public class EvneVelDefinition : PluginDefinition
    {
        private static readonly Image _treeNodeImage;
        private static readonly VideoOSIconSourceBase _pluginIcon;

        // The icon next to "Milestone Integration Platform" in "Options->MIP"
        private static readonly Image _topTreeNodeImage = Properties.Resources.Server;

        // DummyImagePackUri is the uri to load the icon to be used for side panel. This uri is not used for plugin category (Clients, Simple etc).
        internal static readonly Uri DummyImagePackUri = new Uri(string.Format("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/DummyItem.png"));

        internal static System.Guid EvneVelPluginId = new Guid("9d0a9a33-216d-40b7-b07c-eba350a5e185");
        internal static System.Guid EvneVelKind = new Guid("372650b0-5e33-4e5f-9a3b-02d5d243d72a");
        internal static System.Guid EvneVelSidePanel = new Guid("3ffa359b-17f6-494b-832c-f14bb5f470dc");
        internal static System.Guid EvneVelSettingsPanel = new Guid("4b587dcd-10cc-4d87-9d51-b6160add7c9f");
        internal static System.Guid EvneVelBackgroundPlugin = new Guid("1b02c75a-81bd-4091-972f-93027e83610c");

        private UserControl _treeNodeInfoUserControl;
        internal static string LicenseChanged = "EvneVel.LicenseChanged";



        static EvneVelDefinition()
        {
            _pluginIcon = new VideoOSIconUriSource() {Uri = DummyImagePackUri};
            _treeNodeImage = ResourceToImage(DummyImagePackUri);
        }

        private static Image ResourceToImage(Uri imageUri)
        {
            var value = new BitmapImage(imageUri);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(value));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Flush();
                return new Bitmap(stream);
            }
        }

        internal static VideoOSIconSourceBase PluginIcon
        {
            get { return _pluginIcon; }
        }

        internal static Image TreeNodeImage
        {
            get { return _treeNodeImage; }
        }

        #region Private fields

        private Collection<SettingsPanelPlugin> _settingsPanelPlugins = new Collection<SettingsPanelPlugin>();
        private List<SidePanelPlugin> _sidePanelPlugins = new List<SidePanelPlugin>();

        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();

        #endregion

       
        /// <summary> 
        /// Called by the Smart Client integration framework to allow for initialization		
        /// after the object is constructed by the framework. Such initializations cannot
        /// reliably be done in the constructor.
        /// Should not be called by anyone else
        /// </summary>
        public override void Init()
        {
            // Only in Smart Client
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                _sidePanelPlugins.Add(new EvneVel.Client.EvneVelSidePanelPlugin());
                _settingsPanelPlugins.Add(new EvneVel.Client.EvneVelSettingsPanelPlugin());
                _backgroundPlugins.Add(new EvneVel.Background.EvneVelBackgroundPlugin());
            }
        }

        /// <summary> 
        /// Gets called at shutdown of the environment and is guaranteed to be executed.
        /// Only called on PluginDefinitions loaded in the Smart Client environment.
        /// </summary>
        public override void Close()
        {
            _sidePanelPlugins.Clear();
            _settingsPanelPlugins.Clear();
            _backgroundPlugins.Clear();
        }

        /// <summary>
        /// Returns the ID of the plugin definition
        /// </summary>
        public override Guid Id
        {
            get { return EvneVelPluginId; }
        }

        /// <summary>
        /// Returns the node ID for the shared top node in all Plugin definitions
        /// </summary>
        public override Guid SharedNodeId
        {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// Returns name of the PluginDefinition, will be displayed in MIP plug-ins list.
        /// </summary>
        public override string Name
        {
            get { return "GALLENIA Video Blurring Plugin"; }
        }

        /// <summary>
        /// Returns Provider name  will be displayed in MIP plug-ins list.
        /// </summary>
        public override string Manufacturer
        {
            get { return "Sample Vendor Co"; }
        }

        /// <summary>
        /// Returns version string of the PluginDefinition, will be displayed in MIP plug-ins list.
        /// </summary>
        public override string VersionString
        {
            get { return "1.0.0.6"; }
        }

        /// <summary>
        /// The icon next to the plugin definition name in the tree.
        /// </summary>
        public override System.Drawing.Image Icon
        {
            get { return _topTreeNodeImage; }
        }

        /// <summary>
        /// Gets a collection of all settings panel available.
        /// </summary>
        public override Collection<SettingsPanelPlugin> SettingsPanelPlugins
        {
            get { return _settingsPanelPlugins; }
        }

        /// <summary>
        /// Gets a collection of all side panel plugins available.
        /// </summary>
        public override List<SidePanelPlugin> SidePanelPlugins
        {
            get { return _sidePanelPlugins; }
        }

        /// <summary>
        /// Gets a list of all background plugins available.
        /// </summary>
        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }

    }
}
