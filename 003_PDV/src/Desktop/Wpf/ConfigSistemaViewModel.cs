using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Printing;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf;

/// <summary>
/// As configurações do sistema editáveis na tela, lidas e gravadas no appsettings.json
/// (criptografado, via <see cref="AppSettingsManager"/>). As cores do tema ficam na seção
/// "Tema" com o nome da propriedade como chave.
/// </summary>
public class ConfigSistema
{
    // API (retaguarda)
    public string ApiAmbiente { get; set; } = ApiEnvironmentSettings.Producao;
    public string ApiBaseUrl { get; set; } = string.Empty;
    /// <summary>Token de sincronização como está gravado (a tela mostra a máscara).</summary>
    public string ApiToken { get; set; } = string.Empty;
    public string CodigoOperador { get; set; } = string.Empty;

    // Impressão e fiscal
    public string NomeImpressora { get; set; } = string.Empty;
    public string NomeImpressoraNfe { get; set; } = string.Empty;
    public string ModoImpressaoCupomNaoFiscal { get; set; } = "EscPos";
    public bool ImprimirNfceAutomaticamente { get; set; }
    public string CertPath { get; set; } = string.Empty;
    public string CertSenha { get; set; } = string.Empty;
    public string NfceLogoDanfe { get; set; } = string.Empty;

    // Periféricos
    public bool GavetaHabilitada { get; set; } = true;
    public string GavetaVia { get; set; } = "Impressora";
    public string GavetaPorta { get; set; } = "COM1";
    public int GavetaTipoComando { get; set; } = 4;

    // TEF (sem Tef:Provider, o Program usa o SiTef)
    public bool TefHabilitado { get; set; }
    public string TefProvider { get; set; } = "Sitef";
    public string SuperTefBaseUrl { get; set; } = "https://api.supertef.com.br/api";
    public string SuperTefToken { get; set; } = string.Empty;
    public string SuperTefClienteChave { get; set; } = string.Empty;
    public string SitefIp { get; set; } = string.Empty;
    public string SitefEmpresa { get; set; } = "00000000";
    public string SitefTerminal { get; set; } = "000001";
    public string SitefEmpresaCnpj { get; set; } = string.Empty;
    public List<string> FormasTef { get; set; } = new() { "TEF POS" };

    // iFood
    public bool IfoodHabilitado { get; set; } = true;
    public string IfoodClientId { get; set; } = string.Empty;
    public string IfoodClientSecret { get; set; } = string.Empty;
    public string IfoodMerchantUuid { get; set; } = string.Empty;
    public string IfoodUserCode { get; set; } = string.Empty;
    public string IfoodAuthorizationCode { get; set; } = string.Empty;
    public string IfoodRefreshToken { get; set; } = string.Empty;
    public string IfoodVerificationUrlComplete { get; set; } = string.Empty;

    // Tema (seção "Tema"; vazio = padrão do sistema)
    public string CorFundoLogin { get; set; } = string.Empty;
    public string CorFundoPainelLogin { get; set; } = string.Empty;
    public string CorFundoPdv { get; set; } = string.Empty;
    public string CorBarraTopoPdv { get; set; } = string.Empty;
    public string CorFundoPainelCupomPdv { get; set; } = string.Empty;
    public string CorFundoTotalVendaPdv { get; set; } = string.Empty;
    public string CorFundoBarraBotoesPdv { get; set; } = string.Empty;
    public string CorFonteValorTotalVendaPdv { get; set; } = string.Empty;
    public string CorFonteLabelTotalVendaPdv { get; set; } = string.Empty;
    public string PdvCorBotaoPrincipal { get; set; } = string.Empty;
    public string PdvCorBotoes { get; set; } = string.Empty;
    public string PdvCorSubtotal { get; set; } = string.Empty;
    /// <summary>Logo da tela de venda: caminho relativo à pasta de dados (ou absoluto).</summary>
    public string PdvLogo { get; set; } = string.Empty;

    /// <summary>Chaves da seção "Tema" que são cores (as das opções da tela).</summary>
    public static IEnumerable<string> ChavesCores =>
        TemaCorItem.Opcoes.Select(o => o.key).Concat(TemaCorItem.OpcoesPdv.Select(o => o.key));

