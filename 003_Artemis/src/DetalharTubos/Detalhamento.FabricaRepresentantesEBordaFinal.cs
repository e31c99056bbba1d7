/*
 * Makes sure a family used by active pipe-tag templates is loaded in the Revit document. It also
 * picks which tag instance stands for each tag type during measurement, brings a lying tag's
 * measurement back to the upright pose, and finally slides pipe tags back inside the crop region.
 * The family check records whether the family stayed missing in a field, and
 * TextoAvisoFamiliaFabricaTuboD284 reads that field to build an on-screen warning. The
 * representative and measurement helpers are static and pure: they take parallel lists of type ids
 * and angles and return index maps. The crop correction measures boxes, tries slides along the
 * pipe inside one transaction, deletes tags that have no room when configured to, and fills
 * counters that ResumoBordaFinalD296 formats into one log line.
 */
namespace DetalharTubos
{
    using global::Artemis.BackEnd.Detalhamento;
    using global::Artemis.FrontEnd.Shared;
    using global::Artemis.Shared;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    // Comando D - Anotacao 296 (Tag de Tubo em Planta).
    public partial class Detalhamento : IExternalCommand
    {
        // === D-284: o padrão de fábrica da tag de TUBO torna as configurações e sessões prontas ANTES
        // do motor; o preparo de famílias garante o carregamento quando falta o .rfa ===
        private void GarantirFamiliaDeFabricaTuboD284()
        {
            // Cleared on entry so a previous run cannot leave the warning on. It becomes true only
            // at the end of the load attempt, and only when the family is still absent.
            _familiaFabricaTuboForaD284 = false;
            string fam = "RaltaTix - Tubo em Planta";
            string padraoCfg = "?";
            // The diagnostic text is built in separate guarded steps. If the first step throws,
            // the text stays "?". If the second throws, the first part is kept.
            try { padraoCfg = PadraoFabricaTagTubo.UltimoEstado + (PadraoFabricaTagTubo.UltimaCargaAplicou ? " (padrao aplicado na carga)" : ""); } catch { }
            try { padraoCfg = padraoCfg + " | interruptores de sessao de fabrica na memoria: " + PadraoFabricaTagTubo.UltimaCargaDetSessoes + " de " + PadraoFabricaTagTubo.LinhasDetSessoes().Count; } catch { }
            try { LogTubo(PadraoFabrica.TextoDiario()); } catch { }
            try
            {
                // The count covers the fixed groups and the saved sessions. With zero users the
                // method logs and returns without touching the document, and the flag stays false.
                int usam = ModelosAtivosQueCitamTubo(fam);
                if (usam == 0) { LogTubo("[TUBO-PADRAO] D-284: cfg " + padraoCfg + " | nenhum modelo ativo usa '" + fam + "'"); return; }
                // The family is already in the document, so nothing is loaded and no warning is
                // raised.
                if (FamiliaNoProjetoTubo(fam)) { LogTubo("[TUBO-PADRAO] D-284: cfg " + padraoCfg + " | " + usam + " modelo(s) ativo(s) com '" + fam + "': no projeto"); return; }
                bool pronto = false;
                // Any exception from the preparation step counts as "not ready". That result only
                // goes to the log; the flag depends on the re-check below.
                try { pronto = PreparoFamilias.GarantirPronto(_doc); }
                catch { pronto = false; }
                // The document is queried again rather than trusting the returned value. The
                // warning then reflects whether the family is actually present after the attempt.
                bool caminhoCheio = FamiliaNoProjetoTubo(fam);
                _familiaFabricaTuboForaD284 = !caminhoCheio;
                LogTubo("[TUBO-PADRAO] D-284: cfg " + padraoCfg + " | " + usam + " modelo(s) ativo(s) com '" + fam + "': FORA do projeto -> preparo " + (pronto ? "Pronta" : "nao pronto") + ", agora " + (caminhoCheio ? "no projeto" : "AINDA FORA (falta o .rfa em %APPDATA%\\Artemis\\Familias: reinstale o RaltaTix)"));
            }
            catch (Exception ex) { LogTubo("[TUBO-PADRAO] D-284: falhou (" + ex.GetType().Name + ": " + ex.Message + ") - segue como antes"); }
        }

        /// <summary>Fala, na tela (não só no log teimoso), quando um modelo ativo depende da família de fábrica e ela não esteve no projeto - foi aí que o comando "terminou sem tags" calado.</summary>
        private string TextoAvisoFamiliaFabricaTuboD284()
        {
            // Returns null when the family was present or not needed. Otherwise it returns a fixed
            // user-facing message.
            if (!_familiaFabricaTuboForaD284) return null;
            return "A família “RaltaTix - Tubo em Planta”, usada pelos modelos da Tag de Tubo em Planta, não está no projeto e o arquivo dela não foi encontrado em %APPDATA%\\Artemis\\Familias. Reinstale o RaltaTix (ou carregue a família no projeto) e tente de novo.";
        }

