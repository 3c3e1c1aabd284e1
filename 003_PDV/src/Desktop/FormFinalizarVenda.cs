/*
 * A modal WinForms dialog that collects payments for a sale total. The operator picks a payment
 * method with a button or F1 to F6, types an amount and adds it. Each added payment stores its
 * change at the same index in a parallel list. A discount or surcharge, each guarded by
 * FormSenhaAutorizacao, clears all payments, and a per-person split only changes the suggested
 * amount. Every change goes through AtualizarResumo and PreencherValorComSaldo, so the labels and
 * the suggested value follow SaldoRestante. OK is set only when the balance is within 0.001 of
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Forms.Floating;

namespace PDV.Desktop;

/// <summary>
/// Recebimento da venda (WinForms): uma ou mais formas de pagamento até quitar o total, com
/// desconto e acréscimo (protegidos pela senha de manipulação) e divisão por pessoa. O dinheiro
/// acima do saldo vira troco. Quem chama lê os valores e os pagamentos depois do OK.
/// </summary>
public class FormFinalizarVenda : FormLayoutPadrao
{
    // Os nomes são os que o PDV e o TEF reconhecem (ex.: "Crediário", "TEF POS").
    private static readonly string[] FormasPagamento =
    {
        "Dinheiro", "Cartão de Crédito", "Cartão de Débito", "PIX", "Crediário", "TEF POS"
    };

    private readonly CultureInfo _ptBR = new("pt-BR");
    /// <summary>
    /// Passed to FormSenhaAutorizacao, with null turned into an empty string.
    /// </summary>
    private readonly string? _senhaManipulacao;
    private readonly List<PagamentoItem> _pagamentos = new();
    /// <summary>
    /// Has the same length and index order as _pagamentos. Entry i holds the change produced by
    /// payment i, which is zero for every method except cash over the balance.
    /// </summary>
    private readonly List<decimal> _trocos = new();
    /// <summary>
    /// Index into FormasPagamento; it also chooses the button to highlight and the method name
    /// stored with each payment.
    /// </summary>
    private int _formaSelecionada;
    /// <summary>
    /// Per-person amount from FormDivisaoPessoas; zero means no split. It only caps the suggested
    /// amount and is never cleared by RecomecarPagamentos.
    /// </summary>
    private decimal _valorPorPessoa;

    private readonly Label _lblTotal = new();
    private readonly Label _lblDesconto = new();
    private readonly Label _lblAcrescimo = new();
    private readonly Label _lblValorFinal = new();
    private readonly Label _lblPago = new();
    private readonly Label _lblRestante = new();
    private readonly Label _lblTroco = new();
    private readonly Label _lblForma = new();
    private readonly Label _lblErro = new();
    private readonly TextBox _txtValor = new();
    private readonly ListBox _lstPagamentos = new();
    private readonly Button[] _btnFormas = new Button[FormasPagamento.Length];
    private readonly Button _btnConfirmar;

    public decimal ValorTotal { get; }
    public decimal ValorDesconto { get; private set; }
    public decimal ValorAcrescimo { get; private set; }
    /// <summary>
    /// At most one of the discount and the surcharge is non-zero, because applying either one
    /// resets the other. For example, a 100.00 total with a 10.00 discount gives 90.00.
    /// </summary>
    public decimal ValorFinal => ValorTotal - ValorDesconto + ValorAcrescimo;
    public decimal Troco => _trocos.Sum();
    /// <summary>
    /// Reports the method of the first payment only, or an empty string when none was added.
    /// </summary>
    public string FormaPagamentoSelecionada => _pagamentos.Count > 0 ? _pagamentos[0].FormaPagamento : string.Empty;
    public List<PagamentoItem> Pagamentos => _pagamentos;

    /// <summary>
    /// Stored payment values never include change, because the excess is split off in
    /// AdicionarPagamento. The balance therefore reaches zero rather than going negative after a
    /// cash overpayment.
    /// </summary>
    private decimal SaldoRestante => ValorFinal - _pagamentos.Sum(p => p.Valor);

    public FormFinalizarVenda(decimal total, string? senhaManipulacao)
    {
        ValorTotal = total;
        _senhaManipulacao = senhaManipulacao;

        Text = "Finalizar Venda";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 560);
        BackColor = Color.FromArgb(30, 30, 50);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        KeyDown += FormFinalizarVenda_KeyDown;

        Controls.Add(new Label
        {
            Text = "FINALIZAR VENDA",
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 46
        });

        // Resumo (coluna esquerda)
        int y = 56;
        // Lays out one label and value row at the running y, then moves down 40 pixels for fonts
        // above 12 and 30 otherwise, so the larger A PAGAR and Troco rows get more room.
        void Linha(string rotulo, Label valor, float tamanho = 11f)
        {
            Controls.Add(new Label { Text = rotulo, Location = new Point(20, y), Size = new Size(120, 28), Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleLeft });
            valor.Location = new Point(140, y);
            valor.Size = new Size(170, 28);
            valor.Font = new Font("Segoe UI", tamanho, FontStyle.Bold);
            valor.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(valor);
            y += tamanho > 12 ? 40 : 30;
        }
        Linha("Total:", _lblTotal);
        Linha("Desconto:", _lblDesconto);
        Linha("Acréscimo:", _lblAcrescimo);
        Linha("A PAGAR:", _lblValorFinal, 16f);
        Linha("Pago:", _lblPago);
        Linha("Restante:", _lblRestante);
        Linha("Troco:", _lblTroco, 14f);

        // Formas de pagamento (coluna direita)
        for (int i = 0; i < FormasPagamento.Length; i++)
        {
            // The loop variable is copied so each click handler keeps its own index. Buttons fall
            // into two columns, by i % 2, and three rows, by i / 2.
            int indice = i;
            var btn = new Button
            {
                Text = $"F{i + 1}  {FormasPagamento[i]}",
                Location = new Point(330 + (i % 2) * 156, 56 + (i / 2) * 50),
                Size = new Size(150, 44),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (_, _) => SelecionarForma(indice);
            _btnFormas[i] = btn;
            Controls.Add(btn);
        }

        _lblForma.Location = new Point(330, 212);
        _lblForma.Size = new Size(306, 22);
        Controls.Add(_lblForma);
        _txtValor.Location = new Point(330, 236);
        _txtValor.Size = new Size(200, 36);
        _txtValor.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
        _txtValor.TextAlign = HorizontalAlignment.Right;
        Controls.Add(_txtValor);
        var btnAdicionar = CriarBotao("+ Adicionar", Color.FromArgb(21, 101, 192), new Point(536, 236), new Size(100, 37));
        btnAdicionar.Click += (_, _) => AdicionarPagamento();

        _lstPagamentos.Location = new Point(330, 284);
        _lstPagamentos.Size = new Size(306, 130);
        _lstPagamentos.BackColor = Color.FromArgb(50, 50, 70);
        _lstPagamentos.ForeColor = Color.White;
        _lstPagamentos.BorderStyle = BorderStyle.None;
        _lstPagamentos.TabStop = false;
        Controls.Add(_lstPagamentos);

        CriarBotao("Ctrl+D Desconto", Color.FromArgb(55, 71, 79), new Point(20, 430), new Size(150, 38)).Click += (_, _) => AbrirDesconto();
        CriarBotao("Ctrl+A Acréscimo", Color.FromArgb(55, 71, 79), new Point(176, 430), new Size(150, 38)).Click += (_, _) => AbrirAcrescimo();
        CriarBotao("Ctrl+P Dividir", Color.FromArgb(55, 71, 79), new Point(332, 430), new Size(150, 38)).Click += (_, _) => AbrirDivisao();
        CriarBotao("Del Remover pgto.", Color.FromArgb(55, 71, 79), new Point(488, 430), new Size(148, 38)).Click += (_, _) => RemoverPagamento();

        _lblErro.Location = new Point(20, 474);
        _lblErro.Size = new Size(616, 24);
        _lblErro.ForeColor = Color.FromArgb(255, 160, 150);
        Controls.Add(_lblErro);

        _btnConfirmar = CriarBotao("✔ F10 - Confirmar", Color.FromArgb(27, 94, 32), new Point(330, 506), new Size(150, 44));
        _btnConfirmar.Click += (_, _) => Confirmar();
        CriarBotao("✖ ESC - Cancelar", Color.FromArgb(183, 28, 28), new Point(486, 506), new Size(150, 44)).Click += (_, _) => Cancelar();

        Shown += (_, _) => { _txtValor.Focus(); _txtValor.SelectAll(); };
        // Runs after every control exists, because SelecionarForma paints the buttons and fills
        // _txtValor from the balance.
        SelecionarForma(0);
        AtualizarResumo();
    }

    private Button CriarBotao(string texto, Color cor, Point local, Size tamanho)
    {
        var btn = new Button
        {
            Text = texto,
            Location = local,
            Size = tamanho,
            FlatStyle = FlatStyle.Flat,
            BackColor = cor,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btn.FlatAppearance.BorderSize = 0;
        Controls.Add(btn);
        return btn;
    }

    private void SelecionarForma(int indice)
    {
        // An out-of-range index is ignored and leaves the current selection unchanged.
        if (indice < 0 || indice >= FormasPagamento.Length) return;
        _formaSelecionada = indice;
        for (int i = 0; i < _btnFormas.Length; i++)
            _btnFormas[i].BackColor = i == indice ? Color.FromArgb(21, 101, 192) : Color.FromArgb(55, 55, 75);
        _lblForma.Text = "Valor em " + FormasPagamento[indice] + " (ENTER adiciona):";
        PreencherValorComSaldo();
        _txtValor.Focus();
        _txtValor.SelectAll();
    }

    private void PreencherValorComSaldo()
    {
        var saldo = SaldoRestante;
        // With a split active, the suggestion is the smaller of the per-person amount and the
        // balance. For example, 50.00 per person against a balance of 120.00 suggests 50.00, while
        // a balance of 30.00 suggests 30.00. A balance of zero or less leaves the box empty.
        var valor = _valorPorPessoa > 0 && saldo > 0 ? Math.Min(_valorPorPessoa, saldo) : saldo;
        _txtValor.Text = valor > 0 ? valor.ToString("F2", _ptBR) : string.Empty;
    }

    private void AdicionarPagamento()
    {
        var forma = FormasPagamento[_formaSelecionada];
        // The comma becomes a dot before invariant parsing, so "12,50" reads as 12.50. Text that
        // does not parse, and any value of zero or less, is rejected with a message.
        if (!decimal.TryParse(_txtValor.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) || valor <= 0)
        {
            MostrarErro("Informe um valor válido maior que zero.");
            return;
        }

        var saldo = SaldoRestante;
        if (saldo <= 0.001m)
        {
            MostrarErro("A conta já está quitada.");
            return;
        }

        // Só o dinheiro pode passar do saldo: o excesso vira troco.
        var troco = 0m;
        // The 0.001 tolerance absorbs tiny decimal remainders. For example, cash of 50.00 against
        // a balance of 37.50 stores 37.50 with change of 12.50, while card over the balance is
        // refused.
        if (valor > saldo + 0.001m)
        {
            if (forma != "Dinheiro")
            {
                MostrarErro($"O valor em {forma} não pode passar do saldo restante ({saldo.ToString("C", _ptBR)}).");
                return;
            }
            troco = valor - saldo;
            valor = saldo;
        }

        // Both lists grow together; RemoverPagamento and RecomecarPagamentos keep them in step.
        _pagamentos.Add(new PagamentoItem(forma, valor));
        _trocos.Add(troco);
        AtualizarResumo();
        PreencherValorComSaldo();
        if (SaldoRestante <= 0.001m) _btnConfirmar.Focus();
        else { _txtValor.Focus(); _txtValor.SelectAll(); }
    }

    private void RemoverPagamento()
    {
        var indice = _lstPagamentos.SelectedIndex;
        // Without a selection, the last payment is removed; with no payments at all, nothing
        // happens.
        if (indice < 0) indice = _pagamentos.Count - 1;
        if (indice < 0) return;
        _pagamentos.RemoveAt(indice);
        _trocos.RemoveAt(indice);
        AtualizarResumo();
        PreencherValorComSaldo();
    }

    private void AbrirDesconto()
    {
        if (!Autorizar("Aplicar Desconto")) return;
        // The dialog is given ValorTotal, not ValorFinal. The returned discount is capped at the
        // total, so the final value cannot drop below zero.
        using var frm = new FormAplicarValor(ValorTotal, false);
        if (frm.ShowDialog(this) != DialogResult.OK) return;
        ValorDesconto = Math.Min(frm.ValorResultado, ValorTotal);
        ValorAcrescimo = 0;
        RecomecarPagamentos();
    }

    private void AbrirAcrescimo()
    {
        if (!Autorizar("Aplicar Acréscimo")) return;
        using var frm = new FormAplicarValor(ValorTotal, true);
        if (frm.ShowDialog(this) != DialogResult.OK) return;
        ValorAcrescimo = frm.ValorResultado;
        ValorDesconto = 0;
        RecomecarPagamentos();
    }

    private bool Autorizar(string operacao)
    {
        // Sem senha configurada, FormSenhaAutorizacao libera direto.
        using var frm = new FormSenhaAutorizacao(operacao, _senhaManipulacao ?? "");
        return frm.ShowDialog(this) == DialogResult.OK;
    }

    private void AbrirDivisao()
    {
        // The split starts from ValorFinal, so a discount or surcharge applied earlier is
        // included.
        using var frm = new FormDivisaoPessoas(ValorFinal);
        if (frm.ShowDialog(this) != DialogResult.OK) return;
        _valorPorPessoa = frm.ValorSelecionado;
        PreencherValorComSaldo();
        _txtValor.Focus();
        _txtValor.SelectAll();
    }

    /// <summary>Desconto e acréscimo mudam o total: os pagamentos lançados são refeitos.</summary>
    private void RecomecarPagamentos()
    {
        // Both lists are cleared together, because any amount added before no longer matches the
        // new final value.
        _pagamentos.Clear();
        _trocos.Clear();
        AtualizarResumo();
        PreencherValorComSaldo();
        _txtValor.Focus();
        _txtValor.SelectAll();
    }

    private void AtualizarResumo()
    {
        _lstPagamentos.Items.Clear();
        for (int i = 0; i < _pagamentos.Count; i++)
        {
            var p = _pagamentos[i];
            // Change shows beside the payment that produced it, using the _trocos entry at the
            // same index.
            var troco = _trocos[i] > 0 ? $"  (troco {_trocos[i].ToString("C", _ptBR)})" : "";
            _lstPagamentos.Items.Add($"{p.FormaPagamento}: {p.Valor.ToString("C", _ptBR)}{troco}");
        }

        var saldo = SaldoRestante;
        _lblTotal.Text = ValorTotal.ToString("C", _ptBR);
        _lblDesconto.Text = ValorDesconto > 0 ? "- " + ValorDesconto.ToString("C", _ptBR) : "R$ 0,00";
        _lblAcrescimo.Text = ValorAcrescimo > 0 ? "+ " + ValorAcrescimo.ToString("C", _ptBR) : "R$ 0,00";
        _lblValorFinal.Text = ValorFinal.ToString("C", _ptBR);
        _lblPago.Text = _pagamentos.Sum(p => p.Valor).ToString("C", _ptBR);
        // Within 0.001 of zero, the balance shows as R$ 0,00 and switches to the settled colour.
        _lblRestante.Text = saldo > 0.001m ? saldo.ToString("C", _ptBR) : "R$ 0,00";
        _lblRestante.ForeColor = saldo > 0.001m ? Color.FromArgb(255, 220, 120) : Color.FromArgb(178, 255, 230);
        _lblTroco.Text = Troco.ToString("C", _ptBR);
        _lblTroco.ForeColor = Troco > 0 ? Color.FromArgb(178, 255, 230) : Color.White;
        _lblErro.Text = "";
    }

    private void Confirmar()
    {
        // Valor digitado e ainda não lançado entra como pagamento da forma selecionada.
        if (SaldoRestante > 0.001m && !string.IsNullOrWhiteSpace(_txtValor.Text))
            AdicionarPagamento();

        if (_pagamentos.Count == 0)
        {
            MostrarErro("Adicione pelo menos uma forma de pagamento.");
            return;
        }
        if (SaldoRestante > 0.001m)
        {
            MostrarErro($"Saldo restante: {SaldoRestante.ToString("C", _ptBR)}. Adicione mais pagamentos.");
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void Cancelar()
    {
        // Confirmation is asked only when at least one payment was already added; otherwise the
        // dialog closes at once.
        if (_pagamentos.Count > 0 && MessageBox.Show(this,
                "Deseja realmente cancelar a finalização da venda?\n\nOs pagamentos já adicionados serão perdidos.",
                "Confirmar cancelamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void MostrarErro(string mensagem) => _lblErro.Text = mensagem;

    private void FormFinalizarVenda_KeyDown(object? sender, KeyEventArgs e)
    {
        bool tratado = true;
        if (e.Control && e.KeyCode == Keys.D) AbrirDesconto();
        else if (e.Control && e.KeyCode == Keys.A) AbrirAcrescimo();
        else if (e.Control && e.KeyCode == Keys.P) AbrirDivisao();
        else if (e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F6) SelecionarForma(e.KeyCode - Keys.F1);
        else if (e.KeyCode == Keys.F10) Confirmar();
        else if (e.KeyCode == Keys.Escape) Cancelar();
        else if (e.KeyCode == Keys.Delete && _lstPagamentos.Focused) RemoverPagamento();
        else if (e.KeyCode == Keys.Enter && _txtValor.Focused) AdicionarPagamento();
        else if (e.KeyCode == Keys.Enter && _btnConfirmar.Focused) Confirmar();
        else tratado = false;

        if (tratado)
        {
            // Marking the key handled and suppressing it keeps the focused control from also
            // getting it. Without this, a shortcut letter such as D would be typed into the amount
            // box.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
}
