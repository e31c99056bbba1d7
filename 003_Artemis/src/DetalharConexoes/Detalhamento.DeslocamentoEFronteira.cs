/*
 * Refines where connection tags sit on a Revit view and decides which elements get them, as part
 * of a larger external command. Overlapping tags are moved one by one, farthest from their element
 * first, to the best-scored point among radial candidates around the element. Each move is written
 * to both the entry and the shared tagsPos list, so later conflict tests see tags already moved.
 * Distances are measured in sheet millimetres from model-space U/V feet. The element filter reads
 * flags, exception rules and accessory keywords loaded by CarregarFlagsDaFronteira, and its
 * counters are written out by LogarFronteira. MedirDimensoesDaFamiliaDeTag sets the _meiaU/_meiaV
 * half-sizes that every overlap test and candidate ring depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        #region RESOLVER SOBREPOSICAO FINAL

        /// <summary>
        /// Moves every tag whose box overlaps another entry's box to the lowest-scoring free
        /// candidate, falling back to the least-bad candidate when none is free.
        /// </summary>
        private void ResolverSobreposicaoFinal(
            List<ElementEntry> entries,
            List<(double u, double v, ElementEntry e)> tagsPos)
        {
            // Pairs are tested on the entries' own tag centres. Two boxes overlap when their
            // centres differ by less than a full width and a full height; the test is strict, so
            // boxes that only touch edges are not counted. Example: with _meiaU 0.1 ft, centres
            // 0.19 ft apart overlap and 0.2 ft apart do not. The break adds each entry at most
            // once, and the list is built only once, so moving one tag does not drop its partner
            // from the list.
            var sobrepostas = new List<ElementEntry>();
            foreach (var a in entries)
            {
                foreach (var b in entries)
                {
                    // Entries are told apart by element id, so an entry is never compared with
                    // itself.
                    if (a.El.Id.ValorId() == b.El.Id.ValorId()) continue;
                    if (Math.Abs(a.UTag - b.UTag) < 2 * _meiaU && Math.Abs(a.VTag - b.VTag) < 2 * _meiaV)
                    {
                        sobrepostas.Add(a);
                        break;
                    }
                }
            }
            if (sobrepostas.Count == 0) return;

            // Comparing y to x sorts by descending tag-to-element distance, so the tags farthest
            // from their element get first pick of the free spots.
            sobrepostas.Sort((x, y) => DistMmFolha(y.UTag, y.VTag, y.UEl, y.VEl)
                                              .CompareTo(DistMmFolha(x.UTag, x.VTag, x.UEl, x.VEl)));

            int moveis = 0;
            var logTags = new List<string>();

            foreach (var e in sobrepostas)
            {
                var cands = GerarCandidatosRadiais(e);

                // Only the moving tag's own id is ignored, so its old position in tagsPos never
                // counts as a collision with itself.
                var ignE = new HashSet<long> { e.El.Id.ValorId() };
                int ScoreCompleto(double u, double v, bool batTag, bool foraVista)
                {
                    int score = 0;

                    // Each conflicting tag costs 10 points, added to the
                    // distance-band penalties below.
                    score += 10 * ContarConflitos(u, v, ignE);

                    // Distance bands add up: every table row whose threshold the distance exceeds
                    // adds its penalty. With hypothetical rows (10, 5) and (20, 50), a 25 mm
                    // distance adds 55 and a 15 mm distance adds 5.
                    double dist = DistMmFolha(u, v, e.UEl, e.VEl);
                    foreach (var par in TABELA_DISTANCIA)
                    {
                        if (dist > par.Item1) score += par.Item2;
                    }

                    // The large fixed penalty keeps candidates that hit a tag behind those that
                    // don't in the fallback pass, unless the other terms grow past it.
                    if (batTag) score += 100000;
                    if (foraVista) score += PESO_FORA_VISTA;
                    return score;
                }

                // The best position starts at the tag's current place and the best score starts at
                // int.MaxValue, so the first admissible candidate always wins. The comparison is
                // strict, so on ties the earlier candidate is kept, and the four orthogonal spots
                // come first.
                double bestU = e.UTag, bestV = e.VTag;
                int bestScore = int.MaxValue;
                bool achou = false;

                // First pass: any candidate that hits another tag or leaves the view is discarded
                // outright.
                foreach (var c in cands)
                {
                    double u = c.u, v = c.v;
                    if (ConflitaComAlgumaTag(u, v, tagsPos, ignE)) continue;
                    if (ForaDaVista(u, v)) continue;

                    int sc = ScoreCompleto(u, v, false, false);
                    if (sc < bestScore)
                    {
                        bestScore = sc;
                        bestU = u;
                        bestV = v;
                        achou = true;
                    }
                }

                // Fallback pass: every candidate is scored, with tag collisions and out-of-view
                // positions turned into penalties instead of being rejected.
                if (!achou)
                {
                    foreach (var c in cands)
                    {
                        double u = c.u, v = c.v;
                        bool batTag = ConflitaComAlgumaTag(u, v, tagsPos, ignE);
                        bool foraVista = ForaDaVista(u, v);
                        int sc = ScoreCompleto(u, v, batTag, foraVista);
                        if (sc < bestScore)
                        {
                            bestScore = sc;
                            bestU = u; bestV = v;
                            achou = true;
                        }
                    }
                }

                if (achou)
                {
                    // The distances before and after the move are taken here, while e still holds
                    // its old tag position, because MoverTag overwrites it.
                    double distAntes = DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl);
                    double distAgora = DistMmFolha(bestU, bestV, e.UEl, e.VEl);
                    // MoverTag updates the entry and its tagsPos tuple together, so the conflict
                    // tests for the remaining overlapping tags see this new position.
                    MoverTag(e, bestU, bestV, tagsPos);
                    moveis++;
                    logTags.Add($"{NomeCurto(e),-22} {distAntes,6:F1}mm -> {distAgora,6:F1}mm  (score={bestScore})");
                }
            }

        }
        #endregion

        #region Diagnostico de cascata

        /// <summary>
        /// Returns the entries whose tag is more than DIST_RUIM_MM of sheet away from its element,
        /// farthest first; an empty list when none are.
        /// </summary>
        private List<ElementEntry> IdentificarRuins(List<ElementEntry> entries)
        {
            return entries.Where(e => DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl) > DIST_RUIM_MM)
                          .OrderByDescending(e => DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl))
                          .ToList();
        }

        /// <summary>
        /// Builds 52 candidate centres around the element, in a fixed order. First come four
        /// orthogonal spots, each placing the box edge _offset beyond the element in ±U or ±V. Then
        /// come six rings of eight directions each, at 45° steps. Each ring's radius is larger than
        /// the last by MmP(15.0).
        /// </summary>
        private List<(double u, double v)> GerarCandidatosRadiais(ElementEntry e)
        {
            var cands = new List<(double, double)>();

            cands.Add((e.UEl + _offset + _meiaU, e.VEl));
            cands.Add((e.UEl, e.VEl + _offset + _meiaV));
            cands.Add((e.UEl - _offset - _meiaU, e.VEl));
            cands.Add((e.UEl, e.VEl - _offset - _meiaV));

            // The ring base uses the larger half-size, so even the diagonal spots on the first
            // ring clear the element by at least _offset plus one step.
            double deslocDiag = _offset + Math.Max(_meiaU, _meiaV);
            double passoFt = MmP(15.0);
            for (int passo = 1; passo <= 6; passo++)
            {
                double raio = deslocDiag + passo * passoFt;
                for (int i = 0; i < 8; i++)
                {
                    double ang = i * Math.PI / 4;
                    cands.Add((
                        e.UEl + raio * Math.Cos(ang),
                        e.VEl + raio * Math.Sin(ang)));
                }
            }
            return cands;
        }

        /// <summary>
        /// Euclidean distance in model feet, converted to millimetres by Ft2Mm and divided by
        /// _escala to give a length on the sheet. Example: a 3 ft gap at _escala 50 reads as 3 ×
        /// FT_PARA_MM / 50 mm.
        /// </summary>
        private double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        /// <summary>
        /// Returns the first tag in tagsPos whose box would overlap a box centred at (u, v),
        /// skipping R's own tag; null when nothing blocks.
        /// </summary>
        private ElementEntry IdentificarBloqueador(double u, double v, ElementEntry R,
                                                    List<(double u, double v, ElementEntry e)> tagsPos)
        {
            foreach (var (tu, tv, te) in tagsPos)
            {
                if (te.El.Id.ValorId() == R.El.Id.ValorId()) continue;
                if (Math.Abs(u - tu) < 2 * _meiaU && Math.Abs(v - tv) < 2 * _meiaV)
                    return te;
            }
            return null;
        }

        /// <summary>
        /// Uses the same strict box-overlap test as IdentificarBloqueador, but skips every element
        /// id in the ignorar set and only reports whether any overlap exists.
        /// </summary>
        private bool ConflitaComAlgumaTag(double u, double v, List<(double u, double v, ElementEntry e)> tagsSim, HashSet<long> ignorar)
        {
            foreach (var (tu, tv, te) in tagsSim)
            {
                if (ignorar.Contains(te.El.Id.ValorId())) continue;
                if (Math.Abs(u - tu) < 2 * _meiaU && Math.Abs(v - tv) < 2 * _meiaV)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tuples in the list are values, so the matching slot is replaced whole. Only the first
        /// slot with this element id is updated. Conflitos is reset because the new spot was chosen
        /// for it.
        /// </summary>
        private void MoverTag(ElementEntry e, double u, double v, List<(double u, double v, ElementEntry e)> tagsPos)
        {
            e.UTag = u; e.VTag = v; e.Conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (tagsPos[i].e.El.Id.ValorId() == e.El.Id.ValorId())
                {
                    tagsPos[i] = (u, v, e);
                    break;
                }
            }
        }

        /// <summary>
        /// Name used as a log column. It uses TipoNome, or the type's family name when TipoNome is
        /// empty, and cuts it to 22 characters to fit the -22 padding. Any failure yields "?".
        /// </summary>
        private string NomeCurto(ElementEntry e)
        {
            try
            {
                string nome = e.TipoNome ?? "";
                if (string.IsNullOrEmpty(nome))
                    nome = (_doc.GetElement(e.El.GetTypeId()) as ElementType)?.FamilyName ?? "?";
                return nome.Length > 22 ? nome.Substring(0, 22) : nome;
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Returns how far the direction from (sx, sy) to (cx, cy) is from the nearest axis, in
        /// degrees, from 0 to 45. Example: dx=1, dy=1 gives 45; dx=0, dy=1 gives min(90, 0) = 0.
        /// Coincident points give 0.
        /// </summary>
        private static double DesvioOrtogonalGraus(double sx, double sy, double cx, double cy)
        {
            double dx = Math.Abs(cx - sx);
            double dy = Math.Abs(cy - sy);
            if (dx <= 0 && dy <= 0) return 0;
            double atanGraus = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            return Math.Min(atanGraus, 90.0 - atanGraus);
        }

        /// <summary>
        /// Picks an elbow so the leader runs in two axis-aligned segments: tag → elbow → touch
        /// point. It returns false, leaving the current elbow unchanged, when that elbow already
        /// lines up with both the tag and the touch point within LEADER_SEG_MIN_FT. Otherwise it
        /// returns true with a new elbow.
        /// </summary>
        internal static bool CotoveloOrtogonalUv(
            double uTag, double vTag,
            double uToque, double vToque,
            double uCot, double vCot,
            bool leaderVertical,
            out double uNovo, out double vNovo)
        {
            // Either coordinate matching within tolerance counts, since a horizontal or a vertical
            // first segment are both orthogonal.
            bool combinaLinha =
                Math.Abs(uCot - uTag) < LEADER_SEG_MIN_FT ||
                Math.Abs(vCot - vTag) < LEADER_SEG_MIN_FT;
            bool combinaColuna =
                Math.Abs(uToque - uCot) < LEADER_SEG_MIN_FT ||
                Math.Abs(vToque - vCot) < LEADER_SEG_MIN_FT;
            if (combinaLinha && combinaColuna)
            {
                uNovo = uCot;
                vNovo = vCot;
                return false;
            }
            // For a vertical leader the elbow shares the tag's U and the touch point's V, giving a
            // vertical segment and then a horizontal one. Otherwise it shares the touch point's U
            // and the tag's V, giving a horizontal segment and then a vertical one.
            if (leaderVertical)
            {
                uNovo = uTag;
                vNovo = vToque;
            }
            else
            {
                uNovo = uToque;
                vNovo = vTag;
            }
            return true;
        }

        private static double Ft2Mm(double ft) => ft * FT_PARA_MM;

        #endregion

        #region Visual de bump

        /// <summary>
        /// Builds a text summary of the cascade displacement and shows it in an info dialog with
        /// the text as expandable details. It lists the starting count of bad tags, the iterations
        /// used, the direct and bump move counts, the tags still too far, and the move log.
        /// </summary>
        private void MostrarRelatorioBump(List<ElementEntry> ruinsInicial, int iterGastas, int maxIter,
                                           int trocasDir, int trocasBump,
                                           List<string> log, List<ElementEntry> entries)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            // The remaining bad tags are recomputed from the current entry positions, not passed
            // in, so the report reflects the final layout.
            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                // The number of tags listed is capped at 10.
                int mostrar = Math.Min(10, ruinsFinal.Count);
                foreach (var e in ruinsFinal.Take(mostrar))
                {
                    double d = DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl);
                    sb.AppendLine($"    {NomeCurto(e),-22} {d,6:F1}mm");
                }
            }
            sb.AppendLine();
            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine($"  {l}");
            }

            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico do deslocamento em cascata: tags longe do elemento e os movimentos feitos.",
                "Relatório de deslocamento de tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso
                {
                    Detalhes = sb.ToString(),
                    RotuloDetalhes = "Mostrar relatório"
                });
        }
        #endregion

        #region FILTRO DE ACESSORIOS E INTERNOS

        /// <summary>
        /// Loads the boundary filter settings, each falling back to the current field value. It
        /// also builds the exception rules for connections and the normalised accessory keyword
        /// list used by AcessorioEhTransicao. This must run before _JulgarAlvoDeConexao for those
        /// settings to take effect.
        /// </summary>
        private void CarregarFlagsDaFronteira()
        {

            INCLUIR_ACESSORIOS = LerBoolCfg("conexao_incluir_acessorios", INCLUIR_ACESSORIOS);

            ACESSORIO_SO_TRANSICAO = LerBoolCfg("conexao_acessorio_so_transicao", ACESSORIO_SO_TRANSICAO);

            PULAR_INTERNO_DE_LOUCA = LerBoolCfg("conexao_pular_interno_de_louca", PULAR_INTERNO_DE_LOUCA);
            PULAR_INTERNO_DE_CONEXAO = LerBoolCfg("conexao_pular_interno_de_conexao", PULAR_INTERNO_DE_CONEXAO);
            // The same key just read as a bool is also read raw and handed to the filter factory.
            // A read failure leaves it null.
            string _filtrosConexao = null;
            try { _filtrosConexao = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("conexao_pular_interno_de_conexao", null); }
            catch { _filtrosConexao = null; }
            try
            {
                _excecoesConexao = ExcecoesDoMotor.Carregar(new ExcecoesDoMotor.Cfg
                {
                    Prefixo = "filtro_ignorar_conexao_",
                    ChaveLegado = null,
                    PalavrasFabrica = "",
                    LegadoSoFamilia = false,
                    Rotulo = "conexao",
                    Fabrica = Artemis.FrontEnd.Shared.FiltrosIgnorar.FabricaConexao(_filtrosConexao)
                });
            }
            catch (Exception ex)
            {
                // With no exception rules, _JulgarAlvoDeConexao skips the exception step and
                // EhInternoQueNaoSeTagueia passes null rules, as the logged message warns.
                _excecoesConexao = null;
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [EXCECAO] conexao: falha ao carregar (" + ex.GetType().Name + ": " + ex.Message + ") - a luva aninhada recebe tag nesta vista"); } catch { }
            }

            try
            {
                string palavras = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("conexao_acessorio_palavras", "");
                if (!string.IsNullOrWhiteSpace(palavras)) ACESSORIO_PALAVRAS = palavras;
            }
            catch { }

            var lista = new List<string>();
            // Keywords are split on ';' and normalised, and empty pieces are dropped. If nothing
            // survives, the built-in list is used, so _acessorioPalavras is never empty after this
            // method.
            foreach (var bruto in ACESSORIO_PALAVRAS.Split(';'))
            {
                string p = Normalizar(bruto);
                if (p.Length > 0) lista.Add(p);
            }
            if (lista.Count == 0)
            {
                foreach (var p in "bucha;transicao;transic;reducao;reduc;adaptador;adapt;uniao;luva;nipel;niple;flange".Split(';'))
                    lista.Add(Normalizar(p));
            }
            _acessorioPalavras = lista.ToArray();
        }

        /// <summary>
        /// Trims, lowercases, decomposes to FormD and drops non-spacing marks, so accents are
        /// removed. Example: " Redução" becomes "reducao". Null or whitespace gives "".
        /// </summary>
        private static string Normalizar(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string baixo = s.Trim().ToLowerInvariant();
            string d = baixo.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(d.Length);
            foreach (char c in d)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Climbs SuperComponent links to the outermost family instance and reports how many levels
        /// were climbed. A non-FamilyInstance returns itself with depth 0.
        /// </summary>
        private static Element RaizDaHierarquia(Element el, out int profundidade)
        {
            profundidade = 0;
            var fi = el as FamilyInstance;
            if (fi == null) return el;
            Element raiz = el;
            // The climb is capped at 16 levels; an exception ends it with the last parent reached.
            for (int cintura = 0; cintura < 16; cintura++)
            {
                FamilyInstance pai;
                try { pai = fi.SuperComponent as FamilyInstance; }
                catch { break; }
                if (pai == null) break;
                raiz = pai; fi = pai; profundidade++;
            }
            return raiz;
        }

        /// <summary>
        /// Category id of the element, or 0 when there is no element or category, or when reading
        /// it throws.
        /// </summary>
        private static long CategoriaDe(Element el)
        {
            try { return el?.Category?.Id.ValorId() ?? 0L; } catch { return 0L; }
        }

        private static string NomeTipoDe(Element el)
        {
            try { return EscolhasDoLote.NomeIfc((el as FamilyInstance)?.Symbol?.Name ?? ""); } catch { return ""; }
        }

        /// <summary>
        /// Callback given to the exception rules to fill in the connector angle and the connected
        /// system. Each is guarded on its own, so one failing doesn't skip the other, and an empty
        /// system never overwrites a value already set.
        /// </summary>
        private void _CompletarContextoExcecao(Element el, Artemis.FrontEnd.Shared.ContextoConexao ctx)
        {
            if (el == null || ctx == null) return;
            try { ctx.Angulo = _AnguloEntreConectores(el); } catch { }
            try
            {
                string sis = ObterSistemaConectado(el);
                if (!string.IsNullOrEmpty(sis)) ctx.Sistema = sis;
            }
            catch { }
        }

        /// <summary>
        /// Family name via EscolhasDoLote for family instances, the element's Name otherwise, and
        /// "?" on null or error.
        /// </summary>
        private static string NomeFamiliaDe(Element el)
        {
            try
            {
                var fi = el as FamilyInstance;
                if (fi?.Symbol?.Family != null) return EscolhasDoLote.FamiliaDe(fi.Symbol);
                return el?.Name ?? "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Decides whether a nested or internal part should get no tag. When it returns true,
        /// nomeHost names the host and motivo holds the reason.
        /// </summary>
        private bool EhInternoQueNaoSeTagueia(Element el, out string nomeHost, out string motivo)
        {
            nomeHost = null; motivo = null;
            int prof;
            Element raiz = RaizDaHierarquia(el, out prof);
            // Top-level elements are skipped only when the IFC check marks them as internal to a
            // connection and the ignore filter agrees. The && short-circuit means motivo stays
            // null unless the first check passes.
            if (prof == 0)
            {
                string nomeHostTmp;
                if (Artemis.BackEnd.Detalhamento.TagsDeVinculo.InternoDeConexaoIfc(el, NomeFamiliaDe(el), NomeTipoDe(el), out nomeHostTmp)
                    && Artemis.FrontEnd.Shared.FiltrosIgnorar.PularInternoDeConexao(_excecoesConexao != null ? _excecoesConexao.Excecoes : null, PULAR_INTERNO_DE_CONEXAO, NomeFamiliaDe(el), NomeTipoDe(el), out motivo))
                { nomeHost = nomeHostTmp; return true; }
                return false;
            }
            long catRaiz = CategoriaDe(raiz);
            // A part nested in a plumbing fixture is skipped whenever the flag is on, whatever its
            // own names.
            if (PULAR_INTERNO_DE_LOUCA && catRaiz == (long)BuiltInCategory.OST_PlumbingFixtures)
            { nomeHost = NomeFamiliaDe(raiz); motivo = "peca hidro"; return true; }
            // A part nested in a pipe fitting goes through the ignore filter using its own family
            // and type names, while nomeHost reports the root fitting.
            if (catRaiz == (long)BuiltInCategory.OST_PipeFitting
                && Artemis.FrontEnd.Shared.FiltrosIgnorar.PularInternoDeConexao(_excecoesConexao != null ? _excecoesConexao.Excecoes : null, PULAR_INTERNO_DE_CONEXAO, NomeFamiliaDe(el), NomeTipoDe(el), out motivo))
            { nomeHost = NomeFamiliaDe(raiz); return true; }
            return false;
        }

        /// <summary>
        /// When the transition-only flag is on, an accessory passes only if a keyword appears as a
        /// substring of its normalised family name (andaime) or type name (familia). Example:
        /// "Bucha de Redução" becomes "bucha de reducao", which contains "bucha". Flag off or no
        /// keywords accepts everything.
        /// </summary>
        private bool AcessorioEhTransicao(Element el)
        {
            if (!ACESSORIO_SO_TRANSICAO) return true;
            if (_acessorioPalavras == null || _acessorioPalavras.Length == 0) return true;
            string andaime = Normalizar(NomeFamiliaDe(el));
            string familia = "";
            try
            {
                Element tipo = _doc.GetElement(el.GetTypeId());
                if (tipo != null) familia = Normalizar(tipo.Name);
            }
            catch { }
            foreach (var p in _acessorioPalavras)
            {
                if (andaime.Contains(p) || familia.Contains(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Same judgement as the counter-free variant, but rejections and acceptances are tallied
        /// for LogarFronteira.
        /// </summary>
        private bool AlvoLegitimoDeConexao(Element el)
        {
            return _JulgarAlvoDeConexao(el, true);
        }

        private bool AlvoLegitimoDeConexaoSemContador(Element el)
        {
            return _JulgarAlvoDeConexao(el, false);
        }

        /// <summary>
        /// The checks run in order and the first match decides. An IFC part without a visible pipe
        /// is rejected without being counted. The others are counted only when contar is set:
        /// internal parts, accessories outside the transition keywords, and elements matched by an
        /// exception rule. Sample names stop at FRONT_MAX_AMOSTRAS per list, while counts keep
        /// growing.
        /// </summary>
        private bool _JulgarAlvoDeConexao(Element el, bool contar)
        {
            if (el == null) return false;

            if (Artemis.BackEnd.Detalhamento.TagsDeVinculo.PecaIfcSemTuboVisivel(el, _vista)) return false;

            string hostI, motivoI;
            if (EhInternoQueNaoSeTagueia(el, out hostI, out motivoI))
            {
                if (!contar) return false;
                // Every rejection from EhInternoQueNaoSeTagueia lands in this counter, including
                // parts nested in pipe fittings, not only fixtures.
                _frontRecusadosLouca++;
                if (_frontAmostrasLouca.Count < FRONT_MAX_AMOSTRAS)
                    _frontAmostrasLouca.Add(NomeFamiliaDe(el) + " (em " + hostI + ", " + motivoI + ")");
                return false;
            }
            if (CategoriaDe(el) == (long)BuiltInCategory.OST_PipeAccessory && !AcessorioEhTransicao(el))
            {
                if (!contar) return false;
                _frontRecusadosAcessorio++;
                if (_frontAmostrasAcessorio.Count < FRONT_MAX_AMOSTRAS) _frontAmostrasAcessorio.Add(NomeFamiliaDe(el));
                return false;
            }
            if (_excecoesConexao != null)
            {
                Artemis.FrontEnd.Shared.FiltroIgnorar excecao = null;
                try { excecao = _excecoesConexao.Qual(_doc, el, _CompletarContextoExcecao); }
                catch { excecao = null; }
                if (excecao != null)
                {
                    if (!contar) return false;
                    _frontRecusadosExcecao++;
                    if (_frontAmostrasExcecao.Count < FRONT_MAX_AMOSTRAS)
                        _frontAmostrasExcecao.Add(NomeFamiliaDe(el) + " (" + excecao.Rotulo + ")");
                    return false;
                }
            }
            // Accepted elements are counted only on the counting path, so calls through
            // AlvoLegitimoDeConexaoSemContador leave every tally untouched.
            if (contar) _frontAceitos++;
            return true;
        }

        /// <summary>
        /// Writes the filter tallies to the batch log; any logging error is swallowed so the
        /// command continues.
        /// </summary>
        private void LogarFronteira()
        {
            try
            {
                if (_frontRecusadosExcecao > 0)
                    BatchLog.Log(string.Format(
                        "  [FRONTEIRA] {0} sem tag por EXCECAO da aba (amostra): {1}",
                        _frontRecusadosExcecao, string.Join(" | ", _frontAmostrasExcecao.ToArray())));
                // The exception line is logged before this check, so the short summary still comes
                // after it when some elements were dropped by exception rules.
                if (_frontRecusadosLouca == 0 && _frontRecusadosAcessorio == 0)
                {
                    BatchLog.Log(string.Format(
                        "  [FRONTEIRA] {0} aceita(s), 0 recusada(s) — nenhum aninhado (louca/conexao) e nenhum registro nesta vista.",
                        _frontAceitos));
                    return;
                }
                BatchLog.Log(string.Format(
                    "  [FRONTEIRA] {0} aceita(s) | RECUSADAS: {1} aninhada(s) em louca ou conexao (anel, luva interna, plug) + {2} acessorio(s) fora da transicao (dominio do 05.5)",
                    _frontAceitos, _frontRecusadosLouca, _frontRecusadosAcessorio));
                if (_frontAmostrasLouca.Count > 0)
                    BatchLog.Log("  [FRONTEIRA] aninhadas recusadas (amostra): " + string.Join(" | ", _frontAmostrasLouca.ToArray()));
                if (_frontAmostrasAcessorio.Count > 0)
                    BatchLog.Log("  [FRONTEIRA] acessorios recusados (amostra): " + string.Join(" | ", _frontAmostrasAcessorio.ToArray())
                        + "  <- se algum destes for conexao de verdade, acrescente a palavra em cfg conexao_acessorio_palavras");
            }
            catch { }
        }

        #endregion

        #region FAMILIA DE TAG EM TAMANHO REAL

        /// <summary>
        /// Sets the tag box size from the tag family and updates the half-sizes, vertical step and
        /// spacing used by placement. A memo keyed on the document path and the family's UniqueId
        /// and VersionGuid is tried first. Otherwise the family's bounding box is measured,
        /// possibly enlarged by MaiorTamanhoComCondicoesConexao, and memoised.
        /// </summary>
        private void MedirDimensoesDaFamiliaDeTag()
        {
            _tagMedidaDaFamilia = false;
            // Returning here happens before the try, so the finally warning is not logged when
            // measuring is switched off.
            if (!MEDIR_FAMILIA_TAG) return;

            string usado = null;
            try
            {

                // The default tag symbol is preferred; failing that, the first cached symbol is
                // used.
                var sym = _tagSymbolPadrao
                    ?? ((_cacheSyms != null && _cacheSyms.Count > 0)
                        ? _cacheSyms.Values.FirstOrDefault()
                        : null);
                var fam = sym?.Family;
                if (fam == null) { usado = "nenhum FamilySymbol de tag carregado"; return; }

                string chaveMemo = null;
                try { chaveMemo = "conexao-familia|" + _doc.PathName + "|" + fam.UniqueId + "|" + fam.VersionGuid.ToString(); }
                catch { chaveMemo = null; }

                object guardado;
                // A cached value is only used if it is a two-element array of width and height.
                if (MedidasDoLote.TentarObj(chaveMemo, out guardado))
                {

                    var par = guardado as double[];
                    if (par != null && par.Length == 2)
                    {
                        _tagLargMm = par[0];
                        _tagAlturaMm = par[1];
                        _tagMedidaDaFamilia = true;

                        // Half-sizes come from converting the millimetre size with MmP. _vStep
                        // only ever grows, to at least one box height plus _margem, and _espaco is
                        // the gap left between stacked boxes. Example: a 5 mm tall tag raises
                        // _vStep to MmP(5) + _margem if it was smaller.
                        _meiaU = MmP(_tagLargMm) / 2.0;
                        _meiaV = MmP(_tagAlturaMm) / 2.0;
                        _tagLarg = 2.0 * _meiaU;
                        _vStep = Math.Max(_vStep, 2.0 * _meiaV + _margem);
                        _espaco = _vStep - 2.0 * _meiaV;
                        try
                        {
                            BatchLog.Log(string.Format(
                                "  [TAG] familia \"{0}\" {1:F1} x {2:F1} mm de folha (reaproveitada do lote, D-449 rev10)",
                                fam.Name, _tagLargMm, _tagAlturaMm));
                        }
                        catch { }
                        return;
                    }
                }

                var bb = GetBbFamilia(fam);
                if (bb == null) { usado = "EditFamily/BB falhou em \"" + fam.Name + "\""; return; }

                // The differences between the box's third and first items and its fourth and
                // second items give width and height. A size at or below RETA_TOL_MM in either
                // direction is treated as a failed measurement.
                double largMediaFt = bb.Value.Item3 - bb.Value.Item1;
                double altMediaFt = bb.Value.Item4 - bb.Value.Item2;
                if (largMediaFt <= RETA_TOL_MM || altMediaFt <= RETA_TOL_MM)
                { usado = "medicao degenerada em \"" + fam.Name + "\""; return; }

                var tam = MaiorTamanhoComCondicoesConexao(fam, largMediaFt, altMediaFt);
                largMediaFt = tam.Item1;
                altMediaFt = tam.Item2;

                _tagLargMm = largMediaFt;
                _tagAlturaMm = altMediaFt;
                _tagMedidaDaFamilia = true;

                // The enlarged size is what gets memoised, so later views of the same family reuse
                // it without measuring again.
                MedidasDoLote.GuardarObj(chaveMemo, new double[] { largMediaFt, altMediaFt });

                _meiaU = MmP(_tagLargMm) / 2.0;
                _meiaV = MmP(_tagAlturaMm) / 2.0;
                _tagLarg = 2.0 * _meiaU;
                _vStep = Math.Max(_vStep, 2.0 * _meiaV + _margem);
                _espaco = _vStep - 2.0 * _meiaV;
                try
                {
                    BatchLog.Log(string.Format(
                        "  [TAG] familia \"{0}\" medida: {1:F1} x {2:F1} mm de folha (antes: {3:F1} x {4:F1} cravados) | centro do desenho a ({5:F2}; {6:F2}) mm da origem da familia (T07: offset que o Revit poe entre a cabeca e a caixa; a insercao mede POR TAG e compensa, ver [SAIDA-CONEXAO])",
                        fam.Name, _tagLargMm, _tagAlturaMm, 15.0, 5.0,
                        (bb.Value.Item1 + bb.Value.Item3) * 0.5, (bb.Value.Item2 + bb.Value.Item4) * 0.5));
                }
                catch { }
            }
            catch (Exception ex)
            {
                usado = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // Runs for every path inside the try that left the flag false, including the early
                // returns and exceptions, and logs the reason held in usado.
                if (!_tagMedidaDaFamilia)
                {
                    try
                    {
                        BatchLog.Log(string.Format(
                            "  [TAG] ⚠️ NAO foi possivel medir a familia de tag ({0}) — usando {1:F1} x {2:F1} mm CRAVADOS. O D da varredura (e portanto a faixa de passo fino e todos os cortes) sai do tamanho errado.",
                            usado ?? "motivo desconhecido", 15.0, 5.0));
                    }
                    catch { }
                }
            }
        }

        #endregion

    }
}
