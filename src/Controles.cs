/*
 * The window's own controls, drawn in the Cor colours: Botao for the footer and "Alterar...",
 * Caixa around the folder text, Barra for the progress, Rodape and Cabecalho for the two strips
 * that Janela docks at the bottom and the top.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fennetix.Instalador
{
    /// <summary>Botão liso. Primario: o vermelho, para a ação da página; senão, da cor do campo.</summary>
    sealed class Botao : Button
    {
        bool m_Primario;

        public Botao()
        {
            FlatStyle = FlatStyle.Flat;
            ForeColor = Cor.Papel;
            Cursor = Cursors.Hand;
            UseMnemonic = false;
            Primario = false;
        }

        public bool Primario
        {
            get { return m_Primario; }
            set
            {
                m_Primario = value;
                BackColor = value ? Cor.Sangue : Cor.Campo;
                FlatAppearance.BorderColor = value ? Cor.Sangue : Cor.Borda;
                FlatAppearance.MouseOverBackColor = value ? Cor.SangueClaro : Cor.Borda;
                FlatAppearance.MouseDownBackColor = value ? Cor.SangueEscuro : Cor.Painel;
            }
        }
    }

    /// <summary>Campo de texto com borda; o texto mesmo está na Caixinha.</summary>
    sealed class Caixa : Panel
    {
        public readonly TextBox Caixinha = new TextBox
        { BorderStyle = BorderStyle.None, BackColor = Cor.Campo, ForeColor = Cor.Papel };

        public Caixa()
        {
            BackColor = Cor.Campo;
            Controls.Add(Caixinha);
            // A click on the padding around the text still puts the cursor in it.
            Click += (_, __) => Caixinha.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // A single-line TextBox keeps the height of its font, so it is centred in the box.
            Caixinha.Bounds = new Rectangle(12, (Height - Caixinha.Height) / 2, Width - 24, Caixinha.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var borda = new Pen(Cor.Borda)) e.Graphics.DrawRectangle(borda, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>A barra do andamento. Uma Fracao negativa (não se sabe quanto falta): um trecho que corre.</summary>
    sealed class Barra : Control
    {
        double m_Fracao = -1;
        int m_Vai;
        readonly Timer m_Relogio = new Timer { Interval = 40 };

        public Barra()
        {
            DoubleBuffered = true;
            BackColor = Cor.Campo;
            m_Relogio.Tick += (_, __) => { m_Vai = (m_Vai + 6) % Math.Max(1, Width + Width / 4); Invalidate(); };
            m_Relogio.Start();
        }

        public double Fracao
        {
            get { return m_Fracao; }
            set
            {
                m_Fracao = value;
                // The timer runs only while the bar has no fraction to show.
                m_Relogio.Enabled = value < 0;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var sangue = new SolidBrush(Cor.Sangue))
            {
                if (m_Fracao >= 0)
                    e.Graphics.FillRectangle(sangue, 0, 0, (int)(Width * Math.Min(1, m_Fracao)), Height);
                else
                    e.Graphics.FillRectangle(sangue, m_Vai - Width / 4, 0, Width / 4, Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_Relogio.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>O rodapé dos botões, com uma linha em cima.</summary>
    sealed class Rodape : Panel
    {
        public Rodape() { BackColor = Cor.Fundo; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var borda = new Pen(Cor.Borda)) e.Graphics.DrawLine(borda, 0, 0, Width, 0);
        }
    }

    /// <summary>O topo da janela: FENNETIX e, embaixo, o que esta janela faz.</summary>
    sealed class Cabecalho : Panel
    {
        public Cabecalho(string texto)
        {
            BackColor = Cor.Fundo;
            Controls.Add(new Label
            {
                Text = "FENNETIX", AutoSize = true, Location = new Point(32, 26), ForeColor = Cor.Papel,
                BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 26f),
            });
            Controls.Add(new Label
            {
                Text = texto, AutoSize = true, Location = new Point(36, 80), ForeColor = Cor.Apagado,
                BackColor = Color.Transparent, Font = new Font("Segoe UI", 10f), UseMnemonic = false,
            });
        }
    }
}
