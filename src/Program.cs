using System;
using System.Windows.Forms;

namespace Fennetix.Instalador
{
    static class Program
    {
        /// <summary>
        /// The exit code is the window's Codigo: 0 done, 1 error, 2 cancelled. The quiet install
        /// and uninstall (--auto) are read that way.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Opcoes o = Opcoes.Ler(args);
            Log.Escrever("começando: " + Application.ExecutablePath + " " + string.Join(" ", args));
            // The uninstall resolves its folder here, before the window; run from inside that
            // folder, it hands the work to a copy in TEMP and ends at once.
            if (o.Desinstalar && Desinstalacao.PrecisaSairDaPasta(o)) return 0;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int codigo;
            using (var j = new Janela(o))
            {
                Application.Run(j);
                codigo = j.Codigo;
            }
            // The TEMP copy (--apagar-se) goes too, once this process has exited.
            if (o.ApagarSe) Desinstalacao.ApagarDepois(Application.ExecutablePath);
            Log.Escrever("saindo com " + codigo);
            return codigo;
        }
    }
}
