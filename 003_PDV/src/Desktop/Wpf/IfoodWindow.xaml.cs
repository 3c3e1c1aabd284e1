/*
 * Shows the iFood integration settings stored in appsettings.json and checks the live connection
 * through the iFood services. When the window loads, CarregarDados fills the labels from the
 * stored JSON, masking secrets and picking a status from the enable flag, the access token and its
 * expiry. AtualizarEstadoIntegracaoAsync then asks IfoodAuthService for a token and
 * IfoodOperationalService for the store status and pending orders, and overwrites those labels.
 * Both methods set _pollingTimer.IsEnabled, so whichever ran last decides whether the 30-second
 * tick repeats the live check. The test-order button imports a sample order and opens the delivery
 * window, and the settings button reopens the configuration dialog and reloads the labels
 * afterwards.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using PDV.Core.Application.Services;
using PDV.Core.Shared.Constants;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

namespace PDV.Desktop.Wpf;

public partial class IfoodWindow : Window
{
    /// <summary>
    /// Every read in this window and the configuration built for the services use this same file in
    /// the data directory.
    /// </summary>
    private readonly string _caminhoArquivo;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the tick handler can update controls directly.
    /// It is created stopped and only runs once the status logic sets IsEnabled.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pollingTimer;

    public IfoodWindow()
    {
        InitializeComponent();
        _caminhoArquivo = Path.Combine(ApplicationConstants.GetDataDirectory(), "appsettings.json");
        _pollingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Periodic checks pass no argument, so mostrarMensagem stays false and a background tick
        // never pops up a dialog. Errors are caught inside the method.
        _pollingTimer.Tick += async (_, __) => await AtualizarEstadoIntegracaoAsync();
        // Stops the timer when the window closes, so no further ticks run the check against a
        // closed window.
        Closed += (_, __) => _pollingTimer.Stop();

        // Runs on Loaded so the named controls exist. The order matters: the stored values are
        // shown first, and the live check then overwrites them when it succeeds.
        Loaded += async (_, __) =>
        {
            CarregarDados();
            await AtualizarEstadoIntegracaoAsync();
        };
    }

    private void CarregarDados()
    {
        try
        {
            if (!File.Exists(_caminhoArquivo))
            {
                // Creates the settings file first so Carregar always has a file to read.
                AppSettingsManager.CriarSeNaoExistir(_caminhoArquivo);
            }

            var json = AppSettingsManager.Carregar(_caminhoArquivo);
            var ifood = json["Ifood"] as JObject ?? new JObject();

            // Missing keys fall back to these defaults, so a file without an Ifood section counts
            // as enabled and uses the default base URL.
            var habilitado = AppSettingsManager.ObterValor<bool>(json, "Ifood", "Habilitado", true);
            var baseUrl = IfoodSettings.NormalizarBaseUrl(AppSettingsManager.ObterValor<string>(json, "Ifood", "BaseUrl", "https://merchant-api.ifood.com.br"));
            var clientId = AppSettingsManager.ObterValor<string>(json, "Ifood", "ClientId", string.Empty);
            var clientSecret = AppSettingsManager.ObterValor<string>(json, "Ifood", "ClientSecret", string.Empty);
            var merchantUuid = IfoodSettings.NormalizarMerchantUuid(AppSettingsManager.ObterValor<string>(json, "Ifood", "MerchantUuid", string.Empty));
            var userCode = AppSettingsManager.ObterValor<string>(json, "Ifood", "UserCode", string.Empty);
            var authorizationCode = AppSettingsManager.ObterValor<string>(json, "Ifood", "AuthorizationCode", string.Empty);
            var accessToken = AppSettingsManager.ObterValor<string>(json, "Ifood", "AccessToken", string.Empty);
            var refreshToken = AppSettingsManager.ObterValor<string>(json, "Ifood", "RefreshToken", string.Empty);
            var webhookUrl = AppSettingsManager.ObterValor<string>(json, "Ifood", "WebhookUrl", string.Empty);
            var webhookSecret = AppSettingsManager.ObterValor<string>(json, "Ifood", "WebhookSecret", string.Empty);
            var accessTokenExpiresAtText = AppSettingsManager.ObterValor<string>(json, "Ifood", "AccessTokenExpiresAtUtc", string.Empty);

            // Authorization is judged only by whether an access token is present, not by whether
            // the token is still valid.
            var temAutorizacao = !string.IsNullOrWhiteSpace(accessToken);

            // MinValue marks an expiry that is missing or unparseable. Both the status branches
            // and the expiry label test for it.
            var expiresAt = DateTimeOffset.MinValue;
            if (!string.IsNullOrWhiteSpace(accessTokenExpiresAtText) &&
                DateTimeOffset.TryParse(accessTokenExpiresAtText, out var parsedExpiresAt))
            {
                expiresAt = parsedExpiresAt;
            }

            TxtBaseUrl.Text = string.IsNullOrWhiteSpace(baseUrl) ? "https://merchant-api.ifood.com.br" : baseUrl;
            TxtMerchantUuid.Text = string.IsNullOrWhiteSpace(merchantUuid) ? "Não informado" : merchantUuid;
            // Shows only the start and end of the client id. For example, a 16-character id
            // becomes its first 6 characters, 6 asterisks and its last 4 characters.
            TxtClientId.Text = string.IsNullOrWhiteSpace(clientId) ? "Não informado" : Mascarar(clientId, 6, 4);
            TxtClientSecret.Text = string.IsNullOrWhiteSpace(clientSecret) ? "Não informado" : "********";
            TxtUserCode.Text = string.IsNullOrWhiteSpace(userCode) ? "Não gerado" : userCode;
            TxtAuthorizationCode.Text = string.IsNullOrWhiteSpace(authorizationCode) ? "Não informado" : authorizationCode;
            TxtAccessToken.Text = string.IsNullOrWhiteSpace(accessToken) ? "Não informado" : ResumirToken(accessToken);
            TxtRefreshToken.Text = string.IsNullOrWhiteSpace(refreshToken) ? "Não informado" : ResumirToken(refreshToken);
            TxtWebhookUrl.Text = string.IsNullOrWhiteSpace(webhookUrl) ? "Não informado" : webhookUrl;
            TxtWebhookSecret.Text = string.IsNullOrWhiteSpace(webhookSecret) ? "Não informado" : "********";
            TxtUltimaChecagem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            TxtProximaSincronizacao.Text = "30 segundos";
            TxtWebhook.Text = string.IsNullOrWhiteSpace(webhookUrl) ? "Não obrigatório" : "Opcional";
            BtnValidarToken.IsEnabled = !string.IsNullOrWhiteSpace(accessToken);

            // The branch order decides the status. Disabled wins over everything, then a missing
            // token. An expiry more than 5 minutes ahead counts as active. Any other parsed
            // expiry, such as 3 minutes ahead or already past, counts as expiring, and both of
            // these turn polling on. A token with no parseable expiry is shown as partial and
            // keeps the timer off.
            if (!habilitado)
            {
                TxtStatusIntegracao.Text = "Desabilitada";
                TxtStatusIntegracao.Foreground = Brushes.Orange;
                TxtTokenStatus.Text = "Integração pausada";
                _pollingTimer.IsEnabled = false;
            }
            else if (!temAutorizacao)
            {
                TxtStatusIntegracao.Text = "Não autorizada";
                TxtStatusIntegracao.Foreground = Brushes.OrangeRed;
                TxtTokenStatus.Text = "Token ausente";
                _pollingTimer.IsEnabled = false;
            }
            else if (expiresAt > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                TxtStatusIntegracao.Text = "Autorizada";
                TxtStatusIntegracao.Foreground = Brushes.ForestGreen;
                TxtTokenStatus.Text = "Token ativo";
                _pollingTimer.IsEnabled = true;
            }
            else if (expiresAt != DateTimeOffset.MinValue)
            {
                TxtStatusIntegracao.Text = "Token expirando";
                TxtStatusIntegracao.Foreground = Brushes.DarkOrange;
                TxtTokenStatus.Text = "Renovação recomendada";
                _pollingTimer.IsEnabled = true;
            }
            else
            {
                TxtStatusIntegracao.Text = "Configuração parcial";
                TxtStatusIntegracao.Foreground = Brushes.DarkOrange;
                TxtTokenStatus.Text = "Sem expiração";
                _pollingTimer.IsEnabled = false;
            }

            if (expiresAt != DateTimeOffset.MinValue)
            {
                TxtExpiraEm.Text = expiresAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }
            else
            {
                TxtExpiraEm.Text = "Não informado";
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                TxtAccessToken.Text = "Não informado";
            }
        }
        catch (Exception ex)
        {
            // Errors only raise a warning, and any labels set before the exception keep their new
            // text.
            MessageBox.Show(this, "Não foi possível carregar a configuração do iFood:\n" + ex.Message, "iFood", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds an IConfiguration for the services from the text returned by GetDecryptedJsonContent,
    /// passed in as an in-memory UTF-8 stream. Build reads the stream, so the using declaration can
    /// dispose it when the method returns.
    /// </summary>
    private static IConfiguration BuildConfigurationFromAppSettings(string caminhoArquivo)
    {
        if (!File.Exists(caminhoArquivo))
        {
            AppSettingsManager.CriarSeNaoExistir(caminhoArquivo);
        }

        var conteudo = AppSettingsManager.GetDecryptedJsonContent(caminhoArquivo);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(conteudo));
        return new ConfigurationBuilder()
            .AddJsonStream(stream)
            .Build();
    }

    /// <summary>
    /// mostrarMensagem is true only when the connection-test button calls this. Calls from Loaded
    /// and the timer only update the labels.
    /// </summary>
    private async Task AtualizarEstadoIntegracaoAsync(bool mostrarMensagem = false)
    {
        try
        {
            var appSettings = AppSettingsManager.Carregar(_caminhoArquivo);
            var authorizationCode = appSettings["Ifood"]?["AuthorizationCode"]?.Value<string>() ?? string.Empty;
            var userCode = appSettings["Ifood"]?["UserCode"]?.Value<string>() ?? string.Empty;
            // A user code with no authorization code means the authorization flow is unfinished.
            // The method returns without touching the labels or the timer.
            if (string.IsNullOrWhiteSpace(authorizationCode) && !string.IsNullOrWhiteSpace(userCode))
            {
                if (mostrarMensagem)
                {
                    MessageBox.Show(this, "Ainda falta o AuthorizationCode final do iFood.\n\nFinalize a autorização no portal do iFood e cole o código final no campo AuthorizationCode antes de validar o token.", "iFood", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // The configuration is rebuilt on every call, so changes saved to the file are picked
            // up on the next tick.
            var config = BuildConfigurationFromAppSettings(_caminhoArquivo);
            var authService = new IfoodAuthService(config);
            var token = await authService.ObterTokenAsync();

            if (!string.IsNullOrWhiteSpace(token.AccessToken))
            {
                var operacional = new IfoodOperationalService(config);
                var statusLoja = await operacional.ConsultarStatusLojaAsync();
                var pedidosPendentes = await operacional.ConsultarPedidosAsync(10);

                // On success, the status and token labels come from the store status instead of
                // the stored settings.
                TxtStatusIntegracao.Text = statusLoja.Status;
                TxtStatusIntegracao.Foreground = statusLoja.EstaAberta ? Brushes.ForestGreen : Brushes.OrangeRed;
                TxtTokenStatus.Text = string.Equals(statusLoja.Status, "Token válido", StringComparison.OrdinalIgnoreCase)
                    ? "Token válido"
                    : statusLoja.EstaAberta ? "Loja aberta" : "Loja fechada";
                TxtAccessToken.Text = ResumirToken(token.AccessToken);
                BtnValidarToken.IsEnabled = !string.IsNullOrWhiteSpace(token.AccessToken);
                TxtRefreshToken.Text = string.IsNullOrWhiteSpace(token.RefreshToken) ? "Não informado" : ResumirToken(token.RefreshToken);
                TxtExpiraEm.Text = token.ExpiresAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                TxtUltimaChecagem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                TxtProximaSincronizacao.Text = "30 segundos";
                // After a successful check, a configured webhook URL is shown as "Ativo", while
                // CarregarDados only shows it as "Opcional".
                TxtWebhook.Text = string.IsNullOrWhiteSpace(
                    AppSettingsManager.ObterValor<string>(appSettings, "Ifood", "WebhookUrl", string.Empty)
                )
                    ? "Não obrigatório"
                    : "Ativo";
                // Appends the pending-order count. For example, with 3 orders the label shows the
                // store status followed by " · 3 pedido(s)".
                if (pedidosPendentes.TotalPedidos > 0)
                {
                    TxtStatusIntegracao.Text = $"{statusLoja.Status} · {pedidosPendentes.TotalPedidos} pedido(s)";
                }

                if (mostrarMensagem)
                {
                    MessageBox.Show(this, $"Conexão validada com sucesso no iFood.\n\nStatus da loja: {statusLoja.Status}\nPedidos pendentes: {pedidosPendentes.TotalPedidos}\n{pedidosPendentes.Mensagem}", "iFood", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // A successful check turns polling on, even when CarregarDados had left the timer
                // off.
                _pollingTimer.IsEnabled = true;
            }
            else
            {
                if (mostrarMensagem)
                {
                    MessageBox.Show(this, "A autenticação foi iniciada, mas não retornou token válido.", "iFood", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                TxtStatusIntegracao.Text = "Token ausente";
                TxtStatusIntegracao.Foreground = Brushes.OrangeRed;
                TxtTokenStatus.Text = "Token ausente";
                _pollingTimer.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            // On an exception the timer state is left as it was, so polling that was already
            // running keeps retrying every 30 seconds.
            TxtStatusIntegracao.Text = "Falha na validação";
            TxtStatusIntegracao.Foreground = Brushes.OrangeRed;
            TxtTokenStatus.Text = "Autenticação não confirmada";
            TxtUltimaChecagem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            if (mostrarMensagem)
            {
                MessageBox.Show(this, "Falha ao validar a conexão com o iFood:\n" + ex.Message, "iFood", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// async void is needed for an event handler. The awaited method catches its own exceptions, so
    /// none escape to the dispatcher.
    /// </summary>
    private async void BtnTestarConexao_Click(object sender, RoutedEventArgs e)
    {
        await AtualizarEstadoIntegracaoAsync(true);
    }

    private async void BtnPedidoTeste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var config = BuildConfigurationFromAppSettings(_caminhoArquivo);
            var operacional = new IfoodOperationalService(config);
            // The returned local id only appears in the confirmation message.
            var pedidoId = operacional.ImportarPedidoTesteParaFluxoDelivery();

            var dbHelper = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
            var deliveryWindow = new PedidosDeliveryWindow(dbHelper)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The delivery window is modeless with this window as owner, so both stay usable.
            deliveryWindow.Show();
            deliveryWindow.Activate();

            // Pequena espera para acompanhar o pedido na tela de Delivery.
            await Task.Delay(300);
            // The list is reloaded only when the window's DataContext is a
            // PedidosDeliveryViewModel. Otherwise the window shows whatever it loaded on its own.
            if (deliveryWindow.DataContext is PedidosDeliveryViewModel vm)
            {
                await vm.CarregarAsync(false, true);
            }

            MessageBox.Show(this, $"Pedido de teste do iFood importado para o Delivery com sucesso (ID local: {pedidoId}).\n\nA tela de Delivery foi aberta para visualizar o cartão.", "iFood", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível importar o pedido de teste do iFood para o Delivery:\n" + ex.Message, "iFood", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnAbrirConfiguracoes_Click(object sender, RoutedEventArgs e)
    {
        var win = new ConfigSistemaWindow
        {
            Owner = this
        };
        // ShowDialog blocks until the settings dialog closes. The reload after it then shows the
        // edited values and recomputes the timer state.
        win.ShowDialog();
        CarregarDados();
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Keeps the first inicio and last fim characters of the trimmed value and stars out the
    /// middle. A value no longer than inicio + fim is fully starred; with 6 and 4, a 9-character
    /// value becomes 9 asterisks.
    /// </summary>
    private static string Mascarar(string valor, int inicio, int fim)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "Não informado";
        }

        var trimmed = valor.Trim();
        if (trimmed.Length <= inicio + fim)
        {
            return new string('*', trimmed.Length);
        }

        // The middle always gets at least 4 asterisks. For example, an 11-character value with 6
        // and 4 yields 6 characters, 4 asterisks and 4 characters, which is longer than the input.
        return trimmed.Substring(0, inicio) + new string('*', Math.Max(4, trimmed.Length - inicio - fim)) + trimmed[^fim..];
    }

    /// <summary>
    /// Shortens a token for display. Values of up to 18 characters are returned whole. Longer ones
    /// keep the first 14 and last 6 characters joined by "...", so a 40-character token becomes 23
    /// characters.
    /// </summary>
    private static string ResumirToken(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "Não informado";
        }

        var trimmed = valor.Trim();
        if (trimmed.Length <= 18)
        {
            return trimmed;
        }

        return trimmed.Substring(0, 14) + "..." + trimmed[^6..];
    }
}
