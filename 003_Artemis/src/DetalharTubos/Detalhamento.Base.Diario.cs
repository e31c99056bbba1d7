/*
 * Keeps the per-pass counters and config switches for several tube-engine features, and turns them
 * into one-line summaries for the engine log. Each feature follows the same cycle. A Carregar
 * method reads its switch through LerBoolCfgTubo, a Reset or Zerar method clears its counters, and
 * the registering methods add to them during the pass. A Resumo method then formats what
 * accumulated since the last reset. The visible-rectangle and rotation switches also gate their
 * registering work, and their summaries report a disabled state instead of numbers when off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // Chaves e zeragens por passada, e as linhas de resumo do diario do motor de tubos.
    public partial class Detalhamento
    {
        // ---- geometria visivel: nas categorias grandes, o retangulo da caixa girada pela vista ----
        private bool _geomVisivelLigadaTubo;
        /// <summary>
        /// Number of large bodies whose view rectangle replaced the bounding box, with their summed
        /// areas before and after, in square feet.
        /// </summary>
        private int _geomVisivelTrocasTubo;
        private double _geomVisivelAreaAntesTubo, _geomVisivelAreaDepoisTubo;

        private void CarregarFlagsDaGeomVisivelTubo()
        {
            // This flag gates RetanguloVisivelUvTubo and decides which text ResumoGeomVisivelTubo
            // prints.
            _geomVisivelLigadaTubo = LerBoolCfgTubo("tubo_obst_geometria_visivel", true);
        }

        private void ResetGeomVisivelTubo()
        {
            _geomVisivelTrocasTubo = 0;
            _geomVisivelAreaAntesTubo = _geomVisivelAreaDepoisTubo = 0d;
        }

        // os oito cantos da caixa do elemento, pela transformacao dela, projetados no plano da vista
        private bool RetanguloVisivelUvTubo(Element el, out double u0, out double v0, out double u1, out double v1)
        {
            // The extremes start inverted so the first projected corner sets both min and max; on
            // any false return the outputs keep these sentinels, so callers must check the result.
            u0 = v0 = double.MaxValue; u1 = v1 = double.MinValue;
            if (!_geomVisivelLigadaTubo) return false;
            BoundingBoxXYZ bb = el?.get_BoundingBox(_view);
            if (bb == null) return false;
            // A null transform is taken as identity, so Min/Max are treated as already in model
            // coordinates.
            Transform tr = bb.Transform ?? Transform.Identity;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        // Each of the 2×2×2 corners goes from box-local to model space, then into
                        // view UV.
                        UvDePt(tr.OfPoint(new XYZ(x, y, z)), out double u, out double v);
                        u0 = Math.Min(u0, u); v0 = Math.Min(v0, v); u1 = Math.Max(u1, u); v1 = Math.Max(v1, v);
                    }
            // Rejects a box with no extent in u or v; for example, if every corner projects to the
            // same u, then u1 == u0.
            return u1 > u0 && v1 > v0;
        }

        private void ContarTrocaGeomTubo(double areaBb, double areaVisivel)
        {
            // This does not check the flag, so it counts every call.
            _geomVisivelTrocasTubo++;
            _geomVisivelAreaAntesTubo += areaBb;
            _geomVisivelAreaDepoisTubo += areaVisivel;
        }

        private string ResumoGeomVisivelTubo()
        {
            if (!_geomVisivelLigadaTubo) return "  [TUBO-GEOM] retangulo visivel DESLIGADO (cfg tubo_obst_geometria_visivel)";
            // InvariantCulture keeps '.' as the decimal mark, so 12.5 prints as "12.50".
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-GEOM] {0} corpo(s) grande(s) pelo retangulo visivel: area {1:0.00} -> {2:0.00} pe2",
                _geomVisivelTrocasTubo, _geomVisivelAreaAntesTubo, _geomVisivelAreaDepoisTubo);
        }

        // ---- giro: a tag de prova medida num tubo girado ----
        private bool _giroLigadoTubo;
        /// <summary>
        /// _giroSondasTubo counts logged probes, and _giroOutrosTubo counts the pipes that reuse a
        /// probe's measurement.
        /// </summary>
        private int _giroSondasTubo, _giroOutrosTubo;

        private void CarregarFlagsDoGiroTubo() { _giroLigadoTubo = LerBoolCfgTubo("tubo_sonda_giro", true); }

        private void ResetGiroTubo() { _giroSondasTubo = _giroOutrosTubo = 0; }

        private void RegistrarSondaGiro(IndependentTag tag, Element cand, XYZ ponto, double largura, double altura, double dx, double dy)
        {
            // When the switch is off, the probe is neither counted nor logged.
            if (!_giroLigadoTubo) return;
            _giroSondasTubo++;
            // A null tag is logged as id -1, and sizes are converted from feet to paper
            // millimetres.
            LogTubo(string.Format(CultureInfo.InvariantCulture, "    [TUBO-GIRO] tag {0} no tubo {1}: {2:0.0} x {3:0.0} mm, cabeca ({4:0.0}, {5:0.0}) mm",
                tag != null ? ElementIdCompat.ValorId(tag.Id) : -1L, SafeId(cand), FtParaMmPapel(largura), FtParaMmPapel(altura),
                FtParaMmPapel(dx), FtParaMmPapel(dy)));
        }

        // a mesma medida vale para os outros tubos do tipo: so conta quantos a herdam
        private void SondaGiroEmOutroTuboDoTipoTubo(FamilySymbol sym, long idTipo, double largura, double altura, double dx, double dy)
        {
            if (!_giroLigadoTubo) return;
            // Counts the pipes in _tubosDaMedidaTubo with the same type id, minus the probed pipe
            // itself. For example, 4 matches add 3, and 0 matches add 0 thanks to Math.Max.
            _giroOutrosTubo += Math.Max(0, _tubosDaMedidaTubo.Count(t => ElementIdCompat.ValorId(t.GetTypeId()) == idTipo) - 1);
        }

        private string ResumoGiroTubo()
        {
            return "  [TUBO-GIRO] " + (_giroLigadoTubo ? _giroSondasTubo + " sonda(s), " + _giroOutrosTubo + " tubo(s) do mesmo tipo herdaram a medida"
                : "DESLIGADO (cfg tubo_sonda_giro)");
        }

        // ---- nota: o corte duro do leque ----
        private void ResetNotaTubo()
        {
            _tetoNotaBarradasTubo = 0;
            _tetoNotaAlarmesTubo = _tetoNotaElementosTubo = 0;
            _idsAlarmeNotaTubo.Clear();
        }

        private string ResumoNotaTubo()
        {
            // At most the first 12 alarm ids are listed; with none, the parenthesised list is
            // omitted.
            return string.Format(CultureInfo.InvariantCulture,
                "  [NOTA-TUBO] corte duro >= {0}: {1} posicao(oes) barrada(s) em {2} tubo(s); {3} alarme(s){4}",
                TETO_NOTA_DURO_TUBO, _tetoNotaBarradasTubo, _tetoNotaElementosTubo, _tetoNotaAlarmesTubo,
                _idsAlarmeNotaTubo.Count > 0 ? " (" + string.Join(", ", _idsAlarmeNotaTubo.Take(12)) + ")" : "");
        }

        // ---- gravidade (D-584): o calculo e por documento e por passada ----
        private void ZerarGravidade()
        {
            // New ordinal (case-sensitive) collections replace the old ones rather than clearing
            // them, and the reuse flag drops, so nothing carries over from the previous pass.
            _gravPorDoc = new Dictionary<string, FluxoGravidade.Saida>(StringComparer.Ordinal);
            _gravPorIndicio = new Dictionary<string, int>(StringComparer.Ordinal);
            _gravRespondidos = new HashSet<long>();
            _gravReaproveitado = false;
        }
    }
}
