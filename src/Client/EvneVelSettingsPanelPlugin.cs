using System;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace EvneVel.Client
{
    /// <summary>
    /// Settings panel plugin 
    /// </summary>
    public class EvneVelSettingsPanelPlugin : SettingsPanelPlugin
    {
        private UserControl _userControl;

        /// <summary>
        /// Settings panel plugin has an own Id, as the SettingsPanelPlugin is treated as a standalone feature of a plugin
        /// </summary>
        public override Guid Id => EvneVelDefinition.EvneVelSettingsPanel;

        /// <summary>
        /// Title of user control 
        /// </summary>
        public override string Title => "GALLENIA Video Blurring";

        /// <summary>
        /// Close any resources if needed
        /// </summary>
        public override void Close()
        {
           
        }

        /// <summary>
        /// Close the WPF user control
        /// </summary>
        public override void CloseUserControl()
        {
            _userControl = null;
        }

        /// <summary>
        /// Generate the WPF user control
        /// </summary>
        /// <returns></returns>
        public override UserControl GenerateUserControl()
        {
            _userControl = new EvneVelSettingsPanelControl(this);
            return _userControl;
        }

        // This method is called on client start
        public override void Init()
        {
            // LoadProperties can be called with true to indicate reset of properties
            LoadProperties(false);
        }

        /// <summary>
        /// The method is called when pressing OK in the setup dialog.
        /// </summary>
        /// <param name="errorMessage">If an error has occurred, the text is put here and shown in the dialog</param>
        public override bool TrySaveChanges(out string errorMessage)
        {
            SaveProperties(false);

            errorMessage = string.Empty;
            return true;
        }
    }
}
