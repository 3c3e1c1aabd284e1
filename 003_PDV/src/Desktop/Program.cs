/*
 * Starts the point-of-sale desktop program, or runs one of its console-only installer and updater
 * modes. Command-line switches are checked first, and each of those modes ends the process before
 * any window exists. A normal start runs in a fixed order: clean old update folders, set up
 * WinForms/WPF and the splash, set the pt-BR culture, apply pending updates, check for a new
 * update, then build the DI container, ensure the tables and check the plan. After that it shows
 * login, checks the plan again for the session's company, runs the first-access sync if needed,
 * and opens either the PDV loop or the dashboard. The service provider built once in
 * ConfigureServices is passed to every later step, and the splash state lives in StartupHelper
 * across those steps.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Data.Repositories;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;
using PDV.Core.Infrastructure.Oem;
using PDV.Core.Infrastructure.Printing;
using PDV.Core.Shared.Constants;
using PDV.Desktop.Wpf;
using PDV.Integrations.Tef;
using System.Windows.Forms;
using System.Windows.Threading;
using PDV.Balanca;

namespace PDV.Desktop;

  static class Program
  {
  /// <summary>
  /// WPF and WinForms windows must be created on a single-threaded apartment thread, and every
  /// window in this program is created on this main thread.
  /// </summary>
  [STAThread]
  static void Main()
  {
    // The full command line is logged before anything else, so a crash during bootstrap can be
    // matched to the mode the process was started in.
    BootstrapLog.Escrever("Main() iniciado | args=" + string.Join(" ", Environment.GetCommandLineArgs()));
    try
    {
      // Every exception that escapes startup ends up in the catch below. That includes exceptions
      // from the modal login, the PDV loop and the Application.Run loop, since all of them run
      // inside this call.
      ExecutarAplicacao();
      BootstrapLog.Escrever("ExecutarAplicacao() concluido normalmente");
    }
    catch (Exception ex)
    {
      BootstrapLog.Escrever("Excecao fatal em Main()", ex);
      // After the fatal dialog, Main returns and the process ends.
      StartupHelper.MostrarErroFatal("Erro ao iniciar o PDV", ex);
    }
  }

  private static void ExecutarAplicacao()
  {
    // Element 0 is the executable path; it never equals one of the switches below, so the scans
    // only match real arguments.
    var rawArgs = Environment.GetCommandLineArgs();

    //  Modo inicialização do banco durante instalação 
    // Uso interno: --init-database --destino="<pasta_instalacao>"
    // Cria banco SQLite vazio com schema completo. Sem telas, MessageBox ou dependências de UI.
    if (rawArgs.Any(a => a.Equals("--init-database", StringComparison.OrdinalIgnoreCase)))
    {
      // InicializarBancoInstalador calls Environment.Exit with 0 or 1 on every path, so control
      // never comes back to the normal startup.
      InicializarBancoInstalador(rawArgs);
      return;
    }

    //  Modo inspeção de banco (usado internamente pelo instalador) 
    // Uso: PDV.Windows.exe --inspect-database --db="caminho.sqlite"
    // Saída: linha por tabela com contagem de registros. Exit 0 se todas vazias, 1 se algum conteúdo.
    if (rawArgs.Any(a => a.Equals("--inspect-database", StringComparison.OrdinalIgnoreCase)))
    {
      // InspecionarBancoInstalador also ends the process itself, with exit code 0 for an empty
      // schema and 1 otherwise.
      InspecionarBancoInstalador(rawArgs);
      return;
    }

    // StartsWith lets forms such as "--aplicar-update=..." match as well; the updater gets the
    // whole argument array.
    if (rawArgs.Any(a => a.StartsWith("--aplicar-update", StringComparison.OrdinalIgnoreCase)))
    {
      AplicadorDeAtualizacao.Executar(rawArgs);
      return;
    }

    // Remove pastas de atualização antigas
    BootstrapLog.Escrever("LimparPastasAtualizacaoAntigas");
    // Runs before any UI exists; it removes only temp folders named PDVAtualizacao-* whose last
    // write is more than one hour old.
    LimparPastasAtualizacaoAntigas();

    Application.EnableVisualStyles();
    // WinForms throws if this is called after the first window has been created, so it must stay
    // ahead of the splash and every dialog.
    Application.SetCompatibleTextRenderingDefault(false);

    // Registrar handlers globais de exceção WPF/WindowsForms
    BootstrapLog.Escrever("RegistrarHandlersGlobais");
    StartupHelper.RegistrarHandlersGlobais();

    // Garantir Application.Current existe antes de qualquer janela WPF (Login, Dashboard, etc.)
    BootstrapLog.Escrever("GarantirAplicacaoWpf");
    // AtualizarAntesDoLogin reads System.Windows.Application.Current.Dispatcher, which is null
    // unless a WPF Application object exists by then.
    PDV.Desktop.Wpf.AppNavigationHelper.GarantirAplicacaoWpf();

    // Mostrar splash durante inicialização
    BootstrapLog.Escrever("MostrarSplash");
    StartupHelper.MostrarSplash("Iniciando PDV, aguarde...");

    // Configurar para usar PT-BR
    var cultura = CultureInfo.GetCultureInfo("pt-BR");
    // The Default* properties only affect threads created later, such as the Task.Run workers used
    // for the update check and the sync; the two Thread.CurrentThread lines cover the UI thread,
    // which already exists.
    CultureInfo.DefaultThreadCurrentCulture = cultura;
    CultureInfo.DefaultThreadCurrentUICulture = cultura;
    Thread.CurrentThread.CurrentCulture = cultura;
    Thread.CurrentThread.CurrentUICulture = cultura;

    // Aplicar atualizações pendentes de execuções anteriores
    BootstrapLog.Escrever("AplicarPendentes");
    // Leftovers from an earlier run are applied before the online check, so the check compares
    // against the files actually installed.
    AplicadorDeAtualizacao.AplicarPendentes();

    //  Escape hatches para desenvolvimento 
    // Usuário pode criar arquivo 'desativar-atualizacao.txt' ao lado do executável
    // para inicializar o sistema sem verificar atualizações (útil para debug offline).
    var desativarAtualizacaoPorArquivo = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desativar-atualizacao.txt"));

    // Diagnóstico Wi-Fi / firewall: se este arquivo existir na pasta do .exe o app
    // NÃO verifica o plano no startup (só para testar conexão em rede).
    var desativarVerificacaoPlanoPorArquivo = VerificacaoPlanoDesativada();

    // When the flag file exists, the update check is skipped entirely, and a failed or missing
    // update can never stop startup.
    if (desativarAtualizacaoPorArquivo)
    {
      BootstrapLog.Escrever("Atualizacao automatica desativada (desativar-atualizacao.txt)");
      Logger.Info("Atualização automática desativada pelo arquivo desativar-atualizacao.txt", "AtualizacaoAutomatica");
    }
    else
    {
      // Verificar atualização antes do login.
      // Se houver atualização a aplicar, o processo atual encerra.
      // Se a atualização falhar, mostramos o progresso com o erro por 4s e continuamos o startup.
      BootstrapLog.Escrever("VerificarAtualizacaoAntesDoLogin");
      // A true result means an update is being applied; Environment.Exit(0) ends the process at
      // once so the files can be replaced.
      if (AtualizarAntesDoLogin())
      {
        BootstrapLog.Escrever("Encerrando para aplicar atualizacao");
        Environment.Exit(0);
        return;
      }
    }

    // Configurar serviços
    BootstrapLog.Escrever("ConfigureServices");
    StartupHelper.AtualizarSplash("Preparando banco de dados...");
    // ConfigureServices also loads and decrypts the settings and creates the database folder,
    // which is why the splash text changes here.
    var serviceProvider = ConfigureServices();

    // Garantir tabelas existem antes de qualquer query (necess. para OEM na 1ª execução)
    try
    {
      var dbHelperInit = serviceProvider.GetRequiredService<DatabaseHelper>();
      BootstrapLog.Escrever("CriarTabelas");
      // A failure here is only logged and startup goes on; queries made later may then fail on
      // missing tables.
      dbHelperInit.CriarTabelas();
    }
    catch (Exception ex)
    {
      BootstrapLog.Escrever("CriarTabelas falhou", ex);
    }

    // DatabaseHelper is registered as a singleton, so this is the same instance as dbHelperInit
    // above.
    var dbHelper = serviceProvider.GetRequiredService<DatabaseHelper>();
    // A value of zero or below (no local company stored yet, as on a fresh database) skips the
    // pre-login plan check; the post-login check still runs.
    var empresaId = dbHelper.ObterEmpresaIdLocal();

    if (desativarVerificacaoPlanoPorArquivo)
    {
      BootstrapLog.Escrever("Verificacao de plano desativada (desativar-verificacao-plano.txt)");
      Logger.Warning(
        "Verificação de plano desativada pelo arquivo desativar-verificacao-plano.txt (somente diagnóstico).",
        "Program.VerificacaoPlanoStartup");
    }

    // Verificação de plano na inicialização
    if (empresaId > 0 && !desativarVerificacaoPlanoPorArquivo)
    {
      StartupHelper.AtualizarSplash("Verificando plano, aguarde...");
      var verificacaoPlanoService = serviceProvider.GetRequiredService<IVerificacaoPlanoService>();
      // Blocks the UI thread until the check finishes. GetAwaiter().GetResult() rethrows a failure
      // without AggregateException wrapping, and it reaches the catch in Main.
      var resultadoVerificacao = verificacaoPlanoService.VerificarSistemaAtivoAsync(empresaId).GetAwaiter().GetResult();
      // Shortens the message for the log only: a 350-character message is logged as its first 200
      // characters plus "...". For a null message, ?.Length yields null, the comparison is false,
      // and null is logged.
      var mensagemLog = resultadoVerificacao.Mensagem?.Length > 200
        ? resultadoVerificacao.Mensagem.Substring(0, 200) + "..."
        : resultadoVerificacao.Mensagem;
      Logger.Info(
        $"Verificação de plano no startup | empresaIdLocal={empresaId} | PermitirAbrir={resultadoVerificacao.PermitirAbrir} | UsouCacheOffline={resultadoVerificacao.UsouCacheOffline} | MensagemPreview={mensagemLog}",
        "Program.VerificacaoPlanoStartup");
      if (!resultadoVerificacao.PermitirAbrir)
      {
        // The splash is closed first so the blocking dialog is not left behind it.
        StartupHelper.FecharSplash();
        AcessoBloqueadoDialog.Exibir(resultadoVerificacao.Mensagem);
        // The method then returns, so Main finishes without showing login.
        Application.Exit();
        return;
      }
    }

    // The splash must be gone before the modal login window opens.
    StartupHelper.FecharSplash();

    // Mostrar login
    BootstrapLog.Escrever("MostrarLogin");
    var loginOk = MostrarLogin(serviceProvider);
    if (!loginOk)
    {
      Application.Exit();
      return;
    }

    // Revalida plano usando a empresa da sessão após o login
    if (!ValidarPlanoPosLogin(serviceProvider, desativarVerificacaoPlanoPorArquivo))
    {
      // Reached when the plan check for the session's company refuses access; the blocking dialog
      // has already been shown by ValidarPlanoPosLogin.
      Application.Exit();
      return;
    }

    // Se for primeiro acesso, executar sincronização automática completa
    if (Sessao.FoiPrimeiroAcesso)
    {
      // The flag is read from the session filled in during login; the sync runs once here, before
      // the main window opens.
      Logger.Info("Primeiro acesso detectado - iniciando sincronização automática", "Program.Main");
      ExecutarSincronizacaoPrimeiroAcesso(serviceProvider);
    }

    // OEM: PDV abre direto após login; caso contrário, Dashboard
    if (OemBranding.AbrirPdvDiretoAposLogin)
      ExecutarPdv(serviceProvider);
    else
      ExecutarDashboard(serviceProvider);
  }

  /// <summary>Exibe a tela de login; retorna true se o login foi confirmado.</summary>
  private static bool MostrarLogin(IServiceProvider serviceProvider)
  {
    // A new LoginWindow is built on every call, because ExecutarPdv calls this again at each shift
    // change.
    var loginForm = new LoginWindow(
       serviceProvider.GetRequiredService<DatabaseHelper>(),
       serviceProvider.GetRequiredService<IAuthService>(),
       serviceProvider.GetRequiredService<IConfiguration>());
    StartupHelper.MarcarJanelaInicialExibida();
    // WPF ShowDialog returns bool?, and only an explicit true counts as a login; closing the
    // window gives false or null, which ends the program.
    return loginForm.ShowDialog() == true;
  }

  /// <summary>
  /// The file is checked again on every call, so creating or deleting it while the program runs
  /// takes effect at the next login inside ExecutarPdv.
  /// </summary>
  private static bool VerificacaoPlanoDesativada() =>
    File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desativar-verificacao-plano.txt"));

  /// <summary>
  /// Returns true without any network call when the check is disabled. Otherwise it blocks for the
  /// result, logs it, and on refusal shows the blocking dialog and returns false; callers then exit
  /// or end the PDV loop.
  /// </summary>
  private static bool ValidarPlanoPosLogin(IServiceProvider serviceProvider, bool verificacaoPlanoDesativada)
  {
    if (verificacaoPlanoDesativada)
      return true;
    var verificacaoPlanoService = serviceProvider.GetRequiredService<IVerificacaoPlanoService>();
    // Uses the web company id from the current session rather than the local id used before login,
    // so the operator who just logged in decides which plan is checked.
    var empresaId = Sessao.WebEmpId;
    var resultadoVerificacao = verificacaoPlanoService.VerificarSistemaAtivoAsync(empresaId).GetAwaiter().GetResult();
    // Same 200-character truncation as the startup check, for the log line only.
    var mensagemLog = resultadoVerificacao.Mensagem?.Length > 200
      ? resultadoVerificacao.Mensagem.Substring(0, 200) + "..."
      : resultadoVerificacao.Mensagem;
    Logger.Info(
      $"Verificação de plano pós-login | empresaId={empresaId} | PermitirAbrir={resultadoVerificacao.PermitirAbrir} | UsouCacheOffline={resultadoVerificacao.UsouCacheOffline} | MensagemPreview={mensagemLog}",
      "Program.VerificacaoPlanoPosLogin");
    if (resultadoVerificacao.PermitirAbrir)
      return true;
    AcessoBloqueadoDialog.Exibir(resultadoVerificacao.Mensagem);
    return false;
  }

  /// <summary>
  /// Two levels of try: a failure listing the temp folder, or deleting one locked folder, neither
  /// stops startup nor the remaining deletions.
  /// </summary>
  private static void LimparPastasAtualizacaoAntigas()
  {
    try
    {
      var temp = Path.GetTempPath();
      // Cutoff one hour back: a folder last written 90 minutes ago is deleted, while one written
      // 30 minutes ago is kept.
      var limite = DateTime.Now.AddHours(-1);
      foreach (var dir in Directory.GetDirectories(temp, "PDVAtualizacao-*"))
      {
        try
        {
          var ultimaModificacao = Directory.GetLastWriteTime(dir);
          if (ultimaModificacao < limite)
          {
            // Recursive, so the folder and everything inside it go together.
            Directory.Delete(dir, true);
          }
        }
        catch { /* ignorar */ }
      }
    }
    catch { /* ignorar */ }
  }

  
  /// <summary>
  /// Console-only installer mode that writes an empty schema; it shows no UI and always ends the
  /// process with an exit code.
  /// </summary>
  private static void InicializarBancoInstalador(string[] args)
  {
    // The default target is the executable folder with trailing slashes removed. Each --destino=
    // argument replaces it, so the last one wins, and surrounding quotes are stripped.
    var destino = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
    foreach (var arg in args)
      if (arg.StartsWith("--destino=", StringComparison.OrdinalIgnoreCase))
        destino = arg.Substring("--destino=".Length).Trim('"');

    var dbPath = Path.Combine(destino, "Database", "Banco.sqlite");
    try
    {
      // Everything matching Banco.sqlite* in that folder is deleted, including SQLite companion
      // files such as -wal or -shm, so the new database starts with no leftover data or journal.
      Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
      // Apagar qualquer banco pré-existente
      foreach (var f in Directory.GetFiles(Path.GetDirectoryName(dbPath)!, "Banco.sqlite*"))
        File.Delete(f);
      var helper = new DatabaseHelper(dbPath);
      // Creates the full schema in the new file.
      helper.CriarTabelas();
      Console.WriteLine("[OK] Banco inicializado: " + dbPath);
      // Exit code 0 tells the installer the database is ready; any exception above gives code 1
      // with the message on stderr.
      Environment.Exit(0);
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine("[ERRO] Falha ao inicializar banco: " + ex.Message);
      Environment.Exit(1);
    }
  }

  /// <summary>
  /// Exit code 0 means the file exists and none of the listed tables has rows; every other outcome
  /// gives code 1.
  /// </summary>
  private static void InspecionarBancoInstalador(string[] args)
  {
    // Defaults to the database under the executable folder; the last --db= argument wins, with
    // quotes stripped.
    var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "Banco.sqlite");
    foreach (var arg in args)
      if (arg.StartsWith("--db=", StringComparison.OrdinalIgnoreCase))
        dbPath = arg.Substring("--db=".Length).Trim('"');

    if (!File.Exists(dbPath))
    {
      Console.Error.WriteLine("[ERRO] Banco não encontrado: " + dbPath);
      Environment.Exit(1);
      return;
    }

    // Only these seven tables are counted; rows in any other table do not affect the result.
    var tabelas = new[] { "clientes", "produtos", "emitente", "nfces", "garcons", "cupom", "nfe" };
    bool temConteudo = false;

    try
    {
      using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}");
      conn.Open();
      foreach (var tab in tabelas)
      {
        try
        {
          using var cmd = conn.CreateCommand();
          // Table names come only from the fixed array above, never from the arguments.
          cmd.CommandText = $"SELECT COUNT(*) FROM {tab}";
          var total = Convert.ToInt32(cmd.ExecuteScalar());
          Console.WriteLine($"{tab}: {total}");
          // One non-empty table is enough to fail: with produtos: 3 and all others at 0, the exit
          // code is 1.
          if (total > 0) temConteudo = true;
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
          // tabela ausente ou coluna faltando — contar como vazia
          Console.WriteLine($"{tab}: (tabela ausente)");
        }
      }
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine("[ERRO] Falha ao inspecionar banco: " + ex.Message);
      // Reached when the connection itself cannot be opened; a SqliteException on a single table
      // is handled per table and counted as empty.
      Environment.Exit(1);
      return;
    }

    if (temConteudo)
    {
      Console.Error.WriteLine("[ERRO] Banco do instalador contém dados — esperado schema vazio.");
      // Environment.Exit does not return, so the success lines below run only when every count was
      // zero or the table was missing.
      Environment.Exit(1);
    }
    Console.WriteLine("[OK] Banco vazio (apenas schema).");
    Environment.Exit(0);
  }

  /// <summary>
  /// Returns true only when the update step reports that the process must end so an update can be
  /// applied.
  /// </summary>
  private static bool AtualizarAntesDoLogin()
  {
    StartupHelper.AtualizarSplash("Verificando atualizações...");

    // Progress callbacks arrive on a worker thread, so every UI change goes through this
    // dispatcher. The dialogo variable is written only inside the dispatched lambdas, on the UI
    // thread.
    var uiDispatcher = System.Windows.Application.Current.Dispatcher;
    Wpf.AtualizacaoProgressDialog? dialogo = null;

    // Rede e staging em background; a janela de progresso só é exibida nas etapas de aplicação.
    var verificacaoTask = Task.Run(() => AtualizacaoAutomatica.VerificarAsync((texto, percentual) =>
    {
      if (!string.IsNullOrEmpty(texto))
        Logger.Info(texto, "AtualizacaoAutomatica");

      // BeginInvoke queues the work at normal priority without blocking the worker.
      uiDispatcher.BeginInvoke(new Action(() =>
      {
        // The progress dialog is created lazily, only at the first message that starts an apply
        // step. Until then the splash stays up; when the dialog appears, the splash closes.
        if (dialogo == null && !string.IsNullOrEmpty(texto) && EhEtapaDeAplicacao(texto))
        {
          StartupHelper.FecharSplash();
          dialogo = new Wpf.AtualizacaoProgressDialog();
          dialogo.Show();
          StartupHelper.MarcarJanelaInicialExibida();
        }
        // Once the dialog exists, every later message and percentage is shown in it.
        dialogo?.Atualizar(texto, percentual);
      }));
    }));

    // Mantém frame WPF processado durante o await (UI responsiva).
    StartupHelper.AguardarTaskComSplash(verificacaoTask);

    // An empty Background-priority Invoke runs only after the normal-priority progress items still
    // queued. That way dialogo reflects every callback before it is read below.
    uiDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

    // GetResult rethrows any exception from the worker. Only a true result ends startup; anything
    // else means the app continues.
    if (verificacaoTask.GetAwaiter().GetResult() == true)
      return true;

    // Falhou ou sem atualização: se o dialog abriu, mostra o detalhe do erro por 4s antes.
    if (dialogo != null)
    {
      // The four-second delay is waited out through AguardarTaskComSplash, so the dialog stays
      // responsive while it shows the last message.
      StartupHelper.AguardarTaskComSplash(Task.Delay(4000));
      dialogo.Fechar();
      // The splash was closed when the dialog opened, so it is shown again for the rest of
      // startup.
      StartupHelper.MostrarSplash("Iniciando PDV, aguarde...");
    }
    return false;
  }

  /// <summary>
  /// Case-insensitive prefix test. For example, "Baixando pacote" opens the dialog, while
  /// "Verificando atualizações" does not.
  /// </summary>
  private static bool EhEtapaDeAplicacao(string texto) =>
    texto.StartsWith("Baixando", StringComparison.OrdinalIgnoreCase) ||
    texto.StartsWith("Extraindo", StringComparison.OrdinalIgnoreCase) ||
    texto.StartsWith("Aplicando", StringComparison.OrdinalIgnoreCase) ||
    texto.StartsWith("Reiniciando", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Modeless dashboard: Application.Run keeps the WinForms message loop going until the window's
  /// Closed event calls Application.Exit, and then startup returns.
  /// </summary>
  private static void ExecutarDashboard(IServiceProvider serviceProvider)
  {
    var dashboard = new Wpf.DashboardWindow(
       serviceProvider.GetRequiredService<DatabaseHelper>(),
       serviceProvider.GetRequiredService<IVendaService>(),
       serviceProvider.GetRequiredService<IFiscalService>(),
       serviceProvider.GetRequiredService<IBalancaService>(),
       serviceProvider.GetRequiredService<BalancaCheckout>(),
       serviceProvider.GetRequiredService<ICaixaService>(),
       serviceProvider.GetRequiredService<ICupomNaoFiscalService>(),
       serviceProvider.GetRequiredService<IFinalizadorTefPosService>(),
       serviceProvider.GetRequiredService<PDV.Integrations.Tef.ITefService>(),
       serviceProvider.GetRequiredService<IConfiguration>(),
       serviceProvider.GetRequiredService<FiscalManager>(),
       serviceProvider.GetRequiredService<NfeManager>(),
       serviceProvider.GetRequiredService<ImpressaoCaixaService>()
    );

    dashboard.Closed += (s, e) => Application.Exit();
    dashboard.Show();
    Application.Run();
  }

  /// <summary>
  /// Each pass opens a new modal PdvWindow. The loop repeats only when the cash register was closed
  /// successfully, a new login succeeds and the plan check passes; any other outcome breaks out and
  /// startup returns.
  /// </summary>
  private static void ExecutarPdv(IServiceProvider serviceProvider)
  {
    while (true)
    {
      var pdv = new PdvWindow(
        serviceProvider.GetRequiredService<DatabaseHelper>(),
        serviceProvider.GetRequiredService<IVendaService>(),
        serviceProvider.GetRequiredService<IFiscalService>(),
        serviceProvider.GetRequiredService<IBalancaService>(),
        serviceProvider.GetRequiredService<BalancaCheckout>(),
        serviceProvider.GetRequiredService<ICaixaService>(),
        serviceProvider.GetRequiredService<ICupomNaoFiscalService>(),
        serviceProvider.GetRequiredService<IFinalizadorTefPosService>(),
        serviceProvider.GetRequiredService<ITefService>(),
        serviceProvider.GetRequiredService<IConfiguration>(),
        serviceProvider.GetRequiredService<FiscalManager>(),
        serviceProvider.GetRequiredService<ImpressaoCaixaService>()
      );

      // Blocks until the PDV window closes.
      pdv.ShowDialog();

      // Caixa foi fechado: exibe a tela de login antes de encerrar (novo operador / turno)
      if (pdv.FechouCaixaComSucesso)
      {
        var loginSucesso = MostrarLogin(serviceProvider);
        // The flag file is read again here, so a change made while the program runs is honored at
        // this login.
        if (loginSucesso && ValidarPlanoPosLogin(serviceProvider, VerificacaoPlanoDesativada()))
          continue;
      }

      break;
    }
  }

  /// <summary>
  /// Configura injeção de dependência com SQLite
  /// </summary>
  private static IServiceProvider ConfigureServices()
  {
    // Garantir que appsettings.json exista
    AppSettingsManager.CriarSeNaoExistir();

    // Migrar URLs antigas (migração silenciosa)
    AppSettingsManager.MigrarUrlsLegadas();

    // Carregar o arquivo JSON (descriptografado se for .enc)
    string encryptedJson;
    // Only a missing file falls back to an empty "{}" configuration; any other error, such as
    // failed decryption, propagates up to Main.
    try
    {
      encryptedJson = AppSettingsManager.GetDecryptedJsonContent();
    }
    catch (FileNotFoundException)
    {
      // Se o arquivo não existir, usar um JSON vazio
      encryptedJson = "{}";
    }

    // Converter o JSON descriptografado em um Stream para o ConfigurationBuilder
    using var memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(encryptedJson));
    // The JSON stream is read when Build runs, so it only needs to stay open up to this point; it
    // is disposed when the method ends.
    var config = new ConfigurationBuilder()
        .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
        .AddJsonStream(memoryStream) // Usar AddJsonStream com o JSON descriptografado
        .Build();

    // The print layout is applied from configuration before any service exists, so the first print
    // already uses it.
    ThermalPrintLayout.ApplyDavFromConfiguration(config);

    // Endereço da API SNGPC da Anvisa (Sngpc:BaseUrl); sem a chave fica o padrão de SNGPCWS.
    if (!string.IsNullOrWhiteSpace(config["Sngpc:BaseUrl"]))
      SNGPC.Lib.SNGPCWS.UrlBase = config["Sngpc:BaseUrl"]!;

    var services = new ServiceCollection();

    var dbPath = ApplicationConstants.GetCaminhoBanco();
    // The folder is created up front, because DatabaseHelper is only constructed when it is first
    // resolved.
    Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

    // Database Helper
    services.AddSingleton(sp => new DatabaseHelper(dbPath));

    // SQLite Repositories
    services.AddScoped<IProdutoRepository, ProdutoRepository>();
    // Every resolution in this program uses the root provider returned below, and the default
    // BuildServiceProvider does not validate scopes. As a result, these scoped registrations act
    // as one shared instance per provider.
    services.AddScoped<IVendaRepository, VendaRepository>();
    services.AddScoped<ICaixaRepository, CaixaRepository>();

    // Balança
    services.AddSingleton<BalancaCheckout>();

    // FISCAL
    services.AddSingleton(sp => new FiscalManager(
        sp.GetRequiredService<DatabaseHelper>()
    ));
    // Both fiscal managers share the singleton DatabaseHelper.
    services.AddSingleton(sp => new NfeManager(sp.GetRequiredService<DatabaseHelper>()));

    // Services (Application Layer)
    services.AddScoped<IFiscalService, FiscalService>();
    services.AddScoped<IVendaService, VendaService>();
    // Factory registrations pass the shared DatabaseHelper and IConfiguration to the constructor
    // directly instead of relying on constructor selection.
    services.AddScoped<ICupomNaoFiscalService, CupomNaoFiscalService>(sp =>
    {
      var dbHelper = sp.GetRequiredService<DatabaseHelper>();
      var config = sp.GetRequiredService<IConfiguration>();
      return new CupomNaoFiscalService(dbHelper, config);
    });
    services.AddScoped<ImpressaoCaixaService>(sp =>
    {
      var dbHelper = sp.GetRequiredService<DatabaseHelper>();
      var config = sp.GetRequiredService<IConfiguration>();
      return new ImpressaoCaixaService(dbHelper, config);
    });
    services.AddScoped<ICaixaService, CaixaService>(sp =>
    {
      var dbHelper = sp.GetRequiredService<DatabaseHelper>();
      var config = sp.GetRequiredService<IConfiguration>();
      return new CaixaService(dbHelper, config);
    });
    services.AddScoped<IAuthService, AuthService>(sp =>
    {
      var config = sp.GetRequiredService<IConfiguration>();
      var dbHelper = sp.GetRequiredService<DatabaseHelper>();
      // Each AuthService instance gets its own HttpClient.
      var httpClient = new HttpClient();
      return new AuthService(config, httpClient, dbHelper);
    });
    services.AddScoped<IProdutoService, ProdutoService>();
    services.AddScoped<IBalancaService, BalancaService>();

    // Integração iFood
    services.AddSingleton<IfoodAuthService>(sp => new IfoodAuthService(
        sp.GetRequiredService<IConfiguration>(),
        null
    ));
    // Both iFood services are singletons, created only when first requested.
    services.AddSingleton<IfoodWebhookService>();

    // Built on first resolution, which happens when the dashboard or PDV window is constructed. A
    // missing Tef:Provider key defaults to "Sitef", and the value is trimmed before comparison.
    services.AddSingleton<ITefService>(sp =>
    {
      var config = sp.GetRequiredService<IConfiguration>();
      var provider = (config["Tef:Provider"] ?? "Sitef").Trim();
      Logger.TefInfo($"Program: Tef:Provider={provider}");

      // CRÍTICO: Verificar SuperTef PRIMEIRO, antes de qualquer SiTef
      if (string.Equals(provider, "SuperTef", StringComparison.OrdinalIgnoreCase))
      {
        // SuperTef is tested first, case-insensitively; for example, " supertef " in the settings
        // selects it.
        var superTefService = new PDV.Core.Infrastructure.External.Integrations.Tef.SuperTefService();
        Logger.TefInfo("Program: Usando SuperTefService (produção)");
        return superTefService;
      }

      // Se for SiTef, usar SitefService (produção real)
      if (string.Equals(provider, "SiTef", StringComparison.OrdinalIgnoreCase) || 
          string.Equals(provider, "Sitef", StringComparison.OrdinalIgnoreCase))
      {
        // Both comparisons ignore case, so any casing of "sitef" lands here. Only SiTef instances
        // are also handed to TefFormHandler.
        var sitefService = new PDV.Core.Infrastructure.External.Integrations.Tef.SitefService(config);
        TefFormHandler.ConfigurarSitefService(sitefService);
        Logger.TefInfo("Program: Usando SitefService (produção)");
        return sitefService;
      }

      // Fallback: usar SitefService (produção)
      var fallbackService = new PDV.Core.Infrastructure.External.Integrations.Tef.SitefService(config);
      // Any other provider name falls back to SiTef, and that choice is logged with the name that
      // was not recognized.
      TefFormHandler.ConfigurarSitefService(fallbackService);
      Logger.TefInfo($"Program: Provider '{provider}' não reconhecido - usando SitefService (produção)");
      return fallbackService;
    });

    // Serviço pós-finalizador TEF
    services.AddScoped<IFinalizadorTefPosService, FinalizadorTefPosService>();

    // Registrar IConfiguration como singleton (o mesmo construído acima)
    services.AddSingleton<IConfiguration>(config);

    // Registrar serviço de verificação de plano
    services.AddScoped<IVerificacaoPlanoService, VerificacaoPlanoService>();

    // Formulário principal
    services.AddTransient<FormPdv>(sp =>
        new FormPdv(
            sp.GetRequiredService<DatabaseHelper>(),
            sp.GetRequiredService<IVendaService>(),
            sp.GetRequiredService<IFiscalService>(),
            sp.GetRequiredService<IBalancaService>(),
            sp.GetRequiredService<BalancaCheckout>(),
            sp.GetRequiredService<ICaixaService>(),
            sp.GetRequiredService<ICupomNaoFiscalService>(),
            sp.GetRequiredService<IFinalizadorTefPosService>(),
            sp.GetRequiredService<PDV.Integrations.Tef.ITefService>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<FiscalManager>(),
            sp.GetRequiredService<ImpressaoCaixaService>()
        )
    );


    // The provider is built once and returned to ExecutarAplicacao, which passes it to every later
    // step.
    return services.BuildServiceProvider();
  }

  /// <summary>
  /// Executa sincronização automática do primeiro acesso
  /// </summary>
  private static void ExecutarSincronizacaoPrimeiroAcesso(IServiceProvider serviceProvider)
  {
    // The inner lambda handles its own errors, so this catch covers failures around it, such as
    // showing the splash or waiting on the task; the user is told a manual sync is still possible.
    try
    {
      var dbHelper = serviceProvider.GetRequiredService<DatabaseHelper>();

      // Mostrar splash de sincronização
      StartupHelper.MostrarSplashSincronizacao();

      // Executar sincronização em background mantendo UI responsiva (wait com frame processing)
      StartupHelper.AguardarTaskComSplash(Task.Run(async () =>
      {
        try
        {
          var apiClient = new ApiClient();

          // 1. Criar todas as tabelas se não existirem
          StartupHelper.AtualizarSplashDetalhe("Criando tabelas...");
          // Runs again inside the sync so the save steps below have their tables even if the
          // earlier call at startup failed.
          dbHelper.CriarTabelas();

          // 2. Buscar todos os dados da API (Cloud-First)
          StartupHelper.AtualizarSplashDetalhe("Buscando dados do servidor...");
          // All six requests start at the same time. If any of them throws, the await on WhenAll
          // goes straight to the catch and none of the results is saved.
          var tCidades = apiClient.GetCidadesAsync();
          var tProdutos = apiClient.BuscarProdutosAsync();
          var tClientes = apiClient.BuscarClientesAsync();
          var tEmitente = apiClient.GetEmitenteAsync();
          var tTipos = apiClient.GetTiposPagamentoAsync();
          var tConfigGeral = apiClient.GetConfigGeralAsync(null);

          await Task.WhenAll(tCidades, tProdutos, tClientes, tEmitente, tTipos, tConfigGeral);

          // These tasks have already completed, so each await simply returns its result.
          var cidades = await tCidades;
          var produtos = await tProdutos;
          var clientes = await tClientes;
          var emitente = await tEmitente;
          var tiposPagamento = await tTipos;
          var configGeralPrincipal = await tConfigGeral;

          // 3. Salvar cidades
          StartupHelper.AtualizarSplashDetalhe("Salvando cidades...");
          // A null response skips only that save step; the other steps still run.
          if (cidades != null)
            dbHelper.SalvarCidades(cidades);

          // 4. Salvar produtos
          StartupHelper.AtualizarSplashDetalhe("Salvando produtos...");
          // Reports progress per item, shown as "Salvando produtos... 150/1200".
          if (produtos != null)
            await dbHelper.SalvarProdutosAsync(produtos, (atual, total) =>
              StartupHelper.AtualizarSplashDetalhe($"Salvando produtos... {atual}/{total}"));

          // 5. Salvar clientes
          StartupHelper.AtualizarSplashDetalhe("Salvando clientes...");
          if (clientes != null)
            dbHelper.SalvarClientes(clientes);

          // 6. Salvar emitente
          StartupHelper.AtualizarSplashDetalhe("Salvando emitente...");
          if (emitente != null)
          {
            PDV.Desktop.Wpf.Sincronizacao.PersistirEmitenteLocal(dbHelper, emitente);

            // Download do logo do emitente (se existir)
            if (!string.IsNullOrWhiteSpace(emitente.Logo))
            {
              try
              {
                StartupHelper.AtualizarSplashDetalhe("Baixando logo...");
                var logoBytes = await apiClient.DownloadLogoAsync(emitente.Logo);
                // A null or empty download writes no file.
                if (logoBytes != null && logoBytes.Length > 0)
                {
                  string ext = Path.GetExtension(emitente.Logo);
                  // The extension comes from the logo path: "x/logo.png" is saved as logo.png in
                  // the data directory, and a path with no extension is saved as logo.jpeg.
                  if (string.IsNullOrEmpty(ext)) ext = ".jpeg";
                  var logoPath = Path.Combine(ApplicationConstants.GetDataDirectory(), "logo" + ext);
                  await File.WriteAllBytesAsync(logoPath, logoBytes);
                }
              }
              catch (Exception logoEx)
              {
                // A logo failure only logs a warning; the sync continues with the payment types.
                Logger.Warning($"Erro ao baixar logo: {logoEx.Message}", "Program.ExecutarSincronizacaoPrimeiroAcesso");
              }
            }
          }

          // 7. Salvar tipos de pagamento
          StartupHelper.AtualizarSplashDetalhe("Salvando tipos de pagamento...");
          if (tiposPagamento != null)
            dbHelper.SalvarTiposPagamento(tiposPagamento);

          // 8. Config geral
          StartupHelper.AtualizarSplashDetalhe("Salvando configurações gerais...");
          ConfigGeral configGeral = configGeralPrincipal;
          // When the general request returned nothing, a second request is made with the emitente
          // id, but only if the emitente exists and its id is positive.
          if (configGeral == null && emitente != null && emitente.Id > 0)
            configGeral = await apiClient.GetConfigGeralAsync(emitente.Id);
          if (configGeral != null)
            dbHelper.SalvarConfigGeral(configGeral);

          // 9. Listas de preço da empresa local
          StartupHelper.AtualizarSplashDetalhe("Buscando listas de preço...");
          // Read only now, after the emitente step above; a value of zero or below skips the price
          // lists.
          var empLista = dbHelper.ObterEmpresaIdLocal();
          if (empLista > 0)
          {
            var listasPreco = await apiClient.BuscarListasPrecoAsync(empLista);
            if (listasPreco != null)
              dbHelper.SalvarListasPreco(empLista, listasPreco);
          }

          StartupHelper.AtualizarSplashDetalhe("Sincronização concluída!");
          Logger.Info("Sincronização do primeiro acesso concluída com sucesso", "Program.ExecutarSincronizacaoPrimeiroAcesso");
        }
        catch (Exception ex)
        {
          Logger.Error("Erro na sincronização do primeiro acesso", ex, "Program.ExecutarSincronizacaoPrimeiroAcesso");
          // The error is shown in the splash, then held for three seconds so it can be read before
          // the splash closes.
          StartupHelper.AtualizarSplashDetalhe($"Erro: {ex.Message}", true);
          // Pausa para o usuário ver a mensagem de erro antes de fechar o splash
          await Task.Delay(3000);
        }
      }));

      // Pauses one second before closing the splash; the UI thread is blocked for that second.
      Thread.Sleep(1000);

      StartupHelper.FecharSplash();
    }
    catch (Exception ex)
    {
      StartupHelper.FecharSplash();
      Logger.Error("Erro ao executar sincronização do primeiro acesso", ex, "Program.ExecutarSincronizacaoPrimeiroAcesso");
      // A sync failure does not stop startup; after this warning, the main window still opens.
      MessageBox.Show(
          $"Erro ao sincronizar dados: {ex.Message}\n\nVocê pode sincronizar manualmente mais tarde.",
          "Erro na Sincronização",
          MessageBoxButtons.OK,
          MessageBoxIcon.Warning);
    }
  }

}
