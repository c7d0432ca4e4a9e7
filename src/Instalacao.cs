/*
 * Installs the game for the current user. `Instalar` runs the steps in order: it checks the
 * folder, downloads the zip through `Baixar` with a retry loop, extracts it with `Abrir` into a
 * staging folder inside the target, and moves it into place with `PorNoLugar`. It then calls
 * `Terminar` to create the uninstaller copy, the shortcuts and the HKCU uninstall entry. A single
 * shared `HttpClient` serves both the manifest request and the download. Progress goes out through
 * `IProgress<Passo>`. Failures meant for the player are thrown as `Falha`, and its `Rede` flag
 * decides whether a download attempt is retried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fennetix.Instalador;

/// <summary>
/// O trabalho do instalador: dizer onde o jogo ia ficar, baixar o zip do site (continuando o download se a internet
/// cair), conferir o SHA-256, abrir, pôr no lugar e criar os atalhos.
/// </summary>
static class Instalacao
{
    public const string Exe = "FENNETIX.exe";
    public const string Desinstalador = "Desinstalar.exe";
    /// <summary>
    /// Staging folder name, created inside the chosen install folder. While it exists there,
    /// `ProblemaNaPasta` still accepts the folder even though it is not empty.
    /// </summary>
    public const string Passagem = "_instalando";
    public const string Atualizacao = "_atualizacao";
    /// <summary>
    /// Uninstall key under HKCU. `Terminar` writes it and `PastaInstalada` reads `InstallLocation`
    /// back from it.
    /// </summary>
    public const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FENNETIX";

    static HttpClient Http()
    {
        HttpClient h = new()
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan }; // o tempo de resposta de cada pedaço da Baixar()
        h.DefaultRequestHeaders.UserAgent.ParseAdd("FENNETIX-Instalador/1.0");
        return h;
    }
    /// <summary>
    /// One client for the whole run, shared by `LerManifesto` and `Baixar`.
    /// </summary>
    static readonly HttpClient s_Http = Http();

    const int Parado = 30;     // segundos sem chegar um byte antes de desistir da conexão
    /// <summary>
    /// Total download attempts, counting the first. Only a `Falha` with `Rede` set is retried.
    /// </summary>
    const int Tentativas = 4;
    const string FaltaPouco = "Já baixou e conferiu. Falta pouco: no fim aparece o botão de jogar.";

    public static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string PastaPadrao => Path.Combine(LocalAppData, "Programs", "FENNETIX");
    public static string Downloads => Path.Combine(LocalAppData, "FENNETIX-Instalador");

    public static string? PastaInstalada()
    {
        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(Chave);
        // A missing key, a missing value or an empty string all give null. A trailing backslash is
        // removed so the path matches what `Normalizar` produces.
        string? p = k?.GetValue("InstallLocation") as string;
        return p is { Length: > 0 } ? p.TrimEnd('\\') : null;
    }

    /// <summary>O que o visitante escrever: "C:" / "C:\" viram "C:\" (a raiz sozinha é proibida); uma pasta escolhida por
    /// ele ganha "\FENNETIX" no fim; "C:\FENNETIX" fica como está.</summary>
    public static string Normalizar(string pasta)
    {
        // Surrounding spaces and quotes are removed first, so a path pasted as "C:\Jogos" is
        // accepted.
        pasta = (pasta ?? "").Trim().Trim('"');
        if (pasta.Length == 0) return pasta;
        // Text that cannot be resolved is returned unchanged, and `ProblemaNaPasta` then rejects
        // it.
        try { pasta = Path.GetFullPath(pasta); }
        catch { return pasta; }
        pasta = pasta.TrimEnd('\\');
        // "C:" becomes "C:\", because `Path.Combine("C:", "FENNETIX")` would give the drive-relative
        // "C:FENNETIX". A root has an empty file name, so it falls through to the next test and ends
        // as "C:\FENNETIX".
        if (pasta.Length <= 2) pasta += @"\"; // raiz do disco
        // Example: "D:\Jogos" becomes "D:\Jogos\FENNETIX". "D:\Jogos\FENNETIX\" stays "D:\Jogos\FENNETIX". A
        // folder that already holds FENNETIX.exe is kept whatever its name.
        if (!string.Equals(Path.GetFileName(pasta), "FENNETIX", StringComparison.OrdinalIgnoreCase)
            && !File.Exists(Path.Combine(pasta, Exe)))
            return Path.Combine(pasta, "FENNETIX");
        return pasta;
    }

    public static bool Instalado(string pasta) => File.Exists(Path.Combine(pasta, Exe));

    /// <summary>
    /// Unpacked size is estimated as 2.1 times the zip size: a 1,000 MB zip is counted as 2,100 MB.
    /// </summary>
    static long Descompactado(Manifesto m) => (long)(m.tamanho * 2.1);

    /// <summary>O que o disco precisa ter livre para instalar (descompactado + zip, se forem no mesmo disco, + 64 MB
    /// de folga).</summary>
    public static long Precisa(string pasta, Manifesto m)
        => Descompactado(m) + (MesmoDisco(pasta, Downloads) ? m.tamanho : 0) + 64 * 1024 * 1024;

    static bool MesmoDisco(string a, string b) =>
        string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);

    public static long Livre(string pasta)
    {
        // Returns -1 when the drive cannot be read. Callers treat a negative value as unknown and
        // skip the space check.
        try { return new DriveInfo(Path.GetPathRoot(pasta)!).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>A mensagem para o jogador, ou null se a pasta serve.</summary>
    public static string? ProblemaNaPasta(string pasta, Manifesto? m)
    {
        // Checks run in order and the first problem found is the message returned.
        if (pasta.Length == 0 || !Path.IsPathRooted(pasta) || pasta.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return "Escolha uma pasta (o caminho inteiro, como C:\\Jogos\\FENNETIX).";
        if (pasta.StartsWith(@"\\"))
            return "Escolha uma pasta neste computador (não na rede).";
        if (pasta.Length > 150)
            return "Esse caminho é comprido demais. Escolha uma pasta mais perto do começo do disco.";
        // Program Files pede administrador para mexer: aí o jogo não conseguiria se atualizar sozinho depois.
        foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            // An empty result (for example, no x86 folder on this system) is skipped, because
            // `Dentro` cannot resolve an empty path.
            string ruim = Environment.GetFolderPath(sf);
            if (ruim.Length > 0 && Dentro(pasta, ruim))
                return "Essa pasta pede administrador e o jogo não conseguiria se atualizar sozinho. Escolha uma pasta sua.";
        }
        // A non-empty folder is still allowed when it looks like an earlier install: it holds the
        // game, the uninstaller or a leftover staging folder.
        if (Directory.Exists(pasta) && !Instalado(pasta) && !File.Exists(Path.Combine(pasta, Desinstalador))
            && !Directory.Exists(Path.Combine(pasta, Passagem)) && Directory.EnumerateFileSystemEntries(pasta).Any())
            return "Essa pasta já tem outros arquivos. Escolha uma pasta vazia ou nova.";
        // This really writes to disk. The folder may be created and removed again by
        // `PodeEscrever`.
        if (!PodeEscrever(pasta))
            return "Não tenho permissão para escrever nessa pasta. Escolha outra.";
        if (m != null)
        {
            long livre = Livre(pasta), preciso = Precisa(pasta, m);
            if (livre >= 0 && livre < preciso)
                return $"Falta espaço: precisa de {Tamanho(preciso)} livres em {Path.GetPathRoot(pasta)!.TrimEnd('\\')} e tem {Tamanho(livre)}.";
            // When the download folder is on another disk, that disk only needs room for the zip
            // plus 64 MB.
            if (!MesmoDisco(pasta, Downloads))
            {
                long dl = Livre(Downloads);
                if (dl >= 0 && dl < m.tamanho + 64 * 1024 * 1024)
                    return $"Falta espaço no {Path.GetPathRoot(Downloads)!.TrimEnd('\\')} para baixar ({Tamanho(m.tamanho)}).";
            }
        }
        return null;
    }

    /// <summary>
    /// Walks up to the highest missing ancestor so the `finally` removes everything it created.
    /// Example: with only "C:\A" existing, checking "C:\A\B\C" deletes "C:\A\B" afterwards. If the
    /// folder already existed, only the test file is touched.
    /// </summary>
    static bool PodeEscrever(string pasta)
    {
        string? criada = null;
        try
        {
            if (!Directory.Exists(pasta))
            {
                criada = pasta;
                string? d;
                while ((d = Path.GetDirectoryName(criada)) != null && !Directory.Exists(d)) criada = d;
                Directory.CreateDirectory(pasta);
            }
            string teste = Path.Combine(pasta, ".escrever");
            File.WriteAllText(teste, "");
            File.Delete(teste);
            return true;
        }
        catch { return false; }
        finally { if (criada != null) { try { Directory.Delete(criada, true); } catch { } } }
    }

    /// <summary>
    /// Both sides get a trailing separator, so "C:\FENNETIX2" does not count as inside "C:\FENNETIX", while
    /// a path equal to the folder does count.
    /// </summary>
    public static bool Dentro(string caminho, string pasta)
        => (Path.GetFullPath(caminho).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Below 1 GiB the value is rounded to whole MB with a minimum of 1, so 0 bytes shows "1 MB".
    /// From 1 GiB up it shows one decimal with a pt-BR comma: 1.5 GiB shows "1,5 GB".
    /// </summary>
    public static string Tamanho(long b) => b < 1L << 30
        ? Math.Max(1, (long)Math.Round(b / 1048576.0)) + " MB"
        : (b / (double)(1L << 30)).ToString("0.0", Br) + " GB";

    public static async Task<Manifesto> LerManifesto(string site, CancellationToken ct)
    {
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second limit applies only to this request, through a linked source, and the
        // caller's token can still cancel it.
        limite.CancelAfter(TimeSpan.FromSeconds(20));
        // The ticks query string makes each request URL unique, so a cached old manifest is not
        // returned.
        string url = $"{site}/jogo/versao.json?t={DateTime.UtcNow.Ticks}";
        HttpResponseMessage r;
        // A timeout becomes a network `Falha`. A cancellation by the caller's own token is not
        // caught and propagates as cancellation.
        try { r = await s_Http.GetAsync(url, limite.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new Falha("O site do jogo não respondeu. Confira a internet e tente de novo.", rede: true); }
        catch (HttpRequestException e)
        {
            Log.Escrever($"!! {url}: {e.GetBaseException().Message}");
            throw new Falha("Não consegui falar com o site do jogo. Confira a internet e tente de novo.", rede: true);
        }
        using (r)
        {
            // A 404 is thrown without the network flag, unlike other error statuses.
            if (r.StatusCode == HttpStatusCode.NotFound)
                throw new Falha("O jogo ainda não está no site. Tente de novo mais tarde.");
            if (!r.IsSuccessStatusCode)
                throw new Falha($"O site do jogo não respondeu direito ({(int)r.StatusCode}). Tente de novo daqui a pouco.", rede: true);
            Manifesto? m = Manifesto.Ler(await r.Content.ReadAsStringAsync());
            if (m == null) throw new Falha("O site mandou uma versão do jogo que não dá para ler. Tente de novo mais tarde.");
            Log.Escrever($"no site: a {m.versao}, {m.zip} ({m.tamanho} bytes)");
            return m;
        }
    }

    public static async Task<string> Instalar(Opcoes o, string pasta, bool atalhoNaArea, Manifesto m,
        IProgress<Passo> p, CancellationToken ct)
    {
        Log.Escrever($"instalando a {m.versao} em {pasta}");
        // Checked again here with the manifest, since free space can change after the player chose
        // the folder.
        string? ruim = ProblemaNaPasta(pasta, m);
        if (ruim != null) throw new Falha(ruim);

        Directory.CreateDirectory(Downloads);
        string zip = Path.Combine(Downloads, m.zip);

        // The waits between attempts are 3, 6 and 9 seconds. Each new call to `Baixar` resumes
        // from the partial file. A non-network `Falha`, or a failure on the fourth attempt,
        // propagates.
        for (int tentativa = 1; ; tentativa++)
        {
            try { await Baixar(o.Site, m, zip, p, ct); break; }
            catch (Falha e) when (e.Rede && tentativa < Tentativas)
            {
                Log.Escrever($"!! {e.Message} (tentativa {tentativa})");
                p.Report(new Passo { Titulo = "A conexão caiu",
                    Detalhe = $"Tentando de novo, de onde parou ({tentativa + 1} de {Tentativas})..." });
                await Task.Delay(TimeSpan.FromSeconds(3 * tentativa), ct);
            }
        }

        // The staging folder sits inside the target folder, so `PorNoLugar` moves entries within
        // one volume, which `Directory.Move` requires.
        string passagem = Path.Combine(pasta, Passagem);
        await Task.Run(() => Abrir(zip, passagem, p, ct), ct);

        p.Report(new Passo { Titulo = "Instalando", Detalhe = "Pondo os arquivos no lugar...", Dica = FaltaPouco });
        // Order matters: the files must be in place before `Terminar` measures the folder and
        // writes the shortcuts. The zip is deleted only after that.
        await Task.Run(() =>
        {
            PorNoLugar(pasta, passagem);
            Terminar(pasta, atalhoNaArea, o.Site);
            Apagar(zip);
            // The download folder is removed only when nothing else is left in it. Errors are
            // ignored.
            try { if (!Directory.EnumerateFileSystemEntries(Downloads).Any()) Directory.Delete(Downloads); } catch { }
        });

        Log.Escrever("instalado");
        return Path.Combine(pasta, Exe);
    }

    // ---------- baixar (com continuação) ----------

    static async Task Baixar(string site, Manifesto m, string zip, IProgress<Passo> p, CancellationToken ct)
    {
        // One 64 KB buffer is reused for hashing and for reading from the network.
        byte[] buf = new byte[64 * 1024];

        // Já tem o zip inteiro de uma vez que não deu certo? Conferir de novo; se o arquivo no site é este mesmo, pronto.
        if (File.Exists(zip) && new FileInfo(zip).Length == m.tamanho
            && await Task.Run(() => Hash(zip, buf, p, ct), ct) == m.sha256) return;
        // A zip that failed that check is deleted, so the download starts from the partial file or
        // from zero.
        if (File.Exists(zip)) Apagar(zip);

        // Apaga os .parcial e .zip de outras versões (a versão renova o nome do zip): só o desta fica.
        string parte = zip + ".parcial";
        // A new version gets a new zip name, so any other .zip or .parcial left in the folder
        // belongs to another version.
        foreach (string f in Directory.GetFiles(Downloads, "*.parcial").Concat(Directory.GetFiles(Downloads, "*.zip")))
            if (!string.Equals(f, parte, StringComparison.OrdinalIgnoreCase)) Apagar(f);
        long ja = File.Exists(parte) ? new FileInfo(parte).Length : 0;
        // A partial file larger than the whole expected zip cannot be a prefix of it.
        if (ja > m.tamanho) { Apagar(parte); ja = 0; } // veio de outra versão
        // A partial file that already holds every byte asks for nothing (the site would refuse a
        // range past the end): it becomes the zip if its hash matches, else it starts over.
        if (ja == m.tamanho)
        {
            if (await Task.Run(() => Hash(parte, buf, p, ct), ct) == m.sha256) { File.Move(parte, zip); Log.Escrever("baixado e conferido"); return; }
            Apagar(parte); ja = 0;
        }

        using SHA256 sha = SHA256.Create();
        // The bytes already on disk are fed into the hash first, so the final hash covers the
        // whole file and not just the resumed part.
        if (ja > 0)
        {
            await Task.Run(() =>
            {
                using FileStream f = File.OpenRead(parte);
                int n; long l = 0; var tempo = Stopwatch.StartNew();
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    l += n;
                    if (tempo.ElapsedMilliseconds > 150)
                    { tempo.Restart(); p.Report(new Passo { Titulo = "Conferindo o que já baixou", Detalhe = $"{Tamanho(l)} de {Tamanho(ja)}", Fracao = (double)l / ja }); }
                }
            }, ct);
        }

        p.Report(new Passo { Titulo = "Baixando o jogo", Detalhe = "Chamando o site..." });
        using CancellationTokenSource parado = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, site + "/jogo/" + Uri.EscapeDataString(m.zip));
        // The open-ended range asks only for the bytes after those already saved.
        if (ja > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(ja, null);
        HttpResponseMessage r;
        parado.CancelAfter(TimeSpan.FromSeconds(Parado));
        try { r = await s_Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, parado.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new Falha("O site do jogo não respondeu.", rede: true); }
        catch (HttpRequestException e)
        {
            Log.Escrever($"!! baixando: {e.GetBaseException().Message}");
            throw new Falha("Não consegui falar com o site do jogo. Confira a internet e tente de novo.", rede: true);
        }
        long feitos;
        using (r)
        {
            // A 200 answer to a range request means the full file is coming, so the count and the
            // hash start over.
            if (r.StatusCode == HttpStatusCode.OK && ja > 0)
            { ja = 0; sha.Initialize(); } // o servidor ignorou o pedido para continuar
            else if (r.StatusCode == HttpStatusCode.NotFound)
                throw new Falha("O arquivo do jogo não está no site (a versão acabou de mudar?). Tente de novo.");
            else if (r.StatusCode != HttpStatusCode.PartialContent && r.StatusCode != HttpStatusCode.OK)
                throw new Falha($"O site não mandou o arquivo do jogo ({(int)r.StatusCode}).", rede: true);
            // The partial file is cleared before appending whenever the transfer starts from zero.
            if (ja == 0 && File.Exists(parte)) Apagar(parte);
            Log.Escrever(ja > 0 ? $"continuando o download dos {ja / 1048576.0:0} MB" : "baixando");

            feitos = ja;
            long inicio = ja;
            var medida = new Queue<(long t, long l)>();
            var relogio = Stopwatch.StartNew(); long ultimo = -1000;
            using CancellationTokenRegistration cancela = parado.Token.Register(r.Dispose); // a internet cai: o ReadAsync não volta sozinho
            using Stream corpo = await r.Content.ReadAsStreamAsync();
            using FileStream saida = new(parte, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 16);
            while (true)
            {
                parado.CancelAfter(TimeSpan.FromSeconds(Parado));
                int n;
                // The first filter catches any exception raised once the inactivity token fired. A
                // caller cancellation is rethrown as cancellation, and only a stall becomes a
                // retryable `Falha`.
                try { n = await corpo.ReadAsync(buf, 0, buf.Length, parado.Token); }
                catch (Exception) when (parado.IsCancellationRequested)
                { ct.ThrowIfCancellationRequested(); throw new Falha("O download parou (a internet caiu?).", rede: true); }
                catch (IOException e)
                { Log.Escrever($"!! baixando: {e.GetBaseException().Message}"); throw new Falha("O download parou (a internet caiu?).", rede: true); }
                if (n <= 0) break;
                saida.Write(buf, 0, n);
                sha.TransformBlock(buf, 0, n, null, 0);
                feitos += n;
                long t = relogio.ElapsedMilliseconds;
                // Progress is reported at most every 200 ms.
                if (t - ultimo >= 200)
                {
                    ultimo = t;
                    medida.Enqueue((t, feitos));
                    while (medida.Count > 2 && t - medida.Peek().t > 5000) medida.Dequeue();
                    (long t0, long l0) = medida.Peek();
                    // Spans shorter than half a second give no speed.
                    double vel = t - t0 > 500 ? (feitos - l0) * 1000.0 / (t - t0) : 0;
                    // The time left is shown only after more than 1 MiB arrived in this attempt,
                    // so an early burst does not produce a wild estimate.
                    string cauda = vel > 0 && feitos - inicio > 1 << 20 ? " · " + Falta((m.tamanho - feitos) / vel) : "";
                    p.Report(new Passo { Titulo = "Baixando o jogo", Detalhe = Tamanho(feitos) + " de " + Tamanho(m.tamanho)
                        + (vel > 0 ? " · " + (vel / 1048576).ToString("0.0", Br) + " MB/s" : "") + cauda,
                        Fracao = (double)feitos / m.tamanho });
                }
            }
        }
        // A short body is a network failure, and the partial file is kept so the next attempt
        // resumes.
        if (feitos < m.tamanho) throw new Falha("O download parou antes do fim (a internet caiu?).", rede: true);
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The comparison is an exact, case-sensitive string match against the manifest value. On
        // mismatch the partial file is deleted and the failure is not retried.
        if (Hex(sha.Hash!) != m.sha256)
        { Apagar(parte); Log.Escrever("!! o SHA-256 não bateu: " + Hex(sha.Hash!)); throw new Falha("O arquivo baixado veio diferente do publicado (o SHA-256 não bate). Tente de novo; ele baixa do começo."); }
        if (File.Exists(zip)) Apagar(zip);
        // The final name exists only after the hash matched. That is what lets the check at the
        // start of `Baixar` reuse it.
        File.Move(parte, zip);
        Log.Escrever("baixado e conferido");
    }

    /// <summary>
    /// Example: 90 s gives "faltam 2 min" (rounded up), and 5,400 s gives "faltam 1,5 h".
    /// </summary>
    static string Falta(double s)
    {
        if (s < 60) return "falta menos de 1 min";
        if (s < 3600) return $"faltam {Math.Ceiling(s / 60):0} min";
        return "faltam " + (s / 3600).ToString("0.0", Br) + " h";
    }

    /// <summary>
    /// Progress and cancellation are checked the same way as in the rehash of the partial file,
    /// every 150 ms and every block.
    /// </summary>
    static string Hash(string arquivo, byte[] buf, IProgress<Passo> p, CancellationToken ct)
    {
        using SHA256 s = SHA256.Create();
        using FileStream f = File.OpenRead(arquivo);
        long tamanho = f.Length, l = 0;
        var tempo = Stopwatch.StartNew(); int n;
        while ((n = f.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            s.TransformBlock(buf, 0, n, null, 0);
            l += n;
            if (tempo.ElapsedMilliseconds > 150)
            { tempo.Restart(); p.Report(new Passo { Titulo = "Conferindo o arquivo já baixado", Detalhe = Tamanho(l) + " de " + Tamanho(tamanho), Fracao = (double)l / tamanho }); }
        }
        s.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Hex(s.Hash!);
    }

    /// <summary>
    /// Lowercase hex, two digits per byte.
    /// </summary>
    static string Hex(byte[] h) => string.Concat(h.Select(b => b.ToString("x2")));

    // ---------- abrir/ pôr no lugar ----------

    static void Abrir(string zip, string passagem, IProgress<Passo> p, CancellationToken ct)
    {
        // Any leftover staging content is deleted, so only this zip's files end up in it.
        if (Directory.Exists(passagem)) Apagar(passagem);
        Directory.CreateDirectory(passagem);
        // The trailing separator makes the prefix test reject a sibling such as "_instalando2".
        string raiz = Path.GetFullPath(passagem).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            using ZipArchive z = ZipFile.OpenRead(zip);
            // The uncompressed total plus 64 MB must fit on the staging disk before anything is
            // written.
            long total = z.Entries.Sum(e => e.Length);
            long feitos = 0, livre = Livre(passagem);
            if (livre >= 0 && livre < total + 64 * 1024 * 1024)
                throw new Falha($"Falta espaço: o jogo ocupa {Tamanho(total)} e tem {Tamanho(livre)} livres em {Path.GetPathRoot(passagem)!.TrimEnd('\\')}.");
            Log.Escrever($"abrindo {z.Entries.Count} arquivos ({total} bytes)");
            byte[] buf = new byte[1 << 16];
            var relogio = Stopwatch.StartNew();
            foreach (ZipArchiveEntry e in z.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Backslashes are turned into slashes so both separators are treated the same
                // before the path is resolved.
                string rel = e.FullName.Replace('\\', '/');
                if (rel.Length == 0) continue;
                string alvo = Path.GetFullPath(Path.Combine(passagem, rel));
                // After resolving "..", every entry must stay inside the staging folder, otherwise
                // the whole install stops.
                if (!alvo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    throw new Falha("O arquivo baixado tem um caminho fora da pasta do jogo (" + e.FullName + ").");
                // A name ending in a slash is a directory entry with no content.
                if (rel.EndsWith("/")) { Directory.CreateDirectory(alvo); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(alvo)!);
                using (Stream entrada = e.Open()) using (FileStream saida = File.Create(alvo))
                {
                    int n;
                    while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
                    {
                        saida.Write(buf, 0, n);
                        feitos += n;
                        // Progress and cancellation are checked every 150 ms inside big files,
                        // besides once per entry.
                        if (relogio.ElapsedMilliseconds >= 150)
                        {
                            relogio.Restart(); ct.ThrowIfCancellationRequested();
                            p.Report(new Passo { Titulo = "Abrindo os arquivos do jogo", Detalhe = Tamanho(feitos) + " de " + Tamanho(total),
                                Fracao = total > 0 ? (double)feitos / total : -1, Dica = FaltaPouco });
                        }
                    }
                }
            }
        }
        catch (InvalidDataException e)
        { Apagar(zip); Apagar(passagem); throw new Falha("O arquivo baixado não abre (o zip está estragado: " + e.Message + "). Tente de novo."); }
        catch (Exception) { Apagar(passagem); throw; }
        // The zip must contain the executable and its data folder at the top level, or it is
        // discarded.
        if (!File.Exists(Path.Combine(passagem, Exe)) || !Directory.Exists(Path.Combine(passagem, "FENNETIX_Data")))
        { Apagar(passagem); throw new Falha("O arquivo baixado não tem o jogo (o FENNETIX.exe e o FENNETIX_Data)."); }
    }

    static void PorNoLugar(string pasta, string passagem)
    {
        // Files of a running game cannot be replaced, so nothing is moved while it is open.
        string? aberto = Aberto(pasta);
        if (aberto != null) throw new Falha("Feche o FENNETIX antes de instalar (" + aberto + " está aberto).");
        // Sobra de uma atualização frustrada: apaga.
        Apagar(Path.Combine(pasta, Atualizacao));
        // Each top-level item in staging replaces the item with the same name. Items in the folder
        // that staging does not have are left as they are.
        foreach (string item in Directory.GetFileSystemEntries(passagem))
        {
            string alvo = Path.Combine(pasta, Path.GetFileName(item));
            Apagar(alvo);
            if (Directory.Exists(item)) Directory.Move(item, alvo); else File.Move(item, alvo);
        }
        Apagar(passagem);
    }

    // ---------- atalhos e registro ----------

    static void Terminar(string pasta, bool atalhoNaArea, string site)
    {
        string exe = Path.Combine(pasta, Exe);
        string desinstalador = Path.Combine(pasta, Desinstalador);
        // O próprio instalador vira o desinstalador.
        if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), desinstalador, StringComparison.OrdinalIgnoreCase))
            File.Copy(Application.ExecutablePath, desinstalador, true);

        // The per-user Start menu Programs folder, so no administrator rights are needed.
        string inicio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FENNETIX.lnk");
        Atalho.Criar(inicio, exe, pasta, "FENNETIX, terror multijogador", desinstalador);
        Log.Escrever("atalho: " + inicio);
        if (atalhoNaArea)
        {
            string area = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FENNETIX.lnk");
            Atalho.Criar(area, exe, pasta, "FENNETIX, terror multijogador", desinstalador);
            Log.Escrever("atalho: " + area);
        }

        // `EstimatedSize` is in KB and stored as a DWORD, so it is clamped to `int.MaxValue`.
        long kb = Ocupa(pasta) / 1024;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Chave)!)
        {
            k.SetValue("DisplayName", "FENNETIX");
            k.SetValue("DisplayIcon", $"\"{desinstalador}\",0");
            k.SetValue("Publisher", "LorvaFen");
            k.SetValue("InstallLocation", pasta);
            // The invariant culture keeps the date digits as yyyyMMdd whatever the user's culture.
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            k.SetValue("UninstallString", $"\"{desinstalador}\" --desinstalar");
            k.SetValue("QuietUninstallString", $"\"{desinstalador}\" --desinstalar --auto");
            k.SetValue("URLInfoAbout", site);
            k.SetValue("HelpLink", site + "/#perguntas");
            // These two values make Windows offer only removal for this entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
        }
        Log.Escrever($"registro: HKCU\\{Chave} ({kb / 1024} MB)");
    }

    static long Ocupa(string pasta)
    {
        // Any error reading the folder gives 0, so the registry step still finishes.
        try { return new DirectoryInfo(pasta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    public static void AbrirJogo(string exe)
    {
        Log.Escrever("abrindo " + exe);
        // The working directory is the game folder, so the game finds files next to its
        // executable.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
    }

    public static string? Aberto(string pasta)
    {
        // Only processes whose executable lies inside this folder count. Processes whose module
        // cannot be read are skipped. The first match is returned as its name plus ".exe".
        foreach (string nome in new[] { "FENNETIX", "Ajudante" })
            foreach (Process q in Process.GetProcessesByName(nome))
                using (q)
                    try { if (Dentro(q.MainModule!.FileName, pasta)) return nome + ".exe"; } catch { }
        return null;
    }

    /// <summary>Some com o arquivo ou a pasta mesmo se estiver como "somente leitura".</summary>
    public static void Apagar(string caminho)
    {
        // A missing path returns at once. I/O and access errors are retried 20 times, 250 ms apart
        // (about 5 seconds), and the 21st failure propagates.
        for (int t = 0; ; t++)
        {
            try
            {
                if (Directory.Exists(caminho))
                {
                    // Clearing read-only attributes first lets the recursive delete remove such
                    // files.
                    foreach (string f in Directory.EnumerateFiles(caminho, "*", SearchOption.AllDirectories))
                        File.SetAttributes(f, FileAttributes.Normal);
                    Directory.Delete(caminho, true);
                }
                else if (File.Exists(caminho))
                {
                    File.SetAttributes(caminho, FileAttributes.Normal);
                    File.Delete(caminho);
                }
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && t < 20)
            { Thread.Sleep(250); }
        }
    }
}
