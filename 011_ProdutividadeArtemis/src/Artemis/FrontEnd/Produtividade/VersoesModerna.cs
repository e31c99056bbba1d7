using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ProdutividadeArtemis.Versoes;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>
    /// Timeline of the project's versions and branches over VersoesAction: new version, restore,
    /// create/switch/delete branch, delete version, and the size of the versions folder.
    /// </summary>
    public class VersoesModerna : Window
    {
        const string TITULO = "RaltaTix — Versões";
        readonly Document _doc;
        readonly ListBox _lstCommits = new ListBox { Height = 260 };
        readonly ComboBox _cmbBranches = new ComboBox { Width = 160 };
        readonly TextBox _txtDescricao = new TextBox { Width = 260 };
        readonly TextBox _txtBranch = new TextBox { Width = 160 };
        readonly TextBlock _lblRodape = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };

        public VersoesModerna(Document doc)
        {
            _doc = doc;
            Title = TITULO;
            Width = 560; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var raiz = new StackPanel { Margin = new Thickness(12) };
            raiz.Children.Add(_Linha(new TextBlock { Text = "Descricao:", VerticalAlignment = VerticalAlignment.Center }, _txtDescricao,
                _Botao("Nova versao", () => VersoesAction.Commit(_doc, _txtDescricao.Text))));
            raiz.Children.Add(_lstCommits);
            raiz.Children.Add(_Linha(_Botao("Restaurar versao", _Restaurar), _Botao("Excluir versao", () => _NaSelecao(c => VersoesAction.DeletarCommit(_doc, c.Id)))));
            raiz.Children.Add(_Linha(_cmbBranches, _Botao("Trocar", () => VersoesAction.TrocarBranch(_doc, _cmbBranches.SelectedItem as string)),
                _Botao("Excluir branch", () => VersoesAction.DeletarBranch(_doc, _cmbBranches.SelectedItem as string))));
            raiz.Children.Add(_Linha(_txtBranch, _Botao("Nova branch", () => VersoesAction.CriarBranch(_doc, _txtBranch.Text))));
            raiz.Children.Add(_lblRodape);
            Content = raiz;
            // An unsaved document leaves the whole panel disabled, and _Atualizar never runs, so
            // no manifest is read for a document that has no path on disk.
            if (!VersoesAction.DocEstaSalvoEmDisco(doc)) { raiz.IsEnabled = false; _lblRodape.Text = "Salve o projeto em disco para usar as versoes."; }
            else _Atualizar();
        }

        void _Atualizar()
        {
            var m = VersoesAction.LerManifest(VersoesAction.PastaVersoes(_doc));
            // Newest first. The Head commit gets "● " and the others get three spaces, so the
            // dates line up in one column.
            _lstCommits.ItemsSource = m.Commits.OrderByDescending(c => c.Data)
                .Select(c => new ListBoxItem { Tag = c, Content = (c.Id == m.Head ? "● " : "   ") + c.Data.ToString("dd/MM/yyyy HH:mm") + "  [" + c.Branch + "]  " + c.Descricao }).ToList();
            _cmbBranches.ItemsSource = m.Branches.Keys.OrderBy(k => k).ToList();
            // This is set after ItemsSource. If BranchAtual is not among the branch keys, the
            // combo stays with nothing selected.
            _cmbBranches.SelectedItem = m.BranchAtual;
            // 1048576 bytes is one MB, so 5242880 bytes shows as "5.0", with the current culture's
            // decimal separator.
            _lblRodape.Text = "Branch atual: " + m.BranchAtual + "   |   " + m.Commits.Count + " versao(oes), "
                + (VersoesAction.TamanhoPastaBytes(_doc) / 1048576.0).ToString("0.0") + " MB em " + VersoesAction.NOME_PASTA;
        }

        void _Restaurar()
        {
            _NaSelecao(c =>
            {
                // Only Ok goes on to the checkout. Cancel, or closing the dialog, returns without
                // touching files.
                if (TaskDialog.Show(TITULO, "Restaurar a versao \"" + c.Descricao + "\"? O estado atual fica guardado como PRE_CHECKOUT.",
                    TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return;
                string arq = VersoesAction.CheckoutCommit(_doc, c.Id);
                // The open document is not reloaded here; the user has to reopen the file.
                TaskDialog.Show(TITULO, "Arquivo restaurado:\n" + arq + "\n\nFeche o projeto sem salvar e abra-o de novo.");
            });
        }

        void _NaSelecao(Action<ProdutividadeArtemis.Versoes.Commit> acao)
        {
            // With nothing selected, or an item without a Commit tag, the action is skipped
            // silently.
            if ((_lstCommits.SelectedItem as ListBoxItem)?.Tag is ProdutividadeArtemis.Versoes.Commit c) acao(c);
        }

        Button _Botao(string texto, Action acao)
        {
            var b = new Button { Content = texto, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 4, 0, 4) };
            b.Click += (s, e) =>
            {
                // Every button refreshes the view after a successful action. On an exception the
                // message is shown and no refresh happens.
                try { acao(); _Atualizar(); }
                catch (Exception ex) { TaskDialog.Show(TITULO, "Erro:\n" + ex.Message); }
            };
            return b;
        }

        static StackPanel _Linha(params UIElement[] itens)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            // Elements are laid out left to right in argument order.
            foreach (var i in itens) p.Children.Add(i);
            return p;
        }
    }
}
