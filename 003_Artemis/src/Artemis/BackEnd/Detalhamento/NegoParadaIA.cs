/*
 * Holds the process-wide settings and the loaded model for the stop AI. Recarregar reads them from
 * configuration, and each SondaClusterNego copies them when it is armed. The mode is kept as an
 * int: 2 is ligado (acts), 1 is traco (shadow, only logs) and 0 is desligado. CarregarModelo is
 * guarded by a lock and keyed by BatchLog.Lote plus the file's write time, so repeated calls in
 * one batch do not reread an unchanged file. Chance turns a vector in PISTAS order into the
 * model's own feature order before scoring.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento;

internal static class NegoParadaIA
{
	public const string CHAVE_GRAVADOR = "nego_gravador_melhorias";
	public const string CHAVE_MODO = "nego_parada_ia"; // ligado | traco | desligado
	public const string PADRAO_MODO = "ligado";
	public const string CHAVE_JANELA_CURTA = "nego_parada_ia_janela_curta_ms";
	public const string CHAVE_SEM_LIVRE = "nego_parada_sem_livre_ms";
	public const int PADRAO_JANELA_CURTA_MS = 500;
	public const int TETO_LINHAS = 64;
	public const string ARQUIVO_MODELO = "modelo_parada_v1.txt";

	public static readonly string[] MOTORES = { "coluna", "tubo", "peca", "conexao", "acessorio" };
	public static readonly string[] PISTAS =
	{
		"k", "motor", "tipo_vista", "livre_da_semente",
		"t_1a_livre_ms", "rank_1a_livre", "ms_por_mnos", "n_melhorias", "ms_desde_ultima",
	};

	/// <summary>
	/// Written by Recarregar and read by probes on other threads; volatile so readers see the
	/// latest value without taking _lk.
	/// </summary>
	private static volatile bool _gravador;
	private static volatile int _modo;
	private static volatile int _semLivre;
	private static volatile ModeloParada? _ia;

	public static bool Gravador
	{
		get => _gravador;
	}

	public static int Modo
	{
		get => _modo;
	}

	public static int JanelaCurtaMs
	{
		get => _janelaCurta;
	}

	public static int SemLivreMs
	{
		get => _semLivre;
	}

	public static ModeloParada? Modelo
	{
		get => _ia;
	}

	/// <summary>
	/// Inverse of the 2/1/0 mapping in Recarregar; any other value prints as desligado.
	/// </summary>
	public static string NomeModo(int m) =>
		m == 2 ? PADRAO_MODO : m == 1 ? "traco" : "desligado";

	/// <summary>
	/// Vista da busca que esta rodando agora, guardada por fluxo de execucao; sem
	/// valor gravado vale 4.
	/// </summary>
	public static int TipoVistaAtual
	{
		// The AsyncLocal stores value+1 so that its default of 0 means "never set" and reads back
		// as 4; e.g. setting 2 stores 3 and reads 2.
		get
		{
			var v = _tipoVista.Value;
			return v > 0 && v <= 5 ? v - 1 : 4;
		}
		// Out-of-range values are stored as 5, which the getter also turns into 4.
		set => _tipoVista.Value = value is < 0 or > 4 ? 5 : value + 1;
	}

	public static string CaminhoModelo()
	{
		var rig = _rigModelo;
		// _rigModelo overrides the default path under the user's roaming ApplicationData folder
		// when non-empty.
		return !string.IsNullOrEmpty(rig) ? rig : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "IA", ARQUIVO_MODELO);
	}

	public static void Recarregar()
	{
		try
		{
			_gravador = CfgLeitura.LerBoolCfg(CHAVE_GRAVADOR, false);
			var modo = NegoT4.ParseModo(CfgLeitura.LerStrCfg(CHAVE_MODO, PADRAO_MODO));
			// Folds the parsed enum into the int codes used by Modo and NomeModo.
			var m = modo == ModoParadaNego.Ligado ? 2 : modo == ModoParadaNego.Traco ? 1 : 0;
			var jc = CfgLeitura.LerIntCfg(CHAVE_JANELA_CURTA, PADRAO_JANELA_CURTA_MS);
			// Zero or negative windows fall back to 500 ms, so the short window is always
			// positive.
			_janelaCurta = jc <= 0 ? PADRAO_JANELA_CURTA_MS : jc;
			var sl = CfgLeitura.LerIntCfg(CHAVE_SEM_LIVRE, 0);
			_semLivre = sl < 0 ? 0 : sl;
			// _modo is written only after _ia has been set or cleared.
			if (m != 0) CarregarModelo(m);
			else _ia = null;
			_modo = m;
		}
		catch
		{
			// Any failure while reading leaves everything off: no recorder, no AI and no
			// no-improvement limit.
			_gravador = false;
			_modo = 0;
			_semLivre = 0;
			_ia = null;
		}
	}

	// CarregarModelo() roda por lote, entao nao pode ser pesado de novo quando nada
	// mudou. A chave e `BatchLog.Lote` junto com a data de gravacao do arquivo.
	private static readonly object _lk = new();
	private static volatile int _janelaCurta = PADRAO_JANELA_CURTA_MS;
	/// <summary>
	/// int.MinValue means no batch seen yet, so the first call never matches the cache.
	/// </summary>
	private static int _loteModelo = int.MinValue;
	private static int _loteAviso = int.MinValue;
	private static DateTime _mtimeModelo = DateTime.MinValue;
	internal static string? _rigModelo;
	private static readonly AsyncLocal<int> _tipoVista = new();

	internal sealed class ModeloParada
	{
		public IASentido.Modelo M;
		public double Limiar;
		public int[] Pista = null!;
		public int Conhecidas;
		public string Caminho = null!;
	}

	private static void CarregarModelo(int modo)
	{
		var lote = BatchLog.Lote;
		var caminho = CaminhoModelo();
		lock (_lk)
		{
			var mt0 = DateTime.MinValue;
			try { if (File.Exists(caminho)) mt0 = File.GetLastWriteTimeUtc(caminho); }
			catch { }
			// Skips work when the batch and write time are unchanged and either a model is loaded,
			// the file is missing, or this batch was already warned about.
			if (lote == _loteModelo && mt0 == _mtimeModelo && (_ia != null || mt0 == DateTime.MinValue || _loteAviso == lote)) return;
			_loteModelo = lote;
			_mtimeModelo = mt0;
			string? erro = null;
			ModeloParada? mp = null;
			try
			{
				if (mt0 == DateTime.MinValue)
				{
					erro = "arquivo nao existe";
				}
				else
				{
				var linhas = File.ReadAllLines(caminho);
				var lim = double.NaN;
				// Every line is scanned, so if several start with "limiar|" the last one wins;
				// text after the 7-character prefix is parsed with invariant culture.
				foreach (var l in linhas)
					if (l.StartsWith("limiar|", StringComparison.Ordinal))
						lim = double.Parse(l[7..], CultureInfo.InvariantCulture);
				if (double.IsNaN(lim))
				{
					erro = "sem a linha limiar|";
				}
				else
				{
				var m = IASentido.Carregar(caminho);
				mp = new ModeloParada { M = m, Limiar = lim, Caminho = caminho, Pista = new int[m.Nomes.Length] };
				for (var i = 0; i < m.Nomes.Length; i++)
				{
					// Maps each model feature name to its index in PISTAS, or -1 when the name is
					// unknown; only matched names count toward Conhecidas.
					mp.Pista[i] = Array.IndexOf(PISTAS, (m.Nomes[i] ?? "").Trim());
					if (mp.Pista[i] >= 0) mp.Conhecidas++;
				}
				}
				}
			}
			catch (Exception e) { erro = e.GetType().Name + ": " + e.Message; mp = null; }
			// On any failure mp is null, so a bad file clears the previous model instead of
			// keeping it.
			_ia = mp;
			// Logs at most once per batch, even if a later call in the same batch reloads a
			// changed file.
			if (_loteAviso == lote) return;
			_loteAviso = lote;
			// Um aviso por lote, para que um modelo que nao carregou nao passe calado.
			try
			{
				if (mp == null)
					BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [PARADA-IA] AVISO: {0}={1}, mas o modelo {2} nao carregou ({3}) - a IA de parada NAO faz nada neste lote",
						CHAVE_MODO, NomeModo(modo), caminho, erro));
				else
					BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [PARADA-IA] modelo {0}: {1} arvore(s), {2} pista(s) ({3} conhecida(s)), limiar {4:0.000}, janela curta {5} ms, {6}={7}",
						caminho, mp.M.Arvores.Count, mp.M.Nomes.Length, mp.Conhecidas, mp.Limiar, _janelaCurta, CHAVE_MODO, NomeModo(modo)));
			}
			catch { }
		}
	}

	/// <summary>Pistas na ordem do modelo: NaN nas que o modelo pede e a sonda nao
	/// conhece.</summary>
	public static double Chance(ModeloParada mp, double[] pistas)
	{
		var vetor = new double[mp.Pista.Length];
		// Unknown features become NaN and are left to IASentido.Chance to handle.
		for (var i = 0; i < vetor.Length; i++) vetor[i] = mp.Pista[i] >= 0 ? pistas[mp.Pista[i]] : double.NaN;
		return IASentido.Chance(mp.M, vetor);
	}
}