        private static int ModelosAtivosQueCitamTubo(string fam)
        {
            // Starts from the fixed group ids and appends every non-blank session id. Ids are not
            // de-duplicated, so an id in both lists has its templates counted twice. A failure
            // while loading sessions leaves only the fixed groups.
            var ids = new List<string>(ModelosTagTubo.GRUPOS);
            try { foreach (var ss in SessoesTagTubo.Carregar()) if (ss != null && !string.IsNullOrWhiteSpace(ss.Id)) ids.Add(ss.Id); } catch { }
            int n = 0;
            foreach (string gid in ids)
            {
                List<ModeloTagTubo> ms = null;
                // A group whose templates fail to load or come back null is skipped, not counted.
                try { ms = ModelosTagTubo.Carregar(gid); } catch { ms = null; }
                if (ms == null) continue;
                // Only active templates count. The family name is trimmed and compared ignoring
                // case, and a null name is treated as empty, so it never matches a non-empty
                // family name.
                foreach (var m in ms)
                    if (m != null && m.Ativo && string.Equals((m.Familia ?? "").Trim(), fam, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }

        private bool FamiliaNoProjetoTubo(string fam)
        {
            // Scans every Family element in the document. The name comparison uses the same
            // trim-and-ignore-case rule as the template match, so the two checks agree on what
            // "the same family" means.
            return new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => f != null && string.Equals((f.Name ?? "").Trim(), fam, StringComparison.OrdinalIgnoreCase));
        }


        // prioridade de quem representa uma tag de tubo nas seleções de TIPO (medição abaixo e Tag All).
        // 0 = em pé (Alt+[ e Alt+]); 1 = deitada (Alt+\); 2+ = inclinada, pela distância ao eixo mais próximo.
        internal static double PrioridadeDoRepresentanteTubo(double angGraus)
        {
            // A missing or infinite angle ranks as upright (0).
            if (double.IsNaN(angGraus) || double.IsInfinity(angGraus)) return 0;
            // Folds any angle into [0,180). For example, -30 gives -30 % 180 = -30, then +180 =
            // 150.
            double a = angGraus % 180.0;
            if (a < 0) a += 180.0;
            // Gives the distance to the 0/180 axis and the distance to 90. For 150 these are
            // min(150,30)=30 and |150-90|=60.
            double deUmEixo = Math.Min(a, 180.0 - a);
            double deOutro = Math.Abs(a - 90.0);
            // Within 1 degree of 0 or 180 ranks 0 (upright). Within 1 degree of 90 ranks 1
            // (lying).
            if (deUmEixo <= 1.0) return 0;
            if (deOutro <= 1.0) return 1;
            // Inclined angles rank above 3, worse the farther they are from the nearest axis. For
            // example, 30 degrees gives 2+30=32, and 45 degrees gives the worst value, 47.
            return 2.0 + Math.Min(deUmEixo, deOutro);
        }

        internal static double PrioridadeDaEscolhaDoRepresentanteTubo(double angGraus)
        {
            // A missing angle gets the PRIORIDADE_ESCOLHA_PONTO_TUBO rank instead of the upright
            // rank that PrioridadeDoRepresentanteTubo would give.
            if (double.IsNaN(angGraus) || double.IsInfinity(angGraus)) return PRIORIDADE_ESCOLHA_PONTO_TUBO;
            return PrioridadeDoRepresentanteTubo(angGraus);
        }
        internal static Dictionary<long, int> EscolherRepresentantesTubo(IList<long> tipos, IList<double> angulos)
        {
            // Three maps are keyed by type id: the chosen list index, its rank, and its deviation
            // from the axis.
            var rep = new Dictionary<long, int>();
            var prio = new Dictionary<long, double>();
            var mir = new Dictionary<long, double>();
            if (tipos == null) return rep;
            for (int i = 0; i < tipos.Count; i++)
            {
                // The angle list may be null or shorter than the type list. Indexes without an
                // angle are treated as NaN.
                double ang = (angulos != null && i < angulos.Count) ? angulos[i] : double.NaN;
                double p = PrioridadeDaEscolhaDoRepresentanteTubo(ang);
                double m = DesvioDoRepresentanteTubo(ang);
                double melhorP;
                bool primeiro = !prio.TryGetValue(tipos[i], out melhorP);
                double melhorM;
                if (primeiro) melhorM = 0; else mir.TryGetValue(tipos[i], out melhorM);
                // A lower rank wins. On an equal rank (within 1e-12), a smaller deviation wins by
                // more than 1e-9. Otherwise the earlier index stays. Example: type 7 at angle 0.8
                // (index 0) and 0.2 (index 1) both rank 0, and index 1 replaces index 0 because
                // 0.2 < 0.8.
                if (primeiro || p < melhorP - 1e-12 || (Math.Abs(p - melhorP) <= 1e-12 && m < melhorM - 1e-9))
                {
                    prio[tipos[i]] = p; mir[tipos[i]] = m; rep[tipos[i]] = i;
                }
            }
            return rep;
        }

        // desvio do eixo (em graus) de quem está quase em pé ou quase deitado; inclinado ou sem ângulo = 0
        internal static double DesvioDoRepresentanteTubo(double angGraus)
        {
            // Used only as the tie-breaker above. Both inclined and missing angles return 0, so
            // among them the earlier index is kept.
            if (double.IsNaN(angGraus) || double.IsInfinity(angGraus)) return 0;
            double a = angGraus % 180.0;
            if (a < 0) a += 180.0;
            double deUmEixo = Math.Min(a, 180.0 - a);
            double deOutro = Math.Abs(a - 90.0);
            // Returns the actual small deviation (at most 1 degree) from 0/180 or from 90.
            if (deUmEixo <= 1.0) return deUmEixo;
            if (deOutro <= 1.0) return deOutro;
            return 0;
        }

        // Eixos da vista fora do modelo: fica o primeiro de cada tipo, trocado por um com ângulo
        // (se o primeiro não tinha) e, por fim, por um que não fique em pé na tela.
        internal static Dictionary<long, int> EscolherRepresentantesNaVistaTubo(IList<long> tipos, IList<double> angulos, bool eixosNoModelo)
        {
            // When the view axes are aligned with the model, the rank-based choice is used.
            // Otherwise the first-seen rule below applies.
            if (eixosNoModelo) return EscolherRepresentantesTubo(tipos, angulos);
            var rep = new Dictionary<long, int>();
            if (tipos == null) return rep;
            var semAngulo = new HashSet<long>();
            var emPe = new HashSet<long>();
            for (int i = 0; i < tipos.Count; i++)
            {
                double ang = (angulos != null && i < angulos.Count) ? angulos[i] : double.NaN;
                bool invalido = double.IsNaN(ang) || double.IsInfinity(ang);
                // "Standing" here uses the wider 5-degree band of EmPeNaTelaParaMedidaTubo, not
                // the 1-degree band of the ranking.
                bool ficaEmPe = !invalido && EmPeNaTelaParaMedidaTubo(ang);
                long tipo = tipos[i];
                // The first index of each type is taken at once. The type is remembered as lacking
                // an angle or as standing, so that later indexes can replace it.
                if (!rep.ContainsKey(tipo))
                {
                    rep[tipo] = i;
                    if (invalido) semAngulo.Add(tipo);
                    else if (ficaEmPe) emPe.Add(tipo);
                }
                else if (!invalido && semAngulo.Contains(tipo))
                {
                    // An angled index replaces a first one that had no angle. Its standing state
                    // is recorded, so a later non-standing index can still replace it.
                    rep[tipo] = i;
                    semAngulo.Remove(tipo);
                    if (ficaEmPe) emPe.Add(tipo);
                }
                else if (!invalido && !ficaEmPe && emPe.Contains(tipo))
                {
                    // A non-standing angled index replaces a standing one. The type then leaves
                    // both sets and is never replaced again.
                    rep[tipo] = i;
                    emPe.Remove(tipo);
                }
            }
            return rep;
        }

        internal static bool EmPeNaTelaParaMedidaTubo(double angGraus)
        {
            // NaN or infinite is never standing.
            if (double.IsNaN(angGraus) || double.IsInfinity(angGraus)) return false;
            double a = angGraus % 180.0;
            if (a < 0) a += 180.0;
            // True when the folded angle is within 5 degrees of 90. For example, 268 folds to 88,
            // and |88-90|=2 gives true.
            return Math.Abs(a - 90.0) <= 5.0;
        }

        // Leva a medida de uma tag deitada para a pose em pé: troca largura e altura e gira o deslocamento.
        // Inclinada não tem como: devolve false.
        internal static bool DesgirarMedidaTubo(double angGraus, bool segueOTubo, ref double w, ref double h, ref double offU, ref double offV)
        {
            // An upright tag, or one that does not follow the pipe, is left unchanged and the call
            // reports success.
            double prio = PrioridadeDoRepresentanteTubo(angGraus);
            if (!segueOTubo || prio == 0) return true;
            // Inclined tags (rank 2 or more) return false and leave every ref value untouched.
            if (prio != 1) return false;
            // A lying tag swaps width and height, then rotates the offset by minus the angle. At
            // 90 degrees, (offU,offV)=(1,0) becomes (0,-1).
            double troca = w; w = h; h = troca;
            double rad = angGraus * Math.PI / 180.0;
            double cosA = Math.Cos(rad), senA = Math.Sin(rad);
            double novoU = offU * cosA + offV * senA;
            double novoV = -offU * senA + offV * cosA;
            offU = novoU; offV = novoV;
            return true;
        }

        // 0 = em pé (nada a fazer); 1 = não segue o tubo; 4 = sem prova do giro; 3 = não desgira; 2 = desgirada
        internal static int MedidaPelaProvaDoGiroTubo(double angGraus, bool? segue, ref double w, ref double h, ref double offU, ref double offV)
        {
            // The upright test comes first, so an upright tag returns 0 even when the rotation
            // proof (segue) is null.
            if (PrioridadeDoRepresentanteTubo(angGraus) == 0) return 0;
            if (segue == false) return 1;
            if (!segue.HasValue) return 4;
            // When this returns 2, w, h, offU and offV have been rewritten to the upright pose.
            // When it returns 3, they are unchanged.
            if (!DesgirarMedidaTubo(angGraus, true, ref w, ref h, ref offU, ref offV)) return 3;
            return 2;
        }

        // Doador da medida para um tipo sem medida própria: o de maior largura entre os que podem doar (empate: menor id).
        internal static long EscolherDoadorDaMedidaTubo(long tipoId, IDictionary<long, (double, double, double, double)> porTipo, Func<long, bool> valido)
        {
            // long.MinValue is the "no donor" result. It is returned for a null map or when every
            // entry is filtered out.
            long melhor = long.MinValue;
            double melhorLargura = double.MinValue;
            if (porTipo == null) return melhor;
            foreach (var kv in porTipo)
            {
                // The type itself, types rejected by the optional validity callback, and pairs
                // refused by ClasseDaInclinacaoTubo.PodeDoar are all skipped.
                if (kv.Key == tipoId) continue;
                if (valido != null && !valido(kv.Key)) continue;
                if (!ClasseDaInclinacaoTubo.PodeDoar(kv.Key, tipoId)) continue;
                double largura = kv.Value.Item1;
                // The widest Item1 wins. Widths within 1e-12 tie and the lower id wins, so the
                // result does not depend on dictionary order. Example: widths 3.0 for id 12 and
                // 3.0 for id 5 pick 5.
                if (melhor == long.MinValue || largura > melhorLargura + 1e-12 || (Math.Abs(largura - melhorLargura) <= 1e-12 && kv.Key < melhor))
                {
                    melhor = kv.Key; melhorLargura = largura;
                }
            }
            return melhor;
        }

        private static bool SondaGiroDescartaTubo(double angGraus)
        {
            // A missing angle is never usable for the rotation probe.
            if (double.IsNaN(angGraus) || double.IsInfinity(angGraus)) return true;
            // Angles whose sine is below EPS_CONSULTA_FT in magnitude are discarded. These are the
            // angles near 0 or 180 degrees.
            return Math.Abs(Math.Sin(angGraus * Math.PI / 180.0)) < EPS_CONSULTA_FT;
        }

        // Para os tipos cujo representante não serve à sonda do giro, o primeiro tubo do mesmo tipo que serve.
        internal static Dictionary<long, int> EscolherTubosDaSondaGiroTubo(IList<long> tipos, IList<double> angulos, IDictionary<long, int> representantes)
        {
            var escolhidos = new Dictionary<long, int>();
            if (tipos == null || representantes == null) return escolhidos;
            Func<int, double> anguloDe = k => (angulos != null && k >= 0 && k < angulos.Count) ? angulos[k] : double.NaN;
            foreach (var kv in representantes)
            {
                // Only types whose representative is discarded get an entry. Types whose
                // representative already works are absent from the result.
                if (!SondaGiroDescartaTubo(anguloDe(kv.Value))) continue;
                // Searches the whole list for each such type and keeps the first usable index in
                // list order. A type with no usable index stays absent.
                for (int i = 0; i < tipos.Count; i++)
                {
                    if (tipos[i] == kv.Key && !SondaGiroDescartaTubo(anguloDe(i)))
                    {
                        escolhidos[kv.Key] = i;
                        break;
                    }
                }
            }
            return escolhidos;
        }

        internal static bool EixosNoModeloTubo(double rx, double ry, double rz, double ux, double uy, double uz)
        {
            // A vector counts as aligned when its largest absolute component is at least 0.99985
            // of its length.
            Func<double, double, double, bool> alinhado = (x, y, z) =>
            {
                double len = Math.Sqrt(x * x + y * y + z * z);
                // A zero-length or NaN vector counts as aligned.
                if (!(len > 1e-12)) return true;
                return Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))) / len >= 0.99985;
            };
            // Both the view right vector and the view up vector must be aligned for the view to
            // count as model-aligned.
            return alinhado(rx, ry, rz) && alinhado(ux, uy, uz);
        }

