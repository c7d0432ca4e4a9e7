using System;

namespace Fennetix.Instalador
{
    /// <summary>
    /// A failure meant for the player: its message is shown as it is. Rede marks a network
    /// failure, which Instalacao.Instalar retries.
    /// </summary>
    sealed class Falha : Exception
    {
        public bool Rede { get; }

        public Falha(string mensagem, bool rede = false) : base(mensagem) { Rede = rede; }
    }
}
