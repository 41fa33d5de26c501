/*
 * Labels a game's frame-generation technology from the names of the DLLs under its install folder.
 * Get answers at once from a per-pid cache and starts a background task on a miss. That task
 * resolves the executable path, scans once per path, and records which exe each pid result belongs
 * to so that a reused pid is scanned again. Scan climbs out of common binary subfolders, then
 * walks the game tree up to a depth of 9 directories or 60000 DLL files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace AcMonitor.Monitoring
{
    // Определение технологии апскейла/генерации кадров по DLL-ам игры
    public static class FrameGenDetector
    {
        /// <summary>
        /// Scan results keyed by executable path, case-insensitive, kept for the life of the
        /// process.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> Cache =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly ConcurrentDictionary<int, string> ByPid = new ConcurrentDictionary<int, string>();
        static readonly ConcurrentDictionary<int, string> ExeByPid = new ConcurrentDictionary<int, string>(); // pid после выхода игры достаётся другой

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        public static string Get(int pid, bool nvidiaGpu)
        {
            if (pid == 0) { return ""; }
            string v;
            // A stored pid result is reused while no exe has been recorded yet, meaning a scan is
            // pending, or while the pid still maps to the same exe. Storing "" before the task
            // prevents a second scan for the same pid; if the path cannot be read, the pid stays
            // at "".
            if (ByPid.TryGetValue(pid, out v) && (!ExeByPid.TryGetValue(pid, out string was) || was == ExePath(pid))) { return v; }
            ByPid[pid] = "";
            Task.Run(delegate
            {
                string exe = ExePath(pid);
                if (string.IsNullOrEmpty(exe)) { return; }
                string r;
                if (!Cache.TryGetValue(exe, out r)) { r = Scan(exe, nvidiaGpu); Cache[exe] = r; }
                ByPid[pid] = r;
                ExeByPid[pid] = exe;
            });
            return "";
        }

        public static string ExePath(int pid)
        {
            // Returns null if the process cannot be opened or the query fails.
            IntPtr h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) { return null; }
            try
            {
                var sb = new StringBuilder(1024);
                // Passes the buffer capacity in characters; the call updates n with the length
                // written.
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        static string Scan(string exe, bool nvidiaGpu)
        {
            try
            {
                DirectoryInfo root = new FileInfo(exe).Directory;
                // Climbs at most four levels while the folder has one of the listed build names;
                // for Game\Binaries\Win64\game.exe, it skips Win64 and Binaries and stops at Game.
                for (int i = 0; i < 4 && root != null && root.Parent != null; i++, root = root.Parent)
                {
                    string nm = root.Name.ToLowerInvariant();
                    if (nm != "win64" && nm != "binaries" && nm != "x64" && nm != "bin" && nm != "retail" && nm != "shipping") { break; }
                }
                if (root == null) { return ""; }
                // раскладка Unreal: корень игры — рядом с папкой Engine
                if (root.Parent != null && Directory.Exists(Path.Combine(root.Parent.FullName, "Engine"))) { root = root.Parent; }
                bool dlss = false, fg = false, xess = false;
                int visited = 0;
                var stack = new Stack<KeyValuePair<string, int>>();
                stack.Push(new KeyValuePair<string, int>(root.FullName, 0));
                // Depth-first walk, skipping unreadable folders; visited counts DLL files only, so
                // the 60000 limit bounds how many files are examined.
                while (stack.Count > 0 && visited < 60000)
                {
                    var cur = stack.Pop();
                    string[] files;
                    try { files = Directory.GetFiles(cur.Key, "*.dll"); } catch { continue; }
                    foreach (string f in files)
                    {
                        visited++;
                        string n = Path.GetFileName(f).ToLowerInvariant();
                        if (n.StartsWith("nvngx_dlssg") || n == "sl.dlss_g.dll") { dlss = true; }
                        else if (n.Contains("frameinterpolation") || n.Contains("framegeneration") || n.StartsWith("ffx_fsr3")
                                 || (n.Contains("fsr3upscaler") && n.Contains("fg")) || n.StartsWith("amd_fidelityfx_dx12") || n.StartsWith("amd_fidelityfx_vk")) { fg = true; }
                        else if (n.StartsWith("libxess_fg")) { xess = true; }
                    }
                    if (cur.Value < 9)
                    {
                        try { foreach (string d in Directory.GetDirectories(cur.Key)) { stack.Push(new KeyValuePair<string, int>(d, cur.Value + 1)); } }
                        catch { /* директория закрыта */ }
                    }
                }
                // DLSS Frame Generation работает только на картах Nvidia: на других картах этот признак не ставим
                if (dlss && !nvidiaGpu) { dlss = false; }
                // Finding more than one kind gives "FG"; otherwise the single kind found is named,
                // and "" means none.
                if ((dlss ? 1 : 0) + (fg ? 1 : 0) + (xess ? 1 : 0) > 1) { return "FG"; }
                if (dlss) { return "DLSS"; }
                if (fg) { return "FSR"; }
                return xess ? "XeSS" : "";
            }
            catch { return ""; } // каталог закрыт во время сканирования
        }
    }
}