        // Largura e altura reais da caixa girada de tGraus, pelos mínimos quadrados das meias-extensões
        // (ex, ey, ez) da caixa alinhada ao mundo, com os eixos da vista (r, u).
        internal static bool MedidaRealDaCaixaDoMundoTubo(double ex, double ey, double ez, double rx, double ry, double rz, double ux, double uy, double uz, double tGraus, out double w, out double h, out double residuoRel)
        {
            // Every false return leaves all three outputs as NaN.
            w = double.NaN; h = double.NaN; residuoRel = double.NaN;
            double lenR = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            double lenU = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            if (!(lenR > 1e-12) || !(lenU > 1e-12) || double.IsNaN(tGraus) || double.IsInfinity(tGraus)) return false;
            if (double.IsNaN(ex) || double.IsNaN(ey) || double.IsNaN(ez)) return false;
            // Both view axes are normalized so that the axes rotated below are unit vectors.
            rx /= lenR; ry /= lenR; rz /= lenR;
            ux /= lenU; uy /= lenU; uz /= lenU;
            double rad = tGraus * Math.PI / 180.0;
            double cosT = Math.Cos(rad), senT = Math.Sin(rad);
            // eixoL is the view right axis rotated by t, and eixoA is its perpendicular. Absolute
            // components are used because a rotated box's world half-extent on each world axis is
            // meiaL*|eixoL| + meiaA*|eixoA|.
            double[] eixoL = { Math.Abs(cosT * rx + senT * ux), Math.Abs(cosT * ry + senT * uy), Math.Abs(cosT * rz + senT * uz) };
            double[] eixoA = { Math.Abs(-senT * rx + cosT * ux), Math.Abs(-senT * ry + cosT * uy), Math.Abs(-senT * rz + cosT * uz) };
            double[] ext = { Math.Abs(ex), Math.Abs(ey), Math.Abs(ez) };
            // Accumulates the normal equations of the 3-equation, 2-unknown least-squares fit.
            double ll = 0, aa = 0, la = 0, le = 0, ae = 0, ee = 0;
            for (int k = 0; k < 3; k++)
            {
                ll += eixoL[k] * eixoL[k];
                aa += eixoA[k] * eixoA[k];
                la += eixoL[k] * eixoA[k];
                le += eixoL[k] * ext[k];
                ae += eixoA[k] * ext[k];
                ee += ext[k] * ext[k];
            }
            // Rejects an empty box and degenerate axes before dividing.
            if (!(ee > 1e-24) || !(ll > 1e-12) || !(aa > 1e-12)) return false;
            double det = ll * aa - la * la;
            if (det / (ll * aa) < 0.05) return false;   // eixos quase paralelos: sistema mal condicionado
            // Cramer's rule on the 2x2 system. Example: t=0, r=(1,0,0), u=(0,1,0), ext=(2,1,0)
            // give ll=aa=1, la=0, le=2, ae=1, det=1, so meiaL=2 and meiaA=1.
            double meiaL = (le * aa - ae * la) / det;
            double meiaA = (ll * ae - la * le) / det;
            double resto = 0;
            for (int k = 0; k < 3; k++)
            {
                double dif = ext[k] - meiaL * eixoL[k] - meiaA * eixoA[k];
                resto += dif * dif;
            }
            // The relative residual compares the fitted extents with the real ones. In the example
            // the residual is 0, so w=4 and h=2.
            residuoRel = Math.Sqrt(resto / ee);
            // Non-positive half sizes, or a fit off by more than 5 percent, are refused.
            if (!(meiaL > 0) || !(meiaA > 0) || residuoRel > 0.05) return false;
            w = 2.0 * meiaL;
            h = 2.0 * meiaA;
            return true;
        }


