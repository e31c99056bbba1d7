using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.FrontEnd.Shared
{
	/// <summary>
	/// Preferencias de interface do RaltaTix. Ficam num arquivo próprio do usuário
	/// (%AppData%\Artemis\ui.cfg) em vez do preferences.cfg do pyRevit: checkbox de tela
	/// é preferência de usuário, não do projeto do pyRevit.
	/// </summary>
	public static class PreferenciasUI
	{
		public const string SPLASH_CRIAR_VISTAS = "splash_criar_vistas_oculto";
		public const string SPLASH_PREFERENCIAS = "splash_preferencias_oculto";
		public const string SPLASH_DETALHAR_VISTAS = "splash_detalhar_vistas_oculto";

		/// <summary>Uma chave por quadro de Ajuda.</summary>
		public const string TUTORIAL_AREA_PRINCIPAL = "tutorial_area_principal_oculto";
		public const string TUTORIAL_SUBAREA = "tutorial_subarea_oculto";
		public const string TUTORIAL_CORTE = "tutorial_corte_oculto";
		public const string TUTORIAL_ELEVACAO = "tutorial_elevacao_oculto";

		public const string NIVEL_PROCESSAMENTO = "dv_nivel_processamento";
		public const int NIVEL_PROCESSAMENTO_FABRICA = 100;

		public const int POLUICAO_CONEXAO_FABRICA = 50;

		static readonly string _path = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Artemis", "ui.cfg");

		static readonly object _lock = new object();
		static Dictionary<string, string> _cache;

		public static string Caminho { get { return _path; } }

		public static bool Ler(string chave, bool padrao = false)
		{
			try
			{
				Dictionary<string, string> d = _Carregar();
				string v;
				if (!d.TryGetValue(chave, out v))
					return padrao;
				v = (v ?? "").Trim().ToLowerInvariant();
				return v == "1" || v == "true" || v == "sim";
			}
			catch
			{
				return padrao;
			}
		}

		/// <summary>Grava o valor TAL COMO VEIO.</summary>
		public static void GravarTexto(string chave, string texto)
		{
			try
			{
				lock (_lock)
				{
					// A new dictionary is built instead of editing _cache, so a reader holding the
					// old cache never sees it change while it reads.
					Dictionary<string, string> d = new Dictionary<string, string>(_Carregar(), StringComparer.OrdinalIgnoreCase);
					d[chave] = texto ?? "";
					// The cache is updated before writing; if the write fails, the value stays in
					// memory for this process only.
					_cache = d;
					_Escrever(d);
				}
			}
			catch
			{
				// preferência nunca derruba o comando
			}
		}

		/// <summary>Apaga a chave do arquivo. Nada acontece se ela não existir.</summary>
		public static void Remover(string chave)
		{
			if (string.IsNullOrEmpty(chave))
				return;
			try
			{
				lock (_lock)
				{
					// The cache is dropped so the removal starts from the file on disk, which may
					// hold changes made by another process.
					_cache = null; // relê do disco
					Dictionary<string, string> atual = _Carregar();
					if (!atual.ContainsKey(chave))
						return;
					Dictionary<string, string> d =
						new Dictionary<string, string>(atual, StringComparer.OrdinalIgnoreCase);
					d.Remove(chave);
					_Escrever(d);
					_cache = d;
				}
			}
			catch
			{
				// preferência nunca derruba o comando
			}
		}

		/// <summary>Grava o arquivo INTEIRO de uma vez: escreve num .tmp e troca pelo arquivo atual.</summary>
		static void _Escrever(Dictionary<string, string> d)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("# Preferencias de interface do RaltaTix (por usuario).");
			sb.AppendLine("# Gerado pelo plugin — pode apagar: tudo volta ao padrao.");
			foreach (KeyValuePair<string, string> kv in d)
				sb.AppendLine(kv.Key + "=" + kv.Value);
			string pasta = Path.GetDirectoryName(_path);
			if (!Directory.Exists(pasta))
				Directory.CreateDirectory(pasta);
			string tmp = _path + ".tmp";
			// Written without a BOM, matching CfgTexto; reading with Encoding.UTF8 still accepts a
			// BOM if one is present.
			File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
			if (File.Exists(_path))
				File.Replace(tmp, _path, null);
			else
				File.Move(tmp, _path);
		}

		public static void Gravar(string chave, bool valor)
		{
			GravarTexto(chave, valor ? "1" : "0");
		}

		/// <summary>Versão inteira, para os cursores.</summary>
		public static int LerInt(string chave, int padrao)
		{
			try
			{
				Dictionary<string, string> d = _Carregar();
				string v;
				if (!d.TryGetValue(chave, out v))
					return padrao;
				int n;
				// Parsed with the invariant culture to match Gravar(int); a value that is not an
				// integer falls back to the default.
				if (int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
					return n;
				return padrao;
			}
			catch
			{
				return padrao;
			}
		}

		public static void Gravar(string chave, int valor)
		{
			GravarTexto(chave, valor.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Descarta o cache e relê o arquivo. Usar quando outro processo gravou a preferência entre duas execuções.</summary>
		public static void Recarregar()
		{
			lock (_lock) { _cache = null; }
		}

		static Dictionary<string, string> _Carregar()
		{
			// _Carregar does not take the lock; readers can see a cache swapped in by a writer,
			// but never one being changed in place.
			if (_cache != null)
				return _cache;
			Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				if (File.Exists(_path))
				{
					foreach (string linha in File.ReadAllLines(_path, Encoding.UTF8))
					{
						if (string.IsNullOrWhiteSpace(linha))
							continue;
						string ln = linha.Trim();
						if (ln.StartsWith("#"))
							continue;
						int i = ln.IndexOf('=');
						// An index of 0 or less skips lines with no key, such as "=x".
						if (i <= 0)
							continue;
						// A repeated key keeps the last value.
						d[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
					}
				}
			}
			catch
			{
			}
			_cache = d;
			return d;
		}
	}
}
