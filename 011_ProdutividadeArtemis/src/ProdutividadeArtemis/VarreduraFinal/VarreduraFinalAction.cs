/*
 * Runs a final sweep over the model as up to seven optional stages in a fixed order, each switched
 * by a flag in ConfigVarredura. It collects a RelatorioEtapa for every stage that was enabled. The
 * scan-only stages (internal conflicts, material transitions, nonexistent elements) just count
 * what the other actions report. Tracing, slope correction, sleeves and bushings each open and
 * commit their own transaction. A failure in one stage is recorded as a warning and does not stop
 * the stages that follow.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FurosArtemis.ConflitosInternos;
using ProdutividadeArtemis.BuchaLatao;
using ProdutividadeArtemis.CorrigirInclinacao;
using ProdutividadeArtemis.CorrigirInexistentes;
using ProdutividadeArtemis.Luvas;
using ProdutividadeArtemis.TracejarTubos;
using ProdutividadeArtemis.Transicoes;

namespace ProdutividadeArtemis.VarreduraFinal
{
    /// <summary>Configuração da varredura final (modo SEMIAUTOMÁTICO: geometria tudo automático;
    /// colocação de Luvas/Bucha só roda com a família escolhida).</summary>
    public class ConfigVarredura
    {
        /// <summary>
        /// Defaults: conflicts, tracing, transitions and nonexistent checks are on; slope
        /// correction, sleeves and bushings stay off until enabled.
        /// </summary>
        public bool RodarConflitosInternos = true;
        public bool RodarCorrigirInclinacoes;
        /// <summary>
        /// Target slope in percent, handed to each AplicarInclinacao call.
        /// </summary>
        public double NovaInclinacaoPercent = 2.0;
        public bool RodarLuvas;
        /// <summary>
        /// Sleeves run only when their flag is set and this type is neither null nor invalid;
        /// TipoBuchaId works the same way for bushings.
        /// </summary>
        public ElementId TipoLuvaId;
        /// <summary>
        /// Maximum length in millimetres, passed on as LuvaConfig.ComprimentoMaxMm.
        /// </summary>
        public double ComprimentoMaxLuvasMm = 6000;
        public bool RodarBucha;
        public ElementId TipoBuchaId;
        public bool RodarTracejarTubos = true;
        public bool RodarTransicoes = true;
        public bool RodarInexistentes = true;
    }

    public class RelatorioEtapa
    {
        public string Nome;
        /// <summary>
        /// True only when the stage finished without an exception; a failed stage stays false and
        /// carries the message in Avisos.
        /// </summary>
        public bool Executou;
        public string Resumo;
        public List<string> Avisos = new List<string>();
    }

    public class RelatorioVarredura
    {
        /// <summary>
        /// Set when the report is created at the start of Executar. Fim is filled in only on
        /// return, so Duracao is meaningful only after that.
        /// </summary>
        public DateTime Inicio = DateTime.Now;
        public DateTime Fim;
        public List<RelatorioEtapa> Etapas = new List<RelatorioEtapa>();
        public TimeSpan Duracao => Fim - Inicio;
    }

    public static class VarreduraFinalAction
    {
        /// <summary>
        /// Revit refuses to start a Transaction while another is open on the document, so this must
        /// be called outside one. Disposing a transaction that was started but not committed rolls
        /// it back. An exception inside a stage therefore undoes that stage's edits, while stages
        /// already committed remain. A null cfg uses the defaults.
        /// </summary>
        public static RelatorioVarredura Executar(Document doc, ConfigVarredura cfg)
        {
            var resultado = new RelatorioVarredura();
            if (cfg == null) cfg = new ConfigVarredura();

            // Etapa 1: Detectar Conflitos Internos (apenas varredura — relatório, sem TX)
            if (cfg.RodarConflitosInternos)
            {
                var etapa = new RelatorioEtapa { Nome = "Conflitos Internos" };
                try
                {
                    // Counted only; nothing in the model is changed.
                    var conflitos = ConflitosInternosAction.Varrer(doc);
                    etapa.Executou = true;
                    etapa.Resumo = conflitos.Count + " conflito(s) interno(s) detectado(s).";
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 2: Tracejar Tubos
            if (cfg.RodarTracejarTubos)
            {
                var etapa = new RelatorioEtapa { Nome = "Tracejar Tubos" };
                try
                {
                    using (var tx = new Transaction(doc, "Artemis - Varredura: Tracejar"))
                    {
                        tx.Start();
                        var r = TracejarTubosAction.Aplicar(doc, false);
                        tx.Commit();
                        etapa.Executou = true;
                        // Counts come from the action's result, and its warnings are copied into
                        // the stage report.
                        etapa.Resumo = $"{r.VistasProcessadas} planta(s), {r.TubosTracejados} tubo(s) tracejado(s).";
                        if (r.Avisos != null) etapa.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 3: Detectar Transições entre Materiais
            if (cfg.RodarTransicoes)
            {
                var etapa = new RelatorioEtapa { Nome = "Transicoes entre Materiais" };
                try
                {
                    // Transitions are grouped only to report how many material combinations exist.
                    var transicoes = TransicoesAction.DetectarTransicoes(doc);
                    var grupos = TransicoesAction.Agrupar(transicoes);
                    etapa.Executou = true;
                    etapa.Resumo = $"{transicoes.Count} transicao(oes) detectada(s) em {grupos.Count} combinacao(oes).";
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 4: Corrigir Elementos Inexistentes (varredura — relatório)
            if (cfg.RodarInexistentes)
            {
                var etapa = new RelatorioEtapa { Nome = "Elementos Inexistentes" };
                try
                {
                    var problemas = CorrigirInexistentesAction.Varrer(doc);
                    etapa.Executou = true;
                    etapa.Resumo = problemas.Count + " problema(s) de inexistente detectado(s).";
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 5: Corrigir Inclinações
            if (cfg.RodarCorrigirInclinacoes)
            {
                var etapa = new RelatorioEtapa { Nome = "Corrigir Inclinacoes" };
                try
                {
                    // Groups are collected before the transaction starts. Every percentage list of
                    // every group is then set to NovaInclinacaoPercent, and the per-call counts
                    // are summed.
                    var grupos = CorrigirInclinacaoAction.ColetarGrupos(doc);
                    int aplicados = 0;
                    using (var tx = new Transaction(doc, "Artemis - Varredura: Inclinacao"))
                    {
                        tx.Start();
                        foreach (var g in grupos)
                            foreach (var lista in g.InclinacoesPercentual.Values)
                                aplicados += CorrigirInclinacaoAction.AplicarInclinacao(doc, lista, cfg.NovaInclinacaoPercent);
                        tx.Commit();
                    }
                    etapa.Executou = true;
                    etapa.Resumo = aplicados + " tubo(s) com inclinacao padronizada em " + cfg.NovaInclinacaoPercent + "%.";
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 6: Colocar Luvas (somente se família escolhida)
            if (cfg.RodarLuvas && cfg.TipoLuvaId != null && cfg.TipoLuvaId != ElementId.InvalidElementId)
            {
                var etapa = new RelatorioEtapa { Nome = "Luvas" };
                try
                {
                    // AjustarSentido is always set in the sweep, and the summary reports both
                    // inserted and reoriented sleeves.
                    var lcfg = new LuvaConfig
                    {
                        TipoLuvaId = cfg.TipoLuvaId,
                        ComprimentoMaxMm = cfg.ComprimentoMaxLuvasMm,
                        AjustarSentido = true
                    };
                    using (var tx = new Transaction(doc, "Artemis - Varredura: Luvas"))
                    {
                        tx.Start();
                        var r = LuvasAction.Executar(doc, lcfg);
                        tx.Commit();
                        etapa.Executou = true;
                        etapa.Resumo = $"{r.LuvasInseridas} luvas inseridas / {r.LuvasReorientadas} reorientadas.";
                        if (r.Avisos != null) etapa.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Etapa 7: Colocar Buchas (somente se família escolhida)
            if (cfg.RodarBucha && cfg.TipoBuchaId != null && cfg.TipoBuchaId != ElementId.InvalidElementId)
            {
                var etapa = new RelatorioEtapa { Nome = "Bucha de Latao" };
                try
                {
                    // AjustarSentidoExistentes is always set in the sweep, and the summary reports
                    // both inserted and reoriented bushings.
                    var bcfg = new BuchaConfig
                    {
                        TipoBuchaId = cfg.TipoBuchaId,
                        AjustarSentidoExistentes = true
                    };
                    using (var tx = new Transaction(doc, "Artemis - Varredura: Buchas"))
                    {
                        tx.Start();
                        var r = BuchaLatraoAction.Executar(doc, bcfg);
                        tx.Commit();
                        etapa.Executou = true;
                        etapa.Resumo = $"{r.BuchasInseridas} buchas inseridas / {r.BuchasReorientadas} reorientadas.";
                        if (r.Avisos != null) etapa.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { etapa.Avisos.Add(ex.Message); }
                resultado.Etapas.Add(etapa);
            }

            // Set just before returning, closing the Duracao measured from the report's creation.
            resultado.Fim = DateTime.Now;
            return resultado;
        }
    }
}
