using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using System;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Serviço de autenticação do PDV.
    ///
    /// Fluxo de login:
    ///   1. Se a senha digitada é a senha master → login de gerente (LoginMaster)
    ///   2. Tenta login ONLINE (API)
    ///   3. Se o servidor não responder → tenta login OFFLINE (cache SQLite local)
    ///
    /// Após login online bem-sucedido, credenciais são salvas localmente
    /// para permitir acesso futuro sem internet.
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly IConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// True only when the server actually answered with a rejection. In that case the offline
        /// cache is not consulted, so credentials refused online are not accepted locally.
        /// </summary>
        private bool _loginOnlineRejeitado;

        public AuthService(
            IConfiguration configuration,
            HttpClient httpClient,
            DatabaseHelper? dbHelper = null)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // The field may be null. Every use goes through ?. or an explicit null check.
            _dbHelper = dbHelper!; // null em contextos sem DB disponível

            var baseUrl = PDV.Core.Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
            // BaseAddress is set only when the injected client has none, so a preconfigured client
            // keeps its own.
            if (!string.IsNullOrEmpty(baseUrl) && _httpClient.BaseAddress == null)
            {
                _httpClient.BaseAddress = new Uri(baseUrl);
            }
        }

        /// <summary>
        /// Autentica o usuário tentando online primeiro, depois offline.
        /// </summary>
        public Usuario? Login(string email, string senha)
        {
            // Checked before any network call. The master password is never posted to the API or
            // saved by SalvarUsuarioAuth.
            if (EhSenhaMaster(senha))
            {
                return LoginMaster(email);
            }

            // Tenta login online
            var usuario = TentarLoginOnline(email, senha);

            // Online success caches the credentials for future offline logins. A failure to save
            // is only logged and does not block the login.
            if (usuario != null)
            {
                // ✅ ONLINE: salvar credenciais para uso offline futuro
                try { _dbHelper?.SalvarUsuarioAuth(usuario, senha); }
                catch (Exception ex)
                {
                    Logger.Warning($"Não foi possível salvar credenciais offline: {ex.Message}", "AuthService.Login");
                }
                return usuario;
            }

            // The offline fallback runs only when the server was unreachable or failed some other
            // way, not when it refused the credentials.
            if (_loginOnlineRejeitado)
                return null;

            // 🔴 OFFLINE: tentar autenticar com cache local
            Logger.Warning("Login online falhou — tentando autenticação offline", "AuthService.Login");
            return TentarLoginOffline(email, senha);
        }

        /// <summary>
        /// Senha master: prefixo fixo seguido do minuto atual (aceita também o minuto anterior).
        /// </summary>
        private static bool EhSenhaMaster(string senha)
        {
            if (string.IsNullOrEmpty(senha))
                return false;

            // The current and previous minutes are both accepted, so a password typed across a
            // minute change still works. Example: at 10:00:05 both "00" and "59" match.
            var agora = DateTime.Now;
            return senha == "SENHA_MASTER_PLACEHOLDER" + agora.ToString("mm")
                || senha == "SENHA_MASTER_PLACEHOLDER" + agora.AddMinutes(-1).ToString("mm");
        }

        /// <summary>
        /// LOGIN POR SENHA MASTER (gerente).
        ///
        /// Quando a senha master é digitada, mesmo em outros usuários, o login cai no usuário
        /// salvo neste computador. A operação é registrada na auditoria com o ID desse usuário.
        ///
        /// IMPORTANTE: NÃO chama a API online. O login online grava as credenciais salvas no
        /// SQLite local (SalvarUsuarioAuth); por isso, caso quem digite a senha master seja o
        /// próprio gerente, ele acabaria substituindo o usuário salvo localmente pelo gerente
        /// — e o operador passaria a logar como gerente no próximo login offline.
        ///
        /// Este método apenas localiza o usuário já conhecido neste computador e não grava nada.
        /// </summary>
        private Usuario? LoginMaster(string email)
        {
            try
            {
                // Only reads local data. Nothing is written, and the API is not called.
                var usuario = _dbHelper?.BuscarUsuarioLocalParaMaster(email);

                if (usuario == null)
                {
                    Logger.Warning(
                        "Senha master: nenhum usuário salvo neste computador. Faça login normal ao menos uma vez.",
                        "AuthService.LoginMaster");
                    return null;
                }

                // Logged at Error level and also audited under the found user's ID and name rather
                // than the session's.
                Logger.Error(
                    $"[AUDITORIA] Login com SENHA MASTER (digitado: {email}) como {usuario.Name} ({usuario.Email}, ID: {usuario.Id}) | computador={Environment.MachineName} | usuário Windows={Environment.UserName}",
                    "AuthService.LoginMaster");

                AuditoriaService.Registrar(
                    tipo: "login_master",
                    descricao: $"Login com senha master como {usuario.Name}",
                    dados: new { emailDigitado = email, windowsUser = Environment.UserName },
                    usuarioId: usuario.Id,
                    usuarioNome: usuario.Name);

                return usuario;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro no login com senha master", ex, "AuthService.LoginMaster");
                return null;
            }
        }

        /// <summary>
        /// Tenta autenticar via API online.
        /// </summary>
        private Usuario? TentarLoginOnline(string email, string senha)
        {
            // Reset on every attempt, so a rejection from an earlier login does not block the
            // offline fallback now.
            _loginOnlineRejeitado = false;
            try
            {
                string apiUrl = $"{PDV.Core.Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration)}/api/pdv/login";

                var loginData = new { email = email, senha = senha };
                var json = JsonConvert.SerializeObject(loginData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Timeout explícito de 8s — se o servidor não responder nesse tempo,
                // considera sem internet e cai no login offline sem travar a tela.
                using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(8));
                // Blocks the calling thread. The 8 s token cancels the request as an
                // OperationCanceledException, which leads to the offline path.
                var response = _httpClient.PostAsync(apiUrl, content, cts.Token).GetAwaiter().GetResult();
                string responseContent = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Error($"Login online HTTP {(int)response.StatusCode}: {responseContent}", "AuthService.TentarLoginOnline");
                    // Only 401 and 403 count as a rejection. Other statuses, such as 500, still
                    // allow the offline attempt.
                    _loginOnlineRejeitado = (int)response.StatusCode is 401 or 403;
                    return null;
                }

                // A 2xx body containing "Erro" or "error" anywhere is treated as a rejection, with
                // no offline fallback. The match is case-sensitive.
                if (responseContent.Contains("Erro") || responseContent.Contains("error"))
                {
                    Logger.Error($"Erro na resposta: {responseContent}", "AuthService.TentarLoginOnline");
                    _loginOnlineRejeitado = true;
                    return null;
                }

                var apiResponse = JsonConvert.DeserializeObject<UsuarioApiResponse>(responseContent);
                // A null result leaves the flag false, so offline login is still tried.
                if (apiResponse == null) return null;

                // UsuarioId falls back to Id when there is no Empresa. Unparseable dates become
                // the current time.
                var usuario = new Usuario
                {
                    Id = apiResponse.Id,
                    UsuarioId = apiResponse.Empresa?.UsuarioId ?? apiResponse.Id,
                    Name = apiResponse.Name,
                    Email = apiResponse.Email,
                    Admin = apiResponse.Admin,
                    NotificacaoCardapio = apiResponse.NotificacaoCardapio,
                    NotificacaoMarketplace = apiResponse.NotificacaoMarketplace,
                    NotificacaoEcommerce = apiResponse.NotificacaoEcommerce,
                    EscolherLocalidadeVenda = apiResponse.EscolherLocalidadeVenda,
                    Status = apiResponse.Status,
                    EmpresaId = apiResponse.EmpresaId,
                    EmpresaNome = apiResponse.EmpresaNome,
                    AppName = apiResponse.AppName,
                    AppDescription = apiResponse.AppDescription,
                    Imagem = apiResponse.Imagem,
                    TemaPadrao = apiResponse.TemaPadrao,
                    FinalizacaoPdv = apiResponse.FinalizacaoPdv,
                    CreatedAt = DateTime.TryParse(apiResponse.CreatedAt, out var cDt) ? cDt : DateTime.Now,
                    UpdatedAt = DateTime.TryParse(apiResponse.UpdatedAt, out var uDt) ? uDt : DateTime.Now
                };

                Logger.Info($"Login online OK: {usuario.Name} (ID: {usuario.Id})", "AuthService.TentarLoginOnline");
                return usuario;
            }
            catch (System.OperationCanceledException)
            {
                Logger.Warning("Login online: timeout — sem internet ou servidor indisponível", "AuthService.TentarLoginOnline");
                return null;
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Warning($"Login online: sem conexão — {ex.Message}", "AuthService.TentarLoginOnline");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção no login online", ex, "AuthService.TentarLoginOnline");
                return null;
            }
        }

        /// <summary>
        /// Tenta autenticar com as credenciais salvas localmente (offline).
        /// </summary>
        private Usuario? TentarLoginOffline(string email, string senha)
        {
            // Without an injected database there is no offline login.
            if (_dbHelper == null)
            {
                Logger.Warning("Login offline indisponível: DatabaseHelper não injetado",
                    "AuthService.TentarLoginOffline");
                return null;
            }

            try
            {
                // Separates "never logged in on this machine" from a wrong password in the log.
                // Both cases return null.
                if (!_dbHelper.ExisteUsuarioLocal(email))
                {
                    Logger.Warning(
                        $"Offline: nenhuma credencial local para {email}. Faça login online ao menos uma vez.",
                        "AuthService.TentarLoginOffline");
                    return null;
                }

                var usuario = _dbHelper.AutenticarOffline(email, senha);
                if (usuario != null)
                    Logger.Info($"Login OFFLINE autorizado: {usuario.Name}", "AuthService.TentarLoginOffline");
                else
                    Logger.Warning($"Offline: senha incorreta para {email}", "AuthService.TentarLoginOffline");

                return usuario;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro na autenticação offline", ex, "AuthService.TentarLoginOffline");
                return null;
            }
        }
    }
}
