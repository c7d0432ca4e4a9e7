/*
 * Shows one dark-themed window for installing or uninstalling, with several pages in one body
 * panel, of which Mostrar shows one at a time. Install runs Escolher, then Conferir (reads the
 * online manifest into m_M), InfoDaPasta on each folder edit, then Instalar, which hands the work
 * to Instalacao with a Progress that updates the progress page. Uninstall runs Confirmar, then
 * Desinstalar, which runs Desinstalacao.Rodar on a worker thread. The two footer buttons serve
 * every page, and Botoes swaps their text and stored actions. Codigo carries the process result,
 * and with -Auto each stage continues or closes by itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Fennetix.Instalador
{
    /// <summary>As cores do site: fundo quase preto, papel, e o sangue em um ponto só.</summary>
    static class Cor
    {
        public static readonly Color Fundo = Color.FromArgb(11, 9, 8);
        public static readonly Color Painel = Color.FromArgb(22, 18, 16);
        public static readonly Color Campo = Color.FromArgb(31, 26, 23);
        public static readonly Color Borda = Color.FromArgb(58, 50, 44);
        public static readonly Color Papel = Color.FromArgb(230, 223, 210);
        public static readonly Color Apagado = Color.FromArgb(168, 159, 146);
        /// <summary>
        /// The accent colour with a lighter and a darker shade. SangueClaro marks error titles and
        /// folder problems in this window.
        /// </summary>
        public static readonly Color Sangue = Color.FromArgb(196, 72, 47);
        public static readonly Color SangueClaro = Color.FromArgb(214, 94, 68);
        public static readonly Color SangueEscuro = Color.FromArgb(160, 56, 36);
        public static readonly Color Ouro = Color.FromArgb(217, 180, 106);
    }

    /// <summary>
    /// A janela do instalador e do desinstalador, com o andamento; a mesma também no modo
    /// automático (-Auto).
    /// </summary>
    sealed class Janela : Form
    {
        /// <summary>
        /// Margem is both the left inset that Por adds and the height of the buttons and text box.
        /// Topo and Base are the header and footer heights, and the pages fill the 620x440 client
        /// area between them.
        /// </summary>
        const int Margem = 36, Largura = 620, Altura = 440, Topo = 124, Base = 68;

        readonly Opcoes m_O;
        readonly Panel m_Corpo = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// The two footer buttons used by every page. Their Click handlers call whatever action
        /// Botoes stored last, so a page change rewires them without touching event subscriptions.
        /// </summary>
        readonly Botao m_Pri = new Botao();
        readonly Botao m_Sec = new Botao();
        Action m_AcaoPri, m_AcaoSec;

        // Escolher a pasta.
        readonly Panel m_Escolher = Pagina();
        readonly Caixa m_Pasta = new Caixa();
        readonly Botao m_Alterar = new Botao { Text = "Alterar..." };
        readonly Label m_Info = Rotulo(9.25f, Cor.Apagado);
        readonly CheckBox m_Area = Marcar("Criar um atalho na área de trabalho");
        /// <summary>
        /// The manifest read from the site. It stays null until Conferir succeeds, and Instalar and
        /// InfoDaPasta return early without it.
        /// </summary>
        Manifesto m_M;

        // Andamento.
        readonly Panel m_Progresso = Pagina();
        readonly Label m_Etapa = Rotulo(12f, Cor.Papel, true);
        readonly Label m_Detalhe = Rotulo(9.5f, Cor.Apagado);
        readonly Label m_Dica = Rotulo(9.25f, Cor.Apagado);
        readonly Barra m_Barra = new Barra();
        /// <summary>
        /// m_Cts exists only while an install runs. m_Ocupado blocks closing by the user during an
        /// install or uninstall. m_FecharNoFim makes the window close itself when the current run
        /// ends. m_Exe is the game executable returned by a finished install.
        /// </summary>
        CancellationTokenSource m_Cts;
        bool m_Ocupado, m_FecharNoFim;
        string m_Exe;

        // Fim e erro.
        readonly Panel m_Fim = Pagina();
        readonly Panel m_Erro = Pagina();
        readonly Label m_FimTitulo = Rotulo(14f, Cor.Papel, true);
        readonly Label m_FimTexto = Rotulo(10f, Cor.Apagado);
        readonly Label m_ErroTitulo = Rotulo(14f, Cor.SangueClaro, true);
        readonly Label m_ErroTexto = Rotulo(10f, Cor.Papel);
        readonly LinkLabel m_VerLog = new LinkLabel
        { Text = "Abrir o registro", AutoSize = true, LinkColor = Cor.Ouro,
          ActiveLinkColor = Cor.Papel, BackColor = Color.Transparent };

        // Desinstalar.
        readonly Panel m_Confirmar = Pagina();
        readonly Label m_ConfPasta = Rotulo(9.25f, Cor.Apagado);
        readonly CheckBox m_Dados = Marcar("Apagar também as configurações e os dados do jogo neste computador");

        /// <summary>O que o processo vai informar de volta: 0, 1 (erro), 2 (cancelado).</summary>
        public int Codigo { get; private set; } = 2;

        public Janela(Opcoes o)
        {
            m_O = o;

            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi; // alinhado com o DpiAware do manifesto
            Text = o.Desinstalar ? "Desinstalar o FENNETIX" : "Instalar o FENNETIX";
            Font = new Font("Segoe UI", 9.75f);
            BackColor = Cor.Painel;
            ForeColor = Cor.Papel;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Largura, Altura);
            // The icon comes from the running executable; if that fails, the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            var rodape = new Rodape { Dock = DockStyle.Bottom, Height = Base };
            m_Sec.Bounds = new Rectangle(300, 16, 136, Margem);
            m_Pri.Bounds = new Rectangle(448, 16, 136, Margem);
            // A null action makes a click do nothing; during uninstall, Botoes(null, null) also
            // hides both buttons.
            m_Pri.Click += (_, __) => { if (m_AcaoPri != null) m_AcaoPri(); };
            m_Sec.Click += (_, __) => { if (m_AcaoSec != null) m_AcaoSec(); };
            rodape.Controls.Add(m_Sec);
            rodape.Controls.Add(m_Pri);
            // Enter presses the primary button on every page.
            AcceptButton = m_Pri;

            // Escolher a pasta.
            int ancho = Largura - 2 * Margem;
            Por(m_Escolher, Rotulo(10.5f, Cor.Papel, true, "Onde instalar"), 0, 22, ancho, 24);
            // The text box leaves a 12-pixel gap and 120 pixels for Alterar. With ancho = 620 - 72
            // = 548, the box is 416 wide and the button starts at x = 428, which is 464 after
            // Margem.
            Por(m_Escolher, m_Pasta, 0, 52, ancho - 12 - 120, Margem);
            Por(m_Escolher, m_Alterar, ancho - 120, 52, 120, Margem);
            Por(m_Escolher, m_Info, 0, 96, ancho, 40);
            Por(m_Escolher, m_Area, 0, 142, ancho, 24);
            Por(m_Escolher, Rotulo(9.25f, Cor.Apagado, false,
                "Instala só para você, sem pedir administrador. O FENNETIX vai para o menu Iniciar " +
                "e para Aplicativos instalados, e se atualiza sozinho ao abrir."),
                0, 176, ancho, 40);
            m_Alterar.Click += (_, __) => Alterar();
            // Every edit of the folder text refreshes the size, free space and reinstall
            // information.
            m_Pasta.Caixinha.TextChanged += (_, __) => InfoDaPasta();
            m_Area.Checked = !o.SemAtalho;

            // Andamento.
            Por(m_Progresso, m_Etapa, 0, 34, ancho, 28);
            Por(m_Progresso, m_Barra, 0, 74, ancho, 8);
            Por(m_Progresso, m_Detalhe, 0, 92, ancho, 22);
            Por(m_Progresso, m_Dica, 0, 140, ancho, 44);

            // Fim e erro.
            Por(m_Fim, m_FimTitulo, 0, 30, ancho, 32);
            Por(m_Fim, m_FimTexto, 0, 72, ancho, 96);
            Por(m_Erro, m_ErroTitulo, 0, 30, ancho, 32);
            Por(m_Erro, m_ErroTexto, 0, 72, ancho, 80);
            Por(m_Erro, m_VerLog, 0, 164, 200, 20);
            m_VerLog.LinkClicked += (_, __) => AbrirLog();

            // Desinstalar.
            Por(m_Confirmar, Rotulo(12f, Cor.Papel, true, "Remover o FENNETIX deste computador?"), 0, 26, ancho, 28);
            Por(m_Confirmar, m_ConfPasta, 0, 62, ancho, 22);
            Por(m_Confirmar, m_Dados, 0, 104, ancho, 24);
            Por(m_Confirmar, Rotulo(9.25f, Cor.Apagado, false,
                "A sua conta fica no servidor: dá para entrar de novo depois, em qualquer computador."),
                22, 130, ancho - 22, 22);
            m_Dados.Checked = o.ApagarDados;

            // Pagina creates each page hidden, and all of them live in m_Corpo, which is the set
            // Mostrar switches between.
            foreach (Panel p in new[] { m_Escolher, m_Progresso, m_Fim, m_Erro, m_Confirmar })
                m_Corpo.Controls.Add(p);

            // WinForms docks the last-added control first, so the header (Top) and footer (Bottom)
            // take their strips and m_Corpo (Fill) gets what remains.
            Controls.Add(m_Corpo);
            Controls.Add(rodape);
            Controls.Add(new Cabecalho(o.Desinstalar ? "Desinstalar" : "Instalador para Windows")
                         { Dock = DockStyle.Top, Height = Topo });
            ResumeLayout(false);
            PerformLayout();
        }

        static Panel Pagina()
        {
            return new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Cor.Painel };
        }

        static Label Rotulo(float tamanho, Color cor, bool forte = false, string texto = "")
        {
            // UseMnemonic is off so that an ampersand in a path or message shows literally instead
            // of underlining the next letter.
            return new Label
            {
                AutoSize = false, UseMnemonic = false, BackColor = Color.Transparent,
                ForeColor = cor, Font = new Font(forte ? "Segoe UI Semibold" : "Segoe UI", tamanho),
                Text = texto,
            };
        }

        static CheckBox Marcar(string texto)
        {
            return new CheckBox
            {
                Text = texto, FlatStyle = FlatStyle.Flat, ForeColor = Cor.Papel,
                BackColor = Color.Transparent, Cursor = Cursors.Hand, UseMnemonic = false,
                FlatAppearance = { BorderColor = Cor.Borda, CheckedBackColor = Cor.Campo,
                                   MouseOverBackColor = Cor.Campo, MouseDownBackColor = Cor.Borda },
            };
        }

        /// <summary>O texto do tamanho da coluna; quando é mais largo, corta no meio: começo e fim ficam.</summary>
        static string Caber(string texto, Control c)
        {
            string t = texto;
            int meio = texto.Length / 2, n = 1;
            // Stops when the text fits or when n reaches the length minus 8, so at least nine
            // characters stay.
            while (n < texto.Length - 8 && TextRenderer.MeasureText(t, c.Font).Width > c.ClientSize.Width)
            {
                // Each pass cuts from the original text, not from the last attempt: it removes n
                // characters starting n/2 before the middle and puts an ellipsis there. For a
                // 40-character text, n = 4 removes characters 18 to 21.
                int inicio = meio - n / 2;
                t = texto.Substring(0, inicio) + "…" + texto.Substring(inicio + n);
                n++;
            }
            return t;
        }

        static void Por(Control pai, Control c, int x, int y, int l, int a)
        {
            // x is shifted by Margem so that every page shares one left inset; y is absolute
            // inside the page.
            c.Bounds = new Rectangle(Margem + x, y, l, a);
            pai.Controls.Add(c);
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int escura = 1; // barra escura, no tom do site
            if (DwmSetWindowAttribute(Handle, 20, ref escura, 4) != 0) // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(Handle, 19, ref escura, 4);       // da versão antiga
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The uninstall path skips the folder page and the site check.
            if (m_O.Desinstalar) { Confirmar(); return; }

            // The folder comes from the -Pasta option, then the registered install, then the
            // default. Setting the text fires TextChanged, but InfoDaPasta returns early until the
            // manifest arrives.
            m_Pasta.Caixinha.Text = Instalacao.Normalizar(m_O.Pasta ?? Instalacao.PastaInstalada()
                                                          ?? Instalacao.PastaPadrao);
            Escolher();
        }

        // ---- Páginas ----

        void Mostrar(Panel p)
        {
            // Only the chosen page is visible. The footer lies outside m_Corpo and always stays.
            foreach (Control c in m_Corpo.Controls) c.Visible = (c == p);
        }

        void Botoes(string pri, Action aPri, string sec = null, Action aSec = null, bool vermelho = true)
        {
            // Both buttons are re-enabled on every change, undoing the disabled state set by
            // Conferir or Cancelar. vermelho chooses the primary style.
            m_Pri.Visible = pri != null; m_Pri.Text = pri ?? ""; m_Pri.Enabled = true;
            m_Pri.Primario = vermelho; m_AcaoPri = aPri;
            m_Sec.Visible = sec != null; m_Sec.Text = sec ?? ""; m_Sec.Enabled = true;
            m_AcaoSec = aSec;
        }

        void Progresso(Passo p)
        {
            // Titulo and Dica keep their last value when a step leaves them null, while Detalhe is
            // cleared, so a step only sends what changed. Progress<T> posts this call to the UI
            // thread where it was created.
            if (p.Titulo != null) m_Etapa.Text = p.Titulo;
            m_Detalhe.Text = p.Detalhe ?? "";
            if (p.Dica != null) m_Dica.Text = p.Dica;
            m_Barra.Fracao = p.Fracao;
        }

        void Escolher()
        {
            Mostrar(m_Escolher);
            Botoes("Instalar", Instalar, "Cancelar", Close);
            // The manifest is fetched once per window. After a failed check, Tentar de novo calls
            // Escolher again while m_M is still null, so the fetch is retried.
            if (m_M == null) Conferir(); else InfoDaPasta();
        }

        async void Conferir()
        {
            // The install button stays disabled until the manifest is in.
            m_Pri.Enabled = false;
            m_Info.ForeColor = Cor.Apagado;
            m_Info.Text = "Conferindo a versão no site...";
            try { m_M = await Instalacao.LerManifesto(m_O.Site, CancellationToken.None); }
            catch (Falha f)
            {
                Erro("Não deu para falar com o site", f.Message, "Tentar de novo", Escolher);
                return;
            }
            m_Pri.Enabled = true;
            InfoDaPasta();
            // In -Auto mode the install starts as soon as the check succeeds, with the folder
            // already in the box.
            if (m_O.Auto) Instalar();
        }

        void InfoDaPasta()
        {
            if (m_M == null) return;
            string pasta = Instalacao.Normalizar(m_Pasta.Caixinha.Text);

            m_Info.ForeColor = Cor.Apagado;
            string texto = "Versão " + m_M.versao + " · " + Instalacao.Tamanho(m_M.tamanho) + " para baixar";
            // Space figures appear only for a rooted path, so a half-typed or relative folder
            // shows just the version and download size. A negative Livre means the free space is
            // unknown and is not shown.
            if (pasta.Length > 0 && Path.IsPathRooted(pasta))
            {
                texto += " · precisa de " + Instalacao.Tamanho(Instalacao.Precisa(pasta, m_M)) + " livres";
                long livre = Instalacao.Livre(pasta);
                if (livre >= 0) texto += " (tem " + Instalacao.Tamanho(livre) + ")";
            }
            bool atualizacao = pasta.Length > 0 && Path.IsPathRooted(pasta) && Instalacao.Instalado(pasta);
            if (atualizacao)
                texto += "\nO FENNETIX já está nessa pasta: instala a versão mais nova por cima " +
                         "(as configurações ficam).";
            m_Info.Text = texto;
            // The button is renamed only while it is wired to Instalar, which holds on the folder
            // page, so edits never rename a button on another page.
            if (m_Pri.Visible && m_AcaoPri == (Action)Instalar)
                m_Pri.Text = atualizacao ? "Instalar de novo" : "Instalar";
        }

        void Alterar()
        {
            string atual = Instalacao.Normalizar(m_Pasta.Caixinha.Text);
            using (var pasta = new FolderBrowserDialog
            {
                Description = "Escolha onde instalar o FENNETIX (a pasta FENNETIX fica dentro da escolhida).",
                ShowNewFolderButton = true,
            })
            {
                // Walks up from the parent of the current folder to the nearest existing
                // directory. For C:\Games\New\X with only C:\Games present, the dialog opens at
                // C:\Games. An invalid path leaves the dialog at its default.
                try
                {
                    // A janela abre na pasta que já existe mais perto da escolhida.
                    string ate = Path.GetDirectoryName(atual);
                    while (ate != null && !Directory.Exists(ate)) ate = Path.GetDirectoryName(ate);
                    if (ate != null) pasta.SelectedPath = ate;
                }
                catch (Exception) { }
                if (pasta.ShowDialog(this) == DialogResult.OK)
                    m_Pasta.Caixinha.Text = Instalacao.Normalizar(pasta.SelectedPath);
            }
        }

        async void Instalar()
        {
            if (m_M == null) return;
            string pasta = Instalacao.Normalizar(m_Pasta.Caixinha.Text);
            m_Pasta.Caixinha.Text = pasta; // como ficou: vai para a mensagem de erro

            // A folder problem is shown in red on the same page rather than on the error page, so
            // the user can just edit the path. In -Auto mode the process ends with code 1.
            string errada = Instalacao.ProblemaNaPasta(pasta, m_M);
            if (errada != null)
            {
                Log.Escrever("!! " + pasta + ": " + errada);
                m_Info.ForeColor = Cor.SangueClaro;
                m_Info.Text = errada;
                if (m_O.Auto) Terminar(1);
                return;
            }

            Mostrar(m_Progresso);
            Progresso(new Passo { Titulo = "Baixando o jogo", Detalhe = "Chamando o site..." });
            m_Dica.Text = "Pode usar o computador enquanto isso. Se a internet cair, ele continua " +
                          "de onde parou (também se fechar e abrir de novo).";
            // During an install the only button is Cancelar, in the secondary style.
            Botoes("Cancelar", Cancelar, vermelho: false);

            // The token source and the busy flag are set before the await so that Cancelar and
            // closing the window can reach the running install.
            m_Cts = new CancellationTokenSource();
            m_Ocupado = true;
            try
            {
                m_Exe = await Instalacao.Instalar(m_O, pasta, m_Area.Checked, m_M,
                                                  new Progress<Passo>(Progresso), m_Cts.Token);
                Codigo = 0;
                Mostrar(m_Fim);
                m_FimTitulo.Text = "Pronto: o FENNETIX está instalado.";
                m_FimTexto.Text = (m_Area.Checked
                    ? "O atalho está no menu Iniciar e na área de trabalho."
                    : "O atalho está no menu Iniciar.") +
                    " O jogo se atualiza sozinho quando abre.\n\n" +
                    "Para remover: Configurações do Windows › Aplicativos › Aplicativos instalados › FENNETIX.";
                Botoes("Jogar agora", () => { Abrir(); Close(); }, "Fechar", Close);
                // In -Auto mode the game starts unless SemAbrir is set. A close asked for during
                // the install (m_FecharNoFim) closes the window without starting the game.
                if (m_O.Auto || m_FecharNoFim) { if (m_O.Auto && !m_O.SemAbrir) Abrir(); Terminar(0); }
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes with code 2 and no error page, both after Cancelar and after
                // a close requested mid-install.
                Log.Escrever("cancelado");
                Terminar(2);
            }
            catch (Falha f)
            {
                Log.Escrever("!! " + f.Message);
                Erro("Não deu para instalar", f.Message, "Tentar de novo", Escolher);
            }
            catch (Exception e)
            {
                Log.Escrever("!! " + e);
                Erro("Não deu para instalar", "Algo deu errado: " + e.Message, "Tentar de novo", Escolher);
            }
            finally { m_Ocupado = false; m_Cts.Dispose(); m_Cts = null; }
        }

        void Abrir()
        {
            // m_Exe is set only by a finished install, so before that Abrir does nothing. A launch
            // failure is only logged.
            try { if (m_Exe != null) Instalacao.AbrirJogo(m_Exe); }
            catch (Exception e) { Log.Escrever("!! abrindo o jogo: " + e.Message); }
        }

        void Cancelar()
        {
            // A press while already cancelling, or with no install running, is ignored.
            if (m_Cts == null || m_Cts.IsCancellationRequested) return;
            // No modo automático cancela sem perguntar.
            if (!m_O.Auto && MessageBox.Show(this, "Parar a instalação? O que já baixou fica guardado: " +
                        "na próxima vez continua de onde parou.", "Instalar o FENNETIX",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes || m_Cts == null)
                return; // m_Cts is null when the install ended while the question was open
            // The button stays disabled and relabelled until Instalar's await sees the
            // cancellation and ends.
            m_Pri.Enabled = false;
            m_Pri.Text = "Cancelando...";
            m_Cts?.Cancel();
        }

        // ---- Desinstalar ----

        void Confirmar()
        {
            // A missing folder is not an error: Problema returns null, and the page says that only
            // the shortcuts and the registry entry will go.
            string pasta = m_O.Pasta;
            string errada = Desinstalacao.Problema(pasta);
            if (errada != null)
            {
                Erro("Não deu para desinstalar", errada, null, null);
                if (m_O.Auto) Terminar(1);
                return;
            }
            Mostrar(m_Confirmar);
            // Caber fits a long path into the label's width by cutting out its middle.
            m_ConfPasta.Text = Directory.Exists(pasta) ? Caber("Pasta: " + pasta, m_ConfPasta) :
                               "A pasta do jogo já não existe: tira só os atalhos e o registro.";
            Botoes("Desinstalar", Desinstalar, "Cancelar", Close);
            // In -Auto mode there is no confirmation, and the data choice comes from the options
            // through the checkbox.
            if (m_O.Auto) Desinstalar();
        }

        async void Desinstalar()
        {
            string pasta = m_O.Pasta;
            Mostrar(m_Progresso);
            Progresso(new Passo { Titulo = "Removendo o FENNETIX" });
            m_Dica.Text = "";
            // Both footer buttons are hidden: once started, the removal cannot be cancelled.
            Botoes(null, null);
            m_Ocupado = true;
            // Read on the UI thread before Task.Run, so the worker never touches the checkbox.
            bool dados = m_Dados.Checked;
            var p = new Progress<Passo>(Progresso);
            try
            {
                // Rodar runs on the thread pool because it sleeps and deletes synchronously. The
                // Progress created above still posts its updates to the UI thread.
                await Task.Run(() => Desinstalacao.Rodar(pasta, dados, p));
                Codigo = 0;
                Mostrar(m_Fim);
                m_FimTitulo.Text = "O FENNETIX foi removido.";
                m_FimTexto.Text = "Obrigado por jogar. Para voltar, é só baixar de novo no site: " +
                                  "a sua conta continua lá.";
                Botoes("Fechar", Close);
                // When this executable ran from the removed folder, Rodar left it and the folder
                // in place, and ApagarDepois removes them after the process exits.
                if (Instalacao.Dentro(Application.ExecutablePath, pasta))
                    Desinstalacao.ApagarDepois(Application.ExecutablePath, pasta);
                if (m_O.Auto || m_FecharNoFim) Terminar(0);
            }
            catch (Falha f)
            {
                Log.Escrever("!! " + f.Message);
                Erro("Não deu para desinstalar", f.Message, "Tentar de novo", Confirmar);
            }
            catch (Exception e)
            {
                Log.Escrever("!! " + e);
                Erro("Não deu para desinstalar", "Algo deu errado: " + e.Message, "Tentar de novo", Confirmar);
            }
            finally { m_Ocupado = false; }
        }

        // ---- Fim, erro, log ----

        void Erro(string titulo, string texto, string botao, Action acao)
        {
            // Codigo starts at 2, so closing before any result counts as cancelled. Every error
            // sets 1, which a later success or Terminar overwrites.
            Codigo = 1;
            Mostrar(m_Erro);
            m_ErroTitulo.Text = titulo;
            m_ErroTexto.Text = texto;
            // With no retry action the only button is Fechar, in the secondary style. Otherwise
            // the retry is primary and Fechar is secondary.
            Botoes(botao ?? "Fechar", botao != null ? acao : Close,
                   botao != null ? "Fechar" : null, Close, vermelho: botao != null);
            if (m_O.Auto || m_FecharNoFim) Terminar(1);
        }

        void Terminar(int codigo)
        {
            // m_FecharNoFim is cleared so that a later run does not close the window by itself.
            Codigo = codigo;
            m_FecharNoFim = false;
            BeginInvoke((Action)Close); // a janela pode estar no evento dela ao terminar
        }

        void AbrirLog()
        {
            // Opens the log in Notepad. The quotes keep a path with spaces as one argument, and a
            // failure is ignored.
            try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + Log.Arquivo + "\"") { UseShellExecute = true }); }
            catch (Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a run is busy, a close by the user becomes a cancel request. During an install
            // the cancel prompt appears, and the window closes itself once the install ends.
            // During an uninstall there is no token source, so the close is simply refused.
            if (m_Ocupado && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // m_FecharNoFim is set only if the cancel went through, meaning the user answered
                // Yes or -Auto skipped the question.
                if (m_Cts != null) { Cancelar(); if (m_Cts?.IsCancellationRequested ?? false) m_FecharNoFim = true; }
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