    public string ObterCor(string chave) => (string?)typeof(ConfigSistema).GetProperty(chave)!.GetValue(this) ?? string.Empty;
    public void DefinirCor(string chave, string valor) => typeof(ConfigSistema).GetProperty(chave)!.SetValue(this, valor ?? string.Empty);

    public static ConfigSistema Ler(JObject json)
    {
        string Texto(string secao, string chave, string padrao = "") =>
            AppSettingsManager.ObterValor(json, secao, chave, padrao) ?? padrao;
        // Tef:SuperTef e Tef:Sitef: subseções lidas como seções do objeto "Tef".
        string Tef(string subsecao, string chave, string padrao = "") =>
            AppSettingsManager.ObterValor(json["Tef"] as JObject ?? new JObject(), subsecao, chave, padrao) ?? padrao;

        var c = new ConfigSistema
        {
            ApiAmbiente = ApiEnvironmentSettings.NormalizarAmbienteId(Texto("API", "Ambiente")),
            ApiBaseUrl = Texto("API", "BaseUrl"),
            ApiToken = Texto("API", "Token"),
            CodigoOperador = Texto("API", "CodigoOperador"),
            NomeImpressora = Texto("Fiscal", "NomeImpressora"),
            NomeImpressoraNfe = Texto("Fiscal", "NomeImpressoraNfe"),
            ModoImpressaoCupomNaoFiscal = Texto("Fiscal", "ModoImpressaoCupomNaoFiscal", "EscPos"),
            ImprimirNfceAutomaticamente = AppSettingsManager.ObterValor(json, "Fiscal", "ImprimirNfceAutomaticamente", false),
            CertPath = Texto("CertificateSettings", "Path"),
            CertSenha = Texto("CertificateSettings", "Password"),
            NfceLogoDanfe = Texto("Fiscal", "LogoDanfe"),
            GavetaHabilitada = AppSettingsManager.ObterValor(json, "Gaveta", "Habilitada", true),
            GavetaVia = Texto("Gaveta", "Via", "Impressora"),
            GavetaPorta = Texto("Gaveta", "PortaPadrao", "COM1"),
            GavetaTipoComando = AppSettingsManager.ObterValor(json, "Gaveta", "TipoComando", 4),
            TefHabilitado = AppSettingsManager.ObterValor(json, "Tef", "Habilitado", false),
            TefProvider = Texto("Tef", "Provider", "Sitef"),
            SuperTefBaseUrl = Tef("SuperTef", "BaseUrl", "https://api.supertef.com.br/api"),
            SuperTefToken = Tef("SuperTef", "Token"),
            SuperTefClienteChave = Tef("SuperTef", "ClienteChave"),
            SitefIp = Tef("Sitef", "Tef_Ip"),
            SitefEmpresa = Tef("Sitef", "Tef_Empresa", "00000000"),
            SitefTerminal = Tef("Sitef", "Tef_Terminal", "000001"),
            SitefEmpresaCnpj = Tef("Sitef", "Tef_EmpresaCnpj"),
            PdvLogo = Texto("Tema", nameof(PdvLogo))
        };
        if (json["Tef"]?["FormasTef"] is JArray formas)
            c.FormasTef = formas.Select(f => f.ToString().Trim()).Where(f => f.Length > 0).ToList();
        c.LerIfood(json);
        foreach (var chave in ChavesCores)
            c.DefinirCor(chave, Texto("Tema", chave));
        return c;
    }

    /// <summary>Só a seção do iFood — relida depois que o serviço de autenticação grava tokens.</summary>
    public void LerIfood(JObject json)
    {
        string Texto(string chave) => AppSettingsManager.ObterValor(json, "Ifood", chave, string.Empty) ?? string.Empty;
        IfoodHabilitado = AppSettingsManager.ObterValor(json, "Ifood", "Habilitado", true);
        IfoodClientId = Texto("ClientId");
        IfoodClientSecret = Texto("ClientSecret");
        IfoodMerchantUuid = Texto("MerchantUuid");
        IfoodUserCode = Texto("UserCode");
        IfoodAuthorizationCode = Texto("AuthorizationCode");
        IfoodRefreshToken = Texto("RefreshToken");
        IfoodVerificationUrlComplete = Texto("VerificationUrlComplete");
    }

