/*
 * Holds the outcome of a content copy: counts, size, duration, failures, file path and error text.
 */
using System.IO.Compression;
using System.Collections.Generic;
using Artemis.Acesso;

namespace CriarPranchasEngine {
  /// <summary>Resultado da cópia de conteúdo.</summary>
  public sealed class ResultadoDoConteudo {
    public int Copiados;
    public int Total;
    public double Mb;
    public double Segundos;
    public List<string> Falhas = new List<string>();
    public string Arquivo = "";
    public string Erro = "";
  }
}
