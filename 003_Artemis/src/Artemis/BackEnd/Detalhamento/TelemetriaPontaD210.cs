using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento;

// Contadores do D-210 por corrida, em estrutura propria: a telemetria do D-180 tem os campos
// dela e o que acontece aqui nao e contado la.
internal sealed class TelemetriaPontaD210
{
    public bool Rodou;
    public string Erro;
    public bool Ligado;                 // false = so conta, nada escreve

    // Universo: o que a rotina recebeu.
    public int Recebidas = 0;
    public int Itens = 0;
    public int Ancoradas = 0;           // ja crava (Attached): nao mexer
    public int NaoLidas = 0;            // GetLeaderEnd falhou ou voltou vazio
    public int ComBolinha = 0;          // caso do conjunto, nao se mexe
    public int SemBolinha = 0;
    public int ErrosItem = 0;
    public readonly HashSet<long> AlvosComBolinha = new HashSet<long>();
    public readonly HashSet<long> AlvosSemBolinha = new HashSet<long>();

    // Sem bolinha: o que o planejamento decidiu.
    public int JaDentro = 0;            // ja sobre a peca COM margem
    public int JaDentroRaso = 0;        // ja sobre a peca, so na regua
    public int SemCorpo = 0;            // corrida nao achou corpo ate o limite
    public int SemDirecao = 0;
    public int Bloqueadas = 0;          // cruzaria outra peca -> parar onde estava
    public int BloqCaixa = 0, BloqLinha = 0, BloqCorpo = 0;     // o que bloqueou
    public int SemRegua = 0;            // sem regua: NAO SEI

    public int AProlongar = 0;          // a prolongar COM margem
    public int AProlongarRaso = 0;      // a prolongar, so na regua
    public int Escritas = 0;
    public int Desfeitas = 0;
    public int NaoGravadas = 0;
    public int Confirmadas = 0;
    public int ConfirmadasRasas = 0;    // relida dentro, mas sem a margem
    public int ForaAposEscrita = 0;
    public int CotoveloRestaurado = 0;
    public int CabecaRestaurada = 0;

    // Quantas foram pela mascara e quantas pela envoltoria.
    public int PelaMascara = 0, PelaEnvoltoria = 0;

    // Obstaculos do lote contra os quais o cruzamento foi verificado.
    public int ObsCaixas = 0, ObsLinhas = 0, ObsCorpos = 0;

    public double AndadoMaxMm = 0, AndadoSomaMm = 0;
    public readonly List<string> Fora = new List<string>();
    public readonly List<string> Prolongadas = new List<string>();

    public string Transacao = "nenhuma";

    /// <summary>
    /// Zeroes every counter and clears the four collections so one instance can serve run after
    /// run; the D-216 fields go back to their sentinels (-1 and null), not to zero.
    /// </summary>
    public void Reset()
    {
        Rodou = false; Erro = null; Ligado = false;
        Recebidas = 0; CommitTags = null;
        Gravadas = -1; EnvoltoriasMedidas = -1; EnvoltoriaMotivo = null;
        Itens = Ancoradas = NaoLidas = ComBolinha = SemBolinha = ErrosItem = 0;
        JaDentro = JaDentroRaso = AProlongar = AProlongarRaso = SemCorpo = SemDirecao = SemRegua = 0;
        Bloqueadas = BloqCaixa = BloqLinha = BloqCorpo = 0;
        Escritas = Desfeitas = NaoGravadas = Confirmadas = ConfirmadasRasas = ForaAposEscrita = 0;
        CotoveloRestaurado = CabecaRestaurada = 0;
        PelaMascara = PelaEnvoltoria = 0;
        ObsCaixas = ObsLinhas = ObsCorpos = 0;
        AndadoMaxMm = AndadoSomaMm = 0;
        Transacao = "nenhuma";
        AlvosComBolinha.Clear(); AlvosSemBolinha.Clear(); Fora.Clear(); Prolongadas.Clear();
    }

    public void AnotarFora(long id, string motivo)
    {
        // Keeps at most 12 entries so the log line stays bounded; later ids are still counted in
        // the totals, just not listed.
        if (Fora.Count < 12) Fora.Add(id.ToString(CultureInfo.InvariantCulture) + "=" + motivo);
    }

    public void AnotarErro(Exception ex)
    {
        if (ex == null) return;
        var msg = ex.Message ?? "";
        // Cuts the message to 80 characters so one exception cannot flood the summary line.
        if (msg.Length > 80) msg = msg.Substring(0, 80);
        Erro = ex.GetType().Name + (msg.Length > 0 ? ": " + msg : "");
    }

