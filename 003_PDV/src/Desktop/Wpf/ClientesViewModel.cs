/*
 * Keeps every client in memory after Carregar and shows a filtered view of them. Carregar reads
 * all clients and the pending-upload list, wraps each client in a ClienteItem with its pending
 * flag, updates the four totals and calls Aplicar. Aplicar rebuilds Clientes from _todos by
 * applying the quick filter first and then the search text. Typing in Filtro waits 200 ms before
 * filtering, while AplicarAgora and the quick filters apply at once. Until Carregar runs, _todos
 * is empty, so every filter yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf
{
    public class ClientesViewModel : ObservableObject
    {
        /// <summary>
        /// pt-BR comparison that ignores case and accents, so a search for "jose" finds "José".
        /// </summary>
        private static readonly CompareInfo Comparador = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
        private const CompareOptions OpcoesBusca = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        private readonly DatabaseHelper _db;
        private readonly DispatcherTimer _atrasoBusca;
        /// <summary>
        /// Full list loaded by Carregar; Aplicar only reads it and never changes it.
        /// </summary>
        private List<ClienteItem> _todos = new();
        private IReadOnlyList<ClienteItem> _clientes = Array.Empty<ClienteItem>();
        private string _filtro = string.Empty;
        private string _filtroRapido = "Todos";

        public ClientesViewModel(DatabaseHelper dbHelper)
        {
            _db = dbHelper;
            // A DispatcherTimer raises Tick on the UI thread, so Aplicar can update the bound
            // Clientes directly.
            _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _atrasoBusca.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per pause instead of repeating.
                _atrasoBusca.Stop();
                Aplicar();
            };
        }

        public DatabaseHelper Db => _db;

        public IReadOnlyList<ClienteItem> Clientes
        {
            get => _clientes;
            private set
            {
                // SemResultados has no setter, so its change notice is raised here along with the
                // list's.
                if (SetProperty(ref _clientes, value))
                {
                    OnPropertyChanged(nameof(SemResultados));
                }
            }
        }

        public bool SemResultados => _clientes.Count == 0;

        public string Filtro
        {
            get => _filtro;
            set
            {
                // Só recomeça o tempo de espera quando o texto realmente muda; ao fim da
                // pausa, o filtro é aplicado sobre a lista em memória.
                if (!SetProperty(ref _filtro, value))
                {
                    return;
                }

                // Stop then Start restarts the 200 ms count, so quick typing of "ana" filters
                // once, 200 ms after the last key.
                _atrasoBusca.Stop();
                _atrasoBusca.Start();
            }
        }

        // Filtros rápidos
        public bool FiltroTodos { get => _filtroRapido == "Todos"; set { if (value) DefinirFiltroRapido("Todos"); } }
        /// <summary>
        /// Setting false is ignored, which keeps exactly one quick filter selected, like radio
        /// buttons.
        /// </summary>
        public bool FiltroPendentes { get => _filtroRapido == "Pendentes"; set { if (value) DefinirFiltroRapido("Pendentes"); } }
        public bool FiltroSemDocumento { get => _filtroRapido == "SemDocumento"; set { if (value) DefinirFiltroRapido("SemDocumento"); } }
        public bool FiltroSemEndereco { get => _filtroRapido == "SemEndereco"; set { if (value) DefinirFiltroRapido("SemEndereco"); } }

        /// <summary>
        /// Counted over all loaded clients, ignoring filters; the setters raise no notice, so
        /// Carregar raises it.
        /// </summary>
        public int TotalClientes { get; private set; }
        public int TotalPendentes { get; private set; }
        public int TotalSemDocumento { get; private set; }
        public int TotalSemEndereco { get; private set; }

        private string _status = string.Empty;
        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        private string _aviso = string.Empty;
        public string Aviso
        {
            get => _aviso;
            // Null is stored as an empty string so TemAviso can test Length without a null check.
            set { if (SetProperty(ref _aviso, value ?? string.Empty)) OnPropertyChanged(nameof(TemAviso)); }
        }

        public bool TemAviso => _aviso.Length > 0;

        /// <summary>Carrega o cadastro completo em memória.</summary>
        public void Carregar()
        {
            try
            {
                // A set of pending ids allows a fast lookup for each client. A null result from
                // the database is treated as an empty list.
                var pendentes = new HashSet<int>(
                    (_db.ObterClientesPendentesEnvio() ?? new List<Cliente>()).Select(c => c.Id));

                _todos = (_db.ObterClientes() ?? new List<Cliente>())
                    .Select(c =>
                    {
                        // Derived fields are computed only when Endereco or Info is blank, so
                        // values that are already filled stay as they are.
                        if (string.IsNullOrWhiteSpace(c.Endereco) || string.IsNullOrWhiteSpace(c.Info))
                        {
                            ClienteFormatacao.AplicarCamposDerivados(c);
                        }
                        return new ClienteItem { Cliente = c, PendenteEnvio = pendentes.Contains(c.Id) };
                    })
                    .ToList();

                TotalClientes = _todos.Count;
                TotalPendentes = _todos.Count(c => c.PendenteEnvio);
                TotalSemDocumento = _todos.Count(c => !c.TemDocumento);
                TotalSemEndereco = _todos.Count(c => !c.TemEndereco);
                OnPropertyChanged(nameof(TotalClientes));
                OnPropertyChanged(nameof(TotalPendentes));
                OnPropertyChanged(nameof(TotalSemDocumento));
                OnPropertyChanged(nameof(TotalSemEndereco));

                Aplicar();
            }
            catch (Exception ex)
            {
                // Status shows the failure before the exception is rethrown to the caller, and
                // _todos keeps its previous contents.
                Status = "Erro ao carregar";
                throw new InvalidOperationException("Erro ao carregar clientes: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Aplica o filtro imediatamente, sem esperar o tempo de digitação. Usado
        /// ao limpar a busca ou ao confirmar com Enter.
        /// </summary>
        public void AplicarAgora()
        {
            // Stopping the timer first stops a pending Tick from filtering a second time.
            _atrasoBusca.Stop();
            Aplicar();
        }

        private void DefinirFiltroRapido(string filtro)
        {
            // Choosing the active filter again does nothing, which avoids repeated notices and
            // refiltering.
            if (_filtroRapido == filtro)
            {
                return;
            }

            _filtroRapido = filtro;
            OnPropertyChanged(nameof(FiltroTodos));
            OnPropertyChanged(nameof(FiltroPendentes));
            OnPropertyChanged(nameof(FiltroSemDocumento));
            OnPropertyChanged(nameof(FiltroSemEndereco));
            Aplicar();
        }

        private void Aplicar()
        {
            // The quick filter narrows the list first, and the text search then narrows that
            // result.
            IEnumerable<ClienteItem> origem = _filtroRapido switch
            {
                "Pendentes" => _todos.Where(c => c.PendenteEnvio),
                "SemDocumento" => _todos.Where(c => !c.TemDocumento),
                "SemEndereco" => _todos.Where(c => !c.TemEndereco),
                _ => _todos
            };

            var texto = (Filtro ?? string.Empty).Trim();
            if (texto.Length > 0)
            {
                // The digit-only form of the search lets "123.456" match a document or phone by
                // its digits.
                var digitos = ClienteFormatacao.SomenteDigitos(texto);
                origem = origem.Where(c => Contem(c, texto, digitos));
            }

            Clientes = origem.ToList();
            // With 10 clients and 3 matches, Status reads "3 de 10 cliente(s)"; with no narrowing
            // it reads "10 cliente(s)".
            Status = Clientes.Count == _todos.Count
                ? $"{_todos.Count} cliente(s)"
                : $"{Clientes.Count} de {_todos.Count} cliente(s)";
        }

        private static bool Contem(ClienteItem item, string texto, string digitos)
        {
            var c = item.Cliente;
            if (Comparador.IndexOf(item.Nome, texto, OpcoesBusca) >= 0
                || Comparador.IndexOf(c.NomeFantasia ?? string.Empty, texto, OpcoesBusca) >= 0
                || Comparador.IndexOf(c.Email ?? string.Empty, texto, OpcoesBusca) >= 0
                || Comparador.IndexOf(item.EnderecoResumo, texto, OpcoesBusca) >= 0
                || Comparador.IndexOf(c.Info ?? string.Empty, texto, OpcoesBusca) >= 0)
            {
                return true;
            }

            // Searches with fewer than three digits skip document and phone matching, so "12" is
            // looked for only in the text fields.
            return digitos.Length >= 3
                   && (ClienteFormatacao.SomenteDigitos(c.CpfCnpj).Contains(digitos)
                       || ClienteFormatacao.SomenteDigitos(c.Telefone).Contains(digitos));
        }
    }
}
