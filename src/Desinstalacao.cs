/*
 * Removes the game for the current user. Pasta picks the folder to remove. PrecisaSairDaPasta
 * writes that folder back into the options and, when this executable runs from inside it, starts a
 * copy of itself from the temporary folder with the same folder passed on. Rodar first checks that
 * the folder looks like the game's and waits for the game to close. It then deletes shortcuts, the
 * uninstall registry entry and the files, in that order, reporting each stage through the progress
 * callback, plus settings and data when asked. ApagarDepois hands the deletion of the running
 * executable to a delayed command shell that runs after this process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fennetix.Instalador
{
    /// <summary>
    /// Desinstalar: o que o FENNETIX colocou neste computador, e nada mais. As configurações e os
    /// dados só quando pedido. A conta e o personagem no servidor não são daqui.
    /// </summary>
    static class Desinstalacao
    {
        /// <summary>
        /// Only LocalLow uses this, because Environment.SpecialFolder has no entry for the LocalLow
        /// folder. The shell allocates the returned string, and the caller must free it.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken,
                                               out IntPtr ppszPath);

        /// <summary>
        /// A pasta a desinstalar: o que foi dito (-Pasta), senão a do lugar de onde o
        /// Desinstalar.exe está (é assim que roda de dentro da pasta instalada), senão a salva
        /// da instalação, e por último a padrão.
        /// </summary>
        public static string Pasta(Opcoes o)
        {
            // An explicit folder becomes a full path with its trailing backslashes removed, so
            // later case-insensitive comparisons and Dentro checks match. For example,
            // "D:\Games\Test\" becomes "D:\Games\Test", and a drive root "C:\" becomes "C:".
            if (!string.IsNullOrEmpty(o.Pasta)) return Path.GetFullPath(o.Pasta).TrimEnd('\\');
            string aqui = Path.GetDirectoryName(Application.ExecutablePath);
            if (File.Exists(Path.Combine(aqui, Instalacao.Exe))) return aqui;
            return Instalacao.PastaInstalada() ?? Instalacao.PastaPadrao;
        }

        /// <summary>
        /// Não dá para desinstalar de dentro da pasta que está apagando: o .exe trava o arquivo e
        /// a pasta, e nada seria apagado. Copia o instalador para o TEMP, e é a cópia que apaga.
        /// </summary>
        public static bool PrecisaSairDaPasta(Opcoes o)
        {
            // Stored back into the options so that the caller and the copy started below, through
            // Repassar, both work on the same resolved folder.
            o.Pasta = Pasta(o);
            string eu = Application.ExecutablePath;
            // When ApagarSe is set, or the executable lies outside the target folder, no copy is
            // made and the removal runs in this process.
            if (o.ApagarSe || !Instalacao.Dentro(eu, o.Pasta)) return false;
            try
            {
                string cópia = Path.Combine(Path.GetTempPath(),
                                            "FENNETIX-Desinstalar-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(eu, cópia);
                Log.Escrever("desinstalando de uma cópia: " + cópia);
                // The copy uses TEMP as its working directory so that it holds no handle inside
                // the folder it will delete. Returning true tells the caller that the work has
                // been handed off.
                Process.Start(new ProcessStartInfo(cópia, o.Repassar(o.Pasta))
                              { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                return true;
            }
            catch (Exception e)
            {
                // On any failure the removal runs from here instead. The running executable is
                // then skipped by Rodar and removed later by ApagarDepois.
                Log.Escrever("!! a cópia no %TEMP%: " + e.Message + " (desinstalando daqui)");
                return false;
            }
        }

        /// <summary>De que este computador discorda na hora de desinstalar (nulo se não há nada). Não mexe no sistema.</summary>
        public static string Problema(string pasta)
        {
            if (!Directory.Exists(pasta)) return null; // sem o jogo, ainda dá para tirar o resto
            // The folder's last name must equal the game's folder name in any case, and it must
            // hold one of the two executables. A folder such as C:\Users\name\Documents is refused
            // even though it exists.
            bool doJogo = string.Equals(Path.GetFileName(pasta), "FENNETIX",
                                        StringComparison.OrdinalIgnoreCase)
                          && (File.Exists(Path.Combine(pasta, Instalacao.Exe))
                              || File.Exists(Path.Combine(pasta, Instalacao.Desinstalador)));
            if (!doJogo) return "A pasta " + pasta + " não parece ser a do FENNETIX. Nada foi apagado.";
            return null;
        }

        /// <summary>
        /// Runs on a worker thread (the window calls it through Task.Run) and reports each stage
        /// through p. A Falha thrown by the folder check or the wait for the game leaves the system
        /// untouched, because nothing has been deleted yet.
        /// </summary>
        public static void Rodar(string pasta, bool dados, IProgress<Passo> p)
        {
            Log.Escrever("desinstalando " + pasta + (dados ? " (e os dados)" : ""));

            string errada = Problema(pasta);
            if (errada != null) throw new Falha(errada, false); // antes de encerrar o FENNETIX

            // O FENNETIX aberto trava o .exe.
            for (int i = 0; ; i++)
            {
                string aberto = Instalacao.Aberto(pasta);
                if (aberto == null) break;
                // The check runs for i = 0 through 20: 21 checks with 20 sleeps of 250 ms, so the
                // game gets about five seconds to close before the removal gives up.
                if (i >= 20) throw new Falha("Feche o FENNETIX antes de desinstalar (" + aberto +
                                             " está aberto).", false);
                Thread.Sleep(250);
            }

            p.Report(new Passo { Titulo = "Removendo o FENNETIX", Detalhe = "Os atalhos..." });

            // Os atalhos: o do menu Iniciar e o da área de trabalho.
            var pastas = new[] { Environment.SpecialFolder.Programs,
                                 Environment.SpecialFolder.DesktopDirectory };
            foreach (var especial in pastas)
            {
                // Programs is the current user's Start menu Programs folder and DesktopDirectory
                // is the user's desktop. Only these per-user places are searched, matching a
                // per-user install.
                string atalho = Path.Combine(Environment.GetFolderPath(especial), "FENNETIX.lnk");
                if (!File.Exists(atalho)) continue;
                string alvo = Atalho.Alvo(atalho); // só apaga o que é mesmo nosso
                // A shortcut whose target cannot be read (null), or whose target lies outside this
                // folder, stays, so a same-named shortcut from another install survives.
                if (alvo != null && Instalacao.Dentro(alvo, pasta))
                { Instalacao.Apagar(atalho); Log.Escrever("apagado: " + atalho); }
            }
            string instalada = Instalacao.PastaInstalada();
            // The uninstall entry goes only when the registered folder equals this one, ignoring
            // case, so removing a second copy elsewhere leaves the registered install listed.
            // Passing false to DeleteSubKeyTree ignores a missing key.
            if (instalada != null && string.Equals(instalada, pasta, StringComparison.OrdinalIgnoreCase))
            {
                Registry.CurrentUser.DeleteSubKeyTree(Instalacao.Chave, false);
                Log.Escrever("apagado: HKCU\\" + Instalacao.Chave);
            }

            p.Report(new Passo { Titulo = "Removendo o FENNETIX", Detalhe = "Os arquivos do jogo..." });
            if (Directory.Exists(pasta))
            {
                // O .exe que está rodando fica (é apagado depois, quando este processo sair).
                string eu = Path.GetFullPath(Application.ExecutablePath);
                // When this executable lies inside the folder, only the folder's entries are
                // deleted and the folder itself stays, since the running file cannot be removed.
                // The window later calls ApagarDepois for both.
                bool deLa = Instalacao.Dentro(eu, pasta);
                foreach (string e in Directory.GetFileSystemEntries(pasta))
                {
                    if (deLa && string.Equals(e, eu, StringComparison.OrdinalIgnoreCase)) continue;
                    Instalacao.Apagar(e);
                }
                if (!deLa) Instalacao.Apagar(pasta);
                Log.Escrever("apagada: " + pasta);
            }
            Instalacao.Apagar(Instalacao.Downloads); // o que sobrou da atualização

            if (dados)
            {
                p.Report(new Passo { Titulo = "Removendo o FENNETIX",
                                     Detalhe = "As configurações e os dados..." });
                // The parent key is opened writable so that the game's subtree can be removed from
                // it.
                using (var editora = Registry.CurrentUser.OpenSubKey("Software\\LorvaFen", true))
                {
                    if (editora != null)
                    {
                        editora.DeleteSubKeyTree("FENNETIX", false);
                        bool vazia = editora.SubKeyCount == 0 && editora.ValueCount == 0;
                        // The handle is closed before the parent is deleted through
                        // Registry.CurrentUser. The parent goes only when neither subkeys nor
                        // values remain under it.
                        editora.Close();
                        if (vazia) Registry.CurrentUser.DeleteSubKey("Software\\LorvaFen", false);
                    }
                }
                Log.Escrever("apagado: HKCU\\Software\\LorvaFen\\FENNETIX");

                // Data is looked for under two roots, LocalLow and the temporary folder. LocalLow
                // is null when the shell call fails, and that root is then skipped.
                foreach (string lugar in new[] { LocalLow(), Path.GetTempPath() })
                {
                    if (lugar == null) continue;
                    string raiz = Path.Combine(lugar, "LorvaFen", "FENNETIX");
                    Instalacao.Apagar(raiz);            // a parte do jogo
                    // The shared parent folder is removed only if it is now empty. Any error here
                    // is swallowed so that a locked or vanished folder does not stop the removal.
                    try { if (Directory.Exists(Path.Combine(lugar, "LorvaFen"))
                              && !Directory.EnumerateFileSystemEntries(
                                      Path.Combine(lugar, "LorvaFen")).Any())
                            Directory.Delete(Path.Combine(lugar, "LorvaFen")); }
                    catch (Exception) { }
                    Log.Escrever("apagado: " + raiz);
                }
            }
            Log.Escrever("desinstalado");
        }

        /// <summary>Caminho de {AppData}\LocalLow, onde o jogo guarda os dados.</summary>
        static string LocalLow()
        {
            var id = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16"); // FOLDERID_LocalAppDataLow
            IntPtr ptr;
            // A nonzero HRESULT means the folder could not be resolved, and null is returned.
            if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out ptr) != 0) return null;
            // The buffer is freed in finally, after it has been copied into a managed string, so
            // it is released even if the copy throws.
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }

        /// <summary>Apaga o .exe (e a pasta, se vazia) uns segundos depois, quando este processo já saiu.</summary>
        public static void ApagarDepois(string exe, string pastaVazia = null)
        {
            // ping with -n 3 waits about two seconds (three echoes, one second apart) so that this
            // process has exited and released the file before del runs. rd without /s removes the
            // folder only if it is empty, so any leftover keeps it.
            string comando = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + exe + "\"" +
                             (pastaVazia != null ? " & rd \"" + pastaVazia + "\"" : "");
            try
            {
                // The shell starts without a window and in TEMP, so it holds no handle on the
                // folder it removes. A failure is only logged, and the file stays.
                Process.Start(new ProcessStartInfo("cmd.exe", comando)
                              { UseShellExecute = false, CreateNoWindow = true,
                                WorkingDirectory = Path.GetTempPath() });
            }
            catch (Exception e) { Log.Escrever("!! apagando " + exe + ": " + e.Message); }
        }
    }
}