    /// <summary>Grava tudo menos o token da API, que vai por <see cref="ApiEnvironmentSettings.SincronizarSecaoApi"/>.</summary>
    public void Gravar(JObject json)
    {
        ApiEnvironmentSettings.SincronizarSecaoApi(json, ApiAmbiente, ApiBaseUrl, ApiToken, CodigoOperador);
        AppSettingsManager.DefinirValor(json, "Fiscal", "NomeImpressora", NomeImpressora ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "Fiscal", "NomeImpressoraNfe", NomeImpressoraNfe ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "Fiscal", "ModoImpressaoCupomNaoFiscal", ModoImpressaoCupomNaoFiscal ?? "EscPos");
        AppSettingsManager.DefinirValor(json, "Fiscal", "ImprimirNfceAutomaticamente", ImprimirNfceAutomaticamente);
        AppSettingsManager.DefinirValor(json, "Fiscal", "LogoDanfe", NfceLogoDanfe ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "CertificateSettings", "Path", CertPath ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "CertificateSettings", "Password", CertSenha ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "Gaveta", "Habilitada", GavetaHabilitada);
        AppSettingsManager.DefinirValor(json, "Gaveta", "Via", GavetaVia ?? "Impressora");
        AppSettingsManager.DefinirValor(json, "Gaveta", "PortaPadrao", GavetaPorta ?? string.Empty);
        AppSettingsManager.DefinirValor(json, "Gaveta", "TipoComando", GavetaTipoComando);
        AppSettingsManager.DefinirValor(json, "Tef", "Habilitado", TefHabilitado);
        AppSettingsManager.DefinirValor(json, "Tef", "Provider", TefProvider ?? "Sitef");
        var tef = (JObject)json["Tef"]!;
        AppSettingsManager.DefinirValor(tef, "SuperTef", "BaseUrl", (SuperTefBaseUrl ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "SuperTef", "Token", (SuperTefToken ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "SuperTef", "ClienteChave", (SuperTefClienteChave ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "Sitef", "Tef_Ip", (SitefIp ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "Sitef", "Tef_Empresa", (SitefEmpresa ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "Sitef", "Tef_Terminal", (SitefTerminal ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(tef, "Sitef", "Tef_EmpresaCnpj", (SitefEmpresaCnpj ?? string.Empty).Trim());
        tef["FormasTef"] = new JArray(FormasTef.ToArray<object>());
        GravarIfood(json);
        AppSettingsManager.DefinirValor(json, "Tema", nameof(PdvLogo), PdvLogo ?? string.Empty);
        foreach (var chave in ChavesCores)
            AppSettingsManager.DefinirValor(json, "Tema", chave, ObterCor(chave));
    }

    public void GravarIfood(JObject json)
    {
        AppSettingsManager.DefinirValor(json, "Ifood", "Habilitado", IfoodHabilitado);
        AppSettingsManager.DefinirValor(json, "Ifood", "ClientId", (IfoodClientId ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(json, "Ifood", "ClientSecret", (IfoodClientSecret ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(json, "Ifood", "MerchantUuid", IfoodSettings.NormalizarMerchantUuid(IfoodMerchantUuid));
        AppSettingsManager.DefinirValor(json, "Ifood", "AuthorizationCode", (IfoodAuthorizationCode ?? string.Empty).Trim());
        AppSettingsManager.DefinirValor(json, "Ifood", "RefreshToken", (IfoodRefreshToken ?? string.Empty).Trim());
    }
}

/// <summary>Estado da tela de configurações do sistema.</summary>
public class ConfigSistemaViewModel : ObservableObject
{
    /// <summary>Formas de pagamento da finalização que podem chamar o TEF.</summary>
    private static readonly string[] FormasPagamentoTef = { "Cartão de Crédito", "Cartão de Débito", "PIX", "TEF POS" };

    private readonly ICupomNaoFiscalService? _cupomNaoFiscalService;
    private ConfigSistema _config = new();
    private string _apiTokenExibido = string.Empty;
    private string _status = string.Empty;
    private bool _ocupado;

    public ConfigSistemaViewModel(ICupomNaoFiscalService? cupomNaoFiscalService)
    {
        _cupomNaoFiscalService = cupomNaoFiscalService;
    }

    /// <summary>(título, mensagem, erro)</summary>
    public event Action<string, string, bool>? Mensagem;

    /// <summary>Campos simples ligados direto na tela.</summary>
    public ConfigSistema Config { get => _config; private set => SetProperty(ref _config, value); }

    public IReadOnlyList<ConfigAbaNavItem> Abas { get; } = new[]
    {
        new ConfigAbaNavItem("\uE774", "Retaguarda", "Ambiente, token e sincronização"),
        new ConfigAbaNavItem("\uE749", "Impressão", "Impressoras e DANFE"),
        new ConfigAbaNavItem("\uE8D7", "Fiscal", "Certificado digital"),
        new ConfigAbaNavItem("\uE88E", "Periféricos", "Gaveta e TEF"),
        new ConfigAbaNavItem("\uE719", "iFood", "Autorização da loja"),
        new ConfigAbaNavItem("\uE790", "Aparência", "Cores e logo"),
        new ConfigAbaNavItem("\uE72E", "Segurança", "Senha técnica e cupom")
    };

    public IReadOnlyList<ApiEnvironmentSettings.Opcao> AmbientesApi { get; } = ApiEnvironmentSettings.ListarOpcoes();
    public ObservableCollection<string> Impressoras { get; } = new();
    public ObservableCollection<string> Portas { get; } = new();
    public IReadOnlyList<string> ModosImpressao { get; } = new[] { "EscPos", "FastReport" };
    public IReadOnlyList<string> ViasGaveta { get; } = new[] { "Impressora", "Serial" };
    /// <summary>Gaveta:TipoComando (<see cref="CashDrawerKickType"/>).</summary>
    public IReadOnlyList<int> TiposComandoGaveta { get; } = new[] { 1, 2, 3, 4 };
    public IReadOnlyList<string> ProvedoresTef { get; } = new[] { "SuperTef", "Sitef" };
    public ObservableCollection<FormaTefItem> FormasTef { get; } = new();
    public ObservableCollection<TemaCorItem> CoresTema { get; } = new();
    public ObservableCollection<TemaCorItem> CoresPdv { get; } = new();

    public string AmbienteApi
    {
        get => _config.ApiAmbiente;
        set
        {
            if (_config.ApiAmbiente == value) return;
            _config.ApiAmbiente = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ApiUrlPersonalizada));
            OnPropertyChanged(nameof(ApiUrlEfetiva));
        }
    }

    public string ApiBaseUrl
    {
        get => _config.ApiBaseUrl;
        set { _config.ApiBaseUrl = value; OnPropertyChanged(); OnPropertyChanged(nameof(ApiUrlEfetiva)); }
    }

    public bool ApiUrlPersonalizada => _config.ApiAmbiente == ApiEnvironmentSettings.Personalizado;
    public string ApiUrlEfetiva => ApiEnvironmentSettings.ObterBaseUrlEfetiva(_config.ApiAmbiente, _config.ApiBaseUrl);

    /// <summary>O que a caixa do token mostra: a máscara enquanto não é editado.</summary>
    public string ApiToken { get => _apiTokenExibido; set => SetProperty(ref _apiTokenExibido, value ?? string.Empty); }

    public string CertPath { get => _config.CertPath; set { _config.CertPath = value; OnPropertyChanged(); } }
    public string NfceLogoDanfe { get => _config.NfceLogoDanfe; set { _config.NfceLogoDanfe = value; OnPropertyChanged(); } }
    public string IfoodRefreshToken { get => _config.IfoodRefreshToken; set { _config.IfoodRefreshToken = value; OnPropertyChanged(); } }
    public string IfoodVerificationUrlComplete => _config.IfoodVerificationUrlComplete;
    public string IfoodUserCode => _config.IfoodUserCode;

    public string LogoPdv
    {
        get => _config.PdvLogo;
        set
        {
            _config.PdvLogo = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LogoPdvArquivo));
            OnPropertyChanged(nameof(TemaPersonalizado));
        }
    }

    /// <summary>Caminho completo da logo da tela de venda, para a prévia (null sem logo).</summary>
    public string? LogoPdvArquivo
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LogoPdv)) return null;
            var caminho = Path.IsPathRooted(LogoPdv) ? LogoPdv : Path.Combine(ApplicationConstants.GetDataDirectory(), LogoPdv);
            return File.Exists(caminho) ? caminho : null;
        }
    }

    public bool TemaPersonalizado =>
        CoresTema.Concat(CoresPdv).Any(c => c.Personalizada) || !string.IsNullOrWhiteSpace(LogoPdv);

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>Sincronização ou chamada ao iFood em andamento: os botões dessas ações ficam desligados.</summary>
    public bool Ocupado
    {
        get => _ocupado;
        private set { if (SetProperty(ref _ocupado, value)) OnPropertyChanged(nameof(Livre)); }
    }

    public bool Livre => !_ocupado;

    public async Task CarregarAsync()
    {
        try
        {
            AppSettingsManager.CriarSeNaoExistir();
            Config = ConfigSistema.Ler(AppSettingsManager.Carregar());
            ApiToken = SensitiveTokenHelper.ParaExibicao(_config.ApiToken);

            FormasTef.Clear();
            foreach (var forma in FormasPagamentoTef.Union(_config.FormasTef, StringComparer.OrdinalIgnoreCase))
                FormasTef.Add(new FormaTefItem(forma, _config.FormasTef.Contains(forma, StringComparer.OrdinalIgnoreCase)));

            CoresTema.Clear();
            foreach (var (key, label, temDefault) in TemaCorItem.Opcoes)
                CoresTema.Add(NovaCor(new TemaCorItem(key, label, _config.ObterCor(key), temDefault)));
            CoresPdv.Clear();
            foreach (var (key, label, swatch) in TemaCorItem.OpcoesPdv)
                CoresPdv.Add(NovaCor(new TemaCorItem(key, label, _config.ObterCor(key), true, swatch)));

            foreach (var nome in new[] { nameof(AmbienteApi), nameof(ApiBaseUrl), nameof(ApiUrlPersonalizada), nameof(ApiUrlEfetiva),
                         nameof(CertPath), nameof(NfceLogoDanfe), nameof(IfoodRefreshToken), nameof(IfoodVerificationUrlComplete),
                         nameof(IfoodUserCode), nameof(LogoPdv), nameof(LogoPdvArquivo), nameof(TemaPersonalizado) })
                OnPropertyChanged(nome);

            AtualizarPortas();
            var impressoras = await Task.Run(RawPrinterHelper.ListarImpressoras);
            PreencherImpressoras(impressoras);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao carregar configurações", ex, nameof(ConfigSistemaViewModel));
            Mensagem?.Invoke("Configurações", "Não foi possível ler as configurações:\n" + ex.Message, true);
        }
    }

    private TemaCorItem NovaCor(TemaCorItem item)
    {
        item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TemaPersonalizado));
        return item;
    }

    /// <summary>Grava no appsettings.json; false deixa a tela aberta (a mensagem já foi mostrada).</summary>
    public bool Salvar()
    {
        try
        {
            if (ApiUrlPersonalizada && ApiEnvironmentSettings.NormalizarUrl(ApiBaseUrl) == null)
            {
                Mensagem?.Invoke("Configurações", "Informe a Base URL do ambiente personalizado.", true);
                return false;
            }

            _config.ApiToken = SensitiveTokenHelper.ParaSalvar(ApiToken, _config.ApiToken);
            _config.FormasTef = FormasTef.Where(f => f.Selecionada).Select(f => f.Nome).ToList();
            foreach (var cor in CoresTema.Concat(CoresPdv))
                _config.DefinirCor(cor.Key, cor.Valor);

            // Lê de novo o arquivo: o que outras partes gravaram (tokens do iFood, login) fica.
            var json = AppSettingsManager.Carregar();
            _config.Gravar(json);
            AppSettingsManager.Salvar(json);
            Logger.Info("Configurações salvas", nameof(ConfigSistemaViewModel));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao salvar configurações", ex, nameof(ConfigSistemaViewModel));
            Mensagem?.Invoke("Configurações", "Não foi possível salvar as configurações:\n" + ex.Message, true);
            return false;
        }
    }

    public void ApiToken_PrepararEdicao() => ApiToken = SensitiveTokenHelper.PrepararEdicao(ApiToken);

    public void ApiToken_FinalizarEdicao() => ApiToken = SensitiveTokenHelper.FinalizarEdicao(ApiToken, _config.ApiToken);

    public void AtualizarImpressoras()
    {
        try { PreencherImpressoras(RawPrinterHelper.ListarImpressoras()); }
        catch (Exception ex) { Mensagem?.Invoke("Impressoras", "Não foi possível listar as impressoras:\n" + ex.Message, true); }
    }

    /// <summary>As impressoras já escolhidas continuam na lista mesmo se o Windows não as listar agora.</summary>
    private void PreencherImpressoras(IEnumerable<string> impressoras)
    {
        var nomes = impressoras
            .Concat(new[] { _config.NomeImpressora, _config.NomeImpressoraNfe })
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);
        Impressoras.Clear();
        foreach (var nome in nomes)
            Impressoras.Add(nome);
        OnPropertyChanged(nameof(Config));
    }

