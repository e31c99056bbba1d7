using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // A medida das tags: um par (simbolo, tipo de tubo) e medido numa tag de prova lancada num
    // tubo representante do tipo; o par fecha quando mede ou quando os candidatos acabam.
    public partial class Detalhamento
    {
        private List<Element> _tubosDaMedidaTubo = new List<Element>();
        private readonly Dictionary<string, int> _tentativasDaMedidaTubo = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string> _falhasDaMedidaTubo = new List<string>();
        private int _tiposParaTagearTubo, _tiposRepresentadosTubo;

        // ate tres tubos de prova por par
        private const int TENTATIVAS_MEDIDA_TUBO = 3;

        private (double w, double h, double rotMm, double pitchFt)? MedidaDaTagTubo(SymClass sc, Element pipe)
        {
            if (sc?.Sym == null) return null;
            return ObterDimensoesMedidas(sc.Sym, pipe);
        }

        private static long TipoDaMedidaDoParTubo(long idSym, Element pipe)
        {
            return ElementIdCompat.ValorId(pipe.GetTypeId());
        }

        private bool ParSeMedeTubo(long idSym, long idTipo) { return true; }

        private bool SimboloDependeDaInclinacaoTubo(long idSym)
        {
            return _simbolosDependentesTubo != null && _simbolosDependentesTubo.Contains(idSym);
        }

        // um simbolo depende da inclinacao quando esta so num dos dois grupos de modelos
        private void PrepararSimbolosDependentesTubo(List<FamilySymbol> simbolos)
        {
            var com = new HashSet<long>(SimbolosDoGrupoTubo(_modelosComIncTubo));
            var sem = new HashSet<long>(SimbolosDoGrupoTubo(_modelosSemIncTubo));
            _simbolosDependentesTubo = new HashSet<long>();
            _simbolosIguaisTubo = 0;
            foreach (FamilySymbol s in simbolos)
            {
                long id = IdSymF(s);
                if (com.Contains(id) && sem.Contains(id)) _simbolosIguaisTubo++;
                else if (com.Contains(id) || sem.Contains(id)) _simbolosDependentesTubo.Add(id);
            }
        }

        private static IEnumerable<long> SimbolosDoGrupoTubo(List<ModeloResolvidoTubo> grupo)
        {
            if (grupo == null) yield break;
            foreach (ModeloResolvidoTubo m in grupo)
                if (m?.Syms != null)
                    foreach (SymClass s in m.Syms)
                        if (s?.Sym != null) yield return IdSymF(s.Sym);
        }

        // por tipo de tubo, o tubo mais comprido da vista (mais espaco para a tag de prova)
        private Dictionary<long, Element> RepresentantesDaMedidaTubo(List<Element> tubos)
        {
            _tubosDaMedidaTubo = tubos ?? new List<Element>();
            var reps = new Dictionary<long, Element>();
            foreach (Element t in _tubosDaMedidaTubo.OrderByDescending(ComprimentoTubo))
            {
                long tipo = ElementIdCompat.ValorId(t.GetTypeId());
                if (!reps.ContainsKey(tipo)) reps[tipo] = t;
            }
            return reps;
        }

        private static double ComprimentoTubo(Element t)
        {
            return (t.Location as LocationCurve)?.Curve?.Length ?? 0d;
        }

        // o representante primeiro, depois os outros tubos do mesmo tipo, do mais comprido ao mais curto
        private List<Element> CandidatosDaMedidaTubo(long idSym, long idTipo, Element representante)
        {
            var r = new List<Element> { representante };
            r.AddRange(_tubosDaMedidaTubo
                .Where(t => t.Id != representante.Id && ElementIdCompat.ValorId(t.GetTypeId()) == idTipo)
                .OrderByDescending(ComprimentoTubo)
                .Take(TENTATIVAS_MEDIDA_TUBO - 1));
            return r;
        }

        private bool ParMedidoTubo(long idSym, long idTipo)
        {
            return _cacheDimMedido.TryGetValue(idSym, out var porTipo) && porTipo.ContainsKey(idTipo);
        }

        // true fecha o par: mediu, ou ja foram as tentativas todas
        private bool AnotarTentativaDaMedidaTubo(long idSym, long idTipo, long idTubo, string motivo)
        {
            if (motivo == null && ParMedidoTubo(idSym, idTipo)) return true;
            string chave = ChaveMedidaTubo(idSym, idTipo);
            _tentativasDaMedidaTubo.TryGetValue(chave, out int n);
            _tentativasDaMedidaTubo[chave] = ++n;
            _falhasDaMedidaTubo.Add(chave + " tubo " + idTubo.ToString(CultureInfo.InvariantCulture) + ": " + (motivo ?? "sem caixa"));
            return n >= TENTATIVAS_MEDIDA_TUBO;
        }

        // o par fecha com o modo da medida (o que a desgiragem marcou, ou SEM MEDIDA)
        private void FecharParDaMedidaTubo(long idSym, long idTipo)
        {
            if (_modoMedidaTubo == null) ZerarMedidaDeitadaTubo();
            string chave = ChaveMedidaTubo(idSym, idTipo);
            if (!ParMedidoTubo(idSym, idTipo)) _modoMedidaTubo[chave] = "SEM MEDIDA";
            else if (!_modoMedidaTubo.ContainsKey(chave)) _modoMedidaTubo[chave] = "deitada";
        }

        private void ZerarMedidaDeitadaTubo()
        {
            _modoMedidaTubo = new Dictionary<string, string>(StringComparer.Ordinal);
            _medDeitadas = _medEmPe = _medEmprestadas = _medGiradas = 0;
        }

        // a tag de prova sai horizontal; num tubo em pe na tela a caixa lida e a deitada girada:
        // largura e altura trocam e o deslocamento da cabeca gira junto
        private void DesgirarMedidaDoEt05Tubo(IndependentTag tag, Element tubo, long idSym, long idTipo,
            ref double largura, ref double altura, ref double dx, ref double dy)
        {
            if (_modoMedidaTubo == null) ZerarMedidaDeitadaTubo();
            string chave = ChaveMedidaTubo(idSym, idTipo);
            if (!(tubo?.Location is LocationCurve lc)) { _modoMedidaTubo[chave] = MODO_PONTO_TUBO + "onto"; return; }
            UvDePt(lc.Curve.GetEndPoint(0), out double u0, out double v0);
            UvDePt(lc.Curve.GetEndPoint(1), out double u1, out double v1);
            if (Math.Abs(v1 - v0) > Math.Abs(u1 - u0) && altura > largura)
            {
                double t = largura; largura = altura; altura = t;
                t = dx; dx = dy; dy = -t;
                _medEmPe++; _medGiradas++;
                _modoMedidaTubo[chave] = "em pe (desgirada)";
                return;
            }
            _medDeitadas++;
            _modoMedidaTubo[chave] = "deitada";
        }

        // o par sem medida pega a de outro tipo do mesmo simbolo
        private void EmprestarMedidaDeitadaTubo()
        {
            foreach (var porSimbolo in _cacheDimMedido)
            {
                if (porSimbolo.Value.Count == 0) continue;
                var doadora = porSimbolo.Value.First().Value;
                foreach (long tipo in _tubosDaMedidaTubo.Select(t => ElementIdCompat.ValorId(t.GetTypeId())).Distinct().ToList())
                {
                    if (porSimbolo.Value.ContainsKey(tipo)) continue;
                    porSimbolo.Value[tipo] = doadora;
                    if (_modoMedidaTubo != null) _modoMedidaTubo[ChaveMedidaTubo(porSimbolo.Key, tipo)] = "emprestada";
                    _medEmprestadas++;
                }
            }
        }

        // so a medida deitada ou em pe serve a outra vista
        private static bool ModoDaMedidaDoaTubo(string modo)
        {
            return modo != null && (modo.StartsWith("deitada", StringComparison.Ordinal) || modo.StartsWith("em pe", StringComparison.Ordinal));
        }

        private void RegistrarRepresentantesDaMedidaTubo(List<Element> paraTagear)
        {
            _tiposParaTagearTubo = paraTagear == null ? 0 : paraTagear.Select(t => ElementIdCompat.ValorId(t.GetTypeId())).Distinct().Count();
        }

        private void ContarRepresentantesDaMedidaTubo()
        {
            _tiposRepresentadosTubo = _tubosDaMedidaTubo.Select(t => ElementIdCompat.ValorId(t.GetTypeId())).Distinct().Count();
        }

        private string LinhaFalhasDaMedidaTubo()
        {
            if (_falhasDaMedidaTubo.Count == 0) return "  [TUBO-MEDIDA] nenhuma tentativa falhou";
            return "  [TUBO-MEDIDA] " + _falhasDaMedidaTubo.Count + " tentativa(s) falha(s) (" + _tiposRepresentadosTubo + " tipo(s) medidos de "
                   + _tiposParaTagearTubo + "): " + string.Join(" ; ", _falhasDaMedidaTubo.Take(12)) + (_falhasDaMedidaTubo.Count > 12 ? " ; ..." : "");
        }
    }
}
