using System;
using System.Collections.Generic;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Uma camada do layout: os valores que o arquivo trouxe, as linhas repetidas, as
    /// famílias citadas (com a chave que cita cada uma) e o estado de nível por motor.</summary>
    public sealed class CamadaLayout
    {
        /// <summary>Quantas chaves o arquivo tinha (0 = arquivo vazio ou ausente).</summary>
        public int ChavesNoArquivo;
        /// <summary>Quantas chaves marcadas o arquivo não trouxe.</summary>
        public int MarcadasAusentes;
        /// <summary><c>!= null</c> quando a reidentificação das sessões da Tag de Tubo falhou.</summary>
        public string ErroSessoes;

        /// <summary>A frase curta da coluna Camada.</summary>
        public string Resumo()
        {
            // Counts only the marked keys that the file actually supplied, not ChavesNoArquivo.
            string r = Valores.Count + " chave(s) do layout";
            if (LinhasMulti.Count > 0) r += " + " + LinhasMulti.Count + " linha(s) de chave repetida";
            if (MarcadasAusentes > 0)
            {
                r += ", " + MarcadasAusentes +
                     " marcada(s) ausente(s) no arquivo (ficam as do lote)";
            }
            if (Trocas.Count > 0) r += ", sessoes da Tag de Tubo trocadas: " + string.Join("; ", Trocas);
            foreach (KeyValuePair<string, bool> n in NivelNoMotor)
            {
                // Only motors switched off are listed. A motor set to true, or a key that did not
                // parse as a boolean, adds nothing to the summary.
                if (!n.Value) r += ", " + n.Key + "_nivel_no_motor=false (o nivel nao manda nesse motor nesta vista)";
            }
            return r;
        }

        /// <summary>As chaves marcadas que o arquivo trouxe, com os valores que valem nesta camada.</summary>
        public Dictionary<string, string> Valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>As chaves marcadas que se REPETEM no corpo do arquivo (na ordem em que aparecem), no
        /// formato <c>chave=valor</c>.</summary>
        public List<string> LinhasMulti = new List<string>();
        /// <summary>As trocas de sessão da Tag de Tubo feitas ao importar.</summary>
        public List<string> Trocas = new List<string>();
        /// <summary>Os nomes de família citados pelos valores da camada, sem repetição.</summary>
        public List<string> FamiliasCitadas = new List<string>();
        /// <summary>Em que chave cada família acima foi citada.</summary>
        public Dictionary<string, string> ChaveDaFamilia =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>O estado de nível por motor: chave = <c>peca</c>/<c>acessorio</c>/<c>tubo</c> (o nome
        /// da chave sem o <c>_nivel_no_motor</c>), valor = o estado nesta vista.</summary>
        public Dictionary<string, bool> NivelNoMotor = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Parser e merge do pacote de layout (linhas <c>chave=valor</c>, ver
    /// <c>PacoteLayout</c>).</summary>
    public static class MesclaLayout
    {
        /// <summary>As chaves que ligam ou desligam o nível em cada motor.</summary>
        public static readonly string[] CHAVES_NIVEL_NO_MOTOR = new string[]
        {
            "peca_nivel_no_motor",
            "acessorio_nivel_no_motor",
            "tubo_nivel_no_motor"
        };

        /// <summary>Monta a camada a partir do que o arquivo do layout trouxe.</summary>
        /// <param name="linhasDoLayout">O corpo do arquivo do layout; <c>null</c> = camada vazia.</param>
        /// <param name="marcadasOuNull">As chaves marcadas; <c>null</c> = todas as chaves do arquivo. As
        /// marcadas que o arquivo não traz são contadas em <see cref="CamadaLayout.MarcadasAusentes"/>.</param>
        /// <param name="linhasDoLote">O corpo do arquivo do lote, usado na reidentificação das sessões
        /// da Tag de Tubo.</param>
        public static CamadaLayout MontarCamada(IList<string> linhasDoLayout, ICollection<string> marcadasOuNull,
                                                IList<string> linhasDoLote)
        {
            CamadaLayout camada = new CamadaLayout();
            IList<string> linhas = linhasDoLayout ?? new string[0];
            Dictionary<string, string> doLayout = LerChaves(linhas);
            camada.ChavesNoArquivo = doLayout.Count;

            // as chaves marcadas que entram no merge
            List<string> marcadas = new List<string>();
            if (marcadasOuNull == null)
            {
                // With no selection given, every key in the file counts as marked, so
                // MarcadasAusentes stays 0.
                marcadas.AddRange(doLayout.Keys);
            }
            else
            {
                // Null entries in the selection are dropped silently and are not counted as
                // missing.
                foreach (string m in marcadasOuNull) { if (m != null) marcadas.Add(m); }
            }

            Dictionary<string, string> valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string chave in marcadas)
            {
                string valor;
                if (doLayout.TryGetValue(chave, out valor))
                {
                    // The value kept here is the last occurrence in the file, because LerChaves
                    // lets the final line for a repeated key win.
                    valores[chave] = valor;
                }
                else
                {
                    camada.MarcadasAusentes++;
                }
            }

            // as chaves marcadas que se repetem no corpo do layout
            List<string> multi = new List<string>();
            foreach (string chave in marcadas)
            {
                List<string> linhasRepetidas = LerValoresRepetidos(linhas, chave);
                // A key that appears only once is not listed here. When it repeats, every
                // occurrence is kept in file order. For example, a=1 and a=2 give "a=1" and "a=2".
                if (linhasRepetidas.Count > 1)
                {
                    foreach (string repetida in linhasRepetidas) { multi.Add(chave + "=" + repetida); }
                }
            }

            try
            {
                // This call may replace the values and also change multi, which is why multi is
                // not assigned to camada until afterwards. When it fails, the error is recorded
                // and the values from before the call remain.
                valores = SessoesTagTubo.ReidentificarAoImportar(doLayout, valores,
                    LerChaves(linhasDoLote ?? new string[0]), multi, camada.Trocas);
            }
            catch (Exception ex)
            {
                camada.ErroSessoes = ex.GetType().Name + ": " + ex.Message;
            }

            // Failures in these two passes are swallowed. The layer is still built with whatever
            // values existed when the call threw.
            try { ArtemisConfig.MigrarElevacaoD312DoLayout(doLayout, valores); } catch { }

            try { PadraoFabrica.MarcarGruposImportados(valores); } catch { }

            camada.Valores = valores;
            camada.LinhasMulti = multi;
            foreach (KeyValuePair<string, string> par in camada.Valores)
            {
                if (FamiliasProprias.EhChaveSemLeitor(par.Key)) { continue; }
                // Families are recorded from the single values first, so a family cited both there
                // and in a repeated line keeps the key from the single value.
                foreach (string familia in FamiliasDoValor(par.Key, par.Value))
                {
                    _Citar(camada, familia, par.Key);
                }
            }
            // as famílias citadas pelas linhas repetidas também entram
            foreach (string repetida in camada.LinhasMulti)
            {
                int igual = repetida.IndexOf('=');
                // A line that starts with "=" (no key) is skipped. Lines built above always hold
                // chave=, so this rejects only an empty key.
                if (igual <= 0) { continue; }
                string chave = repetida.Substring(0, igual).Trim();
                if (FamiliasProprias.EhChaveSemLeitor(chave)) { continue; }

                foreach (string familia in FamiliasDoValor(chave, repetida.Substring(igual + 1)))
                {
                    _Citar(camada, familia, chave);
                }
            }

            // o estado de nível de cada motor, quando a chave traz um booleano reconhecido
            foreach (string chaveNivel in CHAVES_NIVEL_NO_MOTOR)
            {
                string bruto;
                bool ativo;
                if (camada.Valores.TryGetValue(chaveNivel, out bruto) && _Bool(bruto, out ativo))
                {
                    // The motor name is the text before the first underscore. For example,
                    // "acessorio_nivel_no_motor" gives "acessorio".
                    camada.NivelNoMotor[chaveNivel.Substring(0, chaveNivel.IndexOf('_'))] = ativo;
                }
            }

            return camada;
        }

        /// <summary>A chave carrega família?</summary>
        public static bool EhChaveDeFamilia(string chave) { return PacoteLayout.EhChaveDeFamilia(chave); }

        /// <summary>A chave descreve uma condição da Tag de Peça (termina em <c>_condicao</c>)?</summary>
        public static bool EhChaveDeCondicao(string chave)
        {
            return !string.IsNullOrEmpty(chave)
                && chave.Trim().EndsWith("_condicao", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Os nomes de família que o valor dessa chave cita (modelo da Tag de Tubo, condição da
        /// Tag de Peça, regra de sigla ou chave de família). Erro = lista vazia.</summary>
        public static List<string> FamiliasDoValor(string chave, string valor)
        {
            List<string> familias = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(chave)) { return familias; }

                // The checks run in this order and the first match returns, so a key that is both
                // a model key and a condition key is read only as a model.
                if (ModelosTagTubo.EhChaveDeModelo(chave))
                {
                    ModeloTagTubo m = ModelosTagTubo.Desserializar(valor);
                    if (m != null && !string.IsNullOrWhiteSpace(m.Familia)) { familias.Add(m.Familia.Trim()); }
                    return familias;
                }
                if (EhChaveDeCondicao(chave))
                {
                    CondicaoPeca c = CondicaoPeca.Desserializar(valor ?? "");
                    if (c != null && !string.IsNullOrWhiteSpace(c.TagFamiliaNome)) { familias.Add(c.TagFamiliaNome.Trim()); }
                    return familias;
                }
                if (RegrasSigla.EhChaveDeSigla(chave)
                    || RegrasSigla.EhChaveDeSigla(chave, CategoriaSigla.Coluna))
                {
                    familias.AddRange(RegrasSigla.FamiliasDaLinha(chave, valor));
                    return familias;
                }
                if (EhChaveDeFamilia(chave) && !string.IsNullOrWhiteSpace(valor))
                {
                    familias.Add(valor.Trim());
                }
            }
            catch
            {
                /* Nunca quebrar montando a camada: a chave que não for reconhecida é deixada de fora. */
            }
            return familias;
        }

        /// <summary>A frase da consequência de UMA chave ausente.</summary>
        public static string ConsequenciaAusente(string chave)
        {
            if (string.IsNullOrEmpty(chave))
            {
                return "nessa vista o motor que a usa avisa família ausente";
            }
            if (FamiliasProprias.EhChaveSemLeitor(chave))
            {
                return "nenhum motor usa a chave '" + chave.Trim() + "': a vista sai igual sem ela";
            }
            if (ModelosTagTubo.EhChaveDeModelo(chave))
            {
                return "nessa vista o modelo da Tag de Tubo que a usa é pulado (o motor tenta o próximo da lista)";
            }
            if (EhChaveDeCondicao(chave))
            {
                return "nessa vista os elementos da condição que a usa recebem a tag principal";
            }
            return "nessa vista a chave '" + chave + "' continua apontando para ela e o motor " +
                   "avisa família ausente (peça, acessório e conexão: a tag dessa categoria não " +
                   "sai)";
        }

        /// <summary>Parser das linhas <c>chave=valor</c>: linhas em branco, comentários <c>#</c> e linhas
        /// sem chave antes do igual são ignorados; o que vem depois do PRIMEIRO igual é o valor inteiro.
        /// Na chave repetida, a última ocorrência ganha.</summary>
        public static Dictionary<string, string> LerChaves(IList<string> linhas)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (linhas == null) { return dic; }
            foreach (string linha in linhas)
            {
                if (string.IsNullOrWhiteSpace(linha) || linha.StartsWith("#")) { continue; }
                int igual = linha.IndexOf('=');
                if (igual < 1) { continue; }
                // The key is the text before the FIRST '=' and the value is everything after it,
                // so "a=b=c" gives key "a" and value "b=c". Line 479 rejects a line that starts
                // with '='. A line such as " =x" still passes it and becomes an empty key.
                dic[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
            return dic;
        }

        /// <summary>Todos os valores escritos para uma chave no arquivo, na ordem em que aparecem.</summary>
        public static List<string> LerValoresRepetidos(IList<string> linhas, string chave)
        {
            List<string> valores = new List<string>();
            if (linhas == null || chave == null) { return valores; }
            // Unlike LerChaves, matching needs "chave=" with no space before '=', comment lines
            // are not skipped, and the value is not trimmed. A line "a = 1" is therefore never
            // counted as a repeat of "a".
            string prefixo = chave + "=";
            foreach (string linha in linhas)
            {
                if (linha is null) { continue; }
                string limpa = linha.TrimStart();
                if (limpa.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                {
                    valores.Add(limpa.Substring(prefixo.Length));
                }
            }
            return valores;
        }

        private static void _Citar(CamadaLayout camada, string familia, string chave)
        {
            string nome = (familia ?? "").Trim();
            // The first key that cites a family wins. Later citations of the same name, in any
            // case, are ignored, so FamiliasCitadas holds no duplicates.
            if (nome.Length == 0 || camada.ChaveDaFamilia.ContainsKey(nome)) { return; }
            camada.ChaveDaFamilia[nome] = chave;
            camada.FamiliasCitadas.Add(nome);
        }

        private static bool _Bool(string s, out bool b)
        {
            // When the text is not recognised the method returns false and b stays true. Callers
            // must check the return value before using b.
            b = true;
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            string v = s.Trim().ToLowerInvariant();
            if (v == "true" || v == "1" || v == "sim") { b = true; return true; }
            if (v == "false" || v == "0" || v == "nao" || v == "não") { b = false; return true; }
            return false;
        }
    }
}
