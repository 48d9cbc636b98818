/*
 * Starts gta_sa.exe suspended with a connect command line and loads samp.dll into it, then
 * omp-client.dll as well in open.mp mode. Each DLL loads by copying its path into the game's
 * memory and running LoadLibraryW on it in a remote thread; only then does the game's main thread
 * resume. FindGameProcess finds the running game by the folder of its exe, which is how
 * AntiCheatService follows it. Before each launch the folder is written to SA-MP's registry key.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Starts GTA San Andreas with the SA-MP or open.mp client, and finds the game while it runs.
/// The launch loads the clients' DLLs into the suspended game, as SA-MP's own launcher does; the
/// game is 32-bit, so the launcher is built for x86 to hand it LoadLibraryW's address.
/// </summary>
public class GameLauncherService
{
    public const string OpenMpDllName = "omp-client.dll";

    private readonly GtaDetectionService _gtaDetectionService;

    public GameLauncherService(GtaDetectionService gtaDetectionService)
    {
        _gtaDetectionService = gtaDetectionService;
    }

    /// <summary>A running gta_sa whose exe lies in gtaDirectory, or null. The caller disposes it.</summary>
    public static Process? FindGameProcess(string gtaDirectory)
    {
        // Normalized so it compares equal to the exe's directory, which is resolved the same way.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gtaDirectory));
        Process? found = null;
        // Every Process handed out here is disposed, except the one returned.
        foreach (var process in Process.GetProcessesByName("gta_sa"))
        {
            try
            {
                var exe = process.MainModule?.FileName;
                // The found == null test keeps the first match; any later gta_sa from the same
                // folder is disposed.
                if (found == null && exe != null
                    && string.Equals(Path.GetDirectoryName(Path.GetFullPath(exe)), folder, StringComparison.OrdinalIgnoreCase))
                {
                    found = process;
                    // Skips the Dispose below, since this object goes to the caller.
                    continue;
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // A process whose module cannot be read (another user's, or one that just exited).
            }
            process.Dispose();
        }
        return found;
    }

    public static bool IsGameRunning(string gtaDirectory)
    {
        using var process = FindGameProcess(gtaDirectory);
        return process != null;
    }

    public static string? FindOpenMpClientDll(string gtaDirectory)
    {
        var path = Path.Combine(gtaDirectory, OpenMpDllName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Starts the game connecting to host:port and returns the client it used: Auto is open.mp
    /// when its DLL is in the folder, else SA-MP.
    /// </summary>
    public ClientMode LaunchGame(string gtaDirectory, string playerName, string host, int port, string password, ClientMode mode)
    {
        var openMpDll = FindOpenMpClientDll(gtaDirectory);
        if (mode == ClientMode.Auto)
        {
            mode = openMpDll != null ? ClientMode.OpenMp : ClientMode.Samp;
        }
        var sampDll = Path.Combine(gtaDirectory, "samp.dll");
        // samp.dll is required in both modes, because open.mp mode loads it too, before
        // omp-client.dll.
        if (!File.Exists(sampDll))
        {
            throw new FileNotFoundException(
                "SA-MP 0.3.DL is not installed in the GTA folder (samp.dll is missing). Install it from Settings > Client, then press Play again.", sampDll);
        }
        if (mode == ClientMode.OpenMp && openMpDll == null)
        {
            throw new FileNotFoundException(
                $"The open.mp client ({OpenMpDllName}) is not in the GTA folder. Install open.mp or choose SA-MP under Settings > Client.",
                Path.Combine(gtaDirectory, OpenMpDllName));
        }

        _gtaDetectionService.SaveGtaExeToRegistry(gtaDirectory);
        var exe = Path.Combine(gtaDirectory, "gta_sa.exe");
        var commandLine = new StringBuilder($"\"{exe}\" -c -n {playerName} -h {host} -p {port}");
        if (password.Length > 0)
        {
            commandLine.Append($" -z {password}");
        }

        // CreateProcessW needs cb set to the struct's size; every other field stays zero or null.
        var startupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // A StringBuilder is passed because CreateProcessW may write into the command line buffer.
        // The game starts suspended so none of its code runs before the DLLs load, and with its
        // own folder as the working directory.
        if (!CreateProcessW(exe, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateSuspended, IntPtr.Zero,
                gtaDirectory, ref startupInfo, out var processInfo))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not start {exe}");
        }
        try
        {
            // samp.dll always loads first, and open.mp's DLL loads after it.
            LoadLibraryInto(processInfo.Process, sampDll);
            if (mode == ClientMode.OpenMp)
            {
                LoadLibraryInto(processInfo.Process, openMpDll!);
            }
            // ResumeThread signals failure with 0xFFFFFFFF, which is uint.MaxValue.
            if (ResumeThread(processInfo.Thread) == uint.MaxValue)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not resume the game");
            }
        }
        catch
        {
            // A half-started game is never left behind.
            TerminateProcess(processInfo.Process, 1);
            throw;
        }
        finally
        {
            // Closing the handles does not stop the game; it only releases this process's hold on
            // them.
            CloseHandle(processInfo.Thread);
            CloseHandle(processInfo.Process);
        }
        return mode;
    }

    // Writes the DLL's path into the game and runs LoadLibraryW on it there, waiting until it has loaded.
    private static void LoadLibraryInto(IntPtr process, string dllPath)
    {
        var name = Path.GetFileName(dllPath);
        // LoadLibraryW reads a UTF-16 string ending in a null character, so the terminator is
        // encoded too.
        var pathBytes = Encoding.Unicode.GetBytes(dllPath + '\0');
        var remotePath = VirtualAllocEx(process, IntPtr.Zero, (nuint)pathBytes.Length, MemCommit | MemReserve, PageReadWrite);
        if (remotePath == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not prepare loading {name}");
        }
        try
        {
            if (!WriteProcessMemory(process, remotePath, pathBytes, (nuint)pathBytes.Length, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not prepare loading {name}");
            }
            // The address is looked up in this process and then used in the game, because
            // kernel32.dll sits at the same address in processes of the same bitness.
            var loadLibrary = GetProcAddress(GetModuleHandleW("kernel32.dll"), "LoadLibraryW");
            // The remote thread starts at LoadLibraryW, with the copied path as its only argument.
            var thread = CreateRemoteThread(process, IntPtr.Zero, 0, loadLibrary, remotePath, 0, out _);
            if (thread == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not load {name} into the game");
            }
            try
            {
                // The thread's exit code is LoadLibraryW's result, so zero means the DLL did not
                // load; waiting longer than LoadTimeoutMs also counts as a failure.
                if (WaitForSingleObject(thread, LoadTimeoutMs) != WaitObject0
                    || !GetExitCodeThread(thread, out var module) || module == 0)
                {
                    throw new Win32Exception($"{name} could not be loaded into the game");
                }
            }
            finally
            {
                CloseHandle(thread);
            }
        }
        finally
        {
            // The path buffer is released on every path out, once the thread is done or never
            // started.
            VirtualFreeEx(process, remotePath, 0, MemRelease);
        }
    }

    /// <summary>
    /// Values of the Windows constants CREATE_SUSPENDED, MEM_COMMIT, MEM_RESERVE, MEM_RELEASE,
    /// PAGE_READWRITE and WAIT_OBJECT_0.
    /// </summary>
    private const uint CreateSuspended = 0x4;
    private const uint MemCommit = 0x1000;
    private const uint MemReserve = 0x2000;
    private const uint MemRelease = 0x8000;
    private const uint PageReadWrite = 0x4;
    private const uint WaitObject0 = 0;
    /// <summary>
    /// 15000 ms, that is 15 seconds for each DLL to load.
    /// </summary>
    private const uint LoadTimeoutMs = 15000;

    /// <summary>
    /// Mirrors STARTUPINFOW field for field, so the order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Mirrors PROCESS_INFORMATION: the handles to close, then the ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string applicationName, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, nuint size, uint allocationType, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFreeEx(IntPtr process, IntPtr address, nuint size, uint freeType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, nuint size, out nuint written);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string moduleName);

    /// <summary>
    /// GetProcAddress takes only an ANSI name, so best-fit mapping is off to keep the name exact.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateRemoteThread(IntPtr process, IntPtr threadAttributes, nuint stackSize,
        IntPtr startAddress, IntPtr parameter, uint creationFlags, out uint threadId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeThread(IntPtr thread, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(IntPtr thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
