/*
 * Creates new condition-model objects with fresh ids and starting values. A condition gets an
 * empty root group, a rule starts case-insensitive and not negated, and a category starts optional
 * with a single-space separator.
 */
using System;
using System.Collections.Generic;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    public static class CondicoesFactory
    {
        /// <summary>
        /// Takes the first 12 of the 32 hex digits of a GUID in N format. These ids are shorter
        /// than the full 32-character ids NovaCategoria uses, and so collide more easily.
        /// </summary>
        private static string NovoId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

        public static Condicao NovaCondicaoVazia(string categoriaId)
        {
            return new Condicao
            {
                Id = NovoId(),
                Nome = "Nova condicao",
                Ativa = true,
                Prioridade = 0,
                CategoriaId = categoriaId,
                ValorAtribuido = "",
                Raiz = NovoGrupoRaiz(),
            };
        }

        /// <summary>
        /// The root is an E group with an empty child list, which the validator accepts.
        /// </summary>
        public static No NovoGrupoRaiz()
        {
            return new No
            {
                Id = NovoId(),
                Tipo = "Grupo",
                Composicao = TipoComposicao.E,
                Filhos = new List<No>(),
                Negado = false
            };
        }

        public static No NovaRegra(CampoRegra campo, OperadorRegra op, string valor)
        {
            return new No
            {
                Id = NovoId(),
                Tipo = "Regra",
                Campo = campo,
                Operador = op,
                ValorTexto = valor,
                IgnorarCase = true,
                Negado = false
            };
        }

        public static Categoria NovaCategoria(string nome, int ordem)
        {
            return new Categoria
            {
                Id = Guid.NewGuid().ToString("N"),
                Nome = nome,
                OrdemDescricao = ordem,
                Separador = " ",
                ValorPadrao = "",
                Obrigatoria = false,
                RecebeFallbackDicionario = false
            };
        }
    }
}
