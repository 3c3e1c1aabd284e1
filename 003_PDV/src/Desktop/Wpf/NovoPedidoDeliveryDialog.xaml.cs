/*
 * Collects the data needed to open a delivery or pickup order in a modal window and returns it
 * through Dados with DialogResult set to true. On load it reads the local customer list and the
 * neighborhood list, taking neighborhoods from the local cache first and from the API only when
 * the cache is empty. The operator types a phone or name: each keystroke filters suggestions, and
 * Enter runs a search that selects a single match, asks the operator to pick among several, or
 * switches to a new-customer mode. Selecting a customer fills the address combo from the local
 * record and, when online, from the API. Creating the order validates the customer, address,
 * discount and schedule, saves or updates the customer locally, asks for confirmation and builds
 * the result. The _suprimirBusca flag wraps every programmatic write to TxtTelefone so the
 * text-changed handler does not rerun the search.
 */
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace PDV.Desktop.Wpf
{
    public partial class NovoPedidoDeliveryDialog : Window
    {
        /// <summary>
        /// pt-BR culture, used to parse comma-decimal discounts and to format the currency discount
        /// in the confirmation message.
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Both the database and the API client are optional and every use is null-guarded; without
        /// the database no customers are listed and PersistirClienteCadastro saves nothing.
        /// </summary>
        private readonly DatabaseHelper? _db;
        private readonly ApiClient? _api;
        /// <summary>
        /// In-memory copy of the local customers that BuscarClientes filters; RecarregarClientes
        /// refreshes it after each insert or update so later searches see the change.
        /// </summary>
        private List<Cliente> _todosClientes = new List<Cliente>();
        private List<BairroDeliveryDto> _bairros = new List<BairroDeliveryDto>();
        /// <summary>
        /// Addresses listed in CmbEndereco after its fixed "Novo endereço" item, kept in step with
        /// the combo, so entry i here is combo index i + 1.
        /// </summary>
        private List<EnderecoDeliveryDto> _enderecosCliente = new List<EnderecoDeliveryDto>();
        /// <summary>
        /// Id of the chosen or newly saved customer, passed on as Dados.ClienteId; null while
        /// nothing is chosen or while a new customer is being entered.
        /// </summary>
        private int? _clienteIdSelecionado;
        /// <summary>
        /// True only while the combo points at a stored address; Criar_Click reuses that address's
        /// Id only in this state.
        /// </summary>
        private bool _usarEnderecoExistente;
        /// <summary>
        /// New-customer mode. AtivarClienteAvulso sets it; list selection,
        /// OcultarPainelDadosCliente and a successful save or duplicate match clear it.
        /// </summary>
        private bool _clienteAvulso;
        /// <summary>
        /// Checked by TxtTelefone_TextChanged so that formatting or filling the search field from
        /// code does not trigger a new search.
        /// </summary>
        private bool _suprimirBusca;
        /// <summary>
        /// Customer values as loaded at selection time, compared in AplicarAlteracoesCliente to
        /// detect a name or phone change that the entity comparison alone would miss.
        /// </summary>
        private ClienteSnapshot? _clienteBase;

        /// <summary>
        /// Read by the caller after DialogResult is true; it keeps its empty default when the
        /// dialog is cancelled.
        /// </summary>
        public PedidoDeliveryAberturaDados Dados { get; private set; } = new PedidoDeliveryAberturaDados();

        public NovoPedidoDeliveryDialog(DatabaseHelper? db = null, ApiClient? api = null)
        {
            InitializeComponent();
            _db = db;
            _api = api;
            // Loading runs in the Loaded handler, so the database and API calls are made once the
            // window is shown rather than inside the constructor.
            Loaded += async (_, _) => await CarregarAsync();
            TxtTelefone.Focus();
        }

        /// <summary>
        /// Fills the customer list and the neighborhood combo, then sets the default schedule
        /// values.
        /// </summary>
        private async Task CarregarAsync()
        {
            if (_db != null)
                _todosClientes = _db.ObterClientes() ?? new List<Cliente>();

            // The API is queried only when the cache is empty and the connection check passes, and
            // a non-empty API result is saved to the cache, so the next opening does not need the
            // network.
            _bairros = _db?.ListarBairrosDeliveryCache() ?? new List<BairroDeliveryDto>();
            if (_bairros.Count == 0 && _api != null && await _api.VerificarConexaoAsync())
            {
                _bairros = await _api.BuscarBairrosDeliveryAsync();
                if (_bairros.Count > 0 && _db != null)
                    _db.SalvarBairrosDeliveryCache(_bairros);
            }
            CmbBairro.ItemsSource = _bairros;
            // Index -1 leaves no neighborhood preselected, so the operator must choose one.
            CmbBairro.SelectedIndex = -1;
            DpDataAgendamento.SelectedDate = DateTime.Today;
            // The default window is rounded down to whole hours: at 14:37 the start becomes
            // "15:00" and the end "16:00".
            TxtInicioAgendamento.Text = DateTime.Now.AddHours(1).ToString("HH:00");
            TxtFimAgendamento.Text = DateTime.Now.AddHours(2).ToString("HH:00");
        }

        private void ChkAgendar_Changed(object sender, RoutedEventArgs e)
        {
            PainelAgendamento.Visibility = ChkAgendar.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Tries the exact "h:mm" and "hh:mm" patterns first, then a general TimeSpan parse, and
        /// returns the value as "HH:mm". A general parse of "1.02:00" yields 1 day 2 hours, whose
        /// TotalHours of 26 is rejected, while "18:30:45" becomes "18:30" because seconds are
        /// dropped.
        /// </summary>
        private static bool TryParseHoraAgendamento(string? texto, out string horaNormalizada)
        {
            horaNormalizada = "";
            var t = (texto ?? "").Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;

            if (TimeSpan.TryParseExact(t, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out var ts)
                || TimeSpan.TryParse(t, CultureInfo.InvariantCulture, out ts))
            {
                if (ts.TotalHours >= 24) return false;
                // After the 24-hour check, the whole part of TotalHours is the same as the hour of
                // day.
                var h = (int)ts.TotalHours;
                horaNormalizada = $"{h:00}:{ts.Minutes:00}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Digits-only form used for every phone comparison, so "(11) 98765-4321" and "11987654321"
        /// compare equal.
        /// </summary>
        private static string NormalizarTelefone(string? telefone) => ClienteFormatacao.SomenteDigitos(telefone);

        /// <summary>Só dígitos e a pontuação de telefone ("(11) 98765-4321", "+55 11 ..."), sem letras.</summary>
        private static bool PareceTelefone(string? texto)
            => !string.IsNullOrWhiteSpace(texto)
               && texto.Any(char.IsDigit)
               && texto.All(c => char.IsDigit(c) || " ()-+.".Contains(c));

        /// <summary>
        /// With three or more digits in the term, customers are matched on their normalized phone,
        /// by equality in exact mode or by substring otherwise, and phone matches are returned if
        /// there are any. In exact mode with ten or more digits the phone result is returned even
        /// when empty, so a full phone number never falls back to a name search. Otherwise exact
        /// mode compares the trimmed name case-insensitively, and broad mode looks for a substring
        /// in RazaoSocial, NomeFantasia or CpfCnpj. For example, "987" with no phone hits falls
        /// through to names and documents containing "987".
        /// </summary>
        private IEnumerable<Cliente> BuscarClientes(string? termo, bool somenteExato = false)
        {
            termo = termo?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(termo))
                return Enumerable.Empty<Cliente>();

            var digits = NormalizarTelefone(termo);
            if (digits.Length >= 3)
            {
                var porTel = _todosClientes.Where(c =>
                {
                    var td = NormalizarTelefone(c.Telefone);
                    if (td.Length == 0) return false;
                    return somenteExato ? td == digits : td.Contains(digits);
                }).ToList();

                if (porTel.Count > 0 || (somenteExato && digits.Length >= 10))
                    return porTel;
            }

            if (somenteExato)
                return _todosClientes.Where(c => string.Equals(c.RazaoSocial?.Trim(), termo, StringComparison.OrdinalIgnoreCase));

            return _todosClientes.Where(c =>
                (c.RazaoSocial?.Contains(termo, StringComparison.OrdinalIgnoreCase) ?? false)
                || (c.NomeFantasia?.Contains(termo, StringComparison.OrdinalIgnoreCase) ?? false)
                || (c.CpfCnpj?.Contains(termo, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        /// <summary>
        /// At most eight results are shown, each wrapped in a ClienteLinha that may query the city
        /// list; the suggestion panel is hidden when there are none.
        /// </summary>
        private void AtualizarListaClientes(IEnumerable<Cliente> clientes)
        {
            var lista = clientes.Take(8).Select(c => new ClienteLinha(c, _db)).ToList();
            LstClientes.ItemsSource = lista;
            PainelListaClientes.Visibility = lista.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Broad live search on each keystroke; fewer than two characters clears the suggestions
        /// instead of searching.
        /// </summary>
        private void TxtTelefone_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suprimirBusca) return;
            var raw = TxtTelefone.Text?.Trim() ?? "";
            if (raw.Length < 2)
            {
                AtualizarListaClientes(Enumerable.Empty<Cliente>());
                return;
            }
            AtualizarListaClientes(BuscarClientes(raw, somenteExato: false));
        }

        /// <summary>
        /// Enter is caught in the preview phase and marked handled so nothing else acts on it, and
        /// the search is started without awaiting it.
        /// </summary>
        private void TxtTelefone_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = BuscarClienteEnterAsync();
        }

        /// <summary>
        /// Replaces the field with the formatted phone only when the text looks like a phone and
        /// formatting returns something; suppressing the search keeps the rewrite from reopening
        /// the suggestion list.
        /// </summary>
        private void FormatarTelefoneSeAplicavel()
        {
            if (!PareceTelefone(TxtTelefone.Text)) return;
            var fmt = ClienteFormatacao.FormatarTelefone(TxtTelefone.Text);
            if (string.IsNullOrWhiteSpace(fmt)) return;
            _suprimirBusca = true;
            TxtTelefone.Text = fmt;
            _suprimirBusca = false;
        }

        /// <summary>
        /// Enter search with four outcomes: one match is selected, several matches ask for a
        /// choice, a full phone with no match starts a new customer with that phone, and a name
        /// with no match asks whether to register it as a new customer.
        /// </summary>
        private async Task BuscarClienteEnterAsync()
        {
            var termo = TxtTelefone.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(termo))
            {
                DialogHelper.Aviso(this, "Atenção", "Informe telefone ou nome para buscar.");
                TxtTelefone.Focus();
                return;
            }

            FormatarTelefoneSeAplicavel();
            // The field is read again because formatting may have changed its text.
            termo = TxtTelefone.Text?.Trim() ?? termo;

            // Exact mode applies only to phone-like text with at least ten digits (area code plus
            // number); "11 98765" has seven digits and is searched broadly.
            var ehTelefone = PareceTelefone(termo) && NormalizarTelefone(termo).Length >= 10;
            var encontrados = BuscarClientes(termo, somenteExato: ehTelefone).ToList();
            AtualizarListaClientes(encontrados);

            if (encontrados.Count == 1)
            {
                // Selecting the row raises LstClientes_SelectionChanged, which loads the
                // customer's data and addresses.
                LstClientes.SelectedIndex = 0;
            }
            else if (encontrados.Count > 1)
            {
                AtualizarHint("Vários clientes encontrados. Selecione na lista.");
            }
            else if (ehTelefone)
            {
                AtivarClienteAvulso(termo);
            }
            else
            {
                var cadastrar = DialogHelper.Confirmar(
                    this,
                    "Cliente não encontrado",
                    $"Não há cliente cadastrado com \"{termo}\".\n\nDeseja cadastrar como cliente novo?",
                    "Cadastrar novo",
                    "Voltar",
                    destrutivo: false);
                if (cadastrar)
                    AtivarClienteAvulso("", termo);
                else
                    TxtTelefone.Focus();
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Switches to new-customer mode: clears any selection, opens the customer panel with the
        /// suggested name and formatted phone, and leaves only "Novo endereço" in the address
        /// combo.
        /// </summary>
        private void AtivarClienteAvulso(string telefoneFormatado, string nomeSugerido = "")
        {
            _clienteAvulso = true;
            _clienteIdSelecionado = null;
            _clienteBase = null;
            LstClientes.SelectedItem = null;
            PainelListaClientes.Visibility = Visibility.Collapsed;

            // Quando o telefone veio vazio (só um nome foi digitado), o campo de telefone do cadastro
            // fica VAZIO e focado para o operador preencher / ajustar em seguida.
            var telefoneCadastro = ClienteFormatacao.FormatarTelefone(telefoneFormatado);
            ExibirPainelDadosCliente("Cliente novo", nomeSugerido, telefoneCadastro, null);
            _suprimirBusca = true;
            // When formatting yields nothing, the search field keeps the value that was passed in.
            TxtTelefone.Text = string.IsNullOrWhiteSpace(telefoneCadastro) ? telefoneFormatado : telefoneCadastro;
            _suprimirBusca = false;

            ReiniciarComboEnderecos();
            // With only "Novo endereço" listed, the address is typed by hand.
            CmbEndereco.SelectedIndex = 0;
            // Re-enables the delivery fields when the order is a delivery.
            if (RbEntrega.IsChecked == true)
                PainelEntrega.IsEnabled = true;

            AtualizarHint("Informe nome, telefone (se necessário) e endereço de entrega abaixo.");
            PainelDadosCliente.BringIntoView();

            // Sem nome: foca o Nome. Com nome mas sem telefone: foca o telefone.
            if (string.IsNullOrWhiteSpace(nomeSugerido))
                TxtNome.Focus();
            else if (string.IsNullOrWhiteSpace(telefoneCadastro))
                TxtTelefoneCadastro.Focus();
            else
                TxtNome.Focus();
        }

        /// <summary>
        /// Shows the customer panel, hiding the hint; callers that still need a hint call
        /// AtualizarHint afterwards. An empty address summary hides its line.
        /// </summary>
        private void ExibirPainelDadosCliente(string titulo, string? nome, string? telefone, string? resumoEndereco)
        {
            PainelDadosCliente.Visibility = Visibility.Visible;
            TxtTituloDadosCliente.Text = titulo;
            TxtTelefoneCadastro.Text = telefone ?? "";
            TxtNome.Text = nome ?? "";
            TxtHintCliente.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(resumoEndereco))
            {
                TxtResumoEnderecoCliente.Visibility = Visibility.Collapsed;
                TxtResumoEnderecoCliente.Text = "";
            }
            else
            {
                TxtResumoEnderecoCliente.Visibility = Visibility.Visible;
                TxtResumoEnderecoCliente.Text = resumoEndereco;
            }
        }

        /// <summary>
        /// Leaves new-customer mode and clears the panel and the snapshot; _clienteIdSelecionado is
        /// not touched here.
        /// </summary>
        private void OcultarPainelDadosCliente()
        {
            _clienteAvulso = false;
            PainelDadosCliente.Visibility = Visibility.Collapsed;
            TxtTelefoneCadastro.Clear();
            TxtNome.Clear();
            TxtResumoEnderecoCliente.Text = "";
            TxtResumoEnderecoCliente.Visibility = Visibility.Collapsed;
            _clienteBase = null;
        }

        private void AtualizarHint(string texto)
        {
            TxtHintCliente.Text = texto;
            TxtHintCliente.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The snapshot stores trimmed values and the phone in formatted form, matching how
        /// AplicarAlteracoesCliente compares them.
        /// </summary>
        private void CapturarClienteBase(Cliente? cli)
        {
            if (cli == null)
            {
                _clienteBase = null;
                return;
            }

            _clienteBase = new ClienteSnapshot
            {
                Nome = (cli.RazaoSocial ?? "").Trim(),
                Telefone = ClienteFormatacao.FormatarTelefone(cli.Telefone),
                Rua = (cli.Rua ?? "").Trim(),
                Numero = (cli.Numero ?? "").Trim(),
                Bairro = (cli.Bairro ?? "").Trim(),
                Referencia = (cli.Complemento?.ToString() ?? "").Trim()
            };
        }

        /// <summary>
        /// Loads the selected row from the local data first, then from the API when online. After
        /// each await it checks that the same row is still selected and drops the late results if
        /// the operator picked another one in the meantime.
        /// </summary>
        private async void LstClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstClientes.SelectedItem is not ClienteLinha linha)
                return;

            _clienteAvulso = false;
            // Id 0 counts as no customer id.
            _clienteIdSelecionado = linha.Id == 0 ? null : linha.Id;

            var resumo = string.IsNullOrWhiteSpace(linha.ResumoEndereco)
                ? "Sem endereço cadastrado"
                : linha.ResumoEndereco;
            ExibirPainelDadosCliente(
                "Cliente selecionado — edite nome e telefone se necessário",
                linha.Nome,
                linha.Telefone,
                resumo);

            _suprimirBusca = true;
            TxtTelefone.Text = linha.Telefone;
            _suprimirBusca = false;

            // Prefers the current database record and falls back to the entity the row was built
            // from.
            var cli = _db?.ObterClientePorId(linha.Id) ?? linha.Cliente;
            CapturarClienteBase(cli);
            ReiniciarComboEnderecos();
            AdicionarEnderecoCadastroCliente(cli);

            // Only customers with a positive id are looked up remotely.
            if (_api != null && linha.Id > 0 && await _api.VerificarConexaoAsync())
            {
                var remoto = await _api.GetClienteByIdAsync(linha.Id);
                if (!ReferenceEquals(LstClientes.SelectedItem, linha))
                    return;
                if (remoto != null)
                {
                    _clienteIdSelecionado = remoto.Id;
                    // The remote customer's own address is added unless an entry built from a
                    // customer record or an identical address is already listed; the snapshot and
                    // the panel are then replaced with the remote values.
                    AdicionarEnderecoCadastroCliente(remoto);
                    CapturarClienteBase(remoto);
                    var resumo2 = new ClienteLinha(remoto, _db);
                    ExibirPainelDadosCliente(
                        "Cliente selecionado — edite nome e telefone se necessário",
                        resumo2.Nome,
                        resumo2.Telefone,
                        string.IsNullOrWhiteSpace(resumo2.ResumoEndereco) ? "Sem endereço cadastrado" : resumo2.ResumoEndereco);
                    var enderecos = await _api.BuscarEnderecosClienteDeliveryAsync(remoto.Id);
                    if (!ReferenceEquals(LstClientes.SelectedItem, linha))
                        return;
                    // Each API address passes through the duplicate checks in
                    // AdicionarEnderecoApi.
                    foreach (var end in enderecos)
                        AdicionarEnderecoApi(end);
                }
            }

            // Also reached offline or when the remote lookup returns nothing, so the combo always
            // ends on a stored address or on "Novo endereço".
            SelecionarPrimeiroEndereco();
        }

        /// <summary>
        /// Resets the search, the customer panel, the suggestion list and every address field to
        /// the starting state.
        /// </summary>
        private void LimparCliente_Click(object sender, RoutedEventArgs e)
        {
            _clienteIdSelecionado = null;
            _suprimirBusca = true;
            TxtTelefone.Clear();
            _suprimirBusca = false;
            OcultarPainelDadosCliente();
            LstClientes.SelectedItem = null;
            LstClientes.ItemsSource = null;
            PainelListaClientes.Visibility = Visibility.Collapsed;
            ReiniciarComboEnderecos();
            CmbEndereco.SelectedIndex = 0;
            TxtRua.Clear();
            TxtNumero.Clear();
            TxtReferencia.Clear();
            CmbBairro.SelectedIndex = -1;
            AtualizarHint("Digite telefone ou nome e pressione Enter.");
            TxtTelefone.Focus();
        }

        /// <summary>
        /// Index 0 is always "Novo endereço" with a null Tag, and a null Tag is what marks a
        /// hand-typed address.
        /// </summary>
        private void ReiniciarComboEnderecos()
        {
            _enderecosCliente.Clear();
            CmbEndereco.Items.Clear();
            CmbEndereco.Items.Add(new ComboBoxItem { Content = "Novo endereço", Tag = null });
            _usarEnderecoExistente = false;
        }

        /// <summary>
        /// Adds the address held on the customer record; it is skipped when FromCliente returns
        /// null, when an entry from a customer record is already listed, or when the same address
        /// is already present.
        /// </summary>
        private void AdicionarEnderecoCadastroCliente(Cliente? cli)
        {
            if (cli == null) return;
            var cidade = _db?.ObterCidades()?.FirstOrDefault(ci => ci.Id == cli.CidadeId.GetValueOrDefault());
            var end = EnderecoDeliveryDto.FromCliente(cli, _bairros, cidade?.Nome, cidade?.Uf);
            if (end == null) return;
            if (_enderecosCliente.Any(e => e.EhCadastroCliente || e.MesmoEndereco(end)))
                return;
            _enderecosCliente.Add(end);
            CmbEndereco.Items.Add(new ComboBoxItem { Content = end.ResumoExibicao, Tag = end });
        }

        /// <summary>
        /// Skips an address whose positive Id is already listed, then any address equal to a listed
        /// one; an Id of 0 never counts as a match by Id.
        /// </summary>
        private void AdicionarEnderecoApi(EnderecoDeliveryDto end)
        {
            if (_enderecosCliente.Any(e => e.Id == end.Id && end.Id > 0))
                return;
            if (_enderecosCliente.Any(e => e.MesmoEndereco(end)))
                return;
            _enderecosCliente.Add(end);
            CmbEndereco.Items.Add(new ComboBoxItem { Content = end.Resumo, Tag = end });
        }

        /// <summary>
        /// Index 1 is the first stored address, because index 0 is "Novo endereço".
        /// </summary>
        private void SelecionarPrimeiroEndereco()
        {
            if (_enderecosCliente.Count > 0)
                CmbEndereco.SelectedIndex = 1;
            else
                CmbEndereco.SelectedIndex = 0;
        }

        /// <summary>
        /// The handler can run while the window is still being built, before the panel is assigned,
        /// hence the null check. Pickup disables the delivery fields and dims them to 45% opacity.
        /// </summary>
        private void TipoEntrega_Changed(object sender, RoutedEventArgs e)
        {
            if (PainelEntrega == null)
                return;
            PainelEntrega.IsEnabled = RbEntrega?.IsChecked == true;
            PainelEntrega.Opacity = RbEntrega?.IsChecked == true ? 1.0 : 0.45;
        }

        private void CmbEndereco_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared combo, for example after Items.Clear, has no item selected.
            if (CmbEndereco.SelectedItem is not ComboBoxItem ci)
            {
                CmbEndereco.ToolTip = null;
                return;
            }

            CmbEndereco.ToolTip = ci.Content?.ToString();

            // A stored address copies its fields into the form. The neighborhood is changed only
            // when the address has a BairroId, otherwise the previous choice stays, and the type
            // "trabalho" selects index 1 while any other value selects index 0.
            if (ci.Tag is EnderecoDeliveryDto end)
            {
                _usarEnderecoExistente = true;
                TxtRua.Text = end.Rua ?? "";
                TxtNumero.Text = end.Numero ?? "";
                TxtReferencia.Text = end.Referencia ?? "";
                if (end.BairroId.HasValue)
                    CmbBairro.SelectedItem = _bairros.FirstOrDefault(b => b.Id == end.BairroId.Value);
                var tipoEnd = (end.Tipo ?? "casa").ToLowerInvariant();
                CmbTipo.SelectedIndex = tipoEnd == "trabalho" ? 1 : 0;
            }
            else
            {
                _usarEnderecoExistente = false;
            }
        }

        /// <summary>
        /// Form values arrive already trimmed and are compared case-insensitively; the neighborhood
        /// is checked only when the stored address has one. A stored "Rua A", "10" with no
        /// neighborhood equals a form of "rua a", "10" with any neighborhood.
        /// </summary>
        private static bool EnderecoIgualFormulario(EnderecoDeliveryDto end, string rua, string numero, string referencia, BairroDeliveryDto? bairro)
        {
            if (!string.Equals((end.Rua ?? "").Trim(), rua, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals((end.Numero ?? "").Trim(), numero, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals((end.Referencia ?? "").Trim(), referencia, StringComparison.OrdinalIgnoreCase)) return false;
            if (end.BairroId.HasValue && (bairro == null || end.BairroId.Value != bairro.Id)) return false;
            return true;
        }

        /// <summary>
        /// The phone is taken from the panel field when the panel is visible, otherwise from the
        /// search field, and needs at least ten digits after formatting. The formatted phone is
        /// written back to the fields, and then a name and either a chosen customer or new-customer
        /// mode are required.
        /// </summary>
        private bool ValidarCliente(out string nome, out string fone)
        {
            var telOrigem = PainelDadosCliente.Visibility == Visibility.Visible ? TxtTelefoneCadastro.Text : TxtTelefone.Text;
            fone = ClienteFormatacao.FormatarTelefone(telOrigem);
            if (NormalizarTelefone(fone).Length < 10)
            {
                DialogHelper.Aviso(this, "Atenção", "Informe um telefone válido (DDD + número).");
                TxtTelefone.Focus();
                nome = "";
                return false;
            }

            _suprimirBusca = true;
            TxtTelefone.Text = fone;
            if (PainelDadosCliente.Visibility == Visibility.Visible)
                TxtTelefoneCadastro.Text = fone;
            _suprimirBusca = false;

            nome = TxtNome.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(nome))
            {
                DialogHelper.Aviso(this, "Atenção", "Informe o nome do cliente.");
                TxtNome.Focus();
                return false;
            }

            // Stops an order for a name typed by hand when no search or new-customer confirmation
            // has taken place.
            if (!_clienteAvulso && !_clienteIdSelecionado.HasValue && LstClientes.SelectedItem == null)
            {
                DialogHelper.Aviso(this, "Atenção", "Busque o cliente (Enter) ou confirme o cadastro de cliente novo.");
                TxtTelefone.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false only to stop the order, on a duplicate found while updating or on an
        /// exception; every other path, including having no database, returns true.
        /// </summary>
        private bool PersistirClienteCadastro(string nome, string fone, bool retirada, string rua, string numero,
            string referencia, BairroDeliveryDto? bairro)
        {
            if (_db == null)
                return true;

            try
            {
                // For a new customer a duplicate check runs first; when a match is found, that
                // customer is selected instead and nothing is inserted.
                if (_clienteAvulso)
                {
                    var novo = CriarClienteEntidade(nome, fone, retirada, rua, numero, referencia, bairro);
                    var duplicado = _db.BuscarConflitoCliente(novo);
                    if (duplicado != null)
                    {
                        _clienteIdSelecionado = duplicado.Value.Conflito!.Id;
                        _clienteAvulso = false;
                        RecarregarClientes();
                        DialogHelper.Informacao(this, "Cliente existente",
                            ClienteFormatacao.MensagemClienteDuplicado(duplicado.Value.Conflito!, duplicado.Value.PorDocumento) +
                            " Ele foi selecionado.");
                        return true;
                    }

                    // The new customer gets the id from ProximoIdClienteTemp before insertion, and
                    // that id becomes the order's customer id.
                    novo.Id = _db.ProximoIdClienteTemp();
                    _db.InserirCliente(novo, "N");
                    _clienteIdSelecionado = novo.Id;
                    _clienteAvulso = false;
                    RecarregarClientes();
                    return true;
                }

                // With no customer id there is nothing to update.
                if (!_clienteIdSelecionado.HasValue || _clienteIdSelecionado.Value == 0)
                    return true;

                var cli = _db.ObterClientePorId(_clienteIdSelecionado.Value);
                if (cli == null)
                    return true;

                // A customer with no changes is not written.
                if (!AplicarAlteracoesCliente(cli, nome, fone, retirada, rua, numero, referencia, bairro))
                    return true;

                // The duplicate check excludes the customer itself; a conflict aborts the order.
                var duplicadoAlt = _db.BuscarConflitoCliente(cli, cli.Id);
                if (duplicadoAlt != null)
                {
                    DialogHelper.Aviso(this, "Cliente existente",
                        ClienteFormatacao.MensagemClienteDuplicado(duplicadoAlt.Value.Conflito!, duplicadoAlt.Value.PorDocumento));
                    return false;
                }

                var cidadeAlt = cli.CidadeId.HasValue
                    ? _db.ObterCidades()?.FirstOrDefault(c => c.Id == cli.CidadeId.Value)
                    : null;
                ClienteFormatacao.AplicarCamposDerivados(cli, cidadeAlt);
                _db.AtualizarCliente(cli, cli.Id > 0);
                CapturarClienteBase(cli);
                RecarregarClientes();
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.Erro(this, "Atualizar cliente", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills the address only for delivery. Gaps are filled from the emitente record: city and
        /// CEP when present, street and number from the emitente or "S/N", and the neighborhood
        /// when the emitente has one. For pickup with an emitente lacking a street, Rua and Numero
        /// both end up as "S/N".
        /// </summary>
        private Cliente CriarClienteEntidade(string nome, string fone, bool retirada, string rua, string numero,
            string referencia, BairroDeliveryDto? bairro)
        {
            var cliente = new Cliente
            {
                RazaoSocial = nome,
                Telefone = fone,
                Status = 1,
                ConsumidorFinal = 1
            };

            if (!retirada)
            {
                cliente.Rua = rua;
                cliente.Numero = numero;
                cliente.Bairro = bairro?.Nome ?? "";
                if (!string.IsNullOrWhiteSpace(referencia))
                    cliente.Complemento = referencia;
            }

            if (_db != null)
            {
                var em = _db.GetEmitente();
                if (em != null)
                {
                    if (em.CidadeId is > 0)
                        cliente.CidadeId = em.CidadeId;
                    if (!string.IsNullOrWhiteSpace(em.Cep))
                        cliente.Cep = em.Cep;
                    if (string.IsNullOrWhiteSpace(cliente.Rua))
                        cliente.Rua = !string.IsNullOrWhiteSpace(em.Rua) ? em.Rua : "S/N";
                    if (string.IsNullOrWhiteSpace(cliente.Numero))
                        cliente.Numero = !string.IsNullOrWhiteSpace(em.Numero) ? em.Numero : "S/N";
                    if (string.IsNullOrWhiteSpace(cliente.Bairro) && !string.IsNullOrWhiteSpace(em.Bairro))
                        cliente.Bairro = em.Bairro;
                }

                var cidade = cliente.CidadeId.HasValue
                    ? _db.ObterCidades()?.FirstOrDefault(c => c.Id == cliente.CidadeId.Value)
                    : null;
                ClienteFormatacao.AplicarCamposDerivados(cliente, cidade);
            }
            else
            {
                ClienteFormatacao.AplicarCamposDerivados(cliente, null);
            }

            return cliente;
        }

        /// <summary>
        /// Compares each field case-insensitively and assigns only the ones that differ. The
        /// address fields are compared only for delivery, an empty neighborhood never overwrites
        /// the stored one, and an emptied reference sets Complemento to null.
        /// </summary>
        private bool AplicarAlteracoesCliente(Cliente cli, string nome, string fone, bool retirada,
            string rua, string numero, string referencia, BairroDeliveryDto? bairro)
        {
            var alterado = false;
            if (!string.Equals((cli.RazaoSocial ?? "").Trim(), nome, StringComparison.OrdinalIgnoreCase))
            {
                cli.RazaoSocial = nome;
                alterado = true;
            }

            var foneFmt = ClienteFormatacao.FormatarTelefone(fone);
            if (NormalizarTelefone(cli.Telefone) != NormalizarTelefone(foneFmt))
            {
                cli.Telefone = foneFmt;
                alterado = true;
            }

            if (!retirada)
            {
                var bairroNome = bairro?.Nome?.Trim() ?? "";
                if (!string.Equals((cli.Rua ?? "").Trim(), rua, StringComparison.OrdinalIgnoreCase))
                {
                    cli.Rua = rua;
                    alterado = true;
                }
                if (!string.Equals((cli.Numero ?? "").Trim(), numero, StringComparison.OrdinalIgnoreCase))
                {
                    cli.Numero = numero;
                    alterado = true;
                }
                if (!string.IsNullOrWhiteSpace(bairroNome)
                    && !string.Equals((cli.Bairro ?? "").Trim(), bairroNome, StringComparison.OrdinalIgnoreCase))
                {
                    cli.Bairro = bairroNome;
                    alterado = true;
                }
                var refAtual = cli.Complemento?.ToString()?.Trim() ?? "";
                var novaRef = referencia?.Trim() ?? "";
                if (!string.Equals(refAtual, novaRef, StringComparison.OrdinalIgnoreCase))
                {
                    cli.Complemento = string.IsNullOrWhiteSpace(novaRef) ? null : novaRef;
                    alterado = true;
                }
            }

            // Falls back to the snapshot when no entity field differs. If the local record holds
            // "Ana" while the snapshot came from the API as "Ana Souza" and the form says "Ana",
            // this returns true so the record is still written.
            if (!alterado && _clienteBase != null)
            {
                alterado = _clienteBase.Nome != nome
                           || NormalizarTelefone(_clienteBase.Telefone) != NormalizarTelefone(foneFmt);
            }

            return alterado;
        }

        /// <summary>
        /// Without a database the list stays as it is.
        /// </summary>
        private void RecarregarClientes()
        {
            if (_db == null) return;
            _todosClientes = _db.ObterClientes() ?? new List<Cliente>();
        }

        /// <summary>
        /// Runs validate customer, collect address, save customer, parse discount, check schedule,
        /// confirm and build Dados, in that order. The customer is saved before the discount,
        /// schedule and confirmation are checked, so a later refusal leaves that save in place.
        /// </summary>
        private void Criar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCliente(out var nome, out var fone))
                return;

            var retirada = RbRetirada.IsChecked == true;
            int? enderecoId = null;
            int? bairroId = null;
            var rua = "";
            var numero = "";
            var referencia = "";
            var tipoEndereco = "casa";

            if (!retirada)
            {
                rua = TxtRua.Text?.Trim() ?? "";
                numero = TxtNumero.Text?.Trim() ?? "";
                referencia = TxtReferencia.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(rua) || string.IsNullOrWhiteSpace(numero))
                {
                    DialogHelper.Aviso(this, "Atenção", "Informe rua e número para entrega.");
                    return;
                }

                BairroDeliveryDto? bairroSelecionado = null;
                // Only a neighborhood with a positive Id is sent.
                if (CmbBairro.SelectedItem is BairroDeliveryDto b && b.Id > 0)
                {
                    bairroId = b.Id;
                    bairroSelecionado = b;
                }

                // The address type comes from the Tag string of the selected type item, defaulting
                // to "casa".
                if (CmbTipo.SelectedItem is ComboBoxItem tipoCi && tipoCi.Tag is string tag)
                    tipoEndereco = tag;

                // The stored address Id is reused only when a stored address with a positive Id is
                // selected and the form still matches it; any edit sends the address as typed with
                // a null EnderecoId.
                if (_usarEnderecoExistente
                    && CmbEndereco.SelectedItem is ComboBoxItem encEsc
                    && encEsc.Tag is EnderecoDeliveryDto existente
                    && existente.Id > 0
                    && EnderecoIgualFormulario(existente, rua, numero, referencia, bairroSelecionado))
                {
                    enderecoId = existente.Id;
                }
            }

            if (!PersistirClienteCadastro(nome, fone, retirada, rua, numero, referencia, bairroId.HasValue
                ? _bairros.FirstOrDefault(b => b.Id == bairroId.Value)
                : null))
                return;

            if (!TryParseDesconto(out var descontoValor, out var descontoPercentual))
                return;

            var agendamento = ChkAgendar.IsChecked == true;
            var dataAg = "";
            var iniAg = "";
            var fimAg = "";
            if (agendamento)
            {
                if (DpDataAgendamento.SelectedDate == null)
                {
                    DialogHelper.Aviso(this, "Atenção", "Informe a data do agendamento.");
                    return;
                }
                // The date is sent in ISO form, for example "2024-05-31" style yyyy-MM-dd.
                dataAg = DpDataAgendamento.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (!TryParseHoraAgendamento(TxtInicioAgendamento.Text, out iniAg))
                {
                    DialogHelper.Aviso(this, "Atenção", "Informe o horário de início no formato HH:mm (ex.: 18:00).");
                    TxtInicioAgendamento.Focus();
                    return;
                }
                var fimTxt = TxtFimAgendamento.Text?.Trim() ?? "";
                // The end time is optional, and when it is left empty fimAg stays "".
                if (!string.IsNullOrWhiteSpace(fimTxt) && !TryParseHoraAgendamento(fimTxt, out fimAg))
                {
                    DialogHelper.Aviso(this, "Atenção", "Horário de término inválido. Use HH:mm (ex.: 19:00).");
                    TxtFimAgendamento.Focus();
                    return;
                }
            }

            var tipoEntrega = retirada ? "Retirada no balcão" : "Entrega";
            // The percentage takes precedence in the message: 10 percent shows "Desconto: 10%",
            // while a value of 5.5 shows "R$ 5,50".
            var descTexto = descontoPercentual > 0
                ? $"\nDesconto: {descontoPercentual:0.##}%"
                : descontoValor > 0 ? "\nDesconto: " + descontoValor.ToString("C", Br) : "";
            var agTexto = agendamento
                ? $"\nAgendamento: {DpDataAgendamento.SelectedDate:dd/MM/yyyy} {iniAg}" +
                  (string.IsNullOrEmpty(fimAg) ? "" : "–" + fimAg)
                : "";
            var conf = DialogHelper.Confirmar(
                this,
                "Criar pedido",
                $"Criar pedido para {nome} ({fone})?\n\nForma: {tipoEntrega}{descTexto}{agTexto}",
                "Criar pedido",
                "Não",
                destrutivo: false);
            if (!conf)
                return;

            // Desconto is zeroed when a percentage is set, so only one kind of discount is sent.
            Dados = new PedidoDeliveryAberturaDados
            {
                ClienteId = _clienteIdSelecionado,
                ClienteNome = nome,
                ClienteFone = fone,
                Retirada = retirada,
                EnderecoId = enderecoId,
                BairroId = bairroId,
                Rua = rua,
                Numero = numero,
                Referencia = referencia,
                TipoEndereco = tipoEndereco,
                Observacao = TxtObservacao.Text?.Trim() ?? "",
                Desconto = descontoPercentual > 0 ? 0m : descontoValor,
                DescontoPercentual = descontoPercentual,
                Agendamento = agendamento,
                DataAgendamento = dataAg,
                InicioAgendamento = iniAg,
                FimAgendamento = fimAg
            };
            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Empty text or a plain zero returns true with both outputs at 0. Otherwise the parsed
        /// value is checked and rounded to two places into either the percentage or the value,
        /// depending on RbDescPercent.
        /// </summary>
        private bool TryParseDesconto(out decimal desconto, out decimal descontoPercentual)
        {
            desconto = 0m;
            descontoPercentual = 0m;
            var texto = TxtDesconto.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(texto) || texto == "0" || texto == "0,00" || texto == "0.00")
                return true;

            // Shows the message, refocuses and selects the field, and returns false for the caller
            // to pass on.
            bool Recusar(string mensagem)
            {
                DialogHelper.Aviso(this, "Atenção", mensagem);
                TxtDesconto.Focus();
                TxtDesconto.SelectAll();
                return false;
            }

            // Tries pt-BR only when the text has a comma ("5,50" is 5.5, "1.000,50" is 1000.5),
            // otherwise invariant after turning commas into dots, so "5.50" also gives 5.5.
            if (!(texto.Contains(',') && decimal.TryParse(texto, NumberStyles.Number, Br, out var valor))
                && !decimal.TryParse(texto.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                return Recusar("Informe um valor de desconto válido (ex.: 5,00 ou 10).");

            // Applies to both kinds, so "-5" is refused whether it is a value or a percentage.
            if (valor < 0)
                return Recusar("O desconto não pode ser negativo.");

            if (RbDescPercent.IsChecked == true)
            {
                // For example "7,456" as a percentage is accepted and stored as 7.46, while "150"
                // is refused.
                if (valor > 100)
                    return Recusar("O percentual não pode ser superior a 100%.");
                descontoPercentual = Math.Round(valor, 2);
            }
            else
            {
                desconto = Math.Round(valor, 2);
            }

            return true;
        }

        /// <summary>
        /// Trimmed customer values captured at selection, compared later to decide whether the
        /// record must be written.
        /// </summary>
        private sealed class ClienteSnapshot
        {
            public string Nome { get; init; } = "";
            public string Telefone { get; init; } = "";
            public string Rua { get; init; } = "";
            public string Numero { get; init; } = "";
            public string Bairro { get; init; } = "";
            public string Referencia { get; init; } = "";
        }

        /// <summary>
        /// Display row for the suggestion list. The address summary uses the stored Endereco text
        /// when present, otherwise one assembled from the parts and the city, and Info joins name,
        /// phone and summary with " · ".
        /// </summary>
        private sealed class ClienteLinha
        {
            public ClienteLinha(Cliente c, DatabaseHelper? db)
            {
                Cliente = c;
                Id = c.Id;
                Nome = c.RazaoSocial ?? "";
                Telefone = ClienteFormatacao.FormatarTelefone(c.Telefone);
                var cidade = db?.ObterCidades()?.FirstOrDefault(ci => ci.Id == c.CidadeId.GetValueOrDefault());
                ResumoEndereco = !string.IsNullOrWhiteSpace(c.Endereco)
                    ? c.Endereco
                    : ClienteFormatacao.MontarEnderecoCompleto(
                        c.Rua, c.Numero, c.Bairro, c.Cep, cidade?.Nome, cidade?.Uf, c.Complemento?.ToString());
                Info = string.IsNullOrWhiteSpace(ResumoEndereco)
                    ? $"{Nome}  ·  {Telefone}"
                    : $"{Nome}  ·  {Telefone}  ·  {ResumoEndereco}";
            }

            public Cliente Cliente { get; }
            public int Id { get; }
            public string Nome { get; }
            public string Telefone { get; }
            public string ResumoEndereco { get; }
            public string Info { get; }
        }
    }
}
