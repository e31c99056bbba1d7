using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // As conexoes da vista que esta execucao fecha (as dos blocos, as do motor e as reaplicadas).
        private List<ElementEntry> _entriesDaExecucao;
        // As que o motor individual deixou sem posicao (nao recebem tag).
        private List<ElementEntry> _semPosicaoDoMotor;

        // ==================== FECHAMENTO DA EXECUCAO ====================

        /// <summary>
        /// Fecha a vista: lanca as tags das conexoes que ficaram com posicao, guarda as posicoes
        /// para a reaplicacao e numera o universo. Sem nenhuma tag lancada com falhas, Failed.
        /// </summary>
        private Result FecharExecucao()
        {
            var todas = _entriesDaExecucao ?? new List<ElementEntry>();
            // As conexoes que o motor deixou SEM posicao nao recebem tag.
            var fora = new HashSet<ElementEntry>(_semPosicaoDoMotor ?? _resultadoFase1?.semPosicao ?? new List<ElementEntry>());
            var lancar = todas.Where(e => !fora.Contains(e)).ToList();
            _prog.Preparar(0.90);
            GarantirPontaDeSetaDaTag();
            InserirTags(lancar);
            try { BatchLog.Log("  [REAPLICA] (conexao) gravar: " + GuardarConexao(lancar)); } catch { }
            NumerarUniverso(lancar);
            try { BatchLog.Log(ResumoPontaTag()); } catch { }
            if (_exibirLog && !Artemis.Shared.PoliticaEscrita.EmLote)
                try { MostrarEfeitoTentativasConexao(null, lancar); } catch { }
            return _tagsInseridas == 0 && _tagsFalhadas > 0 ? Result.Failed : Result.Succeeded;
        }

        /// <summary>O resto da vista, adiado enquanto outro calculo dela voa: fecha como no caminho direto.</summary>
        private Result PosPosicionar()
        {
            return FecharExecucao();
        }

        /// <summary>Espera o calculo em voo (atendendo as leituras que ele pede ao Revit) e roda o que vem depois dele.</summary>
        private void AguardarVoo(Task tarefa, Action pos)
        {
            EtapasEmVoo.EsperarAtendendo(tarefa, -1);
            // Uma falha do calculo sobe aqui, como na execucao direta.
            tarefa?.GetAwaiter().GetResult();
            pos?.Invoke();
        }

        /// <summary>A volta do voo: a tarefa ja foi esperada; so falta fechar a vista.</summary>
        private Result RetomarAposVoo()
        {
            _vooTarefa = null;
            _vooPos = null;
            return FecharExecucao();
        }

        // ==================== IA DE POSICOES, MOTOR CONEXAO ====================

        private void IAPosIniciarVistaConexao()
        {
            _iaPosConexao = IAPosicoesMotorRevit.NovaVista("conexao", "conexao", NegLog, _doc, _vista, _escala,
                IAPOS_ZERADOS_CONEXAO, IAPOS_SIGNIFICADO_CONEXAO);
            // A copia do universo da vista anterior nunca casa com as conexoes desta.
            _iaPosHojeConexao = null;
            _iaPosStartHojeConexao = null;
        }

        // ==================== PREFERENCIAS ====================

        /// <summary>Condicoes de tag da conexao (linhas conexao_condicao= do preferencias.cfg).</summary>
        private void CarregarCondicoesTagConexao()
        {
            _condTagCasou = _condTagSemSimbolo = _condTagNenhuma = 0;
            _condicoesTagConexao = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>();
            try
            {
                string prefPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
                if (File.Exists(prefPath))
                    foreach (string ln in CfgTexto.LerLinhas(prefPath))
                    {
                        if (!ln.StartsWith("conexao_condicao=")) continue;
                        var c = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca.Desserializar(ln.Substring("conexao_condicao=".Length));
                        if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                            _condicoesTagConexao.Add(c);
                    }
            }
            catch { _condicoesTagConexao = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>(); }
        }

        /// <summary>Chave familia|tipo do simbolo de uma condicao (nomes aparados).</summary>
        private static string ChaveSimboloCondicao(string familia, string tipo)
        {
            return (familia ?? "").Trim() + "|" + (tipo ?? "").Trim();
        }

        private void CarregarFlagsDaSaidaReal()
        {
            LEADER_REDE_ORTOGONAL = LerBoolCfg("conexao_leader_rede_ortogonal", LEADER_REDE_ORTOGONAL_PADRAO);
        }

        private void CarregarFlagsDaMascara()
        {
            MASCARA_FACES = LerBoolCfg("conexao_mascara_faces", MASCARA_FACES_PADRAO);
            SUBCOMP_CONEXAO = LerBoolCfg("conexao_subcomponentes", SUBCOMP_CONEXAO_PADRAO);
            // A mascara e medida quando pedida e sempre que ela decide a ponta.
            MascaraLigada = LerBoolCfg("conexao_mascara_medir", MASCARA_MEDIR_PADRAO) || MASCARA_FACES;
            CarregarFlagsS0();
        }

        // ==================== PARAMETROS DA FAMILIA ====================

        /// <summary>
        /// Os parametros compartilhados que a familia de tag le (coletados em _sharedParaVincular)
        /// ficam vinculados as categorias de conexao do projeto, para a tag mostrar o valor.
        /// </summary>
        private void GarantirBindingsNoFitting()
        {
            if (_sharedParaVincular == null || _sharedParaVincular.Count == 0) return;
            var app = _doc.Application;
            // Arquivo de parametros compartilhados temporario com os parametros da familia.
            string tmpPath = Path.Combine(Path.GetTempPath(), "Artemis_SharedParams.txt");
            var linhas = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
                "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
            };
            foreach (var sp in _sharedParaVincular)
                linhas.Add("PARAM\t" + sp.Item1.ToString("D") + "\t" + sp.Item2 + "\t" + (sp.Item3 == SpecTypeId.String.Text ? "TEXT" : "NUMBER") + "\t\t1\t1\t" + sp.Item2 + "\t1");
            string origPath = app.SharedParametersFilename;
            int vinculados = 0;
            try
            {
                File.WriteAllText(tmpPath, string.Join("\n", linhas));
                app.SharedParametersFilename = tmpPath;
                var defFile = app.OpenSharedParameterFile();
                DefinitionGroup grupo = null;
                if (defFile != null)
                    foreach (DefinitionGroup g in defFile.Groups)
                        if (g.Name == "Artemis") { grupo = g; break; }
                if (grupo == null) return;
                var cats = new CategorySet();
                cats.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting));
                var bm = _doc.ParameterBindings;
                using (var t = new Transaction(_doc, "RaltaTix - Parametros da tag de conexao"))
                {
                    t.Start();
                    // O que ja esta vinculado fica como esta.
                    foreach (Definition def in grupo.Definitions)
                        if (bm.get_Item(def) == null && bm.Insert(def, app.Create.NewInstanceBinding(cats), GroupTypeId.Data)) vinculados++;
                    t.Commit();
                }
            }
            catch (Exception ex) { try { BatchLog.Log("  [TAG] vinculo dos parametros da familia falhou: " + ex.Message); } catch { } }
            finally
            {
                try { app.SharedParametersFilename = origPath ?? ""; } catch { }
                try { File.Delete(tmpPath); } catch { }
            }
            if (vinculados > 0) try { BatchLog.Log($"  [TAG] {vinculados} parametro(s) da familia de tag vinculado(s) as conexoes"); } catch { }
        }

        // ==================== PONTA DE SETA ====================

        /// <summary>
        /// O tipo da tag escolhida precisa de ponta de seta no leader (senao a ponta some no desenho):
        /// sem seta, recebe a primeira ponta de seta do projeto. Uma falha fica na memoria do lote.
        /// </summary>
        private void _GarantirPontaDeSetaDaTag()
        {
            if (_tagSymbol == null) return;
            Parameter p = _tagSymbol.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);
            if (p == null || p.IsReadOnly) { _LogSeta("tipo sem parametro de ponta de seta - nada a fazer"); return; }
            ElementId atual = p.AsElementId();
            if (atual != null && ElementIdCompat.ValorId(atual) != -1L) return;
            Element seta = new FilteredElementCollector(_doc).OfClass(typeof(ElementType))
                .FirstOrDefault(e => e.get_Parameter(BuiltInParameter.ARROW_SIZE) != null);
            if (seta == null) { _MarcarFalhaDaSeta("nenhuma ponta de seta no projeto"); _LogSeta("nenhuma ponta de seta no projeto"); return; }
            using (var t = new Transaction(_doc, TRANSACAO_SETA))
            {
                t.Start();
                p.Set(seta.Id);
                t.Commit();
            }
            _LogSeta("ponta '" + seta.Name + "' aplicada ao tipo " + _tagSymbol.Name);
        }

        /// <summary>Valor double do parametro; null sem parametro ou sem valor numerico.</summary>
        private static double? _LerDouble(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
                return p.AsDouble();
            }
            catch { return null; }
        }

        // ==================== LANCAMENTO DAS TAGS ====================

        private int _tagsInseridas;
        private int _tagsFalhadas;

        /// <summary>
        /// Cria a tag de cada conexao na cabeca (UTag, VTag). Com ponto de toque, o leader sai livre
        /// ate o toque, com o cotovelo do roteamento; sem ele, fica ancorado no corpo. Depois, o censo
        /// da ponta desenhada e o prolongamento das pontas sem bolinha (D210).
        /// </summary>
        private void InserirTagsCorpo(List<ElementEntry> entries)
        {
            _tagsInseridas = _tagsFalhadas = 0;
            if (entries == null || entries.Count == 0) return;
            var medir = new List<(IndependentTag tag, Reference refTag, ElementEntry entry, CaixaTexto caixa)>();
            using (var t0 = new Transaction(_doc, "RaltaTix - Ativar simbolos das tags de conexao"))
            {
                t0.Start();
                foreach (var e in entries)
                {
                    var s = GetSymParaElemento(e);
                    if (s != null && !s.IsActive) s.Activate();
                }
                AtivarSimbolosDasCondicoesConexao();
                t0.Commit();
            }
            using (var t = new Transaction(_doc, "RaltaTix - Tags de conexao"))
            {
                t.Start();
                try
                {
                    foreach (var e in entries)
                    {
                        FamilySymbol sym = GetSymParaElemento(e);
                        if (sym == null || e.El == null || e.Center == null) { _tagsFalhadas++; continue; }
                        try
                        {
                            var rf = new Reference(e.El);
                            XYZ cabeca = PtDeUv(e.UTag, e.VTag, e.Center);
                            var tag = IndependentTag.Create(_doc, sym.Id, _vista.Id, rf, true, TagOrientation.Horizontal, cabeca);
                            tag.TagHeadPosition = cabeca;
                            bool comToque = e.UToque != 0 || e.VToque != 0;
                            if (comToque && LEADER_LIVRE)
                            {
                                tag.LeaderEndCondition = LeaderEndCondition.Free;
                                tag.SetLeaderEnd(rf, PtDeUv(e.UToque, e.VToque, e.Center));
                                if (e.UCot != 0 || e.VCot != 0) tag.SetLeaderElbow(rf, PtDeUv(e.UCot, e.VCot, e.Center));
                                double d = DistPontaAoDesenhoMm(e.UToque, e.VToque, e, false);
                                if (d < 0) _pontaTagSemRegua++;
                                else _pontaTag.Add((ElementIdCompat.ValorId(tag.Id), d));
                            }
                            else
                            {
                                tag.LeaderEndCondition = LeaderEndCondition.Attached;
                                if (comToque && (e.UCot != 0 || e.VCot != 0)) tag.SetLeaderElbow(rf, PtDeUv(e.UCot, e.VCot, e.Center));
                                _pontaTagAncoradas++;
                            }
                            _pontaTagInseridas++;
                            _tagsInseridas++;
                            medir.Add((tag, rf, e, default(CaixaTexto)));
                        }
                        catch { _tagsFalhadas++; }
                    }
                    t.Commit();
                }
                catch { t.RollBack(); throw; }
            }
            // A ponta sem bolinha e so acabamento: uma falha nao desfaz as tags.
            if (medir.Count > 0)
                try
                {
                    using (var t2 = new Transaction(_doc, "RaltaTix - Pontas das tags de conexao"))
                    {
                        t2.Start();
                        ProlongarPontasSemBolinhaConexao(medir);
                        t2.Commit();
                    }
                }
                catch (Exception ex) { try { BatchLog.Log("  [D210] (conexao) ignorado: " + ex.Message); } catch { } }
        }
    }
}
