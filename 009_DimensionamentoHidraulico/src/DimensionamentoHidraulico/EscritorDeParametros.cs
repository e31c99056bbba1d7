using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    public static partial class EscritorDeParametros
    {
        public const string P_VAZAO = "RaltaTix_Vazao";
        public const string P_PERDA_DIST = "RaltaTix_Perda_Distribuida";
        public const string P_LEQ = "RaltaTix_Comprimento_Equivalente";
        public const string P_PERDA_TOTAL = "RaltaTix_Perda_Carga_Total";
        public const string P_PRESSAO = "RaltaTix_Pressao";
        public const string P_VELOCIDADE = "RaltaTix_Velocidade";

        public const string GUID_VAZAO = "7b0c1a9e-45d2-4c8a-9f36-0a68f2d41c55";
        public const string GUID_PERDA_DIST = "3e9a7c44-8b1f-4d02-a6d9-51c7e08b9a21";
        public const string GUID_LEQ = "c5d21f6a-9e37-4b58-8c04-7f2a63d1e9b8";
        public const string GUID_PERDA_TOTAL = "912f4de7-6a0b-4f13-b28c-e94d075a63c2";
        public const string GUID_PRESSAO = "5fa8b3c0-27e4-4a96-bd15-8c30f6a92d74";
        public const string GUID_VELOCIDADE = "e46d0b28-13f9-4c67-92ab-d5780c4be1a3";

        private const string NOME_TRANSACAO = "RaltaTix - Parametros Hidraulicos";
        private const string GRUPO_SPF = "RaltaTix";
        private const string NOME_ARQUIVO = "RaltaTix_SharedParams.txt";
        private const double MCA_PARA_KPA = 9.80665;
        private const int MAX_AVISOS = 15;

        private class ParametroDef
        {
            public string Nome;
            public Guid Guid;
            public ForgeTypeId Spec;
        }

        private static List<ParametroDef> _MontarTabela()
        {
            List<ParametroDef> lista = new List<ParametroDef>();
            lista.Add(new ParametroDef { Nome = P_VAZAO, Guid = new Guid(GUID_VAZAO), Spec = SpecTypeId.Flow });
            lista.Add(new ParametroDef { Nome = P_PERDA_DIST, Guid = new Guid(GUID_PERDA_DIST), Spec = SpecTypeId.PipingPressure });
            lista.Add(new ParametroDef { Nome = P_LEQ, Guid = new Guid(GUID_LEQ), Spec = SpecTypeId.Length });
            lista.Add(new ParametroDef { Nome = P_PERDA_TOTAL, Guid = new Guid(GUID_PERDA_TOTAL), Spec = SpecTypeId.PipingPressure });
            lista.Add(new ParametroDef { Nome = P_PRESSAO, Guid = new Guid(GUID_PRESSAO), Spec = SpecTypeId.PipingPressure });
            lista.Add(new ParametroDef { Nome = P_VELOCIDADE, Guid = new Guid(GUID_VELOCIDADE), Spec = SpecTypeId.PipingVelocity });
            return lista;
        }

        public static bool GarantirParametros(Document doc, out string erro)
        {
            erro = null;
            if (doc == null) { erro = "Documento nulo."; return false; }
            if (doc.IsLinked) { erro = "Documento de vinculo — os parametros devem ser criados no documento hospedeiro."; return false; }

            string caminhoArquivo;
            string erroArquivo;
            if (!_GarantirArquivoSpf(out caminhoArquivo, out erroArquivo)) { erro = erroArquivo; return false; }

            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            List<string> problemas = new List<string>();
            string caminhoOriginal = null;
            try { caminhoOriginal = app.SharedParametersFilename; } catch { caminhoOriginal = null; }

            try
            {
                app.SharedParametersFilename = caminhoArquivo;
                DefinitionFile arquivo = null;
                try { arquivo = app.OpenSharedParameterFile(); }
                catch (Exception ex) { problemas.Add("Falha ao abrir o arquivo de parametros compartilhados: " + ex.Message); arquivo = null; }

                if (arquivo == null)
                {
                    if (problemas.Count == 0) problemas.Add("O Revit nao conseguiu ler \"" + caminhoArquivo + "\". Se o arquivo foi editado a mao, corrija-o — ele nao deve ser apagado.");
                    erro = string.Join(" | ", problemas);
                    return false;
                }

                DefinitionGroup grupo = null;
                foreach (DefinitionGroup g in arquivo.Groups)
                {
                    if (g != null && g.Name == GRUPO_SPF) { grupo = g; break; }
                }
                if (grupo == null)
                {
                    grupo = arquivo.Groups.Create(GRUPO_SPF);
                }

                List<ParametroDef> tabela = _MontarTabela();
                Dictionary<string, ExternalDefinition> defPorNome = new Dictionary<string, ExternalDefinition>();
                foreach (ParametroDef p in tabela)
                {
                    ExternalDefinition ext = null;
                    foreach (Definition d in grupo.Definitions)
                    {
                        ExternalDefinition cand = d as ExternalDefinition;
                        if (cand != null && cand.GUID == p.Guid) { ext = cand; break; }
                    }
                    if (ext == null)
                    {
                        try
                        {
                            ExternalDefinitionCreationOptions opcoes = new ExternalDefinitionCreationOptions(p.Nome, p.Spec);
                            opcoes.GUID = p.Guid;
                            opcoes.Visible = true;
                            ext = grupo.Definitions.Create(opcoes) as ExternalDefinition;
                        }
                        catch (Exception ex) { problemas.Add("Nao foi possivel criar a definicao \"" + p.Nome + "\" no arquivo de parametros: " + ex.Message); }
                    }
                    if (ext != null) defPorNome[p.Nome] = ext;
                }

                using (Transaction t = new Transaction(doc, NOME_TRANSACAO))
                {
                    try
                    {
                        t.Start();
                        BindingMap bindings = doc.ParameterBindings;
                        List<Category> categorias = _CategoriasAlvo(doc);
                        foreach (ParametroDef p in tabela)
                        {
                            SharedParameterElement existente = null;
                            try { existente = SharedParameterElement.Lookup(doc, p.Guid); } catch { existente = null; }

                            Definition defDoDoc = null;
                            if (existente != null)
                            {
                                try { defDoDoc = existente.GetDefinition(); } catch { defDoDoc = null; }
                            }

                            Binding bindingExistente = null;
                            if (defDoDoc != null)
                            {
                                try { bindingExistente = bindings[defDoDoc]; } catch { bindingExistente = null; }
                            }

                            if (bindingExistente == null)
                            {
                                ExternalDefinition extAlvo;
                                if (!defPorNome.TryGetValue(p.Nome, out extAlvo) || extAlvo == null)
                                {
                                    problemas.Add("Parametro \"" + p.Nome + "\" sem definicao no arquivo — binding nao criado."); continue;
                                }
                                CategorySet conjunto = _NovoConjunto(doc, categorias);
                                InstanceBinding bindingNovo = doc.Application.Create.NewInstanceBinding(conjunto);
                                if (!bindings.Insert(extAlvo, bindingNovo, GroupTypeId.Data)) problemas.Add("O Revit recusou o binding de \"" + p.Nome + "\".");
                                continue;
                            }

                            InstanceBinding bindingInstancia = bindingExistente as InstanceBinding;
                            if (bindingInstancia == null)
                            {
                                CategorySet conjunto = _NovoConjunto(doc, categorias);
                                InstanceBinding bindingNovo = doc.Application.Create.NewInstanceBinding(conjunto);
                                if (!bindings.ReInsert(defDoDoc, bindingNovo, GroupTypeId.Data)) problemas.Add("Nao foi possivel converter \"" + p.Nome + "\" para binding por instancia.");
                                continue;
                            }

                            if (_FaltamCategorias(bindingInstancia, categorias))
                            {
                                CategorySet conjunto = doc.Application.Create.NewCategorySet();
                                foreach (Category c in bindingInstancia.Categories)
                                {
                                    if (c != null) conjunto.Insert(c);
                                }
                                foreach (Category c in categorias)
                                {
                                    if (c != null) conjunto.Insert(c);
                                }
                                InstanceBinding bindingAmpliado = doc.Application.Create.NewInstanceBinding(conjunto);
                                if (!bindings.ReInsert(defDoDoc, bindingAmpliado, GroupTypeId.Data)) problemas.Add("Nao foi possivel ampliar as categorias de \"" + p.Nome + "\".");
                            }
                        }
                        TransactionStatus status = t.Commit();
                        if (status != TransactionStatus.Committed) problemas.Add("O Revit nao confirmou a transacao de criacao dos parametros.");
                    }
                    catch (Exception ex)
                    {
                        try { if (t.HasStarted()) t.RollBack(); } catch { }
                        problemas.Add("Falha ao registrar os bindings (transacao desfeita): " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                problemas.Add("Erro inesperado ao preparar os parametros: " + ex.Message);
            }
            finally
            {
                try { app.SharedParametersFilename = caminhoOriginal; }
                catch
                {
                    try { app.SharedParametersFilename = caminhoOriginal ?? string.Empty; } catch { }
                }
            }

            if (problemas.Count > 0)
            {
                erro = string.Join(" | ", problemas);
                return false;
            }
            return true;
        }

        public static ResumoGravacao Gravar(Document doc, DimensionamentoResult resultado)
        {
            ResumoGravacao resumo = new ResumoGravacao();
            if (doc == null || resultado == null || resultado.Segments == null || resultado.Segments.Count == 0)
            {
                resumo.Avisos.Add("Nada a gravar — documento ou resultado de calculo vazio.");
                return resumo;
            }

            List<ParametroDef> tabela = _MontarTabela();
            Guid[] guids = new Guid[tabela.Count];
            for (int i = 0; i < tabela.Count; i++) guids[i] = tabela[i].Guid;

            using (Transaction t = new Transaction(doc, NOME_TRANSACAO))
            {
                try
                {
                    t.Start();
                    HashSet<long> jaGravados = new HashSet<long>();
                    foreach (HydraulicSegment seg in resultado.Segments)
                    {
                        if (seg == null || seg.Node == null) { resumo.Pulados++; continue; }
                        ElementId idEl = seg.Node.ElementId;
                        if (idEl == null || idEl == ElementId.InvalidElementId) { resumo.Pulados++; continue; }
                        if (!jaGravados.Add(ElementIdCompat.ValorId(idEl))) { resumo.Pulados++; continue; }

                        Element el = null;
                        try { el = doc.GetElement(idEl); } catch { el = null; }
                        if (el == null) { resumo.Pulados++; continue; }
                        if (el is RevitLinkInstance || (el.Document != null && el.Document.IsLinked)) { resumo.Pulados++; continue; }

                        double[] valores = _ValoresInternos(seg);
                        try
                        {
                            string motivoFalha = null;
                            for (int i = 0; i < guids.Length; i++)
                            {
                                Parameter par = el.get_Parameter(guids[i]);
                                if (par == null) { motivoFalha = "sem o parametro " + tabela[i].Nome + " (rodar GarantirParametros / conferir a categoria)"; break; }
                                if (par.IsReadOnly) { motivoFalha = "parametro " + tabela[i].Nome + " somente leitura"; break; }
                                par.Set(valores[i]);
                            }
                            if (motivoFalha == null) resumo.Gravados++;
                            else { resumo.Falhas++; _Avisar(resumo, "Elemento " + ElementIdCompat.ValorId(idEl) + ": " + motivoFalha + "."); }
                        }
                        catch (Exception ex)
                        {
                            resumo.Falhas++;
                            _Avisar(resumo, "Elemento " + ElementIdCompat.ValorId(idEl) + ": falha ao gravar (possivel checkout em modelo compartilhado) — " + ex.Message);
                        }
                    }
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        resumo.Avisos.Add("O Revit nao confirmou a transacao — os valores NAO foram gravados.");
                        resumo.Falhas += resumo.Gravados; resumo.Gravados = 0;
                    }
                }
                catch (Exception ex)
                {
                    try { if (t.HasStarted()) t.RollBack(); } catch { }
                    resumo.Avisos.Add("Erro geral na gravacao (transacao desfeita, nada foi salvo): " + ex.Message);
                    resumo.Falhas += resumo.Gravados; resumo.Gravados = 0;
                }
            }
            return resumo;
        }

        public static ElementId IdDoParametro(Document doc, string nome)
        {
            if (doc == null || string.IsNullOrEmpty(nome)) return ElementId.InvalidElementId;
            foreach (ParametroDef p in _MontarTabela())
            {
                if (string.Equals(p.Nome, nome, StringComparison.Ordinal))
                {
                    try
                    {
                        SharedParameterElement spe = SharedParameterElement.Lookup(doc, p.Guid);
                        if (spe != null) return spe.Id;
                    }
                    catch { }
                    return ElementId.InvalidElementId;
                }
            }
            return ElementId.InvalidElementId;
        }

        private static bool _GarantirArquivoSpf(out string caminho, out string erro)
        {
            caminho = null; erro = null;
            try
            {
                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                Directory.CreateDirectory(pasta);
                caminho = Path.Combine(pasta, NOME_ARQUIVO);
                if (!File.Exists(caminho))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# This is a Revit shared parameter file.");
                    sb.AppendLine("# Do not edit manually.");
                    sb.AppendLine("*META\tVERSION\tMINVERSION");
                    sb.AppendLine("META\t2\t1");
                    sb.AppendLine("*GROUP\tID\tNAME");
                    sb.AppendLine("GROUP\t1\t" + GRUPO_SPF);
                    sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE");
                    File.WriteAllText(caminho, sb.ToString(), Encoding.Unicode);
                }
                return true;
            }
            catch (Exception ex) { erro = "Nao foi possivel preparar o arquivo de parametros compartilhados em %APPDATA%/Artemis: " + ex.Message; return false; }
        }

        private static CategorySet _NovoConjunto(Document doc, List<Category> categorias)
        {
            CategorySet conj = doc.Application.Create.NewCategorySet();
            foreach (Category c in categorias) { if (c != null) conj.Insert(c); }
            return conj;
        }

        private static bool _FaltamCategorias(InstanceBinding existente, List<Category> alvo)
        {
            HashSet<long> atuais = new HashSet<long>();
            foreach (Category c in existente.Categories) { if (c != null) atuais.Add(ElementIdCompat.ValorId(c.Id)); }
            foreach (Category c in alvo)
            {
                if (c != null && !atuais.Contains(ElementIdCompat.ValorId(c.Id))) return true;
            }
            return false;
        }

        private static double[] _ValoresInternos(HydraulicSegment seg)
        {
            double q = UnitUtils.ConvertToInternalUnits(seg.FlowRate, UnitTypeId.LitersPerSecond);
            double perdaDist = UnitUtils.ConvertToInternalUnits(seg.HeadLoss * MCA_PARA_KPA, UnitTypeId.Kilopascals);
            double leq = UnitUtils.ConvertToInternalUnits(seg.EquivalentLength, UnitTypeId.Meters);
            double perdaTotal = UnitUtils.ConvertToInternalUnits(seg.TotalLoss * MCA_PARA_KPA, UnitTypeId.Kilopascals);
            double pressao = UnitUtils.ConvertToInternalUnits(seg.Pressure * MCA_PARA_KPA, UnitTypeId.Kilopascals);
            double velocidade = UnitUtils.ConvertToInternalUnits(seg.Velocity, UnitTypeId.MetersPerSecond);
            return new double[] { q, perdaDist, leq, perdaTotal, pressao, velocidade };
        }

        private static void _Avisar(ResumoGravacao resumo, string mensagem)
        {
            if (resumo.Avisos.Count < MAX_AVISOS) { resumo.Avisos.Add(mensagem); return; }
            if (resumo.Avisos.Count == MAX_AVISOS) resumo.Avisos.Add("(mais avisos suprimidos — ver contadores do resumo)");
        }
    }
}
