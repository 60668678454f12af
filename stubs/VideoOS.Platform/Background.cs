// Stands in for the client's SDK (VideoOS.Platform.Background): the plain base class of a background plugin.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract List<EnvironmentType> TargetEnvironments { get; }
    }
}
