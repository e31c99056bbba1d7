/*
 * Nested data types of the pipe detailing engine, shared by the other parts of the class. Apart
 * from the ObstaculoRect factories and PossibilidadeTagTubo.Rotulo, they only hold state in public
 * fields that other code fills and reads. Plano and PossibilidadeTagTubo describe a tag box in the
 * view's UV plane. EscolhaTuboNego and ItemFilaTubo tie a pipe to its fan of candidates and to the
 * index the negotiation moves. The remaining classes carry negotiation bookkeeping, flow network
 * recipes and correction state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // Tipos aninhados do motor de tubos: o formato de cada um sai dos inicializadores e dos usos
    // nas outras pecas da classe.
    public partial class Detalhamento
    {
        // plano de uma tag: tubo, simbolo e a caixa da tag no plano UV da vista
        internal sealed class Plano
        {
            /// <summary>
            /// plano is a class with no Equals or GetHashCode override, so dictionaries keyed by
            /// it, such as the D-343 middle set, match by reference; a copy with equal fields is
            /// not found.
            /// </summary>
            public Element Pipe;
            public FamilySymbol Sym;
            public double UTag, VTag;
            public double UPipe, VPipe;
            public XYZ RefPt;
            public double AabbHalfU, AabbHalfV;
            public double TagW, TagH;
            public double DuDir, DvDir;
            public double HeadOffU, HeadOffV;
            /// <summary>
            /// nullable, so besides forcing the leader on or off there is a third state where
            /// neither is forced.
            /// </summary>
            public bool? ForcarLeader;
            public double OffsetMm;
            public int OffsetSentido;
            public string Modelo;
        }

        // simbolo de tag com o sentido da seta (1 = →↑, -1 = ←↓) e a posicao (1 = abaixo, -1 = acima)
        internal sealed class SymClass
        {
            public FamilySymbol Sym;
            public int Sentido;
            public int Pos;
            public string Modelo;
            public double OffsetMm;
        }

        /// <summary>
        /// a tag type tied to a direction and position pair in the same 1/-1 coding that SymClass
        /// uses.
        /// </summary>
        internal sealed class TipoDaFamiliaTubo
        {
            public string Tipo;
            public int Sentido;
            public int Pos;
            public Element Ref;
        }

        /// <summary>
        /// like TipoDaFamiliaTubo but pointing at an element instead of a type name, plus a flag
        /// for a sibling symbol.
        /// </summary>
        internal sealed class SimboloDoModeloTubo
        {
            public Element Ref;
            public int Sentido;
            public int Pos;
            public bool Irmao;
        }

        // obstaculo no plano UV: centro, meias medidas e giro
        private struct ObstaculoRect
        {
            public double cU;
            public double cV;
            public double hU;
            public double hV;
            /// <summary>
            /// cos and sin of the angle are stored instead of the angle, so overlap tests never
            /// call trig per query.
            /// </summary>
            public double cosA;
            public double sinA;
            public long id;
            /// <summary>
            /// neither factory sets tipo, so a rectangle built by them carries the enum's default
            /// value until someone assigns it.
            /// </summary>
            public TipoObstaculoTubo tipo;

            /// <summary>
            /// turns min/max corners into centre and half sizes with no rotation, e.g. uMin 0, vMin
            /// 2, uMax 4, vMax 6 gives cU 2, cV 4, hU 2, hV 2, cos 1, sin 0.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU = (uMin + uMax) * 0.5,
                    cV = (vMin + vMax) * 0.5,
                    hU = (uMax - uMin) * 0.5,
                    hV = (vMax - vMin) * 0.5,
                    cosA = 1,
                    sinA = 0,
                    id = id
                };
            }

            // hLen ao longo do angulo, hWid atravessado; as duas sao meias medidas
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id)
            {
                // angle in radians; at 0 the result equals the AABB form, at pi/2 cos is about 0
                // and sin 1, so hLen then lies along V.
                return new ObstaculoRect
                {
                    cU = cU,
                    cV = cV,
                    hU = hLen,
                    hV = hWid,
                    cosA = Math.Cos(angRad),
                    sinA = Math.Sin(angRad),
                    id = id
                };
            }
        }

        // uma posicao candidata da tag: caixa girada, leader e as notas da escolha
        internal sealed class PossibilidadeTagTubo
        {
            public double u, v;
            public double cosT, sinT;
            public double meiaLen, meiaAlt;
            public double w, h;
            public double offU, offV;
            public double aabbHU, aabbHV;
            public double envUMin, envUMax, envVMin, envVMax;
            /// <summary>
            /// s is the offset along the pipe that the diary label prints.
            /// </summary>
            public double s, n;
            public int variante;
            public int fase;
            public int degrau;
            public string altura;
            /// <summary>
            /// the arrow or position sign of this candidate, in the 1/-1 coding of SymClass.
            /// </summary>
            public int sinal;
            public bool alturaPreferida;
            public bool modeloMeio;
            /// <summary>
            /// shared reference to the symbol choice; several candidates may point to the same
            /// SymClass.
            /// </summary>
            public SymClass sym;
            public bool comLeader;
            public double ldU0, ldV0, ldU1, ldV1;
            public double leaderMm;
            public double distMm;
            /// <summary>
            /// nota and the other integer scores and weights below are the terms the negotiation
            /// weighs when it compares candidates.
            /// </summary>
            public int nota;
            public int notaLeader;
            public int notaRegua;
            public int penalPref;
            public int geracao;
            public int idNego;
            public bool cabecaAnotacao;
            public int anel;
            public int pesoAnelD388;
            public int pesoApertoPonta;
            public bool alemDaPonta;

            // rotulo do diario: altura, fase e deslocamento ao longo do tubo
            public string Rotulo
            {
                // the invariant culture keeps a dot as decimal separator and 0.### trims to three
                // places, e.g. altura null, fase 2, s 0.5 gives "? c/ leader s=0.5".
                get { return (altura ?? "?") + (fase == 2 ? " c/ leader" : "") + " s=" + s.ToString("0.###", CultureInfo.InvariantCulture); }
            }
        }

        // escolha de um tubo na negociacao: o leque de possibilidades e o indice escolhido
        internal sealed class EscolhaTuboNego
        {
            public long id;
            /// <summary>
            /// index into leque; GuardarUniversoNegociacaoTubo sets it and idxPartida to the same
            /// START index, -1 when the pipe has no START, so comparing both shows whether the
            /// negotiation moved the choice.
            /// </summary>
            public int idx;
            public int idxPartida;
            public List<PossibilidadeTagTubo> leque;
            /// <summary>
            /// ids of elements this pipe's candidates do not count as collisions.
            /// </summary>
            public HashSet<long> ignorar;
            public double dimReguaMm;
            /// <summary>
            /// not set by GuardarUniversoNegociacaoTubo, so it stays 0 until other code writes it.
            /// </summary>
            public int iaOrdem;
        }

        /// <summary>
        /// one entry of the queue passed to ConsolidarENormalizarTubos: the pipe, its START plan,
        /// its negotiation choice and arrow geometry.
        /// </summary>
        internal sealed class ItemFilaTubo
        {
            public Element Pipe;
            public Plano Start;
            public EscolhaTuboNego Esc;
            public GeoFlechaTubo Flecha;
        }

        // tag da correcao negociada: a caixa lida, o segmento do tubo e o desenho
        internal sealed class TagCorrNegoTubo
        {
            public long IdTubo;
            public double UMin, UMax, VMin, VMax;
            public double HeadU, HeadV;
            public double HeadPlanU, HeadPlanV;
            public bool TemCabeca;
            public bool TemSegmento;
            public double SegU0, SegV0, SegU1, SegV1;
            public double DuDir, DvDir;
            public double AoLongo;
            /// <summary>
            /// candidate references, not copies: when they point at objects held in a leque, edits
            /// through them show there too.
            /// </summary>
            public PossibilidadeTagTubo Base;
            public PossibilidadeTagTubo Des;
            public PossibilidadeTagTubo DesEntrada;
            public PossibilidadeTagTubo Poss;
            public bool LeaderDesenho;
            public bool Medida;
            public bool Movida;
            public bool Fixa;
            public bool Confirmada;
            /// <summary>
            /// divergence between read and planned positions, split into the along-pipe and
            /// perpendicular parts below.
            /// </summary>
            public double DivMm;
            public double DivAoLongoMm;
            public double DivPerpMm;
        }

        internal sealed class ModeloResolvidoTubo
        {
            public int Indice;
            public string Nome;
            public string Posicao;
            public string Familia;
            public ListaMateriaisCore.CondicoesAvancadas.No Condicoes;
            public bool SemCondicao;
            public bool Explicito;
            public double OffsetPositivoMm;
            public double OffsetNegativoMm;
            public int Irmaos;
            public int TiposNaoAchados;
            /// <summary>
            /// starts as an empty list, so callers can add symbols without a null check.
            /// </summary>
            public List<SymClass> Syms = new List<SymClass>();
        }

        internal sealed class CasamentoTubo
        {
            public List<ModeloResolvidoTubo> Lista;
            /// <summary>
            /// one flag per entry of the model list this match was built against.
            /// </summary>
            public bool[] Casa;
        }

        // conector de duto no corte D343: redondo pelo raio, retangular pelos eixos
        internal sealed class ConectorDutoD343
        {
            public bool Redondo;
            public double Raio;
            public double W, H;
            public double Xx, Xy, Xz;
            public double Yx, Yy, Yz;
        }

        internal sealed class PontasFluxoD0711
        {
            public XYZ Low;
            public XYZ High;
            public XYZ HighAntesInversao;
            /// <summary>
            /// side marker stored with the flow ends; HighAntesInversao keeps the high end as it
            /// was before it was swapped.
            /// </summary>
            public int LadoD245;
        }

        // receita de um elemento da rede de fluxo guardada no lote
        internal sealed class ReceitaElemFluxo
        {
            public long Cat;
            public string Pt;
            public double Dx, Dy, Dz;
            public double[] Bb;
            public bool Tubo;
            public bool Placa;
            public bool Reservatorio;
            public bool Retorno;
            /// <summary>
            /// starts empty; one ReceitaConFluxo per connector of the element.
            /// </summary>
            public List<ReceitaConFluxo> Cons = new List<ReceitaConFluxo>();
        }

        // conector da receita: posicao, direcao, e as ligacoes fisicas lidas
        internal sealed class ReceitaConFluxo
        {
            public int Chave;
            public double X, Y, Z;
            public double DX, DY, DZ;
            public bool TemDir;
            public bool Dentro;
            public string Nome;
            public string Tipo;
            public long[] Fe;
            public int[] Fc;
            /// <summary>
            /// nullable, so a connector with no flow value read stays distinct from any numeric
            /// value.
            /// </summary>
            public int? Fluxo;
        }

        // geometria da flecha de um tubo no plano UV
        internal sealed class GeoFlechaTubo
        {
            public XYZ Mid;
            public double UMid, VMid;
            public double DuPipe, DvPipe;
            public double DuPerp, DvPerp;
            public double LenUv;
            public double RaioTubo;
            public double Margem;
            public double FatorCabe;
            public int SentidoAlvo;
            public HashSet<long> Ignorar;
            public Artemis.FrontEnd.Shared.ContextoConexao Contexto;
            /// <summary>
            /// separate flag next to Contexto, since a null context alone cannot tell whether it
            /// was read.
            /// </summary>
            public bool ContextoLido;
            // o tubo nao tem tag de texto na lista (so a flecha serve)
            public bool SemTextoDaLista;
        }

        // o que a preparacao de um tubo entrega a varredura das posicoes
        internal sealed class PreparoTagTubo
        {
            public Element Pipe;
            public XYZ Mid;
            public double UMid, VMid;
            public double DuPipe, DvPipe;
            public double DuPerp, DvPerp;
            public double LenUv;
            public double RaioTubo;
            public double Margem;
            public int SentidoAlvo;
            public int Regiao;
            public bool ComInc;
            public bool OkVar;
            /// <summary>
            /// paired with OkVar; holds the text used when no variant fits.
            /// </summary>
            public string SemVariante;
            public string[] Posicoes;
            /// <summary>
            /// one symbol list per entry of Posicoes, by the same index.
            /// </summary>
            public List<SymClass>[] Variantes;
            public HashSet<long> Ignorar;
        }

        internal sealed class EstadoCorrecaoD343Tubo
        {
            /// <summary>
            /// Pendente and Feito record the state of the D343 correction; Passos counts its steps.
            /// </summary>
            public bool Pendente;
            public bool Feito;
            public int Passos;
            public double PreU, PreV;
            public double Mu, Mv;
            public double SomaU, SomaV;
            public double MelhorSomaU, MelhorSomaV;
            /// <summary>
            /// best residual reached so far, kept with the sums that produced it next to the start
            /// and end residuals.
            /// </summary>
            public double MelhorRes;
            public double ResIni, ResFim;
            public double B00, B01, B10, B11;
        }

        internal sealed class HerancaNegociacaoTubo
        {
            public bool Persistente;
            public int N;
            public int[] Tamanho;
            public int[] Versao;
            public long Celulas;
            public long CelulasMax;
            public long NaoGuardadas;
            public int Solturas;
            public int Reordenacoes;
            public int[] ConjuntoDe;
            public long Consultas;
            public long Novas;
            public int Clusters;
            public int SementesTentadas;
            public int SementesAdotadas;
            public int FusoesSemeadas;
            public long MortosHerdados;
            public long MortosFiltro;
            /// <summary>
            /// readonly collections: the references never change after construction, so they are
            /// never null, but their contents can be cleared and refilled between rounds.
            /// </summary>
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNegoTubo> Mortos = new List<MortosDoFiltroNegoTubo>();
            public readonly List<ConjuntoNegociadoTubo> Conjuntos = new List<ConjuntoNegociadoTubo>();
        }

        internal sealed class MortosDoFiltroNegoTubo
        {
            public int[] Membros;
            public int[] Dominio;
            public int[] VersaoDe;
            public HashSet<int> Conjunto;
            public HashSet<int>[] Ids;
        }

        internal sealed class ConjuntoNegociadoTubo
        {
            public int Id;
            public int Tags;
            public int Fronteira;
            public bool Livre;
        }

        internal sealed class EstatisticaBuscaNegoTubo
        {
            public long Nos;
            public long Completas;
            public long PodaConflito;
            public long PodaCusto;
            public long PodaBeco;
            public int Chamadas;
            public int Vazias;
            public int Truncadas;
            public bool UltimaPorTempo;
            /// <summary>
            /// T4 holds the yield stop rule; UltimaPorT4 and UltimaPorTempo say whether the last
            /// search stopped by that rule or by time.
            /// </summary>
            public ParadaRendimentoNego T4;
            public bool UltimaPorT4;
        }

        internal sealed class EspeculadoNegoTubo
        {
            public int[] Comp;
            public int[] IdxMembros;
            public long Pares;
            public int Movimentos;
            public bool Terminal;
            public bool Esgotado;
            public bool Juntado;
            public ReguaGuardadaTubo Regua;
            public CtxTarefaNegoTubo Ctx;
            /// <summary>
            /// an error from a speculative task is stored here as data instead of escaping the
            /// task.
            /// </summary>
            public Exception Erro;
            public string LinhaSolturaT5;
        }

        internal sealed class FotoRodadaTubo
        {
            public bool[] Congelado;
            public int Solturas;
        }

        internal sealed class SecaoNegoTubo
        {
            public long CelulasFoto;
            public long CelulasMax;
            public bool Unico;
            public RelogioMotor Sw;
            public long L1MbPorTarefa;
            public CultureInfo Cultura;
            public CultureInfo CulturaUi;
            /// <summary>
            /// volatile, so a write from one thread is seen by the others without caching, letting
            /// parallel negotiation work see an abort request.
            /// </summary>
            public volatile bool Aborto;
            public int Reservadas;
        }

        internal sealed class ReguaGuardadaTubo
        {
            /// <summary>
            /// the stored ruler counts only while Valida is set; PorTukey marks how its limit was
            /// derived.
            /// </summary>
            public bool Valida;
            public int K;
            public double Dim;
            public double Degrau;
            public double Limite;
            public int NotaMax;
            public int Pagaram;
            public bool PorTukey;
        }

        internal sealed class ContextoConjuntaTubo
        {
            public List<Detalhamento> Passadas;
            public List<EscolhaTuboNego> Todas;
            /// <summary>
            /// indexes and counts from before the joint pass, so Ficou and the after count can be
            /// compared with them.
            /// </summary>
            public int[] AntesIdx;
            public int[] AntesPart;
            public int Antes;
            public int Depois;
            public bool Ficou;
            public long Ms;
        }

        // grade 3D das caixas da rede de fluxo do documento
        internal sealed class GradeFluxoDoc
        {
            /// <summary>
            /// cell size of the grid, 1.0 unless changed before filling.
            /// </summary>
            public double Cel = 1.0;
            public readonly List<long> Ids = new List<long>();
            public readonly List<double[]> Bbs = new List<double[]>();
            /// <summary>
            /// grid cell key to positions in the Ids and Bbs lists, which grow together; Grandes
            /// holds positions kept outside the cells.
            /// </summary>
            public readonly Dictionary<long, List<int>> Grade = new Dictionary<long, List<int>>();
            public readonly List<int> Grandes = new List<int>();
        }
    }
}
