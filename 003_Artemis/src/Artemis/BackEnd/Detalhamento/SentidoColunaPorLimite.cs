using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // Regras puras do sentido de uma coluna pelo limite da vista: a prumada sai da faixa de z util
    // por cima (SOBE), por baixo (DESCE), pelos dois lados (PASSA) ou nao sai (null). Na planta
    // as sondas das pontas (visiveis ou nao) decidem se a coluna leva tag (TAG / SKIP / "?").
    public static class SentidoColunaPorLimite
    {
        // Faixa MEDIDA de uma Plan Region cuja faixa nao foi lida: as sondas visiveis dizem ate
        // onde a vista mostra, a invisivel mais proxima diz onde ela para.
        public sealed class FaixaMedidaPR
        {
            private readonly List<(double z, bool visivel, long dono)> _medidas = new List<(double z, bool visivel, long dono)>();

            public void Medida(double z, bool visivel, long dono) { _medidas.Add((z, visivel, dono)); }

            public int Visiveis => _medidas.Count(m => m.visivel);
            public int Invisiveis => _medidas.Count(m => !m.visivel);
            public double VisMin => Visiveis > 0 ? _medidas.Where(m => m.visivel).Min(m => m.z) : double.NaN;
            public double VisMax => Visiveis > 0 ? _medidas.Where(m => m.visivel).Max(m => m.z) : double.NaN;

            // Menor z invisivel acima das visiveis e maior z invisivel abaixo delas.
            public double? InvisivelAcima
            {
                get
                {
                    if (Visiveis == 0) return null;
                    double max = VisMax;
                    var acima = _medidas.Where(m => !m.visivel && m.z > max).Select(m => m.z).ToList();
                    return acima.Count > 0 ? acima.Min() : (double?)null;
                }
            }

            public double? InvisivelAbaixo
            {
                get
                {
                    if (Visiveis == 0) return null;
                    double min = VisMin;
                    var abaixo = _medidas.Where(m => !m.visivel && m.z < min).Select(m => m.z).ToList();
                    return abaixo.Count > 0 ? abaixo.Max() : (double?)null;
                }
            }

            // A mesma faixa sem as sondas destas colunas (uma coluna nao mede a si mesma).
            public FaixaMedidaPR Sem(IEnumerable<long> donos)
            {
                var fora = new HashSet<long>(donos);
                var f = new FaixaMedidaPR();
                foreach (var m in _medidas) if (!fora.Contains(m.dono)) f._medidas.Add(m);
                return f;
            }
        }

        // Um segmento vertical da coluna com o que as sondas viram em cada ponta.
        public sealed class SegmentoSondado
        {
            public long Id;
            public double Z0, Z1;
            public bool? Sonda0, Sonda1;
            public bool? Tol0, Tol1;
            public bool Visivel;
        }

        // Uma ponta visivel e a outra nao: a coluna corta o limite (TAG). As duas visiveis: fica
        // inteira na vista (SKIP). As duas invisiveis com a coluna visivel contradizem: "?".
        public static string VereditoDaSonda(bool? sonda0, bool? sonda1, bool falhou, bool colunaVisivel)
        {
            if (falhou || !sonda0.HasValue || !sonda1.HasValue) return "?";
            if (sonda0.Value != sonda1.Value) return "TAG";
            if (sonda0.Value) return "SKIP";
            return colunaVisivel ? "?" : "SKIP";
        }

        // Veredito com o que se sabe da Plan Region: a sonda; se ela nao decide, a sonda recuada
        // (a ponta alem do limite por menos que a tolerancia so corta com a continuacao); por fim
        // a faixa medida pelas outras colunas, quando a faixa da PR nao foi lida.
        public static string VereditoDaSondaNaPR(SegmentoSondado seg, bool inconclusiva, bool faixaLida,
            FaixaMedidaPR faixa, double tol, Func<bool, bool> continua)
        {
            if (!inconclusiva)
            {
                string v = VereditoDaSonda(seg.Sonda0, seg.Sonda1, false, seg.Visivel);
                if (v != "?") return v;
            }
            bool zeroEhAlta = seg.Z0 >= seg.Z1;
            bool? tolAlta = zeroEhAlta ? seg.Tol0 : seg.Tol1;
            bool? tolBaixa = zeroEhAlta ? seg.Tol1 : seg.Tol0;
            if (!inconclusiva && seg.Visivel && seg.Sonda0 == false && seg.Sonda1 == false
                && (tolAlta == true || tolBaixa == true))
            {
                bool corta = (tolAlta == true && continua(true)) || (tolBaixa == true && continua(false));
                return corta ? "TAG" : "SKIP";
            }
            if (faixaLida || faixa == null) return "?";
            var outras = faixa.Sem(new[] { seg.Id });
            if (outras.Visiveis == 0) return "?";
            double zAlta = Math.Max(seg.Z0, seg.Z1), zBaixa = Math.Min(seg.Z0, seg.Z1);
            bool saiCima = outras.InvisivelAcima.HasValue ? zAlta >= outras.InvisivelAcima.Value - tol : zAlta > outras.VisMax + tol && continua(true);
            bool saiBaixo = outras.InvisivelAbaixo.HasValue ? zBaixa <= outras.InvisivelAbaixo.Value + tol : zBaixa < outras.VisMin - tol && continua(false);
            return saiCima || saiBaixo ? "TAG" : "SKIP";
        }

        // A sonda decide quando ela sabe; senao vale a regra geometrica de tocar o topo ou o fundo.
        public static bool TagNaPlanta(string decisaoSonda, bool tocaTopo, bool tocaFundo)
        {
            if (decisaoSonda == "TAG") return true;
            if (decisaoSonda == "SKIP") return false;
            return tocaTopo || tocaFundo;
        }

        // Sentido pelas alturas das pontas contra a faixa [zMin; zMax] da vista.
        public static string DecidirPrumada(IList<double> zs, double zMin, double zMax, double tol, out string motivo)
        {
            motivo = null;
            if (zs == null || zs.Count == 0) return null;
            bool saiCima = zs.Max() > zMax + tol;
            bool saiBaixo = zs.Min() < zMin - tol;
            return _Sentido(saiCima, saiBaixo, out motivo);
        }

        // 3D com caixa de corte: as pontas medidas no eixo z da caixa.
        public static string DecidirPrumadaNaCaixa(IList<double[]> pontas, double[] origem, double[] eixoZ,
            double zMin, double zMax, double tol, out string motivo)
        {
            var zs = pontas.Select(p => (p[0] - origem[0]) * eixoZ[0] + (p[1] - origem[1]) * eixoZ[1] + (p[2] - origem[2]) * eixoZ[2]).ToList();
            string r = DecidirPrumada(zs, zMin, zMax, tol, out motivo);
            if (motivo != null) motivo += " (caixa de corte)";
            return r;
        }

        // Planta: cada segmento sai por cima ou por baixo pela sonda da ponta (invisivel = alem do
        // limite) ou, sem sonda, pela faixa z; a ponta que so toca o limite conta se a coluna continua.
        public static string DecidirSegmentosNaPlanta(IList<SegmentoSondado> segs, bool zValidos, double zBot, double zTop,
            bool faixaLida, FaixaMedidaPR faixa, double tol, Func<int, int, bool, bool> continua, out string motivo)
        {
            motivo = null;
            bool saiCima = false, saiBaixo = false;
            for (int s = 0; s < segs.Count; s++)
            {
                var seg = segs[s];
                for (int p = 0; p < 2; p++)
                {
                    double z = p == 0 ? seg.Z0 : seg.Z1, zOutra = p == 0 ? seg.Z1 : seg.Z0;
                    bool? sonda = p == 0 ? seg.Sonda0 : seg.Sonda1;
                    bool cima = z >= zOutra;
                    bool alem;
                    if (sonda.HasValue) alem = !sonda.Value;
                    else if (zValidos) continue;
                    else alem = cima ? z > zTop + tol : z < zBot - tol;
                    if (!alem && !sonda.HasValue && Math.Abs(z - (cima ? zTop : zBot)) <= tol) alem = continua(s, p, cima);
                    if (!alem) continue;
                    if (cima) saiCima = true; else saiBaixo = true;
                }
            }
            return _Sentido(saiCima, saiBaixo, out motivo);
        }

        private static string _Sentido(bool saiCima, bool saiBaixo, out string motivo)
        {
            if (saiCima && saiBaixo) { motivo = "sai da vista por cima e por baixo"; return "PASSA"; }
            if (saiCima) { motivo = "sai da vista por cima"; return "SOBE"; }
            if (saiBaixo) { motivo = "sai da vista por baixo"; return "DESCE"; }
            motivo = "nao sai da faixa da vista";
            return null;
        }
    }
}
