/*
 * Builds the display rows for a product listing, either from a product that has no variations or
 * from a base product paired with one of its variations. Each row keeps a Produto plus
 * ready-to-show strings in pt-BR number format, with a dash for blank codes. For a variation, the
 * row's Produto is a copy of the base with the variation's id, description, price and codes
 * written over it. Images are resolved through ImagemCache.Resolver into frozen bitmaps, and any
 * failure yields no image.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf
{
    /// <summary>Linha da listagem: aceita produto sem grade ou produto base + variação.</summary>
    public class VariacaoItemLinha
    {
        public Produto Produto { get; }
        public string Descricao { get; }
        public string Valor { get; }
        public string CodigoBarras { get; }
        public string Referencia { get; }
        public string Estoque { get; }
        public ImageSource ImagemSource { get; }

        /// <summary>Produto sem variação: usa o próprio produto.</summary>
        public VariacaoItemLinha(Produto produto)
        {
            Produto = produto;
            // The description prefers the grade text, then Nome, then an empty string.
            Descricao = string.IsNullOrWhiteSpace(produto.StrGrade) ? (produto.Nome ?? "") : produto.StrGrade!;
            // ValorUnitario is text parsed with invariant culture: "12.5" becomes 12.5 and shows
            // as "12,50", while unparseable text shows "0,00".
            var parsed = decimal.TryParse(produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
            Valor = parsed.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            CodigoBarras = string.IsNullOrWhiteSpace(produto.CodigoBarras) ? "—" : produto.CodigoBarras;
            Referencia = string.IsNullOrWhiteSpace(produto.Referencia) ? "—" : produto.Referencia;
            // Stock is shown only when GerenciarEstoque is exactly 1, and a missing Estoque record
            // counts as 0.
            if (produto.GerenciarEstoque == 1)
            {
                decimal qtd = produto.Estoque?.Quantidade ?? 0;
                Estoque = qtd.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            }
            else Estoque = "—";
            ImagemSource = CarregarImagem(produto.ImgApp);
        }

        /// <summary>Lista de produtos por grade: produto base + variação (cada linha é um produto completo).</summary>
        public VariacaoItemLinha(Produto produtoBase, ProdutoVariacao variacao)
        {
            // The copy lets each row carry its own variation id and price without changing the
            // base product shared by sibling rows.
            Produto = ClonarProdutoComVariacao(produtoBase, variacao);
            Descricao = variacao.Descricao ?? "";
            Valor = variacao.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            CodigoBarras = string.IsNullOrWhiteSpace(variacao.CodigoBarras) ? "—" : variacao.CodigoBarras;
            Referencia = string.IsNullOrWhiteSpace(variacao.Referencia) ? "—" : variacao.Referencia;
            // Variation stock uses N0, with no decimals, unlike the N2 used for plain products.
            Estoque = variacao.EstoqueQuantidade.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
            ImagemSource = CarregarImagemVariacao(variacao.Imagem, produtoBase.ImgApp);
        }

        /// <summary>
        /// Copies the base product through a JSON round trip of its serialized properties, then
        /// overwrites the variation-specific fields.
        /// </summary>
        private static Produto ClonarProdutoComVariacao(Produto baseProduto, ProdutoVariacao v)
        {
            var json = JsonConvert.SerializeObject(baseProduto);
            var clone = JsonConvert.DeserializeObject<Produto>(json) ?? baseProduto;
            clone.VariacaoId = v.Id;
            clone.StrGrade = v.Descricao;
            // The price is stored with invariant culture so the same TryParse used by the first
            // constructor reads it back.
            clone.ValorUnitario = v.Valor.ToString(CultureInfo.InvariantCulture);
            // Blank variation codes keep the base product's barcode and reference.
            if (!string.IsNullOrWhiteSpace(v.CodigoBarras)) clone.CodigoBarras = v.CodigoBarras;
            if (!string.IsNullOrWhiteSpace(v.Referencia)) clone.Referencia = v.Referencia;
            return clone;
        }

        private static ImageSource? CarregarImagemVariacao(string? imagemVariacao, string imgProduto)
        {
            if (!string.IsNullOrWhiteSpace(imagemVariacao))
            {
                // Relative names get the uploads prefix, so "a.jpg" and "/a.jpg" are handled
                // differently: the first becomes "/uploads/produtos/a.jpg", and the second passes
                // through unchanged.
                var url = imagemVariacao.StartsWith("/") ? imagemVariacao : "/uploads/produtos/" + imagemVariacao.TrimStart('/');
                return CarregarImagem(url);
            }
            // Without a variation image, the base product's image is used.
            return CarregarImagem(imgProduto);
        }

        /// <summary>
        /// Returns null when the resolved path is blank, the file does not exist, or loading
        /// throws.
        /// </summary>
        private static ImageSource? CarregarImagem(string? url)
        {
            try
            {
                var caminho = ImagemCache.Resolver(url);
                if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open, and
                // Freeze makes the bitmap immutable so it can be shared across threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(caminho, UriKind.Absolute);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }
    }
}
