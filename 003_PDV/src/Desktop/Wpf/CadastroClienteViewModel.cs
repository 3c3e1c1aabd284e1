/*
 * Backs a customer registration form. The constructor loads the cached neighborhoods and, when
 * given a customer, reloads that record from the database and fills the fields. Property setters
 * clear a field's validation error once it has a value and raise change notices for derived texts
 * such as the address preview. City search runs from FiltroCidade, and a guard flag keeps city
 * assignments made in code from starting a new search. Salvar validates the form, checks for a
 * conflicting customer, then inserts a new record with a temporary id or updates the stored one.
 * Failures go out through Mensagem, success text through ResultadoMensagem, and FocusRequested
 * names the first invalid field.
 */
using System.Collections.ObjectModel;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf;

public class CadastroClienteViewModel : ValidatableObject
{
    /// <summary>
    /// Every read and write goes through this helper; when the constructor receives null, it builds
    /// one from the configured database path.
    /// </summary>
    private readonly DatabaseHelper _db;
    /// <summary>
    /// True only while DefinirCidadeSelecionada runs. While it is set, BuscarCidades returns at
    /// once and the CidadeSelecionada setter leaves the filter text and Uf untouched.
    /// </summary>
    private bool _carregandoCidade;
    private BairroDeliveryDto? _bairroSelecionado;
    private Cidade? _cidadeSelecionada;
    /// <summary>
    /// Zero means a new customer and any other value selects the edit path in Salvar. A negative id
    /// still counts as an edit, but PodeExcluir stays false and Salvar updates it without marking
    /// it pending.
    /// </summary>
    private int _clienteIdEmEdicao;
    private string _filtroCidade = string.Empty;
    private string _razaoSocial = string.Empty;
    private string _cpfCnpj = string.Empty;
    private string _telefone = string.Empty;
    private string _email = string.Empty;
    private string _rua = string.Empty;
    private string _numero = string.Empty;
    private string _cep = string.Empty;
    private string _complemento = string.Empty;
    private string _uf = string.Empty;

    /// <summary>
    /// Refilled by BuscarCidades and DefinirCidadeSelecionada, and each refill keeps the currently
    /// selected city in the list.
    /// </summary>
    public ObservableCollection<Cidade> CidadesSugeridas { get; } = new();
    /// <summary>
    /// Kept sorted by name by AtualizarListaBairros, except for a placeholder entry with Id 0 that
    /// SelecionarBairroPorNome may insert at the top.
    /// </summary>
    public ObservableCollection<BairroDeliveryDto> Bairros { get; } = new();

    public CadastroClienteViewModel(DatabaseHelper? dbHelper, Cliente? cliente = null, bool pendenteEnvio = false)
    {
        _db = dbHelper ?? new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
        PendenteEnvio = pendenteEnvio;
        // A failure while loading neighborhoods is only logged as a warning, so the form still
        // opens with an empty list.
        try
        {
            CarregarBairrosLocal();
        }
        catch (Exception ex)
        {
            Logger.Warning($"Erro ao carregar bairros: {ex.Message}", nameof(CadastroClienteViewModel));
        }

        // The stored record is preferred over the object passed in, which is used only when the
        // lookup returns null.
        if (cliente != null)
            PreencherFormulario(_db.ObterClientePorId(cliente.Id) ?? cliente);
    }

    /// <summary>título, mensagem, erro</summary>
    public event Action<string, string, bool>? Mensagem;

    public event Action<string>? FocusRequested;

    public bool TemBairros => Bairros.Count > 0;

    public bool EhNovo => _clienteIdEmEdicao == 0;
    public bool PendenteEnvio { get; }
    public string Titulo => EhNovo ? "Novo cliente" : "Editar cliente";

    /// <summary>
    /// For an existing customer the text depends only on the PendenteEnvio flag given to the
    /// constructor, not on any later save.
    /// </summary>
    public string Situacao => EhNovo
        ? "Será enviado à retaguarda na próxima sincronização"
        : PendenteEnvio ? "Pendente de envio à retaguarda" : "Sincronizado com a retaguarda";

