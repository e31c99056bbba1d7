using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Detalhamento
{
    /// <summary>
    /// Seção "Detalhamento" da janela de Configurações: o que cada tipo de vista detalha
    /// (chaves det_&lt;aba&gt;_&lt;item&gt; e, no tubo, uma por sessão do Tag de Tubos) e a
    /// disposição em blocos (BlocosCfg).
    /// </summary>
    public class DetalhamentoPage : IParteRestauravel
    {
        private static readonly string[][] ABAS =
        {
            new[] { "pb", "Planta baixa" }, new[] { "pbl", "Planta baixa local" }, new[] { "corte", "Corte" },
            new[] { "3d", "3D" }, new[] { "elev", "Elevação" },
        };
        private static readonly string[][] ITENS =
        {
            new[] { "tubos", "Tubos" }, new[] { "colunas", "Colunas" }, new[] { "pecas", "Peças" },
            new[] { "conexoes", "Conexões" }, new[] { "acessorios", "Acessórios" }, new[] { "cotas", "Cotas" },
            new[] { "fluxo", "Sentido de fluxo" }, new[] { "comprimento", "Comprimento" },
            new[] { "anotcorte", "Símbolo de corte" }, new[] { "anottipovista", "Tipo de vista" },
            new[] { "anotviewer", "Viewer" }, new[] { "anotelevacao", "Elevação" }, new[] { "organizar", "Organizar" },
        };

        private readonly Document _doc;
        private readonly Dictionary<string, bool> _det = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private bool[] _blocos;
        private string _blocosVistas, _blocosFamilias;
        private ScrollViewer _raiz;

        public bool CargaDoCfgFalhou { get; private set; }
        /// <summary>Sessões do Tag de Tubos que a página de Famílias mostra agora (null: as do disco).</summary>
        public Func<List<SessaoTagTubo>> ProvedorSessoesTubo { get; set; }
        public Action AoAbrirTagTubo { get; set; }

        public DetalhamentoPage(Document doc)
        {
            _doc = doc;
            _Carregar();
        }

        private List<string> _GruposTubo()
        {
            var grupos = new List<string> { "cominc", "seminc" };
            List<SessaoTagTubo> sessoes = null;
            try { sessoes = ProvedorSessoesTubo != null ? ProvedorSessoesTubo() : null; } catch { }
            if (sessoes == null) { try { sessoes = SessoesTagTubo.Carregar(); } catch { } }
            foreach (SessaoTagTubo s in sessoes ?? new List<SessaoTagTubo>())
            {
                if (s != null && !string.IsNullOrEmpty(s.Id) && !grupos.Contains(s.Id)) grupos.Add(s.Id);
            }
            return grupos;
        }

        private void _Carregar()
        {
            _det.Clear();
            try
            {
                ArtemisConfig.Recarregar();
                foreach (string[] aba in ABAS)
                {
                    foreach (string[] item in ITENS)
                    {
                        string chave = "det_" + aba[0] + "_" + item[0];
                        bool padrao = PadraoFabrica.ValorBool(chave, aba[0] != "pbl" && !(aba[0] == "3d" && item[0] == "tubos"));
                        string v = (ArtemisConfig.GetRaw(chave, "") ?? "").Trim();
                        _det[chave] = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                            : v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : padrao;
                    }
                    foreach (string g in _GruposTubo())
                    {
                        string chave = ArtemisConfig.ChaveDetTuboSubitem(aba[0], g);
                        if (chave != null) _det[chave] = ArtemisConfig.DetTuboSubitemGravado(aba[0], g);
                    }
                }
                _blocosVistas = ArtemisConfig.GetRaw(BlocosCfg.CHAVE_VISTAS, null);
                _blocosFamilias = ArtemisConfig.GetRaw(BlocosCfg.CHAVE_FAMILIAS, null);
                _blocos = BlocosCfg.EstadoDe(ArtemisConfig.GetRaw(BlocosCfg.CHAVE_MODO, null), _blocosVistas, _blocosFamilias);
                CargaDoCfgFalhou = false;
            }
            catch
            {
                // Sem o cfg a tela mostra a fábrica.
                CargaDoCfgFalhou = true;
                _blocos = BlocosCfg.EstadoDeFabrica();
            }
        }

        public UIElement GetContent()
        {
            if (_raiz != null) return _raiz;
            var pilha = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
            pilha.Children.Add(new TextBlock { Text = "Detalhamento", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            foreach (string[] aba in ABAS)
            {
                pilha.Children.Add(new TextBlock { Text = aba[1], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
                var itens = new WrapPanel();
                foreach (string[] item in ITENS) itens.Children.Add(_Caixa("det_" + aba[0] + "_" + item[0], item[1]));
                pilha.Children.Add(itens);
                var tubos = new WrapPanel { Margin = new Thickness(16, 2, 0, 0) };
                foreach (string g in _GruposTubo())
                {
                    string chave = ArtemisConfig.ChaveDetTuboSubitem(aba[0], g);
                    if (chave != null && _det.ContainsKey(chave)) tubos.Children.Add(_Caixa(chave, SubAreasCfg.De(g) != null ? SubAreasCfg.De(g).Nome : g));
                }
                pilha.Children.Add(tubos);
            }
            if (AoAbrirTagTubo != null)
            {
                var b = new Button { Content = "Editar as sessões no Tag de Tubos", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
                b.Click += (s, e) => { if (AoAbrirTagTubo != null) AoAbrirTagTubo(); };
                pilha.Children.Add(b);
            }
            pilha.Children.Add(new TextBlock { Text = "Disposição em blocos", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
            var blocos = new WrapPanel();
            for (int i = 0; i < BlocosCfg.VISTAS.Length; i++)
            {
                int k = i;
                var c = new CheckBox { Content = BlocosCfg.VISTAS[i], IsChecked = _blocos[i], Margin = new Thickness(0, 2, 16, 2) };
                c.Click += (s, e) => _blocos[k] = c.IsChecked == true;
                blocos.Children.Add(c);
            }
            pilha.Children.Add(blocos);
            _raiz = new ScrollViewer { Content = pilha, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            RolagemModerna.Aplicar(_raiz);
            return _raiz;
        }

        private CheckBox _Caixa(string chave, string rotulo)
        {
            var c = new CheckBox { Content = rotulo, IsChecked = _det[chave], Margin = new Thickness(0, 2, 16, 2) };
            c.Click += (s, e) => _det[chave] = c.IsChecked == true;
            return c;
        }

        /// <summary>As chaves desta seção com os valores da tela.</summary>
        public Dictionary<string, string> ColetarValores()
        {
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, bool> kv in _det) valores[kv.Key] = kv.Value ? "1" : "0";
            BlocosCfg.Coletar(valores, _blocos, _blocosVistas);
            return valores;
        }

        /// <summary>Grava no preferencias.cfg só as chaves desta seção; as demais linhas ficam.</summary>
        public void Salvar()
        {
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, bool> kv in _det) valores[kv.Key] = kv.Value ? "1" : "0";
            foreach (KeyValuePair<string, string> kv in BlocosCfg.ValoresParaGravar(_blocos, _blocosVistas, _blocosFamilias)) valores[kv.Key] = kv.Value;
            string cfg = ArtemisConfig.CaminhoArquivo;
            CfgTexto.GravarLinhas(cfg, BlocosCfg.AplicarChaves(CfgTexto.LerLinhas(cfg), valores, "# Detalhamento"));
        }

        public void AposRestaurarTudo()
        {
            _Carregar();
            _raiz = null;
        }

        public string NomeParteRestaurar { get { return "Detalhamento"; } }
        public bool PodeRestaurarParte { get { return true; } }
        public string TextoRestaurarParte { get { return "Restaurar o Detalhamento"; } }

        public void RestaurarParte()
        {
            var chaves = new HashSet<string>(_det.Keys, StringComparer.OrdinalIgnoreCase) { BlocosCfg.CHAVE_MODO, BlocosCfg.CHAVE_VISTAS };
            RestaurarPadroesCfg.Aplicar(RestaurarPadroesCfg.CaminhoCfg, EscolhaRestaurar.SoEstaSecao, chaves, null);
            _Carregar();
            _raiz = null;
        }
    }

    /// <summary>Prévias que a seção de Detalhamento guarda para a janela; ela não guarda nenhuma fora da página.</summary>
    public static class PreviasDetalhamento
    {
        public static void Liberar() { }
    }
}
