/*
 * Holds fixed reference data for sizing building water pipes and answers lookups against it:
 * fixture weights and flows, inner diameter per nominal size and material, roughness and
 * Hazen-Williams C per material, equivalent lengths, loss coefficients K, water viscosity by
 * temperature, and standard meters. Every table is a static readonly field built once at type
 * load, and the public methods only read them. The diameter table drives both the inner-diameter
 * lookup and the list of available sizes. Piece names returned by PecasComLeq are the spellings
 * LeqMetros expects, and CoefK maps them through an alias table to its own spellings. The meter
 * list must stay in ascending Q3 order for EscolherHidrometro.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DimensionamentoHidraulico;

/// <summary>
/// Tabelas de referência para o dimensionamento hidráulico:
///
///  • Aparelhos: pesos e vazões de cálculo.
///  • Diâmetros internos (mm) por DN em cada material, Leq (comprimento equivalente por conexão,
///    m) por DN e coeficiente K das conexões e acessórios.
///  • Rugosidade absoluta (mm) e coeficiente C de Hazen-Williams por material.
///  • Viscosidade cinemática da água por temperatura.
///  • Hidrômetros-padrão: vazão Q3 e relação de medição R.
/// </summary>
public static class TabelasFerreto
{
    /// <summary>Aparelhos sanitários — pesos e vazões de cálculo.</summary>
    public static IReadOnlyList<AparelhoFerreto> Aparelhos => _aparelhos;

    /// <summary>
    /// Aparelhos returns this same array typed as a read-only list, not a copy, so the order
    /// written here is the order callers see.
    /// </summary>
    private static readonly AparelhoFerreto[] _aparelhos =
    {
        new() { Nome = "Bacia sanitária caixa acoplada", Peso = 0.3, VazaoLs = 0.15 },
        new() { Nome = "Bacia sanitária válvula de descarga", Peso = 32, VazaoLs = 1.7 },
        new() { Nome = "Banheira", Peso = 1, VazaoLs = 0.3 },
        new() { Nome = "Bebedouro", Peso = 0.1, VazaoLs = 0.1 },
        new() { Nome = "Bidê", Peso = 0.1, VazaoLs = 0.1 },
        new() { Nome = "Chuveiro ou ducha", Peso = 0.4, VazaoLs = 0.2 },
        new() { Nome = "Chuveiro elétrico", Peso = 0.1, VazaoLs = 0.1 },
        new() { Nome = "Lavadora de pratos ou de roupas", Peso = 1, VazaoLs = 0.3 },
        new() { Nome = "Lavatório", Peso = 0.3, VazaoLs = 0.15 },
        new() { Nome = "Mictório com sifão integrado", Peso = 2.8, VazaoLs = 0.5 },
        new() { Nome = "Mictório sem sifão integrado", Peso = 0.3, VazaoLs = 0.15 },
        new() { Nome = "Pia torneira ou misturador", Peso = 0.7, VazaoLs = 0.25 },
        new() { Nome = "Pia torneira elétrica", Peso = 0.1, VazaoLs = 0.1 },
        new() { Nome = "Tanque", Peso = 0.7, VazaoLs = 0.25 },
        new() { Nome = "Torneira de jardim ou lavagem geral", Peso = 0.4, VazaoLs = 0.2 },
    };

    // ----------------------------------------------------------------- diâmetros internos (mm) por DN
    private static readonly Dictionary<PipeMaterial, Dictionary<int, double>> _diInterno =
        new()
        {
            [PipeMaterial.PVC_Soldavel] = new Dictionary<int, double>
            {
                [20] = 17.0, [25] = 21.4, [32] = 27.8, [40] = 35.2, [50] = 44.0, [60] = 53.0, [75] = 66.6, [85] = 75.6, [110] = 97.8,
            },
            [PipeMaterial.CPVC] = new Dictionary<int, double>
            {
                [15] = 11.8, [22] = 17.6, [28] = 22.6, [35] = 28.6, [42] = 34.4, [54] = 44.2, [73] = 59.2, [89] = 72.0, [114] = 93.2,
            },
            [PipeMaterial.PPR] = new Dictionary<int, double>
            {
                [20] = 13.2, [25] = 16.6, [32] = 21.2, [40] = 26.6, [50] = 33.2, [63] = 42.0, [75] = 50.0, [90] = 60.0, [110] = 73.2,
            },
            [PipeMaterial.Cobre] = new Dictionary<int, double>
            {
                [15] = 13.0, [22] = 20.0, [28] = 26.0, [35] = 32.0, [42] = 39.0, [54] = 51.0, [66] = 63.0, [79] = 76.0, [104] = 101.0,
            },
            [PipeMaterial.AcoGalvanizado] = new Dictionary<int, double>
            {
                [15] = 16.1, [20] = 21.7, [25] = 27.3, [32] = 36.0, [40] = 41.8, [50] = 53.0, [65] = 68.8, [80] = 80.8, [100] = 105.3,
            },
        };

    // ------------------------------------------------------------------- rugosidade absoluta (mm)
    private static readonly Dictionary<PipeMaterial, double> _rugosidadeMm =
        new()
        {
            [PipeMaterial.PVC_Soldavel] = 0.0015,
            [PipeMaterial.CPVC] = 0.0015,
            [PipeMaterial.PPR] = 0.0015,
            [PipeMaterial.Cobre] = 0.0015,
            [PipeMaterial.AcoGalvanizado] = 0.150,
        };

    // -------------------------------- coeficiente C de Hazen-Williams (perda de carga)
    private static readonly Dictionary<PipeMaterial, double> _hwC =
        new()
        {
            [PipeMaterial.PVC_Soldavel] = 140,
            [PipeMaterial.CPVC] = 150,
            [PipeMaterial.PPR] = 150,
            [PipeMaterial.Cobre] = 135,
            [PipeMaterial.AcoGalvanizado] = 120,
        };

    // ------------- Leq (comprimento equivalente por conexão, m) por material, DN e peça
    // Tabelados apenas PVC Soldável e CPVC; os demais materiais não têm Leq.
    private static readonly Dictionary<PipeMaterial, Dictionary<int, Dictionary<string, double>>> _leq =
        new()
        {
            [PipeMaterial.PVC_Soldavel] = new Dictionary<int, Dictionary<string, double>>
            {
                [20] = new Dictionary<string, double> { ["Joelho 90°"] = 1.1, ["Joelho 45"] = 0.4, ["Curva 90°"] = 0.4, ["Curva 45°"] = 0.2, ["Tê passagem direta"] = 0.7, ["Tê passagem lateral"] = 2.3, ["Tê saída bilateral"] = 2.3, ["Entrada normal"] = 0.3, ["Entrada de borda"] = 0.9, ["Saída de canalização"] = 0.8, ["Válvula de pé e crivo"] = 8.1, ["Válvula de retenção tipo leve"] = 2.5, ["Válvula de retenção tipo pesado"] = 3.6, ["Registro de globo aberto"] = 11.1, ["Registro de gaveta aberto"] = 0.1, ["Registro de ângulo aberto"] = 5.9 },
                [25] = new Dictionary<string, double> { ["Joelho 90°"] = 1.2, ["Joelho 45"] = 0.5, ["Curva 90°"] = 0.5, ["Curva 45°"] = 0.3, ["Tê passagem direta"] = 0.8, ["Tê passagem lateral"] = 2.4, ["Tê saída bilateral"] = 2.4, ["Entrada normal"] = 0.4, ["Entrada de borda"] = 1.0, ["Saída de canalização"] = 0.9, ["Válvula de pé e crivo"] = 9.5, ["Válvula de retenção tipo leve"] = 2.7, ["Válvula de retenção tipo pesado"] = 4.1, ["Registro de globo aberto"] = 11.4, ["Registro de gaveta aberto"] = 0.2, ["Registro de ângulo aberto"] = 6.1 },
                [32] = new Dictionary<string, double> { ["Joelho 90°"] = 1.5, ["Joelho 45"] = 0.7, ["Curva 90°"] = 0.6, ["Curva 45°"] = 0.4, ["Tê passagem direta"] = 0.9, ["Tê passagem lateral"] = 3.1, ["Tê saída bilateral"] = 3.1, ["Entrada normal"] = 0.5, ["Entrada de borda"] = 1.2, ["Saída de canalização"] = 1.3, ["Válvula de pé e crivo"] = 13.3, ["Válvula de retenção tipo leve"] = 3.8, ["Válvula de retenção tipo pesado"] = 5.8, ["Registro de globo aberto"] = 15.0, ["Registro de gaveta aberto"] = 0.3, ["Registro de ângulo aberto"] = 8.4 },
                [40] = new Dictionary<string, double> { ["Joelho 90°"] = 2.0, ["Joelho 45"] = 1.0, ["Curva 90°"] = 0.7, ["Curva 45°"] = 0.5, ["Tê passagem direta"] = 1.5, ["Tê passagem lateral"] = 4.6, ["Tê saída bilateral"] = 4.6, ["Entrada normal"] = 0.6, ["Entrada de borda"] = 1.8, ["Saída de canalização"] = 1.4, ["Válvula de pé e crivo"] = 15.5, ["Válvula de retenção tipo leve"] = 4.9, ["Válvula de retenção tipo pesado"] = 7.4, ["Registro de globo aberto"] = 22.0, ["Registro de gaveta aberto"] = 0.4, ["Registro de ângulo aberto"] = 10.5 },
                [50] = new Dictionary<string, double> { ["Joelho 90°"] = 3.2, ["Joelho 45"] = 1.0, ["Curva 90°"] = 1.2, ["Curva 45°"] = 0.6, ["Tê passagem direta"] = 2.2, ["Tê passagem lateral"] = 7.3, ["Tê saída bilateral"] = 7.3, ["Entrada normal"] = 1.0, ["Entrada de borda"] = 2.3, ["Saída de canalização"] = 3.2, ["Válvula de pé e crivo"] = 18.3, ["Válvula de retenção tipo leve"] = 6.8, ["Válvula de retenção tipo pesado"] = 9.1, ["Registro de globo aberto"] = 35.8, ["Registro de gaveta aberto"] = 0.7, ["Registro de ângulo aberto"] = 17.0 },
                [60] = new Dictionary<string, double> { ["Joelho 90°"] = 3.4, ["Joelho 45"] = 1.3, ["Curva 90°"] = 1.3, ["Curva 45°"] = 0.7, ["Tê passagem direta"] = 2.3, ["Tê passagem lateral"] = 7.6, ["Tê saída bilateral"] = 7.6, ["Entrada normal"] = 1.5, ["Entrada de borda"] = 2.8, ["Saída de canalização"] = 3.3, ["Válvula de pé e crivo"] = 23.7, ["Válvula de retenção tipo leve"] = 7.1, ["Válvula de retenção tipo pesado"] = 10.8, ["Registro de globo aberto"] = 37.9, ["Registro de gaveta aberto"] = 0.8, ["Registro de ângulo aberto"] = 18.5 },
                [75] = new Dictionary<string, double> { ["Joelho 90°"] = 3.7, ["Joelho 45"] = 1.7, ["Curva 90°"] = 1.4, ["Curva 45°"] = 0.8, ["Tê passagem direta"] = 2.4, ["Tê passagem lateral"] = 7.8, ["Tê saída bilateral"] = 7.8, ["Entrada normal"] = 1.6, ["Entrada de borda"] = 3.3, ["Saída de canalização"] = 3.5, ["Válvula de pé e crivo"] = 25.0, ["Válvula de retenção tipo leve"] = 8.2, ["Válvula de retenção tipo pesado"] = 12.5, ["Registro de globo aberto"] = 38.0, ["Registro de gaveta aberto"] = 0.9, ["Registro de ângulo aberto"] = 19.0 },
                [85] = new Dictionary<string, double> { ["Joelho 90°"] = 3.9, ["Joelho 45"] = 1.8, ["Curva 90°"] = 1.5, ["Curva 45°"] = 0.9, ["Tê passagem direta"] = 2.5, ["Tê passagem lateral"] = 8.0, ["Tê saída bilateral"] = 8.0, ["Entrada normal"] = 2.0, ["Entrada de borda"] = 3.7, ["Saída de canalização"] = 3.7, ["Válvula de pé e crivo"] = 26.8, ["Válvula de retenção tipo leve"] = 9.3, ["Válvula de retenção tipo pesado"] = 14.2, ["Registro de globo aberto"] = 40.0, ["Registro de gaveta aberto"] = 0.9, ["Registro de ângulo aberto"] = 20.0 },
                [110] = new Dictionary<string, double> { ["Joelho 90°"] = 4.3, ["Joelho 45"] = 1.9, ["Curva 90°"] = 1.6, ["Curva 45°"] = 1.0, ["Tê passagem direta"] = 2.6, ["Tê passagem lateral"] = 8.3, ["Tê saída bilateral"] = 8.3, ["Entrada normal"] = 2.2, ["Entrada de borda"] = 4.0, ["Saída de canalização"] = 3.9, ["Válvula de pé e crivo"] = 28.6, ["Válvula de retenção tipo leve"] = 10.4, ["Válvula de retenção tipo pesado"] = 16.0, ["Registro de globo aberto"] = 42.3, ["Registro de gaveta aberto"] = 1.0, ["Registro de ângulo aberto"] = 22.1 },
            },
            [PipeMaterial.CPVC] = new Dictionary<int, Dictionary<string, double>>
            {
                [15] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.176, ["Bucha de Redução até 2 DN"] = 0.242, ["Bucha de Redução acima de 2 DN"] = 0.374, ["Curva 90°"] = 0.396, ["Joelho 90°"] = 0.88, ["Joelho 45°"] = 0.264, ["Joelho 90° c/  latão"] = 0.968, ["Joelho 90° c/  redução e latão"] = 1.54, ["Luva Simples"] = 0.11, ["Luva de Correr"] = 0.132, ["Luva de Redução"] = 0.374, ["Misturador"] = 0.88, ["Tê passagem direta e saída lateral"] = 0.792, ["Tê mesma direção e acréscimo"] = 0.572, ["Tê saída bilateral"] = 0.968, ["Tê chegada contrária"] = 1.848, ["Tê saída bilateral de Redução central"] = 2.2, ["Tê chegada contrária de Redução central"] = 3.961, ["Tê passagem direta e saída lateral de Redução central"] = 1.584, ["Tê mesma direção e acréscimo de Redução central"] = 1.144, ["Tê de latão"] = 0.352, ["Luva de Transposição"] = 0.528, ["União"] = 0.132, ["Entrada normal"] = 0.3, ["Entrada de borda"] = 0.9, ["Saída de canalização"] = 0.8, ["Válvula de pé e crivo"] = 8.1, ["Válvula de retenção tipo leve"] = 2.5 },
                [22] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.303, ["Bucha de Redução até 2 DN"] = 0.416, ["Bucha de Redução acima de 2 DN"] = 0.643, ["Curva 90°"] = 0.681, ["Joelho 90°"] = 1.513, ["Joelho 45°"] = 0.454, ["Joelho 90° c/  latão"] = 1.664, ["Joelho 90° c/  redução e latão"] = 2.647, ["Luva Simples"] = 0.189, ["Luva de Correr"] = 0.227, ["Luva de Redução"] = 0.643, ["Misturador"] = 1.513, ["Tê passagem direta e saída lateral"] = 1.361, ["Tê mesma direção e acréscimo"] = 0.983, ["Tê saída bilateral"] = 1.664, ["Tê chegada contrária"] = 3.177, ["Tê saída bilateral de Redução central"] = 3.782, ["Tê chegada contrária de Redução central"] = 6.807, ["Tê passagem direta e saída lateral de Redução central"] = 2.723, ["Tê mesma direção e acréscimo de Redução central"] = 1.967, ["Tê de latão"] = 0.605, ["Luva de Transposição"] = 0.908, ["União"] = 0.227, ["Entrada normal"] = 0.4, ["Entrada de borda"] = 1.0, ["Saída de canalização"] = 0.9, ["Válvula de pé e crivo"] = 9.5, ["Válvula de retenção tipo leve"] = 2.7 },
                [28] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.41, ["Bucha de Redução até 2 DN"] = 0.563, ["Bucha de Redução acima de 2 DN"] = 0.871, ["Curva 90°"] = 0.922, ["Joelho 90°"] = 2.049, ["Joelho 45°"] = 0.615, ["Joelho 90° c/  latão"] = 2.254, ["Joelho 90° c/  redução e latão"] = 3.585, ["Luva Simples"] = 0.256, ["Luva de Correr"] = 0.307, ["Luva de Redução"] = 0.871, ["Misturador"] = 2.049, ["Tê passagem direta e saída lateral"] = 1.844, ["Tê mesma direção e acréscimo"] = 1.332, ["Tê saída bilateral"] = 2.254, ["Tê chegada contrária"] = 4.302, ["Tê saída bilateral de Redução central"] = 5.122, ["Tê chegada contrária de Redução central"] = 9.219, ["Tê passagem direta e saída lateral de Redução central"] = 3.688, ["Tê mesma direção e acréscimo de Redução central"] = 2.663, ["Tê de latão"] = 0.819, ["Luva de Transposição"] = 1.229, ["União"] = 0.307, ["Entrada normal"] = 0.5, ["Entrada de borda"] = 1.2, ["Saída de canalização"] = 1.3, ["Válvula de pé e crivo"] = 13.3, ["Válvula de retenção tipo leve"] = 3.8 },
                [35] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.528, ["Bucha de Redução até 2 DN"] = 0.726, ["Bucha de Redução acima de 2 DN"] = 1.122, ["Curva 90°"] = 1.188, ["Joelho 90°"] = 2.639, ["Joelho 45°"] = 0.792, ["Joelho 90° c/  latão"] = 2.903, ["Joelho 90° c/  redução e latão"] = 4.618, ["Luva Simples"] = 0.33, ["Luva de Correr"] = 0.396, ["Luva de Redução"] = 1.122, ["Misturador"] = 2.639, ["Tê passagem direta e saída lateral"] = 2.375, ["Tê mesma direção e acréscimo"] = 1.715, ["Tê saída bilateral"] = 2.903, ["Tê chegada contrária"] = 5.542, ["Tê saída bilateral de Redução central"] = 6.598, ["Tê chegada contrária de Redução central"] = 11.876, ["Tê passagem direta e saída lateral de Redução central"] = 4.75, ["Tê mesma direção e acréscimo de Redução central"] = 3.431, ["Tê de latão"] = 1.056, ["Luva de Transposição"] = 1.583, ["União"] = 0.396, ["Entrada normal"] = 0.6, ["Entrada de borda"] = 1.8, ["Saída de canalização"] = 1.4, ["Válvula de pé e crivo"] = 15.5, ["Válvula de retenção tipo leve"] = 4.9 },
                [42] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.657, ["Bucha de Redução até 2 DN"] = 0.904, ["Bucha de Redução acima de 2 DN"] = 1.397, ["Curva 90°"] = 1.479, ["Joelho 90°"] = 3.287, ["Joelho 45°"] = 0.986, ["Joelho 90° c/  latão"] = 3.615, ["Joelho 90° c/  redução e latão"] = 5.752, ["Luva Simples"] = 0.411, ["Luva de Correr"] = 0.493, ["Luva de Redução"] = 1.397, ["Misturador"] = 3.287, ["Tê passagem direta e saída lateral"] = 2.958, ["Tê mesma direção e acréscimo"] = 2.136, ["Tê saída bilateral"] = 3.615, ["Tê chegada contrária"] = 6.902, ["Tê saída bilateral de Redução central"] = 8.217, ["Tê chegada contrária de Redução central"] = 14.791, ["Tê passagem direta e saída lateral de Redução central"] = 5.916, ["Tê mesma direção e acréscimo de Redução central"] = 4.273, ["Tê de latão"] = 1.315, ["Luva de Transposição"] = 1.972, ["União"] = 0.493, ["Entrada normal"] = 1.0, ["Entrada de borda"] = 2.3, ["Saída de canalização"] = 3.2, ["Válvula de pé e crivo"] = 18.3, ["Válvula de retenção tipo leve"] = 6.8 },
                [54] = new Dictionary<string, double> { ["Adaptador de Transição"] = 0.911, ["Bucha de Redução até 2 DN"] = 1.253, ["Bucha de Redução acima de 2 DN"] = 1.936, ["Curva 90°"] = 2.05, ["Joelho 90°"] = 4.555, ["Joelho 45°"] = 1.367, ["Joelho 90° c/  latão"] = 5.011, ["Joelho 90° c/  redução e latão"] = 7.971, ["Luva Simples"] = 0.569, ["Luva de Correr"] = 0.683, ["Luva de Redução"] = 1.936, ["Misturador"] = 4.555, ["Tê passagem direta e saída lateral"] = 4.1, ["Tê mesma direção e acréscimo"] = 2.961, ["Tê saída bilateral"] = 5.011, ["Tê chegada contrária"] = 9.566, ["Tê saída bilateral de Redução central"] = 11.388, ["Tê chegada contrária de Redução central"] = 20.498, ["Tê passagem direta e saída lateral de Redução central"] = 8.199, ["Tê mesma direção e acréscimo de Redução central"] = 5.922, ["Tê de latão"] = 1.822, ["Luva de Transposição"] = 2.733, ["União"] = 0.683, ["Entrada normal"] = 1.5, ["Entrada de borda"] = 2.8, ["Saída de canalização"] = 3.3, ["Válvula de pé e crivo"] = 23.7, ["Válvula de retenção tipo leve"] = 7.1 },
                [73] = new Dictionary<string, double> { ["Adaptador de Transição"] = 1.331, ["Bucha de Redução até 2 DN"] = 1.83, ["Bucha de Redução acima de 2 DN"] = 2.829, ["Curva 90°"] = 2.995, ["Joelho 90°"] = 6.656, ["Joelho 45°"] = 1.997, ["Joelho 90° c/  latão"] = 7.321, ["Joelho 90° c/  redução e latão"] = 11.647, ["Luva Simples"] = 0.832, ["Luva de Correr"] = 0.998, ["Luva de Redução"] = 2.829, ["Misturador"] = 6.656, ["Tê passagem direta e saída lateral"] = 5.99, ["Tê mesma direção e acréscimo"] = 4.326, ["Tê saída bilateral"] = 7.321, ["Tê chegada contrária"] = 13.977, ["Tê saída bilateral de Redução central"] = 16.639, ["Tê chegada contrária de Redução central"] = 29.951, ["Tê passagem direta e saída lateral de Redução central"] = 11.98, ["Tê mesma direção e acréscimo de Redução central"] = 8.652, ["Tê de latão"] = 2.662, ["Luva de Transposição"] = 3.993, ["União"] = 0.998, ["Entrada normal"] = 1.6, ["Entrada de borda"] = 3.3, ["Saída de canalização"] = 3.5, ["Válvula de pé e crivo"] = 25.0, ["Válvula de retenção tipo leve"] = 8.2 },
                [89] = new Dictionary<string, double> { ["Adaptador de Transição"] = 1.686, ["Bucha de Redução até 2 DN"] = 2.318, ["Bucha de Redução acima de 2 DN"] = 3.582, ["Curva 90°"] = 3.793, ["Joelho 90°"] = 8.429, ["Joelho 45°"] = 2.529, ["Joelho 90° c/  latão"] = 9.272, ["Joelho 90° c/  redução e latão"] = 14.751, ["Luva Simples"] = 1.054, ["Luva de Correr"] = 1.264, ["Luva de Redução"] = 3.582, ["Misturador"] = 8.429, ["Tê passagem direta e saída lateral"] = 7.586, ["Tê mesma direção e acréscimo"] = 5.479, ["Tê saída bilateral"] = 9.272, ["Tê chegada contrária"] = 17.701, ["Tê saída bilateral de Redução central"] = 21.073, ["Tê chegada contrária de Redução central"] = 37.931, ["Tê passagem direta e saída lateral de Redução central"] = 15.172, ["Tê mesma direção e acréscimo de Redução central"] = 10.958, ["Tê de latão"] = 3.372, ["Luva de Transposição"] = 5.057, ["União"] = 1.264, ["Entrada normal"] = 2.0, ["Entrada de borda"] = 3.7, ["Saída de canalização"] = 3.7, ["Válvula de pé e crivo"] = 26.8, ["Válvula de retenção tipo leve"] = 9.3 },
                [114] = new Dictionary<string, double> { ["Adaptador de Transição"] = 2.281, ["Bucha de Redução até 2 DN"] = 3.137, ["Bucha de Redução acima de 2 DN"] = 4.848, ["Curva 90°"] = 5.133, ["Joelho 90°"] = 11.406, ["Joelho 45°"] = 3.422, ["Joelho 90° c/  latão"] = 12.547, ["Joelho 90° c/  redução e latão"] = 19.961, ["Luva Simples"] = 1.426, ["Luva de Correr"] = 1.711, ["Luva de Redução"] = 4.848, ["Misturador"] = 11.406, ["Tê passagem direta e saída lateral"] = 10.265, ["Tê mesma direção e acréscimo"] = 7.414, ["Tê saída bilateral"] = 12.547, ["Tê chegada contrária"] = 23.953, ["Tê saída bilateral de Redução central"] = 28.515, ["Tê chegada contrária de Redução central"] = 51.327, ["Tê passagem direta e saída lateral de Redução central"] = 20.531, ["Tê mesma direção e acréscimo de Redução central"] = 14.828, ["Tê de latão"] = 4.562, ["Luva de Transposição"] = 6.844, ["União"] = 1.711, ["Entrada normal"] = 2.2, ["Entrada de borda"] = 4.0, ["Saída de canalização"] = 3.9, ["Válvula de pé e crivo"] = 28.6, ["Válvula de retenção tipo leve"] = 10.4 },
            },
        };

    // ------------------------------------------------------ K das conexões e acessórios
    private static readonly Dictionary<string, double> _kConexoes =
        new()
        {
            ["Joelho 90°"] = 0.9,
            ["Joelho 90° (raio longo)"] = 0.6,
            ["Joelho 45°"] = 0.4,
            ["Curva 90°"] = 0.4,
            ["Curva 45°"] = 0.2,
            ["Tê passagem direta"] = 0.6,
            ["Tê passagem lateral"] = 1.3,
            ["Tê saída bilateral"] = 1.8,
            ["Entrada normal"] = 0.5,
            ["Entrada de borda"] = 1.0,
            ["Saída de canalização"] = 1.0,
            ["Válvula de pé e crivo"] = 1.75,
            ["Válvula de retenção leve"] = 2.0,
            ["Válvula de retenção pesado"] = 2.5,
            ["Registro gaveta aberto"] = 0.2,
            ["Registro globo aberto"] = 10.0,
            ["Registro ângulo aberto"] = 5.0,
            ["Redução"] = 0.15,
        };

    /// <summary>Variantes de nome das peças (como aparecem nas tabelas de Leq) → nome usado em
    /// <see cref="_kConexoes"/>.</summary>
    private static readonly Dictionary<string, string> _kAlias =
        new()
        {
            ["Joelho 45"] = "Joelho 45°",
            ["Registro de globo aberto"] = "Registro globo aberto",
            ["Registro de gaveta aberto"] = "Registro gaveta aberto",
            ["Registro de ângulo aberto"] = "Registro ângulo aberto",
            ["Válvula de retenção tipo leve"] = "Válvula de retenção leve",
            ["Válvula de retenção tipo pesado"] = "Válvula de retenção pesado",
        };

    // ----------------------------------------- viscosidade cinemática da água (m²/s) por T (°C)
    private static readonly double[] _tempC = { 5, 10, 15, 20, 25, 30, 40, 50, 60, 70 };
    /// <summary>
    /// Paired index by index with _tempC: both arrays must keep the same length, and _tempC must
    /// stay ascending, because ViscosidadeCinematica interpolates between neighbouring entries and
    /// clamps to the first and last ones.
    /// </summary>
    private static readonly double[] _nu =
        { 1.519e-6, 1.306e-6, 1.139e-6, 1.004e-6, 0.893e-6, 0.801e-6, 0.658e-6, 0.553e-6, 0.474e-6, 0.413e-6 };

    /// <summary>Diâmetro interno (mm) do tubo do diâmetro nominal <paramref name="dnMm"/> no
    /// material informado. Se o DN exato não estiver na tabela, usa o DN mais próximo (empate:
    /// o menor DN). Devolve 0 quando não há tabela do material ou o DN nominal é inválido — o chamador
    /// deve validar que o DI resultou > 0 antes de usar.</summary>
    public static double DiametroInternoMm(PipeMaterial material, double dnMm)
    {
        // A material with no entry in the diameter table, or an empty one, yields 0 rather than
        // throwing, which is why callers must check for a positive result.
        if (!_diInterno.TryGetValue(material, out var tab) || tab.Count == 0) return 0;
        // Zero or negative sizes are rejected before any rounding or nearest-size search takes
        // place.
        if (dnMm <= 0) return 0;
        // Math.Round uses round-half-to-even by default, so 24.6 becomes 25 and hits PVC directly
        // (21.4 mm), while 24.5 becomes 24, misses, and falls through to the nearest-size search.
        int key = (int)Math.Round(dnMm);
        // An exact key match returns immediately without the tie rules below.
        if (tab.TryGetValue(key, out var di)) return di;

        // -1 marks "nothing chosen yet"; every tabulated DN is positive, so a positive best later
        // means a candidate was found.
        int best = -1;
        // Starting at double.MaxValue guarantees the first key examined is always accepted through
        // the strict-improvement branch.
        double bestDist = double.MaxValue;
        // Dictionary enumeration order is not a sort order, so the tie rule below is what makes
        // the choice independent of the order keys are visited.
        foreach (var candidate in tab.Keys)
        {
            // Distance is measured from the unrounded dnMm, so 24.5 in PVC is 0.5 from 25 and 4.5
            // from 20.
            double d = Math.Abs(candidate - dnMm);
            // A candidate wins if it is closer by more than 1e-9, or equally close within that
            // tolerance and smaller. For CPVC with DN 25, both 22 and 28 are 3 away; whichever is
            // seen first, 22 ends up chosen and 17.6 mm is returned.
            if (d < bestDist - 1e-9 || (Math.Abs(d - bestDist) < 1e-9 && candidate < best))
            {
                // The new distance becomes the bar the remaining keys must beat.
                bestDist = d;
                // Remember the key itself so its inner diameter can be read once the scan ends.
                best = candidate;
            }
        }
        // Once the table is non-empty, best is always a real key here; the 0 branch only mirrors
        // the sentinel check.
        return best > 0 ? tab[best] : 0;
    }

    /// <summary>Diâmetros (DN, mm) disponíveis para o material — em ordem crescente.</summary>
    public static int[] DiametrosDisponiveis(PipeMaterial material)
    {
        // Materials without a diameter table get an empty array instead of null, so callers can
        // iterate without a null check.
        if (!_diInterno.TryGetValue(material, out var tab)) return Array.Empty<int>();
        // Sorting is explicit because dictionary key order is not guaranteed ascending; for PVC
        // the result is 20, 25, 32, 40, 50, 60, 75, 85, 110.
        return tab.Keys.OrderBy(k => k).ToArray();
    }

    /// <summary>Rugosidade absoluta (mm) do material.</summary>
    public static double RugosidadeMm(PipeMaterial material) =>
        _rugosidadeMm.TryGetValue(material, out double e) ? e : 0;

    /// <summary>Coeficiente C de Hazen-Williams do material (perda de carga no dimensionamento).</summary>
    public static double CoefHazenWilliams(PipeMaterial material) =>
        _hwC.TryGetValue(material, out double c) ? c : 0;

    /// <summary>Peças para as quais existe Leq no material (ordem original do dicionário).</summary>
    public static string[] PecasComLeq(PipeMaterial material)
    {
        // Only PVC Soldável and CPVC have Leq tables; any other material returns an empty array.
        if (!_leq.TryGetValue(material, out var tab) || tab.Count == 0) return Array.Empty<string>();
        // Names come from a single DN entry only. In both tables every DN lists the same pieces,
        // so the resulting set does not depend on which entry comes first. These are the exact
        // spellings LeqMetros matches, for example "Joelho 45" without the degree sign in PVC.
        return tab.Values.First().Keys.ToArray();
    }

    /// <summary>Leq (m) — comprimento equivalente da peça no material/DN. Usa o DN mais próximo
    /// quando o exato não está na tabela; 0 quando o material não tem o equivalente.</summary>
    public static double LeqMetros(PipeMaterial material, double dnMm, string nomePeca)
    {
        // A null or empty piece name gives 0 m, the same value used for an unknown piece or
        // material.
        if (string.IsNullOrEmpty(nomePeca)) return 0;
        // Materials with no Leq table contribute 0 m rather than failing.
        if (!_leq.TryGetValue(material, out var tab) || tab.Count == 0) return 0;

        // Same "nothing chosen" sentinel as in DiametroInternoMm. Here the search always runs,
        // because there is no exact-key shortcut and no rounding of dnMm.
        int best = -1;
        // Any finite distance beats this starting value, so a finite dnMm always selects some key.
        double bestDist = double.MaxValue;
        // Unlike DiametroInternoMm there is no tolerance and no preference for the smaller size.
        // On an exact tie, for example PVC at 22.5 between 20 and 25, the key enumerated first
        // stays selected.
        foreach (var candidate in tab.Keys)
        {
            // No check on the sign of dnMm exists here, so 0 or a negative size simply selects the
            // smallest DN; for PVC at 0 that is 20, and "Joelho 90°" gives 1.1 m.
            double d = Math.Abs(candidate - dnMm);
            // The comparison is strict, so a later key at the same distance never replaces the
            // current one.
            if (d < bestDist)
            {
                // Record the distance to beat for the remaining keys.
                bestDist = d;
                // Keep the DN whose piece dictionary will be read after the loop.
                best = candidate;
            }
        }
        // With a non-empty table this is only reached when dnMm is NaN, because every NaN
        // comparison is false and best stays -1.
        if (best < 0) return 0;
        // A piece missing at that DN gives 0 m. Names must match the table's spelling exactly, so
        // "Joelho 45°" returns 0 for PVC, which spells it "Joelho 45", but 0.88 m for CPVC at DN
        // 15.
        return tab[best].TryGetValue(nomePeca, out double value) ? value : 0;
    }

    /// <summary>Coeficiente K da conexão/acessório pelo nome da peça (variantes como "Joelho 45" e
    /// "Registro de globo aberto" são tratadas como alias).</summary>
    public static double? CoefK(string nomePeca)
    {
        // Unlike LeqMetros, an absent name yields null rather than 0, so callers can tell "no
        // coefficient" apart from a real value.
        if (string.IsNullOrEmpty(nomePeca)) return null;
        // The canonical spelling is tried first, so names already matching _kConexoes skip the
        // alias step.
        if (_kConexoes.TryGetValue(nomePeca, out double k)) return k;
        // Leq-table spellings are translated through _kAlias and looked up again. "Registro de
        // globo aberto" becomes "Registro globo aberto" and returns 10.0. Pieces listed only for
        // CPVC, such as "Luva Simples", appear in neither dictionary.
        if (_kAlias.TryGetValue(nomePeca, out string alt) && _kConexoes.TryGetValue(alt, out k))
            return k;
        // Reached for any name found in neither the K table nor the alias table.
        return null;
    }

    /// <summary>Viscosidade cinemática da água (m²/s) interpolada linearmente por T (°C), entre as
    /// faixas 5–70 °C; abaixo/acima, devolve os valores do limite da tabela.</summary>
    public static double ViscosidadeCinematica(double tempC)
    {
        // Temperatures at or below 5 °C clamp to 1.519e-6 m²/s instead of extrapolating.
        if (tempC <= _tempC[0]) return _nu[0];
        // Temperatures at or above 70 °C clamp to 0.413e-6 m²/s.
        if (tempC >= _tempC[^1]) return _nu[^1];
        // Starting at 1 lets each step use the pair (i-1, i); the clamps above guarantee tempC
        // lies strictly inside the table's span.
        for (int i = 1; i < _tempC.Length; i++)
        {
            // The first upper bound not below tempC picks the bracket; because _tempC is
            // ascending, tempC is then at least _tempC[i-1].
            if (tempC <= _tempC[i])
            {
                // t is the fraction of the way across the bracket. For 22 °C the bracket is 20–25
                // and t = (22 − 20)/5 = 0.4.
                double t = (tempC - _tempC[i - 1]) / (_tempC[i] - _tempC[i - 1]);
                // For 22 °C: 1.004e-6 + 0.4 × (0.893e-6 − 1.004e-6) = 0.9596e-6 m²/s. An exact
                // table temperature such as 40 gives t = 1 and the tabulated value.
                return _nu[i - 1] + t * (_nu[i] - _nu[i - 1]);
            }
        }
        // Only reached when tempC is NaN, since every comparison above is then false, so NaN
        // returns the 70 °C value.
        return _nu[^1];
    }

    /// <summary>Hidrômetro-padrão: Q3 é a vazão de medição e R = Q3/Q1 a relação de medição.</summary>
    public class HidrometroFerreto
    {
        /// <summary>Vazão de medição Q3 (m³/h).</summary>
        public double Q3 { get; set; }

        /// <summary>Relação de medição R (Q3/Q1).</summary>
        public double R { get; set; }

        /// <summary>Q1 = Q3/R (derivado).</summary>
        public double Q1 => R > 0 ? Q3 / R : 0;
    }

    /// <summary>
    /// Must stay in ascending Q3 order, because EscolherHidrometro takes the first entry that fits.
    /// Derived Q1 values run from 2.5/80 = 0.03125 up to 25/100 = 0.25 m³/h.
    /// </summary>
    private static readonly HidrometroFerreto[] _hidrometros =
    {
        new() { Q3 = 2.5, R = 80 },
        new() { Q3 = 4, R = 80 },
        new() { Q3 = 6.3, R = 80 },
        new() { Q3 = 10, R = 80 },
        new() { Q3 = 16, R = 100 },
        new() { Q3 = 25, R = 100 },
    };

    /// <summary>Hidrômetros-padrão: Q3 (m³/h), R (relação de medição) e Q1 (m³/h).</summary>
    public static IReadOnlyList<HidrometroFerreto> Hidrometros => _hidrometros;

    /// <summary>Escolhe o hidrômetro-padrão para a vazão de pico; acima da maior faixa, retorna Q3 25 m³/h.</summary>
    public static HidrometroFerreto EscolherHidrometro(double vazaoPicoM3h)
    {
        // Array order is significant here: the first meter whose Q3 covers the peak is the
        // smallest one that does.
        foreach (var h in _hidrometros)
        {
            // The 1e-9 slack lets a peak equal to a Q3 up to rounding select that meter. A peak of
            // 5 m³/h gives the 6.3 model, and zero or negative peaks give the 2.5 model.
            if (h.Q3 >= vazaoPicoM3h - 1e-9) return h;
        }
        // Peaks above 25 m³/h still return the largest meter, even though its Q3 is below the
        // peak. As with the matches above, this is the shared instance from the table, not a copy.
        return _hidrometros[^1];
    }
}
