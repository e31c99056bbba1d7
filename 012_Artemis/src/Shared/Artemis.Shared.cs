using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace Artemis.Shared
{
	/// <summary>
	/// RaltaTix - registro local, por projeto e por familia, da copia do arquivo de familia que o projeto ja tem (D-276).
	/// Guarda o caminho, o tamanho e a data desse arquivo, para que o botao "Atualizar familias do padrao" nao
	/// ofereca de novo a copia que o projeto ja tem.
	/// </summary>
	public static class CarimboCopiaGuardada
	{
		/// <summary>Arquivo do registro na pasta do usuario: projeto | familia | copia guardada que o projeto ja tem (caminho|tamanho|data) | quando.</summary>
		public const string ARQUIVO = "_carimbos.txt";
		/// <summary>Quantas linhas o registro guarda; as mais antigas saem primeiro, para nao crescer sem limite num arquivo de rede.</summary>
		public const int MAX_LINHAS = 4000;

		/// <summary>Caminho do arquivo do registro.</summary>
		public static string CaminhoArquivo(string pastaFamilias)
		{
			return Path.Combine(PreparoFamiliasRegra.PastaDoUsuario(pastaFamilias, 0), ARQUIVO);
		}

		/// <summary>Assinatura do arquivo: caminho completo em maiusculas | tamanho | data de gravacao (UTC, ticks). Null quando o arquivo nao existe ou a leitura falha.</summary>
		public static string Impressao(string caminho)
		{
			try
			{
				if (string.IsNullOrEmpty(caminho)) return null;
				FileInfo fi = new FileInfo(caminho);
				if (!fi.Exists) return null;
				// Path is uppercased so a different letter case of the same path gives the same
				// signature; any change of size or write time gives a new one, so a re-saved copy
				// is offered again. Example: "C:\FAM\PORTA.RFA|1048576|<ticks>".
				return _Limpo(fi.FullName).ToUpperInvariant() + "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
			}
			catch { return null; }
		}

		/// <summary>Projeto ja tem esta copia registrada pra essa familia: a assinatura atual do arquivo e igual a gravada no registro.</summary>
		public static bool ProjetoJaTem(string pastaFamilias, string projeto, string familia, string caminhoCopia)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(familia)) return false;
				string assinatura = Impressao(caminhoCopia);
				if (assinatura == null) return false;
				Dictionary<string, string> reg = _Ler(pastaFamilias);
				string gravado;
				// Only an exact match of the whole signature counts; a missing record file gives
				// false.
				return reg != null && reg.TryGetValue(_Chave(projeto, familia), out gravado) && string.Equals(gravado, assinatura, StringComparison.Ordinal);
			}
			catch { return false; }
		}

		/// <summary>Grava/substitui o registro (chave projeto+familia). Falha de leitura ou escrita devolve false.</summary>
		public static bool Registrar(string pastaFamilias, string projeto, string familia, string caminhoCopia, DateTime agora)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(familia) || string.IsNullOrEmpty(pastaFamilias)) return false;
				string assinatura = Impressao(caminhoCopia);
				if (assinatura == null) return false;
				string chave = _Chave(projeto, familia);
				// This lock serialises reads and writes within this process only.
				lock (_trava)
				{
					string arq = CaminhoArquivo(pastaFamilias);
					List<string> linhas = new List<string>();
					if (File.Exists(arq))
						foreach (string ln in File.ReadAllLines(arq, Encoding.UTF8))
						{
							if (string.IsNullOrWhiteSpace(ln) || ln.StartsWith("#", StringComparison.Ordinal)) continue;
							string[] c = ln.Split('\t');
							// Every line of this key is dropped here and the new one is appended
							// at the end, so the file keeps at most one line per key and older
							// lines stay in front.
							if (c.Length >= 3 && !string.Equals(_Chave(c[0], c[1]), chave, StringComparison.Ordinal)) linhas.Add(ln);
						}
					linhas.Add(_Limpo(projeto) + "\t" + _Limpo(familia) + "\t" + assinatura + "\t" + agora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
					// Trimming from the front removes the oldest records; with 4001 lines, the
					// first one goes.
					if (linhas.Count > MAX_LINHAS) linhas.RemoveRange(0, linhas.Count - MAX_LINHAS);
					// The header is inserted after trimming, so it does not count toward
					// MAX_LINHAS.
					linhas.Insert(0, "# RaltaTix: projeto | familia | copia guardada que o projeto ja tem (caminho|tamanho|data) | quando - o botao 'Atualizar familias do padrao' nao oferece a copia que o projeto ja tem (D-276)");
					Directory.CreateDirectory(Path.GetDirectoryName(arq));
					// Writing to a side file first means a failed write leaves the current record
					// as it was.
					string tmp = arq + ".novo";
					File.WriteAllLines(tmp, linhas.ToArray(), new UTF8Encoding(false));
					try { if (File.Exists(arq)) File.Replace(tmp, arq, null, true); else File.Move(tmp, arq); }
					catch (Exception) { File.Copy(tmp, arq, true); }
					finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
					// Clearing the cache makes the next read load the new file, even if size and
					// write time happen to match the cached ones.
					_cache = null;
				}
				return true;
			}
			catch { return false; }
		}

		/// <summary>Apaga o registro do par projeto/familia. Devolve se apagou algo.</summary>
		public static bool Esquecer(string pastaFamilias, string projeto, string familia)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(familia) || string.IsNullOrEmpty(pastaFamilias)) return false;
				string chave = _Chave(projeto, familia);
				lock (_trava)
				{
					Dictionary<string, string> reg = _Ler(pastaFamilias);
					if (reg == null || !reg.ContainsKey(chave)) return false;
					string arq = CaminhoArquivo(pastaFamilias);
					List<string> linhas = new List<string>();
					foreach (string ln in File.ReadAllLines(arq, Encoding.UTF8))
					{
						string[] c = ln.Split('\t');
						// Comment lines and lines with fewer than three fields are kept as they
						// are; only lines of this key are removed.
						if (c.Length >= 3 && !ln.StartsWith("#", StringComparison.Ordinal) && string.Equals(_Chave(c[0], c[1]), chave, StringComparison.Ordinal)) continue;
						linhas.Add(ln);
					}
					File.WriteAllLines(arq, linhas.ToArray(), new UTF8Encoding(false));
					_cache = null;
				}
				return true;
			}
			catch { return false; }
		}

		static Dictionary<string, string> _Ler(string pastaFamilias)
		{
			string arq = CaminhoArquivo(pastaFamilias);
			lock (_trava)
			{
				FileInfo fi = new FileInfo(arq);
				if (!fi.Exists) return null;
				long tam = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
				// The cache is reused only while the path, size and write time are unchanged, so a
				// change by another process or machine forces a reload.
				if (_cache != null && string.Equals(_cacheArq, arq, StringComparison.OrdinalIgnoreCase) && _cacheTam == tam && _cacheTicks == ticks) return _cache;
				Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (string ln in File.ReadAllLines(arq, Encoding.UTF8))
				{
					if (string.IsNullOrWhiteSpace(ln) || ln.StartsWith("#", StringComparison.Ordinal)) continue;
					string[] c = ln.Split('\t');
					// If a key appears twice, the later line wins; lines with fewer than three
					// fields are skipped.
					if (c.Length >= 3) d[_Chave(c[0], c[1])] = c[2];
				}
				_cache = d; _cacheArq = arq; _cacheTam = tam; _cacheTicks = ticks;
				return d;
			}
		}

		/// <summary>
		/// Keys ignore case, so "Projeto A" and "PROJETO A" share one record; tabs and line breaks
		/// become spaces so a name cannot split a line or a field.
		/// </summary>
		static string _Chave(string projeto, string familia) { return _Limpo(projeto).ToUpperInvariant() + "\t" + _Limpo(familia).ToUpperInvariant(); }
		static string _Limpo(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

		static readonly object _trava = new object();
		static string _cacheArq;
		static long _cacheTam = -1, _cacheTicks = -1;
		static Dictionary<string, string> _cache;
	}
}
