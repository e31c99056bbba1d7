/*
 * Runs the riser-tagging command on the active view as one fixed pipeline: read config flags,
 * check the view, load the tag family, collect vertical pipes, filter those already tagged, number
 * them, then position, adjust and insert tags. Each stage can end the run early with its own
 * result. One list of positioned tags is filled by individual placement and reworked in order by
 * every later positioning step before insertion. The Ler*Cfg helpers only forward to CfgLeitura.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Tags the risers (columns) of the active view and names them: ET.04 coleta, ET.05
        /// nome unico, ET.06 posicao (individual e layouts dos grupos), ET.08 cascata e garantia
        /// final, lancamento das tags. SoIdentificar para depois da coleta, SoNomear depois do nome.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            // Reset per run because the final result is judged from these two counters.
            TagsInseridas = 0;
            TagsFalhadas = 0;
            CarregarFlagsDeConfig();
            // A rejected view cancels quietly, while a missing tag family counts as a failure.
            if (!VerificarVista()) return Result.Cancelled;
            if (!CarregarFamiliaTag()) return Result.Failed;

            List<TuboEntry> tubos = ColetarTubosVerticais();
            LinhaDeTempoEt04();
            if (tubos.Count == 0)
            {
                if (_Mostrar(AVISO_NENHUM_TUBO_ATIVO)) _Alerta(AVISO_NENHUM_TUBO_MSG, AVISO_NENHUM_TUBO_TITULO);
                return Result.Succeeded;
            }
            if (SoIdentificar) return Result.Succeeded;

            List<TuboEntry> paraTagear = FiltrarJaTagueados(tubos);
            // When every pipe already has a tag, only the unique naming pass runs and no tag is
            // placed.
            if (paraTagear.Count == 0)
            {
                NomeUnicoSemTagNova();
                if (_Mostrar(AVISO_TODOS_TAGUEADOS_ATIVO)) _Alerta(AVISO_TODOS_TAGUEADOS_MSG, AVISO_TODOS_TAGUEADOS_TITULO);
                return Result.Succeeded;
            }
            NumerarColunas(paraTagear);
            if (SoNomear) return Result.Succeeded;

            MapearObstaculos();
            ConstruirMapaDensidade();
            // Shared by the steps below; each one reads the positions left by the previous one, so
            // their order matters.
            var tagsPosicionadas = new List<(double u, double v, TuboEntry e)>();
            if (MOTOR_NOVO_INDIVIDUAL) PosicionarIndividualMotor(paraTagear, tagsPosicionadas);
            else PosicionarIndividual(paraTagear, tagsPosicionadas);
            SelecionarLayout(OrganizarGrupos(paraTagear, tagsPosicionadas), tagsPosicionadas);
            DeOverlapGlobal(paraTagear, tagsPosicionadas);
            // Plan views get the cascade shift; other views get staggered rows instead.
            if (_ehPlanta) DeslocamentoCascata(paraTagear, tagsPosicionadas);
            else EscalonarFileirasNaoPlanta(paraTagear, tagsPosicionadas);
            ResolverSobreposicaoFinal(paraTagear, tagsPosicionadas);
            AlinharTagsAcumuladas(paraTagear, tagsPosicionadas);

            InserirTags(paraTagear);
            ConferirAlvoDasTags(ColunasDaVistaParaConferir(paraTagear));
            // Fails only when nothing was inserted and something failed: 3 inserted and 1 failed
            // still returns Succeeded.
            return TagsFalhadas > 0 && TagsInseridas == 0 ? Result.Failed : Result.Succeeded;
        }
        // Leitura do preferencias.cfg, como nos outros motores (CfgLeitura).
        private static bool LerFlagCfg(string chave, bool padrao)
        {
            return CfgLeitura.LerBoolCfg(chave, padrao);
        }

        private static int LerIntCfg(string chave, int padrao)
        {
            return CfgLeitura.LerIntCfg(chave, padrao);
        }

        private static double LerDoubleCfg(string chave, double padrao)
        {
            return CfgLeitura.LerDoubleCfg(chave, padrao);
        }

        private static string LerTextoCfg(string chave, string padrao)
        {
            return CfgLeitura.LerStrCfg(chave, padrao);
        }
    }
}
