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

        // Valor gravado pelo plugin com esta sigla (PoliticaEscrita.TestePorPrefixo, com os sufixos de fase).
        private Func<string, bool> _TesteDoPluginDaColuna(string sigla)
        {
            return Artemis.Shared.PoliticaEscrita.TestePorPrefixo(sigla, _faseSufixoExistente, _faseSufixoDemolido);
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

        // O nome unico na vista: o caminho de hoje, por prefixo (_NumerarColunasNoModeloPorVista).
        private void NumerarColunasNoModelo(Dictionary<string, List<TuboEntry>> porPrefixo, bool modoFamilia)
        {
            _NumerarColunasNoModeloPorVista(porPrefixo, modoFamilia);
        }
    }
}
