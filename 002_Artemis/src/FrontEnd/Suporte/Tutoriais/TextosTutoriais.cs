/*
 * Holds the fixed Portuguese user-facing strings for the tutorial offer box, its buttons, footer
 * and hints, kept together in one static class.
 */
namespace Artemis.FrontEnd.Suporte.Tutoriais;

/// <summary>
/// As consts, these values are copied into calling code at compile time, so a change reaches
/// another assembly only after that assembly is rebuilt.
/// </summary>
public static class TextosTutoriais
{
    public const string SELO_OFERTA = "Primeira vez aqui?";
    public const string TEXTO_PADRAO = "Um tour curto pela janela: cada parte fica em destaque e você clica nela para seguir.";
    public const string BOTAO_TOUR = "Fazer o tour";
    public const string BOTAO_PROCURAR = "Procurar algo específico";
    public const string SUB_PROCURAR = "Pesquise ou escolha uma receita “Como fazer…”";
    public const string CAIXA_NAO_EXIBIR = "Não exibir novamente";
    public const string BOTAO_AGORA_NAO = "Agora não";
    public const string RODAPE_CAIXA = "Não abrir sozinho";
    public const string RODAPE_DICA = "Este tutorial não abre mais sozinho; continua no Suporte";
    public const string FIM_OUTROS = "Outros tutoriais";
    public const string FIM_OUTROS_SUB = "Abre o Suporte";
    public const string DICA_AJUDA = "Tutoriais";
}
