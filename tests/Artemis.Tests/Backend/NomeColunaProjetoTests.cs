/*
 * Checks how column names are read and planned. NumeroDoNome returns the number only when the name
 * is the acronym followed by digits. Planejar keeps existing numbers, renumbers duplicates and
 * numbers columns that have no name.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class NomeColunaProjetoTests
    {
        [Fact]
        public void Numero_do_nome_so_com_a_sigla_e_digitos()
        {
            Assert.Equal(3, NomeColunaProjeto.NumeroDoNome("AF", "AF 3"));
            Assert.Equal(12, NomeColunaProjeto.NumeroDoNome("AF", "AF 12 (E)"));
            // Letters glued to the digits, or a different acronym, give -1. A part in parentheses
            // after a space is still accepted, as "AF 12 (E)" shows.
            Assert.Equal(-1, NomeColunaProjeto.NumeroDoNome("AF", "AF 3a"));
            Assert.Equal(-1, NomeColunaProjeto.NumeroDoNome("AF", "AQ 3"));
        }

        [Fact]
        public void Planejar_reusa_o_numero_resolve_duplicata_e_numera_as_novas()
        {
            var itens = new List<ItemColunaProjeto>
            {
                new ItemColunaProjeto { Id = 1, X = 0, Y = 0, Sigla = "AF", NomeAtual = "AF 2" },
                new ItemColunaProjeto { Id = 5, X = 10, Y = 0, Sigla = "AF", NomeAtual = "AF 2" },
                new ItemColunaProjeto { Id = 7, X = 20, Y = -5, Sigla = "AF", NomeAtual = "" },
            };
            // Ids 1 and 5 both claim AF 2. Id 1 keeps it, and this counts as the single duplicate.
            // Id 5 gets some other name, and id 7, which has no name, gets AF 1, which nobody
            // held.
            var p = NomeColunaProjeto.Planejar(itens);
            Assert.Equal(NomeColunaProjeto.Nome("AF", 2), p.NomePorId[1]);
            Assert.Equal(1, p.Duplicatas);
            Assert.Equal(3, p.Colunas);
            Assert.NotEqual(NomeColunaProjeto.Nome("AF", 2), p.NomePorId[5]);
            Assert.Equal(NomeColunaProjeto.Nome("AF", 1), p.NomePorId[7]);
        }
    }
}
