namespace Fennetix.Instalador
{
    /// <summary>
    /// One step of the progress page. A null Titulo or Dica keeps what the page shows (see
    /// Janela.Progresso). Fracao runs from 0 to 1, and the -1 it keeps unless set means no
    /// fraction is known: the bar then only shows that work goes on.
    /// </summary>
    sealed class Passo
    {
        public string Titulo, Detalhe, Dica;
        public double Fracao = -1;
    }
}
