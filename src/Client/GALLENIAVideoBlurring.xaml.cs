/*
 * A WPF window for stepping or playing through exported JPEG frames, marking a rectangle on each
 * frame with the mouse, and rendering a blurred MP4 from them. The DataTable _dtFileNames is the
 * shared per-frame store: each row holds FileName, ExportDT, the mark (X, Y, RectangleWidth,
 * RectangleHeight in canvas units, DBNull when unmarked) and the WidthRatio/HeightRatio scale
 * factors. Buttons, the arrow-key timer and the slider move _rowIndex, then call LoadImage and
 * ShowRectangle. btnCreateBlur_Click turns every row into a blurred frame through Util on a
 * background task, then encodes the frames at the rate GetFPS estimated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvneVel.Background;
using System.Diagnostics;
using VideoOS.Platform;

namespace EvneVel.Client
{
    /// <summary>
    /// Interaction logic for GALLENIAVideoBlurring.xaml
    /// </summary>
    public partial class GALLENIAVideoBlurring : Window
    {
        /// <summary>
        /// Supplies the frame table, image and video folders and the license state; it must be
        /// assigned before the window loads, because Window_Loaded reads it at once.
        /// </summary>
        internal ExportResult ExportResult;
        private DataTable _dtFileNames;
        /// <summary>
        /// Frames-per-second estimate from GetFPS, used for the playback timer interval and as the
        /// output video rate; GetFPS never sets it below 1.
        /// </summary>
        private double _FPS;
        /// <summary>
        /// Built as ImagesPath plus "\Blurred\", so a trailing backslash is already present and
        /// frame file names are appended directly.
        /// </summary>
        private string _blurredImagesFolderPath;
        /// <summary>
        /// Index of the frame on screen; the navigation handlers step it back after an overrun, so
        /// it stays within 0..Rows.Count-1.
        /// </summary>
        private int _rowIndex = 0;
        private double _blurSigma;
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Holding an arrow key repeats key-down events; this flag stops each repeat from starting
        /// another timer.
        /// </summary>
        private bool _isTimerRunning;
        /// <summary>
        /// Direction that Timer_Tick steps in: true moves to the next row, false to the previous
        /// one.
        /// </summary>
        private bool _playingForward;
        /// <summary>
        /// Last pointer position relative to PictureCanvas, saved by Window_MouseMove; the press,
        /// wheel and right-click handlers test this saved value against the canvas bounds.
        /// </summary>
        private System.Windows.Point _mousePoint;
        /// <summary>
        /// Cursor rectangle size captured on the last mouse move; this is the size stored into rows
        /// while drawing.
        /// </summary>
        private double _rectangleWidth;
        private double _rectangleHeight;
        /// <summary>
        /// Set by a left press inside the canvas and cleared on release; while set, moving the
        /// mouse or reaching another frame stamps the current rectangle onto that frame.
        /// </summary>
        private bool _isMousePressed = false;
        /// <summary>
        /// Size of the loaded bitmap; imageSnapshot_LayoutUpdated divides it by the displayed size
        /// to get WidthRatio and HeightRatio.
        /// </summary>
        private double _imageWidth;
        private double _imageHeight;
        /// <summary>
        /// Created for each export and disposed and nulled when the export ends, so a non-null
        /// value means an export is running that Window_Closing can cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public GALLENIAVideoBlurring()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _dtFileNames = ExportResult.ExportedFiles;
            // GetFPS runs first because it also sets the position slider's Maximum from the row
            // count.
            GetFPS(_dtFileNames);

            // For example, an ImagesPath of "C:\x" gives "C:\x\Blurred\".
            _blurredImagesFolderPath = ExportResult.ImagesPath + @"\Blurred\";

            _rowIndex = 0;
            LoadImage();

            // The slider is set to level 2 before the handler is attached, so the change does not
            // reach SlBlurLevel_ValueChanged; sigma is set here to 40, the value level 2 maps to.
            _blurSigma = 40;
            slBlurLevel.Value = 2;
            slBlurLevel.ValueChanged += SlBlurLevel_ValueChanged;

            if (ExportResult.IsLicensed)
            {
                lblLicensedTo.Content = "Licensed To: " + ExportResult.LicensedTo;
            }
            else
            {
                lblLicensedTo.Content = "Unlicensed";
            }
        }

        private void LoadImage()
        {
            // Reading the bytes into memory first means the decoder works on a MemoryStream rather
            // than the file itself.
            byte[] data = File.ReadAllBytes(ExportResult.ImagesPath + @"\" + _dtFileNames.Rows[_rowIndex]["FileName"]?.ToString());

            BitmapImage image = new BitmapImage();
            using (MemoryStream ms = new MemoryStream(data))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap stays usable after
                // the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
            }
            // BitmapImage.Width and Height are device-independent units (pixels × 96 / dpi), equal
            // to pixel counts only for 96-dpi images.
            _imageWidth = image.Width;
            _imageHeight = image.Height;

            _dtFileNames.Rows[_rowIndex]["ImageWidth"] = _imageWidth;
            _dtFileNames.Rows[_rowIndex]["ImageHeight"] = _imageHeight;
                   
            imageSnapshot.Source = image;

            tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");

            // The start and end labels come from the first and last rows in table order, not from
            // sorted timestamps.
            tbStart.Text = ((DateTime)_dtFileNames.Rows[0]["ExportDT"]).ToString("HH:mm:ss.fff");
            tbEnd.Text = ((DateTime)_dtFileNames.Rows[_dtFileNames.Rows.Count - 1]["ExportDT"]).ToString("HH:mm:ss.fff");
        }

        private void SlBlurLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Maps slider positions 0..5 to sigma 10, 20, 40, 60, 80, 100; for example, position 3
            // gives 60. A value matching no case leaves sigma unchanged.
            switch (slBlurLevel.Value)
            {
                case 0:
                    _blurSigma = 10;
                    break;
                case 1:
                    _blurSigma = 20;
                    break;
                case 2:
                    _blurSigma = 40;
                    break;
                case 3:
                    _blurSigma = 60;
                    break;
                case 4:
                    _blurSigma = 80;
                    break;
                case 5:
                    _blurSigma = 100;
                    break;
                default:
                    break;
            }
        }

        private void GetFPS(DataTable table)
        {
            // Example: 50 rows spanning 10:00:00.000 to 10:00:04.900 give 4.9 s, and 50 / 4.9 ≈
            // 10.2 rounds to 10 fps. If every timestamp is equal, the span is 0 and the row count
            // itself is used as the rate.
            if (table.Rows.Count > 1)
            {
                // Collect ExportDT from the DataTable and sort it
                List<DateTime> dates = table.AsEnumerable().Select(row => row.Field<DateTime>("ExportDT")).OrderBy(dt => dt).ToList();

                // Get the first and last timestamps
                DateTime startDT = dates.First();
                DateTime endDT = dates.Last();

                // Calculate the total difference of the timestamps in seconds
                double totalTimeSpan = (endDT - startDT).TotalSeconds;

                // Number of images divided by the total time span gives an indication of the FPS
                // at least one frame a second, so that playback and the video have a rate
                _FPS = Math.Max(1, Math.Round(totalTimeSpan > 0 ? table.Rows.Count / totalTimeSpan : table.Rows.Count));

                // Slider positions are row indexes, so the last position is Rows.Count - 1; with a
                // single row this line is not reached.
                ImagePositionSlider.Maximum = table.Rows.Count - 1;
            }
            else
            {
                // With a single row there is no time span to measure: one frame a second
                _FPS = 1;
            }
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Going below the first frame puts the index back to 0 and refreshes the overlay and
            // time label without reloading the image.
            _rowIndex--;
            if (_rowIndex >= 0)
            {
                LoadImage();
                // While the button is held, the rectangle is copied onto the newly shown frame
                // before ShowRectangle, so the overlay drawn includes it.
                if (_isMousePressed)
                {
                    _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                    _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                    _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                    _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                }

                ImagePositionSlider.Value = _rowIndex;
                ShowRectangle();
                tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
            }
            else
            {
                _rowIndex = 0;
                ImagePositionSlider.Value = _rowIndex;
                ShowRectangle();
                tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Past the last row, the index is stepped back and nothing else changes.
            _rowIndex++;
            if (_rowIndex < _dtFileNames.Rows.Count)
            {
                LoadImage();
                if (_isMousePressed)
                {
                    _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                    _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                    _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                    _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                }

                ImagePositionSlider.Value = _rowIndex;
                ShowRectangle();

                tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
            }
            else
            {
                _rowIndex--;
            }
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _mousePoint = e.GetPosition(PictureCanvas);
            _rectangleWidth = MouseRectangle.Width;
            _rectangleHeight = MouseRectangle.Height;
            // The cursor rectangle is centred on the pointer, so its top-left corner is the
            // pointer minus half the width and height.
            Canvas.SetLeft(MouseRectangle, _mousePoint.X - MouseRectangle.Width / 2);
            Canvas.SetTop(MouseRectangle, _mousePoint.Y - MouseRectangle.Height / 2);
            // A mark is recorded only while the pointer is within the canvas bounds; outside them
            // the cursor rectangle is hidden.
            if (_mousePoint.X >= 0 && _mousePoint.X <= PictureCanvas.ActualWidth && _mousePoint.Y >= 0 && _mousePoint.Y <= PictureCanvas.ActualHeight)
            {
                MouseRectangle.Visibility = System.Windows.Visibility.Visible;
                if (_isMousePressed)
                {
                    _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                    _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                    _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                    _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                    ShowRectangle();
                }
            }
            else
            {
                MouseRectangle.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Removes every overlay rectangle except the named cursor rectangle, then draws the
        /// current row's mark, if any, as a red box centred on its stored X and Y.
        /// </summary>
        private void ShowRectangle()
        {
            // Iterating from the end means removing a child does not shift the indexes still to be
            // visited.
            for (int i = PictureCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (PictureCanvas.Children[i] is Rectangle && ((Rectangle)PictureCanvas.Children[i]).Name != "MouseRectangle")
                {
                    PictureCanvas.Children.Remove(PictureCanvas.Children[i]);
                }
            }

            // DBNull.ToString() returns an empty string, so a row without a mark draws nothing.
            string yCoordinate = _dtFileNames.Rows[_rowIndex]["Y"].ToString();
            
            //We have this as it can only have Y valid if there is any value in that row.
            if (!string.IsNullOrWhiteSpace(yCoordinate)) 
            {
                Rectangle rectangleOverlay = new Rectangle
                {
                    Width = (double)_dtFileNames.Rows[_rowIndex]["RectangleWidth"],
                    Height = (double)_dtFileNames.Rows[_rowIndex]["RectangleHeight"],
                    Stroke = Brushes.Red,
                    StrokeThickness = 2
                };

                // Example: X = 100, Y = 80 and a 40×40 mark place the box's top-left corner at
                // (80, 60).
                Canvas.SetLeft(rectangleOverlay, (double)_dtFileNames.Rows[_rowIndex]["X"] - (double)_dtFileNames.Rows[_rowIndex]["RectangleWidth"] / 2);
                Canvas.SetTop(rectangleOverlay,  (double)_dtFileNames.Rows[_rowIndex]["Y"] - (double)_dtFileNames.Rows[_rowIndex]["RectangleHeight"] / 2);
                PictureCanvas.Children.Add(rectangleOverlay);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The bounds test uses the position saved by the last mouse move, and the stored mark
            // also uses it; only the cursor rectangle is placed from this event's own position.
            if (_mousePoint.X >= 0 && _mousePoint.X <= PictureCanvas.ActualWidth && _mousePoint.Y >= 0 && _mousePoint.Y <= PictureCanvas.ActualHeight)
            {
                _isMousePressed = true;
                System.Windows.Point mousePoint = e.GetPosition(PictureCanvas);
                Canvas.SetLeft(MouseRectangle, mousePoint.X - MouseRectangle.Width / 2);
                Canvas.SetTop(MouseRectangle, mousePoint.Y - MouseRectangle.Height / 2);
                MouseRectangle.Stroke = Brushes.Red;

                _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                ShowRectangle();
            }
            else
            {
                MouseRectangle.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button anywhere ends drawing; light green marks the cursor rectangle
            // as idle, red as drawing.
            _isMousePressed = false;
            MouseRectangle.Stroke = Brushes.LightGreen;            
        }

        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_mousePoint.X >= 0 && _mousePoint.X <= PictureCanvas.ActualWidth && _mousePoint.Y >= 0 && _mousePoint.Y <= PictureCanvas.ActualHeight)
            {
                // Each wheel notch grows both sides by 2; shrinking happens only while both sides
                // exceed 2.
                if (e.Delta > 0)
                {
                    MouseRectangle.Width += 2;
                    MouseRectangle.Height += 2;
                }
                else if (e.Delta < 0 && MouseRectangle.Width > 2 && MouseRectangle.Height > 2)
                {
                    MouseRectangle.Width -= 2;
                    MouseRectangle.Height -= 2;
                }

                // Writing the sizes into the text boxes triggers their TextChanged handlers, which
                // set the rectangle size from the text again.
                txtRectangleWidth.Text = MouseRectangle.Width.ToString();
                txtRectangleHeight.Text = MouseRectangle.Height.ToString();

                if (_rowIndex == 0)
                {
                    _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                    _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                    _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                    _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                }
            }
        }

        private void LoadTimer()
        {
            // Interval is 1000 ms divided by the speed factor times FPS; at 10 fps, position 0
            // gives 200 ms (half speed), 1 gives 100 ms and 2 gives 50 ms.
            double timerInterval = 0;
            switch (PlaybackSpeedSlider.Value)
            {
                case 0: timerInterval = 1000/ (0.5 * _FPS); break;
                case 1: timerInterval = 1000 / _FPS; break;
                case 2: timerInterval = 1000 / (2 * _FPS); break;
            }
            

            // A new DispatcherTimer is created for each press; its Tick runs on the UI thread, so
            // Timer_Tick can update controls directly.
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(timerInterval);

            _timer.Tick += Timer_Tick;
            _timer.Start();
            _isTimerRunning = true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Each tick repeats the next/previous button logic. At either end the index stays at
            // the boundary, and the timer keeps ticking until the arrow key is released.
            if (_playingForward)
            {
                _rowIndex++;
                if (_rowIndex < _dtFileNames.Rows.Count)
                {
                    LoadImage();
                    if (_isMousePressed)
                    {
                        _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                        _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                        _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                        _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                    }

                    ImagePositionSlider.Value = _rowIndex;
                    ShowRectangle();
                    tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
                }
                else
                {
                    _rowIndex--;
                }
            }
            else
            {
                _rowIndex--;
                if (_rowIndex >= 0)
                {
                    LoadImage();
                    if (_isMousePressed)
                    {
                        _dtFileNames.Rows[_rowIndex]["Y"] = _mousePoint.Y;
                        _dtFileNames.Rows[_rowIndex]["X"] = _mousePoint.X;
                        _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = _rectangleWidth;
                        _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = _rectangleHeight;
                    }

                    ImagePositionSlider.Value = _rowIndex;
                    ShowRectangle();
                    tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
                }
                else
                {
                    _rowIndex = 0;
                    ImagePositionSlider.Value = _rowIndex;
                    ShowRectangle();
                    tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Right plays forward and Left plays backward; either only starts when no timer is
            // running.
            if (e.Key == System.Windows.Input.Key.Right && !_isTimerRunning)
            {
                _playingForward = true;
                LoadTimer();
            }
            else if (e.Key == System.Windows.Input.Key.Left && !_isTimerRunning)
            {
                _playingForward = false;
                LoadTimer();
            }
      
        }

        private void Window_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Releasing either arrow stops whichever playback is running.
            if (e.Key == System.Windows.Input.Key.Right && _isTimerRunning)
            {
                _timer.Stop();
                _isTimerRunning = false;
            }
            else if (e.Key == System.Windows.Input.Key.Left && _isTimerRunning)
            {
                _timer.Stop();
                _isTimerRunning = false;
            }
           
        }

        private void slImagePosition_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Convert.ToInt32 rounds the slider value to the nearest whole number, with halves
            // rounding to the even neighbour; for example, 2.5 gives 2. Only the upper bound is
            // checked here.
            _rowIndex = Convert.ToInt32(ImagePositionSlider.Value);
            if (_rowIndex < _dtFileNames.Rows.Count)
            {
                LoadImage();
                ShowRectangle();
                tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
            }
        }

        private async void btnCreateBlur_Click(object sender, RoutedEventArgs e)
        {
            // The token is cancelled by Window_Closing; it is checked only before encoding, so the
            // frame loop runs to its end either way.
            _cancellationTokenSource = new CancellationTokenSource();
            cbBlurWhat.IsEnabled = false;
            var videoPathAndName = string.Empty;
            ShowProcessing showProcessing = null;
            try
            {
                showProcessing = new ShowProcessing { Owner = this };
                showProcessing.Show();
                btnCreateBlur.IsEnabled = false;

                // Combo index 0 selects blurring outside the box; any other index blurs only
                // inside it. The choice is read here on the UI thread, because the worker task
                // cannot read controls.
                bool blurBackground = true;
                if (cbBlurWhat.SelectedIndex != 0)
                {
                    blurBackground = false;
                }
                await Task.Run
                (
                    () =>
                    {
                        int fileIndex = 0;
                        foreach (DataRow fileRow in _dtFileNames.Rows)
                        {
                            string nameprefix = "blurred";
                            // Frames are numbered by their position in the table, for example
                            // blurred0000.jpg and blurred0001.jpg, which matches the printf-style
                            // pattern "blurred%04d.jpg" passed to CreateVideo.
                            string blurredFileName = string.Format("{0}{1:D4}.jpg", nameprefix, fileIndex);

                            string yCoordinateString = fileRow["Y"].ToString();
                            if (!string.IsNullOrWhiteSpace(yCoordinateString))
                            {
                                // The ratios convert canvas units to image pixels; for example, a
                                // 1920-pixel-wide image shown 960 units wide gives a ratio of 2.
                                double widthRatio = (double)fileRow["WidthRatio"];
                                double heightRatio = (double)fileRow["HeightRatio"];

                                int boxWidth = (int)Math.Round((double)fileRow["RectangleWidth"] * widthRatio);
                                int boxHeight = (int)Math.Round((double)fileRow["RectangleHeight"] * heightRatio);
                                double originalY = (double)fileRow["Y"];
                                double originalX = (double)fileRow["X"];
                                // The stored X and Y are the box centre, so half the scaled size
                                // is subtracted. Example: X = 100, a width of 40 and a ratio of 2
                                // give boxWidth 80 and boxX = 200 - 40 = 160. boxWidth / 2 is
                                // integer division, so an odd width of 81 subtracts 40.
                                int boxY = (int)Math.Round(originalY * heightRatio - boxHeight / 2);
                                int boxX = (int)Math.Round(originalX * widthRatio - boxWidth / 2);

                                if (blurBackground)
                                {
                                    Util.ApplyGaussianBlurWithMask(ExportResult.ImagesPath + @"\" + fileRow["FileName"]?.ToString(), _blurredImagesFolderPath + blurredFileName, boxWidth, boxHeight, boxX, boxY, _blurSigma);
                                }
                                else
                                {
                                    Util.ApplyGaussianBlurToBoundingBox(ExportResult.ImagesPath + @"\" + fileRow["FileName"]?.ToString(), _blurredImagesFolderPath + blurredFileName, boxWidth, boxHeight, boxX, boxY, _blurSigma);
                                }
                            }
                            else
                            {
                                // Unmarked frames are blurred whole in background mode and passed
                                // through Util.ApplyNoBlur in box mode.
                                if (blurBackground)
                                {
                                    Util.ApplyGaussianBlur(ExportResult.ImagesPath + @"\" + fileRow["FileName"]?.ToString(), _blurredImagesFolderPath + blurredFileName, _blurSigma);
                                }
                                else
                                {
                                    Util.ApplyNoBlur(ExportResult.ImagesPath + @"\" + fileRow["FileName"]?.ToString(), _blurredImagesFolderPath + blurredFileName);
                                }
                                
                            }

                            fileIndex++;
                        }

                        // Unlicensed exports get a watermark stamped onto every blurred frame
                        // before encoding.
                        if (!ExportResult.IsLicensed)
                        {
                            AddWaterMark(_blurredImagesFolderPath);
                        }

                        // The name comes from the first row's file with ".jpg" replaced; for
                        // example, "cam0001.jpg" becomes "cam0001_output_video.mp4", which is then
                        // passed to Util.GetAvailableFileName.
                        videoPathAndName = Util.GetAvailableFileName(ExportResult.VideoOutputPath + @"\" + _dtFileNames.Rows[0]["FileName"].ToString().Replace(".jpg", "_output_video.mp4"));

                        if (!_cancellationTokenSource.IsCancellationRequested)
                        {
                            // The frame rate is rounded to a whole number because the encoder call
                            // takes an int.
                            Util.CreateVideo((int)Math.Round(_FPS), _blurredImagesFolderPath + "blurred%04d.jpg", videoPathAndName);
                        }
                    }
                 );

                showProcessing.Close();
                btnCreateBlur.IsEnabled = true;

                // The link window opens only when the export was not cancelled by closing the
                // window.
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    ShowLinkToVideo showLinkToVideo = new ShowLinkToVideo { Owner = this, FilePath = videoPathAndName, FileName = videoPathAndName };
                    showLinkToVideo.Show();
                }
            }
            catch (Exception ex)
            {
                showProcessing?.Close();
                btnCreateBlur.IsEnabled = true;
                MessageBox.Show($"Failed to create the blurred video: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, failure and cancellation. The token source is disposed and
                // nulled so Window_Closing does not cancel a disposed source.
                Util.FileCleanUp(_blurredImagesFolderPath);
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                cbBlurWhat.IsEnabled = true;
            }
        }

        private void AddWaterMark(string folderPath)
        {
            try
            {
                // Rewrites every JPG in the folder with three centred lines of white text. The
                // font size is 4% of the shorter side; for example, 1920×1080 gives 43.2 px. Lines
                // are spaced (int)43.2 + 10 = 53 px apart, starting 20 px above the centre.
                IEnumerable<string> fileEntries = Directory.GetFiles(folderPath, "*.jpg");

                foreach (string fileName in fileEntries)
                {
                    // The image is loaded from an in-memory copy of the bytes rather than directly
                    // from the file, and is then saved back over that same file name.
                    MemoryStream ms = new MemoryStream(File.ReadAllBytes(fileName));
                    System.Drawing.Image image = System.Drawing.Image.FromStream(ms);

                    System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
                    float factor = 0.04f;
                    float adjustableFontSize = Math.Min(image.Width, image.Height) * factor;

                    System.Drawing.Color watermarkColor = System.Drawing.Color.White;

                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    int xPosition = image.Width / 2;
                    int yPosition = image.Height / 2 - 20;

                    var stringFormat = new System.Drawing.StringFormat();
                    stringFormat.Alignment = System.Drawing.StringAlignment.Center;
                    stringFormat.LineAlignment = System.Drawing.StringAlignment.Center;

                    System.Drawing.Font drawFont = new System.Drawing.Font("Arial", adjustableFontSize, System.Drawing.GraphicsUnit.Pixel);
                    graphics.DrawString("Example Vision Video Blurring Plugin", drawFont, new System.Drawing.SolidBrush(watermarkColor), new System.Drawing.Point(xPosition, yPosition), stringFormat);

                    yPosition += (int)adjustableFontSize + 10;
                    graphics.DrawString("For License Information Please Contact", drawFont, new System.Drawing.SolidBrush(watermarkColor), new System.Drawing.Point(xPosition, yPosition), stringFormat);

                    yPosition += (int)adjustableFontSize + 10;
                    graphics.DrawString("info@examplevision.example", drawFont, new System.Drawing.SolidBrush(watermarkColor), new System.Drawing.Point(xPosition, yPosition), stringFormat);

                    image.Save(fileName);
                }
            }
            catch
            {
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling makes a running export skip video creation.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
            // The exported images folder holds the source frames and, inside it, the Blurred
            // folder.
            Util.DeleteDirectory(ExportResult.ImagesPath);
            slBlurLevel.ValueChanged -= SlBlurLevel_ValueChanged;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Removes all overlays, clears the mark columns on every row to DBNull, and returns to
            // the first frame. WidthRatio and HeightRatio are left as they are.
            for (int i = PictureCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (PictureCanvas.Children[i] is Rectangle && ((Rectangle)PictureCanvas.Children[i]).Name != "MouseRectangle")
                {
                    PictureCanvas.Children.Remove(PictureCanvas.Children[i]);
                }
            }

            foreach (DataRow fileRow in _dtFileNames.Rows)
            {
                fileRow["Y"] = DBNull.Value;
                fileRow["X"] = DBNull.Value;
                fileRow["RectangleWidth"] = DBNull.Value;
                fileRow["RectangleHeight"] = DBNull.Value;
            }
            
            _rowIndex = 0;
            ImagePositionSlider.Value = 0;
            LoadImage();
        }

        private void Slider_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Window_PreviewKeyDown tunnels to the window before it reaches the slider, so arrow
            // keys still drive playback; marking them handled here keeps the slider from also
            // stepping.
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                e.Handled = true;
            }
        }

        private void ImagePositionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _rowIndex = Convert.ToInt32(ImagePositionSlider.Value);
            if (_rowIndex < _dtFileNames.Rows.Count)
            {
                LoadImage();
                ShowRectangle();
                tbCurrentDT.Text = ((DateTime)_dtFileNames.Rows[_rowIndex]["ExportDT"]).ToString("HH:mm:ss.fff");
            }
        }

        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking inside the canvas removes the mark from the current frame only.
            if (_mousePoint.X >= 0 && _mousePoint.X <= PictureCanvas.ActualWidth && _mousePoint.Y >= 0 && _mousePoint.Y <= PictureCanvas.ActualHeight)
            {
                for (int i = PictureCanvas.Children.Count - 1; i >= 0; i--)
                {
                    if (PictureCanvas.Children[i] is Rectangle && ((Rectangle)PictureCanvas.Children[i]).Name != "MouseRectangle")
                    {
                        PictureCanvas.Children.Remove(PictureCanvas.Children[i]);
                    }
                }

                _dtFileNames.Rows[_rowIndex]["Y"] = DBNull.Value;
                _dtFileNames.Rows[_rowIndex]["X"] = DBNull.Value;
                _dtFileNames.Rows[_rowIndex]["RectangleWidth"] = DBNull.Value;
                _dtFileNames.Rows[_rowIndex]["RectangleHeight"] = DBNull.Value;
            }

        }

        private void txtRectangleWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtRectangleWidth.Text))
            {
                MouseRectangle.Width = Convert.ToDouble(txtRectangleWidth.Text);
            }
        }

        private void txtRectangleHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtRectangleHeight.Text))
            {
                MouseRectangle.Height = Convert.ToDouble(txtRectangleHeight.Text);
            }
        }

        private void PreviewTextInput_Numeric(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string text)
        {
            // The pattern matches any run of non-digits, so text counts as numeric only when it is
            // all digits or empty; "12" passes, while "1.5" and "-3" fail.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }

        private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste is accepted only as a string of digits; pastes that are not text are
            // cancelled.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));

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

        private void Hyperlink_Click(object sender, RoutedEventArgs e) 
        {
            try
            {
                string helpFilePath = @"C:\Program Files\Milestone\XProtect Smart Client\MIPPlugins\EvneVel\Image_Blurring_Controls.pdf";

                if (!string.IsNullOrEmpty(helpFilePath))
                {
                    // Open the help file using the default PDF viewer
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = helpFilePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open the Help file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void imageSnapshot_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires on many layout passes; a width of zero means the image has not
            // been laid out yet.
            if (imageSnapshot.ActualWidth > 0.00)
            {
                // The canvas is made 4 units larger than the displayed image in each direction.
                PictureCanvas.Width = imageSnapshot.ActualWidth + 4;
                PictureCanvas.Height = imageSnapshot.ActualHeight + 4;
                // Setting Width and Height to the current displayed size fixes the image at that
                // size for later frames.
                imageSnapshot.Width = imageSnapshot.ActualWidth;
                imageSnapshot.Height = imageSnapshot.ActualHeight;
                PictureCanvas.Margin = new Thickness(10);
                // Ratios of bitmap size to displayed size, stored on the current row for use
                // during export; for example, 1280×720 shown at 640×360 gives 2 for both.
                _dtFileNames.Rows[_rowIndex]["WidthRatio"] = _imageWidth / imageSnapshot.ActualWidth;
                _dtFileNames.Rows[_rowIndex]["HeightRatio"] = _imageHeight / imageSnapshot.ActualHeight;
            }
        }
    }
}
