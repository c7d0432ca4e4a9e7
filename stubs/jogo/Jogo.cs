/*
 * Stand-in for the game, which only its maker has: a window titled "FENNETIX (stand-in)", built as
 * FENNETIX.exe beside an empty FENNETIX_Data folder, the two things the installer checks for in
 * the zip. stubs/site.py serves this folder.
 */
using System;
using System.Windows.Forms;

static class Jogo
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "FENNETIX (stand-in)" });
    }
}
