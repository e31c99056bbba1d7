using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Medida leve das tags de um motor: todas as tags de teste da vista numa so regeneracao
    /// (MedicaoTagNaVista.MedirVarias), em vez de uma medida por alvo. So abre com alvos bastantes
    /// (chave vista_leve_min_alvos) e guarda o tempo das regeneracoes da vista para o log.
    /// </summary>
    public static class VistaLeveDeMedida
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<long, long[]> _regeneracoes = new Dictionary<long, long[]>();
        private static int _sessoes;

        public sealed class Sessao
        {
            public Document Doc;
            public View Vista;
            public string Motor;

            /// <summary>A vista em que cada elemento e medido (null: sem medida leve para ele).</summary>
            public View[] Preparar(List<Element> elementos, List<XYZ> pontos)
            {
                var r = new View[elementos == null ? 0 : elementos.Count];
                for (int i = 0; i < r.Length; i++)
                    if (elementos[i] != null && pontos != null && i < pontos.Count && pontos[i] != null) r[i] = Vista;
                return r;
            }

            /// <summary>A vista em que a tag de teste foi lancada (a da sessao).</summary>
            public View VistaDaTag(IndependentTag tag) { return Vista; }

            private int _leves, _originais;
            private long _msLeve, _msOriginal;

            /// <summary>Medidas feitas pela medida leve (n tags numa regeneracao de ms).</summary>
            public void ContarLeve(int n, long ms) { _leves += n; _msLeve += ms; }

            /// <summary>Medidas que ficaram no caminho de sempre (uma por alvo).</summary>
            public void ContarOriginal(int n, long ms) { _originais += n; _msOriginal += ms; }

            public void Logar()
            {
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [MEDIDA-LEVE] ({0}) {1} medida(s) leves em {2} ms | {3} pelo caminho de sempre em {4} ms",
                    Motor, _leves, _msLeve, _originais, _msOriginal));
            }
        }

        public static Sessao Abrir(Document doc, View view, int alvos, string motor)
        {
            if (doc == null || view == null || !CfgLeitura.LerBoolCfg("vista_leve_medida", true)
                || alvos < CfgLeitura.LerIntCfg("vista_leve_min_alvos", 2)) return null;
            lock (_lk) _sessoes++;
            return new Sessao { Doc = doc, Vista = view, Motor = motor };
        }

        public static IEnumerable<KeyValuePair<int, (double W, double H)>> MedirVarias(Sessao s,
            IList<(int alvoId, ElementId simbolo, Element alvoEl, XYZ ponto)> pedidos,
            Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv)
        {
            var r = new List<KeyValuePair<int, (double W, double H)>>();
            if (s == null) return r;
            foreach (var kv in MedicaoTagNaVista.MedirVarias(s.Doc, s.Vista, pedidos, bbParaUv, s.Motor))
                r.Add(new KeyValuePair<int, (double W, double H)>(kv.Key, (kv.Value.larguraFt, kv.Value.alturaFt)));
            return r;
        }

        /// <summary>Uma regeneracao da vista real para medir: vezes e ms, para o log do lote.</summary>
        public static void AnotarRegeneracao(View view, long ms)
        {
            if (view == null) return;
            long id = ElementIdCompat.ValorId(view.Id);
            lock (_lk)
            {
                if (!_regeneracoes.TryGetValue(id, out long[] a)) _regeneracoes[id] = a = new long[2];
                a[0]++; a[1] += ms;
            }
        }

        public static void Limpar()
        {
            string linha;
            lock (_lk)
            {
                long n = 0, ms = 0;
                foreach (long[] a in _regeneracoes.Values) { n += a[0]; ms += a[1]; }
                linha = string.Format(CultureInfo.InvariantCulture, "  [MEDIDA-LEVE] {0} sessoes, {1} regeneracoes em {2} vistas ({3} ms)", _sessoes, n, _regeneracoes.Count, ms);
                _regeneracoes.Clear();
                _sessoes = 0;
            }
            BatchLog.Log(linha);
        }
    }
}
