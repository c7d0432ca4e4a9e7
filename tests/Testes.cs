using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Fennetix.Instalador;
using Microsoft.Win32;
using Xunit;

public class Testes
{
    [Fact]
    public void Opcoes_LeAsDuasFormasERepassar()
    {
        // The same options in two spellings: Ler strips leading dashes and inner hyphens and
        // lowercases, so "--sem-atalho" and "-SemAtalho" both become "sematalho".
        Opcoes a = Opcoes.Ler(new[] { "--desinstalar", "--auto", "--pasta", "/x/FENNETIX", "--site", "http://127.0.0.1:1/" });
        Opcoes b = Opcoes.Ler(new[] { "-Desinstalar", "-Auto", "-Pasta", "/x/FENNETIX", "-SemAtalho" });
        Assert.True(a.Desinstalar && a.Auto && b.Desinstalar && b.Auto && b.SemAtalho && !a.SemAtalho);
        Assert.Equal("/x/FENNETIX", b.Pasta);
        Assert.Equal("http://127.0.0.1:1", a.Site);
        Assert.Equal(Opcoes.SitePadrao, b.Site);
        a.ApagarDados = true;
        // ApagarDados is set after parsing and still shows up, since Repassar reads the fields
        // when it is called; --auto comes before --apagar-dados.
        Assert.Equal("--desinstalar --pasta \"/x/FENNETIX\" --apagar-se --auto --apagar-dados", a.Repassar("/x/FENNETIX"));
    }

    [Fact]
    public void Manifesto_LeOBomERecusaOResto()
    {
        Manifesto m = Manifesto.Ler("{\"versao\":\"1.2\",\"zip\":\"F.zip\",\"tamanho\":10,\"sha256\":\"ab\"}");
        Assert.Equal("1.2", m.versao);
        Assert.Equal(10, m.tamanho);
        // Text that is not JSON makes the serializer throw, and Ler returns null; the missing
        // sha256 on the next line fails through IsRequired, and the empty versao fails the
        // IsNullOrEmpty check.
        Assert.Null(Manifesto.Ler("<html>"));
        Assert.Null(Manifesto.Ler("{\"versao\":\"1.2\",\"zip\":\"F.zip\",\"tamanho\":10}"));
        Assert.Null(Manifesto.Ler("{\"versao\":\"\",\"zip\":\"F.zip\",\"tamanho\":10,\"sha256\":\"ab\"}"));
    }

    [Fact]
    public void Atalho_CriarEAlvo()
    {
        string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(d);
        // "João" makes the round trip depend on the UTF-16 path: Criar writes a 0x24-byte LinkInfo
        // header, so Alvo reads the Unicode offsets. The target folder need not exist.
        string lnk = Path.Combine(d, "FENNETIX.lnk"), alvo = Path.Combine(d, "João", "FENNETIX.exe");
        Atalho.Criar(lnk, alvo, d, "FENNETIX", alvo);
        Assert.Equal(alvo, Atalho.Alvo(lnk));
        // The first four bytes are not 0x4C, so Alvo fails its header check.
        File.WriteAllText(lnk, "não é atalho");
        Assert.Null(Atalho.Alvo(lnk));
        Directory.Delete(d, true);
    }
}

/// <summary>The rules the jobs rest on, through Instalacao's and Desinstalacao's own code. They run in the test
/// host's profile, which the test command points at a temp folder; one collection with Janelas, so they never run at once.</summary>
[Collection("Perfil")]
public class Regras
{
    /// <summary>
    /// Has no handler, so every step reported during the run is dropped.
    /// </summary>
    static readonly IProgress<Passo> s_Nada = new Progress<Passo>();

    /// <summary>
    /// Lowercase "x2" hex, because the manifest's hash is compared exactly.
    /// </summary>
    static Manifesto Manifesto(byte[] zip, string nome = "FENNETIX-9.zip") => new Manifesto
    { versao = "9", zip = nome, tamanho = zip.Length, sha256 = string.Concat(SHA256.Create().ComputeHash(zip).Select(b => b.ToString("x2"))) };

