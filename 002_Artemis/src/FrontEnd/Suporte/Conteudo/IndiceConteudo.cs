using System.Collections.Generic;

namespace Artemis.FrontEnd.Suporte.Conteudo;

/// <summary>O índice do conteúdo da Central de Suporte (Suporte/indice.json).</summary>
public class IndiceConteudo
{
    public string VersaoAtual { get; set; } = "";
    public List<CategoriaInfo> Categorias { get; set; } = new();
    public List<TutorialInfo> Tutoriais { get; set; } = new();
    public List<FAQInfo> FAQ { get; set; } = new();
}

/// <summary>Categoria dos tutoriais e perguntas, com a cor do chip em cada tema.</summary>
public class CategoriaInfo
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string CorClaro { get; set; }
    public string CorEscuro { get; set; }
}

/// <summary>Um tutorial escrito em Markdown (ArquivoMd, relativo à pasta do conteúdo).</summary>
public class TutorialInfo
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Nivel { get; set; } = "";
    public int DuracaoMin { get; set; }
    public string ArquivoMd { get; set; } = "";
    public List<string> Relacionados { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public bool Destaque { get; set; }
}

/// <summary>Uma pergunta frequente; a resposta é o bloco "## Ancora" de FAQ/perguntas.md.</summary>
public class FAQInfo
{
    public string Id { get; set; } = "";
    public string Pergunta { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Ancora { get; set; } = "";
    public int Uteis { get; set; }
}