    /// <summary>
    /// Falls back to "?" when the name is blank. The RazaoSocial setter raises this notice on each
    /// change.
    /// </summary>
    public string Iniciais => ClienteItem.ObterIniciais(string.IsNullOrWhiteSpace(RazaoSocial) ? "?" : RazaoSocial);

    public string? ResultadoMensagem { get; private set; }

    public string FiltroCidade
    {
        get => _filtroCidade;
        set
        {
            // Each real change runs a synchronous database search for cities.
            if (SetProperty(ref _filtroCidade, value))
                BuscarCidades();
        }
    }

    public string RazaoSocial
    {
        get => _razaoSocial;
        set
        {
            // SetProperty returns false when the value did not change, and then nothing else runs.
            if (!SetProperty(ref _razaoSocial, value))
                return;
            // Setters only clear errors. Errors are set by ValidarFormulario, so typing a blank
            // value does not bring a message back until the next validation.
            if (!string.IsNullOrWhiteSpace(value))
                SetError(nameof(RazaoSocial), null);
            OnPropertyChanged(nameof(Iniciais));
        }
    }

    public string CpfCnpj
    {
        get => _cpfCnpj;
        // Neither the document nor the e-mail is checked by ValidarFormulario, so both may be
        // saved blank.
        set => SetProperty(ref _cpfCnpj, value);
    }

    public string Telefone
    {
        get => _telefone;
        set
        {
            if (SetProperty(ref _telefone, value) && !string.IsNullOrWhiteSpace(value))
                SetError(nameof(Telefone), null);
        }
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Rua
    {
        get => _rua;
        set
        {
            if (SetProperty(ref _rua, value))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    SetError(nameof(Rua), null);
                OnPropertyChanged(nameof(EnderecoPreview));
            }
        }
    }

