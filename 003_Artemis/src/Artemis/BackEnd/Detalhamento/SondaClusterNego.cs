/*
 * Watches one search (one cluster with one engine) and decides when it has stalled. It records
 * every improvement, can ask the stop model whether the current incumbent is likely to be the last
 * one, and produces log lines. Armar must run first: it copies the NegoParadaIA settings so they
 * stay fixed for the whole search. Janela, Estagnou and Prazo share one clock in ms from the
 * search start, with -1 meaning "no free combination yet". In traco mode the model still runs, but
 * it only records where it would have stopped. A second part samples how long bursts of RAJADA
 * queries take. LinhaTempo uses those samples to split engine time into judge, edge/loop and
 * remainder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>
/// Uma sonda por cluster e por motor.
/// </summary>
internal sealed class SondaClusterNego
{
	/// <summary>
	/// _tipoVista defaults to 4, the same value NegoParadaIA.TipoVistaAtual reports when unset.
	/// </summary>
	private int _motorIdx = -1, _tipoVista = 4;
	private string _motorP = null!;
	private int _kP;
	private bool _armado;
	private List<MelhoraGravada>? _grav;
	private int _gravFora;
	/// <summary>
	/// One recorded event; Fase is "inc", "fb" or "rep", set by Melhoria, MelhoriaFallback and
	/// Reparo.
	/// </summary>
	private struct MelhoraGravada { public string Fase; public string Via; public long Ms; public long Nos; public int Viol; public string Custo; }
	public long FbBaseMs;
	private long _fbNos;
	private double _iaChance = double.NaN;
	/// <summary>
	/// _incMs is the engine time of the current incumbent, or -1 before the first non-fallback
	/// improvement is tracked.
	/// </summary>
	private long _incMs = -1;
	private long _incNos;
	private long _incGap;
	private int _incN;
	private int _semLivre;                            // congelado, cfg: ms sem nenhuma melhoria que estagna o cluster
	private int _curta;                               // congelado, cfg: janela da IA de parada
	private int _modoIA;                              // NegoParadaIA.Modo desta montagem, ligado | traco | desligado
	private NegoParadaIA.ModeloParada? _ia;
	private int _avaliacoes;
	private string? _incCusto;
	private static readonly string[] SEM_LINHAS = Array.Empty<string>();
	private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
	private bool _iaCurta;
	/// <summary>
	/// Value of _incN at the last evaluation, so Avaliar scores each incumbent once; -1 forces a
	/// new evaluation.
	/// </summary>
	private int _iaDe = -1;
	private double _menorChance = double.NaN;
	/// <summary>
	/// _ponto and its companions record the first moment the short window would have ended the
	/// search, for the PARADA-IA line.
	/// </summary>
	private bool _ponto;
	private long _pontoMs;
	private double _pontoChance;
	private string? _pontoCusto;

	public int Melhorias;
	public long PrimeiraMs = -1;
	public long PrimeiraNos;
	public long UltimaMs = -1;
	public long UltimaNos;
	public int RankPrimeira;
	public string? PrimeiraVia;
	public string? CustoInicial;
	public string? CustoFinal;
	public long JuizTicks;
	public const int RAJADA = 256;
	/// <summary>
	/// Stopwatch.Frequency/500 ticks is 2 ms; bursts of engine time longer than that are counted as
	/// outliers.
	/// </summary>
	private static readonly long LIMITE_AMOSTRA = Math.Max(1, Stopwatch.Frequency / 500);
	private long _t0;
	private long _novas0;
	private long _juiz0;
	public long Amostras;
	public long AmostraTicks, AmostraConsultas;
	public long AmostrasJuiz, AmostrasFora;

	public bool Gravando => _grav != null;

	public SondaClusterNego? SeGravando => _grav == null ? null : this;

	/// <summary>
	/// Alguma coisa para o LNS repassar ao log deste lote - o gravador de melhorias,
	/// ou o stop inteligente em sombra ou ao vivo.
	/// </summary>
	public bool TemLinhasNovas => _grav != null || (_modoIA != 0 && _incMs >= 0);

	/// <summary>Uma chamada por cluster e motor, quando a sonda e criada.</summary>
	public bool Armar(string motor, int k)
	{
		_motorP = motor;
		_kP = k;
		_motorIdx = Array.IndexOf(NegoParadaIA.MOTORES, motor);
		// The recorder list exists only when recording is on, and its null check gates all
		// recording work.
		if (NegoParadaIA.Gravador) _grav = new List<MelhoraGravada>();
		_semLivre = NegoParadaIA.SemLivreMs;
		_curta = NegoParadaIA.JanelaCurtaMs;
		_modoIA = NegoParadaIA.Modo;
		if (_modoIA != 0)
		{
			_ia = NegoParadaIA.Modelo;
			// A missing model turns the AI off for this probe, even if the mode was on.
			if (_ia == null) _modoIA = 0; // Recarregar() ja logou o porque
			else _tipoVista = NegoParadaIA.TipoVistaAtual;
		}
		// Only a no-improvement limit or the live mode change the window; traco alone leaves the
		// probe unarmed.
		_armado = _semLivre > 0 || _modoIA == 2;
		return _armado;
	}

	private int Janela(long ult, int msEstag)
	{
		// Before any improvement only the no-improvement limit applies, when set; the AI needs an
		// incumbent to score.
		if (ult < 0)
		{
			return _semLivre > 0 ? _semLivre : msEstag;
		}

		if (_modoIA == 2 && _incMs >= 0)
		{
			Avaliar();
			if (_iaCurta)
			{
				// In live mode a low chance shrinks the window, e.g. msEstag 3000 and _curta 500
				// give 500; a non-positive msEstag means no limit, so _curta is used alone.
				return msEstag <= 0 ? _curta : Math.Min(msEstag, _curta);
			}
		}
		return msEstag;
	}

	public bool Estagnou(long ms, long ult, int msEstag)
	{
		var j = Janela(ult, msEstag);
		// Time is measured from the last improvement, or from 0 if there is none; e.g. ult 1000,
		// window 500 and ms 1600 give 600 > 500, so the search has stalled.
		return j > 0 && ms - Math.Max(0, ult) > j;
	}

	/// <summary>Fatia do algoritmo, no mesmo relogio t0/UltimaMs.</summary>
	public int Prazo(int msTeto, long ult, int msEstag)
	{
		var j = Janela(ult, msEstag);
		// Deadline on the same clock: msTeto 5000, ult 1000 and window 500 give 1500; a window of
		// 0 or less leaves msTeto.
		return j <= 0 ? msTeto : (int)Math.Min(msTeto, Math.Max(0, ult) + j);
	}

	public string SufixoEstagnacao(long ult, int msEstag)
	{
		if (!_armado) return "";
		if (ult < 0)
			return _semLivre <= 0 ? "" : string.Create(CI, $" | R2: sem livre em {_semLivre} ms ({NegoParadaIA.CHAVE_SEM_LIVRE})");
		// Only mentions the AI when the short window actually changed the result from msEstag.
		return _modoIA == 2 && _iaCurta && Janela(ult, msEstag) != msEstag ? string.Create(CI, $" | IA de parada: janela curta {_curta} ms (chance {_iaChance:0.000} < limiar {_ia!.Limiar:0.000})") : "";
	}

	private void MelhoriaNova(long msMotor, long nos, string via, string custo, long ultAntes, bool doFallback)
	{
		// Fallback improvements are neither recorded here nor tracked as incumbents.
		if (doFallback) return;
		if (_grav != null) Gravar("inc", via, msMotor, nos, 0, custo);
		if (_modoIA == 0) return;
		// Closes the previous incumbent first, scoring it and noting whether the short window
		// would have ended the search before this improvement came.
		FecharIncumbente(msMotor);
		_incMs = msMotor;
		_incNos = nos;
		// Time since the previous improvement, or since 0 for the first one.
		_incGap = ultAntes >= 0 ? msMotor - ultAntes : msMotor;
		_incN = Melhorias;
		_incCusto = custo;
		// Melhoria has already incremented Melhorias, so _incN is the count including this
		// improvement.
		_iaDe = -1;
	}

	public void MelhoriaFallback(string via, long msLocal, long nos, int viol, string custo)
	{
		_fbNos = nos;
		if (_grav != null) Gravar("fb", via, FbBaseMs + msLocal, nos, viol, custo);
	}

	public bool ReparoMudou(int[] antes, int[] depois)
	{
		if (_grav == null || antes == null || depois == null) return false;
		if (antes.Length != depois.Length) return true;
		for (var k = 0; k < antes.Length; k++) if (antes[k] != depois[k]) return true;
		return false;
	}

	public void Reparo(long msMotor, int viol, string custo) { if (_grav != null) Gravar("rep", "reparo", msMotor, _fbNos, viol, custo); }

	private void Gravar(string fase, string via, long ms, long nos, int viol, string custo)
	{
		// Stops at TETO_LINHAS (64) entries; later events are only counted and reported by
		// SufixoGravador.
		if (_grav!.Count >= NegoParadaIA.TETO_LINHAS) { _gravFora++; return; }
		_grav.Add(new MelhoraGravada { Fase = fase, Via = via, Ms = ms, Nos = nos, Viol = viol, Custo = custo });
	}

	private void Avaliar()
	{
		// No model, no incumbent, or this incumbent already scored: keeps the previous _iaChance
		// and _iaCurta.
		if (_ia == null || _incMs < 0 || _iaDe == _incN) return;
		_iaDe = _incN;
		_avaliacoes++;
		var p = new double[NegoParadaIA.PISTAS.Length];
		// Indices follow NegoParadaIA.PISTAS; features the model does not use are dropped by
		// NegoParadaIA.Chance.
		p[0] = _kP;
		p[1] = _motorIdx >= 0 ? _motorIdx : double.NaN;
		p[2] = _tipoVista;
		p[3] = PrimeiraVia == "semente" ? 1 : 0;
		p[4] = PrimeiraMs >= 0 ? PrimeiraMs : double.NaN;
		p[5] = RankPrimeira > 0 ? RankPrimeira : double.NaN;
		// Engine ms per million nodes at the incumbent; e.g. 20 ms at 100000 nodes gives 200.
		p[6] = _incNos > 0 ? _incMs * 1e6 / _incNos : double.NaN;
		p[7] = _incN;
		p[8] = _incGap;
		double ia;
		// A failing model gives NaN, which never counts as short, so the normal window stays in
		// force.
		try { ia = NegoParadaIA.Chance(_ia, p); } catch { ia = double.NaN; }
		_iaChance = ia;
		_iaCurta = !double.IsNaN(ia) && ia < _ia.Limiar;
		if (!double.IsNaN(ia) && (double.IsNaN(_menorChance) || ia < _menorChance)) _menorChance = ia;
	}

	private void FecharIncumbente(long msAgora)
	{
		if (_incMs < 0) return;
		Avaliar();
		// Marks the stop point only once, when the chance was below the threshold and the
		// incumbent survived longer than _curta; e.g. _incMs 1000, _curta 500 and msAgora 1800 put
		// the point at 1500.
		if (!_ponto && _iaCurta && msAgora - _incMs > _curta)
		{
			_ponto = true;
			_pontoMs = _incMs + _curta;
			_pontoChance = _iaChance;
			_pontoCusto = _incCusto;
		}
	}

	/// <summary>
	/// Linhas ja prontas para o log deste lote. TemLinhasNovas continua sendo o
	/// teste barato antes de chamar aqui.
	/// </summary>
	public IList<string> LinhasNovas(string ids, long msFim)
	{
		if (!TemLinhasNovas) return SEM_LINHAS;
		var l = new List<string>(_grav != null ? _grav.Count + 1 : 1);
		var k = _kP.ToString(CI);
		if (_grav != null)
			foreach (var g in _grav)
				l.Add(string.Create(CI, $"  [MELHORA] ({_motorP}) cluster [{ids}] k={k} fase={g.Fase} via={g.Via ?? "?"}: em {g.Ms} ms / {g.Nos} no(s) | viol {g.Viol} | custo {g.Custo ?? "?"}"));
		if (_modoIA != 0 && _incMs >= 0)
		{
			// Closes the last incumbent at msFim so a stop point in the final stretch is also
			// found.
			FecharIncumbente(msFim);
			var s = new System.Text.StringBuilder(200);
			s.Append(string.Create(CI, $"  [PARADA-IA] ({_motorP}) cluster [{ids}] k={k} {NegoParadaIA.CHAVE_MODO}={NegoParadaIA.NomeModo(_modoIA)}: "));
			// "parou" in live mode, "pararia" in shadow mode, at the same recorded point.
			if (_ponto)
				s.Append(string.Create(CI, $"{(_modoIA == 2 ? "parou" : "pararia")} em {_pontoMs} ms (chance {_pontoChance:0.000}, limiar {_ia!.Limiar:0.000}, janela curta {_curta} ms) | custo no ponto {_pontoCusto ?? "?"} -> final {CustoFinal ?? "?"}"));
			else
				s.Append(string.Create(CI, $"nao pararia ({_avaliacoes} avaliacao(oes), menor chance {(double.IsNaN(_menorChance) ? "-" : _menorChance.ToString("0.000", CI))}, limiar {_ia!.Limiar:0.000}, janela curta {_curta} ms)"));
			s.Append(string.Create(CI, $" | {Melhorias} melhoria(s), fim em {msFim} ms"));
			l.Add(s.ToString());
		}
		return l;
	}

	private string SufixoGravador() =>
		_grav == null || _gravFora <= 0 ? "" : string.Create(CI, $" | +{_gravFora} melhoria(s) nao gravada(s)");

	public static long Agora() => Stopwatch.GetTimestamp();

	public void FimJuiz(long t0)
	{
		JuizTicks += Stopwatch.GetTimestamp() - t0;
	}

	public void Melhoria(long msMotor, long nos, string via, string custo, bool doFallback = false)
	{
		// Read before UltimaMs is overwritten so MelhoriaNova can compute the gap.
		var ultimaAntes = UltimaMs;
		if (Melhorias == 0)
		{
			PrimeiraMs = msMotor;
			PrimeiraNos = nos;
			PrimeiraVia = via;
			CustoInicial = custo;
		}
		Melhorias++;
		UltimaMs = msMotor;
		UltimaNos = nos;
		CustoFinal = custo;
		// Skips the call when neither recording nor the AI needs it.
		if (_grav != null || _modoIA != 0) MelhoriaNova(msMotor, nos, via, custo, ultimaAntes, doFallback);
	}

	public void AbrirAmostra(long novas)
	{
		_novas0 = novas;
		_juiz0 = JuizTicks;
		_t0 = Stopwatch.GetTimestamp();
	}

	public void FecharAmostra(long novas)
	{
		var t0 = _t0;
		// _t0 of 0 marks that no sample is open, so closing twice has no effect.
		if (t0 == 0) return;
		_t0 = 0;
		var ticks = Stopwatch.GetTimestamp() - t0;
		// New pairs in the burst went to the judge; the rest of the RAJADA queries count as
		// edge/loop queries, and if none are left the burst is counted as judge-only.
		var consultas = RAJADA - (novas - _novas0);
		if (consultas <= 0) { AmostrasJuiz++; return; }
		// Judge time inside the burst is removed so that only engine time remains.
		var motor = Math.Max(0, ticks - (JuizTicks - _juiz0));
		if (motor > LIMITE_AMOSTRA) { AmostrasFora++; return; }
		Amostras++;
		AmostraTicks += motor;
		AmostraConsultas += consultas;
	}

	public static long Ms(long ticks) => (long)Math.Round(ticks * 1000.0 / Stopwatch.Frequency);

	public string LinhaMelhorias(string motor, string ids, int k, long nos, long consultas)
	{
		var s = new StringBuilder(RAJADA);
		s.Append("  [MELHORIAS] (").Append(motor).Append(") cluster [").Append(ids).Append("] k=").Append(k.ToString(CI)).Append(": ");
		if (Melhorias == 0)
			s.Append("nenhuma combinacao livre achada");
		else
			s.Append(string.Create(CI, $"1a livre em {PrimeiraMs} ms / {PrimeiraNos} no(s) ({PrimeiraVia ?? "?"}) | ultima melhoria em {UltimaMs} ms / {UltimaNos} no(s), {Melhorias} melhoria(s) | custo {CustoInicial ?? "?"} -> {CustoFinal ?? "?"}"));
		s.Append(string.Create(CI, $" | busca {nos} no(s), {consultas} consulta(s){(nos > 0 ? string.Create(CI, $" ({(double)consultas / nos:F1} por no)") : "")}"));
		s.Append(SufixoGravador());
		return s.ToString();
	}

	public string LinhaTempo(string motor, string ids, int k, long msMotor, long nos, long consultas, long novas)
	{
		var juiz = Ms(JuizTicks);
		var total = Amostras + AmostrasJuiz + AmostrasFora;
		long arestas = -1;
		if (Amostras > 0 && AmostraConsultas > 0)
		{
			// Average ticks per sampled query times the non-new queries of the whole search,
			// capped at engine time minus judge time; e.g. 10 ticks per query over 1,000,000
			// queries at 10,000,000 ticks per second is 1000 ms.
			arestas = Ms((long)((double)AmostraTicks / AmostraConsultas * Math.Max(0, consultas - novas)));
			arestas = Math.Min(arestas, Math.Max(0, msMotor - juiz));
		}
		// A missing estimate (-1) counts as 0 here.
		var resto = Math.Max(0, msMotor - juiz - Math.Max(0, arestas));
		TempoPorEtapa.Somar("dentro:nego:" + motor, msMotor);
		var s = new StringBuilder(RAJADA);
		s.Append("  [T0-TEMPO] (").Append(motor).Append(") cluster [").Append(ids).Append("] k=").Append(k.ToString(CI)).Append(": ");
		s.Append(string.Create(CI, $"{msMotor} ms de motor | {nos} no(s){(nos > 0 ? string.Create(CI, $", {(long)Math.Round(msMotor * 1e6 / nos)} ms por milhao de nos") : "")} | juiz {juiz} ms em {novas} par(es) novo(s) | "));
		if (arestas >= 0) s.Append(string.Create(CI, $"aresta+laco (memo/FC) ~{arestas} ms ({total} rajada(s) de {RAJADA} a cada 16384)"));
		else s.Append(string.Create(CI, $"aresta+laco (memo/FC) sem amostra ({total} rajada(s) de {RAJADA} a cada 16384)"));
		s.Append(string.Create(CI, $" | resto {resto} ms"));
		return s.ToString();
	}

	/// <summary>
	/// Query count when the open sample began, or -1 when no sample is open.
	/// </summary>
	private long _consultasAbertas = -1;

	/// <summary>
	/// Chamada a cada teste de parada da busca: a cada 16384 consultas abre uma amostra de tempo e a
	/// fecha RAJADA consultas depois (a conta de LinhaTempo); aproveita para ver o cancelamento.
	/// </summary>
	public void Consulta(long novas, long consultas, int msTeto, long msEstag)
	{
		if (_consultasAbertas < 0)
		{
			// Opens a sample only when the count has moved into a new block of 16384 (2^14) since
			// the last close.
			if ((consultas >> 14) == (_consultasFechadas >> 14)) return;
			// The cancellation check runs only at these block boundaries.
			CancelamentoRapido.AbortarSeCancelado();
			_consultasAbertas = consultas;
			AbrirAmostra(novas);
		}
		else if (consultas - _consultasAbertas >= RAJADA)
		{
			// Closes after at least RAJADA queries, then waits for the next block.
			FecharAmostra(novas);
			_consultasFechadas = consultas;
			_consultasAbertas = -1;
		}
	}

	/// <summary>
	/// Count at the last closed sample; starting at 0 means no sample opens while the count is
	/// still in the first block.
	/// </summary>
	private long _consultasFechadas;
}
