using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // Tipos aninhados da peca base: as passadas e sessoes de tag, o estado dos modelos, a
    // telemetria da cabeca e o indice dos obstaculos. O formato sai dos usos nas outras pecas.
    public partial class Detalhamento
    {
        // uma sessao de tag configurada na aba, com as contas que a passada dela deixa no diario
        internal sealed class SessaoDaPassadaTubo
        {
            public Artemis.FrontEnd.Shared.SessaoTagTubo Sessao;
            public List<Artemis.FrontEnd.Shared.ModeloTagTubo> Modelos;
            public int Ativos;
            public string Chave;
            public readonly List<string> Pares = new List<string>();
            public bool SoSeta;
            public int ModelosSoSeta;
            public string Fim;
            public long Ms;
            public int TubosNaVista, JaTagueados, Elegiveis, ForaDoUsar, PuladosPbl, PuladosSetaDaPrincipal;
            public int Planejados, Lancadas, Fixas, ParesFixasAntes, ParesFixasDepois, MedidasNovas, MedidasHerdadas;

            public string Id { get { return Sessao?.Id; } }
            public string Nome { get { return Sessao?.Nome; } }
            public string Usar { get { return Sessao?.Usar; } }
        }

        // o que as passadas de uma vista dividem: a principal, as sessoes e o que ja foi lancado
        internal sealed class ContextoPassadasTubo
        {
            public string Aba;
            public bool PrincipalLigada, FiltraCom, FiltraSem;
            public List<SessaoDaPassadaTubo> Sessoes = new List<SessaoDaPassadaTubo>();
            public int SessoesNoCfg, Desligadas, SemModeloAtivo;
            public string FalhaD363;
            public readonly List<ElementId> TagsAnteriores = new List<ElementId>();
            public readonly Dictionary<long, double[]> RetangulosPlanejados = new Dictionary<long, double[]>();
            public readonly List<long> IdsDaPrincipal = new List<long>();
            public HashSet<string> ParesDaPrincipal, ParesIsentosDaPrincipal, ParesPorSentidoDaPrincipal;
            public int IsentosPrincipal, LancadasPrincipal, ParesIrmaos, ParesRepetidosComPrincipal;
            public long MsPrincipal;
            public readonly Dictionary<long, Dictionary<long, (double, double, double, double)>> Medidas =
                new Dictionary<long, Dictionary<long, (double, double, double, double)>>();
            public HashSet<string> MedidasDePonto;
            public HashSet<long> UniversoDaVista;
            public long VistaDoUniverso;
            public string QuemGravouUniverso;
        }

        // um candidato a flecha de fluxo: o tubo e a geometria da flecha nele
        internal sealed class CandidatoFlechaTubo
        {
            public Element Pipe;
            public GeoFlechaTubo Geo;
        }

        // uma tag criada com leader: onde a cabeca foi pedida, lida logo depois e no fim
        internal sealed class CabecaCreateTubo
        {
            public IndependentTag Tag;
            public XYZ PtHead;
            public double UPed, VPed, DuDir, DvDir;
            public double[] Criado, Fim;
            public double Caixa = double.NaN;
            public string Retrato, Estado;
        }

        internal sealed class TelemetriaCabecaCreateTubo
        {
            public int Lotes, TagsNoLote, ComLeader, SemLeitura, NCriado, NFinal, ForaAposCreate, ForaFinal, NoPlanoFinal;
            public int JaNoLugar, Reatribuidas, NaoReatribuidas, NaoConferidas, FalhaEscrita, RollBacks, RetratoParcial;
            public int Voltaram, VoltouCabeca, VoltouCaixa, VoltouCarona, VoltouRetrato;
            public int CaixaConferivel, CaixaDiagonal, CaixaSemLeitura, CaixaVistaFora;
            public double CriadoSoma, CriadoMax, CriadoAfastMax, CriadoAoLongoMax, FinalSoma, FinalMax;
        }

        // contas da correcao pela cabeca (05.2.35)
        internal sealed class TelemetriaCorrCabTubo
        {
            public int Livres, Parciais, Confirmadas, ConfirmadasMovidas, Negociadas, Impressas;
            public int CcAntes, CcDepois, LlAntes, LlDepois, LcAntes, LcDepois, EnvSoAntes, EnvSoDepois;
            public int ComLeader, SemLeader, LeaderConfirmadas, SemLeaderConfirmadas, LeaderDiverge;
            public int SemMedida, SemPlano, LinhaNaoModelada, ForaAoLongo, ForaPerp, NCabeca, NCentro;
            public double DivCabecaSoma, DivCabecaMax, DivCentroSoma, DivCentroMax, DivAoLongoMax, DivPerpMax, MeiaMedidaMax;
        }

        // D-117: a ordem dos tubos pela densidade da vizinhanca
        private sealed class EstadoD117Tubo
        {
            public PontoDensidadeTubo[] Pontos;
            public int NPontos, MontadoCom;
            public bool[] Pular;
            public HashSet<long> PularDe;
            public int Tubos, MaiorN, Sequencias, InicioForaDoMeio, OrdemTrocada, Avaliacoes;
            public long Ticks;
        }

        // a carga dos modelos de tag; os vetores tem uma casa por grupo (0 = com inclinacao, 1 = sem)
        internal sealed class EstadoModelosTubo
        {
            public readonly int[] NaLista = new int[2], Inativos = new int[2], SemSimbolo = new int[2], Resolvidos = new int[2];
            public readonly int[] Explicitos = new int[2], Irmaos = new int[2], TiposNaoAchados = new int[2], Legados = new int[2];
            public readonly int[] ComCondicao = new int[2], Flechas = new int[2];
            public readonly string[] FamiliaSemTipo = new string[2], OndeSemTipo = new string[2];
            public readonly List<string>[] TiposSemTipo = { new List<string>(), new List<string>() };
            public readonly HashSet<long> TubosSemTagPorTipo = new HashSet<long>();
            public int MaiorN, LinhasDeModelo, Tubos, TubosGrupoVazio, TubosNenhumCasa, TubosSemTipoDoSentido;
            public int ParesFiltradosCondicao, ParesSemTipoDoSentido, Avaliacoes, Contextos, ContextosFalhos;
        }

        // o leque guardado de um tubo para a sessao na vaga (D-466)
        internal sealed class LequeD466Tubo
        {
            public List<PossibilidadeTagTubo> Leque;
            public HashSet<long> Ignorar;
            public double Dim;
        }

        // o conjunto pendente que uma tarefa de negociacao resolve
        internal sealed class ConjuntoPendenteNegoTubo
        {
            public int[] Comp;
            public int Tags;
            public int Fronteira;
            public bool Livre;
        }

        // o contexto de uma tarefa de negociacao, com as contas que ela devolve
        internal sealed class CtxTarefaNegoTubo
        {
            public SecaoNegoTubo Secao;
            public List<PossibilidadeTagTubo> Fixos;
            public ConjuntoPendenteNegoTubo Conj;
            public int[] Exposto;
            public readonly List<string> Log = new List<string>();
            public readonly Dictionary<long, Dictionary<long, byte>> Camada = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNegoTubo> MortosNovos = new List<MortosDoFiltroNegoTubo>();
            public readonly List<MortosDoFiltroNegoTubo> MortosTirados = new List<MortosDoFiltroNegoTubo>();
            public long AnuladasCruz, CelulasNovas, ChqComLeader, ChqConflitos, ChqSoCabeca, ChqTestes, Combinacoes;
            public long HConsultas, HMortosFiltro, HMortosHerdados, HNovas, Recusadas;
            public int HClusters, HFusoesSemeadas, HSementesAdotadas, HSementesTentadas, Reparos, ReparoMovs;
            public bool PulouReparoSemFixos;
        }

        // indice espacial dos obstaculos: grade uniforme com a lista dos indices por celula
        private sealed class GradeObstaculosTubo
        {
            private readonly double _lado;
            private readonly Dictionary<long, List<int>> _cel = new Dictionary<long, List<int>>();

            public GradeObstaculosTubo(double ladoFt) { _lado = ladoFt > 1e-6 ? ladoFt : 1.0; }

            private static long Chave(int cx, int cy) { return ((long)cx << 32) ^ (uint)cy; }

            public void Lancar(int i, double uMin, double vMin, double uMax, double vMax)
            {
                for (int x = (int)Math.Floor(uMin / _lado); x <= (int)Math.Floor(uMax / _lado); x++)
                    for (int y = (int)Math.Floor(vMin / _lado); y <= (int)Math.Floor(vMax / _lado); y++)
                    {
                        if (!_cel.TryGetValue(Chave(x, y), out var l)) _cel[Chave(x, y)] = l = new List<int>();
                        l.Add(i);
                    }
            }

            public List<int> Consultar(double uMin, double vMin, double uMax, double vMax)
            {
                var vistos = new HashSet<int>();
                var r = new List<int>();
                for (int x = (int)Math.Floor(uMin / _lado); x <= (int)Math.Floor(uMax / _lado); x++)
                    for (int y = (int)Math.Floor(vMin / _lado); y <= (int)Math.Floor(vMax / _lado); y++)
                        if (_cel.TryGetValue(Chave(x, y), out var l))
                            foreach (int i in l) if (vistos.Add(i)) r.Add(i);
                r.Sort();
                return r;
            }
        }

        // AABB de cada obstaculo (girado ou nao) lancada na grade; celula de 5 ft
        private void ConstruirIndiceObstaculosTubo()
        {
            var g = new GradeObstaculosTubo(5.0);
            for (int i = 0; i < _obstaculos.Count; i++)
            {
                ObstaculoRect o = _obstaculos[i];
                double hu = Math.Abs(o.hU * o.cosA) + Math.Abs(o.hV * o.sinA);
                double hv = Math.Abs(o.hU * o.sinA) + Math.Abs(o.hV * o.cosA);
                g.Lancar(i, o.cU - hu, o.cV - hv, o.cU + hu, o.cV + hv);
            }
            _idxObstTubo = g;
        }

        // indices dos obstaculos que podem tocar o retangulo; null sem indice (o chamador testa todos)
        private List<int> ObstaculosNoRetanguloTubo(double uMin, double vMin, double uMax, double vMax)
        {
            return _idxObstTubo?.Consultar(uMin, vMin, uMax, vMax);
        }
    }
}
