/*
 * Support types for the sheet-creation window in the Revit add-in: a plain container of the data
 * handed over when the window opens, a grid panel pinned to the top-left, a least-recently-used
 * image cache bounded by an estimated byte total, and a list row whose visual content is built
 * only when a data context arrives. The cache keeps a dictionary and a linked list in step, so
 * every removal must touch both and adjust the running byte total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Plain field bag with no constructor logic, so no field is set or checked here and readers
    /// must cope with any of them being null or default.
    /// </summary>
    public sealed class DadosDeAbertura
    {
        public Document Doc;
        public UIDocument UiDoc;
        public CPRequestHandler Handler;
        public ExternalEvent Evento;
        public ViewCollector Coletor;
        public SheetGenerator Gerador;
        public List<PlaceableItem> Itens;
        public List<NivelDoPlano> Niveis;
        public List<PranchaExistente> PranchasMarcadas;
        public OrganizacaoPranchas Organizacao;
        public RetratoDoProjeto Retrato;
        public List<(ElementId Id, string Familia, string Tipo)> Carimbos;
        public Dictionary<long, double[]> FolhaPorCarimbo;
        public string CaminhoChave;
        public string Assinatura;
        public string Titulo;
        public string TemposDaColeta;
        public string TemposDoRetrato;
        public int AnoRevit;
        public IntPtr HwndDoRevit;
        public System.Globalization.CultureInfo Cultura;
        public System.Globalization.CultureInfo CulturaUI;
        public long ColetaMs;
        public int FolhasLidasDoRascunho;
        public Action<object> AntesDeMontar;
        public Action<object> AntesDeMostrar;
    }

    internal sealed class UniformGridDeElo : System.Windows.Controls.Primitives.UniformGrid
    {
        public UniformGridDeElo(int linhas, int colunas)
        {
            Rows = linhas;
            Columns = colunas;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            VerticalAlignment = System.Windows.VerticalAlignment.Top;
        }
    }

    /// <summary>
    /// The list head is the most recently used entry and the tail the next to be evicted, while the
    /// map gives direct access to each node so reordering needs no search.
    /// </summary>
    internal sealed class CacheDeImagens
    {
        public long Teto { get; }
        public long Total { get; private set; }
        public int Quantos { get { return _mapa.Count; } }
        /// <summary>
        /// Counts only entries evicted for exceeding Teto; calls to Tirar and Limpar do not change
        /// it.
        /// </summary>
        public int Descartadas { get; private set; }

        private sealed class Ent { public string Chave; public System.Windows.Media.Imaging.BitmapSource Img; public long Bytes; }
        private readonly Dictionary<string, LinkedListNode<Ent>> _mapa = new Dictionary<string, LinkedListNode<Ent>>();
        private readonly LinkedList<Ent> _ordem = new LinkedList<Ent>();

        public CacheDeImagens(long teto) { Teto = teto; }

        public System.Windows.Media.Imaging.BitmapSource Obter(string chave)
        {
            LinkedListNode<Ent> no;
            if (!_mapa.TryGetValue(chave, out no)) return null;
            // Moving the node to the head marks it as most recently used, which protects it from
            // the next eviction.
            _ordem.Remove(no);
            _ordem.AddFirst(no);
            return no.Value.Img;
        }

        public void Por(string chave, System.Windows.Media.Imaging.BitmapSource img)
        {
            if (img == null) return;
            // Removing any old entry first keeps Total from counting the same key twice when an
            // image is replaced.
            Tirar(chave);
            // Estimated at 4 bytes per pixel, so a 200 by 100 image counts 80,000 bytes.
            var bytes = (long)img.PixelWidth * img.PixelHeight * 4L;
            var no = _ordem.AddFirst(new Ent { Chave = chave, Img = img, Bytes = bytes });
            _mapa[chave] = no;
            Total += bytes;
            // The Count > 1 guard keeps the newest image even when it alone exceeds the ceiling;
            // with Teto 50,000, an 80,000 byte image stays cached by itself.
            while (Total > Teto && _ordem.Count > 1)
            {
                var v = _ordem.Last;
                _ordem.RemoveLast();
                _mapa.Remove(v.Value.Chave);
                Total -= v.Value.Bytes;
                Descartadas++;
            }
        }

        public void Tirar(string chave)
        {
            LinkedListNode<Ent> no;
            if (!_mapa.TryGetValue(chave, out no)) return;
            _ordem.Remove(no);
            _mapa.Remove(chave);
            Total -= no.Value.Bytes;
        }

        public void TirarDoArquivo(string caminho)
        {
            // Keys are copied to a list first because Tirar edits the map during the loop; the
            // match is a case-insensitive substring, not a prefix.
            foreach (var k in _mapa.Keys.Where(k => k.IndexOf(caminho, StringComparison.OrdinalIgnoreCase) >= 0).ToList())
                Tirar(k);
        }
        public void TirarPrefixo(string pre)
        {
            foreach (var k in _mapa.Keys.Where(k => k.StartsWith(pre, StringComparison.Ordinal)).ToList())
                Tirar(k);
        }
        /// <summary>
        /// Descartadas is left unchanged.
        /// </summary>
        public void Limpar() { _mapa.Clear(); _ordem.Clear(); Total = 0; }
    }

    internal sealed class LinhaVirtualDaLista : System.Windows.Controls.ContentControl
    {
        public LinhaVirtualDaLista()
        {
            DataContextChanged += AoMudarContexto;
        }

        private void AoMudarContexto(object s, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // When the new context is not a factory, the content becomes null and the row shows
            // nothing.
            Content = (e.NewValue as Func<System.Windows.FrameworkElement>)?.Invoke();
        }
    }
}
