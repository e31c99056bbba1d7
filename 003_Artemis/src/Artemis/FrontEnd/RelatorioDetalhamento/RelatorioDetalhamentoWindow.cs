using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.DetalharVistasFE;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.RelatorioDetalhamento
{
    /// <summary>O que o lote do Detalhar Vistas fez: vistas, falhas, tempo e avisos.</summary>
    public sealed class ResumoDetalhamento
    {
        public int Vistas;
        public int Falhas;
        public bool Cancelado;
        public TimeSpan Duracao;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>
    /// Relatório do fim do lote. Modal logo depois do lote (Mostrar); na revisão volta sem modal,
    /// e dele a sessão abre a lista ou o balão das vistas com erro ou sem erro.
    /// </summary>
    public sealed class RelatorioDetalhamentoWindow
    {
        /// <summary>O resumo do último lote; a revisão o usa para reabrir o relatório e estimar o recálculo.</summary>
        public static ResumoDetalhamento UltimoResumo { get; private set; }

        public Window Janela { get; }
        private readonly TextBlock _texto = new TextBlock();
        private readonly Button _btnErros, _btnAcertos;
        private Action<string> _aoPedir;
        private Action _encerrar;
        private bool _fechandoPeloCodigo;

        public RelatorioDetalhamentoWindow()
        {
            Janela = new Window { Title = "RaltaTix — Detalhamento concluído" };
            EstiloRevisaoDV.PrepararJanela(Janela, 420, false);
            Janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Janela.ShowActivated = true;
            _texto.TextWrapping = TextWrapping.Wrap;
            _texto.Foreground = ArtemisTheme.TextoCorpoBrush;
            _texto.Margin = new Thickness(0, 0, 0, 12);
            _btnErros = EstiloRevisaoDV.Botao("Revisar vistas com erro", true, () => _Pedir("erros"), 36);
            _btnAcertos = EstiloRevisaoDV.Botao("Ver vistas sem erro", false, () => _Pedir("acertos"), 36);
            _btnAcertos.Margin = new Thickness(0, 8, 0, 0);
            var fechar = EstiloRevisaoDV.Botao("Fechar", false, _Fechar, 36);
            fechar.Margin = new Thickness(0, 8, 0, 0);

            var raiz = new StackPanel();
            raiz.Children.Add(new TextBlock { Text = "Detalhamento concluído", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 10) });
            raiz.Children.Add(_texto);
            raiz.Children.Add(_btnErros);
            raiz.Children.Add(_btnAcertos);
            raiz.Children.Add(fechar);
            Janela.Content = EstiloRevisaoDV.Cartao(raiz, null, null, null);
            Janela.Closing += (s, e) =>
            {
                // Sem modal, o X encerra a revisão; a sessão fecha a janela pelo código depois.
                if (_fechandoPeloCodigo || _encerrar == null) return;
                e.Cancel = true;
                _encerrar();
            };
        }

        /// <summary>
        /// Depois do lote: o relatório modal; o botão escolhido vira o pedido da revisão, que
        /// começa com o relatório já fechado.
        /// </summary>
        public static void Mostrar(UIApplication app, ResumoDetalhamento resumo)
        {
            UltimoResumo = resumo;
            SessaoRevisaoDV.AntesDoRelatorio(app);
            string pedido = null;
            var rel = new RelatorioDetalhamentoWindow();
            rel.PreencherDeResumo(resumo);
            rel._aoPedir = g => { pedido = g; rel.FecharSemAnimacao(); };
            rel.Janela.ShowDialog();
            SessaoRevisaoDV.DepoisDoRelatorio(pedido);
            if (!string.IsNullOrEmpty(pedido)) SessaoRevisaoDV.Iniciar(app, pedido);
        }

        public void PreencherDeResumo(ResumoDetalhamento r)
        {
            string texto = (r.Vistas - r.Falhas) + " vista(s) detalhada(s)"
                + (r.Falhas > 0 ? ", " + r.Falhas + " com falha" : "")
                + " em " + Math.Round(r.Duracao.TotalMinutes, 1) + " min"
                + (r.Cancelado ? ". O lote foi cancelado: as vistas que faltavam ficaram sem detalhar." : ".");
            if (r.Avisos != null && r.Avisos.Count > 0) texto += "\n\n" + string.Join("\n", r.Avisos);
            _texto.Text = texto;
            AtualizarRevisao();
        }

        /// <summary>Os botões com as contagens da revisão (muda com as aprovações e recálculos).</summary>
        public void AtualizarRevisao()
        {
            int erros = RevisaoDoLote.ComErro, acertos = RevisaoDoLote.SemErro;
            _btnErros.Content = "Revisar vistas com erro (" + erros + ")";
            _btnErros.IsEnabled = erros > 0;
            _btnAcertos.Content = "Ver vistas sem erro (" + acertos + ")";
            _btnAcertos.IsEnabled = acertos > 0;
            if (_texto.Text.Length == 0) _texto.Text = RevisaoDoLote.Resumo();
        }

        /// <summary>O relatório da revisão: os pedidos vão para a sessão, e fechar a encerra.</summary>
        public void PrepararSemModal(Action<string> aoPedir, Action encerrar)
        {
            _aoPedir = aoPedir;
            _encerrar = encerrar;
        }

        public void PrepararReaparecer()
        {
            AtualizarRevisao();
            Janela.Opacity = 1;
        }

        public void MostrarJa()
        {
            Janela.Opacity = 1;
            Janela.Show();
            Janela.Activate();
        }

        public void FecharSemAnimacao()
        {
            _fechandoPeloCodigo = true;
            try { Janela.Close(); } catch { }
        }

        private void _Pedir(string grupo)
        {
            if (_encerrar != null) Janela.Hide();
            _aoPedir?.Invoke(grupo);
        }

        private void _Fechar()
        {
            if (_encerrar != null) _encerrar();
            else FecharSemAnimacao();
        }
    }
}
