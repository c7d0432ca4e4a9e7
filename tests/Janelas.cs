using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Fennetix.Instalador;
using Xunit;

/// <summary>
/// The window's jobs, clicked through as a user would: each Janela on the one UI thread below, in
/// the test host's profile (a temp folder, as for Regras).
/// </summary>
[Collection("Perfil")]
public class Janelas
{
    /// <summary>
    /// One UI thread for every window, as in the program: Mono's WinForms posts the awaits'
    /// continuations to the first thread that ran a message loop.
    /// </summary>
    static readonly Control s_Ui = Ui();

    static Control Ui()
    {
        Control c = null;
        var pronto = new ManualResetEventSlim();
        var t = new Thread(() => { c = new Control(); c.CreateControl(); pronto.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        pronto.Wait();
        return c;
    }

    static Janela Abrir(out ManualResetEventSlim fechada, params string[] args)
    {
        var f = fechada = new ManualResetEventSlim();
        return Na(s_Ui, () => { var j = new Janela(Opcoes.Ler(args)); j.FormClosed += (_, __) => f.Set(); j.Show(); return j; });
    }

    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(f => Todos(f).Prepend(f));

    static T Na<T>(Control c, Func<T> f) => (T)c.Invoke(f);

    /// <summary>The text of every label on the page that shows.</summary>
    static string Textos(Janela j) => Na(j, () => string.Join("\n", Todos(j).Where(c => c is Label && c.Visible).Select(c => c.Text)));

    static bool Ver(Janela j, string texto) => Ajuda.Esperar(() => Textos(j).Contains(texto));

    static void Clicar(Control janela, Func<Button, bool> qual)
        => Na(janela, () => { Todos(janela).OfType<Button>().Single(b => b.Visible && qual(b)).PerformClick(); return 0; });

    static void Clicar(Janela j, string botao) => Clicar(j, b => b.Text == botao);

    static void Escrever(Janela j, string pasta) => Na(j, () => Todos(j).OfType<TextBox>().Single().Text = pasta);

    [Fact]
    public void InstalarNaJanela_SiteForaPastaRecusadaProntoEJogar()
    {
        string pasta = Path.Combine(Ajuda.Temp(), "FENNETIX");
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        int porta = Ajuda.Porta();
        Janela j = Abrir(out var t, "--site", "http://127.0.0.1:" + porta, "--pasta", pasta);
        Assert.True(Ver(j, "Não deu para falar com o site"), Textos(j));

        // The site comes back: "Tentar de novo" reads the manifest and shows what it needs.
        using var site = Ajuda.Site(out _, porta: porta);
        Clicar(j, "Tentar de novo");
        Assert.True(Ver(j, "precisa de"), Textos(j));
        Escrever(j, "");
        Assert.DoesNotContain("precisa de", Textos(j));
        Clicar(j, "Instalar");
        Assert.Contains("Escolha uma pasta", Textos(j));

        Escrever(j, pasta);
        Clicar(j, "Instalar");
        Assert.True(Ver(j, "Pronto: o FENNETIX está instalado."), Textos(j));
        Clicar(j, "Jogar agora");
        Assert.True(t.Wait(20000));
        Assert.Equal(0, j.Codigo);
        Assert.True(Ajuda.Esperar(() => Ajuda.Matar(Path.Combine(pasta, "FENNETIX.exe"))), "o jogo não abriu");

        // The same folder again: the page says it installs over it; closing it now is a cancel.
        j = Abrir(out t, "--site", "http://127.0.0.1:" + porta, "--pasta", pasta);
        Assert.True(Ver(j, "já está nessa pasta"), Textos(j));
        Assert.True(Na(j, () => Todos(j).OfType<Button>().Any(b => b.Visible && b.Text == "Instalar de novo")));
        Na(j, () => { j.Close(); return 0; });
        site.Kill();
        Assert.True(t.Wait(20000));
        Assert.Equal(2, j.Codigo);
    }

    /// <summary>A site that sends the manifest and never answers for the zip, so the download stays under way.</summary>
    static string SiteParado(Manifesto m)
    {
        // Held here so that the unanswered connections stay open.
        var esperando = new List<TcpClient>();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        string json = $"{{\"versao\":\"{m.versao}\",\"zip\":\"{m.zip}\",\"tamanho\":{m.tamanho},\"sha256\":\"{m.sha256}\"}}";
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                esperando.Add(c);
                if (!new StreamReader(c.GetStream()).ReadLine().Contains("versao.json")) continue;
                byte[] b = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n{json}");
                c.GetStream().Write(b, 0, b.Length);
                c.Close();
            }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
    }

    [Fact]
    public void FecharDuranteADescarga_PerguntaParaEGuardaOParcial()
    {
        var m = new Manifesto { versao = "9", zip = "FENNETIX-9.zip", tamanho = 1 << 20, sha256 = "00" };
        string pasta = Path.Combine(Ajuda.Temp(), "FENNETIX"), parte = Path.Combine(Instalacao.Downloads, m.zip + ".parcial");
        Directory.CreateDirectory(Instalacao.Downloads);
        File.WriteAllBytes(parte, new byte[1000]);
        Janela j = Abrir(out var t, "--site", SiteParado(m), "--pasta", pasta);
        Assert.True(Ver(j, "precisa de"), Textos(j));
        Clicar(j, "Instalar");
        Assert.True(Ver(j, "Baixando o jogo"), Textos(j));

        // Closing the window asks first; "Yes" stops the download and closes with code 2.
        j.BeginInvoke((Action)j.Close);
        Form pergunta = null;
        Assert.True(Ajuda.Esperar(() => (pergunta = Na(j, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != j))) != null));
        Clicar(pergunta, b => b.Text == "Yes");
        Assert.True(t.Wait(20000));
        Assert.Equal(2, j.Codigo);
        Assert.Equal(1000, new FileInfo(parte).Length);
        Assert.False(Directory.Exists(pasta));
        Directory.Delete(Instalacao.Downloads, true);
    }

    [Fact]
    public void DesinstalarNaJanela_ConfirmaEApagaOsDados()
    {
        string pasta = Ajuda.Instalado(out string casa);
        string dados = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "AppData", "LocalLow", "LorvaFen", "FENNETIX");
        Directory.CreateDirectory(dados);
        Janela j = Abrir(out var t, "--desinstalar", "--pasta", pasta);
        Assert.True(Ver(j, "Remover o FENNETIX deste computador?"), Textos(j));
        Na(j, () => Todos(j).OfType<CheckBox>().Single(c => c.Text.StartsWith("Apagar também")).Checked = true);
        Clicar(j, "Desinstalar");
        Assert.True(Ver(j, "O FENNETIX foi removido."), Textos(j));
        Clicar(j, "Fechar");
        Assert.True(t.Wait(20000));
        Assert.Equal(0, j.Codigo);
        Assert.False(Directory.Exists(pasta));
        Assert.False(Directory.Exists(Path.GetDirectoryName(dados)));
        Directory.Delete(casa, true);
    }
}
