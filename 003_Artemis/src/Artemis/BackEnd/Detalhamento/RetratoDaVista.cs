using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Retrato de cada vista do lote: as tags colocadas (motor, alvo, forma atual e alternativas, ou a
    /// forma fixa), os eixos da vista e a escala. A revisao confere e recalcula a vista em cima dele.
    /// Guardado por documento (RevisaoDoLote.ChaveDoDocumento) e vista.
    /// </summary>
    public static class RetratoDaVista
    {
        public sealed class TagRet
        {
            public string Motor;
            public long Alvo;
            public bool SoConflito;
            public FormaTag Fixa;                       // tag sem alternativas (movida pelo usuario)
            public long TagId;
            public NegociacaoNoPlano.Alternativas Alt;
            /// <summary>A forma de agora: a alternativa atual, ou a fixa.</summary>
            public FormaTag Atual
            {
                get
                {
                    if (Alt == null) return Fixa;
                    return Alt.Atual >= 0 && Alt.Atual < Alt.Formas.Count ? Alt.Formas[Alt.Atual] : null;
                }
            }
        }

        public sealed class Retrato
        {
            public string Doc;                          // chave do documento
            public long Vista;
            public int Escala;
            public double[] R, U, D, O;                 // eixos da vista e origem
            public double CalcMs, AreaVistaMm2;
            public string Nome, Tipo, Fonte;
            public List<FormaTag> Formas, FormasAntesDoCorte;
            public DateTime Quando;
            public bool AlheiasComoFixas;
            public List<TagRet> Tags = new List<TagRet>();
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Retrato> _retratos = new Dictionary<string, Retrato>(StringComparer.Ordinal);

        static string _Chave(string doc, long vista) { return (doc ?? "") + "|" + vista; }

        public static Retrato Obter(string doc, long vista)
        {
            lock (_lock) { Retrato r; return _retratos.TryGetValue(_Chave(doc, vista), out r) ? r : null; }
        }

        /// <summary>Volta o retrato de antes (null apaga o desta vista).</summary>
        public static void Repor(string doc, long vista, Retrato r)
        {
            lock (_lock)
            {
                if (r == null) _retratos.Remove(_Chave(doc, vista));
                else _retratos[_Chave(doc, vista)] = r;
            }
        }

        /// <summary>O retrato novo toma o lugar do velho da mesma vista.</summary>
        public static void Trocar(Retrato r)
        {
            if (r != null) Repor(r.Doc, r.Vista, r);
        }

        public static void Limpar()
        {
            lock (_lock) { _retratos.Clear(); }
        }

        /// <summary>Nome curto do motor (sem o sufixo depois de '#' ou '|').</summary>
        public static string MotorCurto(string motor)
        {
            return (motor ?? "").Split('#', '|')[0];
        }

        /// <summary>
        /// Pares de tags que se chocam (JuizGlobal, sem margem, tolerancia de 1 mm de papel). Uma
        /// tag em 'propostas' entra com a forma proposta em vez da atual.
        /// </summary>
        public static List<ConflitoResidualVista> Conferir(Retrato r, IList<TagRet> tags, IDictionary<TagRet, FormaTag> propostas)
        {
            var res = new List<ConflitoResidualVista>();
            if (r == null || tags == null) return res;
            double mm = Math.Max(1, r.Escala) / 304.8;
            var formas = new FormaTag[tags.Count];
            for (int i = 0; i < tags.Count; i++)
            {
                FormaTag p;
                formas[i] = propostas != null && propostas.TryGetValue(tags[i], out p) ? p : tags[i].Atual;
            }
            for (int i = 0; i < tags.Count; i++)
                for (int j = i + 1; j < tags.Count; j++)
                {
                    FormaTag a = formas[i], b = formas[j];
                    if (!JuizGlobal.Choca(a, b, 0, mm)) continue;
                    var c = new ConflitoResidualVista
                    {
                        MotorA = tags[i].Motor, MotorB = tags[j].Motor, Tipo = "tag x tag",
                        AlvoA = tags[i].Alvo, AlvoB = tags[j].Alvo, TagA = tags[i].TagId,
                        U = (a.U + b.U) / 2, V = (a.V + b.V) / 2,
                        RaioPes = Math.Max(Math.Max(a.MeiaLen, a.MeiaAlt), Math.Max(b.MeiaLen, b.MeiaAlt))
                    };
                    // Posicao no modelo: (U, V) nos eixos R/U, mais a profundidade D.O.
                    if (r.R != null && r.U != null)
                    {
                        double dd = r.D != null && r.O != null ? r.D[0] * r.O[0] + r.D[1] * r.O[1] + r.D[2] * r.O[2] : 0;
                        for (int k = 0; k < 3; k++)
                        {
                            double x = r.R[k] * c.U + r.U[k] * c.V + (r.D != null ? r.D[k] * dd : 0);
                            if (k == 0) c.X = x; else if (k == 1) c.Y = x; else c.Z = x;
                        }
                    }
                    res.Add(c);
                }
            return res;
        }

        /// <summary>Leva os conflitos, as tags e a area delas (mm2 de papel) ao registro da revisao.</summary>
        public static void Registrar(Retrato r, IList<ConflitoResidualVista> conflitos, bool temRetrato)
        {
            if (r == null) return;
            double mmPorPe = 304.8 / Math.Max(1, r.Escala), area = 0;
            foreach (var t in r.Tags)
            {
                FormaTag f = t.Atual;
                if (f != null) area += 2 * f.MeiaLen * mmPorPe * 2 * f.MeiaAlt * mmPorPe;
            }
            RevisaoDoLote.RegistrarConflitos(r.Vista, conflitos, r.Tags.Count, area, r.AreaVistaMm2, r.Escala, r.CalcMs, temRetrato);
        }
    }
}
