/*
 * Windows shortcuts (.lnk) written and read in managed code, in the shell link binary format:
 * the 76-byte header, a LinkInfo holding the target as a local base path (in the ANSI code page
 * and in UTF-16), and the StringData with the description, the working folder and the icon. No
 * COM is involved, so it works the same on Windows and under Mono.
 */
using System;
using System.IO;
using System.Text;

namespace Fennetix.Instalador
{
    /// <summary>Os atalhos do menu Iniciar e da área de trabalho.</summary>
    static class Atalho
    {
        static readonly Guid s_Clsid = new Guid("00021401-0000-0000-C000-000000000046");
        // LinkFlags of the header, and the one LinkInfo flag used here.
        const int TemIdList = 0x1, TemLinkInfo = 0x2, TemNome = 0x4, TemPastaDeTrabalho = 0x10,
                  TemIcone = 0x40, Unicode = 0x80, VolumeELocal = 0x1;
        const int Cabeca = 0x4C, CabecaDoInfo = 0x24, Volume = 17;

        public static void Criar(string lnk, string alvo, string pasta, string descricao, string icone)
        {
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                // The header. Attributes, times, size and hot key stay zero: the shell reads them
                // as hints only. 1 is SW_SHOWNORMAL.
                w.Write(Cabeca);
                w.Write(s_Clsid.ToByteArray());
                w.Write(TemLinkInfo | TemNome | TemPastaDeTrabalho | TemIcone | Unicode);
                w.Write(new byte[4 + 3 * 8 + 4 + 4]);
                w.Write(1);
                w.Write(new byte[2 + 2 + 4 + 4]);

                // LinkInfo: its header with the Unicode offsets, a VolumeID for a fixed disk with no
                // label, the base path in ANSI, an empty suffix, and the same two in UTF-16.
                byte[] ansi = Encoding.Default.GetBytes(alvo + "\0");
                byte[] utf16 = Encoding.Unicode.GetBytes(alvo + "\0");
                int local = CabecaDoInfo + Volume, sufixo = local + ansi.Length;
                int localUnicode = sufixo + 1, sufixoUnicode = localUnicode + utf16.Length;
                foreach (int n in new[] { sufixoUnicode + 2, CabecaDoInfo, VolumeELocal, CabecaDoInfo, local, 0,
                                          sufixo, localUnicode, sufixoUnicode, Volume, 3 /* DRIVE_FIXED */, 0, 0x10 })
                    w.Write(n);
                w.Write((byte)0);
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(utf16);
                w.Write((short)0);

                // StringData, in the order the format fixes: name, working folder, icon.
                foreach (string s in new[] { descricao, pasta, icone })
                {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0); // o bloco final
            }
        }

        /// <summary>O caminho para onde o atalho aponta, ou null se o arquivo não é um atalho que dê para ler.</summary>
        public static string Alvo(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                if (Int(b, 0) != Cabeca || new Guid(Sub(b, 4, 16)) != s_Clsid) return null;
                int flags = Int(b, 20), i = Cabeca;
                // A shortcut made by the shell starts with the target's ID list; it is skipped.
                if ((flags & TemIdList) != 0) i += 2 + BitConverter.ToUInt16(b, i);
                if ((flags & TemLinkInfo) == 0) return null;
                byte[] info = Sub(b, i, Int(b, i));
                // Only a target on a local disk has a path here; a network one gives null.
                if ((Int(info, 8) & VolumeELocal) == 0) return null;
                // The UTF-16 offsets exist only in the longer LinkInfo header.
                if (Int(info, 4) >= CabecaDoInfo)
                    return Texto(info, Int(info, 28), true) + Texto(info, Int(info, 32), true);
                return Texto(info, Int(info, 16), false) + Texto(info, Int(info, 24), false);
            }
            catch (Exception) { return null; }
        }

        static int Int(byte[] b, int i) => BitConverter.ToInt32(b, i);

        static byte[] Sub(byte[] b, int i, int n)
        {
            var s = new byte[n];
            Array.Copy(b, i, s, 0, n);
            return s;
        }

        /// <summary>A zero-terminated string at i, of bytes in the ANSI code page or of UTF-16 units.</summary>
        static string Texto(byte[] b, int i, bool utf16)
        {
            int fim = i, passo = utf16 ? 2 : 1;
            while (b[fim] != 0 || (utf16 && b[fim + 1] != 0)) fim += passo;
            return (utf16 ? Encoding.Unicode : Encoding.Default).GetString(b, i, fim - i);
        }
    }
}
