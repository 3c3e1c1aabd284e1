/*
 * View model for the operator login screen. The constructor fills the API URL and token from
 * configuration, or from the legacy .ini next to the executable. It also pre-fills the last
 * operator when "keep logged in" is on. Each field validates itself when it changes and exposes
 * its error for binding. LoginCommand validates everything, calls IAuthService, fills the static
 * Sessao, and then writes appsettings and the .ini. It then creates the local tables and raises
 * LoginSucceeded. Failed attempts are counted, and the third one raises MaxTentativasExcedida
 * instead of LoginFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Oem;
using Microsoft.Extensions.Configuration;

namespace PDV.Desktop.Wpf;

public class LoginViewModel : ValidatableObject
{
    private readonly IAuthService _auth;
    private readonly global::PDV.Core.Infrastructure.Data.DatabaseHelper _db;
    private readonly IConfiguration _config;
    /// <summary>
    /// Only ever incremented, so it counts failed attempts for the whole life of this instance.
    /// </summary>
    private int _tentativas;
    private const int MAX_TENTATIVAS = 3;

    private string _url = string.Empty;
    private string _token = string.Empty;
    /// <summary>
    /// Real token value, while Token holds the display form made by
    /// SensitiveTokenHelper.ParaExibicao. ParaSalvar combines the two into the value that is
    /// stored.
    /// </summary>
    private string _tokenArmazenado = string.Empty;
    private string _usuario = string.Empty;
    private string _senha = string.Empty;
    private bool _manterLogado = true;

    public LoginViewModel(IAuthService auth, global::PDV.Core.Infrastructure.Data.DatabaseHelper db, IConfiguration config)
    {
        _auth = auth;
        _db = db;
        _config = config;

        // The URL and token are set while MostrarUrl and MostrarToken are still false, so their
        // setter validation records no error at startup.
        CarregarConfiguracoes();
        CarregarManterLogado();

        // The command parameter is ignored.
        LoginCommand = new RelayCommand(_ => Login());

        // Atalhos de teste quando há depurador anexado
        if (System.Diagnostics.Debugger.IsAttached)
        {
            Usuario = OemBranding.EmailDebug;
            Senha = OemBranding.SenhaDebug;
        }
    }

    public event Action? LoginSucceeded;
    public event Action<string>? LoginFailed;
    public event Action? MaxTentativasExcedida;
    public event Action<string>? FocusRequested;

    /// <summary>
    /// True when the value could not be taken from appsettings, so the field is shown. This makes
    /// the field required in validation and makes Login save it on success.
    /// </summary>
    public bool MostrarUrl { get; private set; }
    public bool MostrarToken { get; private set; }

    public string Url
    {
        get => _url;
        set
        {
            // Validation and error notifications run only when SetProperty reports a change.
            if (SetProperty(ref _url, value))
            {
                ValidateUrl();
                RaiseErrorProps();
            }
        }
    }

    public string Token
    {
        get => _token;
        set
        {
            if (SetProperty(ref _token, value))
            {
                ValidateToken();
                RaiseErrorProps();
            }
        }
    }

    public string Usuario
    {
        get => _usuario;
        set
        {
            if (SetProperty(ref _usuario, value))
            {
                ValidateUsuario();
                RaiseErrorProps();
            }
        }
    }

    public string Senha
    {
        get => _senha;
        set
        {
            if (SetProperty(ref _senha, value))
            {
                ValidateSenha();
                RaiseErrorProps();
            }
        }
    }

    public bool ManterLogado
    {
        get => _manterLogado;
        set => SetProperty(ref _manterLogado, value);
    }

    /// <summary>
    /// Each field's first error comes from the base class. RaiseErrorProps notifies all eight
    /// properties because one change can affect them.
    /// </summary>
    public string? UrlError => GetFirstError(nameof(Url));
    public string? TokenError => GetFirstError(nameof(Token));
    public string? UsuarioError => GetFirstError(nameof(Usuario));
    public string? SenhaError => GetFirstError(nameof(Senha));
    public bool HasUrlError => !string.IsNullOrEmpty(UrlError);
    public bool HasTokenError => !string.IsNullOrEmpty(TokenError);
    public bool HasUsuarioError => !string.IsNullOrEmpty(UsuarioError);
    public bool HasSenhaError => !string.IsNullOrEmpty(SenhaError);

    public ICommand LoginCommand { get; }

    /// <summary>
    /// Needed before login because fields never edited, such as an empty password, have no recorded
    /// error until checked here.
    /// </summary>
    public override void Validate()
    {
        ValidateUrl();
        ValidateToken();
        ValidateUsuario();
        ValidateSenha();
        RaiseErrorProps();
    }

    private void CarregarConfiguracoes()
    {
        // Falls back to the fixed "10" when the key is missing.
        Sessao.CodigoOperador = _config["API:CodigoOperador"]?.Trim() ?? "10";

        var baseUrl = ApiEnvironmentSettings.ResolverBaseUrlApi(_config);
        // Picks the token that goes with the resolved base URL, starting from the configured
        // API:Token.
        var token = ApiEnvironmentSettings.ResolverTokenSyncPorUrl(baseUrl, _config["API:Token"]);

        // With a configured URL both fields are hidden when a token is found as well; otherwise
        // only the token field is shown, empty.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            Sessao.BaseURL = baseUrl.Trim();
            Url = baseUrl.Trim();
            MostrarUrl = false;
            if (!string.IsNullOrWhiteSpace(token))
            {
                _tokenArmazenado = token.Trim();
                Token = SensitiveTokenHelper.ParaExibicao(_tokenArmazenado);
                MostrarToken = false;
                return;
            }

            _tokenArmazenado = string.Empty;
            Token = string.Empty;
            MostrarToken = true;
            return;
        }

        // Fallback legado: arquivo [INTEGRAÇÃO] no .ini
        var configPath = Path.ChangeExtension(Environment.ProcessPath, ".ini");
        if (File.Exists(configPath))
        {
            var lines = File.ReadAllText(configPath)
                .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (var line in lines)
            {
                if (line.Contains("[INTEGRAÇÃO") || line.Contains("[INTEGRACAO"))
                {
                    // Reads the lines after the section header until the next line starting with
                    // "[". The "Tokem=" and "URL=" keys match what SalvarConfiguracoes writes.
                    for (var i = Array.IndexOf(lines, line) + 1;
                         i < lines.Length && !lines[i].StartsWith("[");
                         i++)
                    {
                        if (lines[i].Contains("Tokem="))
                        {
                            _tokenArmazenado = lines[i].Split('=')[1].Trim();
                            Token = SensitiveTokenHelper.ParaExibicao(_tokenArmazenado);
                        }
                        else if (lines[i].Contains("URL="))
                        {
                            Url = lines[i].Split('=')[1];
                        }
                    }
                    break;
                }
            }
        }

        // After the legacy path both fields are shown, whether or not the .ini had values, so they
        // stay editable and are saved on login.
        MostrarUrl = true;
        MostrarToken = true;
    }

    private void CarregarManterLogado()
    {
        try
        {
            // Defaults to true when the key is missing; a failed read also keeps the default.
            ManterLogado = _config.GetValue("Login:ManterLogado", true);
            // Pré-preenche o último operador quando "manter logado" está ativo
            // (só a senha precisa ser digitada).
            if (ManterLogado)
            {
                var ultimo = _config["Login:UltimoUsuario"];
                if (!string.IsNullOrWhiteSpace(ultimo))
                    Usuario = ultimo.Trim();
            }
        }
        catch { /* mantém o padrão */ }
    }

    private void SalvarManterLogado()
    {
        try
        {
            // Errors are logged and not rethrown, so a failed save does not stop the login.
            var json = AppSettingsManager.Carregar();
            AppSettingsManager.DefinirValor(json, "Login", "ManterLogado", ManterLogado);
            // O e-mail só é lembrado se o "manter logado" estiver ativo;
            // desmarcar apaga o lembrete.
            AppSettingsManager.DefinirValor(json, "Login", "UltimoUsuario",
                ManterLogado ? Usuario.Trim() : string.Empty);
            AppSettingsManager.Salvar(json);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao salvar 'manter logado'", ex, "LoginViewModel.SalvarManterLogado");
        }
    }

    private void ValidateUrl()
    {
        // The URL is required only while its field is shown; ValidateToken follows the same rule.
        if (MostrarUrl && string.IsNullOrWhiteSpace(Url))
            SetError(nameof(Url), "Informe a URL da API!");
        else
            SetError(nameof(Url), null);
    }

    private void ValidateToken()
    {
        if (MostrarToken && string.IsNullOrWhiteSpace(Token))
            SetError(nameof(Token), "Informe o token de acesso!");
        else
            SetError(nameof(Token), null);
    }

    private void ValidateUsuario()
    {
        if (string.IsNullOrWhiteSpace(Usuario))
            SetError(nameof(Usuario), "Informe o operador!");
        else
            SetError(nameof(Usuario), null);
    }

    private void ValidateSenha()
    {
        if (string.IsNullOrWhiteSpace(Senha))
            SetError(nameof(Senha), "Informe a senha!");
        else
            SetError(nameof(Senha), null);
    }

    private void RaiseErrorProps()
    {
        OnPropertyChanged(nameof(UrlError));
        OnPropertyChanged(nameof(TokenError));
        OnPropertyChanged(nameof(UsuarioError));
        OnPropertyChanged(nameof(SenhaError));
        OnPropertyChanged(nameof(HasUrlError));
        OnPropertyChanged(nameof(HasTokenError));
        OnPropertyChanged(nameof(HasUsuarioError));
        OnPropertyChanged(nameof(HasSenhaError));
    }

    /// <summary>
    /// Returns fields in screen order, so focus goes to the topmost invalid one; Login falls back
    /// to Usuario.
    /// </summary>
    private string? FirstErrorProperty()
    {
        if (HasUrlError) return nameof(Url);
        if (HasTokenError) return nameof(Token);
        if (HasUsuarioError) return nameof(Usuario);
        if (HasSenhaError) return nameof(Senha);
        return null;
    }

    private void Login()
    {
        Validate();
        if (HasErrors)
        {
            FocusRequested?.Invoke(FirstErrorProperty() ?? nameof(Usuario));
            return;
        }

        // Sessao.BaseURL is empty only when the configuration had no URL, so the typed one is
        // used.
        if (string.IsNullOrEmpty(Sessao.BaseURL) && !string.IsNullOrEmpty(Url))
            Sessao.BaseURL = Url.Trim();

        var usuario = _auth.Login(Usuario, Senha);
        if (usuario != null)
        {
            Sessao.WebEmpId = usuario.EmpresaId;
            Sessao.UsuarioID = usuario.Id;
            Sessao.UsuarioNome = usuario.Name;
            Sessao.Token = SensitiveTokenHelper.ParaSalvar(Token, _tokenArmazenado);

            // On first access the typed URL or token is saved to appsettings, and the session is
            // flagged.
            if (MostrarUrl || MostrarToken)
            {
                SalvarConfiguracoesDinamicas();
                Sessao.FoiPrimeiroAcesso = true;
            }

            // Runs after Sessao is filled because the .ini lines are built from it.
            SalvarConfiguracoes();
            SalvarManterLogado();

            try
            {
                // A failure here is only logged; LoginSucceeded is still raised.
                _db.CriarTabelas();
            }
            catch (Exception ex)
            {
                Logger.Error("Erro SQLite ao conectar banco local", ex, "LoginViewModel.Login");
            }

            LoginSucceeded?.Invoke();
        }
        else
        {
            // Attempts one and two raise LoginFailed; attempt three, and any after it, raise
            // MaxTentativasExcedida.
            _tentativas++;
            if (_tentativas >= MAX_TENTATIVAS)
            {
                MaxTentativasExcedida?.Invoke();
            }
            else
            {
                LoginFailed?.Invoke("Usuário ou senha incorretos!");
            }
        }
    }

    private void SalvarConfiguracoesDinamicas()
    {
        try
        {
            var json = AppSettingsManager.Carregar();
            var tokenParaSalvar = SensitiveTokenHelper.ParaSalvar(Token, _tokenArmazenado);

            // A shown URL takes priority: the environment is inferred from it and the API section
            // gets both the URL and the token.
            if (MostrarUrl && !string.IsNullOrWhiteSpace(Url))
            {
                var ambienteId = ApiEnvironmentSettings.InferirAmbienteId(Url.Trim());
                ApiEnvironmentSettings.SincronizarSecaoApi(json, ambienteId, Url.Trim(), tokenParaSalvar);
                Logger.Info($"API salva: Ambiente={ambienteId}, BaseUrl={Url.Trim()}",
                    "LoginViewModel.SalvarConfiguracoesDinamicas");
            }
            else if (MostrarToken && !string.IsNullOrWhiteSpace(Token))
            {
                // Token only: the environment is inferred from the BaseUrl already in the file,
                // and null is passed for the URL. The stored token and the display form are then
                // refreshed.
                var ambienteId = ApiEnvironmentSettings.InferirAmbienteId(json["API"]?["BaseUrl"]?.ToString());
                ApiEnvironmentSettings.SincronizarSecaoApi(json, ambienteId, null, tokenParaSalvar);
                _tokenArmazenado = tokenParaSalvar;
                Token = SensitiveTokenHelper.ParaExibicao(tokenParaSalvar);
                Logger.Info("Token salvo no appsettings.json com sucesso",
                    "LoginViewModel.SalvarConfiguracoesDinamicas");
            }

            // Writes the file even when neither branch changed it.
            AppSettingsManager.Salvar(json);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao salvar configurações no appsettings.json", ex,
                "LoginViewModel.SalvarConfiguracoesDinamicas");
        }
    }

    private void SalvarConfiguracoes()
    {
        try
        {
            // Rewrites the whole .ini with the section and key names the legacy reader looks for;
            // failures are ignored.
            var configPath = Path.ChangeExtension(Environment.ProcessPath, ".ini");

            var linhas = new List<string>
            {
                "[INTEGRAÇÃO]",
                $"Tokem={Sessao.Token}",
                $"URL={Url}",
                $"IdUser={Sessao.UsuarioID}",
                $"EmpID={Sessao.WebEmpId}",
                "",
                "[USER]",
                $"IdUser={Sessao.UsuarioID}",
                $"EmpID={Sessao.WebEmpId}",
                $"NOME={Sessao.UsuarioNome}",
            };

            File.WriteAllLines(configPath, linhas);
        }
        catch { }
    }
}
