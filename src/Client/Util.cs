/*
 * Static helpers for the plugin's data folder under CommonApplicationData\GALLENIA\EvneVel, the
 * License.xml and Settings.xml files kept there, ffmpeg-based blurring and video encoding, and
 * file cleanup. CheckandCreateFolder has to run before SaveLicense or SaveSettings, because
 * StreamWriter does not create missing folders. Every ffmpeg helper starts the executable at
 * ffmpegFile, drains its output, waits, and treats a nonzero exit code as failure.
 * ApplyGaussianBlur and CreateVideo log such failures and return normally, whereas
 * ApplyGaussianBlurWithMask and ApplyGaussianBlurToBoundingBox pass them to the caller.
 */
using System.Diagnostics;
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;
using VideoOS.Platform;
using Timer = System.Timers.Timer;



namespace EvneVel.Client
{    
    class Util
    {
        /// <summary>
        /// Absolute path used by every ffmpeg helper; it is a writable static field, so assigning
        /// it redirects all later calls.
        /// </summary>
        internal static string ffmpegFile = "C:\\Program Files\\Milestone\\XProtect Smart Client\\MIPPlugins\\EvneVel\\ffmpeg\\bin\\ffmpeg.exe";

        //https://ffmpeg.org/ffmpeg.html
        // https://ffmpeg.org/ffmpeg-filters.html