    /// <summary>
    /// The D-216 suffix is appended only when CommitTags was set, so a plain D-210 run logs the
    /// line without it.
    /// </summary>
    public string Resumo(string rotulo, CachePontaPorTipo cache)
    {
        // Sem bolinha e nao prolongada: so entra na soma o que FICOU FORA de fato.
        var foraPorTexto = SemCorpo + SemDirecao + Bloqueadas + Desfeitas + NaoGravadas + ForaAposEscrita;
        // Tells three states apart: never ran, ran in count-only mode, and ran with writing
        // enabled.
        var ligado = !Rodou ? "NAO RODOU" : (Ligado ? "LIGADO" : "DRY-RUN: so conta, nao escreve");
        // An empty batch still counts as a run, so the line says so explicitly instead of showing
        // all zeros with no cause.
        if (Rodou && Recebidas == 0) ligado += ", LOTE VAZIO: 0 tag recebida";
        if (Erro != null) ligado += ", ERRO " + Erro;

        string s =
            "  [PONTA-D210-{0}] ponta de familia SEM bolinha cola no desenho ({1}) | {2} tag(s) livre(s) lida(s): " +
            "COM bolinha {3} (nada muda), SEM bolinha {4}, {5} ancorada(s) (Attached, o Revit crava), {6} sem leitura, {7} erro(s) por tag | " +
            "SEM bolinha: ja sobre a peca COM margem {8}, rasa (so na regua) {9} | a prolongar COM margem {10}, rasa {11} (regua: mascara {12}, envoltoria {13}) -> escritas {14}, relidas COM margem {15}, relidas rasas {16}, andado max {17:0.00} mm (soma {18:0.00}) | " +
            "FICARAM FORA {19}: sem corpo a frente em {20:0.0} mm {21}, sem direcao {22}, cruzaria outra coisa {23} (caixa {24}, linha {25}, corpo {26}), escrita recusada e desfeita {27}, transacao nao gravou {28}, fora depois de escrita {29} | " +
            "sem regua (NAO SEI) {30} | cruzamento verificado contra {31} caixa(s), {32} linha(s), {33} corpo(s) DO LOTE; tubos e anotacoes fora do lote NAO verificados (HIPOTESE) | cotovelo restaurado {34}, cabeca restaurada {35} (esperado 0) | transacao: {36} | prolongadas: {37} | fora: {38} | tipos: {39} - cfg {40}";

        // InvariantCulture keeps the decimal point fixed, whatever the machine locale. The 2.0
        // must stay equal to the 2 mm limit used in Prolongar.
        return string.Format(CultureInfo.InvariantCulture, s,
            rotulo, ligado,
            ComBolinha + SemBolinha,
            ComBolinha, SemBolinha,
            Ancoradas, NaoLidas, ErrosItem,
            JaDentro, JaDentroRaso,
            AProlongar, AProlongarRaso, PelaMascara, PelaEnvoltoria,
            Escritas, Confirmadas, ConfirmadasRasas,
            AndadoMaxMm, AndadoSomaMm,
            foraPorTexto,
            2.0,
            SemCorpo, SemDirecao, Bloqueadas, BloqCaixa, BloqLinha, BloqCorpo,
            Desfeitas, NaoGravadas, ForaAposEscrita,
            SemRegua,
            ObsCaixas, ObsLinhas, ObsCorpos,
            CotoveloRestaurado, CabecaRestaurada,
            Transacao,
            Prolongadas.Count > 0 ? string.Join("; ", Prolongadas) : "nenhuma",
            Fora.Count > 0 ? string.Join("; ", Fora) : "nenhuma",
            cache != null ? cache.Resumo() : "-",
            "ponta_sem_bolinha_prolongar") + SufixoMotorEquip();
    }

    // Saida do motor de equipamento (D-216): so aparece quando o motor passou o commit das tags.
    public string CommitTags;                          // commit do InserirTags do motor; null = nao veio do motor
    /// <summary>
    /// -1 means InserirTags did not run; 0 would mean it ran and recorded nothing. Reset relies on
    /// the same sentinel.
    /// </summary>
    public int Gravadas = -1;                          // tags que o InserirTags gravou; -1 = InserirTags nao rodou
    public int EnvoltoriasMedidas = -1;                // alvos com envoltoria medida no lote; -1 = nao passada
    public string EnvoltoriaMotivo;                    // motivo das envoltorias, igual em todo item do lote

    string SufixoMotorEquip()
    {
        if (CommitTags == null) return "";
        var grav = Gravadas >= 0
            ? Gravadas.ToString(CultureInfo.InvariantCulture)
            : "? (o InserirTags nao rodou antes do D-216)";
        // The difference is Gravadas minus Recebidas, so a positive number means the motor
        // recorded more tags than reached D-216. Example: 10 recorded and 8 received gives
        // "DIVERGE em 2".
        var conf = Gravadas < 0 ? "NAO CONFERE"
            : (Gravadas == Recebidas ? "confere" : "DIVERGE em " + (Gravadas - Recebidas).ToString(CultureInfo.InvariantCulture));
        var envs = EnvoltoriasMedidas >= 0 ? EnvoltoriasMedidas.ToString(CultureInfo.InvariantCulture) + " alvo(s)" : "nenhum alvo";
        return string.Format(CultureInfo.InvariantCulture,
            " | InserirTags do motor: commit {0}, gravou {1} tag(s) com leader -> o D-216 recebeu {2} ({3}; esperado igual)" +
            " | envoltoria medida em {4} ({5}) | regua exata (retangulo da geometria visivel): 'COM margem' inclui ponta NA borda (0 mm de fundo)" +
            " - 0 e contra o RETANGULO, nao prova toque; HIPOTESE: equipamento ~ retangular na vista (girado/redondo/em L: o canto vazio do retangulo conta dentro)",
            CommitTags, grav, Recebidas, conf, envs, EnvoltoriaMotivo ?? "-");
    }
}
