/*
 * Holds the state of the product query screen. Carregar loads every product row once and computes
 * the summary counters and the category list. Filtering then works only on that in-memory list,
 * through a quick filter, a category and free text, without querying the database again. Text
 * typed into Filtro is debounced by a timer, while category and quick-filter changes apply at
 * once. Each result is published through Produtos, whose change the window reacts to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    public class ProdutosViewModel : ObservableObject
    {
        public const string TodasCategorias = "Todas as categorias";
        /// <summary>
        /// Searches on name and category ignore case and accents, so "cafe" matches "Café".
        /// </summary>
        private const CompareOptions OpcoesBusca = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        private readonly DatabaseHelper _db;
        private readonly DispatcherTimer _atrasoBusca;
        /// <summary>
        /// The full list from the last load; every filter pass starts from it.
        /// </summary>
        private List<ProdutoLinha> _todos = new();

        private IReadOnlyList<ProdutoLinha> _produtos = Array.Empty<ProdutoLinha>();
        private string _filtro = string.Empty;
        private string _status = string.Empty;
        private string _filtroRapido = "Todos";
        private string _categoriaSelecionada = TodasCategorias;
        /// <summary>
        /// Holds only the all-categories entry until Carregar fills the list.
        /// </summary>
        private IReadOnlyList<string> _categorias = new[] { TodasCategorias };

        public ProdutosViewModel(DatabaseHelper dbHelper)
        {
            _db = dbHelper;
            // Each change to Filtro restarts this 250 ms timer, so the search runs once typing
            // pauses. The tick stops the timer so that it fires only once.
            _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _atrasoBusca.Tick += (_, _) => { _atrasoBusca.Stop(); Aplicar(); };
        }

        public IReadOnlyList<ProdutoLinha> Produtos
        {
            get => _produtos;
            // SemResultados is computed, so its change is raised together with Produtos.
            private set { if (SetProperty(ref _produtos, value)) OnPropertyChanged(nameof(SemResultados)); }
        }

        public bool SemResultados => _produtos.Count == 0;

        public string Filtro
        {
            get => _filtro;
            set
            {
                // An unchanged value neither restarts the timer nor filters.
                if (!SetProperty(ref _filtro, value)) return;
                _atrasoBusca.Stop();
                _atrasoBusca.Start();
            }
        }

        /// <summary>Categorias distintas existentes no cadastro.</summary>
        public IReadOnlyList<string> Categorias
        {
            get => _categorias;
            private set => SetProperty(ref _categorias, value);
        }

        public string CategoriaSelecionada
        {
            get => _categoriaSelecionada;
            // A null selection is stored as the all-categories entry.
            set { if (SetProperty(ref _categoriaSelecionada, value ?? TodasCategorias)) Aplicar(); }
        }

        /// <summary>
        /// Only assigning true acts and assigning false is ignored, so exactly one of the three
        /// options is reported as selected through _filtroRapido.
        /// </summary>
        public bool FiltroTodos { get => _filtroRapido == "Todos"; set { if (value) DefinirFiltroRapido("Todos"); } }
        public bool FiltroSemNcm { get => _filtroRapido == "SemNcm"; set { if (value) DefinirFiltroRapido("SemNcm"); } }
        public bool FiltroSemEstoque { get => _filtroRapido == "SemEstoque"; set { if (value) DefinirFiltroRapido("SemEstoque"); } }

        public int TotalProdutos { get; private set; }
        public int TotalSemNcm { get; private set; }
        public int TotalControlaEstoque { get; private set; }
        public int TotalSemEstoque { get; private set; }

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public void Carregar()
        {
            try
            {
                // Loads with an empty search term and a limit of 50000 rows.
                _todos = _db.BuscarProdutos(string.Empty, 50000)
                    .Select(p => new ProdutoLinha(p))
                    .ToList();

                // The totals have private setters that do not notify, so each change is raised by
                // hand.
                TotalProdutos = _todos.Count;
                TotalSemNcm = _todos.Count(l => l.NcmInvalido);
                TotalControlaEstoque = _todos.Count(l => l.ControlaEstoque);
                TotalSemEstoque = _todos.Count(l => l.SemEstoque);
                OnPropertyChanged(nameof(TotalProdutos));
                OnPropertyChanged(nameof(TotalSemNcm));
                OnPropertyChanged(nameof(TotalControlaEstoque));
                OnPropertyChanged(nameof(TotalSemEstoque));

                var cats = _todos.Select(l => l.Categoria).Where(c => c.Length > 0)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                cats.Insert(0, TodasCategorias);
                Categorias = cats;

                // A selected category that no longer exists falls back to all. It is set on the
                // field so that the setter does not run a second Aplicar before the one below.
                if (!cats.Contains(_categoriaSelecionada))
                {
                    _categoriaSelecionada = TodasCategorias;
                    OnPropertyChanged(nameof(CategoriaSelecionada));
                }

                Aplicar();
            }
            catch (Exception ex)
            {
                Status = "Erro ao carregar";
                // Status shows the error, and the exception is rethrown wrapped for the caller to
                // report.
                throw new InvalidOperationException("Erro ao carregar produtos: " + ex.Message, ex);
            }
        }

        public void LimparFiltros()
        {
            // The fields are set directly, so no timer starts and nothing is filtered here. The
            // caller must apply the filters afterwards, as a reload does.
            _filtro = string.Empty;
            _categoriaSelecionada = TodasCategorias;
            _filtroRapido = "Todos";
            OnPropertyChanged(nameof(Filtro));
            OnPropertyChanged(nameof(CategoriaSelecionada));
            NotificarFiltroRapido();
        }

        public void AplicarAgora()
        {
            _atrasoBusca.Stop();
            Aplicar();
        }

        private void DefinirFiltroRapido(string filtro)
        {
            // Reselecting the current option does nothing.
            if (_filtroRapido == filtro) return;
            _filtroRapido = filtro;
            NotificarFiltroRapido();
            Aplicar();
        }

        private void NotificarFiltroRapido()
        {
            OnPropertyChanged(nameof(FiltroTodos));
            OnPropertyChanged(nameof(FiltroSemNcm));
            OnPropertyChanged(nameof(FiltroSemEstoque));
        }

        private void Aplicar()
        {
            var texto = Filtro?.Trim() ?? string.Empty;
            var categoria = _categoriaSelecionada == TodasCategorias ? null : _categoriaSelecionada;

            IEnumerable<ProdutoLinha> consulta = _todos;

            // The quick filter applies first, then the category, then the text; each step is
            // skipped when it is not active.
            if (_filtroRapido == "SemNcm") consulta = consulta.Where(l => l.NcmInvalido);
            else if (_filtroRapido == "SemEstoque") consulta = consulta.Where(l => l.SemEstoque);

            if (categoria != null) consulta = consulta.Where(l => string.Equals(l.Categoria, categoria, StringComparison.CurrentCultureIgnoreCase));
            if (texto.Length > 0) consulta = consulta.Where(l => Contem(l, texto));

            Produtos = consulta.ToList();
            // With 8 of 120 rows shown this gives "8 de 120 produto(s)"; with all rows shown it
            // gives "120 produto(s)".
            Status = Produtos.Count == _todos.Count
                ? $"{_todos.Count} produto(s)"
                : $"{Produtos.Count} de {_todos.Count} produto(s)";
        }

        private static readonly CompareInfo Comparador = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

        /// <summary>
        /// Matches when the text appears in the name or category (ignoring accents), or in the
        /// code, barcode or NCM text (ignoring case), or when it equals the Id exactly. Ncm reads
        /// "Sem NCM" when blank, so a search for "sem" also finds products without an NCM.
        /// </summary>
        private static bool Contem(ProdutoLinha l, string texto) =>
            Comparador.IndexOf(l.Nome, texto, OpcoesBusca) >= 0 ||
            Comparador.IndexOf(l.Categoria, texto, OpcoesBusca) >= 0 ||
            l.Codigo.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            l.CodigoBarras.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            l.Ncm.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            l.Id == texto;
    }
}
