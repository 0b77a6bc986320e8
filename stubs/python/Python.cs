// Stand-in fuer das eingebettete Windows-Python (python/python.exe im Paket), nur fuer Linux:
// ruft das python3 der Maschine mit denselben Argumenten auf, im selben Ordner und auf
// derselben Ausgabe, und endet mit dessen Exit-Code.
using System;
using System.Diagnostics;

static class Python
{
    static int Main(string[] args)
    {
        var psi = new ProcessStartInfo("python3", String.Join(" ", Array.ConvertAll(args,
            delegate(string a) { return "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; })));
        psi.UseShellExecute = false;
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
