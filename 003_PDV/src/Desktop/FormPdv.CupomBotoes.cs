/*
 * Builds the sale receipt grid, adds products to the current sale and handles the action buttons
 * for the cash drawer, SEFAZ queries, settings, clients, price lists, TEF, the scale, the cash
 * register and synchronisation. A product chosen in the search dialog goes to
 * AdicionarProdutoNaVenda. That method reprices it with the active price list, appends it to
 * _vendaAtual, adds its subtotal to _totalVendaAtual and leaves it in _ultimoItemAdicionado for
 * UpdateUI. UpdateUI hands that field first to the detail labels and then to the grid, which adds
 * the row and clears the field. _caixaAberto gates selling and is switched by register opening,
 * closing and F5 sync. SincronizarProdutosAsync is kept from overlapping by
 * _sincronizandoProdutos.
 */
using System;
using System.Globalization;
using System.ServiceProcess;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Printing;
using FastReport;
using PDV.Desktop;
using PDV.Desktop.Forms;
using PDV.Desktop.Forms.Balanca;
using PDV.Desktop.Forms.Produtos;
using PDV.Desktop.Forms.Vendas;
using PDV.Desktop.Wpf;
using PDV.Desktop.Forms.Tef;

namespace PDV.Desktop;

public partial class FormPdv : FormLayoutPadrao
{
    /// <summary>
    /// Rebuilds the grid's columns and styling from scratch, so running it more than once leaves
    /// one set of columns and one KeyDown handler. The column order set here is the positional
    /// order that UpdateCupomFiscal relies on in Rows.Add.
    /// </summary>
    private void SetupDataGridView()
    {
        // Rows are added by hand in UpdateCupomFiscal, so no columns may be generated from a data
        // source.
        dgvCupom.AutoGenerateColumns = false;
        // Clearing first keeps a second run from stacking a duplicate set of columns.
        dgvCupom.Columns.Clear();

        // Coluna ITEM
        var colItem = new DataGridViewTextBoxColumn
        {
            Name = "ColItem",
            HeaderText = "ITEM",
            Width = 50,
            MinimumWidth = 40,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };

        // Coluna QTD
        var colQtd = new DataGridViewTextBoxColumn
        {
            Name = "ColQtd",
            HeaderText = "QTD",
            Width = 50,
            MinimumWidth = 40,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };

        // Coluna UN
        var colUn = new DataGridViewTextBoxColumn
        {
            Name = "ColUn",
            HeaderText = "UN",
            Width = 45,
            MinimumWidth = 35,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };

        // Coluna DESCRIÇÃO
        var colDescricao = new DataGridViewTextBoxColumn
        {
            Name = "ColDescricao",
            HeaderText = "DESCRIÇÃO",
            MinimumWidth = 120,
            ReadOnly = true
        };

        // Coluna VL.UNIT
        var colVlUnit = new DataGridViewTextBoxColumn
        {
            Name = "ColVlUnit",
            HeaderText = "VL.UNIT",
            Width = 90,
            MinimumWidth = 80,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle 
            { 
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "C2",
                FormatProvider = new System.Globalization.CultureInfo("pt-BR"),
                Padding = new Padding(0, 0, 5, 0)
            }
        };

        // Coluna SUBTOTAL
        var colSubtotal = new DataGridViewTextBoxColumn
        {
            Name = "ColSubtotal",
            HeaderText = "SUBTOTAL",
            Width = 100,
            MinimumWidth = 90,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle 
            { 
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "C2",
                FormatProvider = new System.Globalization.CultureInfo("pt-BR"),
                Padding = new Padding(0, 0, 5, 0)
            }
        };

        // Rows.Add in UpdateCupomFiscal fills cells by position: item, qty, unit, description,
        // unit value, subtotal. Reordering this array would put values under the wrong headers.
        // The C2 pt-BR format applies to the last two columns only because they receive decimals.
        // The qty column gets a string that is already formatted.
        dgvCupom.Columns.AddRange(new DataGridViewColumn[] { colItem, colQtd, colUn, colDescricao, colVlUnit, colSubtotal });
        
        // Garante que as colunas de valores estejam visíveis
        if (dgvCupom.Columns.Contains("ColVlUnit"))
        {
            dgvCupom.Columns["ColVlUnit"].Visible = true;
        }
        
        if (dgvCupom.Columns.Contains("ColSubtotal"))
        {
            dgvCupom.Columns["ColSubtotal"].Visible = true;
        }

        // Configurações do DataGridView
        dgvCupom.RowHeadersVisible = false;
        // With the blank new-row enabled, Rows.Count would include it and UpdateCupomFiscal would
        // number items one too high. Deleting goes through the Delete key handler instead of the
        // built-in row removal.
        dgvCupom.AllowUserToAddRows = false;
        dgvCupom.AllowUserToDeleteRows = false;
        dgvCupom.AllowUserToResizeRows = false;
        // One full row at a time means SelectedRows[0] in the key handler is always the single row
        // the operator picked.
        dgvCupom.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvCupom.MultiSelect = false;
        dgvCupom.BackgroundColor = SystemColors.Control;
        dgvCupom.BorderStyle = BorderStyle.FixedSingle;
        dgvCupom.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dgvCupom.GridColor = Color.LightGray;
        
        // Estilização do cabeçalho
        dgvCupom.ColumnHeadersDefaultCellStyle.Font = new Font(dgvCupom.Font.FontFamily, dgvCupom.Font.Size, FontStyle.Bold);
        dgvCupom.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
        dgvCupom.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dgvCupom.ColumnHeadersHeight = 32;
        dgvCupom.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        
        // Estilo das linhas
        dgvCupom.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
        dgvCupom.DefaultCellStyle.SelectionForeColor = Color.White;
        dgvCupom.RowTemplate.Height = 28;
        // Fill mode stretches the columns across the grid width, with each MinimumWidth as a floor
        // when the form shrinks.
        dgvCupom.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        
        // Eventos
        dgvCupom.CellDoubleClick += (s, e) =>
        {
            // RowIndex is -1 when the header is double-clicked, and that must not open the
            // quantity editor.
            if (e.RowIndex >= 0)
            {
                MostrarPainelEditarQtd(e.RowIndex);
            }
        };

        // This setup runs from the constructor and again from Load: the handler is taken off
        // first so that one Delete removes one item.
        dgvCupom.KeyDown -= DgvCupom_KeyDown;
        dgvCupom.KeyDown += DgvCupom_KeyDown;

        // Anchored on all four sides, the grid grows and shrinks with the form.
        dgvCupom.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    }

