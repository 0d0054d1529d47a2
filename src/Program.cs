/*
 * Opens a file or folder named by the first argument through the Windows shell and reports the
 * outcome through the exit code. Main checks the path, then either shows the shell's open-with
 * dialog at once when the second argument is "--choose", or tries ShellExecuteEx with the "open"
 * verb and falls back to that dialog for files. After a successful launch, Pump keeps messages
 * flowing for about two seconds before the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class NativeOpen {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellInfo {
        /// <summary>
        /// Field order and types must keep this sequential layout, since the struct is passed by
        /// reference to ShellExecuteEx.
        /// </summary>
        public int Size;
        public uint Mask;
        public IntPtr Window;
        [MarshalAs(UnmanagedType.LPWStr)] public string Verb;
        [MarshalAs(UnmanagedType.LPWStr)] public string File;
        [MarshalAs(UnmanagedType.LPWStr)] public string Parameters;
        [MarshalAs(UnmanagedType.LPWStr)] public string Directory;
        public int Show;
        public IntPtr Instance;
        public IntPtr IdList;
        [MarshalAs(UnmanagedType.LPWStr)] public string Class;
        public IntPtr ClassKey;
        public uint HotKey;
        public IntPtr Icon;
        /// <summary>
        /// Set by the call when a process handle comes back; Main closes it.
        /// </summary>
        public IntPtr Process;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenInfo {
        [MarshalAs(UnmanagedType.LPWStr)] public string File;
        [MarshalAs(UnmanagedType.LPWStr)] public string Class;
        public uint Flags;
    }

    private const uint ChooseApp = 0x00000004;

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ShellExecuteEx(ref ShellInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHOpenWithDialog(IntPtr parent, ref OpenInfo info);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Runs about 100 rounds of DoEvents plus a 20 ms sleep, roughly 2000 ms, so shell work on this
    /// STA thread gets its messages handled before exit.
    /// </summary>
    private static void Pump() {
        var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < 2000) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        // With exactly "--check", prints a fixed tag and exits 0 without touching the file system.
        if (args.Length == 1 && args[0] == "--check") {
            Console.WriteLine("veltalor-native-open/1");
            return 0;
        }
        // A file or a directory is accepted; a missing argument or path gives exit 3.
        if (args.Length < 1 || (!File.Exists(args[0]) && !Directory.Exists(args[0]))) {
            Console.Error.WriteLine("文件不存在，请检查保存位置。");
            return 3;
        }
        try {
            Application.OleRequired();
            if (args.Length >= 2 && args[1] == "--choose") {
                var open = new OpenInfo { File = args[0], Flags = ChooseApp };
                int result = SHOpenWithDialog(IntPtr.Zero, ref open);
                // This one result maps to exit 2 without a message; any other negative result is
                // reported with its code as exit 5.
                if (result == unchecked((int)0x800704C7)) return 2;
                if (result < 0) {
                    Console.Error.WriteLine("系统未能打开文件，请换一个程序重试。错误码：" + result);
                    return 5;
                }
                Pump();
                return 0;
            }

            var first = new ShellInfo {
                Size = Marshal.SizeOf(typeof(ShellInfo)),
                Mask = 0x00000040 | 0x00000400 | 0x00000100,
                Verb = "open",
                File = args[0],
                Show = 1
            };
            if (ShellExecuteEx(ref first)) {
                // The handle is closed at once because nothing waits on the process.
                if (first.Process != IntPtr.Zero) CloseHandle(first.Process);
                Pump();
                return 0;
            }
            // Folders get no open-with fallback, so a failed open ends with exit 4.
            if (Directory.Exists(args[0])) {
                Console.Error.WriteLine("系统暂时无法打开文件夹。");
                return 4;
            }
            var choose = new OpenInfo { File = args[0], Flags = ChooseApp };
            int chosen = SHOpenWithDialog(IntPtr.Zero, ref choose);
            if (chosen == unchecked((int)0x800704C7)) return 2;
            if (chosen < 0) {
                Console.Error.WriteLine("系统未能打开文件，请换一个程序重试。错误码：" + chosen);
                return 5;
            }
            Pump();
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine("打开失败：" + error.Message);
            return 6;
        }
    }
}
