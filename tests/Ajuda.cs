using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>What the tests share: temp folders, the stand-in site and the built program.</summary>
static class Ajuda
{
    public static readonly string Raiz = AcharRaiz();
    public static readonly string Instalador = Path.Combine(AppContext.BaseDirectory, "Instalador.exe");

    static string AcharRaiz()
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "teste-" + Path.GetRandomFileName());
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A game folder as the site zips it: FENNETIX.exe and an empty FENNETIX_Data.</summary>
    public static string Jogo()
    {
        string d = Temp();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FENNETIX.exe"), Path.Combine(d, "FENNETIX.exe"));
        Directory.CreateDirectory(Path.Combine(d, "FENNETIX_Data"));
        return d;
    }

    /// <summary>Starts stubs/site.py on a free port; its request log (with the status codes) goes to <paramref name="pedidos"/>.</summary>
    public static Process Site(out string url, StringBuilder pedidos = null, int porta = 0)
    {
        if (porta == 0) porta = Porta();
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Raiz, "stubs", "site.py")}\" {porta} \"{Jogo()}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        p.ErrorDataReceived += (s, e) => { if (pedidos != null) lock (pedidos) pedidos.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        p.StandardOutput.ReadLine();
        url = "http://127.0.0.1:" + porta;
        return p;
    }

    public static int Porta()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>Runs a built copy of the program under mono, as a user whose profile and TEMP are <paramref name="casa"/>.</summary>
    public static int Rodar(string casa, string exe, string args)
    {
        var i = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false, WorkingDirectory = casa };
        i.EnvironmentVariables["HOME"] = casa;
        i.EnvironmentVariables["TMPDIR"] = casa;
        i.EnvironmentVariables["PATH"] = Path.Combine(Raiz, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        i.EnvironmentVariables["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        using var p = Process.Start(i);
        if (!p.WaitForExit(90000)) p.Kill();
        return p.ExitCode;
    }

    /// <summary>A fresh user with a desktop, and the game installed by the program into ~/Jogos/FENNETIX.</summary>
    public static string Instalado(out string casa)
    {
        casa = Temp();
        Directory.CreateDirectory(Path.Combine(casa, "Desktop"));
        string pasta = Path.Combine(casa, "Jogos", "FENNETIX");
        using Process site = Site(out string url);
        int codigo = Rodar(casa, Instalador, $"--auto --sem-abrir --pasta \"{pasta}\" --site {url}");
        site.Kill();
        if (codigo != 0) throw new Exception("a instalação saiu com " + codigo);
        return pasta;
    }

    /// <summary>Kills the processes whose command line names <paramref name="exe"/> (mono runs the game); true when there was one.</summary>
    public static bool Matar(string exe)
    {
        bool achou = false;
        foreach (string d in Directory.GetDirectories("/proc"))
            try
            {
                if (!File.ReadAllText(Path.Combine(d, "cmdline")).Contains(exe)) continue;
                Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill();
                achou = true;
            }
            catch (Exception) { }
        return achou;
    }

    public static bool Esperar(Func<bool> pronto, int segundos = 20)
    {
        var t = Stopwatch.StartNew();
        while (!pronto()) { if (t.Elapsed.TotalSeconds > segundos) return false; System.Threading.Thread.Sleep(200); }
        return true;
    }
}