    /// <summary>
    /// Delete removes the selected item without checking the selection itself. E or Enter opens the
    /// quantity editor, but only when a row is selected. Setting Handled marks the key as consumed
    /// by this handler.
    /// </summary>
    private void DgvCupom_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            RemoverItemSelecionado();
        }
        else if ((e.KeyCode == Keys.E || e.KeyCode == Keys.Enter) && 
                 dgvCupom.SelectedRows.Count > 0)
        {
            e.Handled = true;
            MostrarPainelEditarQtd(dgvCupom.SelectedRows[0].Index);
        }
    }

    /// <summary>
    /// Adds one product at the given quantity to the current sale and refreshes the whole screen.
    /// The product is swapped for its repriced clone before anything else. A null clone or a closed
    /// register that cannot be opened leaves the sale untouched.
    /// </summary>
    private void AdicionarProdutoNaVenda(Produto produto, decimal quantidade)
    {
        // Reassigning the parameter makes every later step use the clone priced for
        // _listaPrecoAtivaId, not the product that was passed in.
        produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);
        if (produto == null)
            return;

        if (!_caixaAberto)
        {
            // The register gets one chance to be opened here. If that fails, the operator is
            // warned and the item is not added.
            if (!VerificarEAbriCaixaSeNecessario())
            {
                MostrarMensagem("⚠ Abra o caixa antes de lançar produtos", TipoMensagem.Aviso);
                return;
            }
        }

        // _ultimoItemAdicionado hands the item to UpdateUI. UpdateCupomFiscal uses it and then
        // sets it back to null.
        _ultimoItemAdicionado = new ItemVenda(produto, quantidade);
        _vendaAtual.Add(_ultimoItemAdicionado);

        Console.WriteLine($"[ImgProduto] Produto adicionado: '{produto.Nome}' | ImgApp='{produto.ImgApp}'");
        ExibirImagemProduto(produto.ImgApp);
        // The total is built up one item at a time, not recalculated from _vendaAtual, so anything
        // that removes or edits items has to change this field too.
        _totalVendaAtual += _ultimoItemAdicionado.Subtotal;

        // A whole quantity shows without decimals and any other shows three. For example, 3 gives
        // "3" and 1.25 gives "1.250".
        string qtdFormatada = quantidade % 1 == 0 ? quantidade.ToString("0") : quantidade.ToString("0.000");
        MostrarMensagem($"✓ Item adicionado: {produto.Nome} - Qtd: {qtdFormatada}", TipoMensagem.Sucesso);
        UpdateUI();
    }

    /// <summary>
    /// Opens the product search with a starting filter and quantity. If the dialog returns OK with
    /// a product, that product is added using the quantity chosen in the dialog, which may differ
    /// from the argument. Errors appear in a message box. Focus goes back to the entry box in every
    /// case because that step comes after the try/catch.
    /// </summary>
    private void AbrirFormBuscaProdutoComFiltro(string filtroInicial, decimal quantidade = 1)
    {
        try
        {
            using var formBusca = new FormBuscaProduto(_dbHelper, filtroInicial, quantidade, _listaPrecoAtivaId);
            if (formBusca.ShowDialog() == DialogResult.OK)
            {
                var produto = formBusca.ProdutoSelecionado;
                if (produto != null)
                {
                    AdicionarProdutoNaVenda(produto, formBusca.QuantidadeSelecionada);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erro ao abrir busca de produtos: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Retorna o foco para o textbox
        txtEntrada.Focus();
        txtEntrada.SelectAll();
    }

    /// <summary>
    /// Order matters here. UpdateDetalhesItem and UpdateCupomFiscal both read
    /// _ultimoItemAdicionado, and UpdateCupomFiscal clears it, so the details must be drawn first.
    /// With no pending item, the call only resets the detail panel and refreshes the totals and
    /// title.
    /// </summary>
    private void UpdateUI()
    {
        UpdateDetalhesItem();
        UpdateCupomFiscal();
        UpdateTotais();
        AtualizarTituloPrincipal();
    }

    /// <summary>
    /// Turns the pending item into one grid row and then clears the pending item. The item number
    /// is the row count before the add plus one: with 3 rows, the new row is item 4.
    /// </summary>
    private void UpdateCupomFiscal()
    {
        if (_ultimoItemAdicionado != null)
        {
            var produto = _ultimoItemAdicionado.Produto;
            var itemNum = dgvCupom.Rows.Count + 1; // Número sequencial do item no cupom
            
            var nome = produto.Nome;
            var qtdFormatada = _ultimoItemAdicionado.Quantidade % 1 == 0 
                ? _ultimoItemAdicionado.Quantidade.ToString("0") 
                : _ultimoItemAdicionado.Quantidade.ToString("0.000");
            
            // Converte ValorUnitario (string) para decimal
            decimal vlUnit = 0;
            // ValorUnitario is a string parsed with the invariant culture, so "12.50" becomes
            // 12.50. If parsing fails the row shows 0, while the subtotal still comes from
            // ItemVenda.
            if (decimal.TryParse(_ultimoItemAdicionado.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vlUnitDecimal))
                vlUnit = vlUnitDecimal;
            
            var subtotalDecimal = _ultimoItemAdicionado.Subtotal;
            
            // Values go in column order. The unit value and subtotal are decimals so the column's
            // C2 pt-BR format shows them, for example 12.5 as "R$ 12,50".
            dgvCupom.Rows.Add(
                itemNum,
                qtdFormatada,
                produto.Unidade,
                nome,
                vlUnit,
                subtotalDecimal
            );
            
            // Rola para a última linha e a seleciona
            if (dgvCupom.RowCount > 0)
            {
                // Scrolling to the new last row and selecting it means Delete or Enter act on the
                // item just added.
                dgvCupom.FirstDisplayedScrollingRowIndex = dgvCupom.RowCount - 1;
                dgvCupom.ClearSelection();
                dgvCupom.Rows[dgvCupom.RowCount - 1].Selected = true;
            }
            
            // Clearing the field stops a later UpdateUI with no new item from adding the same row
            // again.
            _ultimoItemAdicionado = null;
        }
    }

    /// <summary>
    /// Fills the item panel from the pending item. With no pending item it shows fixed placeholders
    /// and clears the product image. Quantity here has four decimals, so 0.5 becomes 0.5000 in the
    /// current culture's separator, while prices use pt-BR currency.
    /// </summary>
    private void UpdateDetalhesItem()
    {
        if (_ultimoItemAdicionado != null)
        {
            // Converte ValorUnitario (string) para decimal
            decimal vlUnitDecimal = 0;
            // Parsing follows the same rule as the grid: invariant culture, and 0 when the text
            // does not parse.
            if (decimal.TryParse(_ultimoItemAdicionado.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vlUnitDec))
                vlUnitDecimal = vlUnitDec;
            
            var vlUnitFormatado = vlUnitDecimal.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
            var subtotalFormatado = _ultimoItemAdicionado.Subtotal.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
            var qtdFormatada = _ultimoItemAdicionado.Quantidade % 1 == 0 
                ? _ultimoItemAdicionado.Quantidade.ToString("0") 
                : _ultimoItemAdicionado.Quantidade.ToString("0.0000");
            
            lblQtdValor.Text = qtdFormatada;
            lblVlUnitValor.Text = vlUnitFormatado;
            lblTotalItemValor.Text = subtotalFormatado;

            // Produto em destaque + multiplicação menor abaixo
            lblDetalheProdutoNome.Text = _ultimoItemAdicionado.Produto.Nome;
            // For example, 2 units at 3.50 read "2 x R$ 3,50 = R$ 7,00".
            lblDetalheQtdXValor.Text = $"{qtdFormatada} x {vlUnitFormatado} = {subtotalFormatado}";
            lblDetalheProdutoNome.ForeColor = Color.FromArgb(200, 255, 248);  // ciano bem claro para destaque
        }
        else
        {
            // The placeholder texts are fixed pt-BR strings, not values formatted from data.
            lblQtdValor.Text = "1,0000";
            lblVlUnitValor.Text = "R$ 0,00";
            lblTotalItemValor.Text = "R$ 0,00";

            lblDetalheProdutoNome.Text = "Aguardando produto...";
            lblDetalheQtdXValor.Text = "";
            lblDetalheProdutoNome.ForeColor = Color.FromArgb(200, 255, 248);
            ExibirImagemProduto(null);
        }
    }

    private void UpdateTotais()
    {
        // The label shows the running _totalVendaAtual, not a sum taken from the grid rows.
        var culture = new System.Globalization.CultureInfo("pt-BR");
        
        lblSubtotalValor.Text = _totalVendaAtual.ToString("C", culture);  // Formato moeda: R$ 0,10
        
        // Mantém a cor constante em verde
        lblSubtotalValor.ForeColor = Color.Green;
    }

    private void BtnAbrirGavetaManualmente_Click(object sender, EventArgs e)
    {
        try
        {
            // Opens the drawer using the settings read from _configuration. Any failure shows a
            // warning that explains the default printer route and the dedicated COM port option.
            CashDrawer.OpenManualFromConfiguration(_configuration);
            MostrarMensagem("Comando de gaveta enviado.", TipoMensagem.Sucesso);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message + "\n\nPadrão: gaveta pela mesma impressora do cupom (USB). Se usar só COM, em Config → Fiscal marque «Porta COM dedicada».",
                "Gaveta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    #region Botões de Ação - Código Restaurado

    /// <summary>
    /// Asks the fiscal service for the SEFAZ status. A certificate-loading failure is caught on its
    /// own to point to the certificate settings. Any other error is shown with its message.
    /// </summary>
    private void BtnConsultaStatus_Click(object sender, EventArgs e)
    {
        try
        {
            MostrarMensagem("Consultando status da SEFAZ...", TipoMensagem.Info);
            _fiscalService.ConsultarStatusSefaz();
        }
        catch (Evvinor.Exceptions.CarregarCertificadoException)
        {
            MostrarMensagem("Certificado digital não configurado ou inválido. Acesse Configurações > Certificado.", TipoMensagem.Erro);
        }
        catch (Exception ex)
        {
            MostrarMensagem($"Erro ao consultar SEFAZ: {ex.Message}", TipoMensagem.Erro);
        }
    }

    private void BtnConfigSistema_Click(object sender, EventArgs e)
    {
        try
        {
            // Both this window and the scale settings open only when SenhaTecnica.Verificar
            // returns true.
            if (!SenhaTecnica.Verificar(null))
            {
                MostrarMensagem("⛔ Acesso negado — senha técnica incorreta.", TipoMensagem.Aviso);
                return;
            }
            var janela = new ConfigSistemaWindow(_cupomNaoFiscalService);
            janela.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao abrir configurações: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnCadastroClientes_Click(object sender, EventArgs e)
    {
        try
        {
            var janela = new CadastroClienteWindow(_dbHelper);
            janela.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao abrir cadastro de clientes: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Picks the active price list. A local company id of 0 or below stops here with a warning.
    /// Cancelling the selection keeps the current list. Only products added later are repriced,
    /// because repricing happens in AdicionarProdutoNaVenda. Items already in the sale keep their
    /// prices.
    /// </summary>
    private void BtnListaPreco_Click(object sender, EventArgs e)
    {
        try
        {
            var empId = _dbHelper.ObterEmpresaIdLocal();
            if (empId <= 0)
            {
                MessageBox.Show("Não foi possível identificar a empresa no banco local (empresa_id). Faça login e aguarde a sincronização automática.",
                    "Lista de preços",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var listas = _dbHelper.ListarTabelasPrecoDisponiveis(empId);
            using var frm = new FormListaPrecoSelecao(listas, _listaPrecoAtivaId);
            if (frm.ShowDialog(this) != DialogResult.OK)
                return;

            // A null id means no list is active and products use their registered price. A missing
            // name is shown as "—".
            _listaPrecoAtivaId = frm.ListaSelecionadaId;
            _listaPrecoAtivaNome = frm.ListaSelecionadaNome;
            RestaurarMensagemPrincipal();
            var msg = _listaPrecoAtivaId.HasValue
                ? "Lista ativa: " + (_listaPrecoAtivaNome ?? "—")
                : "Preço padrão do cadastro de produtos.";
            MostrarMensagem(msg, TipoMensagem.Sucesso);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao definir lista de preços: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Refuses to open the menu when the TEF service is null or reports itself unavailable.
    /// Settings come from the "Tef" section: Habilitado defaults to false, Provider to "Sitef" and
    /// the timeout to 120. With no configuration, TefSettings keeps its own defaults.
    /// </summary>
    private void BtnMenuTef_Click(object sender, EventArgs e)
    {
        try
        {
            if (_tefService == null || !_tefService.VerificarDisponibilidade())
            {
                MessageBox.Show("TEF não está disponível. Verifique o Provider (SiTef) e as configurações em Config Sistema.", "Menu TEF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var tefSettings = new TefSettings();
            if (_configuration != null)
            {
                var section = _configuration.GetSection("Tef");
                tefSettings.Habilitado = section.GetValue<bool>("Habilitado");
                tefSettings.Provider = section["Provider"] ?? "Sitef";
                tefSettings.TimeoutTransacao = section.GetValue<int>("TimeoutTransacao", 120);
            }
            using var formMenuTef = new FormMenuTef(_tefService, tefSettings);
            formMenuTef.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erro ao abrir menu TEF: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnConfigBalanca_Click(object sender, EventArgs e)
    {
        try
        {
            if (!SenhaTecnica.Verificar(null))
            {
                MostrarMensagem("⛔ Acesso negado — senha técnica incorreta.", TipoMensagem.Aviso);
                return;
            }
            using var formBalanca = new FormConfigBalanca();
            formBalanca.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erro ao abrir configuração de balança: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnConsultaCadastro_Click(object sender, EventArgs e)
    {
        // The info message appears before the query runs. This handler has no error handling of
        // its own.
        MostrarMensagem("Consultando cadastro do contribuinte...", TipoMensagem.Info);
        _fiscalService.ConsultarCadastroContribuinte();
    }

    private void BtnF1_Click(object sender, EventArgs e)
    {
        VerificarCaixaAberto();
    }

    private void BtnF2_Click(object sender, EventArgs e)
    {
        // F2 works as a toggle: it closes an open register and opens a closed one.
        if (_caixaAberto)
            FecharCaixa();
        else
            AbrirCaixa();
    }

    /// <summary>
    /// Opens the register from the values in the WPF dialog. ShowDialog returns a nullable bool,
    /// and only true continues, so both cancel and null abort. On success the top label shows the
    /// open register's id, or keeps its old text if none is found. An opening receipt is then
    /// attempted.
    /// </summary>
    private void AbrirCaixa()
    {
        var win = new PDV.Desktop.Wpf.AbrirCaixaDialog();
        if (!(win.ShowDialog() == true))
            return;

        var valorAbertura = win.ValorAbertura;
        var observacao = win.Observacao;

        var sucesso = _caixaService.AbrirCaixa(Sessao.UsuarioID, valorAbertura, observacao);
        
        if (sucesso)
        {
            _caixaAberto = true;
            var caixaAberto = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);

            // Atualiza o campo do topo com o ID do caixa
            if (caixaAberto != null)
            {
                lblTopCaixa.Text = caixaAberto.Id.ToString();
            }

            AtualizarStatusCaixa("ABERTO", true);
            
            MostrarMensagem($"✓ Caixa aberto com {valorAbertura.ToString("C", new System.Globalization.CultureInfo("pt-BR"))}", TipoMensagem.Sucesso);
            
            TentarImprimirAberturaCaixa(valorAbertura, observacao);
        }
        else
        {
            MostrarMensagem("✗ Erro ao abrir caixa", TipoMensagem.Erro);
        }
    }

    /// <summary>
    /// Closes the register with the totals entered in the closing window, sent along with the
    /// company and user. On success the state and top label are reset, a closing print is attempted
    /// and a confirmation dialog is shown. An exception from the window, the service or the
    /// printing ends in the same error dialog.
    /// </summary>
    private void FecharCaixa()
    {
        // Returns at once when the register is not open, so the closing window is never shown in
        // that state.
        if (!_caixaAberto)
            return;

        var win = new PDV.Desktop.Wpf.FecharCaixaWindow(_dbHelper);
        try
        {
            if (win.ShowDialog() == true)
            {
                var valorFechamento = win.ValorFechamento;
                var valorDinheiro = win.ValorDinheiro;
                var valorCheque   = win.ValorCheque;
                var valorOutros   = win.ValorOutros;

                var sucesso = _caixaService.FecharCaixa(
                    Sessao.WebEmpId,
                    Sessao.UsuarioID,
                    valorFechamento,
                    valorDinheiro,
                    valorCheque,
                    valorOutros);

                if (sucesso)
                {
                    _caixaAberto = false;
                    AtualizarStatusCaixa("FECHADO", false);
                    lblTopCaixa.Text = "-";
                    MostrarMensagem($"✓ Caixa fechado com {valorFechamento.ToString("C", new System.Globalization.CultureInfo("pt-BR"))}", TipoMensagem.Sucesso);

                    FecharCaixaImpressaoHelper.TentarImprimir(
                        null,
                        _dbHelper,
                        _impressaoCaixa,
                        valorFechamento,
                        valorDinheiro);

                    // Mensagem de sucesso do fechamento
                    DialogHelper.Informacao(null, "Fechamento de Caixa", "Caixa fechado com sucesso!");
                }
                else
                {
                    MostrarMensagem("✗ Erro ao fechar caixa", TipoMensagem.Erro);
                }
            }
        }
        catch (Exception ex)
        {
            DialogHelper.Erro(null, "Fechar Caixa", "Não foi possível abrir o fechamento de caixa:\n" + ex.Message);
        }
    }

    private void BtnF4_Click(object sender, EventArgs e)
    {
        try
        {
            // Opens the window for sales without a fiscal document, passing it the database and
            // the fiscal and non-fiscal services.
            var frm = new VendasSemFiscalWindow(_dbHelper, _cupomNaoFiscalService, _fiscalService, _fiscalManager);
            frm.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao abrir Controle de DAV: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs a full manual sync. The product and pending-receipt steps run even when the register
    /// sync fails. The final message depends only on the register result, so a failed register step
    /// is reported as a partial sync.
    /// </summary>
    private async void BtnF5_Click(object sender, EventArgs e)
    {
        MostrarMensagem("Sincronizando com a retaguarda...", TipoMensagem.Info);
        
        if (Sessao.UsuarioID <= 0)
        {
            MostrarMensagem("Usuário não identificado para sincronização", TipoMensagem.Aviso);
            return;
        }

        // A true result marks the register as open locally and updates the status display.
        bool caixaOk = _caixaService.SincronizarAberturaPendente(Sessao.UsuarioID);
        
        if (caixaOk)
        {
            _caixaAberto = true;
            AtualizarStatusCaixa("ABERTO", true);
            MostrarMensagem("✓ Caixa sincronizado com a retaguarda", TipoMensagem.Sucesso);
        }
        else
        {
            MostrarMensagem("⚠ Caixa não sincronizado - verifique a conexão", TipoMensagem.Aviso);
        }
        
        // Called without the silent flag, so every progress and error message shows on screen.
        await SincronizarProdutosAsync();
        await EnviarCuponsPendentesAsync();

        MostrarMensagem(caixaOk ? "✓ Sincronização concluída" : "⚠ Sincronização parcial - verifique o log",
            caixaOk ? TipoMensagem.Sucesso : TipoMensagem.Aviso);
    }

    /// <summary>
    /// Busca produtos, clientes, tipos de pagamento e listas de preço na retaguarda e persiste localmente.
    /// </summary>
    private async Task SincronizarProdutosAsync(bool silencioso = false)
    {
        // If a sync is already running, for example from the automatic timer, this call returns at
        // once. The flag is set before the first await and cleared in finally, so neither an early
        // return nor an exception leaves it stuck.
        if (_sincronizandoProdutos) return;
        _sincronizandoProdutos = true;

        try
        {
            // Without a connection nothing is downloaded and local data stays as it is.
            if (!await _apiClient.VerificarConexaoAsync())
            {
                if (!silencioso)
                    MostrarMensagem("⚠ Sem conexão — produtos não atualizados", TipoMensagem.Aviso);
                return;
            }

            if (!silencioso)
                MostrarMensagem("Atualizando produtos...", TipoMensagem.Info);

            // The three downloads start together. If any of them fails, WhenAll throws and none of
            // the saves below run.
            var produtosTask     = _apiClient.BuscarProdutosAsync();
            var clientesTask     = _apiClient.BuscarClientesAsync();
            var tiposPagTask     = _apiClient.GetTiposPagamentoAsync();

            await Task.WhenAll(produtosTask, clientesTask, tiposPagTask);

            var produtos = await produtosTask;
            if (produtos != null)
            {
                // Progress is reported every 2000 products and at the end, so 4500 products report
                // at 2000, 4000 and 4500. The callback is marshalled through BeginInvoke and
                // skipped when the form has no window handle.
                await _dbHelper.SalvarProdutosAsync(produtos,
                    onProgress: (atual, total) =>
                    {
                        if (!silencioso && (atual == total || atual % 2000 == 0))
                        {
                            if (IsHandleCreated)
                                BeginInvoke(() => MostrarMensagem($"Salvando produtos... {atual}/{total}", TipoMensagem.Info));
                        }
                    });

                if (!silencioso)
                    MostrarMensagem($"✓ {produtos.Count} produto(s) atualizados", TipoMensagem.Sucesso);
                else
                    Logger.Info($"Sincronização automática: {produtos.Count} produto(s) atualizados", "TimerProdutos");
            }

            // These tasks are already finished, so awaiting them only reads their results.
            var clientes = await clientesTask;
            if (clientes != null)
                _dbHelper.SalvarClientes(clientes);

            // Pending clients are synced after the downloaded clients have been saved.
            await SincronizarClientesPendentesAsync(silencioso);

            var tiposPag = await tiposPagTask;
            if (tiposPag != null)
                _dbHelper.SalvarTiposPagamento(tiposPag);

            // Price lists are fetched separately and only when a local company id greater than 0
            // exists.
            var empLista = _dbHelper.ObterEmpresaIdLocal();
            if (empLista > 0)
            {
                var listasApi = await _apiClient.BuscarListasPrecoAsync(empLista);
                if (listasApi != null)
                    _dbHelper.SalvarListasPreco(empLista, listasApi);
            }

            // Invoke restores the main message on the UI thread, and only if the form has a
            // handle.
            if (IsHandleCreated)
                Invoke(RestaurarMensagemPrincipal);
        }
        catch (Exception ex)
        {
            // Errors are always written to the log but shown on screen only in a non-silent run.
            Logger.Error("Erro na sincronização automática de produtos", ex, "SincronizarProdutosAsync");
            if (!silencioso)
                MostrarMensagem($"Erro ao atualizar produtos: {ex.Message}", TipoMensagem.Erro);
        }
        finally
        {
            _sincronizandoProdutos = false;
        }
    }

    #endregion Botões de Ação - Código Restaurado
}
