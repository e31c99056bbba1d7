namespace ExportarPranchas
{
    /// <summary>Estado de um formato num trecho: em nenhum, em todos ou em parte dos caracteres.</summary>
    public enum StatusTrecho { Nenhum, Todos, Misto }

    /// <summary>Como o export terminou: sem grupo (nada a trocar), com a correção, ou refeito sem ela.</summary>
    public enum DesfechoDoExport { SemGrupo, ComCorrecao, RefeitoSemCorrecao }

    /// <summary>De quem é a nota no arquivo central.</summary>
    public enum PosseNoCentral { Desconhecida, Ninguem, UsuarioAtual, OutroUsuario, Indeterminado }

    /// <summary>Formatos de caractere de um trecho do texto.</summary>
    public struct AtributosTrecho
    {
        public StatusTrecho AllCaps, Negrito, Italico, Sublinhado, Sobrescrito, Subscrito;
    }

    /// <summary>Um parágrafo: início, tamanho sem o fim de linha e tamanho com ele.</summary>
    public struct TrechoParagrafo
    {
        public int Inicio, Tamanho, TamanhoComFim;
    }

    /// <summary>Uma troca: o trecho minúsculo sob "Todas maiúsculas" e o mesmo em maiúsculas literais.</summary>
    public struct TrocaTrecho
    {
        public int Inicio, Tamanho, Paragrafo;
        public string Original, Maiusculo;
        public bool Negrito, Italico, Sublinhado, Sobrescrito, Subscrito;
    }

    /// <summary>Situação de uma nota num projeto compartilhado.</summary>
    public struct SituacaoNoCentral
    {
        public bool Compartilhado, Desatualizada, SubprojetoEditavel;
        public PosseNoCentral Posse;
        public string UsuarioAtual, DonoDaNota, SubprojetoNome, SubprojetoDono;
    }

    /// <summary>O texto formatado de uma nota, lido e trocado por trechos.</summary>
    public interface ITextoFormatado
    {
        string TextoPlano();
        AtributosTrecho Atributos(int inicio, int tamanho);
        FormatoParagrafo Paragrafo(int inicio, int tamanho);
        void TrocarTexto(int inicio, int tamanho, string novo);
        void AplicarAtributos(int inicio, int tamanho, TrocaTrecho t);
        void AplicarParagrafo(int inicio, int tamanho, FormatoParagrafo alvo);
    }
}
