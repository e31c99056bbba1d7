/*
 * Holds per-sheet reports, layout names, byte size, version text, timings and check messages.
 * SoltarDocumento clears each sheet's layout and viewport pairs, so the result no longer holds
 * those references.
 */
using System.Collections.Generic;

namespace Artemis.DwgUnico
{
    public sealed class ResultadoJuncao
    {
        public void SoltarDocumento() { foreach (var f in Folhas) f.LayoutsNoUnico.Clear(); }
        public List<FolhaRelatorio> Folhas = new List<FolhaRelatorio>();
        public List<string> Layouts = new List<string>();
        public long Bytes;
        public string Versao;
        public long MsGravacao, MsReleitura;
        public List<string> Checagens = new List<string>();
    }
}
