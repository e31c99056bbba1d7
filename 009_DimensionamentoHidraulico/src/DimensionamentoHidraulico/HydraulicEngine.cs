/*
 * Sizes a water-supply pipe tree. It first rolls flow rates up from the leaves to the root. It
 * then walks the tree breadth-first from the root and gives each node a segment with velocity,
 * distributed and local head loss, level change and outlet pressure; that outlet pressure becomes
 * the inlet of the node's children. Material, roughness, internal diameter and equivalent lengths
 * come from element detection and lookup tables with fallbacks. Calculate overwrites FlowRateLs on
 * internal nodes, so a static side table remembers each node's own flow so that repeated runs do
 * not count it twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    // ============================================================
    // Resultados do dimensionamento
    // ============================================================
    public class HydraulicSegment
    {
        /// <summary>
        /// The node this segment was computed for; Calculate produces one segment per node it
        /// dequeues.
        /// </summary>
        public NetworkNode Node { get; set; }
        public double FlowRate { get; set; }       // L/s
        public double Velocity { get; set; }       // m/s
        /// <summary>
        /// Distributed loss over the whole Length (gradient times length), without the local
        /// losses.
        /// </summary>
        public double HeadLoss { get; set; }        // mca
        /// <summary>
        /// Pressure at the segment outlet after losses and level change; the node's children start
        /// from this value.
        /// </summary>
        public double Pressure { get; set; }        // mca
        public double Diameter { get; set; }        // mm
        public double InternalDiameter { get; set; } // mm
        public double Length { get; set; }          // m
        public string Material { get; set; }
        public double Roughness { get; set; }       // mm

        // Campos adicionais
        public double EquivalentLength { get; set; } // m (acessorios)
        public double LocalLosses { get; set; }     // mca
        /// <summary>
        /// Sum of HeadLoss and LocalLosses.
        /// </summary>
        public double TotalLoss { get; set; }       // mca
        /// <summary>
        /// HeadLoss divided by Length, or 0 when either the length or the loss is zero.
        /// </summary>
        public double UnitHeadLoss { get; set; }    // mca/m
        public double VelocityLimit { get; set; }   // m/s
        /// <summary>
        /// True only when Velocity is within both 3.0 m/s and VelocityLimit, with a 1e-9 tolerance.
        /// </summary>
        public bool VelocityOk { get; set; }
        /// <summary>
        /// Warnings for this node only: the meter choice, a fitting with no equivalent length, or
        /// excessive velocity.
        /// </summary>
        public List<string> Avisos { get; set; } = new List<string>();
    }

    public class DimensionamentoResult
    {
        public HydraulicMethod Method { get; set; }
        public List<HydraulicSegment> Segments { get; set; } = new List<HydraulicSegment>();
        /// <summary>
        /// The segment with the lowest outlet pressure; on equal pressures the first one reached in
        /// breadth-first order is kept.
        /// </summary>
        public HydraulicSegment CriticalPoint { get; set; }
        /// <summary>
        /// Sum of TotalLoss over every segment, so losses in parallel branches are added together
        /// rather than following a single path.
        /// </summary>
        public double TotalHeadLoss { get; set; }
        /// <summary>
        /// Lowest outlet pressure among the segments, or 0 when none was produced.
        /// </summary>
        public double MinPressure { get; set; }
        public double MaxVelocity { get; set; }
        public double InitialPressure { get; set; }
        /// <summary>
        /// Filled with one warning per material switched from Fair-Whipple-Hsiao to Darcy-Weisbach.
        /// </summary>
        public List<string> AvisosGerais { get; set; } = new List<string>();
    }

    /// <summary>
    /// One row per HydraulicMethod from CompareAllMethods, copying the headline figures of a full
    /// Calculate run.
    /// </summary>
    public class MethodComparisonResult
    {
        public HydraulicMethod Method { get; set; }
        public double CriticalPointPressure { get; set; }
        public double TotalHeadLoss { get; set; }
        public double MaxVelocity { get; set; }
    }

    // ============================================================
    // Motor de calculo hidraulico
    // ============================================================
    public class HydraulicEngine
    {
        private const double Gravity = 9.80665;
        private const double FeetToMeters = 0.3048;
        private const double Pi = 3.141592653589793;

        /// <summary>
        /// Used to resolve node ElementIds to model elements for material detection.
        /// </summary>
        private readonly Document _doc;
        private readonly NetworkNode _rootNode;
        private readonly List<NetworkNode> _allNodes;

        // Parametros globais
        public double TemperaturaC { get; set; } = 20.0;
        /// <summary>
        /// When true, internal nodes take their flow from the weights method; when false, from the
        /// plain sum of downstream flows.
        /// </summary>
        public bool UsarMetodoDosPesos { get; set; } = true;
        /// <summary>
        /// Passed as the coefficient to MotorHidraulicoPuro.VazaoPelosPesos.
        /// </summary>
        public double CoeficientePesos { get; set; } = 0.3;
        /// <summary>Overrides de rugosidade e C por material (null = tabelas Ferreto).</summary>
        public ConfigDH Config { get; set; }

        private double WaterKinematicViscosity => TabelasFerreto.ViscosidadeCinematica(TemperaturaC);

        // Materiais em que Fair-Whipple-Hsiao não vale e o cálculo caiu em Darcy-Weisbach.
        private readonly HashSet<PipeMaterial> _MateriaisTrocadosParaDarcy = new HashSet<PipeMaterial>();

        // Vazão própria de cada nó interno e a vazão total gravada por cima dela em FlowRateLs. É
        // estática porque a janela cria um motor novo a cada cálculo sobre os mesmos nós; se
        // FlowRateLs não é mais a total gravada, o usuário a editou e ela vale como vazão própria.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NetworkNode, double[]> _VazaoPropriaOriginal =
            new System.Runtime.CompilerServices.ConditionalWeakTable<NetworkNode, double[]>();

        /// <summary>
        /// Only keeps references; the nodes passed in are changed later by Calculate, which
        /// rewrites their flow and accumulated fields.
        /// </summary>
        public HydraulicEngine(Document doc, NetworkNode rootNode, List<NetworkNode> allNodes)
        {
            _doc = doc;
            _rootNode = rootNode;
            _allNodes = allNodes;
        }

        // ============================================================
        // CALCULO PRINCIPAL
        // ============================================================
        public DimensionamentoResult Calculate(
            HydraulicMethod method,
            double initialPressureMca,
            PipeMaterial materialOverride = PipeMaterial.Unknown,
            double roughnessOverride = -1)
        {
            // Cleared on each run so the Darcy warnings reflect only this run; CompareAllMethods
            // depends on this between its calls.
            _MateriaisTrocadosParaDarcy.Clear();

            // Primeiro: acumular vazoes pela arvore
            _AccumulateFlowRates(_rootNode);

            // Flows must be accumulated before the walk, because every segment reads
            // node.FlowRateLs, which the accumulation rewrites for internal nodes.
            var result = new DimensionamentoResult
            {
                Method = method,
                InitialPressure = initialPressureMca
            };

            // BFS pela rede
            var queue = new Queue<NodePressurePair>();
            // The root's inlet is the given initial pressure; every other node's inlet is its
            // parent's outlet, carried in the queued pair.
            queue.Enqueue(new NodePressurePair(_rootNode, initialPressureMca));

            double maxVelocity = 0;
            // Starting at MaxValue makes the first segment the critical point until a lower
            // pressure appears.
            double minPressure = double.MaxValue;
            double totalLoss = 0;
            HydraulicSegment criticalSeg = null;

            while (queue.Count > 0)
            {
                var pair = queue.Dequeue();
                var node = pair.Node;
                double inletPressure = pair.Pressure;

                // Determinar material
                PipeMaterial mat = materialOverride;
                // Element detection runs only without a material override and for a node tied to a
                // real element; when it finds nothing, PVC_Soldavel is assumed.
                if (mat == PipeMaterial.Unknown && node.ElementId != null && node.ElementId != ElementId.InvalidElementId)
                {
                    var elem = _doc.GetElement(node.ElementId);
                    if (elem != null) mat = MaterialDetector.Detect(elem);
                }
                if (mat == PipeMaterial.Unknown) mat = PipeMaterial.PVC_Soldavel; // default

                // A positive roughness override applies to every node; otherwise roughness in mm
                // comes from ConfigDHManager for the node's material.
                double rough = roughnessOverride > 0 ? roughnessOverride : 0;
                // Rugosidade absoluta: override da config, depois tabela Ferreto, depois tabela interna
                if (rough <= 0) rough = ConfigDHManager.RugosidadeMm(Config, mat);

                double nominalDnMm = node.DiameterMm;
                double lengthM = node.LengthM;
                double flowLs = node.FlowRateLs;

                // A missing diameter is treated as DN 25 and a negative length as zero, so a bad
                // node still yields a segment instead of stopping the run.
                if (nominalDnMm <= 0) nominalDnMm = 25;
                if (lengthM < 0) lengthM = 0;

                // DIAMETRO INTERNO real da tabela Ferreto
                double Di_mm = TabelasFerreto.DiametroInternoMm(mat, nominalDnMm);
                // Internal diameter falls back from TabelasFerreto to NominalDiameterTable and
                // finally to the nominal value, so Di_mm is positive from here on.
                if (Di_mm <= 0) Di_mm = NominalDiameterTable.GetInternalDiameter(mat, nominalDnMm);
                if (Di_mm <= 0) Di_mm = nominalDnMm;

                // The hydraulics below work in SI units: metres and m³/s.
                double Di_m = Di_mm / 1000.0;
                double flowM3s = flowLs / 1000.0;
                double roughM = rough / 1000.0;

                // Velocidade
                double area = Math.PI * (Di_m / 2.0) * (Di_m / 2.0);
                // V = Q / (πD²/4); for example, 1 L/s in a 20 mm bore gives 0.001 / 3.1416e-4 ≈
                // 3.18 m/s.
                double velocity = (area > 0 && flowM3s > 0) ? flowM3s / area : 0;

                // Perda de carga distribuida no trecho (mca)
                double unitLoss = 0;
                // The per-metre gradient is multiplied by the length, so unitLoss holds the
                // segment's total distributed loss; it stays 0 with no flow or zero length.
                if (flowM3s > 0 && lengthM > 0)
                {
                    unitLoss = _CalculateHeadLossPerMeter(method, flowM3s, Di_m, roughM, velocity, mat) * lengthM;
                }

                // Perda localizada (equivalente) ou hidrômetro ou registro de pressão
                var avisos = new List<string>();
                double equivLength = 0;
                double localLoss = 0;

                // Only one kind of local loss applies per node, checked in this order: water
                // meter, pressure valve, then fitting by equivalent length. Each needs positive
                // flow.
                if (node.EhHidrometro && flowM3s > 0)
                {
                    // Hidrômetro escolhido pela vazão de pico em m3/h.
                    double qFlowM3h = flowLs * 3.6;
                    // The factor 3.6 converts L/s to m³/h, so 0.5 L/s becomes 1.8 m³/h, and the
                    // meter size is picked from that peak value.
                    var hidr = TabelasFerreto.EscolherHidrometro(qFlowM3h);
                    localLoss = MotorHidraulicoPuro.PerdaHidrometro(qFlowM3h, hidr.Q3);
                    avisos.Add($"Hidrometro: Q3 adotado {hidr.Q3:0.#} m3/h (vazao de pico {qFlowM3h:0.##} m3/h) — perda {localLoss:0.00} mca.");
                }
                else if (node.EhRegistroPressao && flowM3s > 0)
                {
                    // Perda no registro de pressão.
                    localLoss = MotorHidraulicoPuro.PerdaRegistroPressao(flowLs, Di_mm, 1);
                }
                else if (!string.IsNullOrEmpty(node.FittingType) && flowM3s > 0)
                {
                    // Tabela Ferreto primeiro (Leq em metros por material/diâmetro), tabela interna como fallback
                    equivLength = TabelasFerreto.LeqMetros(mat, nominalDnMm, node.FittingType);
                    // When the Ferreto table has no entry, FittingLossCoefficients is tried. A
                    // non-positive result leaves localLoss at 0 and adds a warning.
                    if (equivLength <= 0) equivLength = FittingLossCoefficients.GetEquivalentLength(node.FittingType, nominalDnMm);

                    if (equivLength <= 0)
                        avisos.Add("Conexao \"" + node.FittingType + "\" sem comprimento equivalente tabelado — perda localizada ignorada neste no.");

                    if (equivLength > 0)
                    {
                        // The fitting is treated as extra pipe: the segment's own gradient is
                        // applied over the equivalent length.
                        double lossPerMetro = _CalculateHeadLossPerMeter(method, flowM3s, Di_m, roughM, velocity, mat);
                        localLoss = lossPerMetro * equivLength;
                    }
                }

                // The sum feeds the pressure and TotalLoss, while the segment's HeadLoss keeps
                // only the distributed part.
                double segLoss = unitLoss + localLoss;

                // Limite de velocidade: max 3,0 m/s e nunca acima de 14·sqrt(D[m])
                double vLimit = 14.0 * Math.Sqrt(Di_m);
                // The tighter of 3.0 m/s and 14·√D governs. The two limits meet at D = (3/14)² ≈
                // 0.0459 m, so below about 46 mm internal diameter the root rule is stricter; 25
                // mm, for example, gives 14·√0.025 ≈ 2.21 m/s.
                bool velOk = velocity <= 3.0 + 1e-9 && velocity <= vLimit + 1e-9;
                if (!velOk) avisos.Add($"Velocidade {velocity:0.00} m/s acima do limite (3,0 m/s e 14*raizD = {vLimit:0.00} m/s).");

                // Pressao no segmento
                // Diferença de nível: o nó pai pode estar acima (ganha) ou abaixo (perde) deste nó.
                double deltaNivel = 0;
                // A node higher than its parent loses pressure and a lower one gains it; the root
                // has no parent, so only its losses apply.
                if (node.Parent != null)
                    deltaNivel = node.ElevationM - node.Parent.ElevationM;
                // Example: a 20 mca inlet, 1.5 mca of losses and a node 2 m above its parent give
                // 16.5 mca at the outlet.
                double outletPressure = inletPressure - segLoss - deltaNivel;

                // Segmento
                var segment = new HydraulicSegment
                {
                    Node = node,
                    FlowRate = flowLs,
                    Velocity = velocity,
                    HeadLoss = unitLoss,
                    Pressure = outletPressure,
                    Diameter = nominalDnMm,
                    InternalDiameter = Di_mm,
                    Length = lengthM,
                    Material = mat.ToString(),
                    Roughness = rough,
                    EquivalentLength = equivLength,
                    LocalLosses = localLoss,
                    TotalLoss = segLoss,
                    UnitHeadLoss = (lengthM > 0 && unitLoss > 0) ? unitLoss / lengthM : 0,
                    VelocityLimit = vLimit,
                    VelocityOk = velOk,
                    Avisos = avisos
                };
                result.Segments.Add(segment);

                totalLoss += segLoss;

                if (velocity > maxVelocity) maxVelocity = velocity;
                if (outletPressure < minPressure)
                {
                    minPressure = outletPressure;
                    criticalSeg = segment;
                }

                // Enfileirar filhos com pressao de saida
                foreach (var child in node.Children)
                {
                    // Children are queued with this node's outlet pressure as their inlet; there
                    // is no visited set, so the walk follows Children exactly as they are linked.
                    queue.Enqueue(new NodePressurePair(child, outletPressure));
                }
            }

            result.CriticalPoint = criticalSeg;
            result.TotalHeadLoss = totalLoss;
            // MaxValue is left only when no segment was produced, and is reported as 0.
            result.MinPressure = minPressure < double.MaxValue ? minPressure : 0;
            result.MaxVelocity = maxVelocity;

            // Aviso: materiais em que Fair-Whipple-Hsiao foi trocado por Darcy-Weisbach
            foreach (var mat in _MateriaisTrocadosParaDarcy)
                result.AvisosGerais.Add("Fair-Whipple-Hsiao nao vale para " + mat.ToString() + " — os trechos desse material foram calculados por Darcy-Weisbach (Colebrook-White).");

            return result;
        }

        // ============================================================
        // COMPARACAO ENTRE TODOS OS METODOS
        // ============================================================
        public List<MethodComparisonResult> CompareAllMethods(double initialPressureMca)
        {
            var results = new List<MethodComparisonResult>();
            // Every enum value is run in turn with the default material and roughness. Each
            // Calculate re-accumulates flows, and the side table keeps them from compounding
            // across the calls.
            foreach (HydraulicMethod m in System.Enum.GetValues(typeof(HydraulicMethod)))
            {
                var result = Calculate(m, initialPressureMca);
                results.Add(new MethodComparisonResult
                {
                    Method = m,
                    CriticalPointPressure = result.MinPressure,
                    TotalHeadLoss = result.TotalHeadLoss,
                    MaxVelocity = result.MaxVelocity
                });
            }
            return results;
        }

        // ============================================================
        // ACUMULACAO DE VAZAO (bottom-up)
        // ============================================================
        private void _AccumulateFlowRates(NetworkNode node)
        {
            if (node == null) return;

            // DFS para pos-ordem
            var stack = new Stack<NetworkNode>();
            // Post-order without recursion: the first loop pushes every node into visited after
            // its ancestors, so popping visited handles each child before its parent.
            var visited = new Stack<NetworkNode>();

            stack.Push(node);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                visited.Push(n);
                foreach (var c in n.Children) stack.Push(c);
            }

            while (visited.Count > 0)
            {
                var n = visited.Pop();
                // Leaves keep their own FlowRateLs and weight; only internal nodes are rewritten.
                if (n.IsLeaf)
                {
                    n.AccumulatedWeight = n.HydraulicWeight;
                    n.AccumulatedFlow = n.FlowRateLs;
                }
                else
                {
                    // Soma pesos e vazões dos filhos
                    double sumWeight = n.HydraulicWeight;
                    double vazaoPropria = n.FlowRateLs;
                    // This recovers the node's own flow. If FlowRateLs still equals the total
                    // written on the last run, the stored own flow is used. Example: own flow 0.2
                    // L/s and total written 1.1; the next run reads 1.1, finds a match and
                    // restarts from 0.2 instead of adding 1.1 again. A value edited in between no
                    // longer matches and is taken as the new own flow.
                    if (_VazaoPropriaOriginal.TryGetValue(n, out var guardada) && guardada[1] == n.FlowRateLs)
                        vazaoPropria = guardada[0];
                    double sumFlow = vazaoPropria;
                    foreach (var c in n.Children)
                    {
                        sumWeight += c.AccumulatedWeight;
                        sumFlow += c.AccumulatedFlow;
                    }
                    n.AccumulatedWeight = sumWeight;
                    n.AccumulatedFlow = sumFlow;

                    // Vazão pelo Método dos Pesos, nunca menor que a maior vazão de um filho.
                    if (UsarMetodoDosPesos && sumWeight > 0)
                    {
                        // The weights-method flow replaces the summed flow but never drops below
                        // the largest child FlowRateLs, which children already received earlier in
                        // this same pass.
                        double qDosPesos = MotorHidraulicoPuro.VazaoPelosPesos(sumWeight, CoeficientePesos);
                        double maxFilho = 0;
                        foreach (var c in n.Children) if (c.FlowRateLs > maxFilho) maxFilho = c.FlowRateLs;
                        n.FlowRateLs = Math.Max(qDosPesos, maxFilho);
                    }
                    else
                    {
                        // Vazao do no = soma das vazoes dos filhos (todos simultaneos)
                        n.FlowRateLs = sumFlow;
                    }
                    // Stores the own flow and the written flow so the next run can tell an
                    // untouched value from an edited one.
                    _VazaoPropriaOriginal.AddOrUpdate(n, new[] { vazaoPropria, n.FlowRateLs });
                }
            }
        }

        // ============================================================
        // CALCULO DE PERDA DE CARGA POR METODO
        // ============================================================
        private double _CalculateHeadLossPerMeter(HydraulicMethod method, double Q, double D, double roughnessM, double V, PipeMaterial material)
        {
            // Zero flow or diameter gives a zero gradient; the callers multiply the result by a
            // length in metres.
            if (Q <= 0 || D <= 0) return 0;

            switch (method)
            {
                case HydraulicMethod.HazenWilliams:
                    return _HazenWilliams(Q, D, material);

                case HydraulicMethod.FairWhippleHsiao:
                    // Fair-Whipple-Hsiao só é usado para PVC/CPVC. Nos demais materiais cai em Darcy (Colebrook),
                    // e o material é sinalizado no resultado para o usuário saber.
                    if (!_FwhValeParaMaterial(material)) { _MateriaisTrocadosParaDarcy.Add(material); return _DarcyWeisbach(V, D, roughnessM); }
                    return _FairWhippleHsiao(Q, D);

                case HydraulicMethod.DarcyWeisbach:
                    return _DarcyWeisbach(V, D, roughnessM);

                // Any other method value is computed as Hazen-Williams.
                default:
                    return _HazenWilliams(Q, D, material);
            }
        }

        private double _HazenWilliams(double Q, double D, PipeMaterial material)
        {
            // C de Hazen-Williams: override da config, depois Ferreto, depois tabela interna por enum.
            double C = ConfigDHManager.CoefC(Config, material);
            // C falls back to 130 when neither the configuration nor the tables give a positive
            // value.
            if (C <= 0) C = 130;
            // Converts m³/s to L/s and metres to millimetres for MotorHidraulicoPuro.
            return MotorHidraulicoPuro.JHazenWilliams(Q * 1000.0, D * 1000.0, C);
        }

        private double _FairWhippleHsiao(double Q_m3s, double Di_m)
        {
            // Fair-Whipple-Hsiao com Q em L/s e Di em mm
            return MotorHidraulicoPuro.JFairWhippleHsiao(Q_m3s * 1000.0, Di_m * 1000.0);
        }

        // Fair-Whipple-Hsiao vale para PVC e CPVC. Nos demais materiais, cai em Darcy.
        private static bool _FwhValeParaMaterial(PipeMaterial m)
        {
            // Only the three PVC members and CPVC qualify.
            return m == PipeMaterial.PVC_Soldavel || m == PipeMaterial.PVC_Normal
                || m == PipeMaterial.PVC_Reforcado || m == PipeMaterial.CPVC;
        }

        /// <summary>
        /// Uses the node velocity rather than Q, converts diameter and roughness from metres to
        /// millimetres, and passes the engine's water temperature.
        /// </summary>
        private double _DarcyWeisbach(double V, double D, double roughnessM)
        {
            // Darcy-Weisbach com D e rugosidade em mm, na temperatura da agua.
            return MotorHidraulicoPuro.JDarcyDeVelocidade(V, D * 1000.0, roughnessM * 1000.0, TemperaturaC);
        }

        private double _SolveColebrookWhite(double relativeRoughness, double reynolds)
        {
            if (reynolds <= 0) return 0.02;
            double eps = relativeRoughness;
            double fDenom = eps / 3.7 + 5.74 / Math.Pow(reynolds, 0.9);
            if (fDenom <= 0) fDenom = 1e-10;
            double logVal = Math.Log10(fDenom);
            double f = 0.25 / (logVal * logVal);
            if (f < 0.001) f = 0.001;
            if (f > 0.1) f = 0.1;
            double ln10 = Math.Log(10.0);
            for (int iter = 0; iter < 8; iter++)
            {
                double sqrtF = Math.Sqrt(f);
                double term1 = 1.0 / sqrtF;
                double logInner = eps / 3.7 + 2.51 / (reynolds * sqrtF);
                if (logInner <= 0) logInner = 1e-15;
                double logVal2 = Math.Log10(logInner);
                double residual = term1 + 2.0 * logVal2;
                double sqrtFd = f * sqrtF;
                double d1 = -1.255 / (reynolds * sqrtFd);
                double deriv = -0.5 / sqrtFd + (2.0 / ln10) * (1.0 / logInner) * d1;
                if (Math.Abs(deriv) < 1e-20) break;
                double fNew = f - residual / deriv;
                if (fNew < 0.001) fNew = 0.001;
                if (fNew > 0.1) fNew = 0.1;
                if (Math.Abs(fNew - f) < 1e-10) { f = fNew; break; }
                f = fNew;
            }
            return f;
        }

        // ============================================================
        // CONVERSOES
        // ============================================================
        public static double FeetToMeter(double feet) => feet * FeetToMeters;
        /// <summary>
        /// 0.3048 is the exact foot-to-metre factor; with FeetToMm, for example, 0.1 ft gives 30.48
        /// mm.
        /// </summary>
        public static double MeterToFeet(double meters) => meters / FeetToMeters;
        public static double FeetToMm(double feet) => feet * FeetToMeters * 1000.0;

        // ============================================================
        // METODOS PUBLICOS PARA USO EXTERNO
        // ============================================================
        public static double CalculateVelocity(double flowRateLs, double diameterMm)
        {
            // Same circular-area formula as Calculate, with the given diameter taken as is;
            // non-positive inputs return 0.
            if (diameterMm <= 0 || flowRateLs <= 0) return 0;
            double D = diameterMm / 1000.0;
            double Q = flowRateLs / 1000.0;
            double area = Math.PI * (D / 2.0) * (D / 2.0);
            return Q / area;
        }

        public static double CalculateReynolds(double velocityMs, double diameterMm)
        {
            if (diameterMm <= 0 || velocityMs <= 0) return 0;
            double D = diameterMm / 1000.0;
            // Viscosity is always taken at 20 °C here, whatever TemperaturaC an engine instance
            // uses.
            double nu = TabelasFerreto.ViscosidadeCinematica(20.0);
            return velocityMs * D / nu;
        }

        public static bool CheckVelocityLimit(double velocityMs, bool isHotWater = false)
        {
            // The limits are inclusive: 2.5 m/s for hot water and 3.0 m/s otherwise.
            double limit = isHotWater ? 2.5 : 3.0;
            return velocityMs <= limit;
        }

        public static bool CheckPressureLimits(double pressureMca)
        {
            // Accepts 0.5 to 40 mca, both ends inclusive.
            return pressureMca >= 0.5 && pressureMca <= 40.0;
        }

        public static double SuggestMinDiameter(double flowRateLs, double maxVelocityMs = 3.0)
        {
            if (flowRateLs <= 0) return 20;
            double Q = flowRateLs / 1000.0;
            // Smallest bore for the velocity limit, Dmin = √(4Q/πV). For example, 1 L/s at 3 m/s
            // gives √(4·0.001/(π·3)) ≈ 0.0206 m = 20.6 mm, so 25 is returned.
            double Dmin = Math.Sqrt(4.0 * Q / (Math.PI * maxVelocityMs)) * 1000.0;
            double[] standard = { 20, 25, 32, 40, 50, 60, 75, 85, 110 };
            foreach (var d in standard)
            {
                if (d >= Dmin) return d;
            }
            // Flows needing more than 110 mm still get 110, so the returned size can exceed the
            // velocity limit.
            return 110;
        }

        // ============================================================
        // STRUCT INTERNA
        // ============================================================
        private struct NodePressurePair
        {
            /// <summary>
            /// Pairs a queued node with its inlet pressure, which is its parent's outlet pressure.
            /// </summary>
            public NetworkNode Node;
            public double Pressure;
            public NodePressurePair(NetworkNode node, double pressure)
            {
                Node = node;
                Pressure = pressure;
            }
        }
    }
}
