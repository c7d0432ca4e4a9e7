/*
 * The command line. Option names are compared ignoring case, leading dashes and inner hyphens,
 * so the forms the code itself writes all match: "--desinstalar --auto" in the uninstall entry,
 * and "-Auto" or "-Pasta" as the window's comments name them. Repassar writes the choices back
 * for the uninstaller copy that Desinstalacao.PrecisaSairDaPasta starts from TEMP.
 */
using System;

namespace Fennetix.Instalador
{
    /// <summary>O que veio na linha de comando.</summary>
    sealed class Opcoes
    {
        /// <summary>The game's site; --site points the installer at another one.</summary>
        public const string SitePadrao = "https://fennetix.com.br";

        public bool Desinstalar, Auto, SemAtalho, SemAbrir, ApagarDados, ApagarSe;
        /// <summary>Null when no --pasta was given. Desinstalacao.PrecisaSairDaPasta writes the resolved folder here.</summary>
        public string Pasta;
        /// <summary>Without a trailing '/', because the callers append "/jogo/...".</summary>
        public string Site = SitePadrao;

        public static Opcoes Ler(string[] args)
        {
            var o = new Opcoes();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].TrimStart('-').Replace("-", "").ToLowerInvariant())
                {
                    case "desinstalar": o.Desinstalar = true; break;
                    case "auto": o.Auto = true; break;
                    case "sematalho": o.SemAtalho = true; break;
                    case "semabrir": o.SemAbrir = true; break;
                    case "apagardados": o.ApagarDados = true; break;
                    case "apagarse": o.ApagarSe = true; break;
                    // These two take the next word; at the end of the line there is none, and the
                    // option is left out.
                    case "pasta": if (i + 1 < args.Length) o.Pasta = args[++i]; break;
                    case "site": if (i + 1 < args.Length) o.Site = args[++i].TrimEnd('/'); break;
                }
            }
            return o;
        }

        /// <summary>
        /// The arguments for the uninstaller copy: the same folder and choices, plus --apagar-se so
        /// that the copy runs the removal itself and deletes its own file at the end.
        /// </summary>
        public string Repassar(string pasta)
        {
            return "--desinstalar --pasta \"" + pasta + "\" --apagar-se"
                   + (Auto ? " --auto" : "") + (ApagarDados ? " --apagar-dados" : "");
        }
    }
}
