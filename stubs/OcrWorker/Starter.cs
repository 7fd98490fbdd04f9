// Stand-in for the Python runtime inside runtime.payload (PP-OCRv6's own python.exe can't be had).
// The add-in starts "python.exe -B -u worker.py" from the extracted payload; Mono runs a managed
// python.exe even without the exec bit that extraction drops. This replaces itself (execvp) with the
// machine's python3 and the same arguments, so the process the add-in holds is the worker itself:
// stopping it ends the worker and closes its pipes, as with the real python.exe.
using System.Linq;
using System.Runtime.InteropServices;

static class Starter
{
    [DllImport("libc")]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        execvp("python3", new[] { "python3" }.Concat(args).Concat(new string[] { null }).ToArray());
        return 127;
    }
}
