/*
 * Runs a five-page setup wizard (welcome, license, location, install, done), where _stepIndex is
 * the single piece of state deciding which page shows and which buttons respond. Navigation
 * handlers change _stepIndex and then call UpdateView to redraw. Choosing Install on page 3 moves
 * to page 4 and awaits RunInstall. RunInstall extracts an embedded zip into the chosen folder,
 * checks for the executable, optionally creates shortcuts through a PowerShell child process, and
 * writes a per-user uninstall registry entry. On success it fills in the summary and moves to page
 * 5; on any exception it shows the error and closes, and closing after page 5 can start the
 * installed program.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace A1SystemCare.Setup;

public partial class App : Application
{
}

public partial class MainWindow : Window
{
    const string ProductName = "A1 SystemCare";
    const string ProductVersion = "1.0.3";
    const string Publisher = "DraraRa / Weltenix Brarovex";
    const string ExeRelativePath = "A1SystemCare.exe";
    const string StartMenuFolder = "A1 SystemCare";

    /// <summary>
    /// Indexed in parallel with _pages: entry i belongs to step i + 1, so both arrays must keep the
    /// same order and hold five items.
    /// </summary>
    readonly TextBlock[] _stepLabels;
    readonly FrameworkElement[] _pages;
    /// <summary>
    /// Steps are 1-based while the arrays are 0-based; UpdateView compares i + 1 with this value.
    /// </summary>
    int _stepIndex = 1; // 1..5
    const int StepCount = 5;
    /// <summary>
    /// From this step on, Back and Cancel are disabled and Next stays off until RunInstall moves to
    /// the last step.
    /// </summary>
    const int InstallStep = 4;

    /// <summary>
    /// Set by RunInstall; OnClosed reads _installedExePath, and while it is still empty File.Exists
    /// returns false, so nothing launches if the install never ran.
    /// </summary>
    string _installRoot = "";
    string _installedExePath = "";

    public MainWindow()
    {
        InitializeComponent();
        _stepLabels = new[] { Step1Label, Step2Label, Step3Label, Step4Label, Step5Label };
        _pages = new FrameworkElement[] { PageWelcome, PageLicense, PageLocation, PageInstall, PageDone };

        // A missing license resource shows placeholder text instead of failing, because
        // LoadEmbeddedText returns null in that case.
        LicenseText.Text = LoadEmbeddedText("license.txt") ?? "License file missing.";
        InstallPath.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraraRa", "A1 SystemCare");
        // Must run after both arrays are filled, since it indexes them.
        UpdateView();
    }

    void UpdateView()
    {
        StepIndicator.Text = $"Step {_stepIndex} of {StepCount}";
        for (int i = 0; i < _pages.Length; i++)
        {
            // Collapsed rather than Hidden, so the inactive pages take no layout space.
            _pages[i].Visibility = (i + 1 == _stepIndex) ? Visibility.Visible : Visibility.Collapsed;
            _stepLabels[i].Foreground = (i + 1 == _stepIndex)
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(122, 134, 148));
            _stepLabels[i].FontWeight = (i + 1 == _stepIndex)
                ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // Back works on steps 2 and 3 only; for example, at step 4 the test 4 > 1 is true but 4 <
        // 4 is false, so it stays disabled once the install starts.
        BackButton.IsEnabled = _stepIndex > 1 && _stepIndex < InstallStep;
        CancelButton.IsEnabled = _stepIndex < InstallStep;
        // Step 3 shows Install because NextButton_Click starts the install from there, and step 5
        // shows Finish, which closes the window.
        NextButton.Content = _stepIndex == 3 ? "Install" : (_stepIndex == StepCount ? "Finish" : "Next");
        // On step 2 Next follows the license checkbox, and LicenseAccept_Changed keeps it in sync
        // when the box is toggled.
        NextButton.IsEnabled = _stepIndex switch
        {
            2 => LicenseAccept.IsChecked == true,
            InstallStep => false, // pages controlled by install task
            _ => true
        };

        if (_stepIndex == 3)
            UpdateSpaceInfo();
    }

    void UpdateSpaceInfo()
    {
        try
        {
            // GetPathRoot returns an empty root for a relative path, which leaves the text
            // unchanged; anything that throws, such as an invalid drive, clears the text in the
            // catch.
            var root = Path.GetPathRoot(InstallPath.Text);
            if (string.IsNullOrEmpty(root)) return;
            var info = new DriveInfo(root);
            // Converts bytes to GiB; for example, 32,212,254,720 bytes divided by 1024 three times
            // gives 30.0.
            var freeGb = info.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
            SpaceInfo.Text = $"Space required: ~15 MB    Free on {info.Name}: {freeGb:F1} GB";
        }
        catch { SpaceInfo.Text = ""; }
    }

    void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats UpdateView's rule, so a stray click cannot move back during or after the
        // install.
        if (_stepIndex > 1 && _stepIndex < InstallStep)
        {
            _stepIndex--;
            UpdateView();
        }
    }

    async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // Finish on the last step only closes the window; OnClosed then handles the optional
        // launch.
        if (_stepIndex == StepCount)
        {
            Close();
            return;
        }

        if (_stepIndex == 3)
        {
            // The step is set and the view redrawn before awaiting, so Back, Cancel and Next are
            // already disabled while files are written.
            _stepIndex = InstallStep;
            UpdateView();
            await RunInstall();
            return;
        }

        if (_stepIndex < StepCount)
        {
            _stepIndex++;
            UpdateView();
        }
    }

    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored once the install begins, so this button cannot close the window mid-install.
        if (_stepIndex >= InstallStep) return;

        if (MessageBox.Show(this, "Cancel installation?", ProductName,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            Close();
        }
    }

    void LicenseAccept_Changed(object sender, RoutedEventArgs e)
    {
        // Limited to step 2, so toggling the box does not re-enable Next on other pages.
        if (_stepIndex == 2)
            NextButton.IsEnabled = LicenseAccept.IsChecked == true;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select install folder",
            InitialDirectory = Directory.Exists(InstallPath.Text)
                ? InstallPath.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        if (dlg.ShowDialog(this) == true)
        {
            InstallPath.Text = dlg.FolderName;
            // Refreshes the free-space line for the newly chosen drive, because UpdateView only
            // does this when entering step 3.
            UpdateSpaceInfo();
        }
    }

    async Task RunInstall()
    {
        var summary = new StringBuilder();
        try
        {
            // Trim drops spaces around the typed path; CreateDirectory also creates missing parent
            // folders and does nothing if the folder already exists.
            _installRoot = InstallPath.Text.Trim();
            Log($"Install target: {_installRoot}");
            Directory.CreateDirectory(_installRoot);

            Status("Extracting application files...", 20);
            // Extraction runs on a thread-pool thread so the window stays responsive; Log and
            // Progress run after the await because they touch controls.
            await Task.Run(() => ExtractPayload(_installRoot));
            Log("Application files extracted.");
            Progress(70);

            _installedExePath = Path.Combine(_installRoot, ExeRelativePath);
            // Checked before shortcuts and registry values are written, so they are never pointed
            // at an executable the payload did not contain.
            if (!File.Exists(_installedExePath))
                throw new FileNotFoundException("Installer payload did not contain the expected executable.", _installedExePath);

            Status("Creating shortcuts...", 85);
            if (CreateShortcuts.IsChecked == true)
            {
                var startMenuDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), StartMenuFolder);
                Directory.CreateDirectory(startMenuDir);
                CreateShortcut(Path.Combine(startMenuDir, "A1 SystemCare.lnk"), _installedExePath, _installRoot, $"{ProductName} {ProductVersion}");
                Log("Start menu shortcut created.");
            }
            if (CreateDesktopShortcut.IsChecked == true)
            {
                var desktopLnk = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "A1 SystemCare.lnk");
                CreateShortcut(desktopLnk, _installedExePath, _installRoot, $"{ProductName} {ProductVersion}");
                Log("Desktop shortcut created.");
            }

            Status("Registering uninstaller...", 95);
            WriteUninstallEntry(_installRoot, _installedExePath);
            Log("Uninstall entry written to registry.");

            Status("Finishing...", 100);
            Log("Installation complete.");

            summary.AppendLine($"Installed to: {_installRoot}");
            summary.AppendLine($"Executable:   {_installedExePath}");
            summary.AppendLine($"Version:      {ProductVersion}");
            InstallSummary.Text = summary.ToString();

            // Reached only on success; moving to step 5 enables Finish and allows OnClosed to
            // launch the program.
            _stepIndex = StepCount;
            UpdateView();
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing payload, a missing executable or an I/O error, is
            // logged, shown and then ends the wizard.
            Log("ERROR: " + ex.Message);
            MessageBox.Show(this, ex.Message, $"{ProductName} - Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    void ExtractPayload(string targetDir)
    {
        using var stream = GetEmbeddedResource("payload.zip")
            ?? throw new InvalidOperationException("payload.zip is missing from the installer.");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // overwriteFiles: true makes installing over an existing folder replace files that are
        // already there instead of throwing.
        archive.ExtractToDirectory(targetDir, overwriteFiles: true);
    }

    static Stream? GetEmbeddedResource(string fileName)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Manifest names usually carry a namespace prefix such as Root.Folder.payload.zip, so
            // the code matches on a dot plus the file name; the first match in enumeration order
            // wins.
            if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase)
                || name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                return asm.GetManifestResourceStream(name);
            }
        }
        return null;
    }

    static string? LoadEmbeddedText(string fileName)
    {
        // A null stream means no resource matched; the using declaration is fine with null.
        using var stream = GetEmbeddedResource(fileName);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    static void CreateShortcut(string lnkPath, string targetPath, string workingDir, string description)
    {
        // WScript.Shell COM via PowerShell; the values are passed through environment variables.
        var ps = @"
$ws = New-Object -ComObject WScript.Shell
$sc = $ws.CreateShortcut($env:SETUP_LNK_PATH)
$sc.TargetPath = $env:SETUP_TARGET_PATH
$sc.WorkingDirectory = $env:SETUP_WORKING_DIR
$sc.Description = $env:SETUP_DESCRIPTION
$sc.Save()
";
        // The script is passed inline with -Command, and the path and text values reach it through
        // environment variables rather than being spliced into the script text.
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps.Replace("\"", "\\\"") + "\"")
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["SETUP_LNK_PATH"] = lnkPath;
        psi.Environment["SETUP_TARGET_PATH"] = targetPath;
        psi.Environment["SETUP_WORKING_DIR"] = workingDir;
        psi.Environment["SETUP_DESCRIPTION"] = description;
        // Waits up to 10000 ms for the shortcut to be saved before the install continues.
        using var p = Process.Start(psi)!;
        p.WaitForExit(10000);
    }

    static void WriteUninstallEntry(string installRoot, string exePath)
    {
        // Written under HKEY_CURRENT_USER, so no elevation is needed and the entry is listed only
        // for the current user.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\A1SSL");
        if (key is null) return;
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", ProductVersion);
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", installRoot);
        key.SetValue("DisplayIcon", exePath);
        // The executable path is quoted so that spaces in the install folder survive; the
        // installed program receives --uninstall as its argument.
        key.SetValue("UninstallString", $"\"{exePath}\" --uninstall");
        // Setting both DWORD values to 1 hides the Modify and Repair options for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    void Log(string line)
    {
        InstallLog.AppendText(line + Environment.NewLine);
        // Keeps the newest line in view as the install writes more.
        InstallLog.ScrollToEnd();
    }

    void Status(string text, double percent)
    {
        InstallStatus.Text = text;
        Progress(percent);
    }

    /// <summary>
    /// Called with fixed milestones during install: 20, 70, 85, 95 and 100.
    /// </summary>
    void Progress(double percent) => InstallProgress.Value = percent;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // If the wizard completed and should launch the app, do so here.
        if (_stepIndex == StepCount && LaunchOnExit.IsChecked == true && File.Exists(_installedExePath))
        {
            // UseShellExecute starts the program through the shell with its own folder as working
            // directory; any exception is swallowed, so closing the window never throws from here.
            try
            {
                Process.Start(new ProcessStartInfo(_installedExePath)
                {
                    WorkingDirectory = Path.GetDirectoryName(_installedExePath)!,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
