using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>
    /// Sobretaxa de unidade do DIAMETRO NOMINAL de um tubo, por tipo de sistema. Padrao do
    /// BIM: tubo agua fria/quente em POLEGADA e incendio/esgoto/valas em MM. E SO A TAG que
    /// converte (polegada <-> mm adicional): o PARAMETRO nao muda, nunca trocar a unidade
    /// do dimensionamento por isso, como o diametro-15 e o diametro do dimensionamento e
    /// tem que casar com ele, trocar a unidade dele quebra o calculo (o dono do projeto detectou).
    /// </summary>
    public sealed class RegraUnidadeTubo
    {
        /// <summary>pedaco do NOME DO TIPO do tubo (ex.: "AF" em "AF - Azul - PVC cristal - Interno"). Ordem de prioridade.</summary>
        public string Contem;
        public UnidadeDiametro Unidade;
        /// <summary>true se e da fabrica/norma do plugin (mostrada com trava na UI); false se o usuario cadastrou.</summary>
        public bool DaFabrica;
    }

    /// <summary>Medida do CONECTOR de um tubo de sistema, com direcao e nominal do TUBO (de onde sai o DN/DE que o calculo usa).</summary>
    public sealed class LigacaoMedida
    {
        /// <summary>Conector, em pes. A interface converte pra unidade SOMENTE na exibicao; a memoria de calculo trabalha em m.</summary>
        public double XConectorFt;
        public double YConectorFt;
        public double ZConectorFt;
        /// <summary>
        /// Direction components are expected as a unit vector.
        /// </summary>
        public double DirX, DirY, DirZ;     // normalizada, 3D (sem deixar degrau detectado)
        public bool TemTubo;                // o conector tem tubo de REDE sistema (pode ser medido)
        public double NominalMm;            // DN/AD do tubo, em mm (como o MEP carimbou o rotulo da sistema)
        /// <summary>
        /// Kept apart from NominalMm; the two can differ, and an external size at or below nominal
        /// is counted in SemDiametroExterno.
        /// </summary>
        public double ExternoMm;            // AD real do tubo cadastrado (DE do manual Tigre p nacionais, DN p Astra)
        public UnidadeDiametro Unidade;     // em polegada ("2"kg) ou mm ("60"kg) do RotuloDimensionamento
        public double DiametroConectorMm;   // nominal do conector (rotulo do build), so diagnostico
    }

    /// <summary>Textos finais de uma tag de pesa, com diagnostico do que entrou/saiu.</summary>
    public sealed class TextosTagPeca
    {
        public string Diametro;             // "2" ou "60 + 25"
        public string Altura;               // "-95,88 m"
        public int SemLinhaNaTabela;        // diametro que NAO casa com nenhuma linha da tabela do build
        /// <summary>
        /// Counted when the output falls back to the "+" convention text, as in "60 + 25".
        /// </summary>
        public int ConvencaoNaoComercial;   // caiu na sobretaxa "+" da convencao Tigre (60 incendio, 25 FC); costura = 40 e none gera sobretaxa, so acrescimo
        public int SemDiametroExterno;      // tubo da rede sistema com AD <= nominal (conj. Astra PPR, PBA por reclamacao): nominal aparada e avisada
        public int LigacoesUsadas;          // conectores usados pra medir
        public int LigacoesSemTubo;         // conectores de rede sistema ignorados (sem tubo: luva solta, vagado)
        /// <summary>
        /// Unit tokens are tallied per connector so mixed inch and mm results can be flagged.
        /// </summary>
        public int TokensPol, TokensMm;     // tokens de unidade por ligacao: incoerencia vira aviso
    }
}
