namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Partes de uma chave do dicionário: família, tipo, ângulo e diâmetro.
    /// </summary>
    public class ChaveDicionarioParseada
    {
        public string ChaveOriginal { get; set; }
        public string NomeFamilia { get; set; }
        public string NomeTipo { get; set; }
        public string Angulo { get; set; }
        public double AnguloNum { get; set; }
        public string Diametro { get; set; }
        public double DiametroNum { get; set; }
        /// <summary>
        /// Set when the key carries the alert prefix.
        /// </summary>
        public bool TemPrefixoAlerta { get; set; }
    }
}
