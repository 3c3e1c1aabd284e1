/*
 * Drives the cash-register closing dialog. The window creates the view model and calls Carregar
 * once it has loaded. Carregar fetches one shift preview from the database and turns it into KPI
 * cards, two summary tables, payment-method rows with percentage shares and the VendasSemFiscal
 * list. The counted-cash text starts at the expected drawer balance, and every edit to it
 * recomputes the difference from that balance. On confirm, the window re-parses the four amount
 * fields, asks again when a difference is flagged, then exposes the parsed amounts through its
 * public properties and closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Application.DTOs.Caixa;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    /// <summary>Tela "Fechar caixa" – resumo do turno, formas de pagamento e divergência da gaveta.</summary>
    public class FecharCaixaViewModel : ObservableObject
    {
        /// <summary>
        /// All currency, N2 formatting and parsing go through pt-BR, so amounts use a comma as the
        /// decimal separator, which is why the initial texts are "0,00".
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private readonly DatabaseHelper _db;

        /// <summary>
        /// Starts as an empty preview so bindings can read it before Carregar; a default
        /// DataAbertura makes the date-based properties show "—".
        /// </summary>
        private PreviewFechamentoCaixa _preview = new PreviewFechamentoCaixa();
        private string _fechamentoText = "0,00";
        private string _dinheiroText = "0,00";
        private string _chequeText = "0,00";
        private string _outrosText = "0,00";
        private string _divergenciaText = "R$ 0,00";
        private bool _temDivergencia;
        private bool _divergenciaPositiva;

        /// <summary>
        /// The Montar methods and Carregar clear and refill these instances rather than replacing
        /// them, so the bound collections stay the same objects.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ResumoLinha> ResumoVendas { get; } = new System.Collections.ObjectModel.ObservableCollection<ResumoLinha>();
        public System.Collections.ObjectModel.ObservableCollection<ResumoLinha> ResumoGaveta { get; } = new System.Collections.ObjectModel.ObservableCollection<ResumoLinha>();
        public System.Collections.ObjectModel.ObservableCollection<FormaLinha> FormasPagamento { get; } = new System.Collections.ObjectModel.ObservableCollection<FormaLinha>();
        public System.Collections.ObjectModel.ObservableCollection<VendaLinha> VendasSemFiscal { get; } = new System.Collections.ObjectModel.ObservableCollection<VendaLinha>();
        public System.Collections.ObjectModel.ObservableCollection<KpiFechamentoCaixa> Kpis { get; } = new System.Collections.ObjectModel.ObservableCollection<KpiFechamentoCaixa>();
        public RankingProdutosViewModel Ranking { get; } = new RankingProdutosViewModel("do turno", "turno", "Nenhum produto vendido neste turno");

        public FecharCaixaViewModel(DatabaseHelper dbHelper) { _db = dbHelper; }

        public event Action<string, string, bool> Mensagem;

        /// <summary>
        /// These derived properties raise no change notice of their own; Carregar raises them by
        /// name after rebuilding FormasPagamento and VendasSemFiscal.
        /// </summary>
        public string TotalFormasText => FormasPagamento.Sum(f => f.TotalNumero).ToString("C", Br);
        public bool SemFormas => FormasPagamento.Count == 0;
        public bool SemVendasSemFiscal => VendasSemFiscal.Count == 0;
        public string QtdFormasText => FormasPagamento.Count.ToString();
        public string QtdVendasSemFiscalText => VendasSemFiscal.Count.ToString();

        // ---------- Sidecard: dados do turno ----------
        public string Operador => _preview.Operador;
        public string NumeroCaixa => _preview.NumeroCaixa > 0 ? _preview.NumeroCaixa.ToString() : "—";
        public string DataAberturaText => _preview.DataAbertura != default ? _preview.DataAbertura.ToString("dd/MM/yyyy HH:mm", Br) : "—";
        /// <summary>
        /// Recomputed from the current time on each read. For example, 26 h 30 min open gives "1d
        /// 2h 30min", 90 minutes gives "1h 30min", and under a minute is shown as "1 min" rather
        /// than "0 min".
        /// </summary>
        public string TempoAberto
        {
            get
            {
                if (_preview.DataAbertura == default) return "—";
                var t = DateTime.Now - _preview.DataAbertura;
                if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}min";
                if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}min";
                return $"{Math.Max(1, (int)t.TotalMinutes)} min";
            }
        }
        public string Periodo => _preview.DataAbertura != default
            ? $"{_preview.DataAbertura:dd/MM/yyyy HH:mm} → {DateTime.Now:dd/MM/yyyy HH:mm}"
            : DateTime.Now.ToString("dd/MM/yyyy", Br);
        public string ResumoCupons => $"{_preview.QuantidadeVendas} cupons · {_preview.QuantidadeNfce} NFC-e · {_preview.QuantidadeDav} DAV";
        public string SaldoEsperadoText => _preview.SaldoDinheiroEsperado.ToString("C", Br);
        public string DinheiroSistemaText => _preview.ValorDinheiroSistema.ToString("C", Br);
        public string ValorAberturaText => _preview.ValorAbertura.ToString("C", Br);
        public string TotalSuprimentoText => _preview.TotalSuprimento.ToString("C", Br);
        public string TotalSangriaText => _preview.TotalSangria.ToString("C", Br);
        public string TotalTrocoText => _preview.TotalTroco.ToString("C", Br);

        public string FechamentoText { get => _fechamentoText; set => SetProperty(ref _fechamentoText, value); }
        /// <summary>
        /// Only the counted-cash text triggers a divergence update; cheque and other amounts never
        /// take part in the drawer comparison.
        /// </summary>
        public string DinheiroText { get => _dinheiroText; set { if (SetProperty(ref _dinheiroText, value)) AtualizarDivergencia(); } }
        public string ChequeText { get => _chequeText; set => SetProperty(ref _chequeText, value); }
        public string OutrosText { get => _outrosText; set => SetProperty(ref _outrosText, value); }
        public string DivergenciaText { get => _divergenciaText; private set => SetProperty(ref _divergenciaText, value); }
        public bool TemDivergencia { get => _temDivergencia; private set => SetProperty(ref _temDivergencia, value); }
        public bool DivergenciaPositiva { get => _divergenciaPositiva; private set => SetProperty(ref _divergenciaPositiva, value); }
        /// <summary>
        /// Reads both flags, so AtualizarDivergencia raises this title by hand after setting them.
        /// </summary>
        public string DivergenciaTitulo => TemDivergencia ? (DivergenciaPositiva ? "Sobra na gaveta" : "Falta na gaveta") : "Gaveta confere";

        /// <summary>
        /// Text that does not parse counts as zero, so the divergence then equals the negative
        /// expected balance.
        /// </summary>
        public decimal ValorDinheiroInformado => ParseDecimal(_dinheiroText);
        /// <summary>
        /// A positive value means more cash than expected. For example, an expected 150,00 with
        /// "148,50" typed gives -1,50, which shows as "Falta na gaveta".
        /// </summary>
        public decimal Divergencia => ValorDinheiroInformado - _preview.SaldoDinheiroEsperado;

        public void Carregar()
        {
            try
            {
                // The whole view depends on this preview, so it must be loaded before any Montar
                // call or the pre-filled texts. A null user name is passed as an empty string.
                _preview = _db.BuscarPreviewFechamentoCaixa(Sessao.UsuarioID, Sessao.UsuarioNome ?? "");
                MontarKpis();
                MontarResumo();
                MontarFormas();
                Ranking.Carregar(_preview.ProdutosVendidos);

                // Sums every payment form whose name is non-empty, does not contain "DINHEIRO" in
                // any case, and is not exactly "1". That sum becomes the suggested "other" amount.
                decimal outros = _preview.FormasPagamento
                    .Where(f => !string.IsNullOrEmpty(f.Item1) && !f.Item1.Contains("DINHEIRO", StringComparison.OrdinalIgnoreCase) && f.Item1 != "1")
                    .Sum(f => f.Item2);

                FechamentoText = _preview.VendaLiquida.ToString("N2", Br);
                // Pre-filling with the expected balance makes the initial divergence zero, so the
                // user only edits the field when the count differs.
                DinheiroText = _preview.SaldoDinheiroEsperado.ToString("N2", Br);
                // The cheque amount is always reset to zero on load, whatever the preview holds.
                ChequeText = "0,00";
                OutrosText = outros.ToString("N2", Br);

                VendasSemFiscal.Clear();
                foreach (VendaSemFiscal v in _preview.VendasSemFiscal)
                    VendasSemFiscal.Add(new VendaLinha(v));

                // These properties all read _preview, which raises nothing when it is replaced, so
                // each one is announced here.
                OnPropertyChanged(nameof(Operador)); OnPropertyChanged(nameof(NumeroCaixa)); OnPropertyChanged(nameof(DataAberturaText));
                OnPropertyChanged(nameof(TempoAberto)); OnPropertyChanged(nameof(Periodo)); OnPropertyChanged(nameof(ResumoCupons));
                OnPropertyChanged(nameof(SaldoEsperadoText)); OnPropertyChanged(nameof(DinheiroSistemaText));
                OnPropertyChanged(nameof(ValorAberturaText)); OnPropertyChanged(nameof(TotalSuprimentoText)); OnPropertyChanged(nameof(TotalSangriaText)); OnPropertyChanged(nameof(TotalTrocoText));
                OnPropertyChanged(nameof(TotalFormasText)); OnPropertyChanged(nameof(SemFormas)); OnPropertyChanged(nameof(QtdFormasText));
                OnPropertyChanged(nameof(SemVendasSemFiscal)); OnPropertyChanged(nameof(QtdVendasSemFiscalText));

                // Called again because the DinheiroText setter only recomputes when SetProperty
                // reports a change. A reload with the same expected balance would otherwise leave
                // the flags stale.
                AtualizarDivergencia();
            }
            catch (Exception ex)
            {
                // Load errors go out through the Mensagem event, which the window shows as an
                // error dialog. The rest of the view keeps whatever state it had reached.
                Mensagem?.Invoke("Erro", "Erro ao carregar dados para fechamento: " + ex.Message, true);
            }
        }

        private void MontarKpis()
        {
            Kpis.Clear();
            Kpis.Add(new KpiFechamentoCaixa("Venda líquida", _preview.VendaLiquida.ToString("C", Br), "\uE7BF", TomLinha.Destaque));
            Kpis.Add(new KpiFechamentoCaixa("Cupons", _preview.QuantidadeVendas.ToString(), "\uE8A5", TomLinha.Positivo, $"{_preview.QuantidadeNfce} NFC-e · {_preview.QuantidadeDav} DAV"));
            Kpis.Add(new KpiFechamentoCaixa("Dinheiro das vendas", _preview.ValorDinheiroSistema.ToString("C", Br), "\uE8A1", TomLinha.Aviso));
            Kpis.Add(new KpiFechamentoCaixa("Saldo esperado na gaveta", _preview.SaldoDinheiroEsperado.ToString("C", Br), "\uE825", TomLinha.Info));
        }

        private void MontarResumo()
        {
            ResumoVendas.Clear();
            ResumoVendas.Add(new ResumoLinha("Venda bruta", _preview.VendaBruta, "\uE7BF", "", "Soma dos itens vendidos", TomLinha.Neutro));
            // The "−" here is the same minus character that ResumoLinha tests for; a plain hyphen
            // would not get the sign prefix.
            ResumoVendas.Add(new ResumoLinha("Descontos", _preview.Desconto, "\uE738", "−", null, _preview.Desconto > 0 ? TomLinha.Negativo : TomLinha.Neutro));
            ResumoVendas.Add(new ResumoLinha("Acréscimos", _preview.Acrescimo, "\uE710", "+", "Inclui a taxa de serviço das mesas", _preview.Acrescimo > 0 ? TomLinha.Positivo : TomLinha.Neutro));
            ResumoVendas.Add(new ResumoLinha("Venda líquida", _preview.VendaLiquida, "\uE8EF", "=", null, TomLinha.Destaque));

            ResumoGaveta.Clear();
            ResumoGaveta.Add(new ResumoLinha("Valor de abertura", _preview.ValorAbertura, "\uE825", "", null, TomLinha.Neutro));
            // The hint names the change amount given back only when it is positive; otherwise a
            // generic hint is used.
            ResumoGaveta.Add(new ResumoLinha("Dinheiro das vendas", _preview.ValorDinheiroSistema, "\uE8A1", "+", _preview.TotalTroco > 0 ? "Já sem o troco concedido (" + _preview.TotalTroco.ToString("C", Br) + ")" : "Já sem o troco concedido", _preview.ValorDinheiroSistema > 0 ? TomLinha.Positivo : TomLinha.Neutro));
            ResumoGaveta.Add(new ResumoLinha("Suprimentos", _preview.TotalSuprimento, "\uE710", "+", null, _preview.TotalSuprimento > 0 ? TomLinha.Positivo : TomLinha.Neutro));
            ResumoGaveta.Add(new ResumoLinha("Sangrias", _preview.TotalSangria, "\uE738", "−", null, _preview.TotalSangria > 0 ? TomLinha.Negativo : TomLinha.Neutro));
            ResumoGaveta.Add(new ResumoLinha("Saldo esperado na gaveta", _preview.SaldoDinheiroEsperado, "\uE8EF", "=", null, TomLinha.Destaque));
        }

        private void MontarFormas()
        {
            FormasPagamento.Clear();
            // Zero entries are dropped, but negative ones are kept.
            var linhas = _preview.FormasPagamento.Where(f => f.Item2 != 0).ToList();
            // When no method has a non-zero value but there was a positive net sale, a single row
            // carrying the net sale stands in, so the section is not left empty.
            if (linhas.Count == 0 && _preview.VendaLiquida > 0)
                linhas.Add(("Vendas (total do período)", _preview.VendaLiquida));
            // Percentages are taken against the sum of the kept rows, not against net sales. Rows
            // are then ordered by value, largest first.
            decimal total = linhas.Sum(f => f.Item2);
            foreach ((string forma, decimal valor) in linhas.OrderByDescending(f => f.Item2))
                FormasPagamento.Add(new FormaLinha(forma, valor, total));
        }

        private void AtualizarDivergencia()
        {
            decimal d = Divergencia;
            // A difference under one cent is treated as none. For example, "150,004" against 150
            // gives 0.004, which flags no divergence.
            TemDivergencia = Math.Abs(d) >= 0.01m;
            DivergenciaPositiva = d > 0;
            DivergenciaText = d.ToString("C", Br);
            OnPropertyChanged(nameof(DivergenciaTitulo));
        }

        /// <summary>
        /// Accepts any number style in pt-BR, such as "1.234,56". Invalid text yields 0 instead of
        /// an error.
        /// </summary>
        private static decimal ParseDecimal(string texto) => decimal.TryParse(texto, NumberStyles.Any, Br, out decimal v) ? v : 0m;
    }

    /// <summary>Tom (cor) de um KPI ou de uma linha do resumo do fechamento.</summary>
    public enum TomLinha { Neutro, Positivo, Negativo, Destaque, Aviso, Info }

    /// <summary>KPI no topo do fechamento.</summary>
    public class KpiFechamentoCaixa
    {
        /// <summary>
        /// A null subtitle becomes an empty string, so TemSubtitulo is false for it.
        /// </summary>
        public KpiFechamentoCaixa(string titulo, string valor, string icone, TomLinha tom, string? subtitulo = null)
        {
            Titulo = titulo; Valor = valor; Icone = icone; Tom = tom; Subtitulo = subtitulo ?? "";
        }
        public string Titulo { get; }
        public string Valor { get; }
        public string Icone { get; }
        public TomLinha Tom { get; }
        public string Subtitulo { get; }
        public bool TemSubtitulo => !string.IsNullOrWhiteSpace(Subtitulo);
    }

    /// <summary>Linha do resumo do fechamento (vendas / gaveta).</summary>
    public class ResumoLinha
    {
        public ResumoLinha(string descricao, decimal valor, string icone, string sinal = "", string? dica = null, TomLinha tom = TomLinha.Neutro)
        {
            Descricao = descricao;
            string numero = valor.ToString("C", Br);
            // The sign is prefixed only for "+" or "−" and a non-zero value. For example, a
            // discount of 12.5 gives "− R$ 12,50", while 0 or the "=" sign give just the currency
            // text.
            Valor = (sinal == "+" || sinal == "−") && valor != 0 ? sinal + " " + numero : numero;
            Icone = icone;
            Dica = dica ?? string.Empty;
            Tom = tom;
        }
        public string Descricao { get; }
        public string Valor { get; }
        public string Icone { get; }
        public string Dica { get; }
        public bool TemDica => Dica.Length > 0;
        public TomLinha Tom { get; }
        /// <summary>
        /// Rows built with the Destaque tone are the ones reported as totals.
        /// </summary>
        public bool Total => Tom == TomLinha.Destaque;
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    }

    /// <summary>Linha de "Vendas por forma de pagamento" com barra proporcional.</summary>
    public class FormaLinha
    {
        public FormaLinha(string forma, decimal total, decimal totalGeral)
        {
            // A blank name is shown as "Não identificada", and other names are trimmed.
            Forma = string.IsNullOrWhiteSpace(forma) ? "Não identificada" : forma.Trim();
            TotalNumero = total;
            Total = total.ToString("C", Br);
            // Rounded to one decimal place. For example, 30 of 90 gives 33.3 and shows as "33,3%
            // do total". A zero or negative grand total gives 0.
            Percentual = totalGeral > 0 ? (double)Math.Round(total / totalGeral * 100m, 1) : 0;
            Icone = IconeDaForma(Forma);
        }
        public string Forma { get; }
        public decimal TotalNumero { get; }
        public string Total { get; }
        /// <summary>0–100.</summary>
        public double Percentual { get; }
        public string PercentualTexto => Percentual.ToString("0.#", Br) + "% do total";
        public string Icone { get; }

        private static string IconeDaForma(string forma)
        {
            // Uppercases the name and folds É, Á, Ã and Ç so that accented and plain spellings
            // match. Checks run in order and the first hit wins: "Cartão Crédito" becomes "CARTAO
            // CREDITO" and gets the card icon, while a name containing both "VALE" and "CARTAO"
            // gets the VALE icon.
            string f = forma.ToUpperInvariant().Replace('É', 'E').Replace('Á', 'A').Replace('Ã', 'A').Replace('Ç', 'C');
            if (f.Contains("PIX")) return "\uE8AB";
            if (f.Contains("DINHEIRO")) return "\uE8A1";
            if (f.Contains("CREDIARIO") || f.Contains("LOJA")) return "\uE82D";
            if (f.Contains("VALE")) return "\uE8EC";
            if (f.Contains("CARTAO") || f.Contains("CREDITO") || f.Contains("DEBITO") || f.Contains("TEF")) return "\uE8C7";
            return "\uE8EF";
        }
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    }

    /// <summary>Janela do fechamento de caixa – resume o turno, mostra as formas de pagamento e a divergência da gaveta.</summary>
    public partial class FecharCaixaWindow : Window
    {
        private readonly FecharCaixaViewModel _vm;
        /// <summary>
        /// These four values are set only in Confirmar_Click, just before DialogResult becomes
        /// true, so the caller should read them only after a confirmed dialog.
        /// </summary>
        public decimal ValorFechamento { get; private set; }
        public decimal ValorDinheiro { get; private set; }
        public decimal ValorCheque { get; private set; }
        public decimal ValorOutros { get; private set; }

        public FecharCaixaWindow(DatabaseHelper dbHelper)
        {
            AppNavigationHelper.GarantirAplicacaoWpf();
            InitializeComponent();
            _vm = new FecharCaixaViewModel(dbHelper);
            _vm.Mensagem += OnMensagem;
            DataContext = _vm;

            // Loading runs once the window is shown. Focus then goes to the counted-cash box with
            // its text selected, so typing replaces the pre-filled expected balance.
            Loaded += (_, _) =>
            {
                try { _vm.Carregar(); }
                catch (Exception ex) { OnMensagem("Erro", "Erro ao carregar dados para fechamento: " + ex.Message, true); }
                TxtDinheiro.Focus(); TxtDinheiro.SelectAll();
            };
            PreviewKeyDown += (_, e) =>
            {
                // When a key arrives as Key.System, the real key is read from SystemKey, which
                // lets F10 and Alt combinations be matched.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                // Escape cancels the dialog with a false result.
                if (key == Key.Escape) { DialogResult = false; e.Handled = true; return; }
                // F10 runs the same confirm path as the button, including validation and the
                // divergence question.
                if (key == Key.F10) { e.Handled = true; Confirmar_Click(this, new RoutedEventArgs()); }
            };
        }

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            if (erro) DialogHelper.Erro(this, titulo, mensagem);
            else DialogHelper.Informacao(this, titulo, mensagem);
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // All four fields must parse as pt-BR numbers. Unlike ParseDecimal, a failure here
            // blocks closing instead of counting as zero.
            if (!decimal.TryParse(_vm.FechamentoText, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out decimal fechamento)
                || !decimal.TryParse(_vm.DinheiroText, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out decimal dinheiro)
                || !decimal.TryParse(_vm.ChequeText, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out decimal cheque)
                || !decimal.TryParse(_vm.OutrosText, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out decimal outros))
            {
                DialogHelper.Aviso(this, "Aviso", "Por favor, informe valores válidos para todos os campos.");
                return;
            }

            // The flag comes from the view model's last recompute, which depends only on the
            // counted-cash text. Declining the question keeps the dialog open.
            if (_vm.TemDivergencia)
            {
                string msg = "Há divergência de " + _vm.DivergenciaText + " entre o dinheiro contado e o saldo esperado.\n\nDeseja fechar o caixa mesmo assim?";
                if (!DialogHelper.Confirmar(this, "Divergência no caixa", msg, "Fechar mesmo assim", "Voltar", false))
                    return;
            }

            ValorFechamento = fechamento;
            ValorDinheiro = dinheiro;
            ValorCheque = cheque;
            ValorOutros = outros;
            // Setting DialogResult to true closes the dialog and hands the parsed values to the
            // caller through the properties above.
            DialogResult = true;
        }

        /// <summary>
        /// Closes with a false result and leaves the Valor properties at their defaults.
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
