/*
 * Lets the operator identify a sale's buyer in one of three ways: by typing a CPF or CNPJ into a
 * masked box, by picking a stored customer from an in-memory search, or by registering a new
 * customer in place. When a DatabaseHelper is passed, the customer list is loaded once and each
 * change to the search box filters it locally. Typing, selection and registration all end in
 * AtualizarFeedback, which sets the status label and whether confirm is enabled. The
 * _suprimirBusca flag stops text written by code from re-running the TextChanged handlers.
 * Confirmar or SemIdentificacao then fills the public result properties and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;

namespace PDV.Desktop.Wpf;

public partial class IdentificarConsumidorDialog : Window
{
    /// <summary>
    /// Optional; when null, _todosClientes stays empty so searches find nothing, new-customer
    /// registration returns early, and addresses are built without city lookups.
    /// </summary>
    private readonly DatabaseHelper? _db;
    /// <summary>
    /// Customer chosen from the list, created in the new-customer panel or found by document in
    /// Confirmar; while set, confirmation can proceed without a full CPF or CNPJ.
    /// </summary>
    private Cliente? _clienteSelecionado;
    /// <summary>
    /// Raised around code that writes TxtBusca or TxtCpfCnpj so their TextChanged handlers return
    /// early instead of re-searching, re-masking or overwriting the feedback label.
    /// </summary>
    private bool _suprimirBusca;
    /// <summary>
    /// In-memory copy of the customers, loaded in the constructor and reloaded after an insert;
    /// every search filters this list instead of querying the database.
    /// </summary>
    private List<Cliente> _todosClientes = new();

    /// <summary>
    /// Results for the caller after DialogResult is true: CpfCnpj is 11 or 14 bare digits or null,
    /// and ClienteId is set only for an Id above zero.
    /// </summary>
    public string? CpfCnpj { get; private set; }
    public string? ClienteNome { get; private set; }
    public string? ClienteEndereco { get; private set; }
    public int? ClienteId { get; private set; }

    public IdentificarConsumidorDialog(DatabaseHelper? db = null)
    {
        InitializeComponent();
        _db = db;
        // A null result from ObterClientes still leaves an empty list, so the search code never
        // sees null.
        if (_db is not null)
            _todosClientes = _db.ObterClientes() ?? new List<Cliente>();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // With no database the customer card has nothing to search or save, so it is hidden and
        // only the document box remains.
        if (_db is null)
            CardCliente.Visibility = Visibility.Collapsed;
        TxtCpfCnpj.Focus();
    }

    private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suprimirBusca)
            return;

        var termo = TxtBusca.Text?.Trim() ?? "";
        if (termo.Length < 2)
        {
            PainelListaClientes.Visibility = Visibility.Collapsed;
            return;
        }

        var digitos = ClienteFormatacao.SomenteDigitos(termo);
        var correspondentes = BuscarClientes(termo, digitos);
        // Only the first eight matches are shown, each wrapped in ClienteLinha for display, and
        // the panel opens only when at least one row exists.
        LstClientes.ItemsSource = correspondentes.Take(8).Select(c => new ClienteLinha(c, _db)).ToList();
        PainelListaClientes.Visibility = LstClientes.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Phone matches take priority: when the term carries three or more digits and some stored
    /// phone contains them, only those are returned; otherwise customers match by RazaoSocial or
    /// NomeFantasia containing the term ignoring case, or by CpfCnpj containing the digits.
    /// </summary>
    private List<Cliente> BuscarClientes(string termo, string digitos)
    {
        var porTelefone = _todosClientes
            .Where(c => !string.IsNullOrWhiteSpace(c.Telefone)
                     && ClienteFormatacao.SomenteDigitos(c.Telefone!).Contains(digitos))
            .ToList();

        // The length check matters because an empty digit string is contained in every phone, so a
        // letters-only search would otherwise return every customer with a phone.
        if (digitos.Length >= 3 && porTelefone.Count > 0)
            return porTelefone;

        return _todosClientes
            .Where(c => (c.RazaoSocial?.Contains(termo, StringComparison.OrdinalIgnoreCase) ?? false)
                     || (c.NomeFantasia?.Contains(termo, StringComparison.OrdinalIgnoreCase) ?? false)
                     || (digitos.Length > 0 && (c.CpfCnpj?.Contains(digitos, StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();
    }

    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is swallowed; with exactly one row listed, setting SelectedIndex fires
        // LstClientes_SelectionChanged, which selects that customer without the mouse.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (LstClientes.Items.Count == 1)
                LstClientes.SelectedIndex = 0;
        }
    }

    private void LstClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern check ignores selection changes that leave no row selected, such as when a
        // new search replaces ItemsSource.
        if (LstClientes.SelectedItem is ClienteLinha linha)
            SelecionarCliente(linha.Cliente);
    }

    /// <summary>
    /// Shows the chosen customer's name and address, syncs the document box with the customer's
    /// document, and refreshes feedback from that document.
    /// </summary>
    private void SelecionarCliente(Cliente cliente)
    {
        // Read before the field is overwritten so the branch below can tell whether the box still
        // shows the previous customer's number.
        var anterior = ClienteFormatacao.SomenteDigitos(_clienteSelecionado?.CpfCnpj);
        _clienteSelecionado = cliente;
        PainelDadosCliente.Visibility = Visibility.Visible;
        PainelListaClientes.Visibility = Visibility.Collapsed;

        TxtNomeCliente.Text = (cliente.RazaoSocial ?? cliente.NomeFantasia ?? "").Trim();
        TxtEnderecoCliente.Text = ResolverEndereco(cliente);

        var documento = ClienteFormatacao.SomenteDigitos(cliente.CpfCnpj);
        // A stored document of at least 11 digits is copied in already masked; suppression keeps
        // TxtCpfCnpj_TextChanged from running, and feedback is refreshed once at the end instead.
        if (documento.Length >= 11)
        {
            _suprimirBusca = true;
            TxtCpfCnpj.Text = FormatarCpfCnpj(documento);
            _suprimirBusca = false;
        }
        else if (anterior.Length >= 11 && ClienteFormatacao.SomenteDigitos(TxtCpfCnpj.Text) == anterior)
        {
            // The box holds the previous customer's document, not one the operator typed.
            _suprimirBusca = true;
            TxtCpfCnpj.Text = "";
            _suprimirBusca = false;
        }

        // Feedback follows the customer's own document digits, not the box: an empty document
        // gives "Cliente selecionado" with confirm enabled, while a 5-digit one gives "CPF: 5/11
        // dígitos" with confirm disabled.
        AtualizarFeedback(documento);
    }

    /// <summary>
    /// Returns the stored free-text address when present; otherwise it builds one from street,
    /// number, district, postal code and the city looked up by CidadeId, with no lookup when
    /// CidadeId is empty or there is no database.
    /// </summary>
    private string? ResolverEndereco(Cliente cliente)
    {
        if (!string.IsNullOrWhiteSpace(cliente.Endereco))
            return cliente.Endereco;

        var cidade = cliente.CidadeId.HasValue ? _db?.BuscarCidadePorId(cliente.CidadeId.Value) : null;
        return ClienteFormatacao.MontarEnderecoCompleto(
            cliente.Rua,
            cliente.Numero,
            cliente.Bairro,
            cliente.Cep,
            cidade?.Nome,
            cidade?.Uf,
            cliente.Complemento?.ToString());
    }

    /// <summary>
    /// Strips non-digits, caps the result at 14 and re-masks it. Writing the masked text raises
    /// this handler again, but that pass finds the text already equal to its mask and stops. For
    /// example, pasting "123456789012" becomes "12.345.678/9012".
    /// </summary>
    private void TxtCpfCnpj_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suprimirBusca)
            return;

        var digitos = System.Text.RegularExpressions.Regex.Replace(TxtCpfCnpj.Text, @"\D", "");
        if (digitos.Length > 14)
            digitos = digitos[..14];

        var formatado = FormatarCpfCnpj(digitos);
        if (TxtCpfCnpj.Text != formatado)
        {
            TxtCpfCnpj.Text = formatado;
            // Rewriting Text resets the caret, so it is moved back to the end to let typing
            // continue.
            TxtCpfCnpj.SelectionStart = formatado.Length;
        }

        AtualizarFeedback(digitos);
    }

    private void TxtCpfCnpj_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter confirms and Escape skips identification; Confirmar runs its own checks, so Enter
        // acts whether or not BtnConfirmar is enabled.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Confirmar();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            SemIdentificacao();
        }
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

    private void SemIdentificacao_Click(object sender, RoutedEventArgs e) => SemIdentificacao();

    /// <summary>
    /// An 11-digit document must pass the CPF check and a 14-digit one the CNPJ check. Any other
    /// length, including none, is accepted only when a customer is already selected, and CpfCnpj
    /// then becomes null.
    /// </summary>
    private void Confirmar()
    {
        var digitos = System.Text.RegularExpressions.Regex.Replace(TxtCpfCnpj.Text, @"\D", "");

        if (digitos.Length == 11)
        {
            if (!ValidarCpf(digitos)) { MostrarErro("CPF inválido. Verifique os dígitos."); return; }
        }
        else if (digitos.Length == 14)
        {
            if (!ValidarCnpj(digitos)) { MostrarErro("CNPJ inválido. Verifique os dígitos."); return; }
        }
        else if (_clienteSelecionado is null)
        {
            MostrarErro("Digite um CPF (11 dígitos) ou CNPJ (14 dígitos).");
            return;
        }

        CpfCnpj = digitos.Length == 11 || digitos.Length == 14 ? digitos : null;

        // A valid document with no customer picked is looked up in the database, so the name,
        // address and Id can still be returned.
        if (_clienteSelecionado is null && _db is not null && !string.IsNullOrEmpty(CpfCnpj))
        {
            var porDoc = _db.BuscarClientePorDocumento(CpfCnpj);
            if (porDoc is not null)
                _clienteSelecionado = porDoc;
        }

        // RazaoSocial is used unless it is null, empty or whitespace, in which case NomeFantasia
        // is used; the result is trimmed.
        ClienteNome = _clienteSelecionado is null
            ? null
            : (string.IsNullOrWhiteSpace(_clienteSelecionado.RazaoSocial)
                ? _clienteSelecionado.NomeFantasia
                : _clienteSelecionado.RazaoSocial)?.Trim();

        ClienteEndereco = _clienteSelecionado is not null ? ResolverEndereco(_clienteSelecionado) : null;
        // The lifted comparison is false when no customer is selected, so ClienteId stays null
        // then and also for Ids of zero or below.
        ClienteId = _clienteSelecionado?.Id > 0 ? _clienteSelecionado.Id : null;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Clears every result so the caller sees neither customer nor document, then closes the dialog
    /// with a false result.
    /// </summary>
    private void SemIdentificacao()
    {
        CpfCnpj = null;
        ClienteNome = null;
        ClienteEndereco = null;
        ClienteId = null;
        DialogResult = false;
    }

    /// <summary>
    /// Without a database there is nowhere to save, so the button does nothing; otherwise the
    /// registration panel replaces the list and the customer details.
    /// </summary>
    private void NovoCliente_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null)
            return;

        PainelNovoCliente.Visibility = Visibility.Visible;
        PainelListaClientes.Visibility = Visibility.Collapsed;
        PainelDadosCliente.Visibility = Visibility.Collapsed;
        TxtNovoNome.Focus();
    }

    private void CancelarNovoCliente_Click(object sender, RoutedEventArgs e)
    {
        PainelNovoCliente.Visibility = Visibility.Collapsed;
    }

    private void TxtNovoEndereco_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SalvarNovoCliente();
        }
    }

    private void SalvarNovoCliente_Click(object sender, RoutedEventArgs e) => SalvarNovoCliente();

    /// <summary>
    /// Name and street are required and checked in that order; each failure writes a warning and
    /// focuses the missing field. The customer is then built, rejected if BuscarConflitoCliente
    /// reports a conflict, given an Id from ProximoIdClienteTemp and inserted.
    /// </summary>
    private void SalvarNovoCliente()
    {
        if (_db is null)
            return;

        var nome = TxtNovoNome.Text?.Trim() ?? "";
        var telefone = ClienteFormatacao.FormatarTelefone(TxtNovoCelular.Text);
        var rua = TxtNovoRua.Text?.Trim() ?? "";
        var numero = TxtNovoNumero.Text?.Trim() ?? "";
        var cep = ClienteFormatacao.FormatarCep(TxtNovoCep.Text);
        var complemento = TxtNovoComplemento.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(nome))
        {
            LblFeedback.Text = "⚠  Informe o nome do cliente.";
            LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Error");
            TxtNovoNome.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(rua))
        {
            LblFeedback.Text = "⚠  Informe a rua/endereço do cliente.";
            LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Error");
            TxtNovoRua.Focus();
            return;
        }

        try
        {
            var novo = CriarClienteNovo(nome, telefone, rua, numero, cep, complemento);
            var conflito = _db.BuscarConflitoCliente(novo);
            if (conflito is not null)
            {
                // MensagemClienteDuplicado gets the conflicting customer and the PorDocumento flag
                // to word the warning, and the panel stays open for correction.
                LblFeedback.Text = "⚠  " + ClienteFormatacao.MensagemClienteDuplicado(conflito.Value.Conflito!, conflito.Value.PorDocumento);
                LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Error");
                return;
            }

            novo.Id = _db.ProximoIdClienteTemp();
            _db.InserirCliente(novo, "N");
            // Reloading keeps later searches in step with the database, so the new customer can be
            // found right away.
            _todosClientes = _db.ObterClientes() ?? new List<Cliente>();
            _clienteSelecionado = novo;

            PainelNovoCliente.Visibility = Visibility.Collapsed;
            PainelDadosCliente.Visibility = Visibility.Visible;
            TxtNomeCliente.Text = nome;
            TxtEnderecoCliente.Text = novo.Endereco;

            // The search box is cleared under suppression so no search reopens the list. The
            // document box is cleared without it, so its handler runs and, with the new customer
            // selected, shows "Cliente selecionado".
            _suprimirBusca = true;
            TxtBusca.Text = "";
            _suprimirBusca = false;
            TxtCpfCnpj.Text = "";
            AtualizarFeedback("");

            LblFeedback.Text = "✓  Cliente cadastrado e selecionado.";
            LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Sucesso");
            // Confirm is enabled because the new customer has no document, and Confirmar accepts a
            // selected customer without one.
            BtnConfirmar.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Exceptions from the conflict check, the Id request or the insert end up in the
            // label, so the dialog stays open and the operator can retry.
            LblFeedback.Text = "⚠  Erro ao cadastrar cliente: " + ex.Message;
            LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Error");
        }
    }

    /// <summary>
    /// Copies the form fields into a Cliente and turns a blank complement into null. It builds the
    /// display address from street, number, postal code and complement, with no district or city,
    /// and sets Info to the name alone or to "name · phone" when a phone exists.
    /// </summary>
    private static Cliente CriarClienteNovo(
        string nome,
        string? telefone,
        string rua,
        string numero,
        string cep,
        string? complemento)
    {
        var cliente = new Cliente
        {
            RazaoSocial = nome,
            Telefone = telefone,
            Rua = rua,
            Numero = numero,
            Cep = cep,
        };

        cliente.Complemento = string.IsNullOrWhiteSpace(complemento) ? null : complemento;

        cliente.Status = 1;
        cliente.ConsumidorFinal = 1;

        var endereco = ClienteFormatacao.MontarEnderecoCompleto(rua, numero, string.Empty, cep, null, null, complemento);
        cliente.Endereco = endereco;
        cliente.Info = string.IsNullOrWhiteSpace(telefone) ? nome : nome + " · " + telefone;
        return cliente;
    }

    /// <summary>
    /// Display row for the search list. Resumo joins the formatted phone and address with "  ·  ",
    /// shows whichever one exists alone, or shows "Sem endereço cadastrado" when both are blank.
    /// With a database, each row looks up its city when CidadeId is set.
    /// </summary>
    private sealed class ClienteLinha
    {
        public Cliente Cliente { get; }
        public string Nome { get; }
        public string Resumo { get; }

        public ClienteLinha(Cliente c, DatabaseHelper? db)
        {
            Cliente = c;
            Nome = (c.RazaoSocial ?? c.NomeFantasia ?? "").Trim();
            var cidade = c.CidadeId.HasValue ? db?.BuscarCidadePorId(c.CidadeId.Value) : null;
            var partesEndereco = !string.IsNullOrWhiteSpace(c.Endereco)
                ? c.Endereco
                : ClienteFormatacao.MontarEnderecoCompleto(
                    c.Rua,
                    c.Numero,
                    c.Bairro,
                    c.Cep,
                    cidade?.Nome,
                    cidade?.Uf,
                    c.Complemento?.ToString());

            var fone = ClienteFormatacao.FormatarTelefone(c.Telefone);
            Resumo = string.IsNullOrWhiteSpace(partesEndereco)
                ? string.IsNullOrWhiteSpace(fone) ? "Sem endereço cadastrado" : fone
                : string.IsNullOrWhiteSpace(fone) ? partesEndereco : fone + "  ·  " + partesEndereco;
        }
    }

    /// <summary>
    /// Maps a digit count to the label and the confirm state. A selected customer with no digits
    /// enables confirm; 0 digits prompts for input; 1–10 show CPF progress; 11 runs the CPF check;
    /// 12–13 show CNPJ progress; anything longer runs the CNPJ check, which fails any length other
    /// than 14.
    /// </summary>
    private void AtualizarFeedback(string digitos)
    {
        var muted = (System.Windows.Media.Brush)FindResource("Muted");
        var aviso = (System.Windows.Media.Brush)FindResource("Aviso");
        var sucesso = (System.Windows.Media.Brush)FindResource("Sucesso");
        var erro = (System.Windows.Media.Brush)FindResource("Error");

        if (_clienteSelecionado is not null && digitos.Length == 0)
        {
            LblFeedback.Text = "✓  Cliente selecionado";
            LblFeedback.Foreground = sucesso;
            BtnConfirmar.IsEnabled = true;
            return;
        }

        if (digitos.Length == 0)
        {
            LblFeedback.Text = "Digite CPF (11 dígitos) ou CNPJ (14 dígitos)";
            LblFeedback.Foreground = muted;
            BtnConfirmar.IsEnabled = false;
        }
        else if (digitos.Length < 11)
        {
            LblFeedback.Text = $"CPF: {digitos.Length}/11 dígitos";
            LblFeedback.Foreground = aviso;
            BtnConfirmar.IsEnabled = false;
        }
        else if (digitos.Length == 11)
        {
            var valido = ValidarCpf(digitos);
            LblFeedback.Text = valido ? "✓  CPF válido" : "✗  CPF inválido — verifique";
            LblFeedback.Foreground = valido ? sucesso : erro;
            BtnConfirmar.IsEnabled = valido;
        }
        else if (digitos.Length < 14)
        {
            LblFeedback.Text = $"CNPJ: {digitos.Length}/14 dígitos";
            LblFeedback.Foreground = aviso;
            BtnConfirmar.IsEnabled = false;
        }
        else
        {
            var valido = ValidarCnpj(digitos);
            LblFeedback.Text = valido ? "✓  CNPJ válido" : "✗  CNPJ inválido — verifique";
            LblFeedback.Foreground = valido ? sucesso : erro;
            BtnConfirmar.IsEnabled = valido;
        }
    }

    /// <summary>
    /// Focuses and selects the document box so the operator can retype at once.
    /// </summary>
    private void MostrarErro(string msg)
    {
        LblFeedback.Text = "⚠  " + msg;
        LblFeedback.Foreground = (System.Windows.Media.Brush)FindResource("Error");
        TxtCpfCnpj.Focus();
        TxtCpfCnpj.SelectAll();
    }

    /// <summary>
    /// Up to 11 digits get the CPF mask and 12 or more the CNPJ mask, applied step by step while
    /// typing. For example, "1234567" becomes "123.456.7", "123456789012" becomes
    /// "12.345.678/9012", and three digits or fewer stay as typed.
    /// </summary>
    private static string FormatarCpfCnpj(string d)
    {
        if (d.Length <= 11)
        {
            if (d.Length > 9) return $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}";
            if (d.Length > 6) return $"{d[..3]}.{d[3..6]}.{d[6..]}";
            if (d.Length > 3) return $"{d[..3]}.{d[3..]}";
        }
        else
        {
            if (d.Length > 12) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";
            if (d.Length > 8) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..]}";
            if (d.Length > 5) return $"{d[..2]}.{d[2..5]}.{d[5..]}";
            if (d.Length > 2) return $"{d[..2]}.{d[2..]}";
        }
        return d;
    }

    /// <summary>
    /// Rejects any length other than 11 and strings of one repeated digit, then derives two mod-11
    /// check digits: weights 10 down to 2 over the first nine digits, then 11 down to 2 over the
    /// first ten, with a remainder below 2 giving 0. For 111444777 the sum is 162, remainder 8,
    /// first digit 3; the second sum is 204, remainder 6, second digit 5, so "11144477735" passes.
    /// </summary>
    public static bool ValidarCpf(string cpf)
    {
        if (cpf?.Length != 11) return false;
        if (cpf == new string(cpf[0], 11)) return false;
        int s = 0;
        for (int i = 0; i < 9; i++) s += (cpf[i] - '0') * (10 - i);
        int d1 = s % 11 < 2 ? 0 : 11 - s % 11;
        s = 0;
        for (int i = 0; i < 10; i++) s += (cpf[i] - '0') * (11 - i);
        int d2 = s % 11 < 2 ? 0 : 11 - s % 11;
        return (cpf[9] - '0') == d1 && (cpf[10] - '0') == d2;
    }

    /// <summary>
    /// Same mod-11 scheme for 14 digits: p1 weights the first twelve digits to get the thirteenth,
    /// p2 weights the first thirteen to get the last, and a remainder below 2 gives 0.
    /// </summary>
    public static bool ValidarCnpj(string cnpj)
    {
        if (cnpj?.Length != 14) return false;
        if (cnpj == new string(cnpj[0], 14)) return false;
        int[] p1 = { 5,4,3,2,9,8,7,6,5,4,3,2 };
        int[] p2 = { 6,5,4,3,2,9,8,7,6,5,4,3,2 };
        int s = 0;
        for (int i = 0; i < 12; i++) s += (cnpj[i] - '0') * p1[i];
        int d1 = s % 11 < 2 ? 0 : 11 - s % 11;
        s = 0;
        for (int i = 0; i < 13; i++) s += (cnpj[i] - '0') * p2[i];
        int d2 = s % 11 < 2 ? 0 : 11 - s % 11;
        return (cnpj[12] - '0') == d1 && (cnpj[13] - '0') == d2;
    }
}
