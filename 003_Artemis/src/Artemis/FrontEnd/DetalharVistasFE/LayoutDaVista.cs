using System;
using System.Collections.Generic;
using System.IO;

namespace Artemis.FrontEnd.DetalharVistasFE
{
 // o layout escolhido para uma vista: nome, arquivo, chaves marcadas e nota de nivel
 // ChavesMarcadas nulo = o layout inteiro, todas as chaves
 public sealed class LayoutDaVista
 {
  readonly string _id;
  readonly string _nome;
  readonly string _arquivo;
  readonly string _nota;
  readonly string _idCamada;
  readonly List<string> _chaves;

  /// <summary>
  /// Null text fields become "". A null key list stays null, meaning every key, and is copied so
  /// later changes by the caller do not leak in.
  /// </summary>
  public LayoutDaVista(string id, string nome, string arquivo, IList<string> chavesMarcadas, string notaNivel)
  {
   _id = id ?? "";
   _nome = nome ?? "";
   _arquivo = arquivo ?? "";
   _chaves = chavesMarcadas == null ? null : new List<string>(chavesMarcadas);
   _nota = notaNivel;
   _idCamada = _MontarIdCamada(_id, _chaves);
  }

  public string Id { get { return _id; } }
  public string IdDaCamada { get { return _idCamada; } }

  // `id + "#*"` quando nao ha chaves marcadas; senao `id + "#"` + as chaves distintas unidas por \u001F
  static string _MontarIdCamada(string id, List<string> chaves)
  {
   if (chaves == null) return id + "#*";
   List<string> copia = new List<string>();
   foreach (string c in chaves) if (c != null && !copia.Contains(c)) copia.Add(c);
   // ordem estavel: as mesmas chaves em ordens diferentes geram o mesmo id
   copia.Sort(StringComparer.Ordinal);
   return id + "#" + string.Join("\u001F", copia.ToArray());
  }

  // `Id = "arquivo:" + caminho canonico`, o `Nome` vira o nome do arquivo e o `Arquivo` o caminho; `ChavesMarcadas/NotaNivel` ficam nulos
  public static LayoutDaVista DeArquivo(string caminho)
  {
   string canonico = caminho ?? "";
   // If the path cannot be resolved, the raw string is used as it is.
   try { canonico = Path.GetFullPath(caminho ?? ""); } catch { }
   string nome = canonico;
   try { nome = Path.GetFileName(canonico); } catch { }
   return new LayoutDaVista("arquivo:" + canonico, nome, canonico, null, null);
  }

  public string Nome { get { return _nome; } }
  public string Arquivo { get { return _arquivo; } }
  public IList<string> ChavesMarcadas { get { return _chaves == null ? null : (IList<string>)_chaves.AsReadOnly(); } }
  public string NotaNivel { get { return _nota; } }

  /// <summary>
  /// Returns a new instance because the type never changes after construction.
  /// </summary>
  public LayoutDaVista ComNota(string notaNivel)
  {
   return new LayoutDaVista(_id, _nome, _arquivo, _chaves, notaNivel);
  }

  public string DescricaoChaves()
  {
   if (_chaves == null) return "todas as chaves";
   return _chaves.Count + (_chaves.Count == 1 ? " chave marcada" : " chaves marcadas");
  }
 }
}
