/*
 * Runs as a console helper that updates a companion program. It requires exactly two arguments,
 * "act=update" and "ver=<value>", then checks connectivity and fetches and prints the latest
 * version string. It then downloads the update package asynchronously into a temporary folder
 * under the application directory. The download events are wired to the WebClient by the property
 * setter, and the completion handler hands off to GARVEREN_UnZip. That method extracts the package
 * with 7za.exe over the application directory, restarts the main program and ends the process.
 */
using branovia.My;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;

namespace branovia
{
    internal static class Module1
    {
        /// <summary>
        /// The client is assigned through the property rather than the backing field, so its
        /// progress and completion handlers are attached before Main starts a download.
        /// </summary>
        static Module1()
        {
            garveren_downloader = new WebClient();
            garveren_dir = MyProject.Application.Info.DirectoryPath;
            garveren_update_dir = Path.Combine(garveren_dir, "dl_temp");
        }

        private static WebClient _garveren_downloader;

        /// <summary>
        /// The synchronized setter moves both event handlers from the old client to the new one, so
        /// only the current client reports to the handlers.
        /// </summary>
        private static WebClient garveren_downloader
        {
            get
            {
                return _garveren_downloader;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                DownloadProgressChangedEventHandler progressChanged = new DownloadProgressChangedEventHandler(GARVEREN_Downloader_DownloadProgressChanged);
                AsyncCompletedEventHandler downloadCompleted = new AsyncCompletedEventHandler(GARVEREN_Downloader_DownloadFileCompleted);
                // Detaching first keeps a replaced client from still invoking the handlers; a null
                // old or new value is simply skipped.
                var webClient = _garveren_downloader;
                if (webClient != null)
                {
                    webClient.DownloadProgressChanged -= progressChanged;
                    webClient.DownloadFileCompleted -= downloadCompleted;
                }

                _garveren_downloader = value;
                webClient = _garveren_downloader;
                if (webClient != null)
                {
                    webClient.DownloadProgressChanged += progressChanged;
                    webClient.DownloadFileCompleted += downloadCompleted;
                }
            }
        }

        private static void GARVEREN_Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The leading "\r" returns the cursor to the start of the line, so each progress
            // report overwrites the previous one.
            Console.Write("{0}下載進度: {1}/{2} Bytes >>>>>>>>>> {3}%", "\r", e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
        }

        private static void GARVEREN_Downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation and errors both end the process after a keypress, so GARVEREN_UnZip
            // runs only for a download that completed without error.
            if (e.Cancelled)
            {
                Console.WriteLine();
                Console.WriteLine("下載更新包時發生錯誤，請重新下載主程式。");
                Console.WriteLine("error code: 0x0001");
                Console.ReadKey();
                Process.Start("https://y-w-y.example/").Dispose();
                Environment.Exit(0);
            }

            if (e.Error != null)
            {
                Console.WriteLine();
                Console.WriteLine("下載更新包時發生錯誤，請重新下載主程式。");
                Console.WriteLine("error code: 0x0002");
                Console.ReadKey();
                Process.Start("https://y-w-y.example/").Dispose();
                Environment.Exit(0);
            }

            // The empty WriteLine ends the progress line that was kept open with "\r".
            Console.WriteLine();
            Console.WriteLine("下載完成");
            GARVEREN_UnZip();
        }

        private static string garveren_dir;

        [STAThread]
        public static void Main()
        {
            Console.Title = "嗶哩嗶哩bilibili影片下載工具 - 更新小幫手";
            // Element 0 of GetCommandLineArgs is the program itself, which is why copying starts
            // at index 1.
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            var args = new ArrayList();
            for (int i = 1; i < commandLineArgs.Length; i++)
                args.Add(commandLineArgs[i]);

            // Order matters: for example "act=update ver=2.1" passes, while the same two arguments
            // swapped fail the "act" check.
            if (args.Count != 2)
            {
                Console.WriteLine("啟動參數錯誤，本程式僅支援從y-w-y.exe開啟");
                Console.ReadKey();
                Environment.Exit(0);
            }

            // Only the first two pieces after splitting on '=' are examined, so "ver=2=1" yields
            // "2", and "ver=" passes with an empty version.
            var actArg = args[0].ToString().Split('=');
            var verArg = args[1].ToString().Split('=');
            if (actArg.Length < 2 || actArg[0] != "act" || actArg[1] != "update")
            {
                Console.WriteLine("啟動參數錯誤，本程式僅支援從y-w-y.exe開啟");
                Console.ReadKey();
                Environment.Exit(0);
            }

            if (verArg.Length < 2 || verArg[0] != "ver")
            {
                Console.WriteLine("啟動參數錯誤，本程式僅支援從y-w-y.exe開啟");
                Console.ReadKey();
                Environment.Exit(0);
            }

            Console.WriteLine("嗶哩嗶哩bilibili影片下載工具 - 更新小幫手");
            Console.WriteLine("官方網站: https://y-w-y-.example");
            if (MyProject.Computer.Network.IsAvailable)
            {
                try
                {
                    // A failed ping becomes an exception so that it shares the exit path with any
                    // exception Ping itself throws.
                    if (!MyProject.Computer.Network.Ping("y-w-y.example"))
                        throw new PingException("y-w-y.example");
                }
                catch (Exception)
                {
                    Console.WriteLine("錯誤: 無法連線到y-w-y.example");
                    Console.ReadKey();
                    Environment.Exit(0);
                }
            }
            else
            {
                Console.WriteLine("錯誤: 檢測到目前的網路無法連線，請確認你的網路是否可用");
                Console.ReadKey();
                Environment.Exit(0);
            }

            var webClient = new WebClient();
            // This fetch is synchronous; the result is only displayed, and the download below
            // proceeds either way.
            string latestVersion = webClient.DownloadString("https://y-w-y.example/update/version.txt");
            Console.WriteLine("目前版本: " + verArg[1]);
            Console.WriteLine("最新版本: " + latestVersion);
            Console.WriteLine("開始下載更新包");
            if (!Directory.Exists(garveren_update_dir))
                Directory.CreateDirectory(garveren_update_dir);

            // DownloadFileAsync returns immediately; the infinite sleep keeps the process alive
            // until the completion handler calls Environment.Exit.
            garveren_downloader.DownloadFileAsync(new Uri("https://y-w-y.example/download/y-w-y.exe"), Path.Combine(garveren_update_dir, "y-w-y.update"));
            Thread.Sleep(Timeout.Infinite);
        }

        public static void GARVEREN_UnZip()
        {
            Console.WriteLine("套用更新...");
            string fileName = Path.Combine(garveren_update_dir, "y-w-y.update");
            // The 7-Zip "e" command extracts every file without its folder paths directly into the
            // application directory, and "-y" answers yes to prompts such as overwriting.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(garveren_dir, "7za.exe"),
                Arguments = string.Format("e \"{0}\" -o\"{1}\" -y", fileName, garveren_dir),
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            var process = Process.Start(startInfo);
            process.WaitForExit();
            // A nonzero exit code from the extractor is treated as a failed update.
            if (process.ExitCode != 0)
            {
                Console.WriteLine("下載更新包時發生錯誤，請重新下載主程式。");
                Console.WriteLine("error code: 0x0003");
                Console.ReadKey();
                Process.Start("https://y-w-y.example/").Dispose();
                Environment.Exit(0);
            }

            Console.WriteLine("更新成功!");
            // The main program is relaunched from the application directory before this helper
            // exits.
            Process.Start(Path.Combine(garveren_dir, "y-w-y.exe")).Dispose();
            Environment.Exit(0);
        }

        private static string garveren_update_dir;
    }
}
