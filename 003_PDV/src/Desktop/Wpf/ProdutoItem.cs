using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Exibição do produto na grade em formato de card:
/// imagem, nome em destaque, preço, código e estoque restante.
/// A imagem do produto é carregada sob demanda, em segundo plano, via
/// <see cref="ImagemCache"/>: a miniatura é pedida com 240px,
/// nunca o arquivo inteiro.
/// </summary>
public class ProdutoItem : INotifyPropertyChanged
{
    private ImageSource? _imagemFonte;
    private bool _imagemSolicitada;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ProdutoItem(Produto produto, CultureInfo br, string? valorUnitario = null)
    {
        Produto = produto;
        Nome = produto.Nome ?? string.Empty;
        NomeMaiusculo = Nome.ToUpper(br);

        // The stored price uses invariant format, for example "12.5". If parsing fails, valor
        // stays 0 and the card shows a zero price rather than throwing.
        decimal.TryParse(valorUnitario ?? produto.ValorUnitario, System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture, out var valor);
        Preco = valor.ToString("C2", br);

        Unidade = string.IsNullOrWhiteSpace(produto.Unidade) ? string.Empty : produto.Unidade.ToUpper();
        Imagem = string.IsNullOrWhiteSpace(produto.ImgApp) ? null : produto.ImgApp.Trim();

        // O número sequencial do produto é o código principal; o código de barras é o
        // identificador alternativo quando não houver sequência cadastrada.
        Codigo = !string.IsNullOrWhiteSpace(produto.NumeroSequencial)
            ? produto.NumeroSequencial
            : !string.IsNullOrWhiteSpace(produto.CodigoBarras) ? produto.CodigoBarras : produto.Id.ToString();
        CodigoBarras = produto.CodigoBarras ?? string.Empty;
        // The barcode is shown separately only when it differs from the main code, so it is never
        // printed twice.
        Detalhe = string.IsNullOrWhiteSpace(CodigoBarras) || CodigoBarras == Codigo
            ? "Cód. " + Codigo
            : "Cód. " + Codigo + "  ·  Barras " + CodigoBarras;

        Estoque = FormatarEstoque(produto, br);
        // Only products whose stock is managed can be flagged as out of stock. Unmanaged ones show
        // "-" and are never flagged.
        SemEstoque = produto.GerenciarEstoque != 0 && produto.EstoqueQuantidade <= 0;
    }

    private static string FormatarEstoque(Produto produto, CultureInfo br)
    {
        if (produto.GerenciarEstoque == 0)
            return "-";
        var unidade = (produto.Unidade ?? "UN").ToUpper();
        // Unit-counted items show whole numbers. Other units show three decimals, so 2.5 shows as
        // 2.500 in the br format.
        var inteiro = unidade is "UN" or "UNID" or "PC" or "PCA";
        return produto.EstoqueQuantidade.ToString(inteiro ? "N0" : "N3", br);
    }

    public Produto Produto { get; }
    public string Nome { get; }
    public string NomeMaiusculo { get; }
    public string Preco { get; }
    public string Unidade { get; }
    public string? Imagem { get; }

    public ImageSource? ImagemFonte
    {
        get
        {
            // The flag is set before loading, so repeated binding reads request the image at most
            // once, even when no image ever arrives.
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
        if (Imagem == null)
            return;

        // The thread that first reads the property is captured, so the result is applied back on
        // it.
        var dispatcher = Dispatcher.CurrentDispatcher;

        // Miniatura para o card: a imagem é pedida já reduzida a 240px.
        ImagemCache.MiniaturaAsync(Imagem, 240).ContinueWith(t =>
        {
            // A null thumbnail leaves the card without an image and raises no change.
            if (t.Result == null)
                return;

            dispatcher.BeginInvoke(() =>
            {
                // The field is set and the change raised on the captured dispatcher, where the
                // binding reads it.
                _imagemFonte = t.Result;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImagemFonte)));
            });
        }, TaskScheduler.Default);
    }
    public string Codigo { get; }
    public string CodigoBarras { get; }
    public string Detalhe { get; }
    public string Estoque { get; }
    public bool SemEstoque { get; }
}
