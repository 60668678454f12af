/*
 * Runs queued camera exports on one background thread inside the Smart Client. Callers push
 * ExportTask objects into a static list through AddTask, and Run polls that list every two seconds
 * and takes the oldest task. For each task it checks free space on the drive named by the task's
 * path, pulls JPEG frames from the recorded span, and writes them to a new GUID-named folder,
 * recording each frame's file name and time in a DataTable. Progress and final state go out as
 * SmartClient messages, and on success an ExportResult is handed to a window opened on the UI
 * thread. Init starts the thread, and Close asks it to end once the current task is finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EvneVel.Client;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace EvneVel.Background
{
    /// <summary>
    /// A background plugin for VN Video Blurring
    /// </summary>
    public class EvneVelBackgroundPlugin : BackgroundPlugin
    {
        /// <summary>
        /// Worker thread created in Init; Run sets this back to null as its last step.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Loop condition for Run. It is checked only between tasks, so a running export always
        /// finishes before the loop can exit.
        /// </summary>
        private bool _stop = false;
        /// <summary>
        /// Set only by Close. After each task Run copies it into _stop, so that only Close can end
        /// the thread.
        /// </summary>
        private bool _closed = false;
        /// <summary>
        /// Task being processed in the current loop pass, or null when the queue was empty.
        /// </summary>
        private ExportTask _currentTask;
        /// <summary>
        /// FIFO queue shared by every instance because it is static. AddTask appends at the end and
        /// Run removes index 0, both under a lock on this list.
        /// </summary>
        static List<ExportTask> _exportTasks = new List<ExportTask>();
        internal static EvneVelSidePanelWpfUserControl UserControl { get; set; }
        /// <summary>
        /// Enqueues a task for the worker. Nothing starts at once: the task runs on a later poll,
        /// after any tasks queued before it.
        /// </summary>
        internal static void AddTask(ExportTask exTask)
        {
            lock (_exportTasks)
            {
                _exportTasks.Add(exTask);
            }
        }
        /// <summary>
        /// The public access to the plugins id.
        /// </summary>
        public override Guid Id
        {
            // Plugin identity, taken from the shared definition class.
            get { return EvneVelDefinition.EvneVelBackgroundPlugin; }
        }

        /// <summary>
        /// The name of the plugin. which will be used for display.
        /// </summary>
        public override string Name
        {
            get { return "GALLENIA Video Blurring Background Plugin"; }
        }

        /// <summary>
        /// Called when the background plugin have been loaded and the environment have been initialized so
        /// you are free to start using the Milestone Integration Platform SDK.
        /// </summary>
        public override void Init()
        {
            // Prepare and start the background thread
            _stop = false;
            _closed = false;
            // A new thread is created on each Init. Run reads _stop before every pass, so both
            // flags are reset first; otherwise a stale true would end the loop at once.
            _thread = new Thread(Run);
            _thread.Name = "EvneVel Background Thread";
            _thread.Start();
        }

        /// <summary>
        /// Wraps the status object in a message named "SmartClient.SmartClientMessageCommand" and
        /// sends it through the environment. messageId is used only in the log line, not in the
        /// message itself.
        /// </summary>
        private void SendSmartClientMessageCommand(object messageId, SmartClientMessageData smartClientMessageData)
        {
            EnvironmentManager.Instance.Log(false, "EvneVel background Task", "Send Message - MessageId = " + messageId);

            Message message = new Message("SmartClient.SmartClientMessageCommand", smartClientMessageData);
            EnvironmentManager.Instance.SendMessage(message);
        }

        /// <summary>
        /// Returns true only if a ready drive is named exactly diskDrive plus a backslash and has
        /// more than 1,073,741,824 bytes free. For example, "D:" matches "D:\" and passes with 2 GB
        /// free, but fails with exactly 1 GiB free. A first path segment that names no ready drive,
        /// such as the empty segment of a path starting with a backslash, gives false. Any
        /// exception is logged and also gives false.
        /// </summary>
        private static bool DiskSpaceOK(string diskDrive)
        {
            EnvironmentManager.Instance.Log(false, "EvneVel background Task", "Check driveFreeSpace for " + diskDrive);
            bool isfreespaceok = false;
            long drivestotalfreespace = 0;

            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady == true)
                    {
                        if (drive.Name == (diskDrive + "\\"))
                        {
                            drivestotalfreespace = drive.TotalFreeSpace; //in bytes
                            EnvironmentManager.Instance.Log(false, "EvneVel background Task", "driveFreeSpace = " + drivestotalfreespace);
                            if (drivestotalfreespace > 1024 * 1024 * 1024)
                            {
                                isfreespaceok = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(false, "EvneVel background Task", "Check driveFreeSpace failed " + ex.Message);
            }
            return isfreespaceok;
        }

        /// <summary>
        /// Called when the background plugin is being closed down because Management Client or 
        /// Smart Client / Matrix application is shut down.
        /// </summary>
        public override void Close()
        {
            // _closed is set before _stop so that Run, which copies _closed into _stop after each
            // task, keeps the stop request.
            _closed = true;
            _stop = true;
        }

        /// <summary>
        /// The environments that will allow this plugin to initialize.
        /// We enable this plugin in Smart Client
        /// </summary>
        public override List<EnvironmentType> TargetEnvironments
        {
            // Limits loading to the Smart Client. Each read builds a new list.
            get { return new List<EnvironmentType> { EnvironmentType.SmartClient }; }
        }


        /// <summary>
        /// The main code of the background thread.
        /// </summary>
        private void Run()
        {
            EnvironmentManager.Instance.Log(false, "EvneVel background thread", "Now starting...", null);

            while (_stop == false)
            {
                _currentTask = null;
                //Check if we have new tasks in the queue
                lock (_exportTasks)
                {
                    if (_exportTasks.Count > 0)
                    {
                        // Takes the oldest task and removes it inside the same lock, so a task is
                        // handed out once and AddTask cannot change the list meanwhile.
                        _currentTask = _exportTasks[0];
                        _exportTasks.Remove(_currentTask);
                    }
                }

                if (_currentTask != null)
                {
                    //Do task

                    string[] imagePath = _currentTask.ImagesPath.Split('\\');
                    // The drive is the first backslash-separated segment of ImagesPath. For
                    // example, "E:\Exports\Cam" gives "E:".
                    bool isfreespaceok = DiskSpaceOK(imagePath[0]);
                    EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "isDriveSizeOK: " + isfreespaceok);
                    EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "SaveImagesWithTimeLapse - Started");
                    EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "Camera: " + _currentTask.Item.Name);
                    EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "Image Folder Path: " + _currentTask.ImagesPath);
                    EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "Is Licensed: " + _currentTask.IsLicensed);
                    if (!isfreespaceok)
                    {
                        // The task is dropped, not put back, after its Error status is sent. The
                        // stop set here lasts only until _stop is reset from _closed below.
                        _stop = true;
                        EnvironmentManager.Instance.Log(false, "EvneVelBackgroundPlugin", "isDriveSizeOK: False, Stoping process");
                        _currentTask.ExportMessageData.TaskState = SmartClientMessageDataTaskState.Error;
                        _currentTask.ExportMessageData.Message = "Cancelled, insufficent disk space (less than 1GB Free). Please select another export location.";
                        _currentTask.ExportMessageData.IsClosable = true;
                        _currentTask.ExportMessageData.ButtonText = "";
                        SendSmartClientMessageCommand(_currentTask.ExportMessageData.MessageId, _currentTask.ExportMessageData);
                    }
                    else
                    {
                        // The InProgress status is sent before any frames are read, so the client
                        // sees the task start even if the first frame takes time.
                        _currentTask.ExportMessageData.TaskState = SmartClientMessageDataTaskState.InProgress;
                        _currentTask.ExportMessageData.IsClosable = false;
                        _currentTask.ExportMessageData.ButtonText = "";
                        SendSmartClientMessageCommand(_currentTask.ExportMessageData.MessageId, _currentTask.ExportMessageData);

                        // One row is added per saved frame. This method fills only FileName and
                        // ExportDT; the remaining columns stay DBNull and are passed on unchanged
                        // in the ExportResult.
                        System.Data.DataTable exportFilesDataTable = new System.Data.DataTable();

                        System.Data.DataColumn exportDTDataColumn = new System.Data.DataColumn("ExportDT", typeof(System.DateTime));
                        System.Data.DataColumn fileNameDataColumn = new System.Data.DataColumn("FileName", typeof(System.String));
                        System.Data.DataColumn imageWidthDataColumn = new System.Data.DataColumn("ImageWidth", typeof(System.Int32));
                        System.Data.DataColumn imageHeightDataColumn = new System.Data.DataColumn("ImageHeight", typeof(System.Int32));
                        System.Data.DataColumn yDataColumn = new System.Data.DataColumn("Y", typeof(System.Double));
                        System.Data.DataColumn xDataColumn = new System.Data.DataColumn("X", typeof(System.Double));
                        System.Data.DataColumn rectangleWidthDataColumn = new System.Data.DataColumn("RectangleWidth", typeof(System.Double));
                        System.Data.DataColumn rectangleHeightDataColumn = new System.Data.DataColumn("RectangleHeight", typeof(System.Double));
                        System.Data.DataColumn widthRatioDataColumn = new System.Data.DataColumn("WidthRatio", typeof(System.Double));
                        System.Data.DataColumn heightRatioDataColumn = new System.Data.DataColumn("HeightRatio", typeof(System.Double));

                        exportFilesDataTable.Columns.Add(exportDTDataColumn);
                        exportFilesDataTable.Columns.Add(fileNameDataColumn);
                        exportFilesDataTable.Columns.Add(imageWidthDataColumn);
                        exportFilesDataTable.Columns.Add(imageHeightDataColumn);
                        exportFilesDataTable.Columns.Add(yDataColumn);
                        exportFilesDataTable.Columns.Add(xDataColumn);
                        exportFilesDataTable.Columns.Add(rectangleWidthDataColumn);
                        exportFilesDataTable.Columns.Add(rectangleHeightDataColumn);
                        exportFilesDataTable.Columns.Add(widthRatioDataColumn);
                        exportFilesDataTable.Columns.Add(heightRatioDataColumn);

                        // Compression 100 is set before Init. The source is closed once the frame
                        // loop ends.
                        JPEGVideoSource jpSource = new JPEGVideoSource(_currentTask.Item);
                        jpSource.Compression = 100;
                        jpSource.Init();

                        DateTime nextDate = _currentTask.Start;
                        // The first frame is the one nearest to Start, which may be null if none
                        // is found. In that case SaveImage's catch logs the failure and no file is
                        // written, but a row is still added.
                        JPEGData jpgData = jpSource.GetNearest(nextDate) as JPEGData;

                        // The first file name and row time come from the task's Start, not from
                        // the frame's own time. Later frames use their own timestamps.
                        string fileName = getExportFileName(_currentTask.Item.Name, _currentTask.Start.ToLocalTime().ToString("yyyyMMddHHmmssfff") + ".jpg");

                        System.Data.DataRow newExportFileDataRow = exportFilesDataTable.NewRow();

                        newExportFileDataRow["FileName"] = fileName;
                        newExportFileDataRow["ExportDT"] = _currentTask.Start.ToLocalTime();

                        exportFilesDataTable.Rows.Add(newExportFileDataRow);

                        string guidFolderName = Guid.NewGuid().ToString();

                        Util.CheckandCreateFolder(_currentTask.ImagesPath, guidFolderName);
                        // Every export gets a fresh GUID-named folder under ImagesPath, so
                        // repeated exports of the same camera and span do not collide. A "Blurred"
                        // subfolder is also created inside it.
                        string imageSaveFolderName = _currentTask.ImagesPath + "\\" + guidFolderName;

                        Util.CheckandCreateFolder(imageSaveFolderName, "Blurred");

                        SaveImage(jpgData, imageSaveFolderName, fileName, _currentTask.IsLicensed);

                        // The end check runs before the next frame is fetched, so the last saved
                        // frame can be at or after End. A null frame from GetNext ends the loop
                        // early.
                        while (nextDate < _currentTask.End)
                        {
                            jpgData = jpSource.GetNext() as JPEGData;
                            if (jpgData == null)
                            {
                                break;
                            }

                            fileName = getExportFileName(_currentTask.Item.Name, jpgData.DateTime.ToLocalTime().ToString("yyyyMMddHHmmssfff") + ".jpg");

                            SaveImage(jpgData, imageSaveFolderName, fileName, _currentTask.IsLicensed);


                            newExportFileDataRow = exportFilesDataTable.NewRow();
                            newExportFileDataRow["FileName"] = fileName;
                            newExportFileDataRow["ExportDT"] = jpgData.DateTime.ToLocalTime();

                            exportFilesDataTable.Rows.Add(newExportFileDataRow);

                            // Progress is sent after each frame except the first. For example,
                            // with a ten-minute span and a frame 150 s after Start, the progress
                            // is 0.25.
                            _currentTask.ExportMessageData.TaskProgress = CalculateProgress(_currentTask.Start, _currentTask.End, jpgData.DateTime);
                            SendSmartClientMessageCommand(_currentTask.ExportMessageData.MessageId, _currentTask.ExportMessageData);

                            nextDate = jpgData.DateTime;
                        }
                        jpSource.Close();

                        EnvironmentManager.Instance.Log(false, "EvneVel", "SaveImages - Snapshots Collection Complete");

                        // Complete is sent even when some frames failed to save, because SaveImage
                        // only logs its errors.
                        _currentTask.ExportMessageData.TaskState = SmartClientMessageDataTaskState.Complete;
                        _currentTask.ExportMessageData.Message = "";
                        _currentTask.ExportMessageData.IsClosable = true;
                        _currentTask.ExportMessageData.ButtonText = "";
                        SendSmartClientMessageCommand(_currentTask.ExportMessageData.MessageId, _currentTask.ExportMessageData);


                        ExportResult exportResult = new ExportResult();
                        exportResult.CameraName = _currentTask.Item.Name;
                        exportResult.ImagesPath = imageSaveFolderName;
                        exportResult.VideoOutputPath = _currentTask.ImagesPath;
                        exportResult.ExportedFiles = exportFilesDataTable;
                        exportResult.LicensedTo = _currentTask.LicensedTo;
                        exportResult.IsLicensed = _currentTask.IsLicensed;

                      

                        // Invoke blocks this thread until the UI thread has created and shown the
                        // window. The window gets the main window as owner and the ExportResult as
                        // input. Show does not wait for the window to close, so polling resumes
                        // afterwards.
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            GALLENIAVideoBlurring galleniaVideoBlurring = new GALLENIAVideoBlurring();
                            galleniaVideoBlurring.Owner = System.Windows.Application.Current.MainWindow;
                            galleniaVideoBlurring.ExportResult = exportResult;
                            galleniaVideoBlurring.Show();
                        });
                    }
                    _stop = _closed; // the disk-space stop ends this task only; Close ends the thread
                }
                // Polling interval. It also runs after each task, so at most one task starts every
                // two seconds.
                Thread.Sleep(2000);
            }
            // Reached only after _stop stays true, which after a task means Close was called.
            _thread = null;
        }

        /// <summary>
        /// Trims the camera name, replaces &lt; &gt; : | ? * \ and / with '-', then appends " - "
        /// and the given suffix. For example, " Door/Left " with a 17-digit timestamp and ".jpg"
        /// becomes "Door-Left - " followed by that timestamp and ".jpg".
        /// </summary>
        private string getExportFileName(string cameraName, string start)
        {
            return cameraName.Trim()
                .Replace('<', '-').Replace('>', '-').Replace(':', '-').Replace('|', '-').Replace('?', '-').Replace('*', '-').Replace('\\','-').Replace('/','-') + " - " + start;
        }

        /// <summary>
        /// Decodes a private copy of the frame bytes into an Image and saves it under savePath.
        /// Licensed frames are re-saved unchanged. Unlicensed frames first get three lines of
        /// centered white text. Any failure, including a null frame, is logged as an error and
        /// swallowed, so the caller keeps going.
        /// </summary>
        private static void SaveImage(JPEGData jpgData, string savePath, string fileName, bool isLicensed)
        {
            try
            {
                if (isLicensed)
                {
                    int iLength = jpgData.Bytes.GetLength(0);
                    byte[] image = new byte[iLength];
                    System.Array.Copy(jpgData.Bytes, 0, image, 0, iLength);
                    MemoryStream imageStream = new MemoryStream(image, 0, image.Length);

                    System.Drawing.Image newimage = System.Drawing.Image.FromStream(imageStream);
                    newimage.Save(savePath + "\\" + fileName);
                }
                else
                {
                    int iLength = jpgData.Bytes.GetLength(0);
                    byte[] image = new byte[iLength];
                    System.Array.Copy(jpgData.Bytes, 0, image, 0, iLength);
                    MemoryStream imageStream = new MemoryStream(image, 0, image.Length);

                    System.Drawing.Image bitImage = System.Drawing.Image.FromStream(imageStream);
                    System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bitImage);

                    float sizeRatio = 0.04f;
                    // Font height is 4% of the shorter side. For example, a 1920x1080 frame gives
                    // 43.2 px.
                    float adjustableFontSize = Math.Min(bitImage.Width, bitImage.Height) * sizeRatio;

                    System.Drawing.Color fontColor = System.Drawing.Color.White;

                    gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    int x = (bitImage.Width / 2);
                    // The first line is centered 20 px above the image center. For a 1920x1080
                    // frame that is x 960, y 520.
                    int y = (bitImage.Height / 2) - 20;

                    System.Drawing.StringFormat sft = new System.Drawing.StringFormat();

                    sft.Alignment = System.Drawing.StringAlignment.Center;
                    sft.LineAlignment = System.Drawing.StringAlignment.Center;

                    System.Drawing.Font objFont = new System.Drawing.Font("Arial", adjustableFontSize, System.Drawing.GraphicsUnit.Pixel);

                    gfx.DrawString("Example Vendor Video Blurring Plugin", objFont, new System.Drawing.SolidBrush(fontColor), new System.Drawing.Point(x, y), sft);

                    // Each next line moves down by the truncated font size plus 10. In the
                    // 1920x1080 example this gives 573 and then 626.
                    y += (int)adjustableFontSize + 10;
                    gfx.DrawString("For License Information Please Contact", objFont, new System.Drawing.SolidBrush(fontColor), new System.Drawing.Point(x, y), sft);

                    y += (int)adjustableFontSize + 10;
                    gfx.DrawString("info@examplevendor.example", objFont, new System.Drawing.SolidBrush(fontColor), new System.Drawing.Point(x, y), sft);

                    bitImage.Save(savePath + "\\" + fileName);
                }
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, "EvneVel background thread Save Image", "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the elapsed fraction of the span, clamped to 0 before start and 1 after end. For
        /// example, start 10:00:00, end 10:10:00 and current 10:02:30 give 150 / 600 = 0.25. When
        /// start equals end and current equals both, the result is 0.0 / 0.0, which is NaN and not
        /// an exception.
        /// </summary>
        private static double CalculateProgress(DateTime start, DateTime end, DateTime current)
        {
            if (current < start) return 0;
            if (current > end) return 1;
            double total = (end - start).TotalSeconds;
            double done = (current - start).TotalSeconds;
            return done / total;
        }
    }
}
