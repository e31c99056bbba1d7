using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Classifica fittings e acessórios do Revit em tipos de conexão (joelho, tê, registro, etc).
    /// </summary>
    public static class ClassificadorDeConexoes
    {
        /// <summary>
        /// Classifica os nós de conexão e de acessório da lista.
        /// Leitura: PartType + ângulo entre conectores + posição relativa no fluxo.
        /// </summary>
        public static void Classificar(Document doc, List<NetworkNode> nos)
        {
            if (doc == null || nos == null) return;
            foreach (var no in nos)
            {
                try
                {
                    // Category is matched as an exact string, so only "Fitting" and "Accessory"
                    // nodes are changed. Other nodes keep their current FittingType.
                    if (no.Category == "Fitting")
                        _ClassificarFitting(doc, no);
                    else if (no.Category == "Accessory")
                        _ClassificarAcessorio(doc, no);
                }
                catch { }
            }
        }

        private static void _ClassificarFitting(Document doc, NetworkNode no)
        {
            var fi = doc.GetElement(no.ElementId) as FamilyInstance;
            if (fi == null) return;

            var part = _GetPartType(fi);
            var conns = _Conectores(fi);

            switch (part)
            {
                case PartType.Elbow:
                    // The angle is between the connector directions, not the pipe deflection. A
                    // 90° elbow has connectors about 90° apart, while a 45° elbow's connectors are
                    // about 135° apart, hence the 120° threshold.
                    no.FittingType = _AnguloEntreDoisConectores(conns) >= 120 ? "Joelho 45" : "Joelho 90°";
                    break;

                case PartType.Tee:
                    // Precisa saber se o fluxo passa pela derivação (lateral) ou pelo principal (direto).
                    no.FittingType = _FluxoUsaDerivacao(no, conns) ? "Tê passagem lateral" : "Tê passagem direta";
                    break;

                case PartType.Cross:
                    no.FittingType = "Tê saída bilateral";
                    break;

                case PartType.Transition:
                // Numeric PartType values are matched as they stand alongside the named members.
                case (PartType)28:
                    no.FittingType = "Redução";
                    break;

                case PartType.Cap:
                case PartType.Union:
                case (PartType)32:
                    // Não afetam dimensionamento.
                    no.FittingType = "";
                    break;

                default:
                    // PartType não conhecido: classifica pela geometria (3+ conectores em T = Tê)
                    if (conns.Count >= 3)
                        no.FittingType = _FluxoUsaDerivacao(no, conns) ? "Tê passagem lateral" : "Tê passagem direta";
                    else if (conns.Count == 2)
                        no.FittingType = _AnguloEntreDoisConectores(conns) < 150 ? "Joelho 90°" : "";
                    break;
            }
        }

        private static PartType _GetPartType(FamilyInstance fi)
        {
            try
            {
                var fam = fi.Symbol?.Family;
                var param = fam?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                // The family parameter's integer is cast directly to PartType. If it is unreadable
                // or throws, the result is Undefined, which lands in the geometric default branch.
                if (param != null) return (PartType)param.AsInteger();
            }
            catch { }
            return PartType.Undefined;
        }

        private static List<Connector> _Conectores(FamilyInstance fi)
        {
            var lista = new List<Connector>();
            try
            {
                var cm = fi.MEPModel?.ConnectorManager;
                if (cm != null)
                    foreach (Connector c in cm.Connectors) lista.Add(c);
            }
            catch { }
            return lista;
        }

        private static double _AnguloEntreDoisConectores(List<Connector> conns)
        {
            // If there are fewer than two connectors, or the read fails, 90 is returned, which
            // classifies an elbow as "Joelho 90°".
            if (conns.Count < 2) return 90;
            try
            {
                var v1 = conns[0].CoordinateSystem.BasisZ;
                var v2 = conns[1].CoordinateSystem.BasisZ;
                // The value is clamped to [-1, 1] so that rounding error cannot push Acos out of
                // its domain and give NaN.
                double cos = Math.Max(-1, Math.Min(1, v1.DotProduct(v2)));
                return Math.Acos(cos) * 180.0 / Math.PI;
            }
            catch { return 90; }
        }

        /// <summary>
        /// Em um Tee (3 conectores), identifica se o fluxo passa pela derivação lateral
        /// ou segue direto. Heurística: o conector cujo BasisZ está menos alinhado
        /// com os demais é tomado como tronco, e sua origem é comparada com a posição dos vizinhos.
        /// </summary>
        private static bool _FluxoUsaDerivacao(NetworkNode no, List<Connector> conns)
        {
            if (conns.Count < 3) return true; // fallback Tê-Lateral

            // Encontra o conector que menos se alinha com os outros
            Connector tronco = null;
            // This holds the lowest alignment sum found, despite its name. The connector that is
            // least parallel to the others is chosen.
            double maxAlinhamento = double.MaxValue;
            for (int i = 0; i < conns.Count; i++)
            {
                double soma = 0;
                for (int j = 0; j < conns.Count; j++)
                {
                    if (i == j) continue;
                    // A connector whose direction cannot be read adds nothing to the sum, which
                    // makes it look less aligned and so more likely to be chosen.
                    try { soma += Math.Abs(conns[i].CoordinateSystem.BasisZ.DotProduct(conns[j].CoordinateSystem.BasisZ)); }
                    catch { }
                }
                if (soma < maxAlinhamento) { maxAlinhamento = soma; tronco = conns[i]; }
            }
            if (tronco == null) return true;

            // Pega vizinhos do no.Parent e no.Children (fluxo entra por Parent, sai por Children)
            var vizinhos = new List<NetworkNode>();
            if (no.Parent != null) vizinhos.Add(no.Parent);
            vizinhos.AddRange(no.Children);
            // With no parent and no children there is nothing to compare against, so lateral is
            // the default.
            if (vizinhos.Count == 0) return true;

            // Um vizinho está do lado da derivação quando a origem do tronco fica mais perto dele
            // do que a posição do nó. Se o Parent está nesse lado, ou nenhum filho segue pelo
            // principal, o fluxo vira pela derivação ("passagem lateral").
            XYZ posTronco;
            try { posTronco = tronco.Origin; } catch { return true; }

            foreach (var v in vizinhos)
            {
                if (v.Position == null) continue;
                double distTronco = posTronco.DistanceTo(v.Position);
                // If the node has no position, every trunk distance is smaller, so the result is
                // always lateral.
                double distBranch = no.Position != null ? no.Position.DistanceTo(v.Position) : double.MaxValue;
                bool ladoDerivacao = distTronco < distBranch;
                if (v == no.Parent) { if (ladoDerivacao) return true; } // entra pela derivação → lateral
                else if (!ladoDerivacao) return false; // filho segue pelo principal → passagem direta
            }
            return true; // nenhum filho segue pelo principal → lateral
        }

        private static void _ClassificarAcessorio(Document doc, NetworkNode no)
        {
            var elem = doc.GetElement(no.ElementId);
            if (elem == null) return;

            string txt = _TextoDoElemento(elem);

            // The text is already lowercase and unaccented, so only unaccented lowercase keywords
            // can match.
            if (txt.Contains("hidrometro"))
            {
                // Water meters and pressure valves are flagged instead of typed. Their losses come
                // from dedicated formulas, not fitting coefficients.
                no.EhHidrometro = true;
                no.FittingType = "";
                return;
            }

            // This runs before the generic "registro" checks, so a pressure valve is never
            // classified as a gate or globe valve.
            if (txt.Contains("pressao") && (txt.Contains("registro") || txt.Contains("valvula") || txt.Contains("redutor")))
            {
                no.EhRegistroPressao = true;
                no.FittingType = "";
                return;
            }

            if (txt.Contains("gaveta") || txt.Contains("esfera"))
                no.FittingType = "Registro de gaveta aberto";
            else if (txt.Contains("globo"))
                no.FittingType = "Registro de globo aberto";
            else if (txt.Contains("angulo"))
                no.FittingType = "Registro de ângulo aberto";
            else if (txt.Contains("retencao"))
                no.FittingType = txt.Contains("pesad") ? "Válvula de retenção tipo pesado" : "Válvula de retenção tipo leve";
            else if (txt.Contains("crivo") || (txt.Contains("valvula") && txt.Contains(" pe")))
                no.FittingType = "Válvula de pé e crivo";
            else if (string.IsNullOrEmpty(no.FittingType))
                no.FittingType = no.ElementName ?? "";
        }

        /// <summary>
        /// Junta nome da instância, nome do tipo, nome da família e descrição em um texto
        /// minúsculo e sem acentos, usado para reconhecer o acessório.
        /// </summary>
        private static string _TextoDoElemento(Element elem)
        {
            var sb = new StringBuilder();
            // Each source is read inside its own try, so one failing parameter still lets the rest
            // be appended.
            try { sb.Append(elem.Name).Append(' '); }
            catch { }
            try
            {
                var tipo = elem.Document.GetElement(elem.GetTypeId()) as ElementType;
                if (tipo != null)
                {
                    sb.Append(tipo.Name).Append(' ');
                    sb.Append(tipo.FamilyName).Append(' ');
                    var descTipo = tipo.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                    if (descTipo != null) sb.Append(descTipo.AsString()).Append(' ');
                }
            }
            catch { }
            try
            {
                var desc = elem.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                if (desc != null) sb.Append(desc.AsString()).Append(' ');
            }
            catch { }
            // Accents are removed before lowercasing. Uppercase letters not in the map keep their
            // accent when lowercased and will not match the keywords.
            return _SemAcento(sb.ToString()).ToLowerInvariant();
        }

        private static string _SemAcento(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The map is built again on every call.
            var mapa = new Dictionary<char, char>
            {
                { 'á', 'a' }, { 'à', 'a' }, { 'ã', 'a' }, { 'â', 'a' }, { 'ä', 'a' },
                { 'é', 'e' }, { 'ê', 'e' }, { 'è', 'e' }, { 'ë', 'e' },
                { 'í', 'i' }, { 'î', 'i' }, { 'ì', 'i' },
                { 'ó', 'o' }, { 'õ', 'o' }, { 'ô', 'o' }, { 'ò', 'o' }, { 'ö', 'o' },
                { 'ú', 'u' }, { 'û', 'u' }, { 'ù', 'u' }, { 'ü', 'u' },
                { 'ç', 'c' },
                { 'Á', 'A' }, { 'À', 'A' }, { 'Ã', 'A' }, { 'Â', 'A' },
                { 'É', 'E' }, { 'Ê', 'E' },
                { 'Í', 'I' },
                { 'Ó', 'O' }, { 'Õ', 'O' }, { 'Ô', 'O' },
                { 'Ú', 'U' },
                { 'Ç', 'C' }
            };
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                sb.Append(mapa.TryGetValue(ch, out char sub) ? sub : ch);
            return sb.ToString();
        }
    }
}
