using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;


namespace EvneVel.Client
{
    /// <summary>
    /// Side panel plugin for exporting video to be blurred
    /// </summary>
    public class EvneVelSidePanelPlugin : SidePanelPlugin
    {
        /// <summary>
        /// Do any initialization necessary for client plugin
        /// </summary>
        public override void Init()
        {
        }

        /// <summary>
        /// Do any clean-up necessary when client is shut down
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Allocate an instance of the user control which will act as the panel on the client
        /// </summary>
        /// <returns></returns>
        public override SidePanelWpfUserControl GenerateWpfUserControl()
        {
            return new EvneVelSidePanelWpfUserControl();
        }

        public override Guid Id => EvneVelDefinition.EvneVelSidePanel;

        public override string Name => "GALLENIA Video Blurring";

        public override List<SidePanelPlaceDefinition> SidePanelPlaceDefinitions => new List<SidePanelPlaceDefinition>
            {
                new SidePanelPlaceDefinition
                {
                    WorkSpaceStates = new List<WorkSpaceState> { WorkSpaceState.Normal },
                    WorkSpaceId = VideoOS.Platform.ClientControl.PlaybackBuildInWorkSpaceId
                }
            };
    }
}
