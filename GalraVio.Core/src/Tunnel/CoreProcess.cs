/*
 * One running core executable: sing-box started with its config file and run folder, or Xray fed
 * its config through stdin so the server details never touch the disk. The last lines it prints
 * are kept for error reports (stderr, and stdout too, where Xray logs unless told a file);
 * Dispose kills the whole process tree.
 */
using System.Diagnostics;
using GalraVio.Core.Logging;

namespace GalraVio.Core.Tunnel;

public sealed class CoreProcess : IDisposable
{
    private const int TailLines = 50;
    private readonly Process _process;
    private readonly Queue<string> _tail = new();

    private CoreProcess(Process process, FileLog log)
    {
        _process = process;
        _process.ErrorDataReceived += (_, e) => Keep(e.Data);
        _process.OutputDataReceived += (_, e) => Keep(e.Data);
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        log.Info("core", $"started {Path.GetFileName(process.StartInfo.FileName)} pid={process.Id}");
    }

    private void Keep(string? line)
    {
        if (line is null) return;
        lock (_tail)
        {
            _tail.Enqueue(line);
            if (_tail.Count > TailLines) _tail.Dequeue();
        }
    }

    /// <summary>sing-box: <c>run -c &lt;config&gt; -D &lt;runDir&gt;</c>.</summary>
    public static CoreProcess Start(string exe, string configPath, string runDir, FileLog log) =>
        new(Launch(exe, runDir, false, "run", "-c", configPath, "-D", runDir), log);

    /// <summary>Xray: <c>run -config stdin:</c>, with the JSON written to its stdin.</summary>
    public static CoreProcess StartXray(string exe, string configJson, string runDir, FileLog log)
    {
        var process = Launch(exe, runDir, true, "run", "-config", "stdin:");
        process.StandardInput.Write(configJson);
        process.StandardInput.Close();
        return new CoreProcess(process, log);
    }

    private static Process Launch(string exe, string runDir, bool stdin, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = runDir,
            RedirectStandardInput = stdin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi) ?? throw new InvalidOperationException(Path.GetFileName(exe) + " did not start");
    }

    public bool HasExited => _process.HasExited;

    public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

    /// <summary>Once the process has exited, waits for its output to end before reading.</summary>
    public string StderrTail
    {
        get
        {
            if (_process.HasExited) _process.WaitForExit();
            lock (_tail) return string.Join("\n", _tail);
        }
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
