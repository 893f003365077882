/*
 * Downloads Bing's image of the day for today and, optionally, a number of earlier days, and saves
 * each one as a PNG, either from the command line or from a Windows service. For each day, GetJson
 * reads the archive metadata and builds a BDIData that holds the base URL, date, title,
 * description and save path. DownloadBackground uses that data to pick a size through HEAD probes
 * and fetch the image, and SaveBackground can draw the text onto it before writing the file. Main
 * chooses between service mode, a debugger run and command parsing, and service commands run
 * before any download. The registry helpers keep the service settings that the installer writes
 * and the service reads back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BingDailyImage
{
    /// <summary>
    /// Holds only static members; the running state for one day is the BDIData value that is passed
    /// from one step to the next.
    /// </summary>
    public class BingDailyImage
    {
        #region Structures and enums

        public enum TextPosition
        {
            Top,
            Bottom
        }
        #endregion

        /// <summary>
        /// Reads the metadata for one image from Bing's archive endpoint, where idx is the number
        /// of days before today, so 0 is the current image and 1 is the one before it. It throws
        /// when the image can't be read, and both callers catch that for each day.
        /// </summary>
        private static BDIData GetJson(int daysBack, string saveFolder)
        {
            var data = new BDIData();

            using (WebClient wc = new WebClient())
            {
                // The base URL comes from the BingUrl app setting, and n=1 asks for exactly one
                // image, which is why index 0 is the only one read below.
                var url = $"{ConfigurationManager.AppSettings["BingUrl"]}/HPImageArchive.aspx?format=js&idx={daysBack}&n=1&mkt=en-US";
                wc.Encoding = System.Text.Encoding.UTF8;
                var rawJsonResponse = wc.DownloadString(url);

                // The body is parsed into a loose JSON tree, and fields such as images, urlbase
                // and startdate are then read by name; a field that is missing only fails when it
                // is accessed.
                data.ImageJson = JsonConvert.DeserializeObject<Object>(rawJsonResponse);
            }

            if (data.ImageJson == null)
            {

                // The date in this message is computed from the local clock, not from any date
                // returned by the service.
                throw new ApplicationException($"Bing image for {DateTime.Now.AddDays(-daysBack).ToString("yyyy-MM-dd")} does not exist anymore.");
            }


            // urlbase is a server-relative path with no size or extension; GetResolutionExtension
            // later adds a suffix such as _1920x1080.jpg to it.
            data.ImageUrlBase = $"{ConfigurationManager.AppSettings["BingUrl"]}{data.ImageJson.images[0].urlbase}";
            var unformattedDate = (string)data.ImageJson.images[0].startdate;

            // startdate comes as eight digits in yyyyMMdd form and is cut into yyyy-MM-dd. This
            // text also becomes the file name, so each day maps to one PNG.
            data.ImageDate = $"{unformattedDate.Substring(0, 4)}-{unformattedDate.Substring(4, 2)}-{unformattedDate.Substring(6, 2)}";

            Console.WriteLine($"Downloading Bing Image of the Day for {data.ImageDate}.");

            var fullDescription = (string)data.ImageJson.images[0].copyright;
            data.ImageTitle = fullDescription.Substring(0, fullDescription.IndexOf(" ("));
            var hsArrayCount = data.ImageJson.images[0].hs.Count;
            // Every desc in the hs array is appended with a trailing space, and the Trim below
            // removes the final one.
            for (int i = 0; i < hsArrayCount; ++i)
            {
                data.ImageDescription += (string)data.ImageJson.images[0].hs[i].desc + " ";
            }


            // "..." becomes a single ellipsis first, so its last dot followed by a space is not
            // caught by the ". " rule. Then each sentence and each colon ends a line, so "A. B: C"
            // turns into "A.\nB:\nC" for drawing on the image.
            data.ImageDescription = data.ImageDescription
                .Trim()
                .Replace("...", "…")
                    .Replace(". ", ".\n")
                    .Replace(": ", ":\n");

            data.ImageTitle = data.ImageTitle.Trim();

            // The file is always written as PNG, even though the source is JPEG, so the existence
            // checks elsewhere look for this exact name.
            data.SavePath = Path.Combine(saveFolder, $"{data.ImageDate}.png");

            return data;
        }

        /// <summary>
        /// Tells whether a URL answers with 200 OK. Any other status makes GetResponse throw, and
        /// every exception, network errors included, is turned into false.
        /// </summary>
        private static bool WebsiteExists(string url)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.KeepAlive = false;
                // HEAD asks for headers only, so probing several sizes doesn't download several
                // images.
                webRequest.Method = "HEAD";
                using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    return webResponse.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the image at the size that GetResolutionExtension finds, and it issues those
        /// HEAD probes before the GET. The caller owns the returned Image and disposes it.
        /// </summary>
        private static System.Drawing.Image DownloadBackground(BDIData data)
        {
            Console.Write("Downloading background... ");

            // When no probe succeeds, the last suffix tried is still used, so a failing GET throws
            // here and the caller's per-day catch reports it.
            var webRequest = (HttpWebRequest)WebRequest.Create(data.ImageUrlBase + GetResolutionExtension(data.ImageUrlBase));
            webRequest.KeepAlive = false;

            using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                // GDI+ reads from the image's stream for as long as the image lives, so the body is
                // copied into a stream that outlives the response.
                var imageStream = new MemoryStream();
                webResponse.GetResponseStream().CopyTo(imageStream);
                return System.Drawing.Image.FromStream(imageStream);
            }
        }

        /// <summary>
        /// Decides between three modes: running under the service control manager, running the
        /// service in-process for debugging, or handling command-line switches.
        /// </summary>
        private static void Main(string[] args)
        {
            // This one service instance is used in both service mode and debugger mode.
            var servicesToRun = new ServiceBase[] { new BingDailyImageService() };

            // The service control manager starts the process without a user session, so
            // non-interactive means "run as a service" and no command line is parsed. Mono calls
            // every process non-interactive, so there only a start by mono-service is a service.
            if (Type.GetType("Mono.Runtime") == null ? !Environment.UserInteractive : Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe"))
            {
                ServiceBase.Run(servicesToRun);
                return;
            }
            else if (Debugger.IsAttached)
            {
                // A debugger-attached run starts the service in this console, without the service
                // control manager.
                RunInteractiveServices(servicesToRun);
                return;
            }
            else
            {
                try
                {
                    // Get commands from input
                    var argsList = new List<string>(args).ConvertAll(d => d.ToLower().Replace("/", "-"));
                    bool showHelp = false;
                    bool downloadImage = false;

                    // The header prints on every command-line run, before any switch is checked.
                    DisplayUsageHeader();

                    // Get number of days, default is current image
                    var days = 0;
                    // The local days starts at 0, so -c alone fetches only today's image.
                    if (HasCommandLineCommand(argsList, "-c"))
                        downloadImage = true;

                    // Get number of days, default is 14
                    if (HasCommandLineCommand(argsList, "-d"))
                    {
                        // A bare -d, or -d followed by a value that isn't a number, takes the
                        // default from GetCommandLineDValue; a negative number makes the download
                        // loop run zero times.
                        days = GetCommandLineDValue(argsList);
                        downloadImage = true;
                    }

                    // Get text position, default is bottom
                    TextPosition textPosition = TextPosition.Bottom;
                    bool addText = false;
                    // -t and -b set downloadImage, but images are only fetched when -c or -d is
                    // also given; otherwise nothing is downloaded and, unless a service command
                    // ran, usage is printed.
                    if (HasCommandLineCommand(argsList, "-t"))
                    {
                        addText = true;
                        textPosition = GetCommandLineTValue(argsList);
                        downloadImage = true;
                    }

                    // Set image(s) as background
                    bool setAsBackground = false;
                    if (HasCommandLineCommand(argsList, "-b"))
                    {
                        setAsBackground = true;
                        downloadImage = true;
                    }

                    // Get save folder
                    var saveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Bing Wallpapers");
                    // When -f is given, the folder has to exist already, while the default
                    // Pictures folder is created on demand further down.
                    if (HasCommandLineCommand(argsList, "-f"))
                    {
                        // Path.Combine with a single argument returns it unchanged, and quotes
                        // were already removed in GetCommandLineFValue.
                        var specFolder = Path.Combine(GetCommandLineFValue(argsList));
                        if (Directory.Exists(specFolder))
                            saveFolder = specFolder;
                        else
                            throw new ApplicationException($"Invalid download folder specified ({specFolder}).");
                    }

                    #region Service handling

                    // Try installing the service
                    if (HasServiceCommand(argsList, "install"))
                    {
                        // Each of the five service commands checks for admin rights on its own,
                        // and a failed check throws straight to the outer catch, so any later
                        // commands don't run.
                        if (!Helpers.IsAdministrator())
                            throw new ApplicationException("Need administrative permissions to run this command.");

                        // The folder and text options parsed above are stored for the service
                        // together with this fixed timeout, which RegistryWriteValues raises to at
                        // least the configured default.
                        BingDailyImageServiceInstaller.InstallService(saveFolder, 3600000, addText, textPosition);
                        showHelp = true;
                    }

                    // Try starting the service
                    if (HasServiceCommand(argsList, "start"))
                    {
                        if (!Helpers.IsAdministrator())
                            throw new ApplicationException("Need administrative permissions to run this command.");

                        BingDailyImageServiceInstaller.StartService();
                        showHelp = true;
                    }

                    // Try stopping the service
                    if (HasServiceCommand(argsList, "stop"))
                    {
                        if (!Helpers.IsAdministrator())
                            throw new ApplicationException("Need administrative permissions to run this command.");

                        BingDailyImageServiceInstaller.StopService();
                        showHelp = true;
                    }

                    // Try uninstalling the service
                    if (HasServiceCommand(argsList, "uninstall"))
                    {
                        if (!Helpers.IsAdministrator())
                            throw new ApplicationException("Need administrative permissions to run this command.");

                        BingDailyImageServiceInstaller.UninstallService();
                        showHelp = true;
                    }

                    // Try querying the service status
                    if (HasServiceCommand(argsList, "query"))
                    {
                        if (!Helpers.IsAdministrator())
                            throw new ApplicationException("Need administrative permissions to run this command.");

                        BingDailyImageServiceInstaller.QueryService();
                        showHelp = true;
                    }

                    #endregion

                    //Try downloading images
                    if (downloadImage)
                    {
                        // Checked again because -t and -b alone also set downloadImage, yet only
                        // -c or -d say which days to fetch.
                        if (HasCommandLineCommand(argsList, "-c") || HasCommandLineCommand(argsList, "-d"))
                        {
                            try
                            {
                                // Create save folder if it doesn't exist
                                if (!Directory.Exists(saveFolder))
                                    Directory.CreateDirectory(saveFolder);
                            }
                            catch (Exception)
                            {
                                throw new ApplicationException($"Could not create folder ({saveFolder}).");
                            }

                            // The loop below counts from the oldest requested day down to today,
                            // so today's image is saved last. fileData keeps the data from the
                            // last GetJson that returned, which is what -b then uses.
                            BDIData fileData = new BDIData();

                            // Go through number of days
                            for (int daysBack = days; daysBack >= 0; daysBack--)
                            {
                                try
                                {
                                    // A failure anywhere for one day, whether fetching metadata,
                                    // downloading or saving, is caught below so the next day still
                                    // runs.
                                    fileData = GetJson(daysBack, saveFolder);
                                    Console.WriteLine($"Image date: {fileData.ImageDate}");
                                    Console.WriteLine($"Image title: {fileData.ImageTitle}");
                                    Console.WriteLine($"Image description: {fileData.ImageDescription}");

                                    // Disposing the Image after saving releases the GDI+ handle
                                    // and ends its use of the memory stream.
                                    using (var background = DownloadBackground(fileData))
                                        SaveBackground(background, fileData, addText, textPosition);
                                }
                                catch (Exception exception)
                                {
                                    // Per-day errors print in yellow and don't stop the run; only
                                    // errors outside this loop reach DisplayStartupException.
                                    DisplayException(exception.Message);
                                }

                                // A blank line goes between days, but not after the last one.
                                if (daysBack != 0)
                                    Console.WriteLine();
                            }

                            // Setting the wallpaper happens once, after all days, and its failure
                            // is reported without making the run fail.
                            try
                            {
                                // Set image as background
                                if (setAsBackground)
                                    SetDesktopBackground(fileData, PicturePosition.Fill);
                            }
                            catch (Exception exception)
                            {
                                DisplayException(exception.Message);
                            }

                            showHelp = true;
                        }
                    }

                    // Usage prints only when no action switch did anything, which includes running
                    // with no arguments.
                    if (!showHelp)
                        DisplayUsage();

                }
                catch (Exception e)
                {
                    // Errors during setup or from service commands end the run here with one white
                    // message.
                    DisplayStartupException(e);
                }
            }
        }

        /// <summary>
        /// Method called by the service
        /// </summary>
        /// <param name="saveFolder"></param>
        /// <param name="addText"></param>
        /// <param name="textPosition"></param>
        /// <returns>Log</returns>
        public static string RunFromService(string saveFolder, bool addText, TextPosition textPosition)
        {
            // Starts from the configured default count of days back, not from a parsed value, and
            // returns one log line per day.
            string log = string.Empty;
            // Unlike the console loop, a day whose PNG already exists is skipped, so repeated
            // service runs download only the missing days.
            for (int daysBack = Constants.BingDailyImageDefaultDaysBack; daysBack >= 0; daysBack--)
            {
                // As in the console loop, a failure for one day is logged and the loop moves on.
                try
                {
                    var fileData = GetJson(daysBack, saveFolder);
                    // The check uses the file name built from the image date, so a file saved with
                    // or without text counts the same.
                    if (File.Exists(fileData.SavePath))
                        log += $"Checked for {fileData.ImageDate}. Background already exists.\n";
                    else
                    {
                        log += $"Checked for {fileData.ImageDate}. Downloading background.\n";
                        using (var background = DownloadBackground(fileData))
                            SaveBackground(background, fileData, addText, textPosition);
                    }
                }
                catch (Exception exception)
                {
                    log += $"{exception.Message}\n";
                }
            }

            return log;
        }

        /// <summary>
        /// Lets a debugger run the service's start and stop logic in this console and waits for a
        /// key between them.
        /// </summary>
        private static void RunInteractiveServices(ServiceBase[] servicesToRun)
        {
            Console.WriteLine();
            Console.WriteLine("Start services in interactive mode.");
            Console.WriteLine();

            // OnStart and OnStop are protected members of ServiceBase, so they are called through
            // reflection, as the service control manager isn't involved.
            var onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var service in servicesToRun)
            {
                Console.Write("Starting {0} ... ", service.ServiceName);
                // OnStart is given an empty argument array, the same as a service started with no
                // parameters.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.WriteLine("Started.");
            }

            Console.WriteLine();
            Console.WriteLine("Press any key to stop services...");
            Console.ReadKey();
            Console.WriteLine();

            // The stop pass runs over the same array, so every service started above is stopped
            // after the key press.
            var onStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var service in servicesToRun)
            {
                Console.Write("Stopping {0} ... ", service.ServiceName);
                onStopMethod.Invoke(service, null);
                Console.WriteLine("Stopped.");
            }

            Console.WriteLine();
            Console.WriteLine("All services stopped.");

            // Main calls this method only while a debugger is attached, so this pause runs every
            // time and keeps the console open after the stop.
            if (Debugger.IsAttached)
            {
                Console.WriteLine();
                Console.Write("=== Press any key to quit ===");
                Console.ReadKey();
            }
        }


        #region Display methods

        public static void DisplayUsageHeader()
        {
            // UTF-8 output is set so that characters like "…" in titles print correctly.
            Console.OutputEncoding = new UTF8Encoding(false);

            Console.WriteLine("\n" +
                $"BingDailyImage v{Assembly.GetExecutingAssembly().GetName().Version.Major}.{Assembly.GetExecutingAssembly().GetName().Version.Minor} - " +
                "Download desktop wallpaper images from Bing" +
                $"\n{Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright}, Example Author" +
                "\nwww.wallpaper-tools.example\n");
        }

        /// <summary>
        /// The text lists the switches that Main and the command-line helpers accept, with -h among
        /// them.
        /// </summary>
        public static void DisplayUsage()
        {
            Console.WriteLine("Gets Bing Picture of the Day images for today and a specified number of days back.\n" +
                "\nUsage: BingDailyImage [-c] [-d [days]] [-f folder] [-t [top|bottom]] [-b]" +
                "\n   -c             Get current Bing image" +
                "\n   -d [days]      Specifies number of days to fetch." +
                "\n                  If you omit this parameter the tool will download" +
                "\n                  last two weeks (14 days) of Bing wallpapers." +
                "\n   -f             Set download folder" +
                "\n                  If you omit this parameter the folder will be" +
                "\n                  set to  - '%USERPROFILE%\\Pictures\\Bing Wallpapers'." +
                "\n   -t             Add text (image title and description) to images" +
                "\n                  You can specify text position [top, bottom]. Default is bottom." +
                "\n   -b             Set last downloaded image as desktop background" +
                "\n   -s install     Installs BingDailyImage as a system service" +
                "\n                  Use -f to specify service download folder path" +
                "\n                  Use -t to let service add text to images" +
                "\n   -s uninstall   Uninstalls BingDailyImage as a system service" +
                "\n   -s start       Starts BingDailyImage service" +
                "\n   -s stop        Stops BingDailyImage service" +
                "\n   -s query       Queries BingDailyImage service state" +
                "\n   -h             Displays help");
        }

        /// <summary>
        /// Used for errors that end the command-line run, printed in white with the colour reset
        /// afterwards.
        /// </summary>
        public static void DisplayStartupException(Exception exception)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(exception.Message);
            Console.ResetColor();
        }

        public static void DisplayNotification(string notification)
        {
            Console.WriteLine(notification);
        }

        /// <summary>
        /// Used for errors that don't end the run, such as a failed day or a failed wallpaper
        /// change, printed in yellow.
        /// </summary>
        public static void DisplayException(string exception)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(exception);
            Console.ResetColor();
        }
        #endregion

        #region Registry methods

        /// <summary>
        /// Writes the service settings under HKLM\Software, creating the two-level key path if
        /// needed, so it needs admin rights, which Main checks before installing.
        /// </summary>
        public static void RegistryWriteValues(string saveFolder, int timeout, bool addText, TextPosition textPosition)
        {
            // CreateSubKey does nothing when the key exists, and the key is then opened again with
            // write access so values can be set.
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey.CreateSubKey("request-response.com");
            var requestResponseKey = softwareKey.OpenSubKey("request-response.com", true);
            requestResponseKey.CreateSubKey("bdiwallsvc");
            var serviceKey = requestResponseKey.OpenSubKey("bdiwallsvc", true);

            serviceKey.SetValue("Folder", saveFolder);
            // The timeout is clamped from below to the default, and an int is stored as a DWORD.
            serviceKey.SetValue("Timeout", Math.Max(timeout, Constants.BingDailyImageServiceDefaultTimeout));
            // A bool is stored as the string "True" or "False", which Convert.ToBoolean reads back
            // in RegistryReadAddText.
            serviceKey.SetValue("AddText", addText);
            // The enum is not an int, so the registry stores its name, for example "Bottom".
            serviceKey.SetValue("TextPosition", textPosition);
        }

        /// <summary>
        /// Each read helper opens the key path for writing and creates any missing key, so a read
        /// on a fresh machine finds empty values instead of failing on a missing key.
        /// </summary>
        public static String RegistryReadFolder()
        {
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey.CreateSubKey("request-response.com");
            var requestResponseKey = softwareKey.OpenSubKey("request-response.com", true);
            requestResponseKey.CreateSubKey("bdiwallsvc");
            var serviceKey = requestResponseKey.OpenSubKey("bdiwallsvc", true);
            // A missing value comes back as null, which Convert.ToString turns into an empty
            // string.
            return Convert.ToString(serviceKey.GetValue("Folder"));
        }

        /// <summary>
        /// A missing value converts to 0, and Math.Max then gives the default timeout, so the
        /// result is never lower than that default.
        /// </summary>
        public static Int32 RegistryReadTimeout()
        {
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey.CreateSubKey("request-response.com");
            var requestResponseKey = softwareKey.OpenSubKey("request-response.com", true);
            requestResponseKey.CreateSubKey("bdiwallsvc");
            var serviceKey = requestResponseKey.OpenSubKey("bdiwallsvc", true);
            return Math.Max(Convert.ToInt32(serviceKey.GetValue("Timeout")), Constants.BingDailyImageServiceDefaultTimeout);
        }

        /// <summary>
        /// A missing value converts to false, so the service adds no text unless this was set at
        /// install.
        /// </summary>
        public static Boolean RegistryReadAddText()
        {
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey.CreateSubKey("request-response.com");
            var requestResponseKey = softwareKey.OpenSubKey("request-response.com", true);
            requestResponseKey.CreateSubKey("bdiwallsvc");
            var serviceKey = requestResponseKey.OpenSubKey("bdiwallsvc", true);
            return Convert.ToBoolean(serviceKey.GetValue("AddText"));
        }

        /// <summary>
        /// Parses the stored name case-insensitively, and anything that isn't a valid name falls
        /// back to Bottom.
        /// </summary>
        public static TextPosition RegistryReadTextPosition()
        {
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey.CreateSubKey("request-response.com");
            var requestResponseKey = softwareKey.OpenSubKey("request-response.com", true);
            requestResponseKey.CreateSubKey("bdiwallsvc");
            var serviceKey = requestResponseKey.OpenSubKey("bdiwallsvc", true);

            TextPosition textPosition = TextPosition.Bottom;

            // The enum is stored by its name. If TryParse fails, it sets the out value to
            // default(TextPosition), which is Top, so the Bottom assigned above is set again.
            if (!Enum.TryParse<TextPosition>(Convert.ToString(serviceKey.GetValue("TextPosition")), true, out textPosition))
                textPosition = TextPosition.Bottom;

            return textPosition;
        }

        /// <summary>
        /// Removes the service settings. When the parent key under Software holds only this
        /// service's subkey, the whole parent is deleted so no empty key is left behind.
        /// </summary>
        public static void RegistryDelete()
        {
            var softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            softwareKey = softwareKey.OpenSubKey("request-response.com", true);

            // A count of 1 is taken to mean the only subkey is this service's, so the tree is
            // deleted one level up through a fresh handle to Software.
            if (softwareKey.SubKeyCount == 1)
            {
                softwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
                softwareKey.DeleteSubKeyTree("request-response.com");
                return;
            }

            // With other subkeys present, only this service's subkey is removed and the parent is
            // kept.
            softwareKey.DeleteSubKeyTree("bdiwallsvc");
        }
        #endregion

        #region Nested native methods class

        /// <summary>
        /// Holds the P/Invoke declaration for the user32 call that SetDesktopBackground uses.
        /// </summary>
        internal sealed class NativeMethods
        {
            /// <summary>
            /// CharSet.Auto picks the wide-character form on current Windows, so the file path is
            /// passed as Unicode.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern int SystemParametersInfo(
                      int uAction,
                      int uParam,
                      string lpvParam,
                      int fuWinIni);
        }
        #endregion

        /// <summary>
        /// Draws the text onto the image itself when asked, then writes it as a PNG to the path
        /// from GetJson, replacing any file already there.
        /// </summary>
        private static void SaveBackground(Image backgroundImage, BDIData data, bool addText, TextPosition textPosition = TextPosition.Bottom)
        {
            if (addText)
            {
                Console.Write("Adding text to background... ");
                // WriteTextToImage changes the Image in place, so the text has to be drawn before
                // Save.
                WriteTextToImage(backgroundImage, data, textPosition);
            }

            // Any file already at the path is deleted before the new PNG is saved, which is why a
            // console rerun overwrites earlier images.
            Console.Write("Saving background... ");

            // Delete exisiting file
            if (File.Exists(data.SavePath))
                File.Delete(data.SavePath);

            // Save
            backgroundImage.Save(data.SavePath, System.Drawing.Imaging.ImageFormat.Png);

            // This line ends the progress output that the Console.Write calls above started.
            Console.Write("Done for {0}.\n", data.ImageDate);
        }

        /// <summary>
        /// Draws a semi-transparent black box with a bold title and a regular description, centred
        /// across the image and 10% of its height from the top or bottom edge.
        /// </summary>
        private static void WriteTextToImage(Image image, BDIData data, TextPosition textPos)
        {
            // The Graphics object draws straight into the image's pixels; it is disposed at the
            // end together with both fonts.
            var gDrawer = Graphics.FromImage(image);

            var fontFamily = "Consolas";
            var offsetFromText = 15;

            // Title
            var titleFont = new System.Drawing.Font(fontFamily, 14, System.Drawing.FontStyle.Bold, GraphicsUnit.Point);
            // MeasureString sizes the whole string, newlines included, so the description's line
            // breaks from GetJson set its height.
            var titleSizef = gDrawer.MeasureString(data.ImageTitle, titleFont);

            // Description
            var descriptionFont = new System.Drawing.Font(fontFamily, 11, System.Drawing.FontStyle.Regular, GraphicsUnit.Point);
            var descSizef = gDrawer.MeasureString(data.ImageDescription, descriptionFont);

            // Text background dimensions
            int bgTextWidth = Convert.ToInt32(Math.Max(titleSizef.Width, descSizef.Width) + 2 * offsetFromText);
            // Example: a 400x22 title and a 600x80 description give a box 600+30=630 wide and
            // 22+80+15=117 high, with text areas 615 wide.
            int bgTextHeight = Convert.ToInt32(titleSizef.Height + descSizef.Height + offsetFromText);

            // Text dimensions
            int textWidth = bgTextWidth - offsetFromText;
            int titleHeight = (int)titleSizef.Height;
            int descWidth = textWidth;
            int descHeight = (int)descSizef.Height;

            // Areas specification
            Rectangle bgTextRect;
            // On a 1920x1080 image, Top puts the box at y=108-30=78, and Bottom puts it at
            // y=1080-117-108-30=825, with x=(1920-630)/2=645 in both cases.
            if (textPos == TextPosition.Top)
                bgTextRect = new Rectangle((image.Width - bgTextWidth) / 2, Convert.ToInt32(image.Height * 0.1 - 2 * offsetFromText), bgTextWidth, bgTextHeight);
            else
                bgTextRect = new Rectangle((image.Width - bgTextWidth) / 2, Convert.ToInt32(image.Height - bgTextHeight - image.Height * 0.1 - 2 * offsetFromText), bgTextWidth, bgTextHeight);

            // The text areas are 15 pixels narrower than the box and centred the same way, and the
            // title starts 7 pixels below the box top, since 15/2 is an integer division.
            Rectangle titleRect = new Rectangle((image.Width - textWidth) / 2, bgTextRect.Y + offsetFromText / 2, textWidth, titleHeight);
            // The description starts right below the title's measured height, so the two blocks
            // don't overlap.
            Rectangle descRect = new Rectangle((image.Width - descWidth) / 2, titleRect.Y + titleRect.Height, descWidth, descHeight);

            // Draw rectangle, image title and description
            using (var bgTextBrush = new SolidBrush(Color.FromArgb(128, Color.Black)))
                gDrawer.FillRectangle(bgTextBrush, bgTextRect);
            // DrawString into a rectangle wraps and clips text to that rectangle, so the measured
            // sizes above decide how much text shows.
            gDrawer.DrawString(data.ImageTitle, titleFont, Brushes.White, titleRect);
            gDrawer.DrawString(data.ImageDescription, descriptionFont, Brushes.WhiteSmoke, descRect);

            titleFont.Dispose();
            descriptionFont.Dispose();
            gDrawer.Dispose();
        }

        /// <summary>
        /// Tries four sizes from largest to smallest with HEAD requests and returns the first one
        /// that exists, as a suffix such as _1920x1200.jpg for the base URL.
        /// </summary>
        private static string GetResolutionExtension(string url)
        {
            var resolutionExt = "1920x1200";
            var urlExt = "_" + resolutionExt + ".jpg";

            // Each probe is a separate network round trip, so in the worst case four HEAD requests
            // happen before the download.
            if (WebsiteExists(url + urlExt))
            {
                Console.WriteLine("Background for " + resolutionExt + " found.");
                return urlExt;
            }

            resolutionExt = "1920x1080";
            urlExt = "_" + resolutionExt + ".jpg";

            if (WebsiteExists(url + urlExt))
            {
                Console.WriteLine("Background for " + resolutionExt + " found.");
                return urlExt;
            }

            resolutionExt = "1366x768";
            urlExt = "_" + resolutionExt + ".jpg";

            if (WebsiteExists(url + urlExt))
            {
                Console.WriteLine("Background for " + resolutionExt + " found.");
                return urlExt;
            }

            resolutionExt = "1024x768";
            urlExt = "_" + resolutionExt + ".jpg";

            if (WebsiteExists(url + urlExt))
            {
                Console.WriteLine("Background for " + resolutionExt + " found.");
                return urlExt;
            }

            // When no size answers OK, the smallest suffix is returned anyway, and the download
            // then fails for that day.
            return urlExt;
        }

        /// <summary>
        /// The wallpaper layouts that SetDesktopBackground can write. Main only ever passes Fill.
        /// </summary>
        private enum PicturePosition
        {
            Tile,
            Center,
            Stretch,
            Fit,
            Fill
        }

        /// <summary>
        /// Writes the layout values to the current user's desktop settings and then passes the
        /// saved PNG path to SystemParametersInfo, so the wallpaper set is the file on disk, with
        /// any text drawn on it.
        /// </summary>
        private static void SetDesktopBackground(BDIData data, PicturePosition style)
        {
            Console.Write("Setting destop background... ");

            // Path.Combine gives "Control Panel\Desktop" on Windows, the key under HKCU opened
            // with write access.
            using (var key = Registry.CurrentUser.OpenSubKey(Path.Combine("Control Panel", "Desktop"), true))
            {
                // Each layout is a WallpaperStyle and TileWallpaper pair written as strings; Tile
                // and Center share style "0" and differ only in TileWallpaper.
                switch (style)
                {
                    case PicturePosition.Tile:
                        key.SetValue("WallpaperStyle", "0");
                        key.SetValue("TileWallpaper", "1");
                        break;
                    case PicturePosition.Center:
                        key.SetValue("WallpaperStyle", "0");
                        key.SetValue("TileWallpaper", "0");
                        break;
                    case PicturePosition.Stretch:
                        key.SetValue("WallpaperStyle", "2");
                        key.SetValue("TileWallpaper", "0");
                        break;
                    case PicturePosition.Fit:
                        key.SetValue("WallpaperStyle", "6");
                        key.SetValue("TileWallpaper", "0");
                        break;
                    case PicturePosition.Fill:
                        key.SetValue("WallpaperStyle", "10");
                        key.SetValue("TileWallpaper", "0");
                        break;
                }
            }

            // The registry values are written first so that this call finds the new layout when it
            // applies the image.
            NativeMethods.SystemParametersInfo(20, 0, data.SavePath, 0x1 | 0x2);

            Console.Write("Done.\n", data.ImageDate);
        }

        #region Command line management

        /// <summary>
        /// Returns true only when the first "-s" in the list is followed by the command, compared
        /// case-insensitively; a later "-s" isn't checked, so only one service command matches per
        /// run.
        /// </summary>
        public static Boolean HasServiceCommand(List<String> argsList, String command)
        {
            if (argsList == null || argsList.Count == 0 || String.IsNullOrWhiteSpace(command))
                return false;

            // Contains and IndexOf match the exact lower-cased item, so "-s" has to stand as its
            // own argument.
            if (argsList.Contains("-s"))
            {
                int i = argsList.IndexOf("-s");
                // The bounds check stops "-s" as the last argument from reading past the end of
                // the list.
                if (argsList.Count - 1 > i && argsList[i + 1].Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches whole arguments only, so "-d5" doesn't count as "-d"; null, empty lists and
        /// blank commands return false.
        /// </summary>
        public static Boolean HasCommandLineCommand(List<String> argsList, String command)
        {
            if (argsList == null || argsList.Count == 0 || String.IsNullOrWhiteSpace(command))
                return false;

            if (argsList.Contains(command))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the number after -d. When -d is the last argument, the default days-back constant
        /// is returned, and when the next item is not a whole number the same constant is returned.
        /// </summary>
        public static Int32 GetCommandLineDValue(List<String> argsList)
        {
            var command = "-d";
            var defaultValue = Constants.BingDailyImageDefaultDaysBack;

            if (argsList.Contains(command))
            {
                int i = argsList.IndexOf(command);
                // A failed TryParse sets defaultValue to 0, so the constant is returned directly
                // instead of that 0.
                if (argsList.Count - 1 > i && Int32.TryParse(argsList[i + 1], out defaultValue) == false)
                    return Constants.BingDailyImageDefaultDaysBack;

            }
            return defaultValue;
        }

        /// <summary>
        /// Reads an optional top or bottom after -t, matched case-insensitively; anything else, or
        /// nothing at all, gives Bottom.
        /// </summary>
        private static TextPosition GetCommandLineTValue(List<String> argsList)
        {
            var command = "-t";
            var defaultValue = TextPosition.Bottom;

            if (argsList.Contains(command))
            {
                int i = argsList.IndexOf(command);
                if (argsList.Count - 1 > i)
                {
                    // If the next word is not top or bottom, TryParse fails and sets the out value
                    // to Top, so Bottom is set again. With nothing after -t, the result stays Bottom.
                    if (!Enum.TryParse<TextPosition>(argsList[i + 1], true, out defaultValue))
                        defaultValue = TextPosition.Bottom;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the item after -f with single and double quotes removed, or an empty string when
        /// -f is the last argument.
        /// </summary>
        public static String GetCommandLineFValue(List<String> argsList)
        {
            var command = "-f";
            var defaultValue = String.Empty;

            if (argsList.Contains(command))
            {
                int i = argsList.IndexOf(command);
                if (argsList.Count - 1 > i)
                {
                    // The value has already been lower-cased and had slashes turned into dashes in
                    // Main, and this only removes quote characters.
                    defaultValue = argsList[i + 1].Replace("'", "").Replace("\"", "");
                }
            }
            return defaultValue;
        }

        #endregion

    }
}