        // === tag vizinha do D-296 ===
        private bool DirecaoDoTuboDaTagD296(ElementId id, out double dU, out double dV, out long idTubo)
        {
            // The defaults give the outputs defined values even when the method returns false.
            dU = 1.0; dV = 0.0; idTubo = -1;
            try
            {
                // 1) A palavra D-296 manda. [TAGALL-DIR-296] já foi gravado assim na Tag All - o link torna
                //    a correção INDEPENDENTE da ordem dos grupos, e impede colar numa vizinha errada.
                Plano pl;
                // Looks up the plan recorded for this tag by its numeric id value.
                if (_planoDaTagD296 != null && _planoDaTagD296.TryGetValue(ElementIdCompat.ValorId(id), out pl) && pl != null)
                {
                    double ml = Math.Sqrt(pl.DuDir * pl.DuDir + pl.DvDir * pl.DvDir); // (0,0) é válido: a Tag All não cravou o sentido (tubo na vertical)
                    // A zero recorded direction is not used. Control falls through to the tagged
                    // element's own curve.
                    if (ml > 1e-12)
                    {
                        dU = pl.DuDir / ml; dV = pl.DvDir / ml;
                        idTubo = pl.Pipe != null ? ElementIdCompat.ValorId(pl.Pipe.Id) : -1L;
                        return true;
                    }
                }
                // 2) Fallback: o próprio tubo ligado à tag. NÃO é equivalente: num trecho em L, o tubo
                //    ligado (o mais próximo, que pode ser o PERPENDICULAR) diz outra direção que a do
                //    tubo de verdade - e a Tag All, que orienta pela palavra, foi por ele.
                var tag = _doc.GetElement(id) as IndependentTag;
                // An element that is not an IndependentTag has no tagged pipe to read, so the
                // result is false.
                if (tag == null) return false;
                // The first tagged element with a location curve of non-zero projected length
                // wins. The direction runs from curve start to end, projected through UvDePt.
                foreach (var tid in tag.GetTaggedLocalElementIds())
                {
                    var lc = _doc.GetElement(tid)?.Location as LocationCurve;
                    if (lc == null || lc.Curve == null) continue;
                    double ua, va, ub, vb;
                    UvDePt(lc.Curve.GetEndPoint(0), out ua, out va);
                    UvDePt(lc.Curve.GetEndPoint(1), out ub, out vb);
                    double du = ub - ua, dv = vb - va, len = Math.Sqrt(du * du + dv * dv);
                    if (len < 1e-9) continue;
                    dU = du / len; dV = dv / len; idTubo = ElementIdCompat.ValorId(tid);
                    return true;
                }
            }
            catch { }
            // Reached when there is no usable plan and no usable curve, or when any step throws.
            return false;
        }

