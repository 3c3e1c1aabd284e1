/*
 * Wraps a Produto as a grid row and turns its raw fields into display text, flags and sort keys.
 * The price is parsed once in the constructor, while the other properties are computed from the
 * product on every read. The image loads lazily: the first read of ImagemFonte starts an
 * asynchronous thumbnail request, and the row raises PropertyChanged when the image arrives so
 * that a bound cell updates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf
{
    /// <summary>Linha exibida na grade de consulta de produtos.</summary>
    public partial class ProdutoLinha : INotifyPropertyChanged
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        public ProdutoLinha(Produto p)
        {
            Produto = p;
            // First tries an invariant parse after turning commas into dots, then a pt-BR parse.
            // "12,50" becomes "12.50" and parses as 12.50. "1.234,56" becomes "1.234.56", which
            // fails, and the pt-BR attempt then gives 1234.56. Text that fails both, null
            // included, gives 0.
            if (!decimal.TryParse(p.ValorUnitario?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) &&
                !decimal.TryParse(p.ValorUnitario, NumberStyles.Any, Br, out valor))
            {
                valor = 0;
            }
            PrecoValor = valor;
        }

        /// <summary>
        /// A imagem do produto carrega depois da tela já estar pronta e avisa a UI quando chegar.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public Produto Produto { get; }

        public string Id => Produto.Id.ToString();
        /// <summary>
        /// Falls back from Referencia to NumeroSequencial to the numeric Id, skipping blank values.
        /// </summary>
        public string Codigo => !string.IsNullOrWhiteSpace(Produto.Referencia) ? Produto.Referencia! :
                                !string.IsNullOrWhiteSpace(Produto.NumeroSequencial) ? Produto.NumeroSequencial! : Produto.Id.ToString();
        public string CodigoBarras => Produto.CodigoBarras?.Trim() ?? string.Empty;
        public bool TemCodigoBarras => CodigoBarras.Length > 0;
        public string Nome => Produto.Nome ?? string.Empty;
        /// <summary>
        /// The first letter of the trimmed name in upper case, or "?" for a blank name.
        /// </summary>
        public string Inicial => Nome.Trim().Length > 0 ? Nome.Trim()[0].ToString().ToUpperInvariant() : "?";
        public string Categoria => Produto.Categoria?.Trim() ?? string.Empty;
        public bool TemCategoria => Categoria.Length > 0;
        public string Unidade => !string.IsNullOrWhiteSpace(Produto.Unidade) ? Produto.Unidade!.Trim().ToUpperInvariant() : "UN";
        public decimal PrecoValor { get; }
        public string Preco => PrecoValor.ToString("C2", Br);
        /// <summary>gerenciar_estoque = 1: esta loja controla a quantidade deste produto.</summary>
        public bool ControlaEstoque => Produto.GerenciarEstoque == 1;
        /// <summary>
        /// A product without stock control never counts as out of stock, whatever its quantity.
        /// </summary>
        public bool SemEstoque => ControlaEstoque && Produto.EstoqueQuantidade <= 0;
        /// <summary>Valor numérico usado quando a coluna Estoque é ordenada (decimal.MinValue: não controla).</summary>
        public decimal EstoqueOrdenacao => !ControlaEstoque ? decimal.MinValue : Produto.EstoqueQuantidade;
        public string Estoque
        {
            get
            {
                if (!ControlaEstoque) return "Não controla";
                // Units counted in whole pieces show no decimals. Other units show three, so 2.5
                // appears as "2,500".
                var inteiro = Unidade is "UN" or "UNID" or "PC" or "PCA" or "CX";
                return Produto.EstoqueQuantidade.ToString(inteiro ? "N0" : "N3", Br);
            }
        }
        public string Ncm
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Produto.Ncm)) return Produto.Ncm!.Trim();
                return "Sem NCM";
            }
        }
        /// <summary>Só os dígitos do NCM cadastrado ("" quando não há NCM).</summary>
        public string NcmDigitos => new string((Produto.Ncm ?? string.Empty).Where(char.IsDigit).ToArray());
        /// <summary>NCM válido = 8 dígitos.</summary>
        public bool NcmInvalido => NcmDigitos.Length != 8;

        private ImageSource? _imagemFonte;
        private bool _imagemSolicitada;

        /// <summary>Null enquanto não há imagem cadastrada ou quando o carregamento falha.</summary>
        public ImageSource? ImagemFonte
        {
            get
            {
                // The flag is set before loading, so repeated reads by the binding start at most
                // one request.
                if (!_imagemSolicitada)
                {
                    _imagemSolicitada = true;
                    CarregarImagem();
                }
                return _imagemFonte;
            }
        }

        private void CarregarImagem()
        {
            var origem = Produto.ImgApp?.Trim();
            if (string.IsNullOrEmpty(origem)) return;

            // Captures the dispatcher of the thread reading the property, normally the UI thread,
            // so the continuation can apply the result there.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            ImagemCache.MiniaturaAsync(origem).ContinueWith(t =>
            {
                // A null thumbnail leaves ImagemFonte null and raises no notification.
                if (t.Result == null) return;
                dispatcher.BeginInvoke(() =>
                {
                    _imagemFonte = t.Result;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImagemFonte)));
                });
            }, TaskScheduler.Default);
        }
    }
}
