/*
 * Per-sheet report of mutable public fields that callers fill in as they process one input. It
 * holds copied and failed entity counts, the viewport count, timings, memory, renamed names and
 * failure messages.
 */
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Artemis.DwgUnico
{
    public sealed class FolhaRelatorio
    {
        public int Indice;
        public string Arquivo;
        public string Layout;
        public BoundingBox? Regiao;
        public List<string> Layouts = new List<string>();
        public int ModelFonte;
        public int ModelCopiadas;
        public int ModelFalhas;
        public int PapelCopiadas;
        public int PapelFalhas;
        public int Viewports;
        public XYZ Deslocamento = XYZ.Zero;
        /// <summary>
        /// Shifts both corners of Regiao by Deslocamento; e.g. Regiao (0,0)-(10,5) with
        /// Deslocamento (1000,0,0) gives (1000,0)-(1010,5). The result is null when Regiao is null.
        /// </summary>
        public BoundingBox? RegiaoDeslocada => Regiao.HasValue ? new BoundingBox(Regiao.Value.Min + Deslocamento, Regiao.Value.Max + Deslocamento) : (BoundingBox?)null;
        public List<string> Renomeadas = new List<string>();
        public List<string> Falhas = new List<string>();
        public long MsLeitura, MsCopia;
        public long MemMB;
        /// <summary>
        /// Layout and viewport pairs that are emptied by ResultadoJuncao.SoltarDocumento.
        /// </summary>
        internal readonly List<KeyValuePair<Layout, Viewport>> LayoutsNoUnico = new List<KeyValuePair<Layout, Viewport>>();
    }
}
