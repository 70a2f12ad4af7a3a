/*
 * Runs an application upgrade on a background thread as soon as the window is created and reports
 * progress through bindable properties. The command line picks one of three paths: a patch, a web
 * or Windows service update, or a full upgrade that also fetches a per-server config file. Each
 * path downloads a zip from ServerLocation, extracts it into a temporary working folder, copies
 * that folder over the installation folder and then deletes it. Errors are collected in
 * ErrMessage, where an empty string means success. When the worker completes, the UI hides the
 * spinner and shows either the launch button or the close button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Principal;
using System.Net;
using System.IO;
using System.ServiceProcess;
using Ionic.Zip;


namespace RevenuUpgrader
{
    /// <summary>
    /// Interaction logic for UpgradeWindow.xaml
    /// </summary>
    public partial class UpgradeWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// These paths start as empty strings so that the all-empty check in runner can tell when
        /// no arguments were supplied.
        /// </summary>
        private string InstallationFolder = "";
        private string PreInstallationFolder = "";
        private string ServerLocation = "";
        private string WorkingFolder = "";
        private string Version = "";

        private bool _ButtonVisibility;


        /// <summary>
        /// GetCommandLineArgs puts the executable path at index 0, so the caller's arguments start
        /// at args[1]; args[4] doubles as the mode flag for service updates.
        /// </summary>
        private string[] args = Environment.GetCommandLineArgs();

        //implements INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so the XAML bindings on m_frameGrid refresh; each property setter
        /// calls it only when the value actually changes.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        private string _Status;
        private string _ErrMessage;

        /// <summary>
        /// constructor
        /// </summary>
        public UpgradeWindow()
        {
            InitializeComponent();
            // The grid binds to this window, so Status, ErrMessage and the visibility flags drive
            // what the user sees.
            m_frameGrid.DataContext = this;
            ButtonVisibility = false;

            // _ErrMessage starts as null; setting it to "" is required because runner and the
            // completion handler treat any value other than "" as an error.
            ErrMessage = "";

            BackgroundWorker process = new BackgroundWorker();
            process.DoWork += new DoWorkEventHandler(process_DoWork);
            process.RunWorkerCompleted += new RunWorkerCompletedEventHandler(process_RunWorkerCompleted);
            // Starting the worker in the constructor means the upgrade begins as soon as the
            // window is created, before the user can interact.
            process.RunWorkerAsync();
        }

        /// <summary>
        /// Windows initialized
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInitialized(EventArgs e)
        {            
            // These are set before base.OnInitialized so the window opens borderless, fixed-size
            // and centred.
            AllowsTransparency = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            base.OnInitialized(e);
        }

        /// <summary>
        /// Handles the clicking of the close button.
        /// </summary>
        /// <param name="sender">EventSource</param>
        /// <param name="e">RoutedEventArgs</param>
        /// <remarks></remarks>
        private void HandleCloseClick(object sender, RoutedEventArgs e)
        {
            //close the window
            this.Close();
        }

        public string Status
        {
            get { return _Status; }
            set
            {
                if (value != _Status)
                {
                    _Status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public string ErrMessage
        {
            get { return _ErrMessage; }
            set
            {
                if (value != _ErrMessage)
                {
                    _ErrMessage = value;
                    OnPropertyChanged("ErrMessage");
                }
            }
        }


        private bool _SpinnerVisibility;

        public bool SpinnerVisibility
        {
            get { return _SpinnerVisibility; }
            set
            {
                if (value != _SpinnerVisibility)
                {
                    _SpinnerVisibility = value;
                    OnPropertyChanged("SpinnerVisibility");
                }
            }
        }

        private bool _NextVisibility;
        public bool NextVisibility
        {
            get { return _NextVisibility; }
            set
            {
                if (value != _NextVisibility)
                {
                    _NextVisibility = value;
                    OnPropertyChanged("NextVisibility");
                }
            }
        }

        public bool ButtonVisibility
        {
            get { return _ButtonVisibility; }
            set
            {
                if (value != _ButtonVisibility)
                {
                    _ButtonVisibility = value;
                    OnPropertyChanged("ButtonVisibility");
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; any exception runner does not catch, such as a bad args
        /// index, reaches the completion handler as e.Error.
        /// </summary>
        void process_DoWork(object sender, DoWorkEventArgs e)
        {
            runner();
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, so UI state can be changed
        /// here. On success, service modes show the button bound to ButtonVisibility and other
        /// modes show NextVisibility; on failure the message is prefixed with "Error: " and the
        /// ButtonVisibility button is shown.
        /// </summary>
        void process_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SpinnerVisibility = false;
            if (e.Error != null)
                ErrMessage = e.Error.Message;
            if (ErrMessage == "")
            {
                if (args[4] == "|WEBSERVICE|" || args[4] == "|WINSERVICE|")
                {
                    ButtonVisibility = true;
                }
                else
                {
                    NextVisibility = true;
                }
            }
            else
            {
                ErrMessage = "Error: " + ErrMessage;
                ButtonVisibility = true;
            }

        }

        /// <summary>
        /// Starts Pact.view.exe from the upgraded installation folder, which runner has normalised
        /// to end with a backslash, and then exits this program.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(InstallationFolder + "\\Pact.view.exe");
            System.Diagnostics.Process.Start(startInfo);
            Application.Current.Shutdown();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Parses the arguments, validates the installation folder and then dispatches to
        /// PatchUpdate, ServiceUpdate or the full upgrade below; it reports only through Status and
        /// ErrMessage and never returns a value.
        /// </summary>
        private void runner()
        {
            SpinnerVisibility = true;
            string ps_ErrorSource = "";
            string[] l_PatchFiles = null;
            bool blnPatch = false;
            if (args.Length > 1)
            {
                // Patch mode moves the installation folder to args[6] and reads a '|'-separated
                // file list from args[7]; args[2] to args[5] keep the same meaning in both modes.
                if (args[1] == "|PACTH|")
                {
                    blnPatch = true;
                    l_PatchFiles = args[7].Split('|');
                    InstallationFolder = args[6];
                }
                else
                    InstallationFolder = args[1];

                ServerLocation = args[2];
                WorkingFolder = args[3] + "\\Upgrade\\PACTTemp";
                PreInstallationFolder = args[4];
                Version = args[5];
            }

            // This is true only when args has no more than one element, because otherwise every
            // field has been assigned.
            if (InstallationFolder == "" && ServerLocation == "" && WorkingFolder == "" && PreInstallationFolder == "" && Version == "")
            {
                ErrMessage = "PE100 : Incorrect Invocation. Please contact your administrator";
            }

            if (ErrMessage == "")
            {
                Status = "Upgrading...";

                // Normalises to backslashes with a trailing separator, so a folder given as C:/App
                // becomes C:\App\.
                InstallationFolder = InstallationFolder.Replace("/", "\\");
                if (!InstallationFolder.EndsWith("\\"))
                    InstallationFolder += "\\";

                if (!Directory.Exists(InstallationFolder))
                {
                    ErrMessage = "PE101 : Installation directory does not exist";
                }
            }


            if (ErrMessage != "")
                return;

            try
            {
                if (blnPatch)
                {
                    PatchUpdate(l_PatchFiles);
                    return;
                }

                // Both service flags arrive in args[4], the slot that otherwise holds
                // PreInstallationFolder.
                if (args[4] == "|WEBSERVICE|" || args[4] == "|WINSERVICE|")
                {
                    ServiceUpdate();
                    return;
                }


                // Clearing the working folder first keeps leftover files from an earlier run out
                // of the copy step.
                if (Directory.Exists(WorkingFolder))
                    Directory.Delete(WorkingFolder, true);

                System.Threading.Thread.Sleep(1000);
                Directory.CreateDirectory(WorkingFolder);
                Status = "Created Directories.....";
                System.Threading.Thread.Sleep(250);

                Status = "Downloading Upgrade Packages....";
                
                WebClient webClient = new WebClient();

                webClient.DownloadFile(ServerLocation, WorkingFolder + "/PactUpgrade.zip");

                Status = "Downloaded Upgrade Packages....";

                using (ZipFile zipFile = ZipFile.Read(WorkingFolder + "/PactUpgrade.zip"))
                {
                    foreach (ZipEntry entry in zipFile)
                    {
                        entry.Extract(WorkingFolder, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                Status = "Upgrade Package Extracted....";

                if (ErrMessage != "")
                    return;

                // ps_ErrorSource records the last step reached, so a failure while listing
                // directories is reported as "2 " followed by the exception message; download and
                // extraction failures carry no prefix because it is still empty.
                ps_ErrorSource = "0";
                File.Delete(WorkingFolder + "/PactUpgrade.zip");
                ps_ErrorSource = "1";
                DirectoryInfo workingDI = new DirectoryInfo(InstallationFolder);
                ps_ErrorSource = "2";
                // Every subdirectory of the installation is removed before copying, but top-level
                // files are left and then overwritten by the copy.
                foreach (DirectoryInfo dir in workingDI.GetDirectories())
                    dir.Delete(true);
                ps_ErrorSource = "3";
                Status = "Copying Files....";
                string err="";
                if (!CopyDirectory(WorkingFolder, InstallationFolder, true,out err))
                {
                    ErrMessage = "PE103 : Error:: " + err;
                }
                Status = "Files Copied....";

                ps_ErrorSource = "4";
               
                string filenm;
                int pos, pos2;

                pos = ServerLocation.IndexOf("//");
                if (pos != -1)
                {
                    pos += 2;
                    pos2 = ServerLocation.IndexOf("/", pos);
                    filenm = "Config_" + ServerLocation.Substring(pos, pos2 - pos).Replace(":", "") + ".zip";
                }
                else
                    filenm = "Config.zip";

                pos = ServerLocation.LastIndexOf(@"/");
                filenm = ServerLocation.Substring(0, pos + 1) + filenm;


                // Config failures only change Status and pause for a second so the message can be
                // read; ErrMessage stays empty, so the upgrade still counts as successful.
                try
                {
                    
                    webClient.DownloadFile(filenm, WorkingFolder + "/Config.zip");

                    using (ZipFile zipFile = ZipFile.Read(WorkingFolder + "/Config.zip"))
                    {
                        foreach (ZipEntry entry in zipFile)
                        {
                            entry.Extract(WorkingFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }

                    string fpath1 = WorkingFolder.EndsWith("\\") ? WorkingFolder : WorkingFolder + "\\";
                    string fpath2 = InstallationFolder.EndsWith("\\") ? InstallationFolder : InstallationFolder + "\\";
                    // Only PACT.VIEW.exe.config is taken from the config package and copied over
                    // the installed copy.
                    FileInfo fi = new FileInfo(fpath1 + "PACT.VIEW.exe.config");
                    fi.CopyTo(fpath2 + fi.Name, true);
                }
                catch (WebException)
                {

                    Status = "Config File Not Found." + Environment.NewLine + filenm;
                    System.Threading.Thread.Sleep(1000);

                }
                catch
                {
                    Status = "Unable To Update Config File....";
                    System.Threading.Thread.Sleep(1000);
                }

                if (ErrMessage != "")
                    return;

                
                Directory.Delete(WorkingFolder, true);
                ps_ErrorSource = "5";

                Status = "RevenU Successfully Upgraded to Version " + Version;
            }
            catch (Exception e)
            {
                // Any exception in the upgrade steps becomes the error text, prefixed with the
                // step marker once one has been set.
                if(ps_ErrorSource=="")
                    ErrMessage = e.Message;
                else
                    ErrMessage = ps_ErrorSource + " " + e.Message;
            }
        }

        /// <summary>
        /// Same download, extract and copy sequence as the full upgrade, but it keeps existing
        /// installation subdirectories and skips the config package. The PatchFiles parameter is
        /// not read here.
        /// </summary>
        private void PatchUpdate(string[] PatchFiles)
        {
            if (Directory.Exists(WorkingFolder))
                Directory.Delete(WorkingFolder, true);

            System.Threading.Thread.Sleep(1000);
            Directory.CreateDirectory(WorkingFolder);
            Status = "Created Directories.....";
            System.Threading.Thread.Sleep(250);

            Status = "Downloading Patch Packages....";

            WebClient webClient = new WebClient();

            webClient.DownloadFile(ServerLocation, WorkingFolder + "/PactPatchUpgrade.zip");

            Status = "Downloaded Patch Packages....";

            using (ZipFile zipFile = ZipFile.Read(WorkingFolder + "/PactPatchUpgrade.zip"))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    entry.Extract(WorkingFolder, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            Status = "Patch Package Extracted....";

            if (ErrMessage != "")
                return;

            File.Delete(WorkingFolder + "/PactPatchUpgrade.zip");

            Status = "Copying Files....";
            string err;
            if (!CopyDirectory(WorkingFolder, InstallationFolder, true, out err))
            {
                ErrMessage = "PE103 : Error:: " + err;
            }
            Status = "Files Copied....";

            if (ErrMessage != "")
                return;

            Directory.Delete(WorkingFolder, true);

            Status = "RevenU Patch Successfully Upgraded of Version " + Version;
        }

        /// <summary>
        /// Updates a web service or Windows service installation and then restarts the matching
        /// host.
        /// </summary>
        private void ServiceUpdate()
        {
            if (Directory.Exists(WorkingFolder))
                Directory.Delete(WorkingFolder, true);

            System.Threading.Thread.Sleep(1000);
            Directory.CreateDirectory(WorkingFolder);
            Status = "Created Directories.....";
            System.Threading.Thread.Sleep(250);

            Status = "Downloading Patch Packages....";

            WebClient webClient = new WebClient();

            webClient.DownloadFile(ServerLocation, WorkingFolder + "/RevenUWebService.zip");

            Status = "Downloaded Patch Packages....";

            using (ZipFile zipFile = ZipFile.Read(WorkingFolder + "/RevenUWebService.zip"))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    entry.Extract(WorkingFolder, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            Status = "Patch Package Extracted....";

            if (ErrMessage != "")
                return;

            File.Delete(WorkingFolder + "/RevenUWebService.zip");
            //WebConfig Update 

            string sfl = "Web.config";

            // The installed config file for the chosen service type is kept: its copy from the
            // package is deleted from the top of the working folder before copying, using a
            // case-insensitive name match.
            if (args[4] == "|WINSERVICE|")
                sfl = "PACT.NOTIFICATIONS.exe.config";

            DirectoryInfo di = new DirectoryInfo(WorkingFolder);
            foreach (FileInfo fi in di.GetFiles())
            {
                if (string.Compare(fi.Name, sfl, true) == 0)
                {
                    fi.Delete();
                    break;
                }
            }


            Status = "Copying Files....";
            string err;
            if (!CopyDirectory(WorkingFolder, InstallationFolder, true, out err))
            {
                ErrMessage = "PE103 : Error:: " + err;
            }
            Status = "Files Copied....";

            if (ErrMessage != "")
                return;

            Directory.Delete(WorkingFolder, true);

            // iisreset is run without a shell and awaited; if it cannot be started, the user sees
            // the exception and is told to restart IIS by hand.
            if (args[4] == "|WEBSERVICE|")
            {
                try
                {
                    Process myprg = new Process();
                    myprg.StartInfo.FileName = "iisreset.exe";
                    myprg.StartInfo.RedirectStandardOutput = true;
                    myprg.StartInfo.UseShellExecute = false;
                    myprg.Start();
                    myprg.WaitForExit();

                    Status = "Web Service Upgraded Successfully.";
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    Status = "Web Service Downloaded Successfully. Please restart iis manulally";
                }
            }
            else if (args[4] == "|WINSERVICE|")
            {
                try
                {
                    // The 3000 ms budget covers both the stop and the start: if stopping takes
                    // 1200 ms, the start wait gets the remaining 1800 ms. A timeout throws and
                    // lands in the catch, which asks for a manual restart.
                    double timeoutMilliseconds = 3000;
                    int start = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    ServiceController service = new ServiceController("PactRevenU");
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    // count the rest of the timeout
                    int elapsed = Environment.TickCount - start;
                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - elapsed);

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Status = "Windows Service Upgraded Successfully.";
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    Status = "Windows Service Downloaded Successfully. Please restart Service manulally";
                }
            }
        }

        #region "CopyDirectory"
        /// <summary>
        /// Recursively copies SourcePath into DestinationPath, creating folders as needed. It
        /// returns true with an empty err when everything was copied, including when the source
        /// does not exist. Files at each level are copied before subfolders. A failed subfolder
        /// does not stop its siblings, and err keeps the message from the last failed subfolder. An
        /// exception at the current level ends that level and returns its message.
        /// </summary>
        private static bool CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting,out string err)
        {
            bool ret_value = false;
            string lerr="";
            string suberr = "";
             
            try
            {
                
                SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
                DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

                if (Directory.Exists(SourcePath))
                {
                    if (!Directory.Exists(DestinationPath))
                    {
                        Directory.CreateDirectory(DestinationPath);
                    }

                    foreach (string fls in Directory.GetFiles(SourcePath))
                    {
                        FileInfo flinfo = new FileInfo(fls);
                        // With overwriteexisting false, CopyTo throws when the target file already
                        // exists, which ends this level through the catch.
                        flinfo.CopyTo(DestinationPath + flinfo.Name, overwriteexisting);
                    }

                    foreach (string drs in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo drinfo = new DirectoryInfo(drs);
                        if (!CopyDirectory(drs, DestinationPath + drinfo.Name, overwriteexisting, out lerr))
                        {
                            ret_value = false;
                            suberr = lerr;
                        }
                    }
                }

                err = suberr;
                // Success depends only on whether any subfolder reported an error, because
                // exceptions at this level skip this line.
                ret_value = suberr == "";
            }
            catch (Exception ex)
            {
                err = ex.Message;
                ret_value = false;
            }

            return ret_value;
        }
        #endregion        

        public enum ResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8,
        }

    }
}
