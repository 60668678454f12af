/*
 * Holds the data passed around for one video export job. ExportTask carries the camera item, time
 * range, destination paths, license state and the client progress message. ExportResult groups a
 * camera name, the same paths, the license state and a DataTable of exported files.
 */
using System;
using System.Data;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace EvneVel.Background
{
    internal class ExportTask
    {
        internal Item Item { get; set; }
        internal string ImagesPath { get; set; }
        internal string VideoOutputPath { get; set; }

        internal DateTime Start { get; set; }
        internal DateTime End { get; set; }
        internal double TotalSeconds { get; set; }

        internal SmartClientMessageData ExportMessageData { get; set; }

        internal bool IsLicensed { get; set; }
        internal string LicensedTo { get; set; }
    }

    internal class ExportResult
    {
        internal string CameraName { get; set; }
        internal string ImagesPath { get; set; }
        internal string VideoOutputPath { get; set; }

        internal DataTable ExportedFiles { get; set; }

        internal bool IsLicensed { get; set; }
        internal string LicensedTo { get; set; }
    }
}
