using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Seção "Famílias" da janela de Configurações: uma aba por página de tag (ITagPage).
    /// As páginas criadas ficam guardadas entre aberturas da janela (IPaginaReaproveitavel)
    /// até EsquecerPaginas.
    /// </summary>
    public class FamiliasPage : IParteRestauravel
    {
        private sealed class Aba
        {
            public string Id;
            public string Rotulo;
            public Func<Document, Window, ITagPage> Criar;
        }

        // Abas na ordem da barra.
        private static readonly List<Aba> ABAS = new List<Aba>
        {
            new Aba { Id = "TagTubo", Rotulo = "Tubos", Criar = (d, w) => new TagTubo.TagTuboPage(d, w) },
            new Aba { Id = "TagConexao", Rotulo = "Conexões", Criar = (d, w) => new TagConexao.TagConexaoPage(d, w) },
            new Aba { Id = "TagPeca", Rotulo = "Peças", Criar = (d, w) => new TagPeca.TagPecaPage(d, w) },
            new Aba { Id = "TagAcessorio", Rotulo = "Acessórios", Criar = (d, w) => new TagAcessorio.TagAcessorioPage(d, w) },
            new Aba { Id = "TagColuna", Rotulo = "Colunas", Criar = (d, w) => new TagColuna.TagColunaPage(d, w) },
            new Aba { Id = "TagEquipHidr", Rotulo = "Equip. hidráulicos", Criar = (d, w) => new TagEquipHidr.TagEquipHidrPage(d, w) },
            new Aba { Id = "TagEquipMec", Rotulo = "Equip. mecânicos", Criar = (d, w) => new TagEquipMec.TagEquipMecPage(d, w) },
            new Aba { Id = "TagEquipEle", Rotulo = "Equip. elétricos", Criar = (d, w) => new TagEquipEle.TagEquipElePage(d, w) },
            new Aba { Id = "Cotas", Rotulo = "Cotas", Criar = (d, w) => new Cotas.CotasPage(d, w) },
            new Aba { Id = "FamiliasGerais", Rotulo = "Famílias gerais", Criar = (d, w) => new FamiliasGerais.FamiliasGeraisPage(d, w) },
        };

        // Páginas já criadas, por aba, e o documento delas: outro documento não as reaproveita.
        private static readonly Dictionary<string, ITagPage> _paginas = new Dictionary<string, ITagPage>();
        private static Document _docDasPaginas;
        // Carimbo da abertura da seção nesta janela; outra seção mostrada antes o descarta.
        private static bool _carimboExecute;

        /// <summary>Véu da prévia em andamento: quem o define mostra a etapa sobre a sua tela.</summary>
        public static Func<string, IDisposable> FrenteParaPrevia;

        public Action AoRestaurarTudo { get; set; }
        public Action AoMudarParte { get; set; }

        private readonly Document _doc;
        private readonly Window _window;
        private Grid _raiz;
        private StackPanel _barra;
        private ContentControl _conteudo;
        private string _abaAtual;

        public FamiliasPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            if (!ReferenceEquals(_docDasPaginas, doc)) EsquecerPaginas(null);
            _docDasPaginas = doc;
            _carimboExecute = true;
        }

        public UIElement GetContent()
        {
            if (_raiz == null)
            {
                _raiz = new Grid();
                _raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                _barra = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 12, 16, 8) };
                foreach (Aba aba in ABAS)
                {
                    var b = new Button { Content = aba.Rotulo, Tag = aba.Id, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0) };
                    b.Click += (s, e) => AbrirAba((string)((Button)s).Tag);
                    _barra.Children.Add(b);
                }
                _conteudo = new ContentControl();
                Grid.SetRow(_conteudo, 1);
                _raiz.Children.Add(_barra);
                _raiz.Children.Add(_conteudo);
                // O motor das prévias desta janela; morre com ela.
                PreviaMotor motor = PreviaMotor.Iniciar(_window != null ? _window.Dispatcher : null, _window, () => null);
                if (_window != null) _window.Closed += (s, e) => motor.Encerrar("a janela das Preferencias fechou");
                AbrirAba(_abaAtual ?? (ABAS.Count > 0 ? ABAS[0].Id : null));
            }
            return _raiz;
        }

        /// <summary>Mostra a aba pedida (por Id), criando ou reaproveitando a página dela.</summary>
        public void AbrirAba(string id)
        {
            Aba aba = ABAS.Find(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
            if (aba == null) return;
            _abaAtual = aba.Id;
            if (_conteudo == null) return;
            ITagPage pagina;
            using (DiagAba.Passo(aba.Id, "abrir"))
            {
                pagina = _Pagina(aba);
            }
            UIElement el = pagina.GetContent();
            if (el is FrameworkElement fe && fe.Parent is ContentControl pai) pai.Content = null;
            _conteudo.Content = el;
            foreach (object o in _barra.Children)
            {
                if (o is Button b) b.FontWeight = Equals(b.Tag, aba.Id) ? FontWeights.Bold : FontWeights.Normal;
            }
            if (AoMudarParte != null) AoMudarParte();
        }

        private ITagPage _Pagina(Aba aba)
        {
            ITagPage p;
            if (_paginas.TryGetValue(aba.Id, out p))
            {
                // A página guardada volta só se aceita a janela nova.
                if (!(p is IPaginaReaproveitavel r) || r.Reaproveitar(_window)) return p;
            }
            p = aba.Criar(_doc, _window);
            _paginas[aba.Id] = p;
            return p;
        }

        /// <summary>Grava métodos e disciplinas de cada página aberta.</summary>
        public void Salvar()
        {
            foreach (KeyValuePair<string, ITagPage> kv in _paginas)
            {
                kv.Value.SalvarMetodos();
                kv.Value.SalvarDisciplinas();
                EscreverDiario("salvar: " + kv.Key);
            }
        }

        /// <summary>Depois de guardar as famílias do padrão, as páginas abertas releem o que foi gravado.</summary>
        public void RecalcularAtualizarPadrao(string origem)
        {
            foreach (KeyValuePair<string, ITagPage> kv in _paginas)
            {
                try { kv.Value.CarregarMetodos(); kv.Value.CarregarDisciplinas(); }
                catch (Exception ex) { EscreverDiario(origem + ": recarregar " + kv.Key + " FALHOU: " + ex.Message); }
            }
        }

        /// <summary>Fechar sem salvar: as páginas com edições não gravadas são esquecidas.</summary>
        public void DescartarPaginasNaoSalvas(string origem)
        {
            EscreverDiario(origem + ": " + _paginas.Count + " pagina(s) descartada(s) sem salvar");
            EsquecerPaginas(null);
        }

        /// <summary>As sessões da Tag de Tubos como estão na tela; null se a aba não foi aberta.</summary>
        public List<SessaoTagTubo> SessoesTagTuboNaTela()
        {
            ITagPage p;
            return _paginas.TryGetValue("TagTubo", out p) && p is TagTubo.TagTuboPage t ? t.SessoesNaTela() : null;
        }

        /// <summary>Depois do "Restaurar tudo": as páginas releem o cfg e a aba atual é refeita.</summary>
        public void AposRestaurarTudo()
        {
            EsquecerPaginas(null);
            if (_conteudo != null) AbrirAba(_abaAtual ?? (ABAS.Count > 0 ? ABAS[0].Id : null));
        }

        /// <summary>Esquece as páginas guardadas (null = de qualquer janela).</summary>
        public static void EsquecerPaginas(Window janela)
        {
            _paginas.Clear();
        }

        public static void DescartarCarimboExecute(string motivo)
        {
            if (!_carimboExecute) return;
            _carimboExecute = false;
            EscreverDiario("carimbo do Execute descartado: " + motivo);
        }

        /// <summary>Uma linha no diário das Famílias (só com a saída de dados ligada).</summary>
        public static void EscreverDiario(string msg)
        {
            try
            {
                if (!SaidaDeDados.Ligada) return;
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "familias_diag.log");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        private IParteRestauravel _ParteAtual()
        {
            ITagPage p;
            return _abaAtual != null && _paginas.TryGetValue(_abaAtual, out p) ? p as IParteRestauravel : null;
        }

        public string NomeParteRestaurar
        {
            get
            {
                Aba aba = ABAS.Find(a => a.Id == _abaAtual);
                return aba != null ? aba.Rotulo : "Famílias";
            }
        }

        public bool PodeRestaurarParte { get { IParteRestauravel p = _ParteAtual(); return p != null && p.PodeRestaurarParte; } }

        public string TextoRestaurarParte { get { IParteRestauravel p = _ParteAtual(); return p != null ? p.TextoRestaurarParte : "Restaurar padrões"; } }

        public void RestaurarParte()
        {
            IParteRestauravel p = _ParteAtual();
            if (p != null) p.RestaurarParte();
        }
    }
}