        // Conta os obstáculos que colidem com a caixa em (cU,cV), menos o tubo da própria tag.
        private int ConflitosEstaticosD296(double cU, double cV, double cT, double sT, double hL, double hA, long idTubo)
        {
            int n = 0;
            // a própria caixa gira (COMPROMISSO-GIRO-COMPLETO): cT/sT orientam os dois eixos
            double wG = hL * Math.Abs(cT) + hA * Math.Abs(sT), hG = hL * Math.Abs(sT) + hA * Math.Abs(cT);
            foreach (var o in _obstaculos)
            {
                // The tag's own pipe is skipped, since the tag sits on it.
                if (o.id == idTubo) continue;
                if (!TestaColisao(cU, cV, wG, hG, o)) continue;
                if (!ObbColideObstaculoTubo(cU, cV, cT, sT, hL, hA, o)) continue;
                n++;
            }
            return n;
        }

        /// <summary>Corrige, POR ÚLTIMO, cada tag cuja caixa medida ficou a menos da folga do recorte.
        /// Desliza a tag ao longo da DIREÇÃO DO TUBO, dentro do trecho dele, sem criar colisões novas com
        /// as outras tags nem com os obstáculos. Sem vaga: remove a tag (cfg tubo_recorte_remover_sem_vaga)
        /// ou a deixa onde está. Uma TRANSAÇÃO.</summary>
        private void CorrigirBordaDoRecorteFinalD296(IList<ElementId> ids)
        {
            // Every counter is reset on entry, so the summary describes this call even after an
            // early return.
            _bordaAvaliadas = _bordaPertoAntes = _bordaMovidas = _bordaSemVaga = _bordaSemDirecao = _bordaDesfeitas = 0;
            _bordaRemovidas = _bordaFicaramEncostadas = _bordaPresasNoTrecho = 0;
            _bordaMaxDesliceMm = 0; _bordaAmostras = new System.Text.StringBuilder(); _bordaAmostrasN = 0; _bordaErro = false;
            // With no crop polygons or no ids the method does nothing, and the summary shows
            // zeros.
            if (_recorteTuboPolis == null || ids == null || ids.Count == 0) return;
            // A missing or unreadable setting means deletion stays enabled.
            try { _bordaRemoverLigado = LerBoolCfgTubo("tubo_recorte_remover_sem_vaga", true); } catch { _bordaRemoverLigado = true; }
            try
            {
                double fol = MmP(_folgaRecorteTuboMm); // mm de folha -> pés
                double tol = MmP(CABECA_NO_LUGAR_MM_TUBO);
                // tolPasso is the 0.25 mm step tolerance. The summary also prints it as the
                // touching threshold.
                double tolPasso = MmP(0.25);
                var caixas = new List<CaixaBordaD296>();

                // Tags whose box cannot be measured are kept with Ok=false, so they are neither
                // corrected nor used as obstacles.
                foreach (ElementId idC in ids)
                {
                    var caixa = new CaixaBordaD296 { Id = idC };
                    caixa.Ok = CaixaFinalDaTagD296(idC, out caixa.cU, out caixa.cV, out caixa.cT, out caixa.sT,
                                                   out caixa.hL, out caixa.hA, out caixa.Origem);
                    caixas.Add(caixa);
                }

                // as tags fixas da passada entram só como obstáculo
                try
                {
                    // Fixed tags are added with Fixa=true and Origem 3. They are obstacles only
                    // and never enter the near-edge list.
                    foreach (var fx in TagsFixasDaPassadaTubo())
                    {
                        // With cT=1 and sT left at zero, the fixed box is axis-aligned, matching
                        // the min/max rectangle read below.
                        var fixa = new CaixaBordaD296 { Id = fx, Fixa = true, cT = 1.0, Origem = 3 };
                        double fminU, fminV, fmaxU, fmaxV;
                        fixa.Ok = RetanguloRealDaTag(fx, out fminU, out fminV, out fmaxU, out fmaxV);
                        if (fixa.Ok)
                        {
                            // Center and half sizes come from the rectangle. For example, U from 2
                            // to 6 gives cU=4 and hL=2.
                            fixa.cU = 0.5 * (fminU + fmaxU); fixa.cV = 0.5 * (fminV + fmaxV);
                            fixa.hL = 0.5 * (fmaxU - fminU); fixa.hA = 0.5 * (fmaxV - fminV);
                        }
                        caixas.Add(fixa);
                    }
                }
                catch { }

                var pertoAntes = new List<int>();
                for (int i = 0; i < caixas.Count; i++)
                {
                    if (caixas[i].Fixa || !caixas[i].Ok) continue;
                    _bordaAvaliadas++;
                    // A tag counts as near the edge when its clearance is below the configured
                    // margin minus the tolerance.
                    if (FolgaDaCaixaNoRecorteTubo(caixas[i].cU, caixas[i].cV, caixas[i].cT, caixas[i].sT, caixas[i].hL, caixas[i].hA, _recorteTuboPolis) < fol - tol)
                        pertoAntes.Add(i);
                }
                _bordaPertoAntes = pertoAntes.Count;
                // When no tag is near the edge, no transaction is opened.
                if (pertoAntes.Count == 0) return;

                double alcancePe = MmP(ALCANCE_BORDA_FINAL_MM);
                // Guards against a zero conversion factor. In that case the reported millimetres
                // come out as 0.
                double peParaMm = MmP(1.0) > 1e-12 ? 1.0 / MmP(1.0) : 0.0;
                var sairamDaNuvem = new List<ElementId>();   // as removidas
                // All moves and deletions share one transaction, so a failure rolls them all back
                // together.
                using (var txO = new Transaction(_doc, "RaltaTix - Tag de tubo dentro do recorte (D-296)"))
                {
                    txO.Start();
                    try
                    {
                        foreach (int i in pertoAntes)
                        {
                            bool resolveu = false;
                            double dU, dV; long idTubo;
                            // A tag with no pipe direction cannot slide. It goes straight to the
                            // no-room branch.
                            if (!DirecaoDoTuboDaTagD296(caixas[i].Id, out dU, out dV, out idTubo)) { _bordaSemDirecao++; }
                            else
                            {
                                double[] trechoTubo = TrechoDoTuboD296(idTubo);
                                // Up to three rounds are tried. Each round restarts from the
                                // re-measured box, because one slide can leave the tag still on
                                // the crop line.
                                for (int giro = 0; giro < 3 && !resolveu; giro++)
                                {
                                    CaixaBordaD296 atual = caixas[i];
                                    // colisão estática JÁ da caixa na pose atual - o deslize não pode piorar a partir daqui
                                    int estatAntes = ConflitosEstaticosD296(atual.cU, atual.cV, atual.cT, atual.sT, atual.hL, atual.hA, idTubo);
                                    // Tags already overlapping this one are ignored by the slide
                                    // test, so an existing overlap does not block every move.
                                    var jaTocava = new HashSet<int>();
                                    for (int k = 0; k < caixas.Count; k++)
                                        if (k != i && caixas[k].Ok && GeometriaTagGirada.ObbColideObb(atual.cU, atual.cV, atual.cT, atual.sT, atual.hL, atual.hA, caixas[k].cU, caixas[k].cV, caixas[k].cT, caixas[k].sT, caixas[k].hL, caixas[k].hA, 0.0)) jaTocava.Add(k);
                                    // The candidate test for the search. It shifts the center by
                                    // quantoPe along (dU,dV) and rejects new tag overlaps or extra
                                    // obstacle hits.
                                    Func<double, bool> tentaDeslice = (quantoPe) =>
                                    {
                                        double cU2 = atual.cU + dU * quantoPe, cV2 = atual.cV + dV * quantoPe;
                                        for (int k = 0; k < caixas.Count; k++)
                                        {
                                            if (k == i || !caixas[k].Ok || jaTocava.Contains(k)) continue;
                                            if (GeometriaTagGirada.ObbColideObb(cU2, cV2, atual.cT, atual.sT, atual.hL, atual.hA, caixas[k].cU, caixas[k].cV, caixas[k].cT, caixas[k].sT, caixas[k].hL, caixas[k].hA, 0.0)) return false;
                                        }
                                        return ConflitosEstaticosD296(cU2, cV2, atual.cT, atual.sT, atual.hL, atual.hA, idTubo) <= estatAntes;
                                    };
                                    double movPe;
                                    // The first search stays within the pipe segment. When it
                                    // fails and a segment exists, a second, unbounded search runs
                                    // only to count tags held back by the segment ends. Nothing is
                                    // moved, and the loop stops.
                                    if (!DeslizeDentroDoRecorteNoTrechoTubo(atual.cU, atual.cV, atual.cT, atual.sT, atual.hL, atual.hA, dU, dV, _recorteTuboPolis, fol, tolPasso, alcancePe, trechoTubo, tentaDeslice, out movPe))
                                    {
                                        double movMedido;
                                        if (trechoTubo != null && DeslizeParaDentroDoRecorteTubo(atual.cU, atual.cV, atual.cT, atual.sT, atual.hL, atual.hA, dU, dV, _recorteTuboPolis, fol, tolPasso, alcancePe, tentaDeslice, out movMedido))
                                            _bordaPresasNoTrecho++;
                                        break;   // nenhum deslize resolve
                                    }
                                    // A zero slide means the box already meets the margin.
                                    if (Math.Abs(movPe) < 1e-12) { resolveu = true; break; }   // já passa rente ao recorte
                                    // If the move fails, the loop stops and the tag is handled as
                                    // having no room.
                                    if (!MoverCabecaTag(caixas[i].Id, dU * movPe, dV * movPe)) break;   // API falhou: sem vaga
                                    // Regenerating lets the re-measure see the moved head.
                                    try { _doc.Regenerate(); } catch { }
                                    var novo = new CaixaBordaD296 { Id = caixas[i].Id };
                                    novo.Ok = CaixaFinalDaTagD296(caixas[i].Id, out novo.cU, out novo.cV, out novo.cT, out novo.sT, out novo.hL, out novo.hA, out novo.Origem);
                                    // If the moved tag cannot be re-measured, the move is reversed
                                    // and counted as undone.
                                    if (!novo.Ok) { MoverCabecaTag(caixas[i].Id, -dU * movPe, -dV * movPe); _bordaDesfeitas++; break; }
                                    caixas[i] = novo;
                                    double deslMm = Math.Abs(movPe) * peParaMm;
                                    if (deslMm > _bordaMaxDesliceMm) _bordaMaxDesliceMm = deslMm;
                                    // If the new clearance meets the margin, the tag is resolved.
                                    // Otherwise the next round starts from this box.
                                    if (FolgaDaCaixaNoRecorteTubo(novo.cU, novo.cV, novo.cT, novo.sT, novo.hL, novo.hA, _recorteTuboPolis) >= fol - tol)
                                    {
                                        resolveu = true; _bordaMovidas++;
                                        // Keeps at most five samples, each formatted "id=+1.23mm"
                                        // with invariant culture.
                                        if (_bordaAmostrasN < 5) { _bordaAmostrasN++; _bordaAmostras.Append(' ').Append(ElementIdCompat.ValorId(caixas[i].Id).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('=').Append((movPe * peParaMm).ToString("+0.00;-0.00", System.Globalization.CultureInfo.InvariantCulture)).Append("mm"); }
                                    }
                                    // senão (ainda no fio do recorte): passa de novo, do recorte parcial já corrigido.
                                }
                            }
                            if (!resolveu)
                            {
                                // Sem vaga: só a tag fora ou encostada no traço do recorte é removida.
                                _bordaSemVaga++;
                                var cx = caixas[i];
                                // Only tags outside the crop or touching its line are deleted:
                                // clearance below tolPasso minus the tolerance, or NaN. Tags
                                // merely closer than the margin stay.
                                if (cx.Ok && !(FolgaDaCaixaNoRecorteTubo(cx.cU, cx.cV, cx.cT, cx.sT, cx.hL, cx.hA, _recorteTuboPolis) >= tolPasso - tol))
                                {
                                    // Origem 3 boxes and a disabled setting keep the tag and count
                                    // it. A failed delete is counted the same way.
                                    if (!_bordaRemoverLigado || cx.Origem == 3) _bordaFicaramEncostadas++;
                                    else { try { _doc.Delete(cx.Id); sairamDaNuvem.Add(cx.Id); cx.Ok = false; caixas[i] = cx; } catch { _bordaFicaramEncostadas++; } }
                                }
                            }
                        }
                        // The caller's id list is updated only after the commit, so it never drops
                        // tags that a rollback would restore.
                        txO.Commit();
                        // Removidas saem da lista SÓ depois do commit.
                        foreach (var rid in sairamDaNuvem) ids.Remove(rid);
                        // The removed count is set only on a successful commit, so it stays 0
                        // after a rollback.
                        _bordaRemovidas = sairamDaNuvem.Count;
                    }
                    catch
                    {
                        // Marks the run as failed and rolls back only if the transaction is still
                        // open.
                        _bordaErro = true;
                        try { if (txO.GetStatus() == TransactionStatus.Started) txO.RollBack(); } catch { }
                    }
                }
            }
            catch
            {
                // The outer catch also sets the failure flag, so the summary shows that the
                // correction did not finish.
                _bordaErro = true;   // o log tem que REGISTRAR que a correção não rodou inteira (H38837)
            }
        }

        private string ResumoBordaFinalD296()
        {
            // Without a crop region, the short line reports the crop mode and nothing else.
            if (_recorteTuboPolis == null)
                return "  [TUBO-BORDA-D296] sem recorte (" + _recorteTuboModo + ") - nada a corrigir";
            System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps decimal points stable in the log. Argument {12} is the
            // literal 0.25 mm that matches tolPasso.
            return string.Format(CI,
                "  [TUBO-BORDA-D296] correcao final pela caixa MEDIDA (folga {0:0.00} mm de folha, cfg tubo_recorte_folga_mm): {1} tag(s) avaliada(s), {2} fora ou a menos da folga ANTES | {3} deslizada(s) ao longo do tubo (max {4:0.00} mm; o deslize nao passa das pontas do trecho do tubo: {11} sem vaga SO por isso), {5} sem vaga ate {6:0} mm, {7} sem direcao do tubo, {8} desfeita(s) pela releitura{9} | sem vaga e fora ou encostada (< {12:0.00} mm do traco): {13} REMOVIDA(S) (o tubo fica sem tag; cfg tubo_recorte_remover_sem_vaga {14}), {15} ficaram (caixa TETO ou cfg desligado) | amostras (id=deslize):{10}",
                _folgaRecorteTuboMm, _bordaAvaliadas, _bordaPertoAntes, _bordaMovidas, _bordaMaxDesliceMm, _bordaSemVaga, ALCANCE_BORDA_FINAL_MM, _bordaSemDirecao, _bordaDesfeitas,
                _bordaErro ? " | FALHOU (RollBack)" : "", _bordaAmostrasN > 0 ? _bordaAmostras.ToString() : " nenhuma", _bordaPresasNoTrecho, 0.25, _bordaRemovidas,
                _bordaRemoverLigado ? "ligado" : "DESLIGADO", _bordaFicaramEncostadas);
        }
    }
}
