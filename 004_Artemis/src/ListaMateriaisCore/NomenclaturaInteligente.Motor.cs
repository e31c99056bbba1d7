using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Only the text memos use ConcurrentDictionary. The element-level memos, the retrato ring and
    /// the layout table are plain Dictionaries and static arrays shared by every caller of this
    /// class.
    /// </summary>
    public static class NomenclaturaInteligente
    {
        // ---------------------------------------------------------
        // Memoria da geracao: uma lista reordena varias vezes o
        // mesmo conjunto de pecas, e cada reordenacao chamava o
        // Resolver de novo. A memoria so vale enquanto a geracao
        // esta ligada para o mesmo contexto (ctx).
        // ---------------------------------------------------------
        private static bool _memoGeracaoLigada = false;
        /// <summary>
        /// Resolver and the collectors compare the caller's context against this by reference. A
        /// different ContextoProjeto instance, even one with the same content, bypasses every
        /// generation memo.
        /// </summary>
        private static ContextoProjeto _memoGeracaoCtx = null;
        // Telemetria da resolucao, ligada por bandeira. Mede o tempo
        // dentro do Resolver com contadores de tick.
        public static bool MedirResolver = false;
        /// <summary>
        /// These accumulate Stopwatch ticks on every Resolver and _ResolverCru call, whatever
        /// MedirResolver says. TempoResolver divides them by Stopwatch.Frequency to report seconds.
        /// </summary>
        private static long _tResChave, _tResInst, _tResTipo, _tResResto;
        /// <summary>
        /// _nResCru counts memo misses that ran _ResolverCru, and _nResMemo counts hits that were
        /// served a copy from _memoResolver.
        /// </summary>
        private static int _nResCru, _nResMemo;
        // Tempo e volume POR PARAMETRO candidato (fonte do candidato),
        // acumulados so com MedirResolver ligado. Tres contadores por fonte:
        // [0] tempo na leitura (get_Parameter + AsString),
        // [1] tempo na pontuacao do candidato,
        // [2] numero de leituras.
        private static readonly Dictionary<string, long[]> _tPorParam =
            new Dictionary<string, long[]>(StringComparer.Ordinal);
        // Resultado de Resolver por (elemento+tipo), valido so enquanto
        // a geracao esta ligada para aquele mesmo contexto.
        private static readonly Dictionary<string, ResultadoNome> _memoResolver =
            new Dictionary<string, ResultadoNome>(StringComparer.Ordinal);
        // Candidatos colhidos so do TIPO (familia+tipo+params), por
        // chave do ElementType.
        private static readonly Dictionary<string, List<ResultadoNome>> _memoCandTipo =
            new Dictionary<string, List<ResultadoNome>>(StringComparer.Ordinal);
        // Chave por elemento: documento + Id. Arquivos vinculados carregam
        // Ids proprios, por isso o documento entra na chave.
        private static readonly Dictionary<Element, string> _memoChaveEl =
            new Dictionary<Element, string>();
        /// <summary>
        /// Caches the "PathName|Title" string per Document, only while the generation memo is on.
        /// It feeds both element keys and piece-type keys.
        /// </summary>
        private static readonly Dictionary<Document, string> _memoCaminhoTitulo =
            new Dictionary<Document, string>();
        // Chave do tipo da peca (documento+categoria+tipo): pecas do mesmo
        // tipo produzem a mesma chave.
        private static readonly Dictionary<Element, string> _memoChaveTipoPeca =
            new Dictionary<Element, string>();
        // Candidatos lidos da INSTANCIA por tipo de peca: guarda as Definition
        // de texto pontuadas da primeira peca e le as seguintes direto por
        // get_Parameter(Definition).
        private static readonly Dictionary<string, _CandInst> _memoCandInst =
            new Dictionary<string, _CandInst>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a piece-type key from _ChaveTipoDaPeca to the layout of the first element scanned
        /// for that type. Only LigarRetrato clears it, so layouts outlive the generation memos.
        /// </summary>
        private static readonly Dictionary<string, _LayoutRetrato> _layoutsRetrato =
            new Dictionary<string, _LayoutRetrato>(StringComparer.Ordinal);
        // ---- RETRATO: em vez de varrer os parametros da peca a cada
        // consulta, le na primeira vez e guarda em array. Desligado fora
        // da geracao; em qualquer duvida o caminho da API continua igual.
        public static bool RetratoLigado = false;
        // Modo SELETIVO: reaproveita a ESTRUTURA da primeira peca do tipo
        // nas seguintes e busca cada parametro sob demanda pela Definition.
        // Cai para o completo quando o tipo diverge.
        public static bool RetratoSeletivo = false;
        // Pecas montadas pelo seletivo sem varrer os parametros.
        public static int RetratoSeletivos = 0;
        /// <summary>
        /// Counts lazy get_Parameter(Definition) calls made by _P for selective snapshots; each
        /// position is fetched at most once per snapshot.
        /// </summary>
        public static int RetratoBuscasSeletivas = 0;
        // Varreduras completas confirmadas antes de o seletivo valer; a cada
        // REVERIF_SELETIVO pecas o tipo e varrido por completo de novo.
        private const int VERIF_SELETIVO = 3;
        /// <summary>
        /// Pecas starts at 1 and grows by one per piece of the type, so the selective path is
        /// refused whenever Pecas is 200, 400 and so on, and that piece gets a full scan that
        /// confirms the layout again.
        /// </summary>
        private const int REVERIF_SELETIVO = 200;
        /// <summary>
        /// LigarRetrato always resets RetratoTiposInstaveis, but it resets the other layout
        /// counters below only when turning the snapshot on.
        /// </summary>
        public static int RetratoTiposInstaveis = 0;
        public static int RetratoMontados = 0;
        public static int RetratoLayouts = 0;
        public static int RetratoLayoutsProprios = 0;
        public static int RetratoConferenciasFalhas = 0;
        /// <summary>
        /// Four-slot ring of recent elements and their snapshots, matched by reference. Slots are
        /// overwritten in turn, so a fifth distinct element replaces slot 0 even if slot 0 was just
        /// read.
        /// </summary>
        private static Element[] _rcEl = new Element[4];
        private static RetratoPeca[] _rcR = new RetratoPeca[4];
        /// <summary>
        /// Index of the next slot to overwrite. It wraps modulo the ring length.
        /// </summary>
        private static int _rcProx = 0;
        // Retratos que saem do cache vao para esta fila e so sao soltos
        // em RetratoProximaPeca.
        private static List<RetratoPeca> _rcSoltar = new List<RetratoPeca>();
        /// <summary>
        /// Counts snapshots whose Parameter wrappers were disposed by _Soltar, including snapshots
        /// that held no parameters.
        /// </summary>
        public static int RetratoSoltos = 0;

        /// <summary>
        /// Sentinel score: a parameter name or value scoring at or below it is rejected outright,
        /// and scores above it are added together to give the candidate's score.
        /// </summary>
        public const int VETO = -1000;
        /// <summary>
        /// Ceiling on insertions across all text memos, counted in _memoTamanho. Overwrites of an
        /// existing key also count toward it.
        /// </summary>
        private const int MEMO_TETO = 250000;
        /// <summary>
        /// The context whose reference, together with the prefix and mark counts, owns the current
        /// _memoLimpar.
        /// </summary>
        private static ContextoProjeto _memoLimparCtx;
        /// <summary>
        /// Running insertion count for _MemoAdd, updated with Interlocked and reset to 0 by
        /// LimparMemoriasTexto.
        /// </summary>
        private static int _memoTamanho;
        /// <summary>
        /// Number of EditFamily openings since the last LimparCacheFamilias. OlharDentroDaFamilia
        /// stops opening families once this reaches MaxFamiliasAbertas.
        /// </summary>
        private static int _familiasAbertas;
        /// <summary>
        /// Application whose DialogBoxShowing event the suppressor is subscribed to.
        /// DesligarSupressor needs it to unsubscribe.
        /// </summary>
        private static UIApplication _uiapp;
        private static bool _supressorLigado;
        /// <summary>
        /// Set only for the duration of an EditFamily call, so the dialog handler confirms nothing
        /// outside a family opening even while it is subscribed.
        /// </summary>
        private static bool _dentroDeEditFamily;

        /// <summary>
        /// Default set of seven categories (pipes, fittings, accessories, flexible pipes, plumbing
        /// fixtures, mechanical equipment, generic models), exposed internally.
        /// </summary>
        internal static readonly BuiltInCategory[] CATS_PADRAO = _Cats();

        /// <summary>
        /// Matches a bare or braced/parenthesized 8-4-4-4-12 hexadecimal GUID. _PontuarValorCru
        /// vetoes any value that matches.
        /// </summary>
        private static readonly Regex RX_GUID = new Regex("^[{(]?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}[)}]?$");
        /// <summary>
        /// Matches exactly 22 characters drawn from letters, digits, underscore and dollar, the
        /// shape of a compressed IFC GUID. Values with a space are not vetoed by it.
        /// </summary>
        private static readonly Regex RX_IFCGUID = new Regex("^[0-9A-Za-z_$]{22}$");
        /// <summary>
        /// Matches values made only of digits, dots, commas, dashes, slashes and spaces, such as
        /// "1.250-3/4", which are vetoed as codes.
        /// </summary>
        private static readonly Regex RX_SO_CODIGO = new Regex("^[\\d\\.\\,\\-\\/\\s]+$");
        /// <summary>
        /// Finds a gauge mention such as "25 mm", "DN 100", 2", 1/2" or Ø50 anywhere in a value. A
        /// match adds 10 to the value's score.
        /// </summary>
        private static readonly Regex RX_BITOLA = new Regex("(\\d+\\s*mm|\\bDN\\s*\\d+|\\d+\\s*\"|\\d+/\\d+\\s*\"|\\bØ\\s*\\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex RX_URL = new Regex("^(https?://|www\\.)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each term found inside the normalized value adds 15 to its score, counted up to four
        /// terms. "te " needs a following space to match. PareceCodigo compares against these terms
        /// trimmed, for equality.
        /// </summary>
        private static readonly string[] VOCAB_DOMINIO = new string[]
        {
            "tubo", "joelho", "curva", "juncao", "luva", "bucha", "reducao", "te ", "registro", "valvula",
            "caixa", "ralo", "sifao", "bacia", "lavatorio", "ducha", "chuveiro", "torneira", "adaptador", "cap",
            "plug", "anel", "bomba", "reservatorio", "hidrometro", "flange", "niple", "uniao", "conector", "engate",
            "tanque", "mictorio", "cuba", "grelha", "tampa", "pvc", "cpvc", "ppr", "cobre", "aco",
            "pead", "ferro", "inox", "esgoto", "agua", "pluvial", "gas", "incendio", "soldavel", "roscavel",
            "eletroduto", "conduite", "eletrocalha", "bandeja", "perfilado", "luminaria", "lampada", "tomada", "interruptor", "quadro",
            "disjuntor", "cabo", "fio", "condutor", "dps", "haste", "aterramento", "spda", "captor", "abracadeira",
            "condulete", "espelho", "modulo"
        };
        /// <summary>
        /// Whole-value matches after Normalizar: a value equal to one of these is vetoed, while
        /// "n/a test" would not be.
        /// </summary>
        private static readonly string[] VALOR_INUTIL = new string[]
        {
            "nao contem", "n/a", "na", "none", "nenhum", "padrao", "standard", "default", "generic", "generico",
            "novo", "new", "sem nome", "?", "0", "00", "-", "--", "xxx", "teste", "test", "erro", "error", "erro!"
        };
        /// <summary>
        /// Substring matches after Normalizar: any value containing one of these phrases is vetoed,
        /// so "Tubo a definir" is rejected too.
        /// </summary>
        private static readonly string[] PLACEHOLDER = new string[]
        {
            "inexistente", "sem descricao", "a definir", "nao informado", "nao aplicavel", "indefinido", "preencher",
            "sem informacao", "descricao do material", "insira a descricao", "nao listar", "naolistar", "nao utilizar",
            "naoutilizar", "nao usar", "nao quantificar", "naoquantificar"
        };
        /// <summary>
        /// Exact normalized tokens recognised as materials. They keep a prefix like "PVC_" from
        /// being stripped as a code in Limpar and TirarSiglaEmSegmentos.
        /// </summary>
        private static readonly string[] MATERIAIS = new string[]
        {
            "pvc", "cpvc", "ppr", "pex", "pead", "fofo", "ferro", "cobre", "inox", "aco", "latao", "bronze",
            "galv", "pp", "pe", "abs", "concreto", "gres", "ceramica", "vidro"
        };
        /// <summary>
        /// Normalized names of system-family containers such as pipe types or duct types. When the
        /// family name is one of these, only the type name is used as a candidate or fallback.
        /// </summary>
        private static readonly string[] FAMILIA_CONTAINER = new string[]
        {
            "tipos de tubo", "tipos de tubos", "pipe type", "pipe types", "tipos de tubulacao", "tipos de sistema de tubulacao",
            "piping system", "piping systems", "tipos de duto", "tipos de dutos", "duct type", "duct types",
            "tipos de sistema de dutos", "duct system", "duct systems", "tipos de tubo flexivel", "tipos de tubos flexiveis",
            "flex pipe type", "flex pipe types", "tipos de duto flexivel", "flex duct type", "flex duct types",
            "tipos de eletroduto", "tipos de eletrodutos", "conduit type", "conduit types", "tipos de bandeja de cabos",
            "cable tray type", "cable tray types"
        };
        /// <summary>
        /// Pairs of (millimetres, inch spellings), loaded once from the shared gauge table at type
        /// initialisation. NomeJaTemBitola, PolegadaParaMm and NormalizarBitolasParaChave all use
        /// them.
        /// </summary>
        private static readonly (int, string[])[] BITOLA_EQUIV = _BitolasDoCore();
        /// <summary>
        /// Group 1 captures an inch size such as "1", "3/4", "1.1/2" or "1 1/2" when it is followed
        /// by two apostrophes, a straight or curly quote, or the word "pol".
        /// </summary>
        private static readonly Regex RX_POLEGADA = new Regex("(\\d+(?:[\\. ]1/\\d)?|\\d/\\d)\\s*(?:''|\"|”|\\bpol\\b)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Memo for Normalizar. It is keyed ordinally on the raw input, so inputs that differ only
        /// in case or spacing get separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _memoNormalizar =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Memo for PontuarNomeParametro keyed on the raw parameter name. Null names bypass it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _memoNomeParam =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Memo for PontuarValor keyed on the value after cleaning, as _AddCandidato passes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _memoValor =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Guards replacing _memoLimpar and its owner fields. Readers first check without the lock
        /// and then confirm inside it.
        /// </summary>
        private static readonly object _memoLimparTrava = new object();
        /// <summary>
        /// -1 cannot equal a real list count, so the first Limpar call with any context always
        /// creates a fresh memo.
        /// </summary>
        private static int _memoLimparPre = -1;
        private static int _memoLimparMarcas = -1;
        /// <summary>
        /// Limpar's memo. It is swapped for a new dictionary rather than cleared, so a caller
        /// already holding the old reference keeps using it harmlessly.
        /// </summary>
        private static ConcurrentDictionary<string, string> _memoLimpar =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by document title and family Id. It also stores the empty content of skipped,
        /// non-editable or capped families, so they are not attempted again until
        /// LimparCacheFamilias.
        /// </summary>
        private static readonly Dictionary<string, ConteudoFamilia> _cacheFamilia =
            new Dictionary<string, ConteudoFamilia>();
        /// <summary>
        /// Public and mutable. Raising it during a run lets OlharDentroDaFamilia open more families
        /// without clearing the cache.
        /// </summary>
        public static int MaxFamiliasAbertas = 40;
        /// <summary>
        /// Log of each family actually sent to EditFamily, in the order opened, as "key | family
        /// name".
        /// </summary>
        public static readonly List<string> FamiliasAbertasOrdem = new List<string>();

        /// <summary>
        /// Per piece type, the Definitions of the string instance parameters whose names were not
        /// vetoed on the first piece, with their source labels and name scores in parallel lists
        /// indexed together.
        /// </summary>
        private sealed class _CandInst
        {
            /// <summary>
            /// Turns false if a qualifying parameter has no Definition or reading one throws. From
            /// then on pieces of that type are scanned in full by _ColherParametros.
            /// </summary>
            public bool Valido = true;
            public readonly List<Definition> Defs = new List<Definition>();
            public readonly List<string> Fontes = new List<string>();
            public readonly List<int> Notas = new List<int>();
        }

        /// <summary>
        /// Snapshot of one element's parameters. Ps is parallel to Lay.Nomes, so position i is the
        /// parameter whose name is Lay.Nomes[i].
        /// </summary>
        public sealed class RetratoPeca
        {
            // No modo seletivo (Preguicoso) Ps e preenchido sob demanda;
            // Buscado marca as posicoes ja lidas.
            internal Parameter[] Ps;
            /// <summary>
            /// Layout shared with every snapshot of the same piece type, or a private layout when
            /// this element's parameter list diverged from its type's.
            /// </summary>
            internal _LayoutRetrato Lay;
            /// <summary>
            /// Element the selective mode reads from on demand through the stored Definitions.
            /// </summary>
            internal Element El;
            internal bool Preguicoso;
            internal bool[] Buscado;
        }

        public static long RetratoParamsVarridos = 0;
        public static long _tRetratoVarrer, _tRetratoLayout;
        public static int RetratoListasRepetidas = 0;

        /// <summary>
        /// Structure of a parameter list for one piece type: per-position name, storage type and
        /// built-in id; tables of names and built-ins that occur only once; and verdict caches that
        /// record, for each queried name or built-in, whether the snapshot's answer matched the API
        /// on the first query. Those verdicts are then trusted for every later piece sharing the
        /// layout.
        /// </summary>
        internal sealed class _LayoutRetrato
        {
            public string[] Nomes;
            public StorageType[] St;
            /// <summary>
            /// Integer BuiltInParameter for each position, or -1 when the Definition is not
            /// internal.
            /// </summary>
            public int[] Bip;
            /// <summary>
            /// Names that appear exactly once, matched ordinally. Counting is case-insensitive, so
            /// "Diam" and "diam" together go to Repetidos and neither lands here.
            /// </summary>
            public Dictionary<string, int> Unico;
            public HashSet<string> Repetidos;
            /// <summary>
            /// Built-in ids that appear exactly once, mapped to their position. BipRapido only
            /// serves from the snapshot through this table.
            /// </summary>
            public Dictionary<int, int> BipUnico;
            /// <summary>
            /// Verdicts for LookupRapido per queried name: true means the snapshot and
            /// LookupParameter agreed on first use.
            /// </summary>
            public Dictionary<string, bool> NomeOk;
            /// <summary>
            /// Verdicts for BipRapido per built-in id. A built-in absent from both the snapshot and
            /// the API is stored as false.
            /// </summary>
            public Dictionary<int, bool> BipOk;
            /// <summary>
            /// Verdicts for GetParametersRapido per name. When a verdict is false, ListaPos may
            /// hold positions to replay the API list from the snapshot.
            /// </summary>
            public Dictionary<string, bool> ListaOk;
            // Posicoes do retrato que reproduzem a lista da API quando a
            // conferencia por nome falhou.
            public Dictionary<string, int[]> ListaPos;
            /// <summary>
            /// Filled once by _ColherDoRetrato: VETO for non-string positions, and int.MinValue
            /// where scoring the name threw.
            /// </summary>
            public int[] Nota;   // pontuacao do nome de cada parametro
            public string Chave;
            public Definition[] Defs;   // definicoes dos nomes, para o seletivo
            /// <summary>
            /// True only after _PrepararSeletivo confirmed that every Definition reads back the
            /// same parameter on the reference element. The selective path requires it.
            /// </summary>
            public bool DefsOk;
            // Seletivo: pecas do tipo cuja varredura completa confirmou
            // todos os nomes do layout.
            public int Varridas;
            // Sticky: uma divergencia estrutural derruba o seletivo deste
            // tipo para o completo permanentemente.
            public bool Instavel;
            /// <summary>
            /// Pieces counted against this layout: set to 1 at creation and incremented on every
            /// matching full scan or selective build. It drives the REVERIF_SELETIVO modulo test.
            /// </summary>
            public int Pecas;
            // Marca os elos consultados (usado no relatorio de layouts).
            public bool[] Usada;
        }

        /// <summary>
        /// What OlharDentroDaFamilia found inside a family: the best-scoring text value of the
        /// current type and the distinct names of nested families.
        /// </summary>
        public class ConteudoFamilia
        {
            public string DescricaoInterna;
            public List<string> Aninhadas = new List<string>();
        }

        static BuiltInCategory[] _Cats()
        {
            // Built through a method so the array is ready when CATS_PADRAO is initialised.
            return new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_GenericModel,
            }.ToArray();
        }

        // Resolve a peca aninhada; nome fraco recebe o nome do pai entre parenteses.
        public static ResultadoNome ResolverAninhada(Element el, ElementType tipo, Element pai, ElementType tipoPai, ContextoProjeto ctx = null)
        {
            // The own name is always resolved first, and a null here is passed through without
            // consulting the parent.
            ResultadoNome proprio = Resolver(el, tipo, ctx, null);
            if (proprio == null) return null;
            if (pai == null) return proprio;
            // A strong own name is kept as is. For example "Joelho 90 PVC" (13 characters) scoring
            // 100 returns untouched, while "Luva" with any score goes on to consult the parent.
            if (proprio.Score >= 90 && proprio.Nome.Length >= 12) return proprio;
            ResultadoNome doPai = Resolver(pai, tipoPai, ctx, null);
            if (doPai == null || string.IsNullOrWhiteSpace(doPai.Nome)) return proprio;
            // Appends the parent's name in parentheses, dropping words already present in the own
            // name after Normalizar (the parentheses count as part of the words). An empty own
            // name yields just "(parent)". Changing proprio leaves the memoized entry alone,
            // because Resolver stores and returns separate copies.
            proprio.Nome = CombinarSemRepetir(proprio.Nome, "(" + doPai.Nome + ")");
            proprio.Fonte = proprio.Fonte + " + pai";
            return proprio;
        }

        public static string TempoResolver()
        {
            // Ticks divided by this frequency give seconds in the report below.
            double f = Stopwatch.Frequency;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string texto = string.Format(inv,
                "resolver: chave {0:0.0} inst {1:0.0} tipo {2:0.0} resto {3:0.0} | cru {4} memo {5} | retrato: pecas {6} layouts {7} proprios {8} conferencias falhas {9} soltos {10}",
                _tResChave / f, _tResInst / f, _tResTipo / f, _tResResto / f, _nResCru, _nResMemo,
                RetratoMontados, RetratoLayouts, RetratoLayoutsProprios, RetratoConferenciasFalhas, RetratoSoltos);
            texto += string.Format(inv,
                " | varredura: {0} params em {1:0.00}s, layout {2:0.00}s, listas repetidas pelo retrato {3}",
                RetratoParamsVarridos, _tRetratoVarrer / f, _tRetratoLayout / f, RetratoListasRepetidas);
            // Lists the ten parameter sources with the highest combined read and scoring time as
            // "source read/score count". The list is empty unless MedirResolver was on while
            // collecting.
            return texto + " | por parametro (ler/candidato s, n): " + string.Join("; ",
                _tPorParam.OrderByDescending(kv => kv.Value[0] + kv.Value[1]).Take(10)
                    .Select(kv => string.Format(inv, "{0} {1:0.00}/{2:0.00} {3}",
                        kv.Key, kv.Value[0] / f, kv.Value[1] / f, kv.Value[2])));
        }

        /// <summary>
        /// Resets only the resolver timers, the hit and miss counts and the per-parameter table.
        /// LigarRetrato resets the retrato counters.
        /// </summary>
        public static void ZerarTempoResolver()
        {
            _tResResto = 0;
            _tResTipo = 0;
            _tResInst = 0;
            _tResChave = 0;
            _nResCru = _nResMemo = 0;
            _tPorParam.Clear();
        }

        /// <summary>
        /// Clears every element-level memo before binding the new context, so nothing from an
        /// earlier generation or another context is reused. Text memos and retrato layouts are left
        /// as they are.
        /// </summary>
        public static void LigarMemoGeracao(ContextoProjeto ctx)
        {
            ZerarTempoResolver();
            _memoResolver.Clear();
            _memoCandTipo.Clear();
            _memoCandInst.Clear();
            _memoChaveEl.Clear();
            _memoChaveTipoPeca.Clear();
            _memoCaminhoTitulo.Clear();
            _memoGeracaoCtx = ctx;
            _memoGeracaoLigada = true;
        }

        /// <summary>
        /// Clears the same memos as LigarMemoGeracao and unbinds the context, so Resolver goes
        /// straight to _ResolverCru afterwards.
        /// </summary>
        public static void DesligarMemoGeracao()
        {
            _memoGeracaoLigada = false;
            _memoGeracaoCtx = null;
            _memoResolver.Clear();
            _memoCandTipo.Clear();
            _memoCandInst.Clear();
            _memoChaveEl.Clear();
            _memoChaveTipoPeca.Clear();
            _memoCaminhoTitulo.Clear();
        }

        /// <summary>
        /// Returns a new result with its own Alternativas list. Stored memo entries stay unchanged
        /// when callers later rewrite Nome, Fonte or Alternativas, as ResolverAninhada and
        /// _ResolverCru do.
        /// </summary>
        static ResultadoNome _Copia(ResultadoNome r)
        {
            if (r == null) return null;
            return new ResultadoNome
            {
                Nome = r.Nome,
                Bruto = r.Bruto,
                Fonte = r.Fonte,
                Score = r.Score,
                Alternativas = r.Alternativas != null ? new List<string>(r.Alternativas) : null
            };
        }

        /// <summary>
        /// Builds "PathName|Title|Id", so the same Id in a linked file yields a different key. For
        /// example an unsaved document titled "Hidraulica" and Id 12345 give "|Hidraulica|12345".
        /// </summary>
        static string _ChaveElemento(Element e)
        {
            string chave;
            if (_memoGeracaoLigada && e != null && _memoChaveEl.TryGetValue(e, out chave)) return chave;
            // A null element or any API exception lands in the catch and yields null, which makes
            // Resolver fall back to an unmemoized resolution.
            try { chave = _CaminhoTitulo(e.Document) + "|" + ElementIdCompat.ValorId(e.Id).ToString(); }
            catch { return null; }
            // The memo is keyed by the Element object as the dictionary compares it, and is
            // written only while the generation memo is on.
            if (_memoGeracaoLigada) _memoChaveEl[e] = chave;
            return chave;
        }

        static string _CaminhoTitulo(Document d)
        {
            string chave;
            if (_memoGeracaoLigada && _memoCaminhoTitulo.TryGetValue(d, out chave)) return chave;
            // Has no try of its own: every caller runs it inside a try block.
            chave = d.PathName + "|" + d.Title;
            if (_memoGeracaoLigada) _memoCaminhoTitulo[d] = chave;
            return chave;
        }

        public static ResultadoNome Resolver(Element el, ElementType tipo, ContextoProjeto ctx = null, string paramForcado = null)
        {
            // Memoization applies only when the generation memo is on, the element exists, no
            // forced parameter was given, and the caller passes the very context bound by
            // LigarMemoGeracao. Anything else resolves fresh every time.
            if (!_memoGeracaoLigada || el == null || !string.IsNullOrWhiteSpace(paramForcado)
                || ctx == null || !ReferenceEquals(ctx, _memoGeracaoCtx))
                return _ResolverCru(el, tipo, ctx, paramForcado);
            long t0 = Stopwatch.GetTimestamp();
            string chave = _ChaveElemento(el);
            if (chave == null) return _ResolverCru(el, tipo, ctx, paramForcado);
            // The key pairs element and type, for example "|Doc|12345|t|Doc|678", or ends in "|t-"
            // without a type. If the type's key cannot be built, only "|t" is appended.
            chave = chave + "|t" + (tipo != null ? _ChaveElemento(tipo) : "-");
            _tResChave += Stopwatch.GetTimestamp() - t0;
            ResultadoNome guardado;
            if (_memoResolver.TryGetValue(chave, out guardado))
            {
                _nResMemo++;
                // A hit returns a copy, so the caller may change it freely.
                return _Copia(guardado);
            }
            _nResCru++;
            ResultadoNome r = _ResolverCru(el, tipo, ctx, paramForcado);
            // A copy is stored and the original returned, so the memo and the caller never share
            // an object.
            _memoResolver[chave] = _Copia(r);
            return r;
        }

        /// <summary>
        /// Adds, in this order, the type's own text parameters tagged "tipo", the family name with
        /// base 25 (left out for container families), the type name with base 20, and the cleaned
        /// family+type join with base 15. Each gets PontuarValor added. Example: family "Joelho
        /// PVC" and type "Joelho 90" join as "Joelho PVC 90".
        /// </summary>
        static void _CandidatosDoTipo(ElementType tipo, ContextoProjeto ctx, List<ResultadoNome> saida)
        {
            _ColherParametros(tipo, "tipo", ctx, saida);
            string fam = tipo.FamilyName;
            string nomeTipo = ((Element)tipo).Name;
            bool container = EhFamiliaContainer(fam);
            if (!container) _AddCandidato(saida, fam, "familia", 25, ctx, false);
            _AddCandidato(saida, nomeTipo, "tipo", 20, ctx, false);
            // For container families the join is just the cleaned type name, since the family name
            // carries no product meaning.
            string junto = container ? Limpar(nomeTipo, ctx) : CombinarSemRepetir(Limpar(fam, ctx), Limpar(nomeTipo, ctx));
            _AddCandidato(saida, junto, "familia+tipo", 15, ctx, true);
        }

        static ResultadoNome _ResolverCru(Element el, ElementType tipo, ContextoProjeto ctx = null, string paramForcado = null)
        {
            // Score int.MinValue marks a null element. An element with no usable candidates gets
            // Score 0 and Fonte "vazio" instead.
            var vazio = new ResultadoNome { Nome = "", Score = int.MinValue };
            if (el == null) return vazio;
            // A fresh context means the generation memos cannot apply to this call (they compare
            // by reference), and Limpar starts a new memo for it.
            ctx = ctx ?? new ContextoProjeto();
            if (!string.IsNullOrWhiteSpace(paramForcado))
            {
                // Looks the forced name up on the instance first, then on the type. _ValorTexto
                // also accepts non-text parameters through their formatted value string.
                string forcado = _ValorTexto(el.LookupParameter(paramForcado)
                    ?? (tipo != null ? ((Element)tipo).LookupParameter(paramForcado) : null));
                // A found forced value wins with score 9999. An empty or missing one falls through
                // to normal scoring.
                if (!string.IsNullOrWhiteSpace(forcado))
                    return new ResultadoNome { Nome = Limpar(forcado, ctx), Bruto = forcado, Fonte = "forcado:" + paramForcado, Score = 9999 };
            }
            var cand = new List<ResultadoNome>();
            long t0 = Stopwatch.GetTimestamp();
            // Instance candidates come from the snapshot or the per-type definitions when
            // possible. When _ColherInstPorTipo declines, every instance parameter is scanned.
            if (!_ColherInstPorTipo(el, ctx, cand)) _ColherParametros(el, "inst", ctx, cand);
            long t1 = Stopwatch.GetTimestamp();
            _tResInst += t1 - t0;
            if (tipo != null)
            {
                string chaveTipo = null;
                // The type-candidate memo is keyed by the type's element key, and only for the
                // context bound by LigarMemoGeracao.
                if (_memoGeracaoLigada && ReferenceEquals(ctx, _memoGeracaoCtx))
                {
                    try
                    {
                        if (tipo.Id != null && tipo.Id != ElementId.InvalidElementId)
                            chaveTipo = _ChaveElemento(tipo);
                    }
                    catch { chaveTipo = null; }
                }
                List<ResultadoNome> memo;
                if (chaveTipo != null && _memoCandTipo.TryGetValue(chaveTipo, out memo))
                {
                    // Copies of the stored type candidates are appended, so changing the winner
                    // below does not alter the memo list.
                    foreach (ResultadoNome c in memo) cand.Add(_Copia(c));
                }
                else
                {
                    // Marks where the type's candidates start in cand, so only those are stored,
                    // not the instance candidates gathered before.
                    int ini = cand.Count;
                    _CandidatosDoTipo(tipo, ctx, cand);
                    if (chaveTipo != null)
                    {
                        var guardar = new List<ResultadoNome>();
                        for (int n = ini; n < cand.Count; n++) guardar.Add(_Copia(cand[n]));
                        _memoCandTipo[chaveTipo] = guardar;
                    }
                }
            }
            long t2 = Stopwatch.GetTimestamp();
            _tResTipo += t2 - t1;
            // No candidates at all returns Score 0 with Fonte "vazio".
            if (cand.Count == 0) return new ResultadoNome { Nome = "", Fonte = "vazio", Score = 0 };
            try
            {
                // OrderByDescending is stable. On equal scores instance candidates beat type
                // candidates, and parameter candidates beat family and type names, because they
                // were added first.
                List<ResultadoNome> ord = cand.OrderByDescending(c => c.Score).ToList();
                ResultadoNome melhor = ord[0];
                // Nome curto contido no nome da familia: a familia e mais descritiva.
                if (tipo != null && melhor.Nome.Length <= 14 && !melhor.Nome.Contains(",") && !EhFamiliaContainer(tipo.FamilyName))
                {
                    // Reached when the winner is 14 characters or fewer, has no comma and the
                    // family is not a container. Example: winner "Registro" (8 characters) and
                    // family "Registro de Gaveta Bruto" (24, longer than 8+3, containing
                    // "registro") makes the family the name, keeping the winner's score and raw
                    // text.
                    string fam = Limpar(tipo.FamilyName, ctx);
                    if (fam.Length > melhor.Nome.Length + 3 && Normalizar(fam).Contains(Normalizar(melhor.Nome)))
                        melhor = new ResultadoNome { Nome = fam, Bruto = melhor.Bruto, Fonte = melhor.Fonte + " + familia (generico)", Score = melhor.Score };
                }
                // Nome com cara de codigo de modelo: agrega sistema e fabricante.
                if (tipo != null && Regex.IsMatch(melhor.Nome ?? "", "^[A-Za-z]{1,5}[\\- ]?\\d{1,4}[A-Za-z]?$"))
                {
                    try
                    {
                        // Triggered by names shaped like "RG-150" or "AB 12C" (1-5 letters,
                        // optional dash or space, 1-4 digits, optional letter). The instance is
                        // searched before the type, and the first string value of 3-40 characters
                        // wins for each of the manufacturer and the system type.
                        string fabricante = null;
                        string sistema = null;
                        foreach (Element w in new Element[] { el, tipo })
                        {
                            if (w == null) continue;
                            foreach (Parameter y in w.Parameters)
                            {
                                try
                                {
                                    if (y.StorageType != StorageType.String || !y.HasValue) continue;
                                    string np = Normalizar(y.Definition != null ? y.Definition.Name : "");
                                    string v = (y.AsString() ?? "").Trim();
                                    if (v.Length < 3 || v.Length > 40) continue;
                                    if (fabricante == null
                                        && (np.Contains("fabricante") || np.Contains("manufacturer") || np == "marca")
                                        && !Regex.IsMatch(v, "^\\d+$"))
                                        fabricante = v;
                                    // The system type must be 4-24 letters or spaces, and trailing
                                    // s/S are trimmed, so "Esgotos" becomes "Esgoto" before being
                                    // placed in front of the code.
                                    if (sistema == null && np.Contains("tipo de sistema") && Regex.IsMatch(v, "^[A-Za-zÀ-ú ]{4,24}$"))
                                        sistema = v.TrimEnd('s', 'S');
                                }
                                catch { }
                            }
                        }
                        string t = melhor.Nome;
                        if (!string.IsNullOrWhiteSpace(sistema)) t = sistema + " " + t;
                        // The manufacturer is appended after " - " unless the name already
                        // contains it ignoring case. Example: "Esgoto RG-150 - Marca".
                        if (!string.IsNullOrWhiteSpace(fabricante) && t.IndexOf(fabricante, StringComparison.OrdinalIgnoreCase) < 0)
                            t = t + " - " + fabricante;
                        if (t != melhor.Nome)
                            melhor = new ResultadoNome { Nome = t, Bruto = melhor.Bruto, Fonte = melhor.Fonte + " + contexto (codigo de modelo)", Score = melhor.Score };
                    }
                    catch { }
                }
                // Stores up to four runners-up as "Nome  [Fonte Score]" for display. Entries 1 to
                // 4 of the sorted list are used even when the winner was replaced above.
                melhor.Alternativas = ord.Skip(1).Take(4)
                    .Select(c => c.Nome + "  [" + c.Fonte + " " + c.Score.ToString() + "]").ToList();
                return melhor;
            }
            finally
            {
                // Runs on every exit, exceptions included, so the remaining time is always
                // accounted for.
                _tResResto += Stopwatch.GetTimestamp() - t2;
            }
        }

        /// <summary>
        /// Memoized per element without checking the generation flag. The retrato path calls it
        /// whenever snapshots are on, so entries, including null keys, persist until the next Ligar
        /// or Desligar of the generation memo.
        /// </summary>
        static string _ChaveTipoDaPeca(Element el)
        {
            string chave;
            if (_memoChaveTipoPeca.TryGetValue(el, out chave)) return chave;
            chave = _ChaveTipoDaPecaCru(el);
            _memoChaveTipoPeca[el] = chave;
            return chave;
        }

        /// <summary>
        /// Returns true only while the generation memo is on. k can still be null for elements
        /// without a type, which callers must handle.
        /// </summary>
        internal static bool ChaveTipoDaPecaGeracao(Element el, out string k)
        {
            k = null;
            if (!_memoGeracaoLigada || el == null) return false;
            k = _ChaveTipoDaPeca(el);
            return true;
        }

        /// <summary>
        /// Builds "PathName|Title|categoryId|typeId", with category -1 when the element has none or
        /// reading it throws. For example "|Doc|-1|678". Elements without a valid type get null.
        /// </summary>
        static string _ChaveTipoDaPecaCru(Element el)
        {
            try
            {
                ElementId idTipo = el.GetTypeId();
                if (idTipo == null || idTipo == ElementId.InvalidElementId) return null;
                long cat = -1;
                try
                {
                    if (el.Category != null) cat = ElementIdCompat.ValorId(el.Category.Id);
                }
                catch { }
                Document doc = el.Document;
                return _CaminhoTitulo(doc) + "|" + cat.ToString() + "|" + ElementIdCompat.ValorId(idTipo).ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Disposes each non-null Parameter wrapper and nulls its slot, so the snapshot cannot hand
        /// out disposed objects later. A lazy snapshot only holds the positions it fetched.
        /// </summary>
        static void _Soltar(RetratoPeca r)
        {
            if (r == null || r.Ps == null) return;
            for (int i = 0; i < r.Ps.Length; i++)
            {
                try { if (r.Ps[i] != null) ((APIObject)r.Ps[i]).Dispose(); } catch { }
                r.Ps[i] = null;
            }
            RetratoSoltos++;
        }

        /// <summary>
        /// Evicted snapshots are released here, not when evicted. Parameters handed to callers for
        /// the current piece stay usable until the caller signals the next piece.
        /// </summary>
        public static void RetratoProximaPeca()
        {
            if (_rcSoltar.Count == 0) return;
            foreach (RetratoPeca r in _rcSoltar) _Soltar(r);
            _rcSoltar.Clear();
        }

        public static void LigarRetrato(bool ligar)
        {
            LigarRetrato(ligar, false);
        }

        /// <summary>
        /// Whether turning on or off, this drops every layout and disposes every cached and pending
        /// snapshot. Selective mode can only be on while snapshots are on.
        /// </summary>
        public static void LigarRetrato(bool ligar, bool seletivo)
        {
            RetratoLigado = ligar;
            RetratoSeletivo = ligar & seletivo;
            RetratoTiposInstaveis = 0;
            RetratoBuscasSeletivas = 0;
            RetratoSeletivos = 0;
            _layoutsRetrato.Clear();
            foreach (RetratoPeca r in _rcSoltar) _Soltar(r);
            _rcSoltar.Clear();
            for (int i = 0; i < _rcEl.Length; i++)
            {
                _Soltar(_rcR[i]);
                _rcEl[i] = null;
                _rcR[i] = null;
            }
            _rcProx = 0;
            if (ligar)
            {
                RetratoSoltos = 0;
                RetratoConferenciasFalhas = 0;
                RetratoLayoutsProprios = 0;
                RetratoLayouts = 0;
                RetratoMontados = 0;
                _tRetratoLayout = 0;
                _tRetratoVarrer = 0;
                RetratoParamsVarridos = 0;
                RetratoListasRepetidas = 0;
            }
        }

        // Retrato da peca, com cache das ultimas 4 pecas.
        public static RetratoPeca Retrato(Element el)
        {
            // With snapshots off or no element, callers get null and fall back to the API.
            if (!RetratoLigado || el == null) return null;
            for (int k = 0; k < 4; k++)
                if (ReferenceEquals(_rcEl[k], el)) return _rcR[k];

            RetratoPeca r = null;
            // A failed build is cached as null too, so the same element is not rebuilt while it
            // stays in the ring.
            try { r = _MontarRetrato(el); } catch { r = null; }  // shape estranho: sem retrato, fallback
            // The snapshot being overwritten is queued for RetratoProximaPeca instead of being
            // disposed now, because its parameters may still be in use.
            if (_rcR[_rcProx] != null) _rcSoltar.Add(_rcR[_rcProx]);
            _rcEl[_rcProx] = el;
            _rcR[_rcProx] = r;
            _rcProx = (_rcProx + 1) % _rcEl.Length;
            return r;
        }

        /// <summary>
        /// Has three outcomes: a lazy selective snapshot with no API call, a full scan that reuses
        /// the type's layout after a cheap match, or a full scan with a new layout stored for the
        /// type or kept private to this piece.
        /// </summary>
        static RetratoPeca _MontarRetrato(Element el)
        {
            // Seletivo: estrutura reaproveitada do tipo, depois de VERIF_SELETIVO
            // varreduras confirmadas; a cada REVERIF_SELETIVO pecas volta a
            // varredura completa.
            string tipoChaveSel = RetratoSeletivo ? _ChaveTipoDaPeca(el) : null;
            // All conditions must hold: the type has a stable layout whose Definitions were
            // verified, at least VERIF_SELETIVO pieces confirmed it by full scan, and this is not
            // a reverification turn.
            if (tipoChaveSel != null
                && _layoutsRetrato.TryGetValue(tipoChaveSel, out var laySel)
                && laySel != null && !laySel.Instavel && laySel.DefsOk
                && laySel.Varridas >= VERIF_SELETIVO
                && (laySel.Pecas % REVERIF_SELETIVO) != 0)
            {
                laySel.Pecas++;
                RetratoMontados++;
                RetratoSeletivos++;
                // Populacao sob demanda: nenhuma chamada da API por peca,
                // so no parametro de fato consultado.
                int tam = laySel.Nomes.Length;
                // Arrays sized to the layout, all empty. _P fills each position on first access
                // through the stored Definition.
                return new RetratoPeca { Ps = new Parameter[tam], Buscado = new bool[tam], El = el, Preguicoso = true, Lay = laySel };
            }

            // Leitura UMA vez dos parametros da peca.
            long tV0 = Stopwatch.GetTimestamp();
            var pl = new List<Parameter>();
            // el.Parameters is enumerated only once; the order found here defines the positions of
            // Nomes, St and Bip.
            foreach (Parameter x in el.Parameters) pl.Add(x);
            var ps = pl.ToArray();
            long tV1 = Stopwatch.GetTimestamp();
            RetratoParamsVarridos += ps.Length;
            _tRetratoVarrer += tV1 - tV0;
            // Computed even outside selective mode, because layouts are shared per piece type in
            // both modes.
            string tipoChave = _ChaveTipoDaPeca(el);

            _LayoutRetrato lay;
            if (tipoChave != null
                && _layoutsRetrato.TryGetValue(tipoChave, out lay)
                && lay != null)
            {
                // confere barato: tamanho + nome em 3 posicoes
                bool igual = lay.Nomes.Length == ps.Length && _ConfereLayout(lay, ps);
                if (!igual)
                {
                    if (!lay.Instavel)
                    {
                        lay.Instavel = true;
                        RetratoTiposInstaveis++;
                    }
                    // peca do mesmo tipo com ordem/quantidade diferente de
                    // parametros. Layout proprio para ela: mantem layout do
                    // tipo intacto.
                    lay = _NovoLayout(ps);
                    RetratoLayoutsProprios++;
                }
                else
                {
                    lay.Pecas++;
                    if (RetratoSeletivo && !lay.Instavel)
                    {
                        // Varridas conta as pecas cujo layout INTEIRO confirmou
                        // os nomes na varredura completa.
                        bool tudoIgual = _TodosNomesIguais(lay, ps);
                        if (tudoIgual)
                            lay.Varridas++;
                        else
                        {
                            lay.Instavel = true;
                            RetratoTiposInstaveis++;
                        }
                    }
                }
            }
            else
            {
                // The first piece of a type defines the layout. RetratoLayouts counts it even when
                // the type key is null and the layout is not stored.
                lay = _NovoLayout(ps);
                if (tipoChave != null && lay != null)
                {
                    _layoutsRetrato[tipoChave] = lay;
                    lay.Chave = tipoChave;
                    lay.Pecas = 1;
                    // Definitions are captured only for the piece that creates the layout, and
                    // only if selective mode was on at that moment.
                    if (RetratoSeletivo) _PrepararSeletivo(el, lay, ps);
                }
                RetratoLayouts++;
            }
            // _NovoLayout returns null when a parameter could not be read. No snapshot is made and
            // callers use the API.
            if (lay == null) return null;
            RetratoMontados++;
            _tRetratoLayout += Stopwatch.GetTimestamp() - tV1;
            return new RetratoPeca { Ps = ps, Lay = lay };
        }

        // Compara o nome de cada parametro da peca com o layout.
        static bool _TodosNomesIguais(_LayoutRetrato lay, Parameter[] ps)
        {
            try
            {
                // The caller has already checked that the lengths are equal. An unreadable
                // Definition throws, lands in the catch and counts as a mismatch.
                for (int k = 0; k < ps.Length; k++)
                    if (_NomeDe(ps[k]) != lay.Nomes[k]) return false;
                return true;
            }
            catch { return false; }
        }

        // Grava as Definition dos nomes do layout para o seletivo reaproveitar
        // e confere que el.get_Parameter(Definition) devolve o mesmo parametro.
        // Qualquer divergencia mantem o tipo no caminho completo.
        static void _PrepararSeletivo(Element el, _LayoutRetrato lay, Parameter[] ps)
        {
            try
            {
                lay.Defs = new Definition[ps.Length];
                for (int k = 0; k < ps.Length; k++)
                {
                    Definition d = ps[k].Definition;
                    if (d == null) { lay.DefsOk = false; return; }
                    lay.Defs[k] = d;
                    // Reading by Definition must give back the same parameter the scan found.
                    // Otherwise lazy lookups could return a different parameter and selective mode
                    // stays off.
                    Parameter q = el.get_Parameter(d);
                    bool ok = q != null && _MesmoParam(q, ps[k]);
                    // Extra wrappers returned by get_Parameter are disposed at once. The scanned
                    // one stays because the snapshot keeps it.
                    try { if (q != null && !ReferenceEquals(q, ps[k])) ((APIObject)q).Dispose(); } catch { }
                    if (!ok) { lay.DefsOk = false; return; }
                }
                lay.DefsOk = true;
                // The reference piece counts as the first confirmation. With VERIF_SELETIVO 3,
                // pieces 2 and 3 must match in full, and piece 4 is the first built selectively.
                lay.Varridas = 1;   // esta peca e a referencia do layout
            }
            catch { lay.DefsOk = false; }
        }

        internal static Parameter _P(RetratoPeca r, int i)
        {
            // Records that a position was consulted, for RelatorioLayouts. It is flagged on the
            // shared layout, not per piece.
            var u = r.Lay.Usada;
            if (u != null) u[i] = true;
            if (!r.Preguicoso) return r.Ps[i];
            // A lazy position is fetched at most once. A failed fetch is remembered as null, so it
            // is not retried for this snapshot.
            if (!r.Buscado[i])
            {
                r.Buscado[i] = true;
                RetratoBuscasSeletivas++;
                try { r.Ps[i] = r.El.get_Parameter(r.Lay.Defs[i]); }
                catch { r.Ps[i] = null; }
            }
            return r.Ps[i];
        }

        /// <summary>
        /// Estimates what full scanning would have read (layout size × pieces) against positions
        /// ever consulted × pieces. Usada is per layout, so a position consulted once counts for
        /// every piece.
        /// </summary>
        public static string RelatorioLayouts(int max)
        {
            try
            {
                long totPs = 0, totUsados = 0, totPecas = 0;
                var rel = new List<KeyValuePair<int, string>>();
                foreach (var kv in _layoutsRetrato)
                {
                    var lay = kv.Value; if (lay == null) continue;
                    int tam = lay.Nomes.Length, usados = 0;
                    if (lay.Usada != null) foreach (var u in lay.Usada) if (u) usados++;
                    totPs += (long)tam * lay.Pecas;
                    totUsados += (long)usados * lay.Pecas;
                    totPecas += lay.Pecas;
                    string tipo = kv.Key ?? "";
                    int p = tipo.LastIndexOf('|');
                    // Steps back to the second-to-last '|' so the label shows "category|type", for
                    // example "-1|678" from "|Doc|-1|678".
                    p = p > 0 ? tipo.LastIndexOf('|', p - 1) : -1;
                    rel.Add(new KeyValuePair<int, string>(lay.Pecas,
                        string.Format(CultureInfo.InvariantCulture,
                            "{0} pecas | varre {1} | consulta {2} | {3}{4}{5}",
                            lay.Pecas, tam, usados,
                            p >= 0 ? tipo.Substring(p + 1) : tipo,
                            lay.Instavel ? " INSTAVEL" : "",
                            lay.DefsOk ? "" : " sem-defs")));
                }
                var sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "LAYOUTS: {0} tipos | {1} pecas nos tipos | parametros varridos se varresse tudo {2} | consultados {3} ({4:0.0}%) | seletivo: {5} pecas sem varredura, {6} buscas, {7} tipos instaveis",
                    _layoutsRetrato.Count, totPecas, totPs, totUsados, totPs > 0 ? 100.0 * totUsados / totPs : 0.0, RetratoSeletivos, RetratoBuscasSeletivas, RetratoTiposInstaveis);
                // Lists the layouts with the most pieces first, up to max of them.
                foreach (var kv in rel.OrderByDescending(x => x.Key).Take(max)) sb.Append("\r\n    ").Append(kv.Value);
                return sb.ToString();
            }
            catch (Exception e) { return "LAYOUTS erro " + e.Message; }
        }

        static string _NomeDe(Parameter p)
        {
            var d = p.Definition;
            // Parameters without a Definition report "", the same value _NovoLayout stores for
            // them.
            if (d == null) return "";
            return d.Name ?? "";
        }

        // Conferencia barata: nome do primeiro, do meio e do ultimo parametro.
        static bool _ConfereLayout(_LayoutRetrato lay, Parameter[] ps)
        {
            int tam = ps.Length;
            // An empty list trivially matches a layout whose length was already checked equal.
            if (tam == 0) return true;
            try
            {
                if (_NomeDe(ps[0]) != lay.Nomes[0]) return false;
                // For 9 parameters it checks positions 0, 4 and 8. Reordering elsewhere passes
                // here and is only caught by _TodosNomesIguais in selective mode.
                if (_NomeDe(ps[tam / 2]) != lay.Nomes[tam / 2]) return false;
                if (_NomeDe(ps[tam - 1]) != lay.Nomes[tam - 1]) return false;
                return true;
            }
            catch { return false; }
        }

        static _LayoutRetrato _NovoLayout(Parameter[] ps)
        {
            int tam = ps.Length;
            var lay = new _LayoutRetrato
            {
                Nomes = new string[tam],
                St = new StorageType[tam],
                Bip = new int[tam],
                Unico = new Dictionary<string, int>(StringComparer.Ordinal),
                Repetidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                BipUnico = new Dictionary<int, int>(),
                NomeOk = new Dictionary<string, bool>(StringComparer.Ordinal),
                BipOk = new Dictionary<int, bool>(),
                ListaOk = new Dictionary<string, bool>(StringComparer.Ordinal),
                ListaPos = new Dictionary<string, int[]>(StringComparer.Ordinal),
                Usada = new bool[tam],
            };
            // Counts names ignoring case, unlike the ordinal Unico, so names differing only in
            // case are both treated as repeated.
            var cn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var cb = new Dictionary<int, int>();
            for (int i = 0; i < tam; i++)
            {
                try
                {
                    var d = ps[i].Definition;
                    lay.Nomes[i] = d == null ? "" : (d.Name ?? "");
                    var interna = d as InternalDefinition;
                    lay.Bip[i] = interna != null ? (int)interna.BuiltInParameter : -1;
                    lay.St[i] = ps[i].StorageType;
                }
                catch { return null; }  // parametro ilegivel: fallback
                int c;
                cn[lay.Nomes[i]] = (cn.TryGetValue(lay.Nomes[i], out c) ? c : 0) + 1;
                if (lay.Bip[i] != -1)
                    cb[lay.Bip[i]] = (cb.TryGetValue(lay.Bip[i], out c) ? c : 0) + 1;
            }
            for (int i = 0; i < tam; i++)
            {
                // Names appearing once map to their position. Repeated ones are recorded so the
                // lookups refuse to answer from the snapshot and go to the API.
                if (cn[lay.Nomes[i]] == 1) lay.Unico[lay.Nomes[i]] = i;
                else lay.Repetidos.Add(lay.Nomes[i]);
                int nb;
                // Only built-in ids that occur exactly once get a position. Non-internal positions
                // (-1) are never indexed.
                if (lay.Bip[i] != -1 && cb.TryGetValue(lay.Bip[i], out nb) && nb == 1)
                    lay.BipUnico[lay.Bip[i]] = i;
            }
            return lay;
        }

        // Mesmo parametro: mesma referencia, ou mesmo Id, nome e StorageType.
        static bool _MesmoParam(Parameter a, Parameter b)
        {
            try
            {
                if (ReferenceEquals(a, b)) return true;
                // Compares the parameter Ids' integer values, names and storage types. Two
                // different wrappers of the same parameter count as equal.
                return ElementIdCompat.ValorId(a.Id) == ElementIdCompat.ValorId(b.Id)
                    && _NomeDe(a) == _NomeDe(b)
                    && a.StorageType == b.StorageType;
            }
            catch { return false; }
        }

        // Pares (parametro, nome) do retrato da peca; null sem retrato.
        public static IEnumerable<System.Collections.Generic.KeyValuePair<Parameter, string>> ParametrosComNome(Element el)
        {
            var r = Retrato(el);
            if (r == null) return null;
            return _ParesDoRetrato(r);
        }

        static IEnumerable<System.Collections.Generic.KeyValuePair<Parameter, string>> _ParesDoRetrato(RetratoPeca r)
        {
            // Enumerated lazily. Every position visited marks Usada and, on a lazy snapshot,
            // fetches that parameter.
            for (int i = 0; i < r.Ps.Length; i++)
                yield return new System.Collections.Generic.KeyValuePair<Parameter, string>(_P(r, i), r.Lay.Nomes[i]);
        }

        public static string[] NomesDoRetrato(Element el)
        {
            var r = Retrato(el);
            // Callers get the layout's own array, shared by every piece of the type.
            return r == null ? null : r.Lay.Nomes;   // sem copia: o layout nao muda apos a montagem
        }

        // Parametro da posicao i do retrato da peca.
        public static Parameter ParamDoRetrato(Element el, int i)
        {
            var r = Retrato(el);
            return r == null ? null : _P(r, i);
        }

        public static Parameter LookupRapido(Element el, string nome)
        {
            var r = Retrato(el);
            // Without a snapshot or name this is plain LookupParameter, so behaviour matches the
            // API.
            if (r == null || nome == null) return el.LookupParameter(nome);
            var lay = r.Lay;
            bool b;
            if (!lay.NomeOk.TryGetValue(nome, out b))
            {
                var api = el.LookupParameter(nome);
                Parameter sn = null;
                bool rep = lay.Repetidos.Contains(nome);
                int idx;
                if (!rep && lay.Unico.TryGetValue(nome, out idx)) sn = _P(r, idx);
                // Agreement means the name is not repeated and either both sides lack it or both
                // found the same parameter. The API answer is returned on this first query
                // whatever the verdict.
                b = !rep && ((api == null && sn == null) || (api != null && sn != null && _MesmoParam(api, sn)));
                if (!b) RetratoConferenciasFalhas++;
                // The verdict is stored on the layout, so later pieces of the type with the same
                // name skip the API check entirely.
                lay.NomeOk[nome] = b;
                return api;
            }
            if (!b) return el.LookupParameter(nome);
            int k;
            // An agreed verdict for a name absent from the snapshot means the API also had none,
            // so null is returned without asking again.
            if (!lay.Unico.TryGetValue(nome, out k)) return null;
            return _P(r, k);
        }

        public static Parameter BipRapido(Element el, BuiltInParameter bip)
        {
            var r = Retrato(el);
            if (r == null) return el.get_Parameter(bip);
            var lay = r.Lay;
            int chave = (int)bip;
            bool ok;
            if (!lay.BipOk.TryGetValue(chave, out ok))
            {
                var api = el.get_Parameter(bip);
                Parameter sn = null;
                int idx;
                if (lay.BipUnico.TryGetValue(chave, out idx)) sn = _P(r, idx);
                // Agreement requires both sides to find the same parameter. A built-in missing on
                // both is stored as false, so it keeps going to get_Parameter.
                ok = api != null && sn != null && _MesmoParam(api, sn);
                lay.BipOk[chave] = ok;
                return api;
            }
            if (!ok) return el.get_Parameter(bip);
            int k;
            if (!lay.BipUnico.TryGetValue(chave, out k)) return el.get_Parameter(bip);
            return _P(r, k);
        }

        // GetParameters(nome) pelo retrato: a primeira consulta de cada nome
        // confere com a API; depois serve do retrato quando conferiu, ou das
        // posicoes guardadas quando nao. doRetrato indica lista montada pelo
        // retrato (propriedade de quem chamou).
        public static IList<Parameter> GetParametersRapido(Element el, string nome, out bool doRetrato)
        {
            doRetrato = false;
            var r = Retrato(el);
            if (r == null || nome == null) return el.GetParameters(nome);
            var lay = r.Lay;
            bool b;
            if (!lay.ListaOk.TryGetValue(nome, out b))
            {
                var api = el.GetParameters(nome);
                bool rep = lay.Repetidos.Contains(nome);
                int k;
                // Agreement needs a name that is not repeated and either an empty API list with no
                // snapshot entry, or exactly one API result equal to the snapshot's unique
                // position. A name found twice never agrees.
                bool cobre = !rep && lay.Unico.TryGetValue(nome, out k);
                int n = api == null ? 0 : api.Count;
                b = !rep && ((n == 0 && !cobre) || (n == 1 && cobre && _MesmoParam(api[0], _P(r, lay.Unico[nome]))));
                if (!b) RetratoConferenciasFalhas++;
                lay.ListaOk[nome] = b;
                // Guarda as posicoes da lista da API para reproduzi-la
                // sem nova consulta.
                if (!b) lay.ListaPos[nome] = _PosicoesDaApi(api, r);
                return api;
            }
            if (!b)
            {
                int[] pos;
                // Replay also requires the snapshot to cover the whole layout. The replayed list
                // is built from the snapshot but leaves doRetrato false.
                if (lay.ListaPos.TryGetValue(nome, out pos) && pos != null
                    && r.Ps.Length == lay.Nomes.Length)
                {
                    var outra = new List<Parameter>(pos.Length);
                    foreach (int i in pos) outra.Add(_P(r, i));
                    RetratoListasRepetidas++;
                    return outra;
                }
                return el.GetParameters(nome);
            }
            // Only this verified path sets doRetrato, returning a new single-item or empty list.
            doRetrato = true;
            int idx;
            return lay.Unico.TryGetValue(nome, out idx)
                ? new List<Parameter> { _P(r, idx) }
                : new List<Parameter>();
        }

        // Posicao no retrato de cada parametro da lista da API; null se algum
        // nao casar com exatamente um elo ou se dois casarem com o mesmo.
        static int[] _PosicoesDaApi(IList<Parameter> api, RetratoPeca r)
        {
            try
            {
                if (api == null) return null;
                var outra = new int[api.Count];
                var usados = new HashSet<int>();
                for (int i = 0; i < api.Count; i++)
                {
                    int pos = -1;
                    // Every snapshot position is read for each API parameter, which marks all
                    // positions as used and, on a lazy snapshot, fetches them all.
                    for (int k = 0; k < r.Ps.Length; k++)
                    {
                        Parameter sn = _P(r, k);
                        if (sn != null && _MesmoParam(api[i], sn))
                        {
                            // An API parameter matching two positions makes the mapping ambiguous.
                            // Null is returned and the API will be asked again on later queries.
                            if (pos >= 0) return null;
                            pos = k;
                        }
                    }
                    // A position already claimed by an earlier API parameter also invalidates the
                    // mapping.
                    if (pos < 0 || !usados.Add(pos)) return null;
                    outra[i] = pos;
                }
                return outra;
            }
            catch { return null; }
        }

        // Candidatos de texto da instancia lidos pelo retrato; a nota do nome
        // de cada parametro fica guardada no layout.
        static void _ColherDoRetrato(RetratoPeca r, ContextoProjeto ctx, List<ResultadoNome> saida)
        {
            var lay = r.Lay;
            // Name scores are computed once per layout and reused by every piece sharing it.
            if (lay.Nota == null)
            {
                var nota = new int[lay.Nomes.Length];
                for (int i = 0; i < nota.Length; i++)
                {
                    nota[i] = VETO;
                    try
                    {
                        if (lay.St[i] == StorageType.String)
                            nota[i] = PontuarNomeParametro(lay.Nomes[i] ?? "");
                    }
                    catch { nota[i] = int.MinValue; }
                }
                lay.Nota = nota;
            }
            for (int i = 0; i < r.Ps.Length; i++)
            {
                try
                {
                    int n = lay.Nota[i];
                    // Positions vetoed by name are skipped without touching the parameter.
                    // int.MinValue, where scoring threw, is still read and scored again below.
                    if (n != int.MinValue && n <= VETO) continue;
                    Parameter p = _P(r, i);
                    if (p == null || lay.St[i] != StorageType.String) continue;
                    if (!p.HasValue) continue;
                    string valor = p.AsString();
                    if (string.IsNullOrWhiteSpace(valor)) continue;
                    string nomeP = lay.Nomes[i] ?? "";
                    // Scored again through the memoized PontuarNomeParametro, which also settles
                    // the positions that threw during the first pass.
                    int notaNome = PontuarNomeParametro(nomeP);
                    if (notaNome <= VETO) continue;
                    // Uses the same source label as the other collectors, so alternatives and
                    // timings read the same whichever path produced them.
                    _AddCandidato(saida, valor, "param:" + nomeP + " (inst)", notaNome, ctx, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when instance candidates were added here, so the caller skips the full
        /// scan. It returns false when the memo is off, the context differs, the type key is
        /// missing or the type's definitions are invalid.
        /// </summary>
        static bool _ColherInstPorTipo(Element el, ContextoProjeto ctx, List<ResultadoNome> saida)
        {
            if (!_memoGeracaoLigada || el == null || !ReferenceEquals(ctx, _memoGeracaoCtx)) return false;
            if (RetratoLigado)
            {
                // The snapshot path wins when available. The per-type definition path below is
                // used only without a snapshot.
                RetratoPeca r = Retrato(el);
                if (r != null)
                {
                    _ColherDoRetrato(r, ctx, saida);
                    return true;
                }
            }
            string chave = _ChaveTipoDaPeca(el);
            if (chave == null) return false;
            _CandInst ci;
            if (_memoCandInst.TryGetValue(chave, out ci))
            {
                if (!ci.Valido) return false;
                for (int d = 0; d < ci.Defs.Count; d++)
                {
                    long t0 = Stopwatch.GetTimestamp();
                    string valor = null;
                    try
                    {
                        // Later pieces read only the definitions recorded from the first piece. A
                        // text parameter that piece lacked, or whose name was vetoed there, is
                        // never read for others of the type.
                        Parameter p = el.get_Parameter(ci.Defs[d]);
                        if (p != null && p.StorageType == StorageType.String && p.HasValue) valor = p.AsString();
                    }
                    catch { valor = null; }
                    long t1 = Stopwatch.GetTimestamp();
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(valor))
                            _AddCandidato(saida, valor, ci.Fontes[d], ci.Notas[d], ctx, false);
                    }
                    catch { }
                    // Per-source timing is recorded only with MedirResolver on: [0] reading, [1]
                    // scoring and adding, [2] number of reads.
                    if (MedirResolver)
                    {
                        long t2 = Stopwatch.GetTimestamp();
                        long[] acc;
                        if (!_tPorParam.TryGetValue(ci.Fontes[d], out acc))
                            _tPorParam[ci.Fontes[d]] = acc = new long[3];
                        acc[0] += t1 - t0;
                        acc[1] += t2 - t1;
                        acc[2]++;
                    }
                }
                return true;
            }
            ci = new _CandInst();
            // The entry is stored before scanning, so an exception halfway still leaves it marked
            // invalid for later pieces.
            _memoCandInst[chave] = ci;
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    try
                    {
                        if (p == null || p.StorageType != StorageType.String) continue;
                        Definition def = p.Definition;
                        string nomeP = def != null ? def.Name : "";
                        int nota = PontuarNomeParametro(nomeP);
                        if (nota <= VETO) continue;
                        string fonte = "param:" + nomeP + " (inst)";
                        if (def != null)
                        {
                            // Definitions are kept even when this piece's value is empty, so later
                            // pieces with a value in that parameter still get read.
                            ci.Defs.Add(def);
                            ci.Fontes.Add(fonte);
                            ci.Notas.Add(nota);
                        }
                        else ci.Valido = false;
                        if (!p.HasValue) continue;
                        string valor = p.AsString();
                        if (string.IsNullOrWhiteSpace(valor)) continue;
                        _AddCandidato(saida, valor, fonte, nota, ctx, false);
                    }
                    catch { ci.Valido = false; }
                }
            }
            catch { ci.Valido = false; }
            // The first piece's candidates were added during the scan, so this returns true even
            // if the entry was marked invalid.
            return true;
        }

        static void _ColherParametros(Element origem, string tag, ContextoProjeto ctx, List<ResultadoNome> saida)
        {
            try
            {
                foreach (Parameter p in origem.Parameters)
                {
                    try
                    {
                        // Only text parameters with a value count. A failing parameter is skipped
                        // without aborting the rest of the scan.
                        if (p == null || p.StorageType != StorageType.String) continue;
                        if (!p.HasValue) continue;
                        string valor = p.AsString();
                        if (string.IsNullOrWhiteSpace(valor)) continue;
                        string nomeP = p.Definition != null ? p.Definition.Name : "";
                        int nota = PontuarNomeParametro(nomeP);
                        if (nota <= VETO) continue;
                        // The tag ("inst" or "tipo") goes into the source label so alternatives
                        // show where each value came from.
                        _AddCandidato(saida, valor, "param:" + nomeP + " (" + tag + ")", nota, ctx, false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        static void _AddCandidato(List<ResultadoNome> saida, string valor, string fonte, int notaBase, ContextoProjeto ctx, bool jaLimpo = false)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;
            // jaLimpo skips Limpar for text cleaned by the caller. Results shorter than 3
            // characters are dropped.
            string limpo = jaLimpo ? valor.Trim() : Limpar(valor, ctx);
            if (string.IsNullOrWhiteSpace(limpo) || limpo.Length < 3) return;
            int nota = PontuarValor(limpo);
            if (nota <= VETO) return;
            // Score is name base plus value score. Example: parameter "Descricao" (120) with value
            // "Joelho 90 PVC soldavel 25mm", left unchanged by cleaning, earns 20 for length, 45
            // for three domain terms, 10 for the gauge and 10 for spaces: 205.
            saida.Add(new ResultadoNome { Nome = limpo, Bruto = valor.Trim(), Fonte = fonte, Score = notaBase + nota });
        }

        public static int PontuarNomeParametro(string nomeParam)
        {
            // Null cannot be a ConcurrentDictionary key, so it is scored directly and comes out as
            // VETO.
            if (nomeParam == null) return _PontuarNomeParametroCru(nomeParam);
            int nota;
            if (_memoNomeParam.TryGetValue(nomeParam, out nota)) return nota;
            nota = _PontuarNomeParametroCru(nomeParam);
            _MemoAdd(_memoNomeParam, nomeParam, nota);
            return nota;
        }

        static int _PontuarNomeParametroCru(string nomeParam)
        {
            if (string.IsNullOrWhiteSpace(nomeParam)) return VETO;
            string n = nomeParam;
            int p = n.LastIndexOf(':');
            // Only the text after the last colon is scored, so "Dados: Descricao" scores as
            // "descricao" (120). A trailing colon leaves the name whole.
            if (p >= 0 && p < n.Length - 1) n = n.Substring(p + 1);
            n = Normalizar(n);
            foreach (string veto in new string[]
            {
                "guid", "url", "link", "id ", "ifc", "codigo", "code", "cod ", "marcador", "mark",
                "classification", "loss method", "lookup table", "host", "desenvolvedor", "data", "revisao",
                "versao", "workset", "keynote number", "assembly code", "omniclass", "uniclass", "image",
                "imagem", "family name", "type name", "type ifcguid", "coeficiente", "tabela", "aninhada"
            })
            {
                // Substring vetoes: "id " needs a following space, and any name containing "data",
                // "codigo" or "tabela" is rejected even when descriptive.
                if (n.Contains(veto)) return VETO;
            }
            // Names mentioning a system are vetoed too, so the system type never competes as a
            // product name. _ResolverCru reads it separately for model codes.
            if (n.Contains("sistema") || n.Contains("system")) return VETO;
            // Checks go from most to least specific and the first match wins: "Descricao do
            // material" gets 115 because it is not exactly "descricao", "Nome do produto" gets 90,
            // "Comentarios" 20. Names matching nothing get 0.
            if (n == "descricao" || n == "description") return 120;
            if (n.Contains("descricao do material")) return 115;
            if (n.Contains("descricao") || n.Contains("description")) return 100;
            if (n.Contains("nome do produto") || n.Contains("product name")) return 90;
            if (n.Contains("produto") || n.Contains("product")) return 70;
            if (n.Contains("material")) return 60;
            if (n.Contains("modelo") || n.Contains("model")) return 55;
            if (n.Contains("keynote") || n.Contains("nota chave")) return 50;
            if (n.Contains("especificacao") || n.Contains("specification")) return 50;
            if (n.Contains("fabricante") || n.Contains("manufacturer") || n.Contains("marca")) return 30;
            if (n.Contains("linha")) return 25;
            if (n.Contains("comentario") || n.Contains("comments") || n.Contains("observacao")) return 20;
            if (n.Contains("funcao") || n.Contains("function")) return 5;
            return 0;
        }

        public static bool NomeComCaraDeFallbackAntigo(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return false;
            string s = nome.Trim();
            // Flags raw family/type compositions. An underscore after a 1-8 letter head, such as
            // "HID_Joelho", is enough.
            if (Regex.IsMatch(s, "^[A-Za-z]{1,8}_")) return true;
            if (s.IndexOf("- Standard", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (Regex.IsMatch(s, "(?i)\\b(standard|default)\\b")) return true;
            if (Regex.IsMatch(s, "(?i)\\bunmep\\b")) return true;
            if (Regex.IsMatch(s, "(?i)\\bmodelo\\s*$|\\bmodelo\\s+-\\s")) return true;
            if (MarcadorNome.Tem(new string[] { s })) return true;
            // An angle pair such as "45_90", "45-90" or "45 / 90" marks a generic dual-angle
            // family.
            if (Regex.IsMatch(s, "\\b45[\\s_\\-/]+90\\b")) return true;
            int sep = s.IndexOf(" - ", StringComparison.Ordinal);
            // A head before " - " that is a container family, such as "Tipos de Tubo - PVC", marks
            // a raw family - type name.
            if (sep > 0 && EhFamiliaContainer(s.Substring(0, sep))) return true;
            if (Regex.IsMatch(s, "[\\s\\-][A-Za-z]{1,8}_[A-Za-zÀ-ú]")) return true;
            int sep2 = s.IndexOf(" - ", StringComparison.Ordinal);
            if (sep2 > 0)
            {
                string antes = s.Substring(0, sep2).Trim();
                string depois = s.Substring(sep2 + 3).Trim();
                // Repeated halves such as "Joelho - joelho" (equal after Normalizar, head longer
                // than 2) also count.
                if (antes.Length > 2 && Normalizar(antes) == Normalizar(depois)) return true;
            }
            return false;
        }

        public static string TirarBitolaAbsurda(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                // Removes only a trailing " - N mm" with N below 5, such as "Luva - 0,5 mm"
                // becoming "Luva". "Luva - 25 mm" is kept. Up to two non-space characters may
                // follow "mm".
                return Regex.Replace(nome, "\\s*-\\s*(\\d+(?:[.,]\\d+)?)\\s*mm\\S{0,2}\\s*$", m =>
                {
                    double mm;
                    return double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm < 5
                        ? ""
                        : m.Value;
                }).Trim();
            }
            catch { return nome; }
        }

        public static string TirarRepeticaoFamiliaTipo(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            string s = nome.Trim();
            int sep = s.IndexOf(" - ", StringComparison.Ordinal);
            if (sep <= 0) return nome;
            string antes = s.Substring(0, sep).Trim();
            string depois = s.Substring(sep + 3).Trim();
            // "Ralo - ralo" returns "Ralo". When the halves differ, the original string is
            // returned untrimmed.
            if (antes.Length > 2 && Normalizar(antes) == Normalizar(depois)) return antes;
            return nome;
        }

        public static string EmbelezarDiametroNoNome(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                // "50mm - 40mm" becomes "50x40 mm". Zeros at the end of the decimal parts are
                // dropped first, so "25,0 mm - 25 mm" becomes "25 mm".
                return Regex.Replace(nome, "(\\d+)[.,]?(\\d*)\\s*mm\\S{0,2}\\s*-\\s*(\\d+)[.,]?(\\d*)\\s*mm\\S{0,2}", m =>
                {
                    string d1 = m.Groups[1].Value + (m.Groups[2].Value.TrimEnd('0') != "" ? "," + m.Groups[2].Value.TrimEnd('0') : "");
                    string d2 = m.Groups[3].Value + (m.Groups[4].Value.TrimEnd('0') != "" ? "," + m.Groups[4].Value.TrimEnd('0') : "");
                    if (d1 != d2) return d1 + "x" + d2 + " mm";
                    return d1 + " mm";
                });
            }
            catch { return nome; }
        }

        public static int PontuarValor(string v)
        {
            // Null bypasses the memo and scores VETO.
            if (v == null) return _PontuarValorCru(v);
            int nota;
            if (_memoValor.TryGetValue(v, out nota)) return nota;
            nota = _PontuarValorCru(v);
            _MemoAdd(_memoValor, v, nota);
            return nota;
        }

        static int _PontuarValorCru(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return VETO;
            string s = v.Trim();
            if (s.Length < 3) return VETO;
            if (RX_URL.IsMatch(s)) return VETO;
            if (RX_GUID.IsMatch(s)) return VETO;
            // 22-character shapes are vetoed only without spaces, though the pattern itself
            // already excludes spaces.
            if (RX_IFCGUID.IsMatch(s) && !s.Contains(" ")) return VETO;
            if (RX_SO_CODIGO.IsMatch(s)) return VETO;
            string n = Normalizar(s);
            // Equality, not containment, so "na" vetoes "N/A"-like entries but not "Caixa na
            // parede".
            foreach (string inutil in VALOR_INUTIL)
                if (n == inutil) return VETO;
            foreach (string ph in PLACEHOLDER)
                if (n.Contains(ph)) return VETO;
            // A value of one repeated character, like "aaa" or "---", is vetoed.
            if (s.Length >= 3 && s.Distinct().Count() == 1) return VETO;
            int nota = 0;
            // Lengths 8-70 earn 20, 71-110 earn 5, longer ones lose 40, and under 5 lose 10.
            if (s.Length >= 8 && s.Length <= 70) nota += 20;
            else if (s.Length > 70 && s.Length <= 110) nota += 5;
            else if (s.Length > 110) nota -= 40;
            if (s.Length < 5) nota -= 10;
            int termos = 0;
            foreach (string t in VOCAB_DOMINIO)
                if (n.Contains(t)) termos++;
            // Each domain term found adds 15, capped at four terms (60).
            nota += Math.Min(termos, 4) * 15;
            if (RX_BITOLA.IsMatch(s)) nota += 10;
            if (s.Contains(" ")) nota += 10;
            if (!s.Contains(" "))
            {
                // Single words with underscores, or more than half digits, look like codes and
                // lose 25.
                if (s.Contains("_") || s.Count(char.IsDigit) > s.Length / 2) nota -= 25;
            }
            // Single all-caps words longer than 4 characters lose 15. Example: "ABC_123" scores
            // -25 -15 = -40 and is kept but ranks low.
            if (s.Length > 4 && s == s.ToUpperInvariant() && !s.Contains(" ")) nota -= 15;
            return nota;
        }

        public static bool EhMaterialConhecido(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            string n = Normalizar(token);
            // Whole-token equality: "PVC" matches, "PVC-U" does not.
            foreach (string m in MATERIAIS)
                if (n == m) return true;
            return false;
        }

        public static bool EhFamiliaContainer(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return false;
            // Comparison is on the normalized name, so "Tipos de Tubo" and "tipos  de tubo" both
            // match.
            string n = Normalizar(nome).Trim();
            foreach (string c in FAMILIA_CONTAINER)
                if (n == c) return true;
            return false;
        }

        public static string FallbackFamiliaTipo(string famN, string typN, ContextoProjeto ctx)
        {
            ContextoProjeto c = ctx ?? new ContextoProjeto();
            // The type name loses underscore codes and noise prefixes. If cleaning empties it, the
            // raw trimmed type name is used.
            string tipo = Limpar(TirarSiglaEmSegmentos(typN ?? "", c), c);
            if (string.IsNullOrWhiteSpace(tipo)) tipo = (typN ?? "").Trim();
            if (EhFamiliaContainer(famN)) return tipo;
            string junto = CombinarSemRepetir(Limpar(TirarSiglaEmSegmentos(famN ?? "", c), c), tipo);
            if (!string.IsNullOrWhiteSpace(junto)) return junto;
            // Last resort when both parts clean to nothing: the raw "family - type" with leading
            // and trailing spaces and dashes trimmed.
            return (famN + " - " + typN).Trim(' ', '-');
        }

        static (int, string[])[] _BitolasDoCore()
        {
            // Builds (mm, spellings) pairs from the shared gauge table, one per index up to its
            // count.
            int n = Artemis.Shared.DiametroAlturaTag.QuantidadeBitolas;
            var r = new (int, string[])[n];
            for (int i = 0; i < n; i++)
                r[i] = (Artemis.Shared.DiametroAlturaTag.BitolaMm(i), Artemis.Shared.DiametroAlturaTag.BitolaGrafias(i));
            return r;
        }

        public static string NormalizarUnicodeComercial(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return nome;
            // Maps the fraction and division slashes, curly quotes, double prime and two
            // apostrophes to ASCII forms, so later patterns see a single inch mark.
            string s = nome.Replace('⁄', '/').Replace('∕', '/').Replace('’', '\'')
                .Replace("”", "\"").Replace("“", "\"").Replace("″", "\"").Replace("''", "\"");
            // Drops a diameter sign before digits, so "Ø 50 mm" becomes "50 mm".
            s = Regex.Replace(s, "[Øø⌀]\\s*(?=\\d)", "");
            // "DN 050 mm" and "DN 050" both become "DN50". A multiplication between digits becomes
            // " x ", and "1 1/2\"" becomes "1.1/2\"".
            s = Regex.Replace(s, "(?i)\\bDN\\s*0*(\\d+)\\s*mm\\b", "DN$1");
            s = Regex.Replace(s, "(?i)\\bDN\\s+0*(\\d+)\\b", "DN$1");
            s = Regex.Replace(s, "(\\d)\\s*[xX×]\\s*(\\d)", "$1 x $2");
            s = Regex.Replace(s, "\\b(\\d)\\s+(\\d/\\d)\\s*\"", "$1.$2\"");
            s = Regex.Replace(s, "(?<=\\d)º", "°");
            return Regex.Replace(s, "\\s{2,}", " ");
        }

        public static bool NomeJaTemBitola(string nome, double mmDiam)
        {
            if (string.IsNullOrWhiteSpace(nome) || mmDiam <= 0) return false;
            nome = NormalizarUnicodeComercial(nome);
            // The diameter is rounded, so 50.2 mm is looked for as 50 in "50 mm", "50,5mm" or "DN
            // 050".
            int mm = (int)Math.Round(mmDiam);
            if (Regex.IsMatch(nome, "\\b" + mm.ToString() + "([.,]\\d+)?\\s*mm", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(nome, "(?i)\\bDN\\s*0*" + mm.ToString() + "(?=\\D|$)")) return true;
            foreach (var eq in BITOLA_EQUIV)
            {
                if (eq.Item1 != mm) continue;
                foreach (Match m in RX_POLEGADA.Matches(nome))
                {
                    // Spaces in the captured inch size become dots so "1 1/2" and "1.1/2" compare
                    // equal to the table's spellings.
                    string pol = m.Groups[1].Value.Replace(" ", ".").Replace("''", "");
                    foreach (string grafia in eq.Item2)
                        if (string.Equals(pol, grafia.Replace(" ", "."), StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        public static bool NomeTemBitolaNominal(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return false;
            string s = NormalizarUnicodeComercial(nome);
            if (Regex.IsMatch(s, "(?i)\\b\\d+([.,]\\d+)?\\s*mm\\b")) return true;
            if (Regex.IsMatch(s, "(?i)\\bDN\\s*\\d")) return true;
            if (RX_POLEGADA.IsMatch(s)) return true;
            if (Regex.IsMatch(s, "\\d+\\s*[xX×]\\s*\\d+/\\d+\\b")) return true;
            // Also accepts "N x N/N" sizes and "N x N ... (L x A" or "(L x C" dimension labels.
            if (Regex.IsMatch(s, "\\d+\\s*[xX×]\\s*\\d+.*\\(\\s*L\\s*[xX×]\\s*[AC]", RegexOptions.IgnoreCase)) return true;
            return false;
        }

        public static bool BitolaDeConectorNaoDefine(string nome, string famN)
        {
            // Name and family are tested together. The container word must not be preceded right
            // before it by "para", "p/" or "pra", nor anywhere earlier by a fitting word. "Caixa
            // sifonada" gives true, "Adaptador para caixa" false.
            string s = nome + " " + famN;
            Match m = Regex.Match(s, "(?i)\\b(caixa|reservat[óo]rio|coletor|base\\s+(de|para)|calha|canaleta|tanque|cisterna|bandeja|filtro\\s+de\\s+[áa]gua)\\b");
            if (!m.Success) return false;
            string antes = s.Substring(0, m.Index);
            if (Regex.IsMatch(antes, "(?i)\\b(para|p/|pra)\\s*$|\\b(para|p/)\\s+(a|o)?\\s*$")) return false;
            if (Regex.IsMatch(antes, "(?i)\\b(adaptador|luva|joelho|t[êe]|curva|niple|conector|registro|v[áa]lvula|bucha|flange|uni[ãa]o|plug|cap|tampa|grelha|ralo|torneira|boia|filtro|tubo)\\b")) return false;
            return true;
        }

        public static string EspecificacaoDeCompra(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            Match vazao = Regex.Match(texto, "(?i)\\b(\\d{1,3}(?:[.,]\\d{3})*|\\d+(?:[.,]\\d+)?)\\s*(?:L|litros?)\\s*/\\s*h\\b");
            // Flow wins first: "1.000 L/h" returns "1.000 L/h" with the original number text.
            if (vazao.Success) return _NumBonito(vazao.Groups[1].Value) + " L/h";
            Match volume = Regex.Match(texto, "(?i)\\b(\\d{1,3}(?:[.,]\\d{3})*|\\d+(?:[.,]\\d+)?)\\s*(?:L\\b|litros?\\b)");
            if (volume.Success)
            {
                double litros = _ParaNum(volume.Groups[1].Value);
                // Volumes count only between 50 and 20000 litres. "Reservatorio 1.000 litros"
                // gives "1.000 L", while "5 L" falls through to the dimension check.
                if (litros >= 50 && litros <= 20000) return _NumBonito(volume.Groups[1].Value) + " L";
            }
            Match dim = Regex.Match(texto, "(?i)\\b(\\d+(?:[.,]\\d+)?)\\s*x\\s*(\\d+(?:[.,]\\d+)?)\\s*(cm|mm)\\b");
            if (dim.Success)
                return dim.Groups[1].Value + " x " + dim.Groups[2].Value + " " + dim.Groups[3].Value.ToLowerInvariant();
            return "";
        }

        static double _ParaNum(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();
            // A dot is a thousands separator only in groups of three: "12.500" becomes 12500, but
            // "1.5" stays 1.5. Commas become decimal points, and unparsable text gives 0.
            if (Regex.IsMatch(s, "^\\d{1,3}(\\.\\d{3})+$")) s = s.Replace(".", "");
            s = s.Replace(",", ".");
            double v;
            if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return 0;
            return v;
        }

        static string _NumBonito(string s)
        {
            return (s ?? "").Trim();
        }

        public static bool NomeJaTemEspec(string nome, string espec)
        {
            // Returns true, meaning nothing to add, when either side is empty or the specification
            // has no positive number.
            if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(espec)) return true;
            Match m = Regex.Match(espec, "(\\d+(?:[.,]\\d+)*)");
            if (!m.Success) return true;
            double alvo = _ParaNum(m.Groups[1].Value);
            if (alvo <= 0) return true;
            // Any number in the name within 0.001 of the spec's first number counts. "Caixa 500L"
            // already has "500 L", "Caixa 1000 L" does not.
            foreach (Match x in Regex.Matches(nome, "(\\d+(?:[.,]\\d+)*)"))
                if (Math.Abs(_ParaNum(x.Groups[1].Value) - alvo) < 0.001) return true;
            return false;
        }

        static bool _Gritado(string s, double frac)
        {
            int letras = 0, maiusculas = 0;
            foreach (char ch in s ?? "")
            {
                if (char.IsLetter(ch))
                {
                    letras++;
                    if (char.IsUpper(ch)) maiusculas++;
                }
            }
            // Shouting means at least 6 letters with at least frac of them uppercase.
            return letras >= 6 && maiusculas >= letras * frac;
        }

        public static bool BitolaNaoDefineReservatorio(string nome, string famN)
        {
            // A narrower list than BitolaDeConectorNaoDefine: only water tanks and reservoirs, and
            // "base" earlier in the text also clears it.
            string s = nome + " " + famN;
            Match m = Regex.Match(s, "(?i)\\b(caixa\\s*d[\\s'’]*[áa]gua|reservat[óo]rio|cisterna|tanque\\s+de\\s+[áa]gua)\\b");
            if (!m.Success) return false;
            string antes = s.Substring(0, m.Index);
            if (Regex.IsMatch(antes, "(?i)\\b(para|p/|pra)\\s*(a|o)?\\s*$")) return false;
            if (Regex.IsMatch(antes, "(?i)\\b(adaptador|luva|joelho|t[êe]|curva|niple|conector|registro|v[áa]lvula|bucha|flange|uni[ãa]o|plug|cap|tampa|filtro|tubo|base)\\b")) return false;
            return true;
        }

        public static double PolegadaParaMm(string pol)
        {
            if (string.IsNullOrWhiteSpace(pol)) return 0;
            // Returns the table's millimetres for a matching spelling, or 0 when none matches.
            string p = pol.Trim().Replace(" ", ".").Replace("''", "").Replace("\"", "");
            foreach (var eq in BITOLA_EQUIV)
                foreach (string grafia in eq.Item2)
                    if (string.Equals(p, grafia.Replace(" ", "."), StringComparison.Ordinal)) return eq.Item1;
            return 0;
        }

        public static string NormalizarBitolasParaChave(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            string s = nome;
            try
            {
                // Inch sizes with a table spelling become "NMM", and unmatched ones are left as
                // written.
                s = RX_POLEGADA.Replace(s, m =>
                {
                    string pol = m.Groups[1].Value.Replace(" ", ".");
                    foreach (var eq in BITOLA_EQUIV)
                        foreach (string grafia in eq.Item2)
                            if (string.Equals(pol, grafia.Replace(" ", "."), StringComparison.Ordinal))
                                return eq.Item1.ToString() + "MM";
                    return m.Value;
                });
                // Millimetre sizes with or without zero decimals become "NMM", so "Tubo 50,00 mm"
                // and a matching inch spelling yield the same key.
                s = Regex.Replace(s, "\\b(\\d+)([.,]0+)?\\s*mm", "$1MM", RegexOptions.IgnoreCase);
            }
            catch { return nome; }
            return s;
        }

        static bool _CorpoTemBitola(string corpo, string n)
        {
            if (string.IsNullOrWhiteSpace(corpo) || string.IsNullOrWhiteSpace(n)) return false;
            // n counts as present as plain mm, as either side of an "N x M mm" size, as DN, or as
            // an inch size the table maps to n mm.
            if (Regex.IsMatch(corpo, "\\b" + n + "([.,]\\d+)?\\s*mm", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(corpo, "\\b" + n + "\\s*[xX×]\\s*\\d+([.,]\\d+)?\\s*mm", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(corpo, "\\b\\d+([.,]\\d+)?\\s*[xX×]\\s*" + n + "\\s*mm", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(corpo, "(?i)\\bDN\\s*0*" + n + "(?=\\D|$)")) return true;
            double mm;
            if (double.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out mm))
            {
                foreach (Match m in RX_POLEGADA.Matches(corpo))
                    if (PolegadaParaMm(m.Groups[1].Value) == mm) return true;
            }
            return false;
        }

        public static string TirarEcoDeSufixo(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                string s = NormalizarUnicodeComercial(nome);
                // A trailing " - 50x40 mm" is removed when the body already shows either size.
                Match duplo = Regex.Match(s, "\\s*[-–]\\s*(\\d+)([.,]\\d+)?\\s*[xX×]\\s*(\\d+)([.,]\\d+)?\\s*mm\\s*$", RegexOptions.IgnoreCase);
                if (duplo.Success)
                {
                    string corpo = s.Substring(0, duplo.Index);
                    if (_CorpoTemBitola(corpo, duplo.Groups[1].Value) || _CorpoTemBitola(corpo, duplo.Groups[3].Value))
                        s = corpo.TrimEnd();
                }
                // A trailing " - 50 mm" is then removed if the body shows 50. "Joelho 50 mm PVC -
                // 50 mm" becomes "Joelho 50 mm PVC".
                Match simples = Regex.Match(s, "\\s*[-–]\\s*(\\d+)([.,]\\d+)?\\s*mm\\s*$", RegexOptions.IgnoreCase);
                if (simples.Success)
                {
                    string corpo = s.Substring(0, simples.Index);
                    if (_CorpoTemBitola(corpo, simples.Groups[1].Value)) s = corpo.TrimEnd();
                }
                Match num = Regex.Match(s, "\\s*[-–]\\s*Num\\s+(\\d+)\\s*$", RegexOptions.IgnoreCase);
                if (num.Success)
                {
                    string corpo = s.Substring(0, num.Index);
                    // " - Num 3" goes when the body already has "N°3". Even when nothing is
                    // removed, the result is the Unicode-normalized form.
                    if (Regex.IsMatch(corpo, "N[°º]\\s*" + num.Groups[1].Value + "\\b")) s = corpo.TrimEnd();
                }
                return string.IsNullOrWhiteSpace(s) ? nome : s;
            }
            catch { return nome; }
        }

        public static string SuavizarCaixaAlta(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                int letras = 0, maiusculas = 0;
                foreach (char ch in nome)
                {
                    if (char.IsLetter(ch))
                    {
                        letras++;
                        if (char.IsUpper(ch)) maiusculas++;
                    }
                }
                // Only text with at least 6 letters, 70% of them uppercase, is recased.
                if (letras < 6 || maiusculas < letras * 0.7) return nome;
                var miudas = new HashSet<string> { "de", "da", "do", "das", "dos", "para", "em", "com", "e", "a", "o", "no", "na", "ao", "sem", "por" };
                string[] siglas = { "PVC", "CPVC", "PPR", "PEX", "BSP", "ABNT", "VS" };
                string[] pal = nome.Split(' ');
                for (int j = 0; j < pal.Length; j++)
                {
                    string k = pal[j];
                    if (k.Length == 0) continue;
                    string baixa = k.ToLowerInvariant();
                    // Per word: "50MM" becomes "50 mm", unit words are lowered, other words with
                    // digits stay as they are, "x" is lowered, "dn50" becomes "DN50", listed
                    // acronyms keep their canonical form, connectors after the first word are
                    // lowered, and the rest get capitals at the start and after / - . or (.
                    // "JOELHO DE PVC 50MM" gives "Joelho de PVC 50 mm".
                    if (Regex.IsMatch(k, "^[0-9]+MM$"))
                        pal[j] = Regex.Replace(k, "MM$", " mm");
                    else if (Regex.IsMatch(k, "(?i)^(mm|cm|cv|kw|w|v|m)\\)?\\.?,?$"))
                        pal[j] = baixa;
                    else if (!Regex.IsMatch(k, "\\d"))
                    {
                        if (baixa == "x") pal[j] = "x";
                        else if (Regex.IsMatch(k, "(?i)^dn\\d*$")) pal[j] = "DN" + k.Substring(2);
                        else
                        {
                            bool ehSigla = false;
                            foreach (string sg in siglas)
                            {
                                if (string.Equals(k, sg, StringComparison.OrdinalIgnoreCase))
                                {
                                    pal[j] = sg;
                                    ehSigla = true;
                                    break;
                                }
                            }
                            if (!ehSigla)
                            {
                                if (j > 0 && miudas.Contains(baixa)) pal[j] = baixa;
                                else pal[j] = Regex.Replace(baixa, "(^|[/\\-.(])(\\p{L})",
                                    m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
                            }
                        }
                    }
                }
                string r = string.Join(" ", pal);
                return string.IsNullOrWhiteSpace(r) ? nome : r;
            }
            catch { return nome; }
        }

        public static string ComporNomeDeFamilia(string famN, string typN, string anguloStr, ContextoProjeto ctx)
        {
            if (string.IsNullOrWhiteSpace(famN)) return "";
            try
            {
                var siglas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ESG", "Esgoto" }, { "PLUV", "Pluvial" }, { "PL", "Pluvial" }, { "AF", "Água Fria" },
                    { "AQ", "Água Quente" }, { "CV", "Ventilação" }, { "DR", "Drenagem" }, { "RC", "Recirculação" },
                    { "ES", "Esgoto" }, { "GAS", "Gás" }, { "INC", "Incêndio" }, { "PISC", "Piscina" },
                    { "VLV", "" }, { "UT", "" }, { "USO", "" }, { "RES", "" }, { "AN", "" },
                    { "PVC", "PVC" }, { "ACO", "Aço" }, { "CU", "Cobre" }
                };
                // Splits the family name on underscores. A single part skips the system lookup and
                // becomes the piece itself.
                List<string> partes = famN.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                if (partes.Count == 0) return "";
                string sistema = "";
                // A leading system abbreviation is mapped to its word, or to nothing for the empty
                // mappings, only when more parts follow.
                if (partes.Count > 1 && siglas.ContainsKey(partes[0]))
                {
                    sistema = siglas[partes[0]];
                    partes.RemoveAt(0);
                }
                if (partes.Count == 0) return "";
                // The last part is the piece, and any middle parts are joined as a complement.
                string peca = partes[partes.Count - 1];
                partes.RemoveAt(partes.Count - 1);
                string meio = string.Join(" ", partes).Trim();
                if (Regex.IsMatch(peca, "\\b45\\s*[_\\-/ ]\\s*90\\b"))
                {
                    string ang = (anguloStr ?? "").Trim();
                    // A dual "45-90" is replaced by the numeric angle plus °, or removed when the
                    // angle is not a number. A bare 45 or 90 just gets °.
                    peca = Regex.Replace(peca, "\\b45\\s*[_\\-/ ]\\s*90\\b", Regex.IsMatch(ang, "^\\d+$") ? ang + "°" : "").Trim();
                }
                else if (Regex.IsMatch(peca, "\\b(45|90)\\b") && !Regex.IsMatch(peca, "[°º]"))
                {
                    peca = Regex.Replace(peca, "\\b(45|90)\\b", "$1°");
                }
                if (Regex.IsMatch(peca, "(?i)^t[eê]\\s*[_\\- ]?\\s*jun[cç][aã]o$"))
                    peca = (anguloStr ?? "").Trim() == "45" ? "Junção" : "Tê";
                var itens = new List<string>();
                if (!string.IsNullOrWhiteSpace(peca)) itens.Add(peca.Trim());
                string complemento = string.Join(" ", new[] { meio, sistema }.Where(x => !string.IsNullOrWhiteSpace(x)));
                string r = itens.Count == 0 ? "" : itens[0];
                if (!string.IsNullOrWhiteSpace(complemento) && r.IndexOf(complemento, StringComparison.OrdinalIgnoreCase) < 0)
                    r = r + ", " + complemento;
                // The type name is appended only if it is not generic, not already present, at
                // most 28 characters and contains three consecutive letters. Example:
                // "ESG_PVC_Joelho 90" with type "Standard" gives "Joelho 90°, PVC Esgoto".
                if (!string.IsNullOrWhiteSpace(typN)
                    && !Regex.IsMatch(typN, "(?i)^\\s*(standard|padr[aã]o|modelo|default|tipo\\s*\\d*|\\d+|-)\\s*$")
                    && r.IndexOf(typN, StringComparison.OrdinalIgnoreCase) < 0
                    && typN.Length <= 28
                    && Regex.IsMatch(typN, "\\p{L}{3}"))
                    r = r + " " + typN.Trim();
                r = Regex.Replace(r, "\\s{2,}", " ").Trim(' ', ',', '-');
                return r;
            }
            catch { return ""; }
        }

        public static string NormalizarMarcaETypos(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                string s = nome;
                // Spelling and casing fixes come first, so the later piece-word patterns see
                // canonical words.
                s = Regex.Replace(s, "(?i)\\bflex[eé]vel\\b", "flexível");
                s = Regex.Replace(s, "(?i)\\bnipple\\b", "Niple");
                s = Regex.Replace(s, "(?i)\\bgirof[áa]cil\\b", "Girafácil");
                s = Regex.Replace(s, "(?<=\\S)-\\s*(?=\\()", " ");
                // Removes a fixed set of tag words together with the separator before them, then
                // any dangling dash at the end.
                s = Regex.Replace(s, "(?i)\\bunmep\\b[\\s_-]*", "");
                s = Regex.Replace(s, "(?i)\\s*[-–,]?\\s*\\b(fulano\\s?bim|beltrano\\s?bim|sicrano\\s?bim|ofcdesk|bim\\s?coder|unmep)\\b", "");
                s = Regex.Replace(s, "\\s*[-–]\\s*$", "");
                // Siglas soltas no inicio (ate 3), exceto materiais e normas.
                for (int volta = 0; volta < 3; volta++)
                {
                    // Each pass strips one leading 2-6 letter uppercase word followed by a letter,
                    // unless it is a material or standard. "HID AF Joelho" loses both words in two
                    // passes.
                    Match sigla = Regex.Match(s, "^([A-ZÀ-Ü]{2,6})\\s+(?=\\p{L})");
                    if (!sigla.Success || Regex.IsMatch(sigla.Groups[1].Value, "^(PVC|CPVC|PPR|PEX|PEAD|INOX|AISI|DN|BSP|NPT|ABNT|NBR|FOFO|CU)$"))
                        break;
                    s = s.Substring(sigla.Length);
                }
                // "Material ... - Peca" vira "Peca, Material ...".
                Match matPeca = Regex.Match(s, "^((?:PVC|CPVC|PPR|PEX|PEAD|Cobre|Ferro|Lat[ãa]o|Inox|A[çc]o)\\b[^-–]{0,45}?)\\s*[-–]\\s*(.+)$", RegexOptions.IgnoreCase);
                // Only swaps when the part after the dash starts with a piece word. "PVC Soldavel
                // - Joelho 90" becomes "Joelho 90, PVC Soldavel".
                if (matPeca.Success && Regex.IsMatch(matPeca.Groups[2].Value, "^(?i)(adaptador|luva|joelho|t[êe]|curva|niple|conector|registro|v[áa]lvula|bucha|flange|uni[ãa]o|plug|cap|tampa|redu[çc][ãa]o|jun[çc][ãa]o|caixa|ralo|grelha|torneira|sif[ãa]o|tubo|joelh[ãa]o|te\\b)"))
                    s = matPeca.Groups[2].Value.Trim() + ", " + matPeca.Groups[1].Value.Trim();
                Match matInicio = Regex.Match(s, "^(Cobre|Lat[ãa]o|Inox|A[çc]o|Ferro|PVC|CPVC|PPR|PEX|PEAD)\\b\\s+((?:adaptador|luva|joelho|joelh[ãa]o|cotovelo|t[êe]|curva|niple|conector|registro|v[áa]lvula|bucha|flange|uni[ãa]o|plug|cap|tampa|redu[çc][ãa]o|jun[çc][ãa]o|caixa|ralo|grelha|torneira|sif[ãa]o|tubo)\\b.*)$", RegexOptions.IgnoreCase);
                // "Cobre Luva 22 mm" becomes "Luva 22 mm, Cobre", unless the material appears
                // again in the rest or the rest has a " - word" segment.
                if (matInicio.Success
                    && !Regex.IsMatch(matInicio.Groups[2].Value, "\\b" + Regex.Escape(matInicio.Groups[1].Value) + "\\b", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(matInicio.Groups[2].Value, "[-–]\\s*\\p{L}"))
                    s = matInicio.Groups[2].Value.Trim() + ", " + matInicio.Groups[1].Value.Trim();
                // Marcas.
                s = Regex.Replace(s, "(?i)\\bTigre\\s+S\\s*[./]?\\s*A\\.?(?=\\s|$|\\))", "Tigre");
                // Only an all-caps brand right after a dash, comma or parenthesis is recased here,
                // so all-caps text elsewhere is left alone.
                s = Regex.Replace(s, "(?<=[-,(]\\s*)TIGRE\\b", "Tigre");
                s = Regex.Replace(s, "(?i)\\bAmanco\\s+Brazil\\b", "Amanco");
                s = Regex.Replace(s, "(?i)\\bDocolB[aá]sicos\\b", "Docol");
                s = s.Replace("FortLev", "Fortlev");
                s = Regex.Replace(s, "(?i)\\bcaixa\\s+d[\\s'’]*[áa]gua\\b", "Caixa d'Água");
                // Two apostrophes after a digit become a single inch mark.
                s = Regex.Replace(s, "(?<=\\d)\\s*''", "\"");
                // Termos em ingles.
                s = Regex.Replace(s, "(?i)\\bautomatic\\s+air\\s+vent\\s+valve\\b", "Válvula Eliminadora de Ar Automática (purgador)");
                // Longer English phrases are translated before the shorter ones they contain, so
                // the specific wording wins. The relief-valve and elbow rules rely on this order.
                s = Regex.Replace(s, "(?i),?\\s*with\\s+safety\\s+hygroscopic\\s+cap\\b", " com tampa higroscópica de segurança");
                s = Regex.Replace(s, "(?i)\\bair\\s+vent\\s+valve\\b", "Válvula Eliminadora de Ar");
                s = Regex.Replace(s, "(?i)\\badjustable\\s+thermostatic\\s+mixing\\s+valve\\b", "Válvula Misturadora Termostática Ajustável");
                s = Regex.Replace(s, "(?i)\\bwelded\\s+expansion\\s+vessel\\b", "Vaso de Expansão Soldado");
                s = Regex.Replace(s, "(?i)\\bfor\\s+centrali[sz]ed\\s+systems\\b", "para sistemas centralizados");
                s = Regex.Replace(s, "(?i)\\bfor\\s+heating\\s+systems\\b", "para sistema de aquecimento");
                s = Regex.Replace(s, "(?i)\\b(\\d+)\\s*degree\\s+obtuse\\s+elbow\\b", "Cotovelo Obtuso $1°");
                s = Regex.Replace(s, "(?i)\\b(\\d+)\\s*degree\\s+elbow\\b", "Cotovelo $1°");
                s = Regex.Replace(s, "(?i)\\bmale\\s+straight\\s+connector\\b", "Conector Reto Macho");
                s = Regex.Replace(s, "(?i)\\bfemale\\s+straight\\s+connector\\b", "Conector Reto Fêmea");
                s = Regex.Replace(s, "(?i)\\bpress\\s*x\\s*thread\\b", "Press x Rosca");
                s = Regex.Replace(s, "(?i)\\bstraight\\s+coupling\\b", "Luva Reta");
                s = Regex.Replace(s, "(?i)\\bsafety\\s+relief\\s+valve\\b", "Válvula de Alívio de Pressão (segurança)");
                s = Regex.Replace(s, "(?i)\\btemperature\\s+and\\s+pressure\\s+relief\\s+valve\\b", "Válvula de Alívio de Temperatura e Pressão");
                s = Regex.Replace(s, "(?i)\\brelief\\s+valve\\b", "Válvula de Alívio");
                s = Regex.Replace(s, "(?i)\\bcircular\\s+flow\\s+cassette\\s+unit\\b", "Unidade Cassete de Fluxo Circular");
                s = Regex.Replace(s, "(?i)\\bcassette\\s+unit\\b", "Unidade Cassete");
                s = Regex.Replace(s, "(?i)(?<=\\d\\s?)\\bliters?\\b", "Litros");
                // Drops a dash segment shaped like two letters, four digits, an optional letter
                // and five or more digits, when it ends the text or precedes another dash.
                s = Regex.Replace(s, "(?i)\\s*[-–]\\s*[A-Z]{2}\\d{4}[A-Z]?\\s*\\d{5,}\\b(?=\\s*[-–]|\\s*$)", "");
                s = Regex.Replace(s, "(?i)\\bcleanout\\s+with\\s+plug\\b", "Tampão de Inspeção");
                s = Regex.Replace(s, "(?i)\\bcleanout\\b", "Tampão de Inspeção");
                s = Regex.Replace(s, "(?i)\\bwith\\s+plug\\b", "com Plug");
                // Measured once, before the inserted words, so replacements follow the casing of
                // the original text.
                bool gritado = _Gritado(s, 0.7);
                s = Regex.Replace(s, "(?i)\\ben\\s+(?=Y\\b)",
                    m => gritado ? "EM " : char.IsUpper(m.Value[0]) ? "Em " : "em ");
                s = Regex.Replace(s, "(?i)\\blat[oó]n\\b",
                    m => gritado ? "LATÃO" : char.IsUpper(m.Value[0]) ? "Latão" : "latão");
                // "H-H" becomes the female-thread wording only in valve, fitting or metal contexts
                // and only after a letter, digit or quote.
                if (Regex.IsMatch(s, "(?i)\\b(lat[ãa]o|bronze|v[áa]lvula|filtro|registro|niple|luva|conex[ãa]o)\\b"))
                    s = Regex.Replace(s, "(?<=[\\p{L}\\d\"])\\s+H\\s*[-/]\\s*H(?![\\p{L}\\d/-])",
                        gritado ? ", ROSCA FÊMEA NAS DUAS PONTAS" : ", rosca fêmea nas duas pontas");
                // In dial or display sizes, a following "Diâmetro" with a different number becomes
                // "Conexão": "mostrador 63 mm - Diâmetro 1/4\"" gives "mostrador 63 mm - Conexão
                // 1/4\"".
                s = Regex.Replace(s, "(?i)(\\b(?:mostrador|visor|display)\\b[^-–,;()]{0,24}?\\b(?<vis>\\d+(?:[.,]\\d+)?)\\s*(?:(?:mm|cm|pol)\\b|\")\\s*[-–]\\s*)Di[âa]metro\\s+(?!\\k<vis>\\b)(?=\\d)", "$1Conexão ");
                // Removes a listed two-token abbreviation pair, with any comma or dash before it.
                s = Regex.Replace(s, "(?i)[,\\-–]?\\s*\\b(ACE|RES|PH|PHS|HID|SAN)\\s+(AF|AQ|EG|PL|CV|DR|ES|RC)\\b", " ");
                // "in loco" is rewritten unless the text already mentions moulding or execution.
                if (Regex.IsMatch(s, "(?i)\\bin\\s+loco\\b") && !Regex.IsMatch(s, "(?i)moldad|execu[çc]"))
                    s = Regex.Replace(s, "(?i)\\bin\\s+loco\\b", "moldada em obra");
                s = s.Replace("etângular", "etangular").Replace("ETÂNGULAR", "ETANGULAR");
                s = Regex.Replace(s, "(?i)hidromasagem",
                    m => char.IsUpper(m.Value[0]) ? "Hidromassagem" : "hidromassagem");
                s = Regex.Replace(s, "\\bSODRAMAR\\b", "Sodramar");
                s = Regex.Replace(s, "(?i)\\b(registro\\s+(?:de\\s+)?esfera)\\s+VS\\b", "$1 linha VS");
                s = Regex.Replace(s, "(?i)\\b(conector|luva|niple|adaptador)\\s+RM\\b", "$1 com Rosca Macho");
                // "monocomando" is dropped only when the text starts with a basin, sink or wash
                // tank.
                if (Regex.IsMatch(s, "(?i)^\\s*(lavat[óo]rio|cuba|tanque\\s+de\\s+lavar)\\b"))
                    s = Regex.Replace(s, "(?i)\\s*[-–,]?\\s*\\bmonocomando\\b", "");
                // A marca no fim fica fora da acentuacao.
                string cauda = "";
                // A trailing " - Word ..." of at most four words and 32 characters is set aside so
                // the accent pass below leaves brand names untouched. It is appended again
                // afterwards.
                Match fim = Regex.Match(s, "\\s[-–]\\s+[\\p{L}&\\.]+(?:\\s+[\\p{L}&\\.]+){0,3}\\s*$");
                if (fim.Success && fim.Length <= 32)
                {
                    cauda = s.Substring(fim.Index);
                    s = s.Substring(0, fim.Index);
                }
                var acentos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "valvula", "válvula" }, { "sifao", "sifão" }, { "juncao", "junção" }, { "pressao", "pressão" },
                    { "admissao", "admissão" }, { "ventilacao", "ventilação" }, { "aspiracao", "aspiração" },
                    { "expansao", "expansão" }, { "tubulacao", "tubulação" }, { "termofusao", "termofusão" },
                    { "antiturbilhao", "antiturbilhão" }, { "estacao", "estação" }, { "elevatoria", "elevatória" },
                    { "sanitaria", "sanitária" }, { "reforcada", "reforçada" }, { "aco", "aço" }, { "loucas", "louças" },
                    { "seguranca", "segurança" }, { "maquina", "máquina" }, { "agua", "água" }, { "alivio", "alívio" },
                    { "lavatorio", "lavatório" }, { "mictorio", "mictório" }, { "reservatorio", "reservatório" },
                    { "superficie", "superfície" }, { "flexivel", "flexível" }, { "soldavel", "soldável" },
                    { "nivel", "nível" }, { "termico", "térmico" }, { "metalica", "metálica" }, { "eletrico", "elétrico" },
                    { "eletrica", "elétrica" }, { "serie", "série" }, { "frequencia", "frequência" }, { "maxima", "máxima" },
                    { "reducao", "redução" }, { "latao", "latão" }, { "retencao", "retenção" }, { "transicao", "transição" }
                };
                // Keys are tried longest first, as whole words only. Casing is preserved:
                // "VALVULA" gives "VÁLVULA", "Valvula" gives "Válvula". The lookup works on any
                // casing because the dictionary ignores case.
                s = Regex.Replace(s,
                    "(?<![\\p{L}\\d])(" + string.Join("|", acentos.Keys.OrderByDescending(k => k.Length)) + ")(?![\\p{L}\\d])",
                    m =>
                    {
                        string achado = m.Value;
                        string certo = acentos[achado];
                        if (achado == achado.ToUpperInvariant()) return certo.ToUpperInvariant();
                        if (char.IsUpper(achado[0])) return char.ToUpperInvariant(certo[0]) + certo.Substring(1);
                        return certo;
                    }, RegexOptions.IgnoreCase);
                s += cauda;
                // "Te" becomes "Tê" only before listed words or a digit, so other uses of "Te"
                // stay.
                s = Regex.Replace(s, "(?<![\\p{L}\\d])Te(?=\\s+(?:de\\s|Normal\\b|Simples\\b|com\\s|Sold[áa]vel\\b|Rosca\\b|Redu[çc][ãa]o\\b|Jun[çc][ãa]o\\b|Inspe[çc][ãa]o\\b|Sanit|\\d))", "Tê");
                s = Regex.Replace(s, "(?<=\\b[Dd]e\\s)Pe(?=\\s+com\\b)", "Pé");
                s = Regex.Replace(s, "(?<![\\p{L}\\d])Pe(?=\\s+Coluna\\b)", "Pé");
                s = Regex.Replace(s, "(?<![\\p{L}\\d])ate(?=\\s+o\\s)", "até");
                // A trailing all-caps segment of 2-4 words gets each word longer than 3 characters
                // title-cased, except standard acronyms: "- METAIS SANITARIOS" gives "- Metais
                // Sanitarios".
                s = Regex.Replace(s, "(?<=[-–]\\s)((?:[A-ZÀ-Ü&\\.]{2,}\\s+){1,3}[A-ZÀ-Ü&\\.]{2,})\\s*$", m =>
                {
                    string[] pal = m.Groups[1].Value.Split(' ');
                    for (int ip = 0; ip < pal.Length; ip++)
                    {
                        string w = pal[ip];
                        if (w.Length > 3 && !Regex.IsMatch(w, "^(PVC|CPVC|PPR|PEAD|BSP|NPT|ABNT|NBR|INOX)$"))
                            pal[ip] = w.Substring(0, 1) + w.Substring(1).ToLowerInvariant();
                    }
                    return string.Join(" ", pal);
                });
                // The PVC series suffix is dropped when the text already states the same series or
                // a weldable or brown pipe.
                if (Regex.IsMatch(s, "(?i)sold[áa]vel|marrom"))
                    s = Regex.Replace(s, "\\s*[-–]\\s*PVC[-_ ]?S\\b", "");
                if (Regex.IsMatch(s, "(?i)s[ée]rie\\s+normal"))
                    s = Regex.Replace(s, "\\s*[-–]\\s*PVC[-_ ]?N\\b", "");
                if (Regex.IsMatch(s, "(?i)s[ée]rie\\s+refor[çc]ada"))
                    s = Regex.Replace(s, "\\s*[-–]\\s*PVC[-_ ]?R\\b", "");
                // "Word: value" becomes "Word - value", except after "inclui", which keeps its
                // list.
                s = Regex.Replace(s, "(?<=\\p{L})(?<!inclui)\\s*:\\s+(?=\\p{L}|\\d)", " - ");
                s = Regex.Replace(s, "(?i)\\bEsgoto\\s+SN\\b", "Esgoto Série Normal");
                s = Regex.Replace(s, "(?i)\\bEsgoto\\s+SR\\b", "Esgoto Série Reforçada");
                s = Regex.Replace(s, "(?i)\\bS[ée]rie\\s+N\\b", "Série Normal");
                s = Regex.Replace(s, "(?i)\\bS[ée]rie\\s+R\\b(?!e)", "Série Reforçada");
                s = s.Replace("bóia", "boia").Replace("Bóia", "Boia").Replace("BÓIA", "BOIA");
                // "p/" between words becomes "para", and any double space this leaves is merged.
                s = Regex.Replace(s, "(?<=\\s)p/(?=\\s?\\w)", "para ").Replace("para  ", "para ");
                // Capitalized connectors in mid-text are lowered, since only the first word keeps
                // a capital.
                s = Regex.Replace(s, "(?<=\\S\\s)(De|Da|Do|Das|Dos|Para|Com|Em)(?=\\s\\S)", m => m.Value.ToLowerInvariant());
                // A trailing "- X - X" of 3-20 letters collapses to "- X", and runs of dashes then
                // collapse to a single " - ".
                s = Regex.Replace(s, "\\s*[-–]\\s*([A-Za-zÀ-ú ]{3,20})\\s*[-–]\\s*\\1\\s*$", " - $1");
                s = Regex.Replace(s, "(\\s*[-–]\\s*){2,}", " - ");
                // Trecho repetido logo em seguida (exceto medidas "N x N").
                for (int volta = 0; volta < 2; volta++)
                {
                    Match repetido = null;
                    // Finds a phrase of 1-4 words repeated within six characters. "Luva PVC, Luva
                    // PVC 25" loses ", Luva PVC".
                    foreach (Match p in Regex.Matches(s, "\\b([\\p{L}\\d/\"'\\.]+(?:\\s+[\\p{L}\\d/\"'\\.]+){0,3})\\b(?<sep>.{0,6}?)\\b\\1\\b", RegexOptions.IgnoreCase))
                    {
                        // Separators that are just "x" are measures like "50 x 50" and are left
                        // alone.
                        if (!Regex.IsMatch(p.Groups["sep"].Value, "^\\s*[xX×]\\s*$"))
                        {
                            repetido = p;
                            break;
                        }
                    }
                    // Stops when nothing repeats or the phrase is under 3 characters. At most two
                    // removals are made.
                    if (repetido == null || repetido.Groups[1].Value.Trim().Length < 3) break;
                    s = s.Remove(repetido.Index + repetido.Groups[1].Length, repetido.Length - repetido.Groups[1].Length);
                }
                s = Regex.Replace(s, "(\\s*[-–]\\s*){2,}", " - ");
                s = Regex.Replace(s, "\\s*[-–]?\\s*:\\s*C[óo]digo\\s*[-–]\\s*", " - ");
                // Tidies parentheses left empty or padded by the removals above.
                s = s.Replace("( ", "(").Replace(" )", ")").Replace("()", "").Replace("( )", "");
                s = Regex.Replace(s, "\\s{2,}", " ");
                // Medida repetida (ex.: "50x40 ... 50x40") fica uma vez.
                var medidasVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var palavras = new List<string>();
                foreach (string t in s.Split(' '))
                {
                    string u = t.Trim();
                    if (u.Length > 0 && Regex.IsMatch(u, "^\\d+([.,]\\d+)?([x×\\-]\\d+([.,]\\d+)?)+$"))
                    {
                        if (medidasVistas.Contains(u)) continue;
                        medidasVistas.Add(u);
                    }
                    palavras.Add(t);
                }
                s = string.Join(" ", palavras);
                // Adjacent repeats of a word with 3 or more letters collapse ignoring case: "Tubo
                // tubo" gives "Tubo".
                s = Regex.Replace(s, "\\b(\\p{L}{3,})(\\s+\\1)+\\b", "$1", RegexOptions.IgnoreCase);
                // Segmentos " - " repetidos.
                if (s.IndexOf(" - ", StringComparison.Ordinal) > 0)
                {
                    // Segments are compared by their lowercase letters and digits only. Keys
                    // shorter than 3 are never treated as duplicates.
                    string[] segs = s.Split(new[] { " - " }, StringSplitOptions.None);
                    var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var ficam = new List<string>();
                    foreach (string seg in segs)
                    {
                        string z = seg.Trim();
                        if (z.Length == 0) continue;
                        string chave = Regex.Replace(z.ToLowerInvariant(), "[^\\p{L}\\d]", "");
                        if (chave.Length >= 3 && vistos.Contains(chave)) continue;
                        if (chave.Length >= 3) vistos.Add(chave);
                        ficam.Add(z);
                    }
                    if (ficam.Count < segs.Length) s = string.Join(" - ", ficam);
                }
                s = Regex.Replace(s, "\\s{2,}", " ");
                // Segmento que e prefixo de outro mais longo sai.
                if (s.IndexOf(" - ", StringComparison.Ordinal) > 0 && s.IndexOf("(inclui", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    List<string> partes = s.Split(new[] { " - " }, StringSplitOptions.None)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    bool[] prefixo = new bool[partes.Count];
                    for (int ia = 0; ia < partes.Count; ia++)
                    {
                        // Only segments with at least two words of three or more letters can be
                        // dropped as prefixes of a longer segment.
                        if (Regex.Matches(partes[ia], "\\p{L}{3,}").Count < 2) continue;
                        for (int ib = 0; ib < partes.Count; ib++)
                        {
                            if (ia != ib && partes[ib].Length > partes[ia].Length
                                && Regex.IsMatch(partes[ib], "(?i)^" + Regex.Escape(partes[ia]) + "(?!\\p{L})"))
                            {
                                prefixo[ia] = true;
                                break;
                            }
                        }
                    }
                    if (prefixo.Any(x => x))
                    {
                        string cabeca = partes[0];
                        var restam = new List<string>();
                        for (int ir = 0; ir < partes.Count; ir++)
                            if (!prefixo[ir]) restam.Add(partes[ir]);
                        bool parentesesOk = restam.All(p => p.Count(c => c == '(') == p.Count(c => c == ')'));
                        // Dropping the first segment is allowed only when the remaining segments
                        // have balanced parentheses.
                        if (restam.Count > 0 && (!prefixo[0] || parentesesOk))
                        {
                            if (prefixo[0])
                            {
                                // When the head was dropped, the segment that extends it moves to
                                // the front. "Registro Gaveta - Registro Gaveta Bruto 3/4" gives
                                // "Registro Gaveta Bruto 3/4".
                                int ic = restam.FindIndex(p => Regex.IsMatch(p, "(?i)^" + Regex.Escape(cabeca) + "(?!\\p{L})"));
                                if (ic > 0)
                                {
                                    string topo = restam[ic];
                                    restam.RemoveAt(ic);
                                    restam.Insert(0, topo);
                                }
                            }
                            s = string.Join(" - ", restam);
                        }
                    }
                }
                // Snapshot of the text before this step, so the lookbehind test sees the original
                // wording.
                string antesQual = s;
                // "soldável" or "roscável" after a PVC mention is dropped when the same word
                // already appeared earlier: "Joelho Soldável 25 mm, PVC Soldável" gives "Joelho
                // Soldável 25 mm, PVC".
                s = Regex.Replace(s, "(?i)([,\\-–]\\s*C?PVC(?:\\s+(?:Branco|Marrom|Cinza|Azul|Bege))?)\\s+(sold|rosc)[áa]vel\\b",
                    m => Regex.IsMatch(antesQual.Substring(0, m.Index), "(?i)\\b" + m.Groups[2].Value + "[áa]vel\\b") ? m.Groups[1].Value : m.Value);
                // A trailing all-caps word of four or more letters after a dash is title-cased,
                // except a few plastic acronyms.
                s = Regex.Replace(s, "(?<=[-–]\\s)([A-ZÀ-Ü]{4,})\\s*$", m =>
                {
                    string w = m.Groups[1].Value;
                    if (w == "CPVC" || w == "PEAD" || w == "PPR") return w;
                    return w.Substring(0, 1) + w.Substring(1).ToLowerInvariant();
                });
                // For gutters and flashing of galvanized or steel sheet, "N° 24" becomes "chapa Nº
                // 24" unless a sheet number is already written, and "(corte 333 mm)" is spelled
                // out as "(corte/desenvolvimento 333 mm)".
                if (Regex.IsMatch(s, "(?i)\\b(calha|canaleta|rufo|algeroz)\\b") && Regex.IsMatch(s, "(?i)\\b(galvaniz\\w*|chapa|a[çc]o)\\b"))
                {
                    if (!Regex.IsMatch(s, "(?i)\\bchapa\\s*n\\s*[°º]"))
                        s = Regex.Replace(s, "(?i)(?<!\\bchapa\\s)\\bN\\s*[°º]\\s*(\\d{1,2})\\b", "chapa Nº $1");
                    s = Regex.Replace(s, "(?i)\\(\\s*corte\\s+(\\d+(?:[.,]\\d+)?)\\s*mm\\s*\\)", "(corte/desenvolvimento $1 mm)");
                }
                s = Regex.Replace(s, "(?<=\\d)\\s*''", "\"");
                // An underscore between a digit or inch mark and a digit becomes " - ".
                s = Regex.Replace(s, "(?<=[\"\\d])_(?=\\d)", " - ");
                return string.IsNullOrWhiteSpace(s) ? nome : s.Trim();
            }
            catch { return nome; }
        }

        public static string TirarSistemaAgua(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                // Removes ", Água Fria" or " - Água Quente" when another word does not follow it,
                // then does the same at the end of the text. "Registro 3/4, Água Fria" gives
                // "Registro 3/4".
                string s = Regex.Replace(nome, "[,\\-–]\\s*[ÁA]gua\\s+(Fria|Quente)\\b(?!\\s+\\p{L})", "", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, "[,\\-–]\\s*[ÁA]gua\\s+(Fria|Quente)\\s*$", "", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, "\\s{2,}", " ").Replace(" ,", ",").Replace(",,", ",");
                // A comma left before a dash is merged into " - ", and stray commas, spaces and
                // dashes at the ends are trimmed.
                s = Regex.Replace(s, ",\\s*([\\-–])", " $1").Trim(' ', ',', '-');
                return string.IsNullOrWhiteSpace(s) ? nome : s;
            }
            catch { return nome; }
        }

        public static string TirarSiglaEmSegmentos(string nome, ContextoProjeto ctx)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            try
            {
                // The underscore is itself a word character, so only a token starting after a
                // space or at the beginning is checked. In "HID_Joelho_PVC" only "HID_" can be
                // removed, giving "Joelho_PVC".
                string s = Regex.Replace(nome, "\\b([A-Za-z]{1,8})_(?=\\S)", m =>
                {
                    string sigla = m.Groups[1].Value;
                    if (EhMaterialConhecido(sigla)) return m.Value;
                    // Materials are always kept. Other tokens go when they are listed noise
                    // prefixes of the context or look like codes.
                    if ((ctx != null && ctx.PrefixosRuido.Contains(sigla)) || PareceCodigo(sigla)) return "";
                    return m.Value;
                });
                s = Regex.Replace(s, "\\s+", " ").Trim();
                return string.IsNullOrWhiteSpace(s) ? nome : s;
            }
            catch { return nome; }
        }

        public static bool PareceCodigo(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            // Tokens with digits, quotes or spaces, materials, words over 8 characters and domain
            // words are never codes.
            if (token.Any(char.IsDigit)) return false;
            if (token.IndexOf('"') >= 0 || token.Contains(" ")) return false;
            if (EhMaterialConhecido(token)) return false;
            string n = Normalizar(token);
            if (n.Length > 8) return false;
            foreach (string v in VOCAB_DOMINIO)
                if (n == v.Trim()) return false;
            bool temVogal = n.Any(c => "aeiou".IndexOf(c) >= 0);
            bool tudoMaiusculo = token == token.ToUpperInvariant();
            bool maiusculaNoMeio = Regex.IsMatch(token, "^[A-Za-z]{2,}[A-Z]");
            // Otherwise it is a code if it has no vowel (y does not count), is all uppercase, or
            // has an uppercase letter after two or more letters. "HID" and "LuvaPVC" are codes,
            // "Tubo" and "TUBO" are not.
            return !temVogal || tudoMaiusculo || maiusculaNoMeio;
        }

        public static string Limpar(string texto, ContextoProjeto ctx)
        {
            // Null text or context skips the memo, which is tied to one context.
            if (texto == null || ctx == null) return _LimparCru(texto, ctx);
            ConcurrentDictionary<string, string> memo = _MemoLimparDe(ctx);
            string r;
            if (memo.TryGetValue(texto, out r)) return r;
            r = _LimparCru(texto, ctx);
            _MemoAdd(memo, texto, r);
            return r;
        }

        static string _LimparCru(string texto, ContextoProjeto ctx)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            string s = texto.Trim();
            // Only a leading "M_" is removed this way.
            if (s.StartsWith("M_", StringComparison.Ordinal)) s = s.Substring(2);
            if (ctx != null)
            {
                bool mudou = true;
                int voltas = 0;
                // Strips listed noise prefixes followed by "_" or "-" while at least 6 characters
                // remain, one per pass, for up to 8 passes. Protected marks are skipped.
                while (mudou && voltas++ < 8)
                {
                    mudou = false;
                    foreach (string pre in ctx.PrefixosRuido)
                    {
                        if (ctx.MarcasProtegidas.Contains(pre)) continue;
                        foreach (string sep in new string[] { "_", "-" })
                        {
                            string cab = pre + sep;
                            if (s.StartsWith(cab, StringComparison.OrdinalIgnoreCase) && s.Length - cab.Length >= 6)
                            {
                                s = s.Substring(cab.Length);
                                mudou = true;
                                break;
                            }
                        }
                        if (mudou) break;
                    }
                    if (!mudou)
                    {
                        int pos = s.IndexOfAny(new[] { '_', '-' });
                        // With no listed prefix, a 1-4 character head before the first "_" or "-"
                        // goes when it has no vowel or is listed, looks like a code, is not
                        // protected and is not a material. "XYZ-Joelho 90" gives "Joelho 90".
                        if (pos > 0 && pos <= 4 && s.Length - pos - 1 >= 6)
                        {
                            string inicio = s.Substring(0, pos);
                            if ((!Normalizar(inicio).Any(c => "aeiou".IndexOf(c) >= 0) || ctx.PrefixosRuido.Contains(inicio))
                                && PareceCodigo(inicio)
                                && !ctx.MarcasProtegidas.Contains(inicio)
                                && !EhMaterialConhecido(inicio))
                            {
                                s = s.Substring(pos + 1);
                                mudou = true;
                            }
                        }
                    }
                }
            }
            s = Regex.Replace(s, "_+", " ");
            s = Regex.Replace(s, "\\s*-\\s*\\?\\s*$", "");
            // Numbers of six or more digits after a space are removed, unless that leaves fewer
            // than 2 characters.
            string semNumero = Regex.Replace(s, "\\s\\d{6,}\\b", "").Trim();
            if (semNumero.Length >= 2) s = semNumero;
            s = Regex.Replace(s, "\\s{2,}", " ");
            // Trims spaces, dashes, underscores, commas, semicolons and periods from both ends.
            s = s.Trim(' ', '-', '_', ',', ';', '.');
            return s;
        }

        public static string CombinarSemRepetir(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return (b ?? "").Trim();
            if (string.IsNullOrWhiteSpace(b)) return a.Trim();
            var vistas = new HashSet<string>(a.Split(' ').Select(Normalizar).Where(x => x.Length > 0));
            // Words of b whose normalized form already appears in a are dropped. "Joelho PVC" with
            // "Joelho 90" gives "Joelho PVC 90".
            List<string> novas = b.Split(' ').Where(w => !string.IsNullOrWhiteSpace(w) && !vistas.Contains(Normalizar(w))).ToList();
            if (novas.Count == 0) return a.Trim();
            return (a.Trim() + " " + string.Join(" ", novas)).Trim();
        }

        public static string Normalizar(string s)
        {
            // Null and empty return "" without touching the memo.
            if (string.IsNullOrEmpty(s)) return "";
            string r;
            if (_memoNormalizar.TryGetValue(s, out r)) return r;
            r = _NormalizarCru(s);
            _MemoAdd(_memoNormalizar, s, r);
            return r;
        }

        static void _MemoAdd<T>(ConcurrentDictionary<string, T> d, string k, T v)
        {
            // The count covers every text memo together. Crossing the ceiling clears them all
            // before this entry is stored, so the new entry survives.
            if (Interlocked.Increment(ref _memoTamanho) > MEMO_TETO) LimparMemoriasTexto();
            d[k] = v;
        }

        static ConcurrentDictionary<string, string> _MemoLimparDe(ContextoProjeto ctx)
        {
            int nPre = ctx.PrefixosRuido.Count;
            int nMarcas = ctx.MarcasProtegidas.Count;
            ConcurrentDictionary<string, string> atual = _memoLimpar;
            // The memo belongs to one context reference and its two list counts. Adding a prefix
            // or a mark starts a new memo.
            if (ReferenceEquals(_memoLimparCtx, ctx) && _memoLimparPre == nPre && _memoLimparMarcas == nMarcas) return atual;
            lock (_memoLimparTrava)
            {
                // Checked again under the lock so that concurrent callers with the same context
                // share one new dictionary.
                if (!ReferenceEquals(_memoLimparCtx, ctx) || _memoLimparPre != nPre || _memoLimparMarcas != nMarcas)
                {
                    _memoLimpar = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                    _memoLimparPre = nPre;
                    _memoLimparMarcas = nMarcas;
                    _memoLimparCtx = ctx;
                }
                return _memoLimpar;
            }
        }

        public static void LimparMemoriasTexto()
        {
            // Also reachable publicly. It clears the name, value and normalization memos and
            // resets the Limpar owner, so the next call starts fresh.
            _memoNormalizar.Clear();
            _memoNomeParam.Clear();
            _memoValor.Clear();
            lock (_memoLimparTrava)
            {
                _memoLimpar = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                _memoLimparCtx = null;
                _memoLimparPre = -1;
                _memoLimparMarcas = -1;
            }
            Interlocked.Exchange(ref _memoTamanho, 0);
        }

        static string _NormalizarCru(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits accented letters into a base letter and combining marks. Dropping the
            // marks turns "Válvula" into "valvula" and "ç" into "c".
            string decomposto = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposto.Length);
            foreach (char ch in decomposto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            }
            // Whitespace runs collapse to one space, so "  Válvula  Esfera" gives "valvula
            // esfera".
            return Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), "\\s+", " ");
        }

        // Le o valor do parametro independente do storage type: texto
        // direto, os demais formatados pelo AsValueString().
        static string _ValorTexto(Parameter p)
        {
            // Missing or valueless parameters give null, which callers treat as not found.
            if (p == null || !p.HasValue) return null;
            try
            {
                if (p.StorageType == StorageType.String) return (p.AsString() ?? "").Trim();
                var vs = p.AsValueString();
                return (vs ?? "").Trim();
            }
            catch { return null; }
        }

        public static int FamiliasAbertas { get { return _familiasAbertas; } }

        // Zera o cache das familias abertas por EditFamily.
        public static void LimparCacheFamilias()
        {
            // Also resets the opening counter and log, so up to MaxFamiliasAbertas new openings
            // are allowed again.
            _cacheFamilia.Clear();
            _familiasAbertas = 0;
            FamiliasAbertasOrdem.Clear();
        }

        // Supressao de dialogo durante a abertura de familia (EditFamily):
        // confirma so avisos e erros (DialogId com "Warn"/"Error"); os demais
        // dialogos passam normal. Liga antes do EditFamily e desliga depois:
        //   LigarSupressor(uiapp);
        //   try { ... doc.EditFamily(fam) ... }
        //   finally { DesligarSupressor(); }
        public static void LigarSupressor(UIApplication uiapp)
        {
            // A second call while subscribed is ignored, even with a different application.
            if (uiapp == null || _supressorLigado) return;
            _uiapp = uiapp;
            try
            {
                _uiapp.DialogBoxShowing += _AoMostrarDialogo;
                _supressorLigado = true;
            }
            catch { /* provider sem o evento exposto */ }
        }

        public static void DesligarSupressor()
        {
            if (!_supressorLigado || _uiapp == null) return;
            try { _uiapp.DialogBoxShowing -= _AoMostrarDialogo; } catch { }
            _supressorLigado = false;
            _uiapp = null;
            // Also clears the in-family flag in case a family opening was interrupted.
            _dentroDeEditFamily = false;
        }

        static void _AoMostrarDialogo(object s, DialogBoxShowingEventArgs e)
        {
            try
            {
                // Dialogs are handled only while OlharDentroDaFamilia is inside EditFamily, so a
                // subscription left on does not affect other work.
                if (!_dentroDeEditFamily) return;
                string ident = "";
                try { ident = e.DialogId ?? ""; } catch { }
                // Only dialogs whose DialogId contains "Warn" or "Error", ignoring case, are
                // answered. All others show normally.
                if (ident.IndexOf("Warn", StringComparison.OrdinalIgnoreCase) < 0
                    && ident.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0) return;
                // OverrideResult(1) = confirmar.
                e.OverrideResult(1);
            }
            catch { /* silencioso */ }
        }

        // Abre a familia (EditFamily) e colhe as familias aninhadas e a melhor
        // descricao interna. Resultado memoizado por titulo do documento + Id;
        // no maximo MaxFamiliasAbertas aberturas.
        public static ConteudoFamilia OlharDentroDaFamilia(Document doc, Family fam)
        {
            if (doc == null || fam == null) return null;
            string chave;
            // Keyed by title and family Id, unlike element keys, which also use the file path.
            try { chave = doc.Title + "|" + fam.Id.ToString(); }
            catch { return null; }
            ConteudoFamilia conteudo;
            if (_cacheFamilia.TryGetValue(chave, out conteudo)) return conteudo;
            conteudo = new ConteudoFamilia();
            // Once the cap is reached every new family returns empty content, and that empty
            // result is cached until LimparCacheFamilias.
            if (_familiasAbertas >= MaxFamiliasAbertas)
            {
                _cacheFamilia[chave] = conteudo;
                return conteudo;
            }
            Document famDoc = null;
            try
            {
                if (!fam.IsEditable)
                {
                    _cacheFamilia[chave] = conteudo;
                    return conteudo;
                }
                // Counted before EditFamily, so attempts that fail still use up the cap.
                _familiasAbertas++;
                try { FamiliasAbertasOrdem.Add(chave + " | " + ((Element)fam).Name); } catch { }
                _dentroDeEditFamily = true;
                famDoc = doc.EditFamily(fam);
                if (famDoc == null)
                {
                    _cacheFamilia[chave] = conteudo;
                    return conteudo;
                }
                try
                {
                    // Collects the distinct family names of every FamilyInstance placed inside the
                    // family document.
                    foreach (Element x in new FilteredElementCollector(famDoc).OfClass(typeof(FamilyInstance)).ToElements())
                    {
                        var fi = x as FamilyInstance;
                        if (fi == null || fi.Symbol == null) continue;
                        string nomeFam = fi.Symbol.FamilyName;
                        if (!string.IsNullOrWhiteSpace(nomeFam) && !conteudo.Aninhadas.Contains(nomeFam))
                            conteudo.Aninhadas.Add(nomeFam);
                    }
                }
                catch { }
                try
                {
                    FamilyManager fm = famDoc.FamilyManager;
                    if (fm != null)
                    {
                        // Starts at VETO, so any string parameter with a scored name and a
                        // non-vetoed value beats it. The highest name-plus-value score of the
                        // current type wins.
                        int melhor = VETO;
                        foreach (FamilyParameter fp in fm.Parameters)
                        {
                            try
                            {
                                if (fp.StorageType != StorageType.String) continue;
                                int notaNome = PontuarNomeParametro(fp.Definition != null ? fp.Definition.Name : "");
                                if (notaNome <= VETO) continue;
                                FamilyType atual = fm.CurrentType;
                                if (atual == null) continue;
                                string valor = atual.AsString(fp);
                                if (string.IsNullOrWhiteSpace(valor)) continue;
                                int nota = notaNome + PontuarValor(valor);
                                if (nota > melhor)
                                {
                                    melhor = nota;
                                    conteudo.DescricaoInterna = valor.Trim();
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
            finally
            {
                // Closes the family document without saving and clears the in-family flag, even
                // when reading failed.
                _dentroDeEditFamily = false;
                if (famDoc != null)
                {
                    try { famDoc.Close(false); } catch { }
                }
            }
            _cacheFamilia[chave] = conteudo;
            return conteudo;
        }

        // Resolver com recurso ao conteudo da familia quando o nome e fraco.
        public static ResultadoNome ResolverProfundo(Document doc, Element el, ElementType tipo, ContextoProjeto ctx = null, int limiarFraco = 60)
        {
            ResultadoNome atual = Resolver(el, tipo, ctx, null);
            // Names scoring at or above the threshold (60 by default) are returned without opening
            // the family.
            if (atual != null && atual.Score >= limiarFraco) return atual;
            var simbolo = tipo as FamilySymbol;
            // Only loadable family types can be opened. System types return the ordinary result.
            if (simbolo == null || simbolo.Family == null) return atual;
            ConteudoFamilia conteudo = OlharDentroDaFamilia(doc, simbolo.Family);
            if (conteudo == null) return atual;
            if (!string.IsNullOrWhiteSpace(conteudo.DescricaoInterna))
            {
                string desc = Limpar(conteudo.DescricaoInterna, ctx);
                // A usable inner description replaces the name with a fixed score of 95, whatever
                // the current result scored.
                if (!string.IsNullOrWhiteSpace(desc) && PontuarValor(desc) > VETO)
                    return new ResultadoNome { Nome = desc, Bruto = conteudo.DescricaoInterna, Fonte = "dentro-da-familia:descricao", Score = 95 };
            }
            // Nested family names are tried only when there was no result or it scored below 40.
            if (conteudo.Aninhadas.Count > 0 && (atual == null || atual.Score < 40))
            {
                string melhor = null;
                int melhorNota = VETO;
                foreach (string aninhada in conteudo.Aninhadas)
                {
                    string limpo = Limpar(aninhada, ctx);
                    int nota = PontuarValor(limpo);
                    if (nota > melhorNota)
                    {
                        melhorNota = nota;
                        melhor = limpo;
                    }
                }
                if (!string.IsNullOrWhiteSpace(melhor) && melhorNota > VETO)
                {
                    // The best nested name is appended to the current name, or used alone when the
                    // current name is empty, with a fixed score of 45.
                    string baseNome = atual != null && !string.IsNullOrWhiteSpace(atual.Nome) ? atual.Nome : melhor;
                    return new ResultadoNome { Nome = CombinarSemRepetir(baseNome, melhor), Bruto = melhor, Fonte = "dentro-da-familia:aninhada", Score = 45 };
                }
            }
            return atual;
        }
    }
}
