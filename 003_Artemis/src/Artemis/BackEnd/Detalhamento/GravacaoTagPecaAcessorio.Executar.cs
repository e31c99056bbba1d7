/*
 * Writes the texts that RaltaTix tags display into each target element. Executar first ensures the
 * tag parameters, loads the category's acronym table and the pipe unit rules, then, inside one
 * transaction, asks _TextosNovos for each target's acronym, diameter and height and hands each
 * text to _Gravar. _TextosNovos derives the measurements from pipe connections built by _Ligacao.
 * Every outcome is tallied in ResultadoGravacaoTag, which is logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>
        /// ET.04b: garante os parametros RaltaTix que as familias de tag leem e grava em cada alvo o
        /// que a tag mostra: a sigla (tabela de siglas da categoria), o diametro e a altura (pelas
        /// ligacoes de tubo da peca). Uma transacao para todos; o que nao se calcula fica como estava.
        /// </summary>
        public static ResultadoGravacaoTag Executar(Document doc, CategoriaTagRaltaTix cat, IList<Element> alvos,
                                                    IList<Family> familiasDeTag, string motor, Action<string> log)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ResultadoGravacaoTag res = new ResultadoGravacaoTag { Categoria = cat, Motor = motor ?? "" };
            // A null log becomes a no-op, so later calls need no null check.
            log = log ?? (s => { });
            IList<CampoTagRaltaTix> campos = TagParametroRaltaTix.Campos(cat);
            // Runs before the transaction opens, with a null tag family list replaced by an empty
            // one.
            res.Garantir = GarantirParametrosTag.Executar(doc, cat, campos, familiasDeTag ?? new List<Family>(), log);
            TabelaSiglas tabela = null;
            // A failed load leaves tabela null; each target then counts as a failed acronym, while
            // diameter and height are still measured.
            try { tabela = RegrasSigla.Carregar(cat); } catch { }
            List<RegraUnidadeTubo> regras = DiametroAlturaTag.RegrasDeFabrica();
            using (Transaction t = new Transaction(doc, "Artemis - tag " + res.Motor))
            {
                try
                {
                    t.Start();
                    // Null entries are skipped before Universo is incremented, so they are not
                    // counted.
                    foreach (Element el in alvos ?? new List<Element>())
                    {
                        if (el == null) continue;
                        res.Universo++;
                        string[] novos = _TextosNovos(doc, el, cat, tabela, regras, res);
                        // Fields pair with texts by position, and the bound keeps the loop inside
                        // both the field list and the three texts. The field's numeric value picks
                        // the counter slot in res.
                        for (int i = 0; i < campos.Count && i < novos.Length; i++)
                            _Gravar(el, TagParametroRaltaTix.Guid(cat, campos[i]), novos[i], (int)campos[i], res);
                    }
                    res.Status = t.Commit();
                }
                catch (Exception ex)
                {
                    res.Erro = ex.Message;
                    // One exception rolls back every write made so far in the transaction; if
                    // Start itself threw, the status is Error.
                    res.Status = t.HasStarted() && !t.HasEnded() ? t.RollBack() : TransactionStatus.Error;
                }
            }
            // Read after the transaction is disposed, so the time covers parameter setup,
            // measurement, and the commit or rollback.
            res.Ms = sw.ElapsedMilliseconds;
            log("[DIAM-ALT] " + res.Motor + ": " + res.Universo + " alvo(s), gravados " + string.Join("/", res.Gravados)
                + " (tag/diametro/altura), iguais " + string.Join("/", res.Iguais) + ", nao calculaveis " + string.Join("/", res.NaoCalculavel)
                + ", sem parametro " + string.Join("/", res.SemParametro) + " | " + res.Ms + " ms"
                + (res.Erro != null ? " | erro: " + res.Erro : ""));
            return res;
        }

        // Sigla, diametro e altura do alvo; null = nao calculavel (o valor atual fica).
        private static string[] _TextosNovos(Document doc, Element el, CategoriaTagRaltaTix cat, TabelaSiglas tabela,
                                             List<RegraUnidadeTubo> regras, ResultadoGravacaoTag res)
        {
            string[] novos = new string[3];
            try
            {
                // With no table, or a rule that yields no acronym, slot 0 stays null.
                ResultadoSigla r = tabela != null ? RegrasSigla.Resolver(tabela, ContextoDaPeca(doc, el)) : null;
                string sigla = r != null ? (r.Sigla ?? "").Trim() : "";
                if (sigla.Length == 0) res.SiglaFalhou++;
                else { novos[0] = sigla; if (r.SiglaDaExcecao) res.SiglaDaExcecao++; else res.SiglaDaRegra++; }
            }
            catch { res.SiglaFalhou++; }
            FamilyInstance fi = el as FamilyInstance;
            // Only family instances are measured; any other element keeps just its acronym slot.
            if (fi == null) { res.SemConector++; return novos; }
            try
            {
                int duplicadas;
                List<LigacaoMedida> ligacoes = new List<LigacaoMedida>();
                foreach (Connector c in LigacoesDaPeca.ConectoresDeTubo(doc, fi, out duplicadas))
                    ligacoes.Add(_Ligacao(c, regras));
                // Duplicated ends reported by ConectoresDeTubo are summed even when no connection
                // ends up in the list.
                res.PontasDuplicadas += duplicadas;
                if (ligacoes.Count == 0) { res.SemConector++; return novos; }
                // Without a level, MontarTextos is told there is none and gets elevation 0.
                Level nivel = doc?.GetElement(el.LevelId) as Level;
                bool ehAcessorio = cat == CategoriaTagRaltaTix.Acessorio;
                TextosTagPeca textos = DiametroAlturaTag.MontarTextos(ligacoes, nivel != null, nivel != null ? nivel.Elevation : 0,
                    DiametroAlturaTag.EhPassagem(ligacoes, ehAcessorio), PoliticaSemTubo.SoComTubo,
                    PoliticaPassagem.CentroDaPassagem, PoliticaLigacoes.TodasDiferentes);
                res.Medidas++;
                res.Ligacoes += textos.LigacoesUsadas;
                res.SemTuboDesconectado += textos.LigacoesSemTubo;
                res.SemLinhaNaTabela += textos.SemLinhaNaTabela;
                res.ConvencaoNaoComercial += textos.ConvencaoNaoComercial;
                res.SemDiametroExterno += textos.SemDiametroExterno;
                res.TokensPol += textos.TokensPol;
                res.TokensMm += textos.TokensMm;
                // Only non-empty results fill slots 1 and 2; an empty result leaves the slot null,
                // like a failed measurement.
                if (!string.IsNullOrEmpty(textos.Diametro)) novos[1] = textos.Diametro;
                if (!string.IsNullOrEmpty(textos.Altura)) novos[2] = textos.Altura;
            }
            catch { res.MedicaoFalhou++; }
            return novos;
        }

        // A ponta do conector e o tubo de rede ligado nela (nominal, externo e unidade pelo tipo do tubo).
        private static LigacaoMedida _Ligacao(Connector c, List<RegraUnidadeTubo> regras)
        {
            // A missing origin falls back to XYZ.Zero, and a missing coordinate system to a zero
            // direction.
            XYZ o = c.Origin ?? XYZ.Zero;
            XYZ d = c.CoordinateSystem != null ? c.CoordinateSystem.BasisZ : XYZ.Zero;
            LigacaoMedida l = new LigacaoMedida
            {
                XConectorFt = o.X, YConectorFt = o.Y, ZConectorFt = o.Z,
                DirX = d.X, DirY = d.Y, DirZ = d.Z,
                DiametroConectorMm = c.Radius * 2.0 * DiametroAlturaTag.PES_PARA_MM
            };
            foreach (Connector outro in c.AllRefs)
            {
                MEPCurve tubo = outro.Owner as MEPCurve;
                // Only the first connected pipe owned by another element is used; references back
                // to the same element are skipped.
                if (tubo == null || outro.Owner == c.Owner) continue;
                l.TemTubo = true;
                Parameter pn = tubo.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                Parameter pe = tubo.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                // Nominal diameter comes from the pipe parameter, or from the pipe's Diameter when
                // that parameter is missing, converted to millimetres; the outer diameter is 0
                // when its parameter is absent.
                l.NominalMm = (pn != null ? pn.AsDouble() : tubo.Diameter) * DiametroAlturaTag.PES_PARA_MM;
                l.ExternoMm = pe != null ? pe.AsDouble() * DiametroAlturaTag.PES_PARA_MM : 0;
                l.Unidade = DiametroAlturaTag.UnidadePorTipoDeTubo(regras, tubo.Name ?? "", "");
                break;
            }
            return l;
        }

        // Grava um campo pela decisao de escrita; texto vazio no lugar de texto nao apaga o valor velho.
        private static void _Gravar(Element el, Guid guid, string novo, int i, ResultadoGravacaoTag res)
        {
            Parameter p = el.get_Parameter(guid);
            if (p == null) { res.SemParametro[i]++; return; }
            string atual = p.AsString();
            // Three outcomes only count and stop here; empty-to-text and text-to-text changes go
            // on to the write.
            switch (DiametroAlturaTag.DecidirEscrita(novo, atual))
            {
                case AcaoEscrita.NaoCalculavel: res.NaoCalculavel[i]++; return;
                case AcaoEscrita.Igual: res.Iguais[i]++; return;
                case AcaoEscrita.TextoParaVazio: res.TextoParaVazio[i]++; res.ValorVelhoMantido[i]++; return;
                case AcaoEscrita.VazioParaTexto: res.VazioParaTexto[i]++; break;
                default: res.TextoParaTexto[i]++; break;
            }
            // A read-only parameter is counted apart from a failed Set, which covers both a false
            // return and an exception.
            if (p.IsReadOnly) { res.NaoGravavel[i]++; return; }
            try { if (p.Set(novo)) res.Gravados[i]++; else res.Falhou[i]++; }
            catch { res.Falhou[i]++; }
        }
    }
}
