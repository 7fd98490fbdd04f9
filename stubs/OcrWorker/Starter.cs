// Stand-in for the Python runtime inside runtime.payload (PP-OCRv6's own python.exe can't be had).
// The add-in starts "python.exe -B -u worker.py" from the extracted payload; Mono runs a managed
// python.exe even without the exec bit that extraction drops. This starts the machine's python3
// with the same arguments on the same stdin/stdout and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class Starter
{
    static int Main(string[] args)
    {
        var info = new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        using (var process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
