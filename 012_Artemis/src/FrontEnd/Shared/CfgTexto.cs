using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Artemis.FrontEnd.Shared
{
	/// <summary>
	/// Leitura e gravacao de arquivos .cfg do pyRevit sem mojibake.
	///
	/// O pyRevit le e grava o .cfg em UTF-8. Texto UTF-8 relido como cp1252 vira mojibake:
	/// e-agudo (U+00E9) vira "Ã©", e aspas e travessao viram "â€œ"/"â€".
	///
	/// A decodificacao e estrita (decodificador UTF-8 que lanca) e cai para cp1252 linha a linha:
	/// so quem NAO decodificou e reinterpretado; o que e UTF-8 valido nunca e mexido. O reparo
	/// desfaz a dupla codificacao em ate tres rodadas; se a linha reparada passar a ter a chave
	/// de outra linha que ja estava certa, ela vira comentario (PREFIXO_FANTASMA).
	///
	/// A gravacao e sempre em UTF-8 sem BOM, trocando o arquivo de uma vez.
	/// </summary>
	public static class CfgTexto
	{
		public const string SUFIXO_BACKUP_TEMPORARIO = ".antes-do-temporario";
		public const string PREFIXO_FANTASMA = "#[cfg-mojibake] substituida por linha mais nova: ";

		/// <summary>
		/// Lenient UTF-8 is used for writing, so an unpaired surrogate in a line becomes a
		/// replacement character instead of throwing.
		/// </summary>
		private static readonly UTF8Encoding _utf8SemBom = new UTF8Encoding(false, false);
		/// <summary>
		/// The strict decoder throws DecoderFallbackException on invalid bytes; that exception is
		/// the only signal the decode steps use to fall back to cp1252.
		/// </summary>
		private static readonly UTF8Encoding _utf8Estrito = new UTF8Encoding(false, true);
		/// <summary>
		/// Maps only the cp1252 symbols above U+00FF back to their byte; every other char up to
		/// U+00FF is its own byte.
		/// </summary>
		private static readonly Dictionary<char, int> _cp1252Reverso = _MontarReverso();

		/// <summary>Garante a migração uma vez por arquivo por execução (memoização).</summary>
		private static readonly HashSet<string> _migrados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly object _lockMigracao = new object();

		// ====================================================================
		// COMO LER
		// ====================================================================

		/// <summary>Devolve as linhas lidas do disco com as letras certas, sem mexer no que ja estava certo.</summary>
		public static string[] LerLinhas(string caminho)
		{
			int ansi;
			string texto = _Decodificar(File.ReadAllBytes(caminho), out ansi);
			List<string> brutas = new List<string>();
			using (StringReader sr = new StringReader(texto))
			{
				string linha;
				while ((linha = sr.ReadLine()) != null)
					brutas.Add(linha);
			}
			int f;
			return _RepararLinhas(brutas, out f);
		}

		/// <summary>Repara uma sequencia de linhas ja carregada, com a mesma defesa contra a dupla codificacao.</summary>
		public static string[] RepararLinhas(IList<string> brutas)
		{
			int f;
			return _RepararLinhas(brutas, out f);
		}

		/// <summary>
		/// Repara cada linha. Se o reparo der a uma linha a chave de outra que ja estava certa no
		/// arquivo, a linha reparada vira comentario, para nao duplicar a chave.
		/// </summary>
		private static string[] _RepararLinhas(IList<string> brutas, out int fantasmas)
		{
			fantasmas = 0;
			// Keys whose line is already correct are collected first, over the whole file, so a
			// later repaired line can be checked against a correct key that appears after it.
			HashSet<string> chavesCertas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string bruta in brutas)
			{
				string chave = _Chave(bruta);
				// ReferenceEquals works because RepararLinha returns the very same instance when
				// nothing changes.
				if (chave != null && ReferenceEquals(RepararLinha(chave), chave))
					chavesCertas.Add(chave);
			}
			string[] saida = new string[brutas.Count];
			for (int i = 0; i < brutas.Count; i++)
			{
				string original = brutas[i];
				string reparada = RepararLinha(original);
				if (!ReferenceEquals(reparada, original))
				{
					string chaveAntes = _Chave(original);
					string chaveDepois = _Chave(reparada);
					// Only a repair that changed the key is turned into a comment; a repair inside
					// the value never collides with another line.
					if (chaveAntes != null && chaveDepois != null
						&& !string.Equals(chaveAntes, chaveDepois, StringComparison.Ordinal)
						&& chavesCertas.Contains(chaveDepois))
					{
						reparada = PREFIXO_FANTASMA + reparada;
						fantasmas++;
					}
				}
				saida[i] = reparada;
			}
			return saida;
		}

		/// <summary>
		/// A chave de uma linha: o texto ANTES do primeiro "=", aparado. Linhas vazias, comentarios
		/// e linhas sem chave devolvem null.
		/// </summary>
		private static string _Chave(string linha)
		{
			if (linha == null)
				return null;
			string aparada = linha.Trim();
			// The index must be at least 1, so a line that starts with "=" has no key.
			if (aparada.Length == 0 || aparada[0] == '#')
				return null;
			int igual = aparada.IndexOf('=');
			if (igual < 1)
				return null;
			return aparada.Substring(0, igual).Trim();
		}

		/// <summary>
		/// Reparo seguro e estrito: so corrige a linha se ela REALMENTE tem mojibake, sem encostar no
		/// que ja esta certo. Faz no maximo tres rodadas, para dupla codificacao, e para na
		/// primeira que nao muda nada. Se o resultado tiver mais caracteres C1 que o original,
		/// a linha fica como veio.
		/// </summary>
		public static string RepararLinha(string texto)
		{
			if (string.IsNullOrEmpty(texto))
				return texto;
			string atual = texto;
			// Each round undoes one layer of encoding, for example "Ã©" becomes "é" in one round;
			// a text encoded twice needs two rounds, and the limit of three keeps the loop
			// bounded.
			for (int rodada = 0; rodada < 3; rodada++)
			{
				string nova = _UmaRodada(atual);
				if (ReferenceEquals(nova, atual))
					break;
				atual = nova;
			}
			// A result with more C1 controls (0x80..0x9F) than the input means the bytes were
			// never mojibake, so the input is kept.
			if (!ReferenceEquals(atual, texto) && _ContarC1(atual) > _ContarC1(texto))
				return texto;
			return atual;
		}

		private static int _ContarC1(string s)
		{
			int n = 0;
			foreach (char c in s)
				if (c >= 0x80 && c <= 0x9F)
					n++;
			return n;
		}

		/// <summary>True se a linha tem mojibake, por qualquer caminho.</summary>
		public static bool TemAssinatura(string texto)
		{
			// Ordinal equality, because the repair can give back an equal string in a new
			// instance.
			return !string.Equals(RepararLinha(texto), texto, StringComparison.Ordinal);
		}

		private static string _UmaRodada(string s)
		{
			StringBuilder sb = null;
			int i = 0;

			while (i < s.Length)
			{
				// Only 0xC2, 0xC3 and 0xE2 start a sequence here, which is enough for accented
				// Latin letters and for the cp1252 punctuation in the U+20xx block.
				int n = _TamanhoPelaLider(s[i]);
				// Lideres de segunda volta so valem como sequencia de dois bytes quando
				// continuam uma sequencia ja aberta.
				bool segundoCodigo = n == 0 && _LiderSegundaVolta(s[i]);
				if (segundoCodigo) n = 2;

				// A leader too close to the end of the string to hold its whole sequence is copied
				// as it is.
				if (n > 0 && i + n <= s.Length)
				{
					bool continua = _ContinuaSequencia(sb, s, i);
					// When continua is true, the leader sits inside a sequence that is still open,
					// so the decoded result may be a C1 char; that is allowed so the outer layer
					// of a double encoding can be rebuilt.
					string dec = segundoCodigo && !continua ? null : _DecodificarTrecho(s, i, n, continua);
					if (dec != null && segundoCodigo && !_EhSimboloCp1252(dec))
					{
						// Lider de segunda volta so vale quando o resultado e um simbolo do cp1252.
						dec = null;
					}
					if (dec != null)
					{
						if (sb == null)
						{
							sb = new StringBuilder(s.Length);
							// The builder is created lazily, at the first change; a line with no
							// change returns the same instance, and the callers depend on that.
							sb.Append(s, 0, i);
						}
						sb.Append(dec);
						i += n;
						continue;
					}
				}

				// A char that does not decode is copied unchanged.
				if (sb != null)
					sb.Append(s[i]);
				i++;
			}

			return sb != null ? sb.ToString() : s;
		}

		/// <summary>Lideres que so formam sequencia quando continuam outra ja aberta.</summary>
		private static bool _LiderSegundaVolta(char c)
		{
			return c == 0xC5 || c == 0xC6 || c == 0xCB;
		}

		/// <summary>True se a saida e um unico simbolo do cp1252 fora do Latin-1 (aspas, travessao, euro...).</summary>
		private static bool _EhSimboloCp1252(string dec)
		{
			return dec.Length == 1 && dec[0] > 0xFF && _cp1252Reverso.ContainsKey(dec[0]);
		}

		/// <summary>
		/// True se o fim do que ja foi escrito abre uma sequencia UTF-8 que os bytes em i
		/// continuam, em vez de comecar uma letra nova.
		/// </summary>
		private static bool _ContinuaSequencia(StringBuilder sb, string s, int i)
		{
			// It looks back up to three chars in the output already written, or in the input when
			// nothing has been written yet.
			int fim = sb != null ? sb.Length : i;
			for (int k = 1; k <= 3 && fim - k >= 0; k++)
			{
				char c = sb != null ? sb[fim - k] : s[fim - k];
				int tam = _TamanhoPelaLider(c);
				if (tam > 0)
					return k < tam;
				int b = _ByteCp1252(c);
				if (b < 0x80 || b > 0xBF)
					return false;
			}
			return false;
		}

		private static int _TamanhoPelaLider(char c)
		{
			if (c == 0xC2 || c == 0xC3)
				return 2;
			if (c == 0xE2)
				return 3;
			return 0;
		}

		private static string _DecodificarTrecho(string s, int i, int n, bool aceitaC1)
		{
			byte[] bytes = new byte[n];
			// The leader is 0xC2, 0xC3, 0xE2 or a second-pass leader, all below 0x100, so the cast
			// keeps its value.
			bytes[0] = (byte)s[i];
			for (int k = 1; k < n; k++)
			{
				int b = _ByteCp1252(s[i + k]);
				// A char that is not a cp1252 continuation byte (0x80..0xBF) makes the sequence
				// fail, for example a plain letter after "Ã".
				if (b < 0x80 || b > 0xBF)
					return null;
				bytes[k] = (byte)b;
			}
			string texto;
			try { texto = _utf8Estrito.GetString(bytes); }
			catch (DecoderFallbackException) { return null; }

			if (texto.Length == 0)
				return null;
			int cp = char.ConvertToUtf32(texto, 0);
			// A BOM left inside the text as "ï»¿" is dropped, not turned back into U+FEFF.
			if (cp == 0xFEFF)
				return "";

			// A single-pass result below U+00A0 is a C1 control or ASCII, which a real accented
			// letter never gives, so it is refused unless it continues a sequence.
			if (cp < 0xA0 && !aceitaC1)
				return null;
			return texto;
		}

		private static char _CharCp1252(int b)
		{
			switch (b)
			{
				case 0x80: return '€';
				case 0x82: return '‚';
				case 0x83: return 'ƒ';
				case 0x84: return '„';
				case 0x85: return '…';
				case 0x86: return '†';
				case 0x87: return '‡';
				case 0x88: return 'ˆ';
				case 0x89: return '‰';
				case 0x8A: return 'Š';
				case 0x8B: return '‹';
				case 0x8C: return 'Œ';
				case 0x8E: return 'Ž';
				case 0x91: return '‘';
				case 0x92: return '’';
				case 0x93: return '“';
				case 0x94: return '”';
				case 0x95: return '•';
				case 0x96: return '–';
				case 0x97: return '—';
				case 0x98: return '˜';
				case 0x99: return '™';
				case 0x9A: return 'š';
				case 0x9B: return '›';
				case 0x9C: return 'œ';
				case 0x9E: return 'ž';
				case 0x9F: return 'Ÿ';
				// Bytes 0x81, 0x8D, 0x8F, 0x90 and 0x9D, and every byte outside 0x80..0x9F, map to
				// the char with the same value.
				default: return (char)b;
			}
		}

		private static Dictionary<char, int> _MontarReverso()
		{
			Dictionary<char, int> d = new Dictionary<char, int>();
			for (int b = 0x80; b <= 0x9F; b++)
			{
				char c = _CharCp1252(b);
				if (c > 0xFF)
					d[c] = b;
			}
			return d;
		}

		private static int _ByteCp1252(char c)
		{
			if (c <= 0xFF)
				return c;
			int b;
			return _cp1252Reverso.TryGetValue(c, out b) ? b : -1;
		}

		private static string _DeCp1252(byte[] b, int ini, int n)
		{
			StringBuilder sb = new StringBuilder(n);
			for (int k = ini; k < ini + n; k++)
				sb.Append(_CharCp1252(b[k]));
			return sb.ToString();
		}

		// ====================================================================
		// GRAVAR
		// ====================================================================

		/// <summary>
		/// Grava as linhas em UTF-8 sem BOM, terminadas em CRLF, trocando o arquivo de uma vez.
		/// </summary>
		public static void GravarLinhas(string caminho, IEnumerable<string> linhas)
		{
			if (linhas == null)
				throw new ArgumentNullException("linhas");
			StringBuilder sb = new StringBuilder();
			foreach (string ln in linhas)
			{
				sb.Append(ln);
				sb.Append("\r\n");
			}
			_GravarAtomico(caminho, _utf8SemBom.GetBytes(sb.ToString()), ".tmp");
		}

		/// <summary>Grava um .cfg inteiro em UTF-8 sem BOM, trocando o arquivo inteiro de uma vez.</summary>
		public static void GravarTexto(string caminho, string texto)
		{
			_GravarAtomico(caminho, _utf8SemBom.GetBytes(texto ?? ""), ".tmp");
		}

		/// <summary>
		/// Copia os bytes do arquivo de origem TAL COMO ESTAO para o destino, trocando o arquivo de
		/// uma vez. Retorna false se a origem nao existir.
		/// </summary>
		public static bool CopiarIntacto(string origem, string destino)
		{
			if (!File.Exists(origem))
				return false;
			_GravarAtomico(destino, File.ReadAllBytes(origem), ".tmp");
			return true;
		}

		private static void _GravarAtomico(string caminho, byte[] bytes, string sufixoTmp)
		{
			string dir = Path.GetDirectoryName(caminho);
			// Missing folders are created so that the first write to a new path does not fail.
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			string tmp = caminho + sufixoTmp;
			// The full content goes to the .tmp first, so the target file is never left half
			// written.
			File.WriteAllBytes(tmp, bytes);
			if (!File.Exists(caminho))
			{
				File.Move(tmp, caminho);
				return;
			}
			// File.Replace pode falhar (ex.: destino com hardlink ou sistema sem suporte);
			// nesse caso copia por cima e apaga o .tmp.
			try
			{
				// With a null backup path, File.Replace swaps the file in one step and consumes
				// the .tmp.
				File.Replace(tmp, caminho, null);
			}
			catch (Exception e)
			{
				// Only I/O, platform and access errors fall back to copying over the file, which
				// is not atomic; any other exception is thrown again.
				if (!(e is IOException) && !(e is PlatformNotSupportedException) && !(e is UnauthorizedAccessException))
					throw;
				File.Copy(tmp, caminho, true);
				// A .tmp that cannot be deleted is left behind; the next write overwrites it.
				try { File.Delete(tmp); }
				catch { }
			}
		}

		// ====================================================================
		// FORENSE
		// ====================================================================

		private static bool _TemBom(byte[] b)
		{
			return b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
		}

		/// <summary>Reconhece o BOM de UTF-16 e UTF-32; devolve null se nao houver nenhum.</summary>
		private static Encoding _CodificacaoPeloBom(byte[] b, out int tamBom, out string nome)
		{
			tamBom = 0;
			nome = null;
			if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
			{
				tamBom = 2;
				nome = "UTF-16BE (BOM FE FF)";
				return new UnicodeEncoding(true, false, false);
			}
			if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
			{
				// FF FE 00 00 primeiro: e UTF-32, nao UTF-16.
				if (b.Length >= 4 && b[2] == 0 && b[3] == 0)
				{
					tamBom = 4;
					nome = "UTF-32LE (BOM FF FE 00 00)";
					return new UTF32Encoding(false, false, false);
				}
				tamBom = 2;
				nome = "UTF-16LE (BOM FF FE)";
				return new UnicodeEncoding(false, false, false);
			}
			if (b.Length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
			{
				tamBom = 4;
				nome = "UTF-32BE (BOM 00 00 FE FF)";
				return new UTF32Encoding(true, false, false);
			}
			return null;
		}

		/// <summary>
		/// Decodifica os bytes como texto. O arquivo inteiro e tentado em UTF-8: se nao passa, o ANSI e
		/// tratado linha a linha, para uma linha com acento em ANSI nao arrastar as que estao em UTF-8.
		/// </summary>
		private static string _Decodificar(byte[] b, out int linhasAnsi)
		{
			linhasAnsi = 0;
			int tamBom;
			string nomeBom;
			Encoding codigado = _CodificacaoPeloBom(b, out tamBom, out nomeBom);
			if (codigado != null)
				return codigado.GetString(b, tamBom, b.Length - tamBom);

			int ini = _TemBom(b) ? 3 : 0;
			// The fast path is the whole file read as strict UTF-8, with a UTF-8 BOM skipped; only
			// when that fails is each line decoded on its own.
			try { return _utf8Estrito.GetString(b, ini, b.Length - ini); }
			catch (DecoderFallbackException) { }

			// Linha a linha: a que nao decodifica como UTF-8 e lida como cp1252.
			StringBuilder sb = new StringBuilder(b.Length);
			for (int i = ini; i < b.Length;)
			{
				int j = i;
				while (j < b.Length && b[j] != 0x0A)
					j++;
				// Each piece includes its "\n", so line breaks and the byte count come through
				// unchanged.
				int fim = j < b.Length ? j + 1 : j;
				try
				{
					sb.Append(_utf8Estrito.GetString(b, i, fim - i));
				}
				catch (DecoderFallbackException)
				{
					linhasAnsi++;
					sb.Append(_DeCp1252(b, i, fim - i));
				}
				i = fim;
			}
			return sb.ToString();
		}

		// ====================================================================
		// CORRECAO
		// ====================================================================

		/// <summary>Resultado de uma correcao, para o log.</summary>
		public sealed class ResultadoMigracao
		{
			public string Caminho;
			public bool Existia;
			public bool TinhaBom;
			public int Linhas;
			public int LinhasReparadas;
			public int LinhasFantasma;
			public int LinhasAnsi;
			/// <summary>
			/// -1 means the residual count was never measured, because nothing was written.
			/// </summary>
			public int LinhasResiduais = -1;
			public bool Gravou;
			public string Pulou;
			public string Backup;
			public string ShaAntes;
			public string ShaDepois;
			public string Erro;

			public override string ToString()
			{
				string nome = Path.GetFileName(Caminho ?? "");
				if (Erro != null)
					return "[CFG-MOJIBAKE] " + nome + ": ERRO " + Erro;
				if (!Existia)
					return "[CFG-MOJIBAKE] " + nome + ": arquivo ausente";
				if (Pulou != null)
					return "[CFG-MOJIBAKE] " + nome + ": PULOU (" + Pulou + ")";
				if (!Gravou)
					return string.Format(CultureInfo.InvariantCulture,
						"[CFG-MOJIBAKE] {0}: nada a reparar ({1} linhas, sha {2})",
						nome, Linhas, _Curto(ShaAntes));
				return string.Format(CultureInfo.InvariantCulture,
					"[CFG-MOJIBAKE] {0}: {1} de {2} linhas reparadas (mojibake; {3} de chave ja regravada viraram comentario) + {4} lidas como ANSI; residuais depois de gravar: {5}; BOM {6}; copia = {7}; sha {8} -> {9}",
					nome, LinhasReparadas, Linhas, LinhasFantasma,
					LinhasAnsi, LinhasResiduais,
					TinhaBom ? "sim (mantido)" : "nao",
					Path.GetFileName(Backup ?? ""),
					_Curto(ShaAntes), _Curto(ShaDepois));
			}

			private static string _Curto(string sha)
			{
				return string.IsNullOrEmpty(sha) ? "-" : (sha.Length > 12 ? sha.Substring(0, 12) : sha);
			}
		}

		/// <summary>
		/// Ponto unico para corrigir um arquivo in-place.
		///
		/// Le, repara, rele o arquivo logo antes da gravacao e aborta se ele mudou desde a leitura;
		/// depois faz backup, grava de forma atomica e rele o resultado para contar as linhas
		/// que ainda parecem mojibake. Pula o arquivo se existir o backup temporario ao lado dele
		/// ou se ele tiver BOM de UTF-16/UTF-32.
		/// </summary>
		public static ResultadoMigracao MigrarArquivo(string caminho, DateTime agora)
		{
			ResultadoMigracao r = new ResultadoMigracao { Caminho = caminho };
			try
			{
				if (!File.Exists(caminho))
					return r;
				r.Existia = true;
				// While the temporary backup exists, the cfg is in a temporary state; repairing it
				// now would get in the way of restoring the original.
				if (File.Exists(caminho + SUFIXO_BACKUP_TEMPORARIO))
				{
					r.Pulou = "existe " + Path.GetFileName(caminho + SUFIXO_BACKUP_TEMPORARIO) + " - o Detalhar Vistas repoe o original primeiro";
					return r;
				}

				byte[] antes = File.ReadAllBytes(caminho);
				r.ShaAntes = _Sha256(antes);
				r.TinhaBom = _TemBom(antes);

				int tamBom;
				string nomeBom;
				// UTF-16 and UTF-32 files are left alone: the per-line byte splitting below
				// assumes a single-byte line ending.
				if (_CodificacaoPeloBom(antes, out tamBom, out nomeBom) != null)
				{
					r.Pulou = "codificacao " + nomeBom + " - lido certo em memoria, nao regravo; a proxima gravacao das Preferencias grava UTF-8";
					r.ShaDepois = r.ShaAntes;
					return r;
				}

				byte[] novo = _RepararBytes(antes, r);
				if (novo == null)
				{
					r.ShaDepois = r.ShaAntes;
					return r;
				}

				// The file is read again just before writing; if another writer changed it, the
				// whole run is dropped rather than overwrite that change.
				if (!_Iguais(antes, File.ReadAllBytes(caminho)))
				{
					r.Pulou = "o arquivo mudou durante a leitura";
					return r;
				}

				// The backup name carries a timestamp, and _NomeLivre adds -2, -3 and so on, so a
				// second run in the same second does not overwrite it; Copy with false would throw
				// instead.
				r.Backup = _NomeLivre(caminho + ".bak-mojibake-" + agora.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
				File.Copy(caminho, r.Backup, false);

				// The temporary suffix differs from the ".tmp" used by GravarLinhas, so the two
				// paths never write the same temporary file.
				_GravarAtomico(caminho, novo, ".tmp-mojibake");
				r.Gravou = true;

				byte[] depois = File.ReadAllBytes(caminho);
				r.ShaDepois = _Sha256(depois);
				r.LinhasResiduais = _ContarResiduais(depois);
			}
			catch (Exception e)
			{
				r.Erro = e.GetType().Name + ": " + e.Message;
			}
			return r;
		}

		/// <summary>
		/// Monta os bytes novos do arquivo: linhas reparadas ou lidas como ANSI sao regravadas em
		/// UTF-8, as demais seguem byte a byte. Devolve null se nada mudou.
		/// </summary>
		private static byte[] _RepararBytes(byte[] b, ResultadoMigracao r)
		{
			int ini = _TemBom(b) ? 3 : 0;

			List<int> iniL = new List<int>();   // inicio do conteudo
			List<int> fimL = new List<int>();   // fim do conteudo, sem \r\n
			List<int> fimLin = new List<int>(); // fim da linha, com o terminador
			List<bool> ansiL = new List<bool>();
			List<string> brutas = new List<string>();

			for (int i = ini; i < b.Length;)
			{
				int j = i;
				while (j < b.Length && b[j] != '\n')
					j++;
				int fimC = j < b.Length ? j + 1 : j; // inclui o \n
				int e = j;
				// The "\r" is left out of the content and written back with the terminator, so
				// CRLF and LF endings are both kept.
				if (e > i && b[e - 1] == '\r')
					e--;

				string txt;
				bool ansi = false;
				try
				{
					txt = _utf8Estrito.GetString(b, i, e - i);
				}
				catch (DecoderFallbackException)
				{
					txt = _DeCp1252(b, i, e - i);
					ansi = true;
				}

				iniL.Add(i);
				fimL.Add(e);
				fimLin.Add(fimC);
				ansiL.Add(ansi);
				brutas.Add(txt);
				i = fimC;
			}

			r.Linhas = brutas.Count;
			int fantasmas;
			string[] reparadas = _RepararLinhas(brutas, out fantasmas);
			r.LinhasFantasma = fantasmas;
			// Extra room is reserved for lines that grow: the ghost prefix and UTF-8 that is wider
			// than the cp1252 it replaces.
			MemoryStream ms = new MemoryStream(b.Length + 64 * (fantasmas + 1));
			// An existing UTF-8 BOM is copied unchanged.
			ms.Write(b, 0, ini);

			bool algum = false;
			for (int i = 0; i < brutas.Count; i++)
			{
				bool trocou = !string.Equals(reparadas[i], brutas[i], StringComparison.Ordinal);
				// Lines read as ANSI are always rewritten in UTF-8, even when the repair did not
				// change them, so the file comes out all UTF-8.
				if (ansiL[i] || trocou)
				{
					byte[] fixo = _utf8SemBom.GetBytes(reparadas[i]);
					ms.Write(fixo, 0, fixo.Length);
					ms.Write(b, fimL[i], fimLin[i] - fimL[i]);
					algum = true;
					if (trocou)
						r.LinhasReparadas++;
					if (ansiL[i])
						r.LinhasAnsi++;
				}
				else
				{
					// Untouched lines are copied byte for byte, terminator included.
					ms.Write(b, iniL[i], fimLin[i] - iniL[i]);
				}
			}

			// null means no line changed, and the caller then writes nothing and makes no backup.
			return algum ? ms.ToArray() : null;
		}

		/// <summary>Relê o que acabou de ser gravado e conta quantas linhas ainda parecem mojibake.</summary>
		private static int _ContarResiduais(byte[] b)
		{
			int nada;
			string texto = _Decodificar(b, out nada);
			int n = 0;
			using (StringReader sr = new StringReader(texto))
			{
				string linha;
				while ((linha = sr.ReadLine()) != null)
				{
					if (TemAssinatura(linha))
						n++;
				}
			}
			return n;
		}

		private static string _NomeLivre(string baseNome)
		{
			if (!File.Exists(baseNome))
				return baseNome;
			// After -99 a GUID is used, so a free name is always returned.
			for (int i = 2; i < 100; i++)
			{
				string tentativa = baseNome + "-" + i.ToString(CultureInfo.InvariantCulture);
				if (!File.Exists(tentativa))
					return tentativa;
			}
			return baseNome + "-" + Guid.NewGuid().ToString("N");
		}

		private static bool _Iguais(byte[] a, byte[] b)
		{
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		private static string _Sha256(byte[] b)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] h = sha.ComputeHash(b);
				StringBuilder sb = new StringBuilder(64);
				foreach (byte x in h)
					sb.Append(x.ToString("X2", CultureInfo.InvariantCulture));
				return sb.ToString();
			}
		}

		/// <summary>Ultimo resultado de migracao, para o Preferencias exibir.</summary>
		public static ResultadoMigracao UltimaMigracao { get; private set; }

		/// <summary>
		/// Garante a correcao das Preferencias (preferences.cfg) UMA vez por processo.
		/// </summary>
		public static void GarantirMigracaoPreferencias(string caminho)
		{
			if (string.IsNullOrEmpty(caminho))
				return;
			try
			{
				string chave;
				// GetFullPath lets different spellings of the same file share one entry; if it
				// throws, the raw path is used.
				try { chave = Path.GetFullPath(caminho); }
				catch { chave = caminho; }

				lock (_lockMigracao)
				{
					// The path is recorded before the attempt, so a run that fails or is skipped
					// is not retried in the same process.
					if (!_migrados.Add(chave))
						return;

					ResultadoMigracao r = MigrarArquivo(caminho, DateTime.Now);
					UltimaMigracao = r;
					// Results with nothing to repair are not logged, so the log grows only when
					// something happens.
					if (r.Gravou || r.Erro != null || r.Pulou != null)
						_Diario(caminho, r.ToString());
				}
			}
			catch (Exception e)
			{
				_Diario(caminho, "[CFG-MOJIBAKE] FALHOU: " + e.Message);
			}
		}

		/// <summary>Escreve no diagnostico ao lado do cfg. Nunca derruba.</summary>
		public static void Diario(string caminhoCfg, string msg)
		{
			_Diario(caminhoCfg, msg);
		}

		private static void _Diario(string caminhoCfg, string msg)
		{
			try
			{
				// Without SaidaDeDados.Ligada, nothing is written.
				if (!SaidaDeDados.Ligada)
					return;
				string pasta = Path.GetDirectoryName(caminhoCfg);
				string log = Path.Combine(pasta, "preferencias_diag.log");
				Directory.CreateDirectory(Path.GetDirectoryName(log));
				File.AppendAllText(log,
					DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture)
					+ "  " + msg + Environment.NewLine,
					_utf8SemBom);
			}
			catch { }
		}
	}
}
