using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    // Peca base do motor de tubos: o documento e a vista da passada, o mapa de obstaculos, o log
    // e as portas de planejar e gravar que o Execute chama em cada modo (direto, em voo,
    // continuo e por sessao).
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public partial class Detalhamento
    {
        private Document _doc;
        private UIDocument _uidoc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private readonly List<ObstaculoRect> _obstaculos = new List<ObstaculoRect>();

        // sessao de tag que esta passada aplica (null fora de sessao) e o contexto das passadas
        private SessaoDaPassadaTubo _sessaoTubo;
        private ContextoPassadasTubo _ctxPassadasTubo;
        // o primeiro Execute so orquestra as passadas; os motores que ele cria entram ligados
        private bool _orquestrandoTubo;

        // categorias cujo corpo ocupa lugar na vista, e as anotacoes que a tag nao pode cobrir
        private static readonly BuiltInCategory[] CATS_FISICO =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_Walls
        };

        private static readonly BuiltInCategory[] CATS_ANOTACAO =
        {
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_DetailComponents
        };

        private static void LogTubo(string msg)
        {
            if (msg == null) return;
            try { BatchLog.Log(msg); } catch { }
        }

        private void AlertaTubo(string msg, string titulo)
        {
            LogTubo("  [TUBO] " + titulo + ": " + msg);
            Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, msg, titulo);
        }

        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = ObbDeTubo.Extrair(el, _view);
            return obb.HasValue ? ObstaculoRect.FromOBB(obb.Value.cU, obb.Value.cV, obb.Value.hLen, obb.Value.hWid, obb.Value.ang, ElementIdCompat.ValorId(el.Id)) : (ObstaculoRect?)null;
        }

        private void MapearObstaculos()
        {
            var sw = Stopwatch.StartNew();
            MapearObstaculosCorpo();
            ConstruirIndiceObstaculosTubo();
            LogTubo("  [OBST-TUBO] " + _obstaculos.Count + " obstaculo(s) na vista em " + sw.ElapsedMilliseconds + " ms");
        }

        private List<(Plano, ElementId)> InserirTags(List<Plano> planos)
        {
            var sw = Stopwatch.StartNew();
            List<(Plano, ElementId)> criadas = InserirTagsCorpo(planos);
            try { TempoPorEtapa.Somar("dentro:tubo:G_inserir", sw.ElapsedMilliseconds); } catch { }
            return criadas;
        }

        // ---- portas de planejar e gravar (a gravacao em si esta em GravacaoTubos) ----

        private GravacaoTubos NovaGravacaoTubos(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            return new GravacaoTubos { vF3 = voltas, dono = this, entries = entries, paraTagear = paraTagear, nHorizontais = nHorizontais };
        }

        private Result PlanejarEGravarTubos(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            GravacaoTubos g = NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais);
            g.RegistrarPlanejadas();
            return g.GravarDireto();
        }

        private void PlanejarTubosEmVoo(Task tarefa, Action resto, TempoPorEtapa.Voltas voltas,
            List<Element> paraTagear, List<Plano> entries, int nHorizontais)
        {
            new VooTubos { tarefa = tarefa, resto = resto, gravacao = NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais) }.Esperar();
        }

        private Result GravarTubosEmVoo(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            return NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais).GravarAposVoo();
        }

        private void PlanejarTubosContinuo(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais).RegistrarPlanejadas();
        }

        private Result GravarTubosContinuo(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            return NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais).GravarReiniciando();
        }

        private Result GravarSessaoTubo(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            return NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais).GravarSemVoo();
        }

        // a sessao na vaga ainda tem o calculo pendente: termina-o antes de gravar
        private Result GravarSessaoNaVagaTubo(TempoPorEtapa.Voltas voltas, List<Element> paraTagear,
            List<Plano> entries, int nHorizontais)
        {
            ConcluirSessaoPendenteTubo();
            return NovaGravacaoTubos(voltas, paraTagear, entries, nHorizontais).GravarSemVoo();
        }

        // fecha a negociacao: grava a escolha final da fila (ou os START, sem negociacao)
        private void ConsolidarENormalizarTubos(List<ItemFilaTubo> fila, List<Plano> entries,
            List<EscolhaTuboNego> cols, int semTag, bool negociou)
        {
            new GravacaoEscolhaFinal { dono = this, fila = fila, entries = entries, cols = cols, semTag = semTag, negociou = negociou || _negociouTubo }
                .GravarEscolhaFinal();
        }

        // o estado que a gravacao da escolha final le: o motor, a fila e a saida
        private sealed partial class GravacaoEscolhaFinal
        {
            public Detalhamento dono;
            public List<ItemFilaTubo> fila;
            public List<Plano> entries;
            public List<EscolhaTuboNego> cols;
            public int semTag;
            public bool negociou;
        }
    }
}