    /// <summary>
    /// Assert.Throws wants exactly Falha, and GetResult rethrows the task's own exception, not an
    /// AggregateException.
    /// </summary>
    static string Instalar(string site, Manifesto m, string pasta)
        => Assert.Throws<Falha>(() => Instalacao.Instalar(new Opcoes { Site = site }, pasta, false, m, s_Nada, CancellationToken.None)
                                                .GetAwaiter().GetResult()).Message;

    static byte[] Zip(params string[] nomes)
    {
        var s = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written;
        // leaveOpen keeps the MemoryStream usable. Names ending in "/" become empty folder
        // entries.
        using (var z = new ZipArchive(s, ZipArchiveMode.Create, true))
            foreach (string n in nomes) using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n.EndsWith("/") ? "" : "x");
        return s.ToArray();
    }

    [Fact]
    public void Baixar_ShaQueNaoBateApagaOParcialE404Para()
    {
        using Process site = Ajuda.Site(out string url);
        Manifesto m = Instalacao.LerManifesto(url, CancellationToken.None).GetAwaiter().GetResult();
        string pasta = Path.Combine(Ajuda.Temp(), "FENNETIX"), parte = Path.Combine(Instalacao.Downloads, m.zip + ".parcial");
        Directory.CreateDirectory(Instalacao.Downloads);
        // A half-length partial file of zeros: resuming from it cannot give the site's hash.
        File.WriteAllBytes(parte, new byte[m.tamanho / 2]);
        Assert.Contains("SHA-256", Instalar(url, m, pasta));
        Assert.False(File.Exists(parte));
        Assert.False(Directory.Exists(pasta));
        // A zip name the site does not serve, expected to stop with the 404 message.
        m.zip = "FENNETIX-0.zip";
        Assert.Contains("não está no site", Instalar(url, m, pasta));
        site.Kill();
    }

    [Fact]
    public void Abrir_RecusaZipSemJogoComCaminhoDeForaOuEstragado()
    {
        string pasta = Path.Combine(Ajuda.Temp(), "FENNETIX");
        // Three bad zips: one with no FENNETIX_Data, one with an entry leading out through "../",
        // and bytes that are not a zip at all.
        var casos = new[] { (Zip("FENNETIX.exe", "leia.txt"), "não tem o jogo"), (Zip("FENNETIX.exe", "FENNETIX_Data/", "../fora.txt"), "fora da pasta"),
                            (Encoding.ASCII.GetBytes("isto não é um zip"), "não abre") };
        foreach ((byte[] zip, string erro) in casos)
        {
            // The whole zip is already downloaded and matches the manifest, so no site is asked.
            Manifesto m = Manifesto(zip);
            Directory.CreateDirectory(Instalacao.Downloads);
            File.WriteAllBytes(Path.Combine(Instalacao.Downloads, m.zip), zip);
            Assert.Contains(erro, Instalar("http://127.0.0.1:9", m, pasta));
            // The Passagem folder must be gone after each failure.
            Assert.False(Directory.Exists(Path.Combine(pasta, Instalacao.Passagem)));
            // Where "../fora.txt" would land if the entry were extracted.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(pasta), "fora.txt")));
        }
    }

    [Fact]
    public void ProblemaNaPasta_RecusaEAceita()
    {
        string d = Ajuda.Temp(), cheia = Path.Combine(d, "Cheia"), nova = Path.Combine(d, "Nova", "FENNETIX");
        Directory.CreateDirectory(cheia);
        File.WriteAllText(Path.Combine(cheia, "nota.txt"), "");
        Assert.Contains("Escolha uma pasta", Instalacao.ProblemaNaPasta("Jogos/FENNETIX", null));
        Assert.Contains("outros arquivos", Instalacao.ProblemaNaPasta(cheia, null));
        // A path below a file cannot be created, which is reported as a permission problem.
        Assert.Contains("permissão", Instalacao.ProblemaNaPasta(Path.Combine(cheia, "nota.txt", "FENNETIX"), null));
        // long.MaxValue / 4 bytes is more than any disk can hold.
        Assert.Contains("Falta espaço", Instalacao.ProblemaNaPasta(nova, new Manifesto { tamanho = long.MaxValue / 4 }));
        // A new folder passes and the check leaves nothing behind; a folder holding the game is reinstalled over.
        Assert.Null(Instalacao.ProblemaNaPasta(nova, new Manifesto { tamanho = 1000 }));
        Assert.False(Directory.Exists(Path.GetDirectoryName(nova)));
        File.WriteAllText(Path.Combine(cheia, "FENNETIX.exe"), "");
        // Once FENNETIX.exe is there, the unrelated nota.txt no longer causes a refusal.
        Assert.Null(Instalacao.ProblemaNaPasta(cheia, null));
    }

    [Fact]
    public void Normalizar_PoeFennetixNoFimSoQuandoFalta()
    {
        string d = Ajuda.Temp();
        // Surrounding spaces and quotes are dropped, and FENNETIX is appended.
        Assert.Equal(Path.Combine(d, "Jogos", "FENNETIX"), Instalacao.Normalizar($"  \"{d}/Jogos\" "));
        // The ending is compared ignoring case, so "fennetix" is kept as it is.
        Assert.Equal(Path.Combine(d, "fennetix"), Instalacao.Normalizar(Path.Combine(d, "fennetix")));
        File.WriteAllText(Path.Combine(d, "FENNETIX.exe"), "");
        Assert.Equal(d, Instalacao.Normalizar(d));
        // Empty quotes give "", which ProblemaNaPasta treats as no folder.
        Assert.Equal("", Instalacao.Normalizar(" \"\" "));
    }

    [Fact]
    public void Desinstalar_SoApagaOQueEDoJogo()
    {
        string d = Ajuda.Temp(), outra = Path.Combine(d, "Documentos"), pasta = Path.Combine(d, "FENNETIX");
        Directory.CreateDirectory(outra);
        File.WriteAllText(Path.Combine(outra, "FENNETIX.exe"), "");
        // This folder holds FENNETIX.exe yet is refused, and its file must remain.
        Assert.Contains("não parece ser a do FENNETIX", Assert.Throws<Falha>(() => Desinstalacao.Rodar(outra, true, s_Nada)).Message);
        Assert.True(File.Exists(Path.Combine(outra, "FENNETIX.exe")));

        // Another install's shortcut and uninstall entry, and another game's settings and data.
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "FENNETIX.exe"), "");
        string area = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnk = Path.Combine(area, "FENNETIX.lnk");
        Directory.CreateDirectory(area);
        // This shortcut and the uninstall entry on the next line point at the other folder, so
        // removing pasta must leave both of them alone.
        Atalho.Criar(lnk, Path.Combine(outra, "FENNETIX.exe"), outra, "FENNETIX", "");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Instalacao.Chave)) k.SetValue("InstallLocation", outra);
        Registry.CurrentUser.CreateSubKey(@"Software\LorvaFen\FENNETIX").Close();
        Registry.CurrentUser.CreateSubKey(@"Software\LorvaFen\Outro").Close();
        string localLow = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "AppData", "LocalLow", "LorvaFen");
        Directory.CreateDirectory(Path.Combine(localLow, "FENNETIX"));
        Directory.CreateDirectory(Path.Combine(localLow, "Outro"));

        // With true, the game's registry key and LocalLow folder are expected gone, while those of
        // "Outro" stay.
        Desinstalacao.Rodar(pasta, true, s_Nada);

        Assert.False(Directory.Exists(pasta));
        Assert.Equal(Path.Combine(outra, "FENNETIX.exe"), Atalho.Alvo(lnk));
        Assert.Equal(outra, Instalacao.PastaInstalada());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\LorvaFen\FENNETIX"));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\LorvaFen\Outro"));
        Assert.False(Directory.Exists(Path.Combine(localLow, "FENNETIX")));
        Assert.True(Directory.Exists(Path.Combine(localLow, "Outro")));
        // The profile is shared with Janelas, so everything made here is removed.
        File.Delete(lnk);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\LorvaFen");
        Registry.CurrentUser.DeleteSubKeyTree(Instalacao.Chave);
        Directory.Delete(localLow, true);
    }
}
