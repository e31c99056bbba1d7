/*
 * Builds identity keys for Revit views, so that a planned view can be matched to an existing one
 * by its stored marker first and by its name only after that. Chave turns the role, the level or
 * floor, the area, sub, detail, discipline and, for "mae" views, the scale into one
 * length-prefixed string. Casar scans a list for matches, and IndiceVistasCV keeps the same keys
 * in dictionaries; both pass their candidates to DecidirCasamento, so the choice rule lives in one
 * place. PlanejarMaeDaEscala chooses which view carries a given scale, and Descrever turns results
 * into user messages. IdentidadeVistaRevitCV reads views and markers from a Revit document, and
 * ListaSuspensa wires WPF dropdown and text-box behaviour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace CriarVistas
{
    public static class IdentidadeVistaCV
    {
        /// <summary>
        /// Key under which the scale is written into a view's Extra text by ExtraComEscala and read
        /// back first by EscalaDaIdentidade.
        /// </summary>
        public const string CHAVE_ESCALA = "cv_esc";

        /// <summary>
        /// EscalaDoNome parses the digits after the last occurrence of this suffix, so "Planta -
        /// Escala 1.50" gives 50. PlanejarMaeDaEscala cuts a name at the first occurrence before
        /// appending a new scale.
        /// </summary>
        public const string SUFIXO_ESCALA = " - Escala 1.";

        /// <summary>
        /// EhMae compares against this case-insensitively after trimming. Chave compares the
        /// lowercased role, so "MAE" also counts.
        /// </summary>
        public const string PAPEL_MAE = "mae";

        /// <summary>
        /// Null becomes empty, and the value is trimmed and upper-cased invariantly, so " terreo "
        /// and "TERREO" give the same key field.
        /// </summary>
        private static string _N(string s)
        {
            return (s ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// "SAN" and "ESG" normalise to the same discipline, so markers written with either produce
        /// one key.
        /// </summary>
        private static string _Disc(string s)
        {
            var x = _N(s);
            return x == "SAN" ? "ESG" : x;
        }

        /// <summary>
        /// A length prefix keeps fields from running together: "AB","C" gives "2:AB1:C" while
        /// "A","BC" gives "1:A2:BC", so different field splits cannot collide. Callers pass only
        /// normalised non-null strings.
        /// </summary>
        private static void _Campo(StringBuilder sb, string v)
        {
            sb.Append(v.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(v);
        }

        internal static bool EhMae(string papel)
        {
            return string.Equals((papel ?? "").Trim(), PAPEL_MAE, StringComparison.OrdinalIgnoreCase);
        }

        public static string Chave(
            string papel,
            string nivelUniqueId,
            string pavimento,
            string area,
            string sub,
            string detalhe,
            string disciplina,
            int escalaMae)
        {
            var p = (papel ?? "").Trim().ToLowerInvariant();
            // An empty role means the view has no identity, and every caller treats "" as "cannot
            // match by marker".
            if (p.Length == 0) return "";
            var nu = (nivelUniqueId ?? "").Trim();
            // The level UniqueId is preferred, and the floor name is used only when it is absent.
            // The "uid:"/"pav:" prefixes keep a UniqueId from ever equalling a floor name.
            nu = nu.Length > 0 ? "uid:" + nu : "pav:" + _N(pavimento);
            var sb = new StringBuilder();
            _Campo(sb, p);
            _Campo(sb, nu);
            _Campo(sb, _N(area));
            _Campo(sb, _N(sub));
            _Campo(sb, _N(detalhe));
            _Campo(sb, _Disc(disciplina));
            // Only mae keys carry the scale, so other roles ignore escalaMae. A mae at 1:50 ends
            // in "2:50", and one with unknown scale (0) ends in "1:0".
            _Campo(sb, p == PAPEL_MAE ? escalaMae.ToString(CultureInfo.InvariantCulture) : "");
            return sb.ToString();
        }

        public static string ChaveDe(VistaExistenteCV v)
        {
            // Unmarked views get no key and can match only by name.
            if (v == null || !v.TemMarca) return "";
            return Chave(
                v.Papel,
                v.NivelUniqueId,
                v.Pavimento,
                v.Area,
                v.Sub,
                v.Detalhe,
                v.Disciplina,
                EscalaDaIdentidade(v.Extra, v.Nome, v.Escala, v.EscalaImposta));
        }

        public static string ChaveDe(AlvoVistaCV a)
        {
            if (a == null) return "";
            return Chave(
                a.Papel,
                a.NivelUniqueId,
                a.Pavimento,
                a.Area,
                a.Sub,
                a.Detalhe,
                a.Disciplina,
                a.Escala);
        }

        /// <summary>
        /// This is the key an existing mae would have if its scale were unknown (0). Such a mae has
        /// no recorded scale, no suffix in its name, and a scale imposed by its template. The key
        /// is returned only for a mae target with a positive scale, so Casar can collect those
        /// views as "desconhecidas".
        /// </summary>
        public static string ChaveMaeEscalaDesconhecida(AlvoVistaCV a)
        {
            if (a == null || !EhMae(a.Papel) || a.Escala <= 0) return "";
            return Chave(
                a.Papel,
                a.NivelUniqueId,
                a.Pavimento,
                a.Area,
                a.Sub,
                a.Detalhe,
                a.Disciplina,
                0);
        }

        public static int EscalaDoNome(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return 0;
            // LastIndexOf means a name holding the suffix twice uses the last one.
            var i = nome.LastIndexOf(SUFIXO_ESCALA, StringComparison.Ordinal);
            if (i < 0) return 0;
            var rest = nome.Substring(i + SUFIXO_ESCALA.Length).Trim();
            int s;
            // NumberStyles.None rejects signs and separators. After the trim, "50" gives 50, while
            // "50a" or "0" gives 0, and 0 means no scale.
            return rest.Length > 0
                && int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out s)
                ? (s > 0 ? s : 0)
                : 0;
        }

        public static int EscalaDaIdentidade(string extra, string nome, int escalaVista)
        {
            return EscalaDaIdentidade(extra, nome, escalaVista, false);
        }

        /// <summary>
        /// The precedence is: recorded value, then name suffix, then live scale. With no recorded
        /// value and name "X - Escala 1.100", a view at 50 gives 100. With name "X" it gives 50, or
        /// 0 if escalaImposta is true.
        /// </summary>
        public static int EscalaDaIdentidade(
            string extra,
            string nome,
            int escalaVista,
            bool escalaImposta)
        {
            int s;
            var gravada = NomeTituloVistaRegra.LerExtra(extra, CHAVE_ESCALA);
            if (!string.IsNullOrEmpty(gravada)
                && int.TryParse(gravada, NumberStyles.None, CultureInfo.InvariantCulture, out s)
                && s > 0)
                return s;
            var pelo = EscalaDoNome(nome);
            if (pelo > 0) return pelo;
            // When a template imposes the scale, the live scale says nothing about the scale the
            // view was made for, so it is reported as unknown.
            if (escalaImposta) return 0;
            return escalaVista > 0 ? escalaVista : 0;
        }

        public static string ExtraComEscala(string extra, int escala)
        {
            // A non-positive scale passes null as the value to ComExtra.
            return NomeTituloVistaRegra.ComExtra(
                extra ?? "",
                CHAVE_ESCALA,
                escala > 0 ? escala.ToString(CultureInfo.InvariantCulture) : null);
        }

        public static bool MesmoNome(string a, string b)
        {
            // Names are compared trimmed and case-insensitively. IndiceVistasCV's name index
            // mirrors this with trimmed keys and OrdinalIgnoreCase.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Casa o alvo contra as vistas do modelo. O nome so entra depois que a identidade falha.
        /// Modelo grande: use <see cref="IndiceVistasCV"/>, que faz a mesma decisao em O(1).</summary>
        public static CasamentoVistaCV Casar(IList<VistaExistenteCV> existentes, AlvoVistaCV alvo)
        {
            if (alvo == null || existentes == null)
                return new CasamentoVistaCV
                {
                    Como = ComoCasouCV.NaoExiste
                };
            var chave = ChaveDe(alvo);
            // chaveMae is computed only when the target has a key; otherwise no view can be
            // "unknown".
            var chaveMae = chave.Length > 0 ? ChaveMaeEscalaDesconhecida(alvo) : "";
            List<VistaExistenteCV> porChave = null;
            List<VistaExistenteCV> desconhecidas = null;
            VistaExistenteCV primeiraComNome = null;
            for (var i = 0; i < existentes.Count; i++)
            {
                var v = existentes[i];
                if (v == null) continue;
                // Only marked views feed the key lists. The name check below runs on every
                // non-null view in list order, so primeiraComNome is the first by position.
                if (v.TemMarca && chave.Length > 0)
                {
                    var ck = ChaveDe(v);
                    if (string.Equals(ck, chave, StringComparison.Ordinal))
                    {
                        if (porChave == null)
                            porChave = new List<VistaExistenteCV>();
                        porChave.Add(v);
                    }
                    else if (chaveMae.Length > 0 && string.Equals(ck, chaveMae, StringComparison.Ordinal))
                    {
                        if (desconhecidas == null)
                            desconhecidas = new List<VistaExistenteCV>();
                        desconhecidas.Add(v);
                    }
                }
                if (primeiraComNome == null && MesmoNome(v.Nome, alvo.Nome))
                    primeiraComNome = v;
            }
            return DecidirCasamento(alvo, chave, porChave, desconhecidas, primeiraComNome);
        }

        /// <summary>O criterio do casamento, num unico lugar. Entre as achadas pelo marcador, a que bate
        /// com o nome ganha; em empate, a mais antiga (id menor). As com escala gravada ganham da mae do
        /// alvo ainda sem escala, que so casa sozinha entre as desconhecidas.</summary>
        internal static CasamentoVistaCV DecidirCasamento(
            AlvoVistaCV alvo,
            string chave,
            IList<VistaExistenteCV> porChave,
            IList<VistaExistenteCV> desconhecidas,
            VistaExistenteCV primeiraComNome)
        {
            var r = new CasamentoVistaCV { Como = ComoCasouCV.NaoExiste };
            if (chave.Length > 0 && porChave != null && porChave.Count > 0)
            {
                VistaExistenteCV best = null;
                var bestNome = false;
                for (var i = 0; i < porChave.Count; i++)
                {
                    var v = porChave[i];
                    var nm = MesmoNome(v.Nome, alvo.Nome);
                    // A name match wins, and otherwise the lower Id wins. Example: candidates 10
                    // and 7 (names differ) and 12 (same name) give 12; without 12 they give 7.
                    if (best == null || (nm && !bestNome) || (nm == bestNome && v.Id < best.Id))
                    {
                        best = v;
                        bestNome = nm;
                    }
                }
                r.Como = ComoCasouCV.PeloMarcador;
                r.Id = best.Id;
                r.NomeAtual = best.Nome;
                r.NomeDifere = !bestNome;
                return r;
            }
            // Exactly one unknown-scale mae is accepted. Two or more are ambiguous, and the match
            // falls through to the name.
            if (chave.Length > 0 && desconhecidas != null && desconhecidas.Count == 1)
            {
                var v = desconhecidas[0];
                r.Como = ComoCasouCV.PeloMarcador;
                r.Id = v.Id;
                r.NomeAtual = v.Nome;
                r.NomeDifere = !MesmoNome(v.Nome, alvo.Nome);
                // Marks that the scale was assumed, not read, which Descrever reports.
                r.EscalaPresumida = true;
                return r;
            }
            if (primeiraComNome != null)
            {
                r.Id = primeiraComNome.Id;
                r.NomeAtual = primeiraComNome.Nome;
                // A marked view with the target's name, when the target has a key, was not chosen
                // by key, so it belongs to another identity: NomeOcupado. Unmarked views, or
                // targets without a key, match as legacy names.
                r.Como = primeiraComNome.TemMarca && chave.Length > 0
                    ? ComoCasouCV.NomeOcupado
                    : ComoCasouCV.PeloNomeLegado;
            }
            // With no match, Como stays NaoExiste and the other fields keep their defaults.
            return r;
        }

        /// <summary>Decide qual vista serve de mae da escala: a propria vista, outra mae com a mesma
        /// identidade, a que ja tem o nome alvo, ou uma nova com esse nome.</summary>
        public static PlanoMaeEscalaCV PlanejarMaeDaEscala(
            IList<VistaExistenteCV> existentes,
            long idAtual,
            int escala)
        {
            var p = new PlanoMaeEscalaCV { Como = ComoCasouCV.NaoExiste };
            VistaExistenteCV atual = null;
            if (existentes != null)
            {
                for (var i = 0; i < existentes.Count; i++)
                {
                    if (existentes[i] != null && existentes[i].Id == idAtual)
                    {
                        atual = existentes[i];
                        break;
                    }
                }
            }
            // If the current view is not in the list, the plan stays NaoExiste with no name and no
            // id.
            if (atual == null) return p;
            var basico = atual.Nome ?? "";
            // Cuts at the first suffix, so "Planta A - Escala 1.50" with escala 100 becomes
            // "Planta A - Escala 1.100". The test quebra > 0 keeps a name that starts with the
            // suffix whole.
            var quebra = basico.IndexOf(SUFIXO_ESCALA, StringComparison.Ordinal);
            if (quebra > 0)
                basico = basico.Substring(0, quebra);
            p.NomeAlvo = basico + SUFIXO_ESCALA + escala.ToString(CultureInfo.InvariantCulture);
            var mae = atual.TemMarca && EhMae(atual.Papel);
            // The current view already fits if its name equals the target name exactly (ordinal,
            // case-sensitive, unlike MesmoNome), or if it is a mae whose identity scale equals the
            // requested one.
            if (string.Equals(atual.Nome, p.NomeAlvo, StringComparison.Ordinal)
                || (mae
                    && EscalaDaIdentidade(atual.Extra, atual.Nome, atual.Escala, atual.EscalaImposta)
                        == escala))
            {
                p.UsarId = atual.Id;
                p.Como = mae ? ComoCasouCV.PeloMarcador : ComoCasouCV.PeloNomeLegado;
                return p;
            }
            if (mae)
            {
                // The key another mae with the same identity would have at the requested scale.
                // existentes is non-null here because atual was found in it.
                var ck = Chave(
                    atual.Papel,
                    atual.NivelUniqueId,
                    atual.Pavimento,
                    atual.Area,
                    atual.Sub,
                    atual.Detalhe,
                    atual.Disciplina,
                    escala);
                VistaExistenteCV best = null;
                var bestNome = false;
                for (var i = 0; i < existentes.Count; i++)
                {
                    var v = existentes[i];
                    if (v == null || !v.TemMarca || v.Id == atual.Id) continue;
                    if (!string.Equals(ChaveDe(v), ck, StringComparison.Ordinal)) continue;
                    var nm = string.Equals(v.Nome, p.NomeAlvo, StringComparison.Ordinal);
                    // Same choice rule as DecidirCasamento, except that the name must equal
                    // NomeAlvo exactly; ties go to the lower Id.
                    if (best == null || (nm && !bestNome) || (nm == bestNome && v.Id < best.Id))
                    {
                        best = v;
                        bestNome = nm;
                    }
                }
                if (best != null)
                {
                    p.UsarId = best.Id;
                    p.Como = ComoCasouCV.PeloMarcador;
                    return p;
                }
            }
            // The first view by position holding the target name decides. If it is marked and the
            // current view is a mae, it belongs to another identity and is only reported.
            // Otherwise it is reused.
            for (var i = 0; i < existentes.Count; i++)
            {
                var v = existentes[i];
                if (v == null || !string.Equals(v.Nome, p.NomeAlvo, StringComparison.Ordinal)) continue;
                if (v.TemMarca && mae)
                {
                    p.OcupadoPor = v.Id;
                    p.Como = ComoCasouCV.NomeOcupado;
                    return p;
                }
                p.UsarId = v.Id;
                p.Como = ComoCasouCV.PeloNomeLegado;
                return p;
            }
            // Nothing to reuse, so the plan is to create a view with the target name; UsarId keeps
            // its default.
            p.CriarComNome = p.NomeAlvo;
            return p;
        }

        /// <summary>Igual a Descrever(c, nomeAlvo), mas quando o marcador achou descreve pelo que o padrao
        /// de nome de hoje decidiu.</summary>
        public static string Descrever(CasamentoVistaCV c, string nomeAlvo, PlanoPadraoNomeCV p)
        {
            // Any result other than a marker match, or a name pattern that took no action, uses
            // the two-argument message.
            if (c == null || p == null || c.Como != ComoCasouCV.PeloMarcador
                || p.Nome == AcaoNomePadraoCV.Sem)
                return Descrever(c, nomeAlvo);
            var sufpad = "Vista ja existe: \"" + nomeAlvo + "\"";
            // Actions not listed here leave only the base text.
            switch (p.Nome)
            {
                case AcaoNomePadraoCV.Renomear:
                    sufpad += " (renomeada de \"" + c.NomeAtual + "\": o padrao de nome mudou)";
                    break;
                case AcaoNomePadraoCV.MantidoAMao:
                    sufpad += " (hoje se chama \"" + c.NomeAtual
                        + "\": nome editado a mao, mantido; achada pelo marcador)";
                    break;
                case AcaoNomePadraoCV.Legado:
                    sufpad += " (hoje se chama \"" + c.NomeAtual
                        + "\": vista sem o nome gerado gravado - renomeada a mao ou o padrao de nome"
                        + " mudou; mantida, achada pelo marcador)";
                    break;
                case AcaoNomePadraoCV.NomeOcupado:
                    sufpad += " (hoje se chama \"" + c.NomeAtual
                        + "\": o nome novo ja e de outra vista - mantida)";
                    break;
                case AcaoNomePadraoCV.NomeInvalido:
                    sufpad += " (hoje se chama \"" + c.NomeAtual
                        + "\": o padrao de hoje gera um nome que o Revit nao aceita - mantida)";
                    break;
            }
            return sufpad + (c.EscalaPresumida
                    ? " (mae sem escala gravada, com a escala imposta pelo modelo de vista: a unica"
                        + " desta area e disciplina)"
                    : "")
                + " — ignorada.";
        }

        public static string Descrever(CasamentoVistaCV c, string nomeAlvo)
        {
            if (c == null) return "";
            // NaoExiste and any unlisted result yield an empty message.
            switch (c.Como)
            {
                case ComoCasouCV.PeloMarcador:
                    var m = "Vista ja existe: \"" + nomeAlvo + "\"";
                    if (c.NomeDifere)
                        m += " (hoje se chama \"" + c.NomeAtual
                            + "\": renomeada a mao ou o padrao de nome mudou; achada pelo marcador)";
                    if (c.EscalaPresumida)
                        m += " (mae sem escala gravada, com a escala imposta pelo modelo de vista:"
                            + " a unica desta area e disciplina)";
                    return m + " — ignorada.";
                case ComoCasouCV.PeloNomeLegado:
                    return "Vista ja existe: \"" + nomeAlvo + "\" — ignorada.";
                case ComoCasouCV.NomeOcupado:
                    // Gives the other view's id so the user can find and rename it.
                    return "Nome em uso: \"" + nomeAlvo + "\" ja e o nome de outra vista do RaltaTix (id "
                        + c.Id + ") — nada criado; renomeie uma das duas e prossiga de novo.";
                default:
                    return "";
            }
        }
    }

    /// <summary>Indice das vistas do modelo com a mesma decisao de IdentidadeVistaCV.Casar, sem percorrer
    /// a lista inteira a cada alvo.</summary>
    public sealed class IndiceVistasCV
    {
        /// <summary>
        /// _vistas and _chaves are parallel by position. Entries are only appended or replaced,
        /// never removed, so positions stored in the dictionaries stay valid.
        /// </summary>
        private readonly List<VistaExistenteCV> _vistas = new List<VistaExistenteCV>();

        private readonly List<string> _chaves = new List<string>();

        /// <summary>
        /// Holds the first position per Id. A duplicate Id in the constructor input is appended,
        /// but Registrar later updates only the first.
        /// </summary>
        private readonly Dictionary<long, int> _posPorId = new Dictionary<long, int>();

        /// <summary>
        /// Key to sorted positions, compared ordinally like Casar.
        /// </summary>
        private readonly Dictionary<string, List<int>> _porChave =
            new Dictionary<string, List<int>>(StringComparer.Ordinal);

        /// <summary>
        /// Trimmed name to sorted positions, compared case-insensitively. The lowest position comes
        /// first, which matches Casar's first view in list order.
        /// </summary>
        private readonly Dictionary<string, List<int>> _porNome =
            new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        public IndiceVistasCV()
        {
        }

        public IndiceVistasCV(IEnumerable<VistaExistenteCV> vistas)
        {
            if (vistas == null) return;
            foreach (var v in vistas)
                if (v != null) _Acrescentar(v);
        }

        public int Total
        {
            get { return _vistas.Count; }
        }

        public IList<VistaExistenteCV> Vistas
        {
            // A read-only wrapper over the live list, so later Registrar calls show through.
            get { return _vistas.AsReadOnly(); }
        }

        /// <summary>MesmoNome compara com Trim: o indice por nome tambem.</summary>
        private static string _NomeChave(VistaExistenteCV v)
        {
            return (v.Nome ?? "").Trim();
        }

        /// <summary>
        /// Keeps each list ascending and without duplicates. Example: [2,5] with pos 4 makes
        /// BinarySearch return ~1, so 4 is inserted at index 1, giving [2,4,5].
        /// </summary>
        private static void _Por(Dictionary<string, List<int>> d, string k, int pos)
        {
            List<int> l;
            if (!d.TryGetValue(k, out l))
            {
                l = new List<int>(1);
                d[k] = l;
            }
            var i = l.BinarySearch(pos);
            if (i < 0) l.Insert(~i, pos);
        }

        private static void _Tirar(Dictionary<string, List<int>> d, string k, int pos)
        {
            List<int> l;
            if (!d.TryGetValue(k, out l)) return;
            var i = l.BinarySearch(pos);
            if (i >= 0) l.RemoveAt(i);
            // Empty lists are dropped, so a failed TryGetValue always means "no view".
            if (l.Count == 0) d.Remove(k);
        }

        private void _Indexar(int pos)
        {
            var v = _vistas[pos];
            var k = _chaves[pos];
            // Views without a key go only into the name index.
            if (k.Length > 0) _Por(_porChave, k, pos);
            _Por(_porNome, _NomeChave(v), pos);
        }

        private void _Acrescentar(VistaExistenteCV v)
        {
            var pos = _vistas.Count;
            _vistas.Add(v);
            _chaves.Add(IdentidadeVistaCV.ChaveDe(v));
            if (!_posPorId.ContainsKey(v.Id)) _posPorId[v.Id] = pos;
            _Indexar(pos);
        }

        /// <summary>Entra (ou troca) uma vista: a criada conta nos casamentos seguintes, e um Id ja
        /// indexado troca a vista sem virar duas.</summary>
        public void Registrar(VistaExistenteCV v)
        {
            if (v == null) return;
            int pos;
            // The old key and name entries are removed before the overwrite. Otherwise that
            // position would still be listed under the old key or name while holding the new view.
            if (_posPorId.TryGetValue(v.Id, out pos))
            {
                if (_chaves[pos].Length > 0) _Tirar(_porChave, _chaves[pos], pos);
                _Tirar(_porNome, _NomeChave(_vistas[pos]), pos);
                _vistas[pos] = v;
                _chaves[pos] = IdentidadeVistaCV.ChaveDe(v);
                _Indexar(pos);
                return;
            }
            _Acrescentar(v);
        }

        /// <summary>
        /// Returns the views in position order, or null when the key is empty or absent, as
        /// DecidirCasamento expects.
        /// </summary>
        private List<VistaExistenteCV> _Vistas(string chave)
        {
            List<int> l;
            if (chave.Length == 0 || !_porChave.TryGetValue(chave, out l)) return null;
            var r = new List<VistaExistenteCV>(l.Count);
            for (var i = 0; i < l.Count; i++) r.Add(_vistas[l[i]]);
            return r;
        }

        /// <summary>Diz se o nome ja e de uma vista com outro Id.</summary>
        public bool NomeEmUsoPorOutra(string nome, long idProprio)
        {
            List<int> l;
            if (!_porNome.TryGetValue((nome ?? "").Trim(), out l)) return false;
            for (var i = 0; i < l.Count; i++)
                if (_vistas[l[i]].Id != idProprio) return true;
            return false;
        }

        /// <summary>Mesma decisao de IdentidadeVistaCV.Casar, na ordem de posicao da lista.</summary>
        public CasamentoVistaCV Casar(AlvoVistaCV alvo)
        {
            if (alvo == null)
                return new CasamentoVistaCV { Como = ComoCasouCV.NaoExiste };
            var chave = IdentidadeVistaCV.ChaveDe(alvo);
            var porChave = chave.Length > 0 ? _Vistas(chave) : null;
            var chaveMae = chave.Length > 0 ? IdentidadeVistaCV.ChaveMaeEscalaDesconhecida(alvo) : "";
            // chaveMae is "" for non-mae targets, and then _Vistas returns null.
            var desconhecidas = chave.Length > 0 ? _Vistas(chaveMae) : null;
            VistaExistenteCV primeiraComNome = null;
            List<int> l;
            if (_porNome.TryGetValue((alvo.Nome ?? "").Trim(), out l) && l.Count > 0)
                primeiraComNome = _vistas[l[0]];
            return IdentidadeVistaCV.DecidirCasamento(alvo, chave, porChave, desconhecidas, primeiraComNome);
        }
    }

    /// <summary>Ponte entre as vistas do Revit e as classes de identidade.</summary>
    public static class IdentidadeVistaRevitCV
    {
        /// <summary>Vistas do documento (so plantas, se pedido), sem os modelos de vista, cada uma com o
        /// marcador lido de uma vez para o documento todo.</summary>
        public static List<VistaExistenteCV> LerDocumento(Document doc, bool soPlantas)
        {
            var r = new List<VistaExistenteCV>();
            if (doc == null) return r;
            // Markers are read in one call for the whole document instead of per view.
            IDictionary<long, MarcaVistaRaltaTix> marcadas = null;
            try
            {
                marcadas = MarcadorVistaRaltaTix.LerTodas(doc);
            }
            catch (Exception ex)
            {
                // A failure to read markers is logged, and reading continues with every view
                // unmarked. A failure to log is swallowed.
                try
                {
                    DiagVistas.Erro("IdentidadeVistaRevitCV.LerDocumento/marcas", ex);
                }
                catch
                {
                }
            }
            // Without soPlantas every View subclass is collected; with it, only ViewPlan.
            var views = new FilteredElementCollector(doc).OfClass(
                soPlantas ? typeof(ViewPlan) : typeof(View));
            foreach (var e in views)
            {
                var v = e as View;
                if (v == null) continue;
                // A view that throws while being read is skipped without a message.
                try
                {
                    if (v.IsTemplate) continue;
                    var id = ElementIdCompat.ValorId(v.Id);
                    MarcaVistaRaltaTix m = null;
                    // The dictionary is keyed by the same long id that becomes
                    // VistaExistenteCV.Id.
                    if (marcadas != null) marcadas.TryGetValue(id, out m);
                    r.Add(DaVista(v, m));
                }
                catch
                {
                }
            }
            return r;
        }

        public static VistaExistenteCV DaVista(View v, MarcaVistaRaltaTix m)
        {
            var r = new VistaExistenteCV { Id = ElementIdCompat.ValorId(v.Id), Nome = v.Name ?? "" };
            // Unmarked views carry only Id and Name, so ChaveDe gives them no key.
            if (m == null) return r;
            r.TemMarca = true;
            r.Papel = m.Papel ?? "";
            r.NivelUniqueId = m.NivelUniqueId ?? "";
            r.Pavimento = m.Pavimento ?? "";
            r.Area = m.Area ?? "";
            r.Sub = m.Sub ?? "";
            r.Detalhe = m.Detalhe ?? "";
            r.Disciplina = m.Disciplina ?? "";
            r.Extra = m.Extra ?? "";
            // Only a mae reads scale and template state, because only its key uses a scale.
            if (IdentidadeVistaCV.EhMae(r.Papel))
            {
                try
                {
                    r.Escala = v.Scale;
                }
                catch
                {
                    r.Escala = 0;
                }
                // EscalaDaIdentidade ignores the live scale when this is true.
                r.EscalaImposta = ModeloMandaNaEscala(v);
            }
            return r;
        }

        /// <summary>O Revit nao guarda "escala imposta pelo modelo de vista": o fato e deduzido. A vista
        /// tem de ter um modelo que exista, e esse modelo tem de controlar um dos parametros de escala.</summary>
        public static bool ModeloMandaNaEscala(View v)
        {
            try
            {
                var tplId = v.ViewTemplateId;
                if (tplId == null || tplId == ElementId.InvalidElementId) return false;
                var tpl = v.Document.GetElement(tplId) as View;
                if (tpl == null) return false;

                // A template parameter is controlled when the template lists it and it is not in
                // the non-controlled set.
                var naoCont = new HashSet<long>();
                foreach (var id in tpl.GetNonControlledTemplateParameterIds()) naoCont.Add(ElementIdCompat.ValorId(id));
                var tplIds = new HashSet<long>();
                foreach (var id in tpl.GetTemplateParameterIds()) tplIds.Add(ElementIdCompat.ValorId(id));

                var bips = new List<BuiltInParameter>
                {
                    BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC,
                    BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL,
                    BuiltInParameter.VIEW_SCALE
                };
                foreach (var bip in bips)
                {
                    // Built-in parameters are identified by their enum value as an ElementId
                    // value, so the int cast matches the ids collected above.
                    var bipId = (int)bip;
                    if (tplIds.Contains(bipId) && !naoCont.Contains(bipId)) return true;
                }
                return false;
            }
            catch
            {
                // Any API failure counts as "not imposed".
                return false;
            }
        }
    }

    /// <summary>Liga um ToggleButton a um Popup como lista suspensa: o clique que fecha o popup nao o
    /// reabre na hora, e o cursor vira mao sobre o botao e o conteudo.</summary>
    internal static class ListaSuspensa
    {
        internal static void Ligar(
            System.Windows.Controls.Primitives.ToggleButton botao,
            System.Windows.Controls.Primitives.Popup popup)
        {
            if (botao == null || popup == null) return;
            botao.Cursor = System.Windows.Input.Cursors.Hand;
            // Captured by the handlers below and shared between them.
            var fechadoEm = DateTime.MinValue;
            botao.Checked += (s, e) =>
            {
                // A click on the button that closes the popup fires Closed first, which records
                // the time. The same click then checks the button, and within 250 ms that check is
                // undone so the popup does not reopen at once.
                if ((DateTime.UtcNow - fechadoEm).TotalMilliseconds < 250)
                {
                    botao.IsChecked = false;
                    return;
                }
                popup.IsOpen = true;
            };
            botao.Unchecked += (s, e) => popup.IsOpen = false;
            popup.Closed += (s, e) =>
            {
                botao.IsChecked = false;
                fechadoEm = DateTime.UtcNow;
            };
            popup.Opened += (s, e) =>
            {
                try
                {
                    // The topmost FrameworkElement above the popup content, so the cursor covers
                    // the whole popup surface.
                    var raiz = _RaizVisual(popup.Child);
                    if (raiz == null) return;
                    raiz.Cursor = System.Windows.Input.Cursors.Arrow;
                    raiz.PreviewMouseMove += (s3, e3) =>
                    {
                        var pc = _SobreElemento(botao, e3) || _SobreElemento(popup.Child as System.Windows.FrameworkElement, e3)
                            ? System.Windows.Input.Cursors.Hand
                            : System.Windows.Input.Cursors.Arrow;
                        // The cursor is set only when it changes.
                        if (!ReferenceEquals(raiz.Cursor, pc)) raiz.Cursor = pc;
                    };
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Walks up the visual parents and returns the highest FrameworkElement found, or null.
        /// </summary>
        private static System.Windows.FrameworkElement _RaizVisual(System.Windows.DependencyObject d)
        {
            System.Windows.FrameworkElement r = null;
            while (d != null)
            {
                var fe = d as System.Windows.FrameworkElement;
                if (fe != null) r = fe;
                var pai = System.Windows.Media.VisualTreeHelper.GetParent(d);
                if (pai == null) break;
                d = pai;
            }
            return r;
        }

        private static bool _SobreElemento(System.Windows.FrameworkElement fe, System.Windows.Input.MouseEventArgs e)
        {
            if (fe == null || !fe.IsVisible) return false;
            var p = e.GetPosition(fe);
            // The position is in the element's own coordinates, so the element's bounds are
            // 0..ActualWidth by 0..ActualHeight.
            return p.X >= 0 && p.Y >= 0 && p.X <= fe.ActualWidth && p.Y <= fe.ActualHeight;
        }

        internal static void SelecionarTudoAoFocar(
            System.Windows.Controls.TextBox tb)
        {
            if (tb == null) return;
            tb.GotKeyboardFocus += (s, e) => tb.SelectAll();
            // The first click on an unfocused box is handled here, so the caret the click would
            // place does not undo SelectAll.
            tb.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (tb.IsKeyboardFocusWithin) return;
                e.Handled = true;
                tb.Focus();
                tb.SelectAll();
            };
        }
    }
}
