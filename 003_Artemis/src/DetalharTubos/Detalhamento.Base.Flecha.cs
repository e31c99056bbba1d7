using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // A flecha de fluxo: os modelos cujos tipos tem sentido (→↑ / ←↓) servem de flecha; o tipo
    // lancado em cada tubo e o do sentido que a rede de fluxo resolveu.
    public partial class Detalhamento
    {
        private readonly List<ModeloResolvidoTubo> _modelosFlechaTubo = new List<ModeloResolvidoTubo>();
        private readonly Dictionary<SymClass, string> _grupoDoSymTubo = new Dictionary<SymClass, string>();
        // tubos curtos na tela (mais curtos que MIN_LEN_TELA_MM de papel) e o destino de cada um
        private readonly HashSet<long> _tubosCurtosTubo = new HashSet<long>();
        private int _curtosTubo, _curtosCoube, _curtosNaoCoube, _curtosSemMedida, _tuboCurtoAoLeque;

        // flecha ligada no cfg; os modelos de flecha sao os resolvidos cujos simbolos todos tem sentido
        private void ResolverFlechaTubo(Dictionary<string, FamilySymbol> cache)
        {
            _symsFlechaTubo.Clear();
            _modelosFlechaTubo.Clear();
            if (!LerBoolCfgTubo("tubo_flecha_fluxo", true)) { _estadoFlechaTubo = "desligada"; return; }
            foreach (var grupo in new[] { _modelosComIncTubo, _modelosSemIncTubo })
            {
                if (grupo == null) continue;
                foreach (ModeloResolvidoTubo m in grupo)
                {
                    if (m?.Syms == null || m.Syms.Count == 0 || m.Syms.Any(s => s.Sentido == 0)) continue;
                    if (_modelosFlechaTubo.Contains(m)) continue;
                    _modelosFlechaTubo.Add(m);
                    foreach (SymClass s in m.Syms)
                        if (!_symsFlechaTubo.Contains(s)) _symsFlechaTubo.Add(s);
                }
            }
            _estadoFlechaTubo = _modelosFlechaTubo.Count > 0 ? ESTADO_FLECHA_LIGADA : "sem modelo de flecha";
        }

        private bool SoAFlechaServeNaVistaTubo() { return _symsFlechaTubo.Count > 0; }

        // o tipo cuja seta segue o sentido do fluxo (e, havendo, do lado da altura); sem nenhum
        // classificado, vale a ordem da lista: o primeiro para +1, o segundo para -1
        private static SymClass EscolherTipoFlechaTubo(List<SymClass> flechas, int sentidoAlvo, int signo, out bool peloIndice)
        {
            peloIndice = false;
            if (flechas == null || flechas.Count == 0) return null;
            SymClass s = flechas.FirstOrDefault(x => x != null && x.Sentido == sentidoAlvo && x.Pos == signo)
                         ?? flechas.FirstOrDefault(x => x != null && x.Sentido == sentidoAlvo);
            if (s != null || flechas.Any(x => x != null && x.Sentido != 0)) return s;
            peloIndice = true;
            int i = sentidoAlvo >= 0 ? 0 : 1;
            return i < flechas.Count ? flechas[i] : null;
        }

        // a flecha de um tubo pelos modelos de flecha, na ordem da lista; causa do ultimo que falhou
        private Plano PlanejarFlechaPelosModelosTubo(Element pipe, GeoFlechaTubo g, out string causa, out bool peloIndice, out string nomeModelo)
        {
            causa = "sem modelo"; peloIndice = false; nomeModelo = null;
            foreach (ModeloResolvidoTubo m in _modelosFlechaTubo)
            {
                if (!CasaFlechaTubo(pipe, g, m)) continue;
                Plano p = PlanejarFlechaTuboNucleo(pipe, g, m.Syms, m.Posicao, out causa, out peloIndice);
                if (p == null) continue;
                nomeModelo = m.Nome;
                MarcarOffsetNoPlanoTubo(p, m.Syms.FirstOrDefault(s => s.Sym != null && p.Sym != null && s.Sym.Id == p.Sym.Id));
                p.ForcarLeader = false;
                return p;
            }
            return null;
        }

        // os tubos da fila que ficaram so com a flecha (o texto nao coube ou nao ha texto na lista)
        private void ColherCandidatosFlechaTubo(List<ItemFilaTubo> fila)
        {
            _candidatosFlechaTubo.Clear();
            foreach (ItemFilaTubo it in fila)
                if (it?.Pipe != null && it.Flecha != null)
                    _candidatosFlechaTubo.Add(new CandidatoFlechaTubo { Pipe = it.Pipe, Geo = it.Flecha });
        }

        // tubo sem variante de texto: fica marcado para levar so a flecha
        private void MarcarFlechaSemTextoDaListaTubo(string semVariante, bool comInc, int sentido, double uMid, double vMid, XYZ mid,
            double duPipe, double dvPipe, double duPerp, double dvPerp, double lenUv, double raioTubo, double margem, HashSet<long> ignorar)
        {
            _textoNaoCoubeTubo = true;
            _geoFlechaTubo = new GeoFlechaTubo
            {
                UMid = uMid, VMid = vMid, Mid = mid, DuPipe = duPipe, DvPipe = dvPipe, DuPerp = duPerp, DvPerp = dvPerp,
                LenUv = lenUv, RaioTubo = raioTubo, Margem = margem, SentidoAlvo = sentido, Ignorar = ignorar,
                FatorCabe = _fatorCabeTubo, SemTextoDaLista = true
            };
        }

        private void ContarFlechaNoCurtoTubo(Element pipe)
        {
            if (pipe != null && _tubosCurtosTubo.Contains(IdTuboF(pipe))) _tuboCurtoAoLeque++;
        }

        private static double OffsetDoSentidoTubo(ModeloResolvidoTubo m, int sentido)
        {
            return m == null ? 0d : (sentido < 0 ? m.OffsetNegativoMm : m.OffsetPositivoMm);
        }

        private void RegistrarGrupoDoSymTubo(SymClass sy, string fonte)
        {
            if (sy != null) _grupoDoSymTubo[sy] = fonte;
        }

        private void CopiarGrupoDoPlanoTubo(Plano start, Plano plano)
        {
            if (start != null && plano != null && _grupoDoPlanoTubo.TryGetValue(start, out string g)) _grupoDoPlanoTubo[plano] = g;
        }

        // marca o tubo curto na tela; so sai do lancamento com a chave tubo_filtrar_curto_na_tela
        private bool FiltrarTuboCurtoNaTela(Element pipe, double lenUv, double du, double dv)
        {
            _tuboCorrenteCurto = FtParaMmPapel(lenUv) < MIN_LEN_TELA_MM;
            if (!_tuboCorrenteCurto) return false;
            _curtosTubo++;
            _tubosCurtosTubo.Add(IdTuboF(pipe));
            return LerBoolCfgTubo("tubo_filtrar_curto_na_tela", false);
        }

        private void ContarDestinoCurtoTubo(bool algumaCoube, bool semMedida)
        {
            if (!_tuboCorrenteCurto) return;
            if (semMedida) _curtosSemMedida++;
            else if (algumaCoube) _curtosCoube++;
            else _curtosNaoCoube++;
            _tuboCorrenteCurto = false;
        }

        private string ResumoCurtoFlechaTubo()
        {
            return "  [TUBO-CURTO] " + _curtosTubo + " tubo(s) curto(s) na tela (< " + MIN_LEN_TELA_MM + " mm): texto coube em "
                   + _curtosCoube + ", nao coube em " + _curtosNaoCoube + ", sem medida " + _curtosSemMedida
                   + " | " + _tuboCurtoAoLeque + " levaram a flecha";
        }
    }
}
