using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Artemis.FrontEnd.Suporte.Conteudo;

/// <summary>Lê o conteúdo da Central de Suporte da pasta Suporte ao lado do plugin.</summary>
public static class IndiceLoader
{
    /// <summary>Pasta do conteúdo: Suporte, ao lado do assembly.</summary>
    public static string Pasta =>
        Path.Combine(Path.GetDirectoryName(typeof(IndiceLoader).Assembly.Location) ?? "", "Suporte");

    /// <summary>O índice; sem arquivo ou com JSON ilegível, um índice vazio (a Central abre assim mesmo).</summary>
    public static IndiceConteudo Carregar()
    {
        try
        {
            string txt = File.ReadAllText(CaminhoArquivo("indice.json"), Encoding.UTF8);
            return JsonSerializer.Deserialize<IndiceConteudo>(txt,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new IndiceConteudo();
        }
        catch (Exception) { return new IndiceConteudo(); }
    }

    /// <summary>Caminho de um arquivo do conteúdo ("FAQ/perguntas.md"); não verifica se existe.</summary>
    public static string CaminhoArquivo(string relativo) =>
        Path.Combine(Pasta, (relativo ?? "").Replace('/', Path.DirectorySeparatorChar));
}
