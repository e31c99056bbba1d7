namespace CriarPranchasEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>O que o projeto de destino já tem, com o nome com que cada coisa se guarda no Revit.</summary>
    public sealed class ProjetoDeDestino
    {
        /// <summary>
        /// Zero or negative means the year is unknown; Montar then treats the package as openable.
        /// </summary>
        public int AnoRevit;
        /// <summary>
        /// Maps the table name to its signature, compared with DefinicaoDeTabela.Assinatura to tell
        /// an identical table from a different one with the same name.
        /// </summary>
        public Dictionary<string, string> Tabelas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Legendas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> VistasDeDesenho = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Familias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All lookups ignore case, so a name differing only in capitals counts as already present.
        /// </summary>
        public HashSet<string> Grupos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Parametros = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>O que a importação faz com um item do Layout Limpo.</summary>
    public sealed class PassoDeImportacao
    {
        public string Item = "";
        public string Nome = "";
        public AcaoNaImportacao Acao;
        public bool ComRevisar;
        public string Motivo = "";
        public List<string> ParametrosACriar = new List<string>();
    }


    /// <summary>
    /// Planeja a importação de um Layout Limpo no projeto de destino. Função pura: não conhece o Revit.
    ///
    /// Numa legenda, vista de desenho, grupo ou família que já existe no projeto de destino, vale o que já está lá.
    ///
    /// O carimbo entra como família inteira, tal como está.
    /// </summary>
    public static class PlanoDeImportacao
    {
        /// <summary>Monta o plano. Uma linha por item do Layout Limpo, na ordem em que aparecem nele.</summary>
        public static List<PassoDeImportacao> Montar(PacoteDeLayout p, ProjetoDeDestino d)
        {
            var passos = new List<PassoDeImportacao>();
            if (p == null || d == null) return passos;

            // Sem o ano de nenhum dos dois, não dá para saber se abre; confia e deixa o Revit avisar.
            bool abrePacote = p.AnoRevit <= 0 || d.AnoRevit <= 0 || d.AnoRevit >= p.AnoRevit;
            string semAbrir = "o pacote foi salvo no Revit " + p.AnoRevit + " e não abre no " + d.AnoRevit;

            foreach (ItemDoLayout it in p.Itens)
            {
                // The step is added before its action is set, so every item gets exactly one step
                // in package order even if no case below matches.
                var passo = new PassoDeImportacao { Item = it.Chave, Nome = it.Nome, ComRevisar = it.Destino == DestinoDoItem.LevarComRevisar };
                passos.Add(passo);

                if (it.Destino == DestinoDoItem.NaoLevar)
                {
                    // Aqui mandou tirar. Não copia e, como um passo desses não tem outro caminho, não revisa nada.
                    passo.Acao = AcaoNaImportacao.Pular;
                    passo.Motivo = "tirado ao salvar o layout";
                    passo.ComRevisar = false;
                    continue;
                }

                // Types with no case here keep the enum's default action.
                switch (it.Tipo)
                {
                    case TipoDeItemDoLayout.VistaDeModelo:
                        passo.Acao = AcaoNaImportacao.ReservarLugar;
                        passo.Motivo = "a vista é do modelo de origem";
                        passo.ComRevisar = false;
                        break;

                    case TipoDeItemDoLayout.Tabela:
                        _Tabela(p, it, d, passo);
                        break;

                    case TipoDeItemDoLayout.Imagem:
                    case TipoDeItemDoLayout.Texto:
                    case TipoDeItemDoLayout.Forma:
                        // Sempre se (re)criam a partir dos dados do pacote.
                        passo.Acao = AcaoNaImportacao.CriarDosDados;
                        break;

                    case TipoDeItemDoLayout.Legenda:
                        _Copiar(passo, d.Legendas.Contains(it.Nome), abrePacote, semAbrir);
                        break;
                    case TipoDeItemDoLayout.VistaDeDesenho:
                        _Copiar(passo, d.VistasDeDesenho.Contains(it.Nome), abrePacote, semAbrir);
                        break;
                    case TipoDeItemDoLayout.GrupoDeDetalhe:
                        _Copiar(passo, d.Grupos.Contains(it.Nome), abrePacote, semAbrir);
                        break;
                    case TipoDeItemDoLayout.FamiliaNaFolha:
                    case TipoDeItemDoLayout.Carimbo:
                        // Families are keyed as "Family|Type", so the same family with another
                        // type counts as missing.
                        _Copiar(passo, d.Familias.Contains(it.Familia + "|" + it.TipoFamilia), abrePacote, semAbrir);
                        break;
                }
            }

            return passos;
        }


        private static void _Copiar(PassoDeImportacao s, bool jaTem, bool abrePacote, string semAbrir)
        {
            // Something already in the destination wins before the year check, so it is reused
            // even when the package could not be opened there.
            if (jaTem) { s.Acao = AcaoNaImportacao.Reaproveitar; s.Motivo = "o projeto já tem"; return; }
            if (!abrePacote) { s.Acao = AcaoNaImportacao.SoAImagem; s.Motivo = semAbrir; return; }

            s.Acao = AcaoNaImportacao.CopiarDoPacote;
        }


        /// <summary>
        /// Decide entre: usar a tabela igual que o projeto já tem, criar esta com o nome dela (que está livre) com os
        /// parâmetros que faltam, ou criá-la com outro nome quando o nome já é de outra tabela.
        /// </summary>
        private static void _Tabela(PacoteDeLayout p, ItemDoLayout it, ProjetoDeDestino d, PassoDeImportacao s)
        {
            // Without a definition no parameters are listed and an existing table of the same name
            // never counts as equal.
            DefinicaoDeTabela def = p.Tabelas.FirstOrDefault(t => t.Item == it.Chave);

            // o que a tabela cita e o projeto não conhece: ela leva o parâmetro junto.
            if (def != null)
                s.ParametrosACriar = def.Parametros
                    .Where(q => !d.Parametros.Contains(q.Nome) && (string.IsNullOrEmpty(q.Guid) || !d.Parametros.Contains(q.Guid)))
                    .Select(q => q.Nome).ToList();

            string assinatura;

            if (!d.Tabelas.TryGetValue(it.Nome, out assinatura)) { s.Acao = AcaoNaImportacao.CriarTabela; return; }

            if (def != null && string.Equals(assinatura, def.Assinatura(), StringComparison.Ordinal))
            {
                s.Acao = AcaoNaImportacao.Reaproveitar;
                s.Motivo = "o projeto já tem uma igual";
                // Reusing the existing table needs no new parameters, so the list built above is
                // dropped.
                s.ParametrosACriar.Clear();
                return;
            }

            // The name is taken by a different table; the parameters that are missing are kept for
            // the renamed copy.
            s.Acao = AcaoNaImportacao.CriarTabelaComOutroNome;
            s.Motivo = "o projeto tem outra tabela com este nome";
        }
    }
}
