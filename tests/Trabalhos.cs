/*
 * Runs the built installer end to end, each test in a throwaway home folder from Ajuda. The
 * program runs through Ajuda.Rodar and its exit code is checked. Each test then inspects the
 * files, the desktop shortcut and the registry as kept on disk under that home, and finally
 * deletes the home.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Fennetix.Instalador;
using Xunit;

/// <summary>The jobs as their users run them: the built program, each run with its own profile.</summary>
public class Trabalhos
{
    /// <summary>
    /// Maps a CurrentUser registry key to the folder where the Mono registry keeps it under casa,
    /// lowercased with backslashes turned to slashes, so Software\LorvaFen\FENNETIX becomes
    /// .mono/registry/CurrentUser/software/lorvafen/fennetix.
    /// </summary>
    static string Registro(string casa, string chave)
        => Path.Combine(casa, ".mono", "registry", "CurrentUser", chave.ToLowerInvariant().Replace('\\', '/'));

    [Fact]
    public void InstalarSemClique_ContinuaOParcialEPoeTudoNoLugar()
    {
        string casa = Ajuda.Temp(), pasta = Path.Combine(casa, "Jogos", "FENNETIX");
        Directory.CreateDirectory(Path.Combine(casa, "Desktop"));
        var pedidos = new StringBuilder();
        using Process site = Ajuda.Site(out string url, pedidos);
        // Half of the zip is already there from a download that was cut.
        using var web = new WebClient();
        Manifesto m = Manifesto.Ler(web.DownloadString(url + "/jogo/versao.json"));
        byte[] zip = web.DownloadData(url + "/jogo/" + m.zip);
        string baixando = Path.Combine(casa, ".local", "share", "FENNETIX-Instalador");
        Directory.CreateDirectory(baixando);
        // Stores the first half of the real zip as the .parcial file in the installer's download
        // folder, so a 1000-byte zip leaves 500 bytes already fetched.
        File.WriteAllBytes(Path.Combine(baixando, m.zip + ".parcial"), zip.Take(zip.Length / 2).ToArray());

        Assert.Equal(0, Ajuda.Rodar(casa, Ajuda.Instalador, $"--auto --sem-abrir --pasta \"{pasta}\" --site {url}"));
        site.Kill();

        // A 206 Partial Content status in the request log shows the installer asked for only the
        // missing range and not the whole zip.
        lock (pedidos) Assert.Contains(" 206 ", pedidos.ToString());
        Assert.True(File.Exists(Path.Combine(pasta, "FENNETIX.exe")) && Directory.Exists(Path.Combine(pasta, "FENNETIX_Data")));
        Assert.True(File.Exists(Path.Combine(pasta, "Desinstalar.exe")));
        // After success, both the staging folder and the download folder must be gone.
        Assert.False(Directory.Exists(Path.Combine(pasta, "_instalando")) || Directory.Exists(baixando));
        Assert.Equal(Path.Combine(pasta, "FENNETIX.exe"), Atalho.Alvo(Path.Combine(casa, "Desktop", "FENNETIX.lnk")));
        string entrada = File.ReadAllText(Path.Combine(Registro(casa, Instalacao.Chave), "values.xml"));
        Assert.Contains(pasta, entrada);
        Assert.Contains("--desinstalar --auto", entrada);

        // A folder that already holds other files is refused.
        Directory.CreateDirectory(Path.Combine(casa, "Outra", "FENNETIX"));
        File.WriteAllText(Path.Combine(casa, "Outra", "FENNETIX", "nota.txt"), "");
        // Exit code 1 is the expected answer for the refusal.
        Assert.Equal(1, Ajuda.Rodar(casa, Ajuda.Instalador, $"--auto --sem-abrir --pasta \"{Path.Combine(casa, "Outra")}\" --site {url}"));
        Directory.Delete(casa, true);
    }

    [Fact]
    public void DesinstalarSemClique_ApagaTudoEOsDados()
    {
        string pasta = Ajuda.Instalado(out string casa);
        string[] dados = { Path.Combine(casa, "AppData", "LocalLow", "LorvaFen", "FENNETIX"), Path.Combine(casa, "LorvaFen", "FENNETIX"),
                           Registro(casa, @"Software\LorvaFen\FENNETIX") };
        foreach (string d in dados) Directory.CreateDirectory(d);

        Assert.Equal(0, Ajuda.Rodar(casa, Ajuda.Instalador, $"--desinstalar --auto --apagar-dados --pasta \"{pasta}\""));

        Assert.False(Directory.Exists(pasta));
        Assert.False(File.Exists(Path.Combine(casa, "Desktop", "FENNETIX.lnk")));
        Assert.False(Directory.Exists(Registro(casa, Instalacao.Chave)));
        Assert.False(Directory.Exists(Path.Combine(casa, ".local", "share", "FENNETIX-Instalador")));
        // Checks the parent of each path, so the LorvaFen folders themselves must be removed, not
        // only their FENNETIX children.
        foreach (string d in dados) Assert.False(Directory.Exists(Path.GetDirectoryName(d)), d);
        Directory.Delete(casa, true);
    }

    [Fact]
    public void DesinstalarPeloDesinstalarExe_PassaParaACopiaNoTemp()
    {
        string pasta = Ajuda.Instalado(out string casa);

        // The call returns while removal may still be going on, so the checks below poll with
        // Ajuda.Esperar.
        Assert.Equal(0, Ajuda.Rodar(casa, Path.Combine(pasta, "Desinstalar.exe"), "--desinstalar --auto"));

        // The copy in TEMP removes the folder, then cmd.exe deletes the copy a few seconds later.
        Assert.True(Ajuda.Esperar(() => !Directory.Exists(pasta)), "a pasta ficou");
        // GetFiles with no search option looks only directly in casa for the leftover copy.
        Assert.True(Ajuda.Esperar(() => !Directory.GetFiles(casa, "FENNETIX-Desinstalar-*.exe").Any()), "a cópia ficou");
        Assert.False(Directory.Exists(Registro(casa, Instalacao.Chave)));
        Directory.Delete(casa, true);
    }
}
