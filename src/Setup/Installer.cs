/*
 * Lets one executable act as the installer, the uninstaller or the app, and carries out a
 * machine-wide install and its removal. RunInstall reads --auto, --lang and --wait-pid, shows the
 * setup window, then starts whatever exe path the window reports. Install stops or waits for an
 * older copy, copies the running exe into place, and writes the shortcuts, the uninstall registry
 * entry and autostart, plus the sensor driver if asked. RunUninstall undoes those steps and hands
 * deletion of the exe and its folder to a PowerShell process that waits for this one to exit.
 * Whether and where the program is installed is read back from the same 64-bit HKLM key that
 * Install writes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using AcMonitor.Settings;
using AcMonitor.UI;
using Microsoft.Win32;

namespace AcMonitor.Setup;

/// <summary>
/// Установщик и деинсталлятор.
///
/// Один и тот же собранный exe выполняет роль и мастера установки, и программы:
/// мастером он становится по ключу --install или если в имени файла есть «setup».
/// Мастеру не нужны никакие дополнительные файлы: вся полезная нагрузка уже внутри exe.
///
/// Запись об установке живёт в HKLM\...\Uninstall\AcMonitor — так её видит
/// «Программы и компоненты», а тихое обновление при последующих релизах
/// уверенно узнаёт о существующей установке по тому же признаку.
/// </summary>
public static class Installer
{
    /// <summary>
    /// Install writes this key, InstalledDir and InstalledVersion read it, and RunUninstall deletes
    /// it, so it is the single record of an existing installation.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AcMonitor";
    const string ExeName = "AcMonitor.exe";

    /// <summary>Запущен не как приложение, а как установщик (AcMonitor-Setup.exe).</summary>
    public static bool IsSetupLaunch(string[] args) =>
        args.Any(a => string.Equals(a, "--install", StringComparison.OrdinalIgnoreCase))
        || Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
              .IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Only an exact --uninstall argument, in any letter case, selects removal; unlike setup mode,
    /// the file name plays no part.
    /// </summary>
    public static bool IsUninstallLaunch(string[] args) =>
        args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase));

    /// <summary>Папка, в которую поставлена программа; по умолчанию — Program Files\AcMonitor.</summary>
    public static string DefaultDir
    {
        get
        {
            // The registry is read on every get, so a changed install location is picked up at
            // once; a missing or empty InstallLocation falls back to an AcMonitor folder under
            // ProgramFiles.
            var installed = InstalledDir();
            return string.IsNullOrEmpty(installed)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AcMonitor")
                : installed;
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing, the value is not a string, or the registry
    /// read throws, so callers only need a null-or-empty test.
    /// </summary>
    public static string? InstalledDir()
    {
        try
        {
            using var key = Hklm().OpenSubKey(UninstallKey);
            return key?.GetValue("InstallLocation") as string;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Same lookup as InstalledDir, but for the version string that Install writes from
    /// Edition.Version.
    /// </summary>
    public static string? InstalledVersion()
    {
        try
        {
            using var key = Hklm().OpenSubKey(UninstallKey);
            return key?.GetValue("DisplayVersion") as string;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Forcing the 64-bit view makes 32-bit and 64-bit processes read and write the same Uninstall
    /// key.
    /// </summary>
    static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// The all-users Start menu folder, so the shortcut is shared by every account on the machine,
    /// like the HKLM entry.
    /// </summary>
    static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "AcMonitor.lnk");

    /// <summary>
    /// Install creates or deletes this shortcut depending on the desktop flag, and RunUninstall
    /// always removes it.
    /// </summary>
    internal static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "AcMonitor.lnk");

    // ------------------------------------------------------------------
    // Установка
    // ------------------------------------------------------------------

    /// <summary>Точка входа setup-режима: один модальный диалог, по его закрытии процесс завершается.</summary>
    public static void RunInstall(Application app, string[] args)
    {
        // --auto — установка без участия пользователя: из фонового обновления.
        var auto = args is not null && args.Any(a => string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase));

        // Язык установщика — из параметра: на этом шаге настроек своего языка ещё нет,
        // а обновление передаёт язык текущей сборки.
        var langArg = args.FirstOrDefault(a => a is "--lang=en" or "--lang=ru");
        // Only the exact values --lang=en and --lang=ru are accepted; cutting the seven-character
        // prefix "--lang=" leaves "en" or "ru" for L.Set.
        if (langArg is not null)
        {
            L.Set(langArg[7..]);
        }

        // Обновление передаёт PID прежней копии, чтобы мастер дождался её закрытия.
        var waitPidArg = args.FirstOrDefault(a => a.StartsWith("--wait-pid=", StringComparison.Ordinal));
        // Stays 0 when the argument is absent, not numeric, or the run is not automatic; 0 is the
        // value Install treats as "no previous process".
        var waitPid = 0;
        if (auto && waitPidArg is not null)
        {
            // The prefix "--wait-pid=" is eleven characters long, so "--wait-pid=4120" gives 4120;
            // a failed parse leaves waitPid at 0.
            int.TryParse(waitPidArg.AsSpan(11), out waitPid);
        }

        var window = new SetupWindow(auto, waitPid);
        // ShowDialog blocks until the window closes, and only then is LaunchPath read.
        window.ShowDialog();
        var launch = window.LaunchPath;
        // When the window reports no path, nothing is started and the process simply shuts down.
        if (!string.IsNullOrEmpty(launch))
        {
            try
            {
                // Shell execute, with the install folder as the working directory, starts the new
                // copy as a separate process before this one exits.
                Process.Start(new ProcessStartInfo(launch) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(launch) });
            }
            catch { /* не смогли запустить — пользователь сам найдёт ярлык на рабочем столе */ }
        }
        // Setup mode ends here in every case, whether or not a launch was attempted or succeeded.
        app.Shutdown();
    }

    /// <summary>
    /// Устанавливает программу в <paramref name="dir"/>. Возвращает путь к
    /// установленному exe; <paramref name="status"/> получает короткие сообщения о ходе.
    /// </summary>
    public static string Install(string dir, bool desktop, bool autostart, bool pawnIo, Action<string> status, int previousPid = 0)
    {
        // The running exe is itself the payload and is copied unchanged into the target folder.
        var source = Environment.ProcessPath!;
        var target = Path.Combine(dir, ExeName);

        // A positive PID comes from an update: the old copy must exit on its own within 30
        // seconds, otherwise Install throws an IOException before any file is touched.
        if (previousPid > 0)
        {
            // Прежняя копия закрывается сама — ждём её, а не убиваем.
            status(L.T("Жду закрытия предыдущей версии…"));
            Process? previous = null;
            // GetProcessById throws ArgumentException when no process has that ID, meaning the old
            // copy is already gone; previous then stays null, and using(null) is allowed.
            try { previous = Process.GetProcessById(previousPid); }
            catch (ArgumentException) { /* уже закрылась */ }
            using (previous)
            {
                if (previous is not null && !previous.WaitForExit(30000))
                    throw new IOException(L.T("Предыдущая версия всё ещё запущена. Закройте её и повторите установку."));
            }
        }
        else
        {
            // Заменить работающий exe нельзя: он заблокирован процессом.
            status(L.T("Закрываю запущенный AcMonitor…"));
            // Every other process named AcMonitor is killed, so a running copy cannot block an
            // interactive reinstall.
            KillOthers();
        }

        status(L.T("Копирую файлы…"));
        Directory.CreateDirectory(dir);
        // Running the installed exe itself as setup would make source and target the same file, so
        // the copy is skipped; full paths are compared case-insensitively, as Windows paths are.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            CopyProgram(source, target);

        status(L.T("Создаю ярлыки…"));
        // The Start menu shortcut is always recreated; the desktop shortcut is created, or removed
        // if declined, so a reinstall can also drop it.
        CreateShortcut(StartMenuLink, target);
        if (desktop) CreateShortcut(DesktopLink, target);
        else TryDelete(DesktopLink);

        status(L.T("Регистрирую программу в Windows…"));
        // CreateSubKey opens the key if it already exists, so a reinstall or update overwrites the
        // same values instead of adding a second entry.
        using (var key = Hklm().CreateSubKey(UninstallKey)!)
        {
            key.SetValue("DisplayName", "AcMonitor");
            key.SetValue("DisplayVersion", Edition.Version);
            key.SetValue("Publisher", "Ixvarel");
            // The ",0" suffix selects the first icon resource inside the exe.
            key.SetValue("DisplayIcon", target + ",0");
            key.SetValue("InstallLocation", dir);
            // The exe path is quoted so that folders with spaces still work; when the app starts
            // with --uninstall, it goes to RunUninstall.
            key.SetValue("UninstallString", '"' + target + "\" --uninstall");
            key.SetValue("QuietUninstallString", '"' + target + "\" --uninstall --silent");
            key.SetValue("URLInfoAbout", "https://acmonitor.example");
            key.SetValue("HelpLink", "https://discord.com/users/000000000000000000");
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // These two DWORD flags hide Modify and Repair in the programs list, leaving only
            // Uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is given in kilobytes, so a 52,428,800-byte exe gives 51200; if the
            // file cannot be read, only this value is left out.
            try { key.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024), RegistryValueKind.DWord); } catch { }
        }

        // Autostart is set or cleared for the new exe path on every install.
        App.SetAutostartFor(target, autostart);

        // Driver setup runs only when requested and not already present; it gets up to 180
        // seconds, errors are logged rather than failing the install, and the setup file is
        // cleaned up in every case.
        if (pawnIo && !App.PawnIoInstalled())
        {
            status(L.T("Устанавливаю драйвер датчиков PawnIO…"));
            var setup = App.PawnIoSetupPath();
            if (setup is not null)
            {
                try
                {
                    var psi = new ProcessStartInfo(setup, "-install -silent") { UseShellExecute = false, CreateNoWindow = true };
                    using var p = Process.Start(psi);
                    p?.WaitForExit(180000);
                }
                catch (Exception ex) { App.Log(ex); }
                finally { App.CleanupPawnIoSetup(setup); }
            }
        }

        return target;
    }

    /// <summary>
    /// Копирует exe через временный файл рядом с целью и заменяет им цель,
    /// повторяя попытку, пока цель ещё занята.
    /// </summary>
    internal static void CopyProgram(string source, string destination)
    {
        // The temp file is placed in the destination folder so the later Move is a rename on the
        // same volume; the random GUID keeps it apart from any other temp file.
        var temp = Path.Combine(Path.GetDirectoryName(destination)!, ".AcMonitor-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.Copy(source, temp);
            // Allows up to ten Move attempts 500 ms apart: attempts 0 to 8 swallow IOException and
            // UnauthorizedAccessException and sleep, and attempt 9 lets the exception out, about
            // 4.5 seconds of waiting in total.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.Move(temp, destination, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 9)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any copy or move failure is rethrown as one IOException with a localized prefix, and
            // the original is kept as the inner exception.
            throw new IOException(L.T("Не удалось скопировать AcMonitor.exe: ") + ex.Message, ex);
        }
        finally
        {
            // Deletes the temp file when the copy or move failed; after a successful move the file
            // no longer exists and this does nothing.
            TryDelete(temp);
        }
    }

    // ------------------------------------------------------------------
    // Удаление
    // ------------------------------------------------------------------

    public static void RunUninstall(Application app, string[] args)
    {
        // Silent mode skips both questions and the final message, and always keeps the settings.
        var silent = args.Any(a => string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase));
        if (!silent)
        {
            // Declining ends the process here, before anything is removed.
            if (!Dialog.Confirm(null, L.T("Удалить AcMonitor с компьютера?"), L.T("Удалить"), L.T("Отмена"), true))
                { app.Shutdown(); return; }
        }

        // Отчёты сессий остаются в любом случае — спрашиваем только о настройках.
        var deleteSettings = !silent && Dialog.Confirm(null,
            L.T("Удалить также настройки программы?\n\nОтчёты сессий в «Документы\\AcMonitor» останутся."),
            L.T("Удалить настройки"), L.T("Оставить"), false);

        var dir = InstalledDir();
        // Without a registry record, the folder of the running exe is used, with its trailing
        // backslash trimmed.
        if (string.IsNullOrEmpty(dir)) dir = AppContext.BaseDirectory.TrimEnd('\\');

        // Steps run in reverse of install: stop other copies, clear autostart, remove the
        // shortcuts and the registry record, and each step ignores its own failures.
        KillOthers();
        App.SetAutostartFor(null, false);
        TryDelete(StartMenuLink);
        TryDelete(DesktopLink);
        // Passing false means a missing key is not treated as an error.
        try { Hklm().DeleteSubKeyTree(UninstallKey, false); } catch { }

        if (deleteSettings)
        {
            // Deletes the whole settings folder recursively and ignores any errors.
            try { Directory.Delete(SettingsStore.Folder, true); } catch { }
        }

        // PawnIO ставится отдельно — не трогаем.

        if (!silent)
        {
            Dialog.Info(null, L.T("AcMonitor удалён. Спасибо, что пользовались!"));
        }

        // exe и его папка удаляются вторым процессом — в этот момент они заняты нами.
        try
        {
            // The path is passed as Base64 of UTF-8 text, so quotes or non-ASCII characters in it
            // cannot break the script; Wait-Process then holds the helper until this process exits
            // and frees the exe.
            var path = Path.Combine(Path.GetFullPath(dir), ExeName);
            var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path));
            var pid = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Папка удаляется только если она называется AcMonitor: если кто-то ошибочно
            // поставил программу прямо в корень диска, удаление папки целиком снесло бы чужие файлы.
            var script =
                $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; " +
                $"$file=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encoded}')); " +
                $"[IO.File]::Delete($file); " +
                $"$folder=[IO.Path]::GetDirectoryName($file); " +
                $"if ([IO.Path]::GetFileName($folder) -eq 'AcMonitor') {{ try {{ [IO.Directory]::Delete($folder) }} catch {{}} }}";
            // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode; the helper
            // runs hidden and is not waited for, so it outlives this process.
            using var p = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory,
                ArgumentList =
                {
                    "-NoProfile", "-NonInteractive", "-EncodedCommand",
                    Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)),
                },
            });
        }
        catch (Exception ex) { App.Log(ex); }

        app.Shutdown();
    }

    static void KillOthers()
    {
        // The own PID is skipped so that setup or uninstall never kills itself when its process is
        // named AcMonitor.
        var me = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName("AcMonitor"))
        {
            // Each kill waits up to 5 seconds so the exe file is free before it is copied; any
            // exception is ignored and every Process object is disposed.
            try { if (p.Id != me) { p.Kill(); p.WaitForExit(5000); } }
            catch { /* процесс уже ушёл или не наш — и ладно */ }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Both a missing file and a failed delete are silently ignored.
    /// </summary>
    static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    // ------------------------------------------------------------------
    // Ярлыки через COM Shell (без сборок-надстроек)
    // ------------------------------------------------------------------

    static void CreateShortcut(string lnk, string target)
    {
        // Any COM or file error is logged and that shortcut is skipped, so installation continues.
        try
        {
            // The shell link COM object is cast to IShellLinkW to set its fields; the same object
            // also implements IPersistFile, whose Save writes the .lnk file.
            var shell = (IShellLinkW)new ShellLink();
            shell.SetPath(target);
            shell.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            shell.SetDescription(L.T("AcMonitor — оверлей мониторинга FPS и системы"));
            shell.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(lnk, true);
            Marshal.ReleaseComObject(shell);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>
    /// A COM class bound by its GUID, so calling new on it performs COM activation rather than
    /// creating a managed object.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    [ClassInterface(ClassInterfaceType.None)]
    class ShellLink { }

    /// <summary>
    /// COM calls these methods by their position in the vtable, so they must keep this exact order;
    /// the unused ones hold their slots so that calls like SetPath land correctly.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