    public void AtualizarPortas()
    {
        string[] portas;
        try { portas = SerialPort.GetPortNames(); }
        catch { portas = Array.Empty<string>(); }
        Portas.Clear();
        foreach (var porta in portas.Concat(new[] { _config.GavetaPorta })
                     .Where(p => !string.IsNullOrWhiteSpace(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(p => p))
            Portas.Add(porta);
        OnPropertyChanged(nameof(Config));
    }

    // ── iFood ────────────────────────────────────────────────────────────

    /// <summary>Pede o código de usuário (fluxo de dispositivo); a URL do portal fica em <see cref="IfoodVerificationUrlComplete"/>.</summary>
    public async Task SolicitarCodigoOAuthAsync()
    {
        await ExecutarIfoodAsync(async servico =>
        {
            var resposta = await servico.SolicitarUserCodeAsync();
            return $"Código de autorização: {resposta.UserCode}\n\n" +
                   "Confirme o código no portal do iFood, cole o código final em \"Código de autorização\" e clique em Gerar token.";
        });
    }

    /// <summary>Gera (ou renova) o token com os dados da tela; o serviço grava o token no appsettings.</summary>
    public async Task TestarConexaoIfoodAsync()
    {
        await ExecutarIfoodAsync(async servico =>
        {
            var token = await servico.SolicitarNovoTokenAsync();
            return $"Token do iFood obtido. Válido até {token.ExpiresAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}.";
        });
    }

    private async Task ExecutarIfoodAsync(Func<IfoodAuthService, Task<string>> acao)
    {
        if (Ocupado) return;
        Ocupado = true;
        Status = "Comunicando com o iFood...";
        try
        {
            // O serviço lê a configuração do arquivo: os campos da tela vão antes para lá.
            var json = AppSettingsManager.Carregar();
            _config.GravarIfood(json);
            AppSettingsManager.Salvar(json);

            var servico = new IfoodAuthService(ConstruirConfiguracao());
            var mensagem = await acao(servico);
            RecarregarIfood();
            Mensagem?.Invoke("iFood", mensagem, false);
        }
        catch (Exception ex)
        {
            Logger.Warning("iFood: " + ex.Message, nameof(ConfigSistemaViewModel));
            RecarregarIfood();
            Mensagem?.Invoke("iFood", ex.Message, true);
        }
        finally
        {
            Status = string.Empty;
            Ocupado = false;
        }
    }

    private void RecarregarIfood()
    {
        try { _config.LerIfood(AppSettingsManager.Carregar()); }
        catch (Exception ex) { Logger.Warning("iFood: releitura falhou: " + ex.Message, nameof(ConfigSistemaViewModel)); }
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(IfoodRefreshToken));
        OnPropertyChanged(nameof(IfoodVerificationUrlComplete));
        OnPropertyChanged(nameof(IfoodUserCode));
    }

    private static IConfiguration ConstruirConfiguracao()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(AppSettingsManager.GetDecryptedJsonContent()));
        return new ConfigurationBuilder().AddJsonStream(stream).Build();
    }

    // ── Tema ─────────────────────────────────────────────────────────────

    /// <summary>Copia a imagem para a pasta de dados (logo_pdv.ext) e guarda o nome relativo.</summary>
    public void DefinirLogoPdv(string caminho)
    {
        try
        {
            var destino = "logo_pdv" + Path.GetExtension(caminho).ToLowerInvariant();
            File.Copy(caminho, Path.Combine(ApplicationConstants.GetDataDirectory(), destino), overwrite: true);
            LogoPdv = destino;
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Logo", "Não foi possível usar esta imagem:\n" + ex.Message, true);
        }
    }

    public void SetarTemaPadrao()
    {
        foreach (var cor in CoresTema.Concat(CoresPdv))
            cor.Valor = string.Empty;
        LogoPdv = string.Empty;
    }

    // ── Segurança e cupom ────────────────────────────────────────────────

    public void AlterarSenhaTecnica(string nova)
    {
        try
        {
            var json = AppSettingsManager.Carregar();
            AppSettingsManager.DefinirValor(json, "SenhaTecnica", "Hash", SenhaTecnica.GerarHash(nova));
            AppSettingsManager.Salvar(json);
            Mensagem?.Invoke("Senha técnica", "Senha técnica alterada.", false);
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Senha técnica", "Não foi possível alterar a senha técnica:\n" + ex.Message, true);
        }
    }

    public void EditarModeloCupom()
    {
        if (_cupomNaoFiscalService == null)
        {
            Mensagem?.Invoke("Modelo do cupom", "O editor do modelo do cupom abre pelas configurações do painel ou da tela de venda.", true);
            return;
        }

        try { _cupomNaoFiscalService.AbrirDesignerModeloCupom(); }
        catch (Exception ex) { Mensagem?.Invoke("Modelo do cupom", "Não foi possível abrir o editor do cupom:\n" + ex.Message, true); }
    }

    // ── Sincronização ────────────────────────────────────────────────────

    /// <summary>Baixa de novo o emitente (dados da empresa, numeração, logo e configuração geral).</summary>
    public async Task SincronizarEmpresaDaRetaguardaAsync()
    {
        await ExecutarSincronizacaoAsync("Sincronizar empresa", async (api, db) =>
        {
            var (ok, mensagem, _) = await Sincronizacao.SincronizarEmitenteDaRetaguardaAsync(api, db, s => Status = s);
            return (ok, mensagem);
        });
    }

    /// <summary>Texto da confirmação: o que será apagado e o que ainda não foi enviado (e se perde).</summary>
    public string ObterTextoConfirmacaoSyncDoZero()
    {
        var texto = new StringBuilder()
            .AppendLine("A base local deste PDV será apagada (produtos, clientes, vendas, caixas, orçamentos, mesas e delivery)")
            .AppendLine("e baixada de novo da retaguarda: " + ApiUrlEfetiva + ".");
        try
        {
            var pendencias = NovoBanco().ObterResumoPendenciasSync();
            if (pendencias.TemPendencias)
            {
                texto.AppendLine().AppendLine("Ainda não enviado à retaguarda — será perdido:");
                void Linha(int qtd, string nome) { if (qtd > 0) texto.AppendLine($"• {qtd} {nome}"); }
                Linha(pendencias.CuponsNaoEnviados, "venda(s)");
                Linha(pendencias.ClientesNaoEnviados, "cliente(s)");
                Linha(pendencias.OrcamentosPendentes, "orçamento(s)");
                Linha(pendencias.ComandasAbertas, "comanda(s) aberta(s)");
                Linha(pendencias.PedidosDeliveryLocais, "pedido(s) de delivery");
                Linha(pendencias.FilaMesas + pendencias.FilaDelivery, "alteração(ões) de mesas/delivery na fila");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Pendências de sincronização não lidas: " + ex.Message, nameof(ConfigSistemaViewModel));
        }
        return texto.AppendLine().Append("Continuar?").ToString();
    }

    public async Task SincronizarDoZeroAsync()
    {
        await ExecutarSincronizacaoAsync("Sincronizar do zero",
            (api, db) => Sincronizacao.SincronizarDoZeroAsync(api, db, s => Status = s));
    }

    private async Task ExecutarSincronizacaoAsync(string titulo, Func<ApiClient, DatabaseHelper, Task<(bool ok, string mensagem)>> acao)
    {
        if (Ocupado) return;
        Ocupado = true;
        try
        {
            var (ok, mensagem) = await acao(new ApiClient(), NovoBanco());
            Mensagem?.Invoke(titulo, mensagem, !ok);
        }
        catch (Exception ex)
        {
            Logger.Error(titulo, ex, nameof(ConfigSistemaViewModel));
            Mensagem?.Invoke(titulo, ex.Message, true);
        }
        finally
        {
            Status = string.Empty;
            Ocupado = false;
        }
    }

    private static DatabaseHelper NovoBanco() => new(ApplicationConstants.GetCaminhoBanco());
}
