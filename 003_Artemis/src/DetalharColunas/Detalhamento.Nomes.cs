using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // ET.05 Nome unico das colunas: prefixo + numero (C01, AF02, ...)
        // ====================================================================

        // Um nome de coluna: comeca por letra e termina no numero.
        private static bool EhNomenclaturaValida(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return false;
            string limpo = nome.Trim();
            return char.IsLetter(limpo[0]) && char.IsDigit(limpo[limpo.Length - 1]);
        }

        // O texto da tag mostra um nome quando traz algum numero.
        private static bool TextoTemNomeD0811(string texto)
        {
            return !string.IsNullOrWhiteSpace(texto) && texto.Any(char.IsDigit);
        }

        private static string TextoAvisoTagSemNumeroD0811(string nomeVista, int semNumero, string listaTubos, bool detalhado)
        {
            string aviso = string.Format("Vista \"{0}\": {1} tag(s) de coluna sem nome", nomeVista, semNumero);
            return detalhado ? aviso + " (tubos " + listaTubos + ")" : aviso;
        }

        // Valor gravado pelo plugin: a sigla seguida so do numero.
        private static Func<string, bool> _TesteDoPluginDaColuna(string sigla)
        {
            return valor => valor != null && valor.Length > sigla.Length
                && valor.Substring(sigla.Length).TrimStart('-', ' ').Length > 0
                && valor.Substring(sigla.Length).TrimStart('-', ' ').All(char.IsDigit);
        }

        // Nome gravado no parametro de nomenclatura do tubo, ou null.
        private string _NomeAtualDaColuna(Element el)
        {
            string nome = EscolherParametroNomenclatura(el)?.AsString();
            return string.IsNullOrWhiteSpace(nome) ? null : nome.Trim();
        }

        // Motivo de a coluna ja ter nome (ColunaJaNomeada.PorQue), ou null.
        private string JaTemNomeDeColuna(Element el)
        {
            Parameter p = EscolherParametroNomenclatura(el);
            string nome = p?.AsString();
            bool campoDeColuna = p != null && (p.GUID == GUID_COLUNA_D340 || p.GUID == COLUNA_PARAM_GUID
                || string.Equals(p.Definition?.Name, "Coluna", StringComparison.OrdinalIgnoreCase));
            bool doPlugin = !string.IsNullOrWhiteSpace(nome) && PREFIXO_POR_DISCIPLINA.Values.Concat(new[] { "C" })
                .Any(s => nome.Trim().StartsWith(s, StringComparison.OrdinalIgnoreCase) && _TesteDoPluginDaColuna(s)(nome.Trim()));
            return Artemis.BackEnd.Detalhamento.ColunaJaNomeada.PorQue(nome, campoDeColuna, doPlugin, null);
        }

        private bool JaNomeadoNaPlanta(Element el)
        {
            return !string.IsNullOrEmpty(JaTemNomeDeColuna(el));
        }

        // Grava o nome unico: em cada prefixo os tubos (ja ordenados pela posicao na vista) recebem
        // os numeros livres em sequencia, depois dos nomes que as colunas da vista ja tem; todos os
        // segmentos da prumada recebem o nome do seu representante.
        private void NumerarColunasNoModelo(Dictionary<string, List<TuboEntry>> porPrefixo, bool modoFamilia)
        {
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _colunasDaVista ?? new List<TuboEntry>())
            {
                string nome = t?.el != null ? _NomeAtualDaColuna(t.el) : null;
                if (nome != null) usados.Add(nome);
            }
            using (var tr = new Transaction(_doc, "RaltaTix - Nome das colunas"))
            {
                tr.Start();
                foreach (var kv in porPrefixo)
                {
                    int n = 0;
                    foreach (var t in kv.Value)
                    {
                        string nome;
                        do { nome = NomeNumerado(kv.Key, ++n); } while (usados.Contains(nome));
                        usados.Add(nome);
                        var segmentos = new List<Element> { t.el };
                        if (_membrosPorRepr.TryGetValue(t.ElId, out var membros) && membros != null)
                            segmentos.AddRange(membros.Where(m => m?.el != null && m.el.Id != t.el.Id).Select(m => m.el));
                        foreach (var seg in segmentos)
                        {
                            try { EscolherParametroNomenclatura(seg)?.Set(nome); }
                            catch (Exception ex) { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("NumerarColunasNoModelo", ex); }
                        }
                    }
                }
                tr.Commit();
            }
        }
    }
}
