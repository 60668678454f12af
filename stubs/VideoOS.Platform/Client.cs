// Stands in for the client's SDK (VideoOS.Platform.Client): plain base classes for the client's panels.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace VideoOS.Platform.Client
{
    public abstract class SettingsPanelPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Title { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract UserControl GenerateUserControl();
        public abstract void CloseUserControl();
        public abstract bool TrySaveChanges(out string errorMessage);

        public void LoadProperties(bool reset)
        {
        }

        public void SaveProperties(bool global)
        {
        }
    }

    public abstract class SidePanelPlugin
    {
        public abstract void Init();
        public abstract void Close();
        public abstract SidePanelWpfUserControl GenerateWpfUserControl();
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract List<SidePanelPlaceDefinition> SidePanelPlaceDefinitions { get; }
    }

    public class SidePanelWpfUserControl : UserControl
    {
        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }
    }

    public class SidePanelPlaceDefinition
    {
        public List<WorkSpaceState> WorkSpaceStates { get; set; }
        public Guid WorkSpaceId { get; set; }
    }

    /// <summary>
    /// The SDK's WorkSpaceState also has a Setup value; this stub defines only Normal.
    /// </summary>
    public enum WorkSpaceState
    {
        Normal
    }
}
