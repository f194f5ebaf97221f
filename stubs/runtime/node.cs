// Stand-in for the runtime package's node.exe: a managed program (so Mono starts it without an
// executable bit) that replaces itself with this machine's node, passing its arguments on.
using System.Runtime.InteropServices;

internal static class Node
{
    [DllImport("libc", SetLastError = true)] private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        var argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        return 127;
    }
}