    public string Numero
    {
        get => _numero;
        set
        {
            if (SetProperty(ref _numero, value))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    SetError(nameof(Numero), null);
                OnPropertyChanged(nameof(EnderecoPreview));
            }
        }
    }

    public BairroDeliveryDto? BairroSelecionado
    {
        get => _bairroSelecionado;
        set
        {
            if (SetProperty(ref _bairroSelecionado, value))
            {
                if (value != null)
                    SetError(nameof(BairroSelecionado), null);
                OnPropertyChanged(nameof(EnderecoPreview));
            }
        }
    }

    public string Cep
    {
        get => _cep;
        set
        {
            if (SetProperty(ref _cep, value))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    SetError(nameof(Cep), null);
                OnPropertyChanged(nameof(EnderecoPreview));
            }
        }
    }

    public string Complemento
    {
        get => _complemento;
        set
        {
            if (SetProperty(ref _complemento, value))
                OnPropertyChanged(nameof(EnderecoPreview));
        }
    }

    public Cidade? CidadeSelecionada
    {
        get => _cidadeSelecionada;
        set
        {
            if (!SetProperty(ref _cidadeSelecionada, value))
                return;
            // This runs only when a city is picked outside DefinirCidadeSelecionada. Writing the
            // backing field directly shows the display name without going through the FiltroCidade
            // setter, so no new search starts.
            if (!_carregandoCidade && value != null)
            {
                _filtroCidade = value.NomeExibicao;
                OnPropertyChanged(nameof(FiltroCidade));
                // The city's UF replaces the typed one only when the city has a UF, so a typed UF
                // survives picking a city that has none.
                if (!string.IsNullOrWhiteSpace(value.Uf))
                {
                    _uf = value.Uf;
                    OnPropertyChanged(nameof(Uf));
                }
            }
            OnPropertyChanged(nameof(Uf));
            OnPropertyChanged(nameof(EnderecoPreview));
            if (value != null)
                SetError(nameof(CidadeSelecionada), null);
        }
    }

    public string Uf
    {
        get => _uf;
        set
        {
            // Normalizes the value, and null becomes empty; for example " sp " is stored as "SP".
            if (!SetProperty(ref _uf, value?.Trim().ToUpperInvariant() ?? string.Empty))
                return;
            OnPropertyChanged(nameof(EnderecoPreview));
        }
    }

    public bool PodeExcluir => _clienteIdEmEdicao > 0;

    /// <summary>
    /// These read the errors held by the base class. NotificarErrosValidacao raises their change
    /// notices after validation and after the form is filled.
    /// </summary>
    public string? RazaoSocialError => GetFirstError(nameof(RazaoSocial));
    public bool HasRazaoSocialError => !string.IsNullOrEmpty(RazaoSocialError);
    public string? TelefoneError => GetFirstError(nameof(Telefone));
    public bool HasTelefoneError => !string.IsNullOrEmpty(TelefoneError);
    public string? RuaError => GetFirstError(nameof(Rua));
    public bool HasRuaError => !string.IsNullOrEmpty(RuaError);
    public string? NumeroError => GetFirstError(nameof(Numero));
    public bool HasNumeroError => !string.IsNullOrEmpty(NumeroError);
    public string? BairroError => GetFirstError(nameof(BairroSelecionado));
    public bool HasBairroError => !string.IsNullOrEmpty(BairroError);
    public string? CepError => GetFirstError(nameof(Cep));
    public bool HasCepError => !string.IsNullOrEmpty(CepError);
    public string? CidadeError => GetFirstError(nameof(CidadeSelecionada));
    public bool HasCidadeError => !string.IsNullOrEmpty(CidadeError);

    /// <summary>
    /// Takes the UF from the selected city, not from the Uf property, so a UF typed for a city
    /// without one does not appear here.
    /// </summary>
    public string EnderecoPreview => ClienteFormatacao.MontarEnderecoCompleto(
        Rua, Numero, BairroSelecionado?.Nome, Cep, CidadeSelecionada?.Nome, CidadeSelecionada?.Uf, Complemento);

    /// <summary>Monta o cliente a partir dos campos e grava. Retorna false se houver erro de validação.</summary>
    public bool Salvar()
    {
        // On failure, validation has already set the messages and requested focus on the first
        // invalid field.
        if (!ValidarFormulario())
            return false;

        var razao = (RazaoSocial ?? string.Empty).Trim();

        try
        {
            if (_clienteIdEmEdicao == 0)
            {
                var novo = MontarCliente(razao);
                var duplicado = _db.BuscarConflitoCliente(novo);
                if (duplicado != null)
                {
                    Mensagem?.Invoke("Aviso", ClienteFormatacao.MensagemClienteDuplicado(duplicado.Value.Conflito, duplicado.Value.PorDocumento), true);
                    return false;
                }
                // The temporary id is requested only after the conflict check passes. The insert
                // passes "N" with it.
                novo.Id = _db.ProximoIdClienteTemp();
                _db.InserirCliente(novo, "N");
                ResultadoMensagem = $"Cliente \"{razao}\" cadastrado. Será enviado à retaguarda quando o PDV estiver online.";
            }
            else
            {
                // Reloads the stored record and applies the form over it, so fields the form does
                // not hold keep their stored values.
                var editado = _db.ObterClientePorId(_clienteIdEmEdicao);
                if (editado == null)
                {
                    Mensagem?.Invoke("Erro", "Cliente não encontrado.", true);
                    return false;
                }

                AplicarDadosFormulario(editado, razao);
                var conflito = _db.BuscarConflitoCliente(editado, _clienteIdEmEdicao);
                if (conflito != null)
                {
                    Mensagem?.Invoke("Aviso", ClienteFormatacao.MensagemClienteDuplicado(conflito.Value.Conflito, conflito.Value.PorDocumento), true);
                    return false;
                }

                // A positive Id counts as already synchronized. For example, Id 57 is saved as
                // pending and gets the message about the next synchronization, while a
                // non-positive Id gets the plain message.
                var jaSincronizado = editado.Id > 0;
                _db.AtualizarCliente(editado, marcarPendenteEnvio: jaSincronizado);
                ResultadoMensagem = jaSincronizado
                    ? $"Cliente \"{razao}\" atualizado. As alterações vão para a retaguarda na próxima sincronização."
                    : $"Cliente \"{razao}\" atualizado.";
            }

            return true;
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", ex.Message, true);
            return false;
        }
    }

    public bool Excluir()
    {
        // Only positive ids can be deleted, which matches PodeExcluir.
        if (_clienteIdEmEdicao <= 0)
            return false;
        try
        {
            _db.ExcluirCliente(_clienteIdEmEdicao);
            ResultadoMensagem = $"Cliente \"{RazaoSocial?.Trim()}\" excluído.";
            return true;
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", ex.Message, true);
            return false;
        }
    }

    private bool ValidarFormulario()
    {
        var razao = (RazaoSocial ?? string.Empty).Trim();
        var telefone = (Telefone ?? string.Empty).Trim();
        var rua = (Rua ?? string.Empty).Trim();
        var numero = (Numero ?? string.Empty).Trim();
        var cep = (Cep ?? string.Empty).Trim();

        // Each call sets or clears all six errors. The neighborhood, document, e-mail and UF are
        // not required here.
        SetError(nameof(RazaoSocial), string.IsNullOrWhiteSpace(razao) ? "Informe a Razão Social." : null);
        SetError(nameof(Telefone), string.IsNullOrWhiteSpace(telefone) ? "Informe o telefone." : null);
        SetError(nameof(Rua), string.IsNullOrWhiteSpace(rua) ? "Informe a rua." : null);
        SetError(nameof(Numero), string.IsNullOrWhiteSpace(numero) ? "Informe o número." : null);
        SetError(nameof(Cep), string.IsNullOrWhiteSpace(cep) ? "Informe o CEP." : null);
        SetError(nameof(CidadeSelecionada), CidadeSelecionada == null ? "Selecione a cidade." : null);

        NotificarErrosValidacao();

        // Focus goes to the first failing field in this fixed order. For example, with both phone
        // and CEP blank, only "Telefone" is requested.
        foreach (var propriedade in new[] { nameof(RazaoSocial), nameof(Telefone), nameof(Rua), nameof(Numero), nameof(Cep), nameof(CidadeSelecionada) })
        {
            if (!string.IsNullOrEmpty(GetFirstError(propriedade)))
            {
                FocusRequested?.Invoke(propriedade);
                return false;
            }
        }

        return true;
    }

    private Cliente MontarCliente(string razao)
    {
        // These defaults apply only to new customers; edits keep the stored values.
        var cliente = new Cliente
        {
            RazaoSocial = razao,
            NomeFantasia = null,
            Status = 1,
            Contribuinte = 0,
            ConsumidorFinal = 1
        };
        AplicarDadosFormulario(cliente, razao);
        return cliente;
    }

    /// <summary>
    /// All text is trimmed. A blank complement is stored as null, while other blank fields stay
    /// empty strings. The neighborhood name comes from the selected entry, so a placeholder's name
    /// is saved as it stands.
    /// </summary>
    private void AplicarDadosFormulario(Cliente cliente, string razao)
    {
        cliente.RazaoSocial = razao;
        cliente.CpfCnpj = (CpfCnpj ?? string.Empty).Trim();
        cliente.Telefone = (Telefone ?? string.Empty).Trim();
        cliente.Email = (Email ?? string.Empty).Trim();
        cliente.CidadeId = CidadeSelecionada?.Id;
        cliente.Rua = (Rua ?? string.Empty).Trim();
        cliente.Numero = (Numero ?? string.Empty).Trim();
        cliente.Bairro = (BairroSelecionado?.Nome ?? string.Empty).Trim();
        cliente.Cep = (Cep ?? string.Empty).Trim();
        var complemento = (Complemento ?? string.Empty).Trim();
        cliente.Complemento = string.IsNullOrWhiteSpace(complemento) ? null : complemento;

        // The typed UF is used only when there is no city object or the city has no UF, so an
        // existing city UF is never overwritten. When the selected city lacks a UF, this writes
        // into that selected object itself.
        var ufInformada = (Uf ?? string.Empty).Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(ufInformada))
        {
            var cidadeObj = CidadeSelecionada ?? cliente.Cidade;
            if (cidadeObj == null)
                cliente.Cidade = new Cidade { Uf = ufInformada };
            else if (string.IsNullOrWhiteSpace(cidadeObj.Uf))
                cidadeObj.Uf = ufInformada;
        }

        // Runs last, so derived fields see every form value already applied.
        ClienteFormatacao.AplicarCamposDerivados(cliente, CidadeSelecionada);
    }

    private void NotificarErrosValidacao()
    {
        OnPropertyChanged(nameof(RazaoSocialError));
        OnPropertyChanged(nameof(HasRazaoSocialError));
        OnPropertyChanged(nameof(TelefoneError));
        OnPropertyChanged(nameof(HasTelefoneError));
        OnPropertyChanged(nameof(RuaError));
        OnPropertyChanged(nameof(HasRuaError));
        OnPropertyChanged(nameof(NumeroError));
        OnPropertyChanged(nameof(HasNumeroError));
        OnPropertyChanged(nameof(BairroError));
        OnPropertyChanged(nameof(HasBairroError));
        OnPropertyChanged(nameof(CepError));
        OnPropertyChanged(nameof(HasCepError));
        OnPropertyChanged(nameof(CidadeError));
        OnPropertyChanged(nameof(HasCidadeError));
        // The preview is raised here too because filling the form changes all of its parts.
        OnPropertyChanged(nameof(EnderecoPreview));
    }

    public void CarregarBairrosLocal()
    {
        // A null result from the cache is treated as an empty list.
        var bairros = _db.ListarBairrosDeliveryCache() ?? new List<BairroDeliveryDto>();
        AtualizarListaBairros(bairros);
    }

    /// <summary>
    /// Goes online only when the local cache is empty. If the check says offline or anything
    /// throws, the list stays as loaded from the cache.
    /// </summary>
    public async Task CarregarBairrosAsync()
    {
        CarregarBairrosLocal();
        if (Bairros.Count > 0)
            return;
        try
        {
            var api = new ApiClient();
            if (!await api.VerificarConexaoAsync())
                return;

            var deliverySync = new PedidoDeliverySyncService(api);
            await deliverySync.SincronizarBairrosAsync(_db);
            // After the sync the list is read again from the local cache, not from the sync
            // result.
            CarregarBairrosLocal();
        }
        catch
        {
        }
    }

    private void AtualizarListaBairros(IReadOnlyList<BairroDeliveryDto> lista)
    {
        // The selection is captured before Clear. It is then restored by id, or by name for a
        // placeholder with Id 0, which may now resolve to a real entry.
        var selId = BairroSelecionado?.Id ?? 0;
        var nomeSalvo = BairroSelecionado?.Nome;

        Bairros.Clear();
        foreach (var b in lista.OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase))
            Bairros.Add(b);

        OnPropertyChanged(nameof(TemBairros));

        // If the id is gone from the new list, FirstOrDefault yields null and the selection is
        // cleared.
        if (selId > 0)
            BairroSelecionado = Bairros.FirstOrDefault(b => b.Id == selId);
        else if (!string.IsNullOrWhiteSpace(nomeSalvo))
            SelecionarBairroPorNome(nomeSalvo);
    }

    private void SelecionarBairroPorNome(string? nomeBairro)
    {
        if (string.IsNullOrWhiteSpace(nomeBairro))
        {
            BairroSelecionado = null;
            return;
        }

        // When the resolver finds no match, a placeholder is inserted at the top and selected. For
        // example, "Vila Nova" becomes an entry whose Info reads "Vila Nova (selecione o bairro
        // correto na lista)".
        var match = EnderecoDeliveryDto.ResolverBairroPorNome(nomeBairro, Bairros.ToList());
        if (match != null)
        {
            BairroSelecionado = match;
            return;
        }

        var avulso = new BairroDeliveryDto
        {
            Id = 0,
            Nome = nomeBairro.Trim(),
            Info = nomeBairro.Trim() + " (selecione o bairro correto na lista)"
        };
        Bairros.Insert(0, avulso);
        BairroSelecionado = avulso;
    }

    private void BuscarCidades()
    {
        if (_carregandoCidade)
            return;

        var texto = (_filtroCidade ?? string.Empty).Trim();
        // With fewer than two characters no query runs, and the list shows only the selected city,
        // if there is one.
        if (texto.Length < 2)
        {
            CidadesSugeridas.Clear();
            if (CidadeSelecionada != null)
                CidadesSugeridas.Add(CidadeSelecionada);
            return;
        }

        try
        {
            // Results are capped at 80. The selected city is put first when it is missing from
            // them, so it stays in the list.
            var resultado = _db.ObterCidadesFiltradas(texto, 80);
            if (CidadeSelecionada != null && resultado.All(c => c.Id != CidadeSelecionada.Id))
                resultado.Insert(0, CidadeSelecionada);

            CidadesSugeridas.Clear();
            foreach (var cidade in resultado)
                CidadesSugeridas.Add(cidade);
        }
        catch (Exception ex)
        {
            // On a database error the suggestions are left as they were.
            Mensagem?.Invoke("Erro", $"Erro ao buscar cidades: {ex.Message}", true);
        }
    }

    private void DefinirCidadeSelecionada(Cidade? cidade)
    {
        // The flag is cleared in finally even if an assignment throws; otherwise city search would
        // stay disabled.
        _carregandoCidade = true;
        try
        {
            CidadeSelecionada = cidade;
            CidadesSugeridas.Clear();
            if (cidade != null)
                CidadesSugeridas.Add(cidade);
            _filtroCidade = cidade?.NomeExibicao ?? string.Empty;
            OnPropertyChanged(nameof(FiltroCidade));
        }
        finally
        {
            _carregandoCidade = false;
        }
    }

    private void PreencherFormulario(Cliente cliente)
    {
        // The id is set first, because the titles, situation text and delete permission derived
        // from it are refreshed at the end.
        _clienteIdEmEdicao = cliente.Id;
        RazaoSocial = cliente.RazaoSocial ?? string.Empty;
        CpfCnpj = cliente.CpfCnpj ?? string.Empty;
        Telefone = ClienteFormatacao.FormatarTelefone(cliente.Telefone);
        Email = cliente.Email ?? string.Empty;
        Rua = cliente.Rua ?? string.Empty;
        Numero = cliente.Numero ?? string.Empty;
        SelecionarBairroPorNome(cliente.Bairro);
        Cep = ClienteFormatacao.FormatarCep(cliente.Cep);
        Complemento = cliente.Complemento?.ToString()?.Trim() ?? string.Empty;

        // A city is looked up only for a positive CidadeId; otherwise the selection is cleared.
        var cidade = cliente.CidadeId is > 0 ? _db.BuscarCidadePorId(cliente.CidadeId.Value) : null;
        DefinirCidadeSelecionada(cidade);

        // Prefers the looked-up city's UF and falls back to the customer's own city object. The
        // value is written to the backing field already normalized.
        var ufCliente = !string.IsNullOrWhiteSpace(cidade?.Uf) ? cidade!.Uf : cliente.Cidade?.Uf;
        _uf = (ufCliente ?? string.Empty).Trim().ToUpperInvariant();
        OnPropertyChanged(nameof(Uf));
        OnPropertyChanged(nameof(EhNovo));
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Situacao));
        OnPropertyChanged(nameof(PodeExcluir));
        NotificarErrosValidacao();
    }

    /// <summary>
    /// Runs the same validation as Salvar, including the focus request.
    /// </summary>
    public override void Validate() => ValidarFormulario();
}
