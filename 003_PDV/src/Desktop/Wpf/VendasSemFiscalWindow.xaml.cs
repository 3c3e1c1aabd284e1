/*
 * Lists DAV sales that have no authorized NFC-e and lets the operator emit one for a chosen sale.
 * The view model loads the sales from DatabaseHelper and wraps each in a VendaLinha. It also
 * computes counts and currency totals for all sales, today and the last seven days. Aplicar
 * rebuilds the bound Vendas collection from _todas, applying the quick filter and then the text
 * search, and typing in the search box is debounced by a 200 ms timer. The window wires the view
 * model's Mensagem event to dialogs and loads the data on Loaded. For emission it runs the checks
 * and a confirmation, emits on a background task behind a progress dialog guarded by _ocupado,
 * reloads the list, and then may print the DANFE.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Wpf
{
    /// <summary>DAV/venda sem NFC-e autorizada.</summary>
    public partial class VendasSemFiscalViewModel : ObservableObject
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private const string FiltroTodosChave = "Todos";
        private const string FiltroHojeChave = "Hoje";
        private const string FiltroSemanaChave = "Semana";

        private readonly DatabaseHelper _db;
        private readonly IFiscalService _fiscalService;
        private readonly DispatcherTimer _atrasoBusca;
        /// <summary>
        /// The full unfiltered list from the last Carregar, which every Aplicar filters from.
        /// </summary>
        private List<VendaLinha> _todas = new();
        private string _busca = string.Empty;
        /// <summary>
        /// Holds one of the three filter keys, and the FiltroTodos, FiltroHoje and FiltroSemana
        /// properties are radio-style views of it.
        /// </summary>
        private string _filtroRapido = FiltroTodosChave;
        private string _status = string.Empty;

        public ObservableCollection<VendaLinha> Vendas { get; } = new();
        /// <summary>
        /// The arguments are title, text and an error flag, and the window shows errors as warnings
        /// and the rest as information.
        /// </summary>
        public event Action<string, string, bool>? Mensagem;

        public string Status { get => _status; private set => SetProperty(ref _status, value); }

        public string Busca
        {
            get => _busca;
            set
            {
                // SetProperty returns false for an unchanged value, so the timer is not restarted,
                // and null is stored as an empty string.
                if (!SetProperty(ref _busca, value ?? string.Empty)) return;
                OnPropertyChanged(nameof(TemBusca));
                // Stop then Start restarts the 200 ms interval, so filtering runs once after
                // typing pauses rather than on every keystroke.
                _atrasoBusca.Stop();
                _atrasoBusca.Start();
            }
        }
        public bool TemBusca => _busca.Length > 0;

        public bool FiltroTodos
        {
            get => _filtroRapido == FiltroTodosChave;
            // Setting false is ignored, because the newly checked option's setter is what changes
            // the filter.
            set { if (value) DefinirFiltroRapido(FiltroTodosChave); }
        }

        public bool FiltroHoje
        {
            get => _filtroRapido == FiltroHojeChave;
            set { if (value) DefinirFiltroRapido(FiltroHojeChave); }
        }

        public bool FiltroSemana
        {
            get => _filtroRapido == FiltroSemanaChave;
            set { if (value) DefinirFiltroRapido(FiltroSemanaChave); }
        }
        public string ValorTodos { get; private set; } = string.Empty;
        public string ValorHoje { get; private set; } = string.Empty;
        public string ValorSemana { get; private set; } = string.Empty;
        public int TotalTodos { get; private set; }
        public int TotalHoje { get; private set; }
        public int TotalSemana { get; private set; }
        /// <summary>
        /// These two computed properties have no backing field, so Aplicar raises their change
        /// notifications itself.
        /// </summary>
        public bool SemResultados => Vendas.Count == 0;
        /// <summary>
        /// Unlike TemBusca this trims the text first, so a search of only spaces makes TemBusca
        /// true but FiltroAtivo false.
        /// </summary>
        public bool FiltroAtivo => _busca.Trim().Length > 0 || _filtroRapido != FiltroTodosChave;

        public VendasSemFiscalViewModel(DatabaseHelper dbHelper, IFiscalService fiscalService)
        {
            _db = dbHelper;
            _fiscalService = fiscalService;
            _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // The timer stops itself on Tick so each pause in typing triggers a single Aplicar.
            _atrasoBusca.Tick += (_, _) => { _atrasoBusca.Stop(); Aplicar(); };
        }

        public void Carregar()
        {
            try
            {
                // A null result from the database is treated as an empty list.
                var vendas = _db.BuscarVendasSemFiscal() ?? new List<VendaSemFiscal>();
                _todas = vendas.Select(v => new VendaLinha(v)).ToList();
                var hoje = _todas.Where(v => v.V.DataVenda.Date == DateTime.Today).ToList();
                // "Week" means today plus the previous six days, since only a lower bound is
                // checked.
                var semana = _todas.Where(v => v.V.DataVenda.Date >= DateTime.Today.AddDays(-6)).ToList();

                TotalTodos = _todas.Count;
                ValorTodos = _todas.Sum(v => v.V.Total).ToString("C", Br);
                TotalHoje = hoje.Count;
                ValorHoje = hoje.Sum(v => v.V.Total).ToString("C", Br);
                TotalSemana = semana.Count;
                ValorSemana = semana.Sum(v => v.V.Total).ToString("C", Br);
                // The totals are plain auto-properties with no notification of their own, so their
                // changes are raised here by name.
                foreach (var p in new[]
                {
                    nameof(TotalTodos), nameof(ValorTodos), nameof(TotalHoje), nameof(ValorHoje),
                    nameof(TotalSemana), nameof(ValorSemana)
                }) OnPropertyChanged(p);
                Aplicar();
            }
            catch (Exception ex)
            {
                // On failure the error goes out through Mensagem and Status shows the error text.
                Mensagem?.Invoke("Erro", "Erro ao carregar vendas:\n" + ex.Message, true);
                Status = "Erro ao carregar";
            }
        }

        /// <summary>
        /// Writes the field directly, bypassing the setter so the debounce timer is not restarted,
        /// and filters immediately.
        /// </summary>
        public void LimparBusca() { _atrasoBusca.Stop(); _busca = string.Empty; OnPropertyChanged(nameof(Busca)); OnPropertyChanged(nameof(TemBusca)); Aplicar(); }
        /// <summary>
        /// Cancels any pending debounce and filters right away, so the grid matches the typed text
        /// before focus moves to it.
        /// </summary>
        public void AplicarAgora() { _atrasoBusca.Stop(); Aplicar(); }

        private void DefinirFiltroRapido(string filtro)
        {
            // Choosing the current option again does nothing and skips re-filtering.
            if (_filtroRapido == filtro) return;
            _filtroRapido = filtro;
            OnPropertyChanged(nameof(FiltroTodos));
            OnPropertyChanged(nameof(FiltroHoje));
            OnPropertyChanged(nameof(FiltroSemana));
            Aplicar();
        }

        /// <summary>
        /// Refaz a lista exibida: filtro rápido (hoje, últimos 7 dias) e depois a busca por
        /// número, registro, data ou total.
        /// </summary>
        private void Aplicar()
        {
            // DateTime.Today is read on every call, so the quick filters follow the clock between
            // reloads.
            IEnumerable<VendaLinha> filtro = _filtroRapido switch
            {
                FiltroHojeChave => _todas.Where(v => v.V.DataVenda.Date == DateTime.Today),
                FiltroSemanaChave => _todas.Where(v => v.V.DataVenda.Date >= DateTime.Today.AddDays(-6)),
                _ => _todas
            };

            var busca = _busca.Trim();
            if (busca.Length > 0)
            {
                // Each row is matched by a case-insensitive substring search over its number,
                // "Registro {Id}", date text, currency total and item text, so typing "3 itens"
                // finds sales with three items.
                filtro = filtro.Where(v => string.Join(" ", v.Numero, v.IdTexto, v.Data, v.Total, v.Itens)
                    .Contains(busca, StringComparison.CurrentCultureIgnoreCase));
            }

            Vendas.Clear();
            foreach (var venda in filtro)
                Vendas.Add(venda);

            OnPropertyChanged(nameof(SemResultados));
            OnPropertyChanged(nameof(FiltroAtivo));
            // The status reads, for example, "5 de 20 venda(s)" while filtered and "20 venda(s)"
            // when every sale is shown.
            Status = Vendas.Count == _todas.Count
                ? $"{_todas.Count} venda(s)"
                : $"{Vendas.Count} de {_todas.Count} venda(s)";
        }

        public (bool Ok, string Motivo) ValidarTransmitir(VendaLinha linha)
        {
            return _db.ValidarTransmitirDavParaNfce(linha.V.Id);
        }

        public async Task<bool> TransmitirParaNfceAsync(VendaLinha linha, Action<string>? progresso = null)
        {
            // This public method validates on its own, even though the window also validates
            // before asking for confirmation.
            var (ok, motivo) = ValidarTransmitir(linha);
            if (!ok)
            {
                Mensagem?.Invoke("Transmitir DAV", motivo, true);
                return false;
            }

            // Emission runs on the thread pool so the UI thread stays free to update the progress
            // dialog.
            var sucesso = await Task.Run(() => _fiscalService.EmitirNFCe(linha.V.Id, progresso));
            if (sucesso)
            {
                // After a successful emission the list and totals are reloaded from the database.
                Carregar();
                return true;
            }

            Mensagem?.Invoke("NFC-e", "Não foi possível emitir a NFC-e para este DAV.\nVerifique o log de emissão.", true);
            return false;
        }
    }

    /// <summary>
    /// Controle de DAV: vendas finalizadas sem NFC-e, com busca, filtros do dia/semana e a
    /// emissão da NFC-e para a venda escolhida.
    /// </summary>
    public partial class VendasSemFiscalWindow : Window
    {
        private readonly FiscalManager _fiscalManager;
        private readonly VendasSemFiscalViewModel _vm;
        /// <summary>
        /// Set while an emission runs, blocking a second transmission and all keyboard shortcuts.
        /// </summary>
        private bool _ocupado;

        public VendasSemFiscalWindow(DatabaseHelper db, ICupomNaoFiscalService cupomNaoFiscalService,
            IFiscalService fiscalService, FiscalManager fiscalManager)
        {
            InitializeComponent();
            _fiscalManager = fiscalManager;
            _vm = new VendasSemFiscalViewModel(db, fiscalService);
            _vm.Mensagem += (titulo, texto, erro) =>
            {
                if (erro) DialogHelper.Aviso(this, titulo, texto);
                else DialogHelper.Informacao(this, titulo, texto);
            };
            DataContext = _vm;
            AppNavigationHelper.GarantirAplicacaoWpf();
            // Loading waits for Loaded so the grid exists before the first row is selected and the
            // search box is focused.
            Loaded += (_, _) =>
            {
                _vm.Carregar();
                if (_vm.Vendas.Count > 0) GridVendas.SelectedIndex = 0;
                TxtBusca.Focus();
            };
        }

        /// <summary>
        /// Null when no row is selected.
        /// </summary>
        private VendaLinha? Selecionada => GridVendas.SelectedItem as VendaLinha;

        private void Atualizar_Click(object sender, RoutedEventArgs e) => _vm.Carregar();

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            _vm.LimparBusca();
            TxtBusca.Focus();
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks that land inside a data row transmit, so clicks on the header or
            // on empty space are ignored.
            if (ItemsControl.ContainerFromElement(GridVendas, e.OriginalSource as DependencyObject) is DataGridRow)
                Transmitir_Click(sender, e);
        }

        /// <summary>
        /// The checks run in order: a selection exists and nothing is running, the row is a
        /// finalized non-fiscal sale, the database validation passes, and the user confirms.
        /// </summary>
        private async void Transmitir_Click(object sender, RoutedEventArgs e)
        {
            var linha = Selecionada;
            if (linha == null || _ocupado) return;
            if (!linha.PodeTransmitir)
            {
                DialogHelper.Aviso(this, "Transmitir DAV", "Só vendas não fiscais finalizadas podem virar NFC-e.");
                return;
            }
            var (ok, motivo) = _vm.ValidarTransmitir(linha);
            if (!ok)
            {
                DialogHelper.Aviso(this, "Transmitir DAV", motivo);
                return;
            }
            if (!DialogHelper.Confirmar(this, "Transmitir DAV",
                    $"Emitir a NFC-e da venda {linha.Numero} ({linha.Total}, {linha.Itens})?", "Emitir NFC-e", "Voltar"))
                return;

            _ocupado = true;
            bool emitida;
            var progresso = new ProgressoNFCeDialog("NFC-e", "Emitindo a NFC-e...") { Owner = this };
            using (FiscalUiBridge.BeginScope(this, progresso))
            {
                progresso.Show();
                try { emitida = await _vm.TransmitirParaNfceAsync(linha, progresso.Atualizar); }
                finally
                {
                    progresso.Close();
                    _ocupado = false;
                }
            }
            if (!emitida) return;

            // Como na venda: imprime direto ou pergunta, conforme Fiscal:ImprimirNfceAutomaticamente.
            if (FiscalSettings.DeveConfirmarImpressaoNfce(true) &&
                !DialogHelper.Confirmar(this, "NFC-e emitida", "Imprimir o DANFE da NFC-e agora?", "Imprimir", "Agora não"))
                return;
            // Printing runs off the UI thread, and its errors are shown as a warning instead of
            // being raised.
            try { await Task.Run(() => _fiscalManager.ImprimirUltimaNfcePreparada()); }
            catch (Exception ex) { DialogHelper.Aviso(this, "Impressão", "Erro ao imprimir a NFC-e: " + ex.Message); }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // All shortcuts are ignored while an emission is in progress.
            if (_ocupado) return;
            switch (e.Key)
            {
                case Key.F5:
                    // F5 goes through the same handler as the button, so it gets the same checks.
                    Transmitir_Click(sender, e);
                    e.Handled = true;
                    break;
                // Down from a text box applies any pending search immediately, selects the first
                // row if none is selected and moves focus into the grid.
                case Key.Down when Keyboard.FocusedElement is TextBox && _vm.Vendas.Count > 0:
                    _vm.AplicarAgora();
                    if (GridVendas.SelectedIndex < 0) GridVendas.SelectedIndex = 0;
                    GridVendas.Focus();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // The first Escape clears a non-empty search, and a further Escape closes the
                    // window.
                    if (_vm.TemBusca) _vm.LimparBusca();
                    else Close();
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>Linha apresentada na grade.</summary>
    public class VendaLinha
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        public VendaSemFiscal V { get; }
        public string Id => V.Id.ToString();
        public string Numero => V.NumeroCupom ?? string.Empty;
        public string IdTexto => $"Registro {V.Id}";
        /// <summary>
        /// Sorts by the cupom number when it parses as an integer, so "0012" sorts as 12, and
        /// otherwise falls back to the record Id.
        /// </summary>
        public int NumeroOrdenacao => int.TryParse(V.NumeroCupom, out var n) ? n : V.Id;
        public DateTime DataVenda => V.DataVenda;
        public string Dia => V.DataVenda.ToString("dd/MM/yyyy");
        public string Hora => V.DataVenda.ToString("HH:mm");
        public string Data => V.DataVenda.ToString("dd/MM/yyyy HH:mm:ss");
        public int QtdItens => V.QuantidadeItens;
        public string Itens => V.QuantidadeItens == 1 ? "1 item" : $"{V.QuantidadeItens} itens";
        public decimal TotalNumero => V.Total;
        public string Total => V.Total.ToString("C", Br);
        /// <summary>
        /// Only sales whose type is NAO_FISCAL and whose status is FINALIZADA qualify, compared
        /// without regard to case.
        /// </summary>
        public bool PodeTransmitir =>
            string.Equals(V.TipoVenda, "NAO_FISCAL", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(V.Status, "FINALIZADA", StringComparison.OrdinalIgnoreCase);

        public VendaLinha(VendaSemFiscal v) => V = v;
    }
}
