/*
 * Works out which Revit release year a file was saved in and compares it with the running host's
 * version. LerVersaoArquivo first tries BasicFileInfo.Extract and accepts its Format only when it
 * parses to a year from 2000 to 2100. Otherwise it reads at most the first 4 MiB of the file and
 * searches it for a UTF-16 marker followed by four digits. Failures are reported as null, 0 or
 * false rather than as exceptions.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    public static class VersaoArquivoRevit
    {
        public static int? LerVersaoArquivo(string caminho)
        {
            if (string.IsNullOrEmpty(caminho)) return null;
            // Preferido: Autodesk.Revit.DB.BasicFileInfo.Extract; se falhar, procura a versao no cabecalho do arquivo.
            try
            {
                BasicFileInfo bfi = BasicFileInfo.Extract(caminho);
                if (bfi != null)
                {
                    int vExt;
                    if (int.TryParse((bfi.Format ?? "").Trim(), out vExt) && vExt >= 2000 && vExt <= 2100) return vExt;
                }
            }
            catch { }
            try
            {
                if (!File.Exists(caminho)) return null;
                // Caps the scan at 4 MiB, so a version marker lying beyond that point is not
                // found.
                long len = Math.Min(new FileInfo(caminho).Length, 4 * 1024 * 1024);
                if (len <= 0) return null;
                byte[] buf = new byte[(int)len];
                using (FileStream fs = File.OpenRead(caminho))
                {
                    int got = 0;
                    while (got < buf.Length)
                    {
                        int r = fs.Read(buf, got, buf.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got < buf.Length) Array.Resize(ref buf, got);
                }
                int? v = _AcharVersaoUtf16(buf, "Format: ");
                // "Format: " is tried across the whole buffer first, and "Autodesk Revit " only if
                // no valid year follows any "Format: ".
                if (!v.HasValue) v = _AcharVersaoUtf16(buf, "Autodesk Revit ");
                return v;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when there is no document or VersionNumber is not a plain integer, and callers
        /// treat 0 as an unknown host version.
        /// </summary>
        public static int VersaoHost(Document doc)
        {
            try
            {
                int v;
                if (doc != null && doc.Application != null && int.TryParse(doc.Application.VersionNumber, out v)) return v;
            }
            catch { }
            return 0;
        }

        public static bool EhDeVersaoPosterior(string caminho, Document doc, out int versaoArquivo, out int versaoHost)
        {
            versaoArquivo = 0;
            versaoHost = VersaoHost(doc);
            int? v = LerVersaoArquivo(caminho);
            // An unknown file version or an unknown host version reports "not newer", and
            // versaoArquivo stays 0 in that case. For example, file 2024 with host 2023 returns
            // true.
            if (!v.HasValue || versaoHost <= 0) return false;
            versaoArquivo = v.Value;
            return versaoArquivo > versaoHost;
        }

        private static int? _AcharVersaoUtf16(byte[] buf, string marcador)
        {
            // Encoding.Unicode is little-endian UTF-16, so each ASCII character appears as its
            // byte followed by a zero byte.
            byte[] mk = Encoding.Unicode.GetBytes(marcador);
            if (mk.Length == 0 || buf.Length < mk.Length + 8) return null;
            // The bound leaves 8 bytes after every candidate marker, room for four UTF-16 digits,
            // so the reads below never go past the end of the buffer.
            for (int i = 0; i <= buf.Length - mk.Length - 8; i++)
            {
                bool casa = true;
                for (int j = 0; j < mk.Length; j++) if (buf[i + j] != mk[j]) { casa = false; break; }
                if (!casa) continue;
                int p = i + mk.Length;
                StringBuilder dig = new StringBuilder(4);
                // Reads up to four characters whose high byte is zero and which are ASCII digits.
                // For example, "Format: 2023" yields "2023", and a match without four valid digits
                // is ignored while the scan goes on.
                for (int k = 0; k < 4 && p + 1 < buf.Length; k++, p += 2)
                {
                    if (buf[p + 1] != 0) break;
                    char c = (char)buf[p];
                    if (c < '0' || c > '9') break;
                    dig.Append(c);
                }
                int v;
                if (dig.Length == 4 && int.TryParse(dig.ToString(), out v) && v >= 2000 && v <= 2100) return v;
            }
            return null;
        }
    }
}