        internal static void CheckandCreateFolder()
        {
            try
            {
                // Creates GALLENIA first, then EvneVel inside it; each step is skipped when the
                // folder already exists, so repeated calls change nothing.
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA"))
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                  "GALLENIA");
                    System.IO.Directory.CreateDirectory(path);
                }

                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel"))
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                  "GALLENIA\\EvneVel");
                    System.IO.Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Joins path and folderName with a backslash and creates that folder when absent; errors
        /// propagate to the caller.
        /// </summary>
        internal static void CheckandCreateFolder(string path, string folderName)
        {
            try
            {
                if (!Directory.Exists(path + "\\" + folderName))
                {
                    System.IO.Directory.CreateDirectory(path + "\\" + folderName);
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        /// <summary>
        /// A non-empty key overwrites License.xml. Null or empty input re-reads the stored key and
        /// writes it back, so the file keeps its key; with no file, an empty LicenseKey element is
        /// written. A file lacking the LicenseKey node throws to the caller.
        /// </summary>
        internal static void SaveLicense(string licenseKey)
        {
            
            try
            {
                //custom license file formatting
                if (string.IsNullOrEmpty(licenseKey))
                {
                    if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml"))
                    {
                        try
                        {
                            XmlDocument document = new XmlDocument();
                            document.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml");

                            XmlNode LicenseKeyNode = document.DocumentElement.SelectSingleNode("/Settings/LicenseKey");

                            licenseKey = LicenseKeyNode.InnerText;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }

                using (StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\License.xml"))
                {
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    writer.WriteLine("<Settings>");
                    // The key is written as raw text, not XML-escaped; Base64 from License.Encrypt
                    // holds only letters, digits, '+', '/' and '=', none of which need escaping.
                    writer.WriteLine("<LicenseKey>" + licenseKey + "</LicenseKey>");
                    writer.WriteLine("</Settings>");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes maxVideoLength as given, without checking that it is numeric; null or empty
        /// leaves any existing file unchanged, and LoadSettings copes with bad values.
        /// </summary>
        internal static void SaveSettings(string maxVideoLength)
        {
            
            try
            {                
                if (!string.IsNullOrEmpty(maxVideoLength))
                {
                    // custom settings file formatting
                    using (StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\Settings.xml"))
                    {
                        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        writer.WriteLine("<Settings>");
                        writer.WriteLine("<MaxVideoLength>" + maxVideoLength + "</MaxVideoLength>");
                        writer.WriteLine("</Settings>");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the stored maximum video length, falling back to 120 when the file or node is
        /// missing, the text is empty or not an integer, or the value exceeds 999. Examples: "300"
        /// gives 300, "1500" gives 120, "abc" gives 120; zero and negative values pass through.
        /// </summary>
        internal static int LoadSettings()
        {
            
            int defaultMaxLength = 120;

            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\Settings.xml"))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GALLENIA\\EvneVel\\Settings.xml");

                    XmlNode MaxVideoLengthNode = document.DocumentElement.SelectSingleNode("/Settings/MaxVideoLength");

                    if (!string.IsNullOrEmpty(MaxVideoLengthNode.InnerText))
                    {
                        defaultMaxLength = Convert.ToInt32(MaxVideoLengthNode.InnerText);
                    }

                    if (defaultMaxLength > 999) 
                    {
                        defaultMaxLength = 120;
                    }
                }
                catch
                {
                }
            }

            return defaultMaxLength;
        }
        /// <summary>
        /// Blurs the whole input with ffmpeg's gblur filter. Failures, including a missing ffmpeg
        /// executable, are logged and swallowed, so callers never see them as exceptions.
        /// </summary>
        internal static void ApplyGaussianBlur(string inputFilePath, string outputFilePath, double sigma)
        { 
            // Sigma uses the invariant culture so 2.5 stays "2.5" rather than "2,5" under a
            // comma-decimal culture. -loglevel error limits stderr to error messages, which become
            // the exception text below.
            string arg = $" -loglevel error -i \"{inputFilePath}\" -vf \"gblur=sigma={sigma.ToString(CultureInfo.InvariantCulture)}\" \"{outputFilePath}\"";

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegFile,
                    Arguments = arg,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                process.Start();

                // Stderr is read asynchronously while stdout is read to the end; reading both
                // synchronously one after the other could stall if ffmpeg filled the pipe not yet
                // being read.
                var errorReading = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReading.Result;

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    // Thrown inside the try so the catch below logs it together with ffmpeg's
                    // error text.
                    throw new Exception("FFmpeg error: " + error);
                }
            }
            catch (Exception ex)
            {
                process.Close();

                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "ApplyGaussianBlur: " + ex.Message);

            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Copies the input unchanged, overwriting an existing output file; errors are logged, not
        /// thrown.
        /// </summary>
        internal static void ApplyNoBlur(string inputFilePath, string outputFilePath)
        {

            try
            {
                // No blur, simply copy the input file to the output file
                File.Copy(inputFilePath, outputFilePath, true);
            }
            catch (Exception ex) 
            {
                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "ApplyNoBlur: " + ex.Message);
            } 
        }

        /// <summary>
        /// Blurs the whole frame with boxblur (radius sigma, one pass), then pastes back an
        /// unblurred width×height crop, so only that rectangle stays sharp. ffmpeg's crop and
        /// overlay take x and y as the top-left corner, so centerX and centerY act as left and top
        /// edges: width 200, height 100, centerX 50, centerY 40 keeps columns 50–249 and rows
        /// 40–139 sharp. Errors propagate to the caller.
        /// </summary>
        internal static void ApplyGaussianBlurWithMask(string inputFilePath, string outputFilePath, int width, int height, int centerX, int centerY, double sigma)
        {            
            string filter = $"[0:v]boxblur={sigma.ToString(CultureInfo.InvariantCulture)}:1[blurred];\r\n" +
                                $"                                [0:v]crop=w={width}:h={height}:x={centerX}:y={centerY}[unblurred];\r\n" +
                                $"                                [blurred][unblurred]overlay=x={centerX}:y={centerY}";

            string arg = " -loglevel error -i \"" + inputFilePath + "\" -filter_complex \"" + filter + "\" \"" + outputFilePath + "\"";

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegFile,
                    Arguments = arg,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                process.Start();

                var errorReading = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReading.Result;

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new Exception("FFmpeg error: " + error);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Opposite of ApplyGaussianBlurWithMask: crops the width×height rectangle at top-left
        /// (centerX, centerY), applies gblur to that crop only and overlays it at the same spot, so
        /// only the rectangle is blurred. Errors are rethrown to the caller.
        /// </summary>
        internal static void ApplyGaussianBlurToBoundingBox(string inputFilePath, string outputFilePath, int width, int height, int centerX, int centerY, double sigma)
        {
            
            string filter = $"[0:v]crop=w={width}:h={height}:x={centerX}:y={centerY}[cropped];\r\n" +
                            $"                            [cropped]gblur=sigma={sigma.ToString(CultureInfo.InvariantCulture)}[blurred];\r\n" +
                            $"                            [0:v][blurred]overlay=x={centerX}:y={centerY}";

            string arg = "-loglevel error -i \"" + inputFilePath + "\" -filter_complex \"" + filter + "\" \"" + outputFilePath + "\"";

            // Define the FFmpeg process
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegFile,
                    Arguments = arg,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                process.Start();

                var errorReading = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReading.Result;

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new Exception("FFmpeg error: " + error);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Encodes the image input at FPS frames per second into AV1 with libsvtav1 at CRF 35; a
        /// higher CRF gives smaller files and lower quality. Failures are logged and swallowed, as
        /// in ApplyGaussianBlur.
        /// </summary>
        internal static void CreateVideo(int FPS, string imgInput, string outputVideo)
        {            
            string arg = $" -loglevel error -framerate {FPS} -i \"{imgInput}\" -c:v libsvtav1 -crf 35 \"{outputVideo}\"";

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegFile,
                    Arguments = arg,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                process.Start();

                var errorReading = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReading.Result;

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new Exception("FFmpeg error: " + error);
                }
            }
            catch (Exception ex)
            {
                process.Close();

                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "CreateVideo: " + ex.Message);

            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Deletes .jpg files directly in dirPath, not in subfolders; the first failure is logged
        /// and ends the loop, leaving later files in place.
        /// </summary>
        internal static void FileCleanUp(string dirPath)
        {
            try
            {
                string[] allimgFilePaths = Directory.GetFiles(dirPath, "*.jpg");
                foreach (string imgfilePath in allimgFilePaths)
                {
                    if (File.Exists(imgfilePath))
                    {
                        File.Delete(imgfilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "FileCleanUp: " + ex.Message);   
            }
        }

        /// <summary>
        /// Recursively deletes the folder and its contents; a missing path is ignored and every
        /// exception type is logged the same way, never thrown.
        /// </summary>
        internal static void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "DeleteDirectory: " + ex.Message);
            }
            catch (IOException ex)
            {
                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "DeleteDirectory: " + ex.Message);
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, "EvneVelBackgroundPlugin", "DeleteDirectory: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns filePath if unused, otherwise appends _1, _2, … to the base name until a name is
        /// free: with clip.mp4 and clip_1.mp4 present it returns clip_2.mp4 in the same folder.
        /// Suffixes go onto the name as given, so input clip_1.mp4 can yield clip_1_1.mp4.
        /// </summary>
        internal static string GetAvailableFileName(string filePath) 
        {
            string directory = Path.GetDirectoryName(filePath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            int counter = 1;
            string newFilePath = filePath;

            while (FileExists(newFilePath))
            {
                newFilePath = System.IO.Path.Combine(directory, $"{fileNameWithoutExtension}_{counter}{extension}");
                counter++;
            }

            return newFilePath;
        }
        /// <summary>
        /// Same result as File.Exists, which reports false for null, empty or inaccessible paths
        /// instead of throwing.
        /// </summary>
        private static bool FileExists(string filePath)
        {
            // Check if file with the same path already exists
            if (File.Exists(filePath))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
