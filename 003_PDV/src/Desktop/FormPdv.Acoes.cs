/*
 * Turns a typed or scanned entry into a quantity and a product, and also handles scale labels,
 * item removal, sale cancelling, till and non-fiscal receipt printing, and sending pending
 * customers. ProcessarEntrada splits an optional "QTD*" prefix and tries the scale-label readers
 * first. It then runs the lookup chain in BuscarProdutoPorCodigo and falls back to the search
 * form. The sale lives in _vendaAtual, _totalVendaAtual and _ultimoItemAdicionado, and dgvCupom
 * mirrors that list row for row. Every receipt variant builds its DTO through
 * MontarCupomNaoFiscal, and print errors are logged and shown only when mostrarErro is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PDV.Balanca;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Desktop.Forms.Floating;

namespace PDV.Desktop
{
    /// <summary>
    /// Entrada de código, remoção de item, impressões do caixa e da venda, envio de clientes
    /// pendentes e os botões/atalhos F6–F12 e da barra do topo. Fazem o mesmo que a PdvWindow,
    /// pelos mesmos serviços do Core.
    /// </summary>
    public partial class FormPdv : FormLayoutPadrao
    {
        /// <summary>
        /// Código digitado ou lido no txtEntrada: "CODIGO", "QTD*CODIGO" (também o "peso*código"
        /// da balança) ou etiqueta de balança. Sem produto, abre a pesquisa com o código.
        /// </summary>
        private void ProcessarEntrada(string codigo)
        {
            // Blank or whitespace-only input is ignored without any message.
            if (string.IsNullOrWhiteSpace(codigo)) return;
            try
            {
                // Without a '*' prefix the quantity stays 1.
                decimal quantidade = 1m;
                string codigoLimpo = codigo.Trim();

                // "2*7891" splits into ["2","7891"]. "2*3*4" gives three parts and is rejected.
                // "*7891" is rejected because the empty quantity does not parse. The comma becomes
                // a dot, so "1,5*7891" gives 1.5 under the invariant culture, and zero or negative
                // quantities are refused.
                if (codigoLimpo.Contains('*'))
                {
                    var partes = codigoLimpo.Split('*');
                    if (partes.Length != 2 || string.IsNullOrWhiteSpace(partes[1])
                        || !decimal.TryParse(partes[0].Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var q)
                        || q <= 0)
                    {
                        MostrarMensagem("Formato inválido. Use QTD*CODIGO (ex: 2*7891).", TipoMensagem.Aviso);
                        return;
                    }
                    quantidade = q;
                    codigoLimpo = partes[1].Trim();
                }

                // Scale labels are checked before the normal lookup and take no quantity. So in
                // "3*2xxxxxxxxxxxx" the 3 is dropped whenever a label reader accepts the code.
                if (ProcessarEtiquetaBalanca(codigoLimpo)) return;

                // If no label reader accepts the code, it goes through the variation / barcode /
                // internal-code chain.
                var produto = BuscarProdutoPorCodigo(codigoLimpo);
                if (produto != null)
                {
                    AdicionarProdutoNaVenda(produto, quantidade);
                    return;
                }

                MostrarMensagem($"Produto '{codigoLimpo}' não encontrado — use a busca.", TipoMensagem.Aviso);
                // The search form is opened with the unmatched code as its filter, and the typed
                // quantity is passed along.
                AbrirFormBuscaProdutoComFiltro(codigoLimpo, quantidade);
            }
            catch (Exception ex)
            {
                // Any failure in parsing, lookup or adding is logged and shown. The entry is not
                // retried.
                Logger.Error("Erro ao processar código no FormPdv", ex, "FormPdv.ProcessarEntrada");
                MessageBox.Show($"Erro ao processar código:\n{ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Código de barras da variação ou do produto; depois o código interno (número sequencial)
        /// ou o id.
        /// </summary>
        private Produto BuscarProdutoPorCodigo(string codigo)
        {
            // The variation barcode is tried first. If the variation exists but its product does
            // not, the search falls through to the product barcode lookup.
            var variacao = _dbHelper.BuscarVariacaoPorCodigoBarras(codigo);
            if (variacao != null)
            {
                var produtoVariacao = _dbHelper.BuscarProdutoPorId(variacao.ProdutoId);
                if (produtoVariacao != null)
                {
                    produtoVariacao.VariacaoId = variacao.Id;
                    produtoVariacao.StrGrade = variacao.Descricao;
                    // The price is stored as an invariant string because ReconstruirGridCupom and
                    // MontarCupomNaoFiscal parse ValorUnitario with InvariantCulture. The
                    // product's own barcode is replaced only when the variation has one.
                    produtoVariacao.ValorUnitario = variacao.Valor.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(variacao.CodigoBarras))
                        produtoVariacao.CodigoBarras = variacao.CodigoBarras;
                    return produtoVariacao;
                }
            }

            // The product is re-read by id, and the barcode result is used if that re-read returns
            // null.
            var porCodigoBarras = _dbHelper.BuscarProdutoPorCodigoBarras(codigo);
            if (porCodigoBarras != null)
                return _dbHelper.BuscarProdutoPorId(porCodigoBarras.Id) ?? porCodigoBarras;

            // This loads every product and scans it in list order. It matches a trimmed
            // NumeroSequencial case-insensitively, or a numeric code equal to the Id. For "15",
            // the first product with sequential number "15" or Id 15 wins. A null product list
            // yields null.
            var porCodigoInterno = _dbHelper.BuscarTodosProdutos()?.FirstOrDefault(p =>
                (!string.IsNullOrWhiteSpace(p.NumeroSequencial) &&
                 p.NumeroSequencial.Trim().Equals(codigo, StringComparison.OrdinalIgnoreCase)) ||
                (int.TryParse(codigo, out var id) && p.Id == id));
            return porCodigoInterno == null ? null : _dbHelper.BuscarProdutoPorId(porCodigoInterno.Id) ?? porCodigoInterno;
        }

        /// <summary>
        /// Etiqueta da balança: EAN-13 iniciado por '2', no padrão de Balanca.ini. No automático os
        /// leitores são tentados um a um, sem mensagem, e um produto com esse código de barras tem
        /// a vez.
        /// </summary>
        private bool ProcessarEtiquetaBalanca(string codigo)
        {
            // Only 13-digit all-numeric codes starting with '2' are treated as labels. Anything
            // else returns false so the normal lookup runs.
            if (codigo.Length != 13 || codigo[0] != '2' || !codigo.All(char.IsDigit)) return false;

            // A configured pattern decides on its own. Its reader's false result goes straight
            // back to ProcessarEntrada, and no other reader is tried. Those readers get true,
            // while the automatic chain below passes false.
            switch (BalancaConfig.PadraoEtiqueta)
            {
                case PadraoEtiquetaBalanca.CodigoBarrasPreco: return ProcessarEtiqueta_CodigoBarrasPreco(codigo);
                case PadraoEtiquetaBalanca.Plu5Preco: return ProcessarEtiqueta_Plu5Preco(codigo, true);
                case PadraoEtiquetaBalanca.Plu6Peso: return ProcessarEtiqueta_Plu6Peso(codigo, true);
                case PadraoEtiquetaBalanca.Plu4Preco: return ProcessarEtiqueta_Plu4Preco(codigo, true);
                case PadraoEtiquetaBalanca.Plu4Peso: return ProcessarEtiqueta_Plu4Peso(codigo, true);
            }

            // This is reached only when no configured pattern matched, since the switch has no
            // default. A product registered under the full 13-digit code takes precedence over
            // label decoding.
            if (_dbHelper.BuscarProdutoPorCodigoBarras(codigo) != null) return false;
            // Readers run in this order, and the short-circuit || stops at the first that accepts
            // the code.
            return ProcessarEtiqueta_CodigoBarrasPreco(codigo)
                || ProcessarEtiqueta_Plu5Preco(codigo, false)
                || ProcessarEtiqueta_Plu6Peso(codigo, false)
                || ProcessarEtiqueta_Plu4Preco(codigo, false)
                || ProcessarEtiqueta_Plu4Peso(codigo, false);
        }

        /// <summary>
        /// Etiqueta CÓDIGO+PREÇO: 7 dígitos do código de barras do produto + 5 do preço em
        /// centavos; o preço da etiqueta define a quantidade.
        /// </summary>
        private bool ProcessarEtiqueta_CodigoBarrasPreco(string codigo)
        {
            // Digits 8 to 12 (Substring(7, 5)) are the price in cents, and the final check digit
            // is ignored. A zero price or non-numeric digits reject the label.
            if (!decimal.TryParse(codigo.Substring(7, 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var centavos) || centavos <= 0)
                return false;
            // The first 7 digits, including the leading '2', are looked up as the product barcode.
            var produto = _dbHelper.BuscarProdutoPorCodigoBarras(codigo.Substring(0, 7));
            if (produto == null) return false;

            // The clone carries the active price list's price, so the quantity below is derived
            // from that price rather than the stored one.
            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);
            decimal precoEtiqueta = centavos / 100m;
            // An unparsable or missing unit price leaves unitPreco at 0.
            decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var unitPreco);
            // Label cents 01250 give 12.50. At a unit price of 25.00 that is a quantity of 0.5,
            // rounded to 3 decimals. With no unit price the quantity is 1 and the label price
            // becomes the unit price.
            decimal quantidade = unitPreco > 0 ? Math.Round(precoEtiqueta / unitPreco, 3) : 1m;
            AdicionarProdutoNaVendaComPrecoFixo(produto, quantidade, unitPreco > 0 ? unitPreco : precoEtiqueta);
            return true;
        }

        /// <summary>Remove o item selecionado no grid (Delete / F9), com a senha de manipulação.</summary>
        private void RemoverItemSelecionado()
        {
            // A null or empty sale is reported before the grid selection is checked.
            if (_vendaAtual == null || _vendaAtual.Count == 0)
            {
                MostrarMensagem("Não há itens para remover", TipoMensagem.Aviso);
                return;
            }
            if (dgvCupom.SelectedRows.Count == 0)
            {
                MostrarMensagem("Selecione o item a remover", TipoMensagem.Aviso);
                return;
            }

            // The grid row index is used directly as the list index. This holds only because
            // ReconstruirGridCupom adds rows in _vendaAtual order. An out-of-range index returns
            // silently.
            int indice = dgvCupom.SelectedRows[0].Index;
            if (indice < 0 || indice >= _vendaAtual.Count) return;
            var item = _vendaAtual[indice];

            // The default button is No. Declining here or cancelling the password dialog leaves
            // the sale untouched.
            if (MessageBox.Show($"Remover o item {indice + 1} - {item.Produto.Nome}?", "Cancelar Item",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // The password check comes after the confirmation. The using block disposes the dialog
            // whether or not it was authorized.
            using (var senha = new FormSenhaAutorizacao("Cancelar item", GetSenhaManipulacao()))
            {
                if (senha.ShowDialog(this) != DialogResult.OK) return;
            }

            // The total is reduced by the removed item's subtotal rather than recomputed from the
            // list.
            _totalVendaAtual -= item.Subtotal;
            _vendaAtual.RemoveAt(indice);
            // The grid is rebuilt so item numbers close the gap left by the removed row.
            ReconstruirGridCupom();
            // The last-added item becomes the new final item, or null when the sale is now empty.
            _ultimoItemAdicionado = _vendaAtual.Count > 0 ? _vendaAtual[_vendaAtual.Count - 1] : null;
            AuditoriaService.Registrar("cancelar_item", $"Item cancelado na venda: {item.Quantidade} x {item.Produto.Nome}",
                produtoId: item.Produto.Id, produtoNome: item.Produto.Nome, quantidade: item.Quantidade, valor: item.Subtotal);
            MostrarMensagem("Item removido: " + item.Produto.Nome, TipoMensagem.Aviso);
            UpdateDetalhesItem();
            UpdateTotais();
            AtualizarTituloPrincipal();
        }

        /// <summary>Refaz as linhas do cupom a partir de _vendaAtual (depois de editar ou remover).</summary>
        private void ReconstruirGridCupom()
        {
            // Clearing and re-adding every row keeps row i aligned with _vendaAtual[i], which
            // RemoverItemSelecionado relies on.
            dgvCupom.Rows.Clear();
            for (int i = 0; i < _vendaAtual.Count; i++)
            {
                var item = _vendaAtual[i];
                // A unit price that fails to parse shows as 0. The item subtotal is displayed as
                // stored.
                decimal.TryParse(item.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var vlUnit);
                // Whole quantities show without decimals (2 gives "2"). Fractional ones show three
                // decimals (1.5 gives "1.500").
                var qtd = item.Quantidade % 1 == 0 ? item.Quantidade.ToString("0") : item.Quantidade.ToString("0.000");
                dgvCupom.Rows.Add(i + 1, qtd, item.Produto.Unidade, item.Produto.Nome, vlUnit, item.Subtotal);
            }

            // The grid scrolls to and selects the last row, so Delete/F9 targets the last item
            // unless the operator picks another.
            if (dgvCupom.RowCount > 0)
            {
                dgvCupom.FirstDisplayedScrollingRowIndex = dgvCupom.RowCount - 1;
                dgvCupom.ClearSelection();
                dgvCupom.Rows[dgvCupom.RowCount - 1].Selected = true;
            }
        }

        private void TentarImprimirAberturaCaixa(decimal valorAbertura, string observacao)
        {
            // Without a till printer nothing is printed, and no message is shown.
            if (_impressaoCaixa == null) return;
            try
            {
                // If no open till is found for the user, the receipt shows till id 0. A missing
                // user name prints as "Operador".
                var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                _impressaoCaixa.ImprimirAbertura(Sessao.UsuarioNome ?? "Operador", caixa?.Id ?? 0, valorAbertura, observacao ?? "");
            }
            catch (Exception ex)
            {
                // Print errors are shown as a warning only and are not logged here.
                MessageBox.Show("Erro ao imprimir abertura de caixa: " + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void TentarImprimirCupomNaoFiscal(List<ItemVenda> itens, decimal total, string formaPagamento, string clienteNome,
            decimal troco, string numeroCupom, bool mostrarErro, decimal desconto, decimal acrescimo)
        {
            // A single payment covers the whole total, and an empty payment form prints as
            // "Dinheiro".
            var pagamentos = new List<PagamentoItem> { new PagamentoItem(string.IsNullOrWhiteSpace(formaPagamento) ? "Dinheiro" : formaPagamento, total) };
            ImprimirCupomNaoFiscal(MontarCupomNaoFiscal(itens, total, pagamentos, clienteNome, troco, numeroCupom, desconto, acrescimo), mostrarErro);
        }

        private void TentarImprimirCupomNaoFiscalMultiplo(List<ItemVenda> itens, decimal total, List<PagamentoItem> pagamentos, string clienteNome,
            decimal troco, string numeroCupom, bool mostrarErro, decimal desconto, decimal acrescimo)
        {
            ImprimirCupomNaoFiscal(MontarCupomNaoFiscal(itens, total, pagamentos, clienteNome, troco, numeroCupom, desconto, acrescimo), mostrarErro);
        }

        private void TentarImprimirCupomNaoFiscalCrediario(List<ItemVenda> itens, decimal total, string clienteNome,
            List<(DateTime Vencimento, decimal Valor)> parcelas, string numeroCupom, bool mostrarErro, decimal desconto, decimal acrescimo)
        {
            // Crediário prints one payment of the full total with zero change. The installments
            // are appended afterwards.
            var pagamentos = new List<PagamentoItem> { new PagamentoItem("Crediário", total) };
            var cupom = MontarCupomNaoFiscal(itens, total, pagamentos, clienteNome, 0m, numeroCupom, desconto, acrescimo);
            // A null installment list adds none. Numbers follow the current count, so two
            // installments become 1 and 2.
            foreach (var (vencimento, valor) in parcelas ?? new List<(DateTime, decimal)>())
                cupom.Parcelas.Add(new CupomNaoFiscalParcelaDTO { Numero = cupom.Parcelas.Count + 1, Vencimento = vencimento, Valor = valor });
            ImprimirCupomNaoFiscal(cupom, mostrarErro);
        }

        private void ImprimirCupomNaoFiscal(CupomNaoFiscalDTO cupom, bool mostrarErro)
        {
            try
            {
                // Every failure is logged. The message box appears only when the caller asked for
                // it with mostrarErro.
                _cupomNaoFiscalService.Imprimir(cupom);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao imprimir cupom não fiscal", ex, "FormPdv.ImprimirCupomNaoFiscal");
                if (mostrarErro)
                    MessageBox.Show("Erro ao imprimir cupom: " + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Subtotal is the sum of item subtotals, while Total is taken as passed, so discount and
        /// surcharge are not applied here.
        /// </summary>
        private static CupomNaoFiscalDTO MontarCupomNaoFiscal(List<ItemVenda> itens, decimal total, List<PagamentoItem> pagamentos,
            string clienteNome, decimal troco, string numeroCupom, decimal desconto, decimal acrescimo)
        {
            // Received amount is total plus change only when change is positive. Total 47.50 with
            // change 2.50 gives 50.00, and zero change gives 0.
            var cupom = new CupomNaoFiscalDTO
            {
                // Sem número da venda, a data/hora serve de código do comprovante.
                CodigoVenda = !string.IsNullOrEmpty(numeroCupom) ? numeroCupom : DateTime.Now.ToString("ddMMyyyyHHmmss"),
                DataVenda = DateTime.Now,
                ClienteNome = clienteNome,
                Subtotal = itens.Sum(i => i.Subtotal),
                Desconto = desconto,
                Acrescimo = acrescimo,
                Total = total,
                Troco = troco,
                ValorRecebido = troco > 0 ? total + troco : 0
            };
            foreach (var item in itens)
            {
                // The unit price is parsed invariantly to match how it is stored, and a parse
                // failure prints 0.
                decimal.TryParse(item.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var valorUnit);
                cupom.Itens.Add(new CupomNaoFiscalItemDTO
                {
                    ProdutoId = item.Produto.Id,
                    ProdutoNome = item.Produto.Nome ?? "",
                    Quantidade = item.Quantidade,
                    ValorUnitario = valorUnit,
                    Subtotal = item.Subtotal
                });
            }
            // A null payment list prints the receipt with no payment lines.
            foreach (var p in pagamentos ?? new List<PagamentoItem>())
                cupom.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO { TipoPagamentoNome = p.FormaPagamento, Valor = p.Valor });
            return cupom;
        }

        /// <summary>Envia à retaguarda os clientes cadastrados offline (enviado = 'N').</summary>
        private async Task SincronizarClientesPendentesAsync(bool silencioso)
        {
            try
            {
                // In silent mode the progress callback is null, so no per-customer messages
                // appear. Otherwise each one is shown as Info.
                var (enviados, erros, ultimoErro) = await new ClienteSyncService(_apiClient).EnviarPendentesAsync(_dbHelper,
                    silencioso ? null : msg => MostrarMensagem(msg, TipoMensagem.Info));
                // Send errors are logged as warnings even in silent mode.
                if (erros > 0)
                    Logger.Warning($"Clientes pendentes: {enviados} enviado(s), {erros} com erro. Último: {ultimoErro}", "FormPdv.SincronizarClientesPendentesAsync");
                // A summary appears only when not silent and at least one customer was attempted.
                if (!silencioso && enviados + erros > 0)
                    MostrarMensagem(erros == 0 ? $"✓ {enviados} cliente(s) enviados" : $"⚠ {erros} cliente(s) não enviados: {ultimoErro}",
                        erros == 0 ? TipoMensagem.Sucesso : TipoMensagem.Aviso);
            }
            catch (Exception ex)
            {
                // Exceptions are always logged, and they are shown only when not silent.
                Logger.Error("Erro ao enviar clientes pendentes", ex, "FormPdv.SincronizarClientesPendentesAsync");
                if (!silencioso)
                    MostrarMensagem("Erro ao enviar clientes: " + ex.Message, TipoMensagem.Erro);
            }
        }

        #region Botões F6–F12 e barra do topo

        /// <summary>
        /// F6 opens the product search form.
        /// </summary>
        private void BtnF6_Click(object sender, EventArgs e) => AbrirFormBuscaProduto();

        private void BtnF7_Click(object sender, EventArgs e)
        {
            // An empty sale is reported and nothing is cancelled.
            if (_vendaAtual.Count == 0)
            {
                MostrarMensagem("Não há venda para cancelar", TipoMensagem.Aviso);
                return;
            }
            // The default button is No. A password is then required, and failing either step keeps
            // the sale.
            if (MessageBox.Show("Deseja realmente cancelar a venda atual?", "Cancelar Venda",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            using (var senha = new FormSenhaAutorizacao("Cancelar venda", GetSenhaManipulacao()))
            {
                if (senha.ShowDialog(this) != DialogResult.OK) return;
            }

            // The audit entry is recorded before the state is cleared, so its item count, total
            // and item list describe the cancelled sale.
            AuditoriaService.Registrar("cancelar_venda",
                $"Venda cancelada antes da finalização ({_vendaAtual.Count} {(_vendaAtual.Count == 1 ? "item" : "itens")})",
                quantidade: _vendaAtual.Count, valor: _totalVendaAtual,
                dados: new { itens = _vendaAtual.Select(i => new { id = i.Produto.Id, nome = i.Produto.Nome, qtd = i.Quantidade, subtotal = i.Subtotal }) });

            // The sale list, last item, total and grid are reset together so they stay consistent.
            // The active price list is also cleared for the next sale.
            _vendaAtual.Clear();
            _ultimoItemAdicionado = null;
            _totalVendaAtual = 0;
            dgvCupom.Rows.Clear();
            UpdateUI();
            LimparListaPrecoAtiva();
            MostrarMensagem("Venda cancelada", TipoMensagem.Aviso);
            txtEntrada.Focus();
        }

        /// <summary>Concluir venda: o mesmo que ENTER com a entrada vazia.</summary>
        private void BtnF8_Click(object sender, EventArgs e)
        {
            // The entry is cleared first so the simulated Enter reaches the key handler as an
            // empty entry.
            txtEntrada.Clear();
            txtEntrada_KeyPress(txtEntrada, new KeyPressEventArgs('\r'));
        }

        /// <summary>
        /// F9 follows the same removal path as Delete.
        /// </summary>
        private void BtnF9_Click(object sender, EventArgs e) => RemoverItemSelecionado();

        private void BtnF10_Click(object sender, EventArgs e) => RegistrarSangriaSuprimento(false);

        private void BtnF11_Click(object sender, EventArgs e) => RegistrarSangriaSuprimento(true);

        /// <summary>
        /// false registers a sangria (F10) and true a suprimento (F11). Both share the validation,
        /// dialog, printing and message steps.
        /// </summary>
        private void RegistrarSangriaSuprimento(bool suprimento)
        {
            string tipo = suprimento ? "suprimento" : "sangria";
            // The _caixaAberto flag is checked before querying the service. The open till is then
            // looked up again for the current user.
            if (!_caixaAberto)
            {
                MostrarMensagem($"⚠ Caixa precisa estar aberto para registrar {tipo}", TipoMensagem.Aviso);
                return;
            }

            try
            {
                var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                if (caixa == null)
                {
                    MostrarMensagem("⚠ Erro: Caixa não encontrado", TipoMensagem.Erro);
                    return;
                }

                var dlg = new PDV.Desktop.Wpf.SangriaSuprimentoDialog(suprimento);
                // The WPF dialog returns bool?, so a false or null result both cancel.
                if (dlg.ShowDialog() != true) return;

                bool ok = suprimento
                    ? _caixaService.RegistrarSuprimento(caixa.Id, dlg.Valor, dlg.Observacao, dlg.ContaId, dlg.TipoPagamento)
                    : _caixaService.RegistrarSangria(caixa.Id, dlg.Valor, dlg.Observacao, dlg.ContaId, dlg.TipoPagamento);
                // A receipt prints only when registration succeeded and a till printer exists. A
                // print error does not undo the registration.
                if (ok && _impressaoCaixa != null)
                {
                    try
                    {
                        _impressaoCaixa.ImprimirMovimento(suprimento ? "SUPRIMENTO DE CAIXA" : "SANGRIA DE CAIXA",
                            Sessao.UsuarioNome ?? "Operador", caixa.Id, dlg.Valor, dlg.Observacao);
                    }
                    catch (Exception exImp)
                    {
                        MessageBox.Show($"Erro ao imprimir {tipo}: " + exImp.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                // The amount is formatted as pt-BR currency regardless of the machine culture.
                MostrarMensagem(ok
                        ? $"✓ {(suprimento ? "Suprimento" : "Sangria")} registrado: {dlg.Valor.ToString("C", new CultureInfo("pt-BR"))}"
                        : $"✗ Erro ao registrar {tipo}",
                    ok ? TipoMensagem.Sucesso : TipoMensagem.Erro);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao registrar {tipo}: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Sair do PDV; com venda em andamento, avisa que ela será perdida.</summary>
        private void BtnF12_Click(object sender, EventArgs e)
        {
            // When items are open, the prompt states the item count and that the sale will be
            // lost. The sale is not saved before closing.
            var pergunta = _vendaAtual.Count > 0
                ? $"Há uma venda em andamento com {_vendaAtual.Count} item(ns), que será perdida.\n\nDeseja sair do PDV?"
                : "Tem certeza que deseja sair do PDV?";
            if (MessageBox.Show(pergunta, "Sair do PDV", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // _saindo is set only after the user confirms, just before Close.
            _saindo = true;
            Close();
        }

        private void BtnTopMinimizar_Click(object sender, EventArgs e) => WindowState = FormWindowState.Minimized;

        /// <summary>
        /// The top close button goes through the same confirmation as F12.
        /// </summary>
        private void BtnTopFechar_Click(object sender, EventArgs e) => BtnF12_Click(sender, e);

        private void BtnRecebimentoContas_Click(object sender, EventArgs e)
        {
            try
            {
                // The receivables window opens modally with the same database helper, and any
                // exception from opening it is shown as an error.
                new PDV.Desktop.Wpf.RecebimentoContasWindow(_dbHelper).ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir Recebimento de Contas: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Trocar usuário: reinicia o programa, que volta ao login; a venda aberta é perdida.</summary>
        private void BtnLogout_Click(object sender, EventArgs e)
        {
            // The warning text changes when a sale is open, but either way the sale is discarded
            // without saving.
            var pergunta = _vendaAtual.Count > 0
                ? $"Há uma venda em andamento com {_vendaAtual.Count} item(ns).\n\nAo trocar de usuário a venda atual será CANCELADA. Continuar?"
                : "Deseja sair e trocar de usuário?";
            if (MessageBox.Show(pergunta, "Trocar usuário", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // _saindo is set only after confirmation, before the application restarts.
            _saindo = true;
            Application.Restart();
        }

        #endregion
    }
}
