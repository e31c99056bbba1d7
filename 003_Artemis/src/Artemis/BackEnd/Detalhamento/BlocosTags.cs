using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#region estrutura principal

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Elemento do grupo: id do anotativo e o RETANGULO exato no mundo (o que cada tag OCUPA).</summary>
    public sealed class ElemBloco
    {
        public long Id;
        /// <summary>
        /// Au and Av are the lower-left corner of the rectangle, not its centre.
        /// </summary>
        public double Au, Av, W, H;   // A = origem (Au,Av); retangulo [Au,Au+W]x[Av,Av+H]
        public bool TemCorpo;         // o corpo do proprio elemento tambem e considerado?
        public double BuMin, BvMin, BuMax, BvMax;   // caixa do corpo em coords do grupo (se TemCorpo)
    }

    /// <summary>Parametros da disposicao em blocos.</summary>
    public sealed class ParamBlocos
    {
        public double FtPorMm = 1.0;
        public double FolgaMm = 1.0;
        public double AfastMinMm = 4.0;
        public double AfastMaxMm = 40.0;
        public double PassoMm = 1.5;        // passo do afastamento
        public double RaioGrupoMm = 30.0;
        public double MargemCropMm = 2.0;   // bounding da viewport
        public double FolgaObstMm = 0.5;    // threshold de overlap obstaculo
        /// <summary>
        /// The vertical offset per slot is this fraction times H. With H = 3 mm, each step is 1.05
        /// mm.
        /// </summary>
        public double CascataPassoW = 0.35; // desnivel por slot da cascata, x H
        public double EscalonadoW = 0.5;
        public List<string> Familias = new List<string>(ConfigBlocos.FAMILIAS_PADRAO);
        public int KMin = 2;    // densidade minima do bloco (menor = grupo isolado)
        public int MsOrcamento = 1500;  // orcamento de tempo por grupo, em ms
        public double AfastamentoMm = 10.0; // afastamento por item, em mm
        public double FolgaPontaMm = 1.0;
        /// <summary>
        /// The enumeration counts valid candidates only after the first valid one appears, and
        /// stops once this many have accumulated.
        /// </summary>
        public int ValidosParaEscolher = 6; // validos acumulados para encerrar a enumeracao do grupo (apos o 1o valido)
        /// <summary>
        /// This caps the candidates tried after the first valid one, so enumeration still ends if
        /// few valid candidates turn up.
        /// </summary>
        public int CandidatosAposPrimeiro = 400; // teto de candidatos tentados por grupo depois do 1o valido
    }

    /// <summary>Um slot da pegada: elemento + posicao final da cabeca.</summary>
    public sealed class SlotBloco
    {
        public int Elem;
        public long Id;
        public double Hu, Hv, W, H;
        public double Cu, Cv;               // cabeca ATUAL (posicao atual antes do refino)
        public double Tu, Tv;               // alvo (ponta) ATUAL — o que a poligonal conecta
        public bool PrimeiroVertical;
    }

    /// <summary>Bloco aceito: lista de slots (sequencia de escrita) + metadados.</summary>
    public sealed class BlocoBloco
    {
        public string Familia = "";
        public string Lado = "";
        public bool Espelho;
        public List<SlotBloco> Slots = new();
        public double Custo;
        public double Folga;
        public int Densidade;
    }

    /// <summary>Resultado da disposicao em blocos.</summary>
    public sealed class ResultadoBlocos
    {
        public int Grupos;
        public int Tentados;                // blocos x densidades explicitamente TENTADOS (colocados + recusados)
        public int Aceitos;
        public int Colocadas;
        public int Total;
        public int Fora;
        public long Posicoes;
        public long CruzaFisico;
        public long Ms;
        public bool EstourouTempo;
        public SortedDictionary<int, int> TamGrupos = new();
        public List<BlocoBloco> Blocos = new();
        public int KMin = 2;
        public int ForaRecorte;
        public int SemCaixa;
        public int Afastados;
        // diagnostico das recusas
        public long RejRecorte, RejCabeca, RejLinhaLinha, RejLinhaCabeca, RejLinhaCorpo, RejLinhaDuro, RejLinhaFisico, RejLinhaAceita;
        public double AfastamentoFt;
        public double AfastamentoMmLog;

        public string Motivos()
        {
            // Each entry prints as count x size. {1:5, 3:2} gives "5x1 2x3", in ascending size
            // order because the dictionary is sorted.
            string tam = TamGrupos.Count == 0 ? "-" : string.Join(" ", TamGrupos.Select(kv => kv.Value.ToString(CultureInfo.InvariantCulture) + "x" + kv.Key.ToString(CultureInfo.InvariantCulture)));
            // Counts the groups whose size is below KMin. With KMin = 2 and TamGrupos {1:5, 3:2},
            // small is 5.
            int small = TamGrupos.Where(kv => kv.Key < KMin).Sum(kv => kv.Value);
            var rej = new List<string>();
            // Rejection counters that are zero are left out, so an empty list prints as "nenhuma".
            Action<string, long> add = (n, v) => { if (v > 0) { rej.Add(n + " " + v.ToString(CultureInfo.InvariantCulture)); } };
            add("recorte", RejRecorte); add("cabeca", RejCabeca);
            add("linha x fisico", RejLinhaFisico); add("linha x corpo alheio", RejLinhaCorpo); add("linha x anotacao", RejLinhaDuro);
            add("linha x linha", RejLinhaLinha); add("linha x cabeca", RejLinhaCabeca); add("linha x ja aceita", RejLinhaAceita);
            return string.Format(CultureInfo.InvariantCulture,
                "grupos por tamanho {0} (bloco = {1}+ tags: {2} grupo(s) menor(es) nao formam bloco) | {3} fora do recorte, {4} sem caixa de tag | recusas: {5} | afastados {6} de {7} (>= {8:0.#} mm)",
                tam, KMin, small, ForaRecorte, SemCaixa, rej.Count == 0 ? "nenhuma" : string.Join(", ", rej), Afastados, Aceitos, AfastamentoMmLog);
        }

        /// <summary>
        /// Returns the element indices covered by the accepted blocks. An element in several blocks
        /// is counted once.
        /// </summary>
        public HashSet<int> ElemsColocados()
        {
            var set = new HashSet<int>();
            foreach (BlocoBloco b in Blocos) { foreach (SlotBloco s in b.Slots) { set.Add(s.Elem); } }
            return set;
        }

        public string Resumo(string tipo, string vista)
        {
            // Families are ordered by ordinal comparison so the summary is identical across
            // cultures. Each entry lists its block sizes, for example "coluna 2 (3/4)".
            IEnumerable<string> blocos = Blocos.GroupBy(b => b.Familia).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + " " + g.Count() + " (" + string.Join("/", g.Select(b => b.Slots.Count.ToString(CultureInfo.InvariantCulture))) + ")");
            return string.Format(CultureInfo.InvariantCulture,
                "[BLOCOS] ({0}) vista {1}: {2} grupo(s), {3} bloco(s) tentado(s), {4} aceito(s), {5} de {6} tag(s) colocada(s) | {7} posicao(oes) da pegada, {8} linha(s) x fisico em bloco aceito (D-412: proibido) | {9} ms{10}{11} | resto ({12}) segue o motor de sempre | {13}",
                tipo, vista, Grupos, Tentados, Aceitos, Colocadas, Total, Posicoes, CruzaFisico, Ms, EstourouTempo ? " (TETO DE TEMPO)" : "", Aceitos > 0 ? " | " + string.Join(", ", blocos) : "", Total - Colocadas, Motivos());
        }
    }

    /// <summary>Configuração validada da disposição em blocos.</summary>
    public sealed class ConfigBlocosValores
    {
        public bool Ligado => Modo == ConfigBlocos.MODO_PRIMEIRO;
        public bool LigadoPara(string tipoVista)
        {
            // All four conditions must hold: the mode is on, the view type is non-empty, it is in
            // Vistas (case-insensitive), and at least one family survived validation.
            return Ligado && !string.IsNullOrEmpty(tipoVista) && Vistas.Contains(tipoVista) && Familias.Count > 0;
        }
        public string Modo = ConfigBlocos.MODO_DESLIGADO;
        public HashSet<string> Vistas = new HashSet<string>(ConfigBlocos.VISTAS_PADRAO, StringComparer.OrdinalIgnoreCase);
        public List<string> Familias = new List<string>(ConfigBlocos.FAMILIAS_PADRAO);
        public int Ms = 1500;
        public double AfastamentoMm = 10.0;
    }

    /// <summary>Configuração da disposição em blocos: modo, vistas, famílias, orçamento de tempo e afastamento.</summary>
    public static class ConfigBlocos
    {
        public const string CHAVE_MODO = "disposicao_blocos_modo";
        public const string CHAVE_VISTAS = "disposicao_blocos_vistas";
        public const string CHAVE_FAMILIAS = "disposicao_blocos_familias";
        public const string CHAVE_MS = "disposicao_blocos_ms";
        public const string CHAVE_AFASTAMENTO = "disposicao_blocos_afastamento_mm";
        public const double AFASTAMENTO_PADRAO_MM = 10.0;
        public const string MODO_DESLIGADO = "desligado";
        public const string MODO_PRIMEIRO = "primeiro";
        // embutidas = vistas padrao, familias padrao, ms 1500; modo default = desligado
        public static readonly string[] VISTAS_PADRAO = new[] { "3d", "corte", "elevacao" };
        public static readonly string[] FAMILIAS_PADRAO = new[] { "coluna", "cascata", "escalonado", "linha", "split" };
        /// <summary>
        /// "lateral" is accepted when configured explicitly but is not in the default family list.
        /// </summary>
        public static readonly string[] FAMILIAS_CONHECIDAS = new[] { "coluna", "cascata", "escalonado", "linha", "split", "lateral" };
        public static ConfigBlocosValores Ler()
        {
            var c = new ConfigBlocosValores();
            string raw = CfgLeitura.LerStrCfg(CHAVE_MODO, MODO_DESLIGADO) ?? "";
            raw = raw.Trim().ToLowerInvariant();
            // Only the exact word "primeiro", after trimming and lowercasing, turns the feature
            // on. A blank or missing value, or any typo, leaves it off.
            c.Modo = raw == MODO_PRIMEIRO ? MODO_PRIMEIRO : MODO_DESLIGADO;   // qualquer outro valor = desligado
            string vs = CfgLeitura.LerStrCfg(CHAVE_VISTAS, "");
            // A non-blank list replaces the default views entirely, and each entry is normalised
            // first, so "cortes" or "3" still match "corte" or "3d".
            if (!string.IsNullOrWhiteSpace(vs)) { c.Vistas = new HashSet<string>(Lista(vs).Select(NormVista), StringComparer.OrdinalIgnoreCase); }
            string fs = CfgLeitura.LerStrCfg(CHAVE_FAMILIAS, "");
            if (!string.IsNullOrWhiteSpace(fs))
            {
                // Unknown names are silently dropped, so a list with no known family leaves
                // Familias empty, and LigadoPara then returns false for every view even when the
                // mode is on.
                c.Familias = Lista(fs).Select(s => s.ToLowerInvariant()).Where(s => Array.Exists(FAMILIAS_CONHECIDAS, f => f == s)).Distinct().ToList();
            }
            int ms = CfgLeitura.LerIntCfg(CHAVE_MS, 1500);
            // Clamped to [50, 60000] ms. A configured 10 becomes 50 and 120000 becomes 60000.
            c.Ms = Math.Max(50, Math.Min(60000, ms));
            double af = CfgLeitura.LerDoubleCfg(CHAVE_AFASTAMENTO, AFASTAMENTO_PADRAO_MM);
            // NaN falls back to the default. Any other value is clamped to [0, 60] mm, so -5
            // becomes 0 and 100 becomes 60.
            c.AfastamentoMm = double.IsNaN(af) ? AFASTAMENTO_PADRAO_MM : Math.Max(0.0, Math.Min(60.0, af));
            return c;
        }
        /// <summary>
        /// Commas, semicolons, spaces and pipes all separate entries, and empty pieces are skipped.
        /// </summary>
        static IEnumerable<string> Lista(string s) { return s.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0); }
        static string NormVista(string s)
        {
            s = s.Trim().ToLowerInvariant();
            // Plural and accented spellings are mapped to the same keys as VISTAS_PADRAO.
            if (s == "elevação" || s == "elevacoes" || s == "elevações") { return "elevacao"; }
            if (s == "cortes") { return "corte"; }
            if (s == "plantas") { return "planta"; }
            if (s == "3") { return "3d"; }
            return s;
        }
    }
}
#endregion
