using System;
using System.Globalization;
using System.IO;

namespace Fennetix.Instalador
{
    /// <summary>
    /// O registro do que o instalador fez, para "Abrir o registro". It lives in TEMP and not in
    /// Instalacao.Downloads, which the uninstall deletes.
    /// </summary>
    static class Log
    {
        public static readonly string Arquivo = Path.Combine(Path.GetTempPath(), "FENNETIX-Instalador.log");
        static readonly object s_Trava = new object();

        /// <summary>
        /// Called from the UI thread and from the workers alike, hence the lock. A log that cannot
        /// be written never stops an install.
        /// </summary>
        public static void Escrever(string texto)
        {
            try
            {
                lock (s_Trava)
                    File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                                + "  " + texto + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
