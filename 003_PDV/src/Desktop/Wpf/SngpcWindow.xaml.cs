/*
 * Runs the SNGPC screen. It keeps a local register of controlled products, an inventory and
 * movement entries, builds SNGPC XML messages from them, sends them through the SNGPC API client,
 * and follows each send until the agency's check reports it accepted or rejected. The constructor
 * reads everything from DatabaseHelper into four observable collections bound to grids, and
 * restores the credentials and the movement period. The Loaded handler then validates the login
 * and polls the status of each send that carries a confirmed file hash. Each send or XML
 * generation ends in RegistrarEnvioSngpc, which removes the credentials from the text, writes a
 * log file, stores a database row and puts the row at the top of the in-memory history. Two
 * loading flags stop the date and header handlers from writing back while the constructor is still
 * filling the controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PDV.Core.Infrastructure.Data;
using PDV.Desktop.Wpf;
using SNGPC.Lib;
using SNGPC.Lib.Models;
using SNGPC.Lib.Models.Tipos;
using SNGPC.Lib.Utils;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using MovimentacaoSngpc = SNGPC.Lib.Models.Movimentacao;
using Inventario = SNGPC.Lib.Models.Inventario;

namespace PDV.Desktop.Wpf
{
    public partial class SngpcWindow : Window
    {
        /// <summary>
        /// Backing store for the SNGPC tables, credentials, inventory header, last-file date and
        /// send history. The handlers below write each change through it as soon as it is made, not
        /// when the window closes.
        /// </summary>
        private readonly DatabaseHelper _db;
        /// <summary>
        /// Inventory lines shown in GridInventario. PersistirInventario saves this whole collection
        /// together with the header fields, so each add, remove or clear here is followed by that
        /// call to keep the stored inventory equal to the grid.
        /// </summary>
        private readonly ObservableCollection<SngpcInventarioLinha> _inventario = new ObservableCollection<SngpcInventarioLinha>();
        /// <summary>
        /// Movement entries shown in GridMovimentos. AtualizarResumo counts only those whose Status
        /// is "Pendente". The report filters them by parsing Data with the same dd/MM/yyyy format
        /// that AdicionarMovimento_Click writes.
        /// </summary>
        private readonly ObservableCollection<SngpcMovimentoLinha> _movimentos = new ObservableCollection<SngpcMovimentoLinha>();
        /// <summary>
        /// Product register, bound both to GridCadastros and to the inventory product combo.
        /// Inventory lines copy Classe from the entry whose Registro matches case-insensitively,
        /// and the constructor and the report re-sync that class on load.
        /// </summary>
        private readonly ObservableCollection<SngpcCadastroLinha> _cadastros = new ObservableCollection<SngpcCadastroLinha>();
        /// <summary>
        /// Send history, newest first. The constructor loads up to 30 rows, RegistrarEnvioSngpc
        /// inserts at index 0 and trims back to 30, and AtualizarStatusUltimoEnvioVisual treats the
        /// first inventory or movement row as the latest send.
        /// </summary>
        private readonly ObservableCollection<SngpcEnvioLinha> _envios = new ObservableCollection<SngpcEnvioLinha>();
        /// <summary>
        /// Starts true so CabecalhoInventario_Changed does not save while the constructor is
        /// assigning the saved CNPJ, CPF and date to the header controls. It is cleared only after
        /// all collections and grids are filled.
        /// </summary>
        private bool _carregandoInventario = true;
        /// <summary>
        /// Guard for the two period date handlers. It is true during construction, and
        /// AtualizarPeriodoComDataFimValidada raises it again while it sets the dates itself, so
        /// the handlers do not react to assignments made by code.
        /// </summary>
        private bool _carregandoPeriodoMovimentacao = true;
        /// <summary>
        /// Lets the login check and the status polling in SngpcWindow_Loaded run only on the first
        /// Loaded event, even if the event is raised again.
        /// </summary>
        private bool _consultaStatusIniciada;

        public SngpcWindow(DatabaseHelper db)
        {
            // Tab and menu indices are both set to 0 so they start in step. After that,
            // MenuSngpc_SelectionChanged mirrors the menu into the tabs.
            InitializeComponent();
            Abas.SelectedIndex = 0;
            MenuSngpc.SelectedIndex = 0;
            _db = db;
            // The SNGPC tables must exist before any of the reads below.
            _db.CriarTabelasSngpc();
            // Credentials fill the fields only when a saved pair exists; otherwise the fields stay
            // empty and the Loaded handler skips the network.
            if (_db.TentarBuscarCredenciaisSngpc(out var email, out var senha))
            {
                TxtEmail.Text = email;
                TxtSenha.Password = senha;
            }
            // Defaults are set first and may be overwritten below by saved values. The movement
            // start stays empty until an end date for the last imported file is known, because the
            // start is always derived from that date.
            DtInventario.SelectedDate = DateTime.Today; DtMovimento.SelectedDate = DateTime.Today; DtMovimentoInicio.SelectedDate = null; DtMovimentoFim.SelectedDate = DateTime.Today; CbTipoMovimento.SelectedIndex = 0; CbCadastroClasse.SelectedIndex=0;
            // The saved inventory header replaces the default of today when present.
            if (_db.TentarBuscarInventarioSngpc(out var inventarioCnpj, out var inventarioCpf, out var inventarioData))
            {
                TxtInventarioCnpj.Text = inventarioCnpj;
                TxtInventarioCpf.Text = inventarioCpf;
                DtInventario.SelectedDate = inventarioData;
            }
            // Reads the 30 most recent sends. The code takes the first row of a type as the latest
            // one, so it relies on this list being newest first.
            var envios = _db.BuscarEnviosSngpc(30);
            DateTime? fimUltimoArquivoImportado = null;
            // The latest movement send decides the period. If it failed and its response names the
            // last movement end date the agency validated, that date replaces the saved one and is
            // stored. For example, a failure reporting the 31st as the last validated end makes
            // the next period start on the 1st.
            var ultimoEnvioProcessado = envios.FirstOrDefault(envio => envio.Tipo == "Envio de movimentações");
            if (ultimoEnvioProcessado?.Status == "Falha" &&
                SngpcApiClient.TryParseLastValidatedMovementEndDate(ultimoEnvioProcessado.Resposta, out var dataFimUltimoArquivoFalho))
            {
                fimUltimoArquivoImportado = dataFimUltimoArquivoFalho;
                _db.SalvarDataFimUltimoArquivoSngpc(dataFimUltimoArquivoFalho);
            }
            else if (_db.TentarBuscarDataFimUltimoArquivoSngpc(out var dataFimUltimoArquivoSalvo))
            {
                fimUltimoArquivoImportado = dataFimUltimoArquivoSalvo;
            }

            // Start = last imported end + 1 day, then the end date is fitted to that start. When
            // no end date is known, the start picker stays empty and the user must choose it.
            if (fimUltimoArquivoImportado.HasValue)
            {
                var dataFim = fimUltimoArquivoImportado.Value;
                DtFimUltimoArquivo.SelectedDate = dataFim;
                DtMovimentoInicio.SelectedDate = dataFim.Date.AddDays(1);
                // SngpcMovementPeriod.NormalizeEndDate decides the final end date from the new
                // start and the current end picker value.
                AjustarDataFimMovimentacao(DtMovimentoInicio.SelectedDate.Value);
            }
            // From here on, edits made by the user in the period pickers run their handlers.
            _carregandoPeriodoMovimentacao = false;
            foreach (var c in _db.BuscarCadastrosSngpc()) _cadastros.Add(c);
            foreach (var m in _db.BuscarMovimentacoesSngpc()) _movimentos.Add(m);
            // With no registered products, the inventory product combo is disabled and a hint is
            // shown in its place, since inventory lines can only be added from the register.
            CbInvProduto.ItemsSource=_cadastros; CbInvProduto.IsEnabled=_cadastros.Count>0; TxtInventarioSemProdutos.Visibility=_cadastros.Count==0?Visibility.Visible:Visibility.Collapsed;
            // Set when any stored inventory line had a class different from its product's current
            // class, so the reconciled inventory is saved once at the end instead of once per
            // line.
            var classeInventarioAtualizada = false;
            foreach (var i in _db.BuscarItensInventarioSngpc())
            {
                // Matching is case-insensitive on Registro. Lines with no registered product keep
                // their stored class.
                var cadastro = _cadastros.FirstOrDefault(cadastroItem => string.Equals(cadastroItem.Registro, i.Registro, StringComparison.OrdinalIgnoreCase));
                if (cadastro != null && i.Classe != cadastro.Classe)
                {
                    i.Classe = cadastro.Classe;
                    classeInventarioAtualizada = true;
                }
                _inventario.Add(i);
            }
            // Grids are bound after the collections are filled. Further changes reach the grids
            // through ObservableCollection notifications.
            GridInventario.ItemsSource=_inventario; GridMovimentos.ItemsSource=_movimentos; GridCadastros.ItemsSource=_cadastros; GridEnvios.ItemsSource=_envios;
            foreach (var e in envios)
            {
                // The hash shown for each row is recomputed from the stored upload and query
                // responses instead of taken from the row as loaded.
                e.Hash = ExtrairHashConfirmado(e);
                _envios.Add(e);
            }
            // Cleared only now, after every control that raises header change events has its final
            // value.
            _carregandoInventario=false;
            // PersistirInventario is called directly and does not check the flag. It rewrites the
            // stored inventory with the classes reconciled above.
            if (classeInventarioAtualizada) PersistirInventario();
            AtualizarStatusUltimoEnvioVisual();
            AtualizarResumo();
            // Login validation and status polling are network calls, so they wait until the window
            // is shown instead of running in the constructor.
            Loaded += SngpcWindow_Loaded;
            // The report period defaults to the first day of the current month through today.
            DtRelatorioInicio.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DtRelatorioFim.SelectedDate = DateTime.Today;
            
        }
        /// <summary>
        /// Runs once per window. It checks the credentials, validates the login, marks successful
        /// sends whose upload response has no hash as unconfirmed, then polls each remaining send
        /// that has a hash, one at a time, and ends with a coloured summary. Each poll result is
        /// saved to the database and to a log file before the next poll starts.
        /// </summary>
        private async void SngpcWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_consultaStatusIniciada) return;
            _consultaStatusIniciada = true;

            // Without both credentials nothing is sent to the agency; the status card shows a
            // warning and the summary explains what to configure.
            if (string.IsNullOrWhiteSpace(TxtEmail.Text) || string.IsNullOrWhiteSpace(TxtSenha.Password))
            {
                DefinirStatusIntegracao("Credenciais SNGPC não configuradas", false);
                PainelResumoConsulta.Visibility = Visibility.Visible;
                DefinirResumoConsulta("Configure as credenciais do SNGPC para validar o login e consultar os envios na Anvisa.");
                return;
            }

            // A failed login has already updated the status card, the summary and the log, so the
            // handler just stops.
            if (!await ValidarLoginAoAbrirAsync()) return;

            // Sends that look successful but whose upload response carries no file hash cannot be
            // queried. Each one is marked "Envio sem confirmação" and saved, which also removes it
            // from the polling queue, because EhEnvioAguardandoConsulta needs a hash.
            var enviosSemHash = _envios
                .Where(envio => EhEnvioBemSucedidoAguardandoValidacao(envio) &&
                                !SngpcApiClient.TryExtractFileHash(envio.Resposta, out _))
                .ToArray();
            foreach (var envio in enviosSemHash)
            {
                envio.Status = "Envio sem confirmação";
                envio.ConsultaErro = "A resposta do upload não trouxe o hash da Anvisa. O arquivo não será consultado até haver um identificador confirmado.";
                _db.AtualizarStatusEnvioSngpc(envio.Id, envio.Status, envio.ConsultaErro);
            }

            // Collects every unconfirmed send without a hash, including those just marked above
            // and those marked in earlier sessions. It is evaluated after the loop above, so it
            // sees the new statuses.
            var enviosParaVerificar = _envios
                .Where(envio => envio.Tipo is "Envio do inventário" or "Envio de movimentações" &&
                                envio.Status == "Envio sem confirmação" &&
                                !SngpcApiClient.TryExtractFileHash(envio.Resposta, out _))
                .ToArray();
            // The rows just marked appear in both arrays, so DistinctBy on Id keeps each one once.
            // For example, 2 newly marked rows and 1 older row give arrays of 2 and 3, and 3
            // distinct rows.
            var enviosSemConfirmacao = enviosSemHash.Concat(enviosParaVerificar)
                .DistinctBy(envio => envio.Id)
                .ToArray();
            // The history is newest first, so Reverse polls oldest first. Accepted movement sends
            // then move the period forward in order, and the newest validated end date is applied
            // last.
            var enviosParaConsultar = _envios.Where(EhEnvioAguardandoConsulta).Reverse().ToArray();
            AtualizarStatusUltimoEnvioVisual();
            GridEnvios.Items.Refresh();

            // With nothing to poll, the summary is green only when no unconfirmed sends were
            // found; otherwise it is a warning telling the user to check them.
            if (enviosParaConsultar.Length == 0)
            {
                PainelResumoConsulta.Visibility = Visibility.Visible;
                DefinirResumoConsulta(enviosSemConfirmacao.Length > 0
                    ? $"Login validado. {enviosSemConfirmacao.Length} envio(s) sem confirmação da Anvisa foram ignorados porque não têm hash. Confira os detalhes antes de reenviar."
                    : "Login validado. Não há envios confirmados aguardando validação da Anvisa.", enviosSemConfirmacao.Length == 0);
                return;
            }

            PainelResumoConsulta.Visibility = Visibility.Visible;
            var aceitos = 0;
            var rejeitados = 0;
            var pendentes = 0;
            var semCnpj = 0;
            var falhasConsulta = 0;
            var respostasDesconhecidas = 0;
            // Polls run one after another with await, so the status text can show "n of total"
            // progress and each result is saved before the next request.
            for (var indice = 0; indice < enviosParaConsultar.Length; indice++)
            {
                var envio = enviosParaConsultar[indice];
                DefinirStatusIntegracao($"Consultando Anvisa ({indice + 1}/{enviosParaConsultar.Length})...", false);
                DefinirResumoConsulta($"Consultando o status de {indice + 1} de {enviosParaConsultar.Length} envio(s)...");
                AtualizarStatusUltimoEnvioVisual();

                // Prefers the CNPJ stored on the row and falls back to cnpjEmissor in the saved
                // request XML. Each value counts only when it has exactly 14 digits.
                var cnpj = NormalizarCnpj(envio.Cnpj) ?? ExtrairCnpjEnvio(envio.RequisicaoXml);
                // The queue filter already required a hash; this call only extracts its value.
                if (!SngpcApiClient.TryExtractFileHash(envio.Resposta, out var hash))
                {
                    continue;
                }

                // Without a CNPJ the query cannot be built. The status is left as it was, only an
                // explanatory note is saved and logged, and the row is counted apart from
                // communication failures.
                if (string.IsNullOrWhiteSpace(cnpj))
                {
                    semCnpj++;
                    envio.ConsultaErro = "O envio foi aceito para processamento, mas o CNPJ não foi encontrado no XML salvo.";
                    PersistirResultadoConsulta(envio, envio.Status, envio.ConsultaResposta, envio.ConsultaErro);
                    GravarLogConsulta(envio, envio.Status, null, envio.ConsultaErro);
                    continue;
                }

                // CNPJ and hash are written to the row and to the database before the query, so
                // they are kept even if the query throws.
                envio.Cnpj = cnpj;
                envio.Hash = hash;
                _db.AtualizarIdentificacaoEnvioSngpc(envio.Id, cnpj, hash);
                try
                {
                    // The status changes only on a successful reply: Accepted becomes "Aceito",
                    // Rejected becomes "Rejeitado" and Processed becomes "Aguardando validação".
                    // Any other result keeps the current status, except an old "Processado", which
                    // becomes "Aguardando validação".
                    var consulta = await SNGPCWS.ConsultarArquivoXmlSngpcApiAsync(TxtEmail.Text.Trim(), TxtSenha.Password, cnpj, hash);
                    // Nunca rebaixe um resultado confirmado da operação anterior para pendente ao consultar novamente.
                    var status = consulta.Status switch
                    {
                        SngpcFileStatus.Accepted when consulta.Success => "Aceito",
                        SngpcFileStatus.Rejected when consulta.Success => "Rejeitado",
                        SngpcFileStatus.Processed when consulta.Success => "Aguardando validação",
                        _ when envio.Status == "Processado" => "Aguardando validação",
                        _ => envio.Status
                    };
                    // On failure, the detailed error is used, or the message when there are no
                    // details. A successful reply with NoStatus gets a note that the file stays
                    // pending. Any other successful reply gives null, which clears an earlier note
                    // when saved.
                    var erroConsulta = !consulta.Success
                        ? consulta.ErrorDetails ?? consulta.Message
                        : consulta.Status == SngpcFileStatus.NoStatus
                            ? "A Anvisa respondeu, mas ainda não confirmou se o arquivo foi aceito ou rejeitado. Ele continuará pendente para nova consulta."
                            : null;
                    // Response and note are stripped of the current credentials before they are
                    // stored or shown.
                    envio.ConsultaResposta = SanitizarLogSngpc(consulta.ResponseBody);
                    envio.ConsultaErro = SanitizarLogSngpc(erroConsulta);
                    envio.Status = status;
                    PersistirResultadoConsulta(envio, status, envio.ConsultaResposta, envio.ConsultaErro);
                    GravarLogConsulta(envio, status, envio.ConsultaResposta, envio.ConsultaErro);
                    AtualizarStatusUltimoEnvioVisual();

                    // Only a successful Accepted reply for a movement send moves the period
                    // forward. Its end date comes from the API reply or, if absent, from dataFim
                    // in the saved request XML; when neither parses, the period is left as it is.
                    if (!consulta.Success)
                    {
                        falhasConsulta++;
                    }
                    else if (consulta.Status == SngpcFileStatus.Accepted)
                    {
                        aceitos++;
                        if (envio.Tipo == "Envio de movimentações" &&
                            (consulta.ValidatedMovementEndDate ?? ExtrairDataFimEnvio(envio.RequisicaoXml)) is DateTime dataFim)
                        {
                            AtualizarPeriodoComDataFimValidada(dataFim);
                        }
                    }
                    else if (consulta.Status == SngpcFileStatus.Rejected) rejeitados++;
                    else if (consulta.Status == SngpcFileStatus.Processed) pendentes++;
                    else respostasDesconhecidas++;
                }
                catch (Exception ex)
                {
                    // A thrown query keeps the row's status and saves only the sanitized exception
                    // text as its note, so the row stays in the queue for the next opening.
                    falhasConsulta++;
                    envio.ConsultaErro = SanitizarLogSngpc(ex.ToString());
                    PersistirResultadoConsulta(envio, envio.Status, envio.ConsultaResposta, envio.ConsultaErro);
                    GravarLogConsulta(envio, envio.Status, envio.ConsultaResposta, envio.ConsultaErro);
                    AtualizarStatusUltimoEnvioVisual();
                }
                GridEnvios.Items.Refresh();
            }

            // Pending is recounted from the final statuses, replacing the loop counter. A row
            // whose query failed or returned NoStatus keeps a waiting status and so counts here
            // too. For example, 1 accepted, 1 failed and 1 NoStatus give 2 pending.
            pendentes = enviosParaConsultar.Count(envio => envio.Status is "Aguardando validação" or "Processado" or "Enviado");
            var mensagem = new System.Text.StringBuilder("Consulta de envios concluída.");
            mensagem.AppendLine().Append($"Aceitos: {aceitos} · Rejeitados: {rejeitados} · Aguardando: {pendentes}.");
            if (respostasDesconhecidas > 0)
                mensagem.AppendLine().Append($"A Anvisa ainda não confirmou o resultado de {respostasDesconhecidas} arquivo(s); eles permanecem pendentes para nova consulta.");
            if (falhasConsulta > 0)
                mensagem.AppendLine().Append($"Não foi possível consultar {falhasConsulta} arquivo(s) por falha de comunicação; tente novamente ao reabrir o SNGPC.");
            if (enviosSemConfirmacao.Length > 0)
                mensagem.AppendLine().Append($"{enviosSemConfirmacao.Length} envio(s) sem confirmação da Anvisa não foram consultados, pois não têm hash. Confira o retorno antes de tentar novamente.");
            if (semCnpj > 0)
                mensagem.AppendLine().Append($"{semCnpj} envio(s) não foram consultados porque o CNPJ não foi encontrado no XML salvo.");
            // The summary is green only when every polled send was accepted and nothing was
            // skipped. It is red when there were rejections, communication failures or missing
            // CNPJs, and a warning otherwise.
            var bemSucedida = rejeitados == 0 && pendentes == 0 && falhasConsulta == 0 &&
                              respostasDesconhecidas == 0 && enviosSemConfirmacao.Length == 0 && semCnpj == 0;
            DefinirResumoConsulta(mensagem.ToString(), bemSucedida, rejeitados > 0 || falhasConsulta > 0 || semCnpj > 0);
            DefinirStatusIntegracao(falhasConsulta > 0 ? "Login válido · consulta com falhas" : "Login SNGPC validado", falhasConsulta == 0, falhasConsulta > 0);
            // The result box repeats the summary so it is also visible on the send tab.
            TxtResultadoEnvio.Text = TxtResumoConsulta.Text;
        }

        /// <summary>
        /// Returns true only when the API reports success. Both a failed reply and a thrown
        /// exception show red status, open the summary panel and log the attempt, and the logged
        /// request text is a fixed description that never contains the credentials.
        /// </summary>
        private async Task<bool> ValidarLoginAoAbrirAsync()
        {
            DefinirStatusIntegracao("Validando login SNGPC...", false);
            try
            {
                var result = await SNGPCWS.ValidarUsuarioApiAsync(TxtEmail.Text.Trim(), TxtSenha.Password);
                if (!result.Success)
                {
                    DefinirStatusIntegracao("Falha na validação do login", false, true);
                    PainelResumoConsulta.Visibility = Visibility.Visible;
                    DefinirResumoConsulta($"Não foi possível validar o login SNGPC. Confira as credenciais e a conexão com a Anvisa. {result.Message}", false, true);
                    GravarLogValidacaoAbertura("Falha", "POST /v1/Authentication/GetToken (credenciais omitidas)", result.ResponseBody, result.ErrorDetails);
                    return false;
                }

                TxtAcesso.Text = "Validado";
                DefinirStatusIntegracao("Login SNGPC validado", true);
                GravarLogValidacaoAbertura("Validado", "POST /v1/Authentication/GetToken (credenciais omitidas)", result.ResponseBody, null);
                return true;
            }
            catch (Exception ex)
            {
                DefinirStatusIntegracao("Erro ao validar login SNGPC", false, true);
                PainelResumoConsulta.Visibility = Visibility.Visible;
                DefinirResumoConsulta($"Não foi possível validar o login SNGPC. Confira a conexão e tente novamente. {ex.Message}", false, true);
                GravarLogValidacaoAbertura("Falha", "POST /v1/Authentication/GetToken (credenciais omitidas)", null, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Logging here must not stop the window from opening, so any failure to write the log file
        /// is ignored.
        /// </summary>
        private void GravarLogValidacaoAbertura(string status, string requisicao, string? resposta, string? erro)
        {
            try
            {
                GravarLogArquivoSngpc("Validação automática de login ao abrir SNGPC", status,
                    requisicao, SanitizarLogSngpc(resposta), SanitizarLogSngpc(erro));
            }
            catch { }
        }

        /// <summary>
        /// Error wins over success. Error uses the Error brush with a fixed light red card, success
        /// uses the Sucesso brushes, and anything else uses the Aviso brushes. The indicator and
        /// the text always share one colour.
        /// </summary>
        private void DefinirStatusIntegracao(string mensagem, bool sucesso, bool erro = false)
        {
            TxtStatusIntegracao.Text = mensagem;
            var cor = (Brush)FindResource(erro ? "Error" : sucesso ? "Sucesso" : "Aviso");
            CardStatusIntegracao.Background = erro
                ? new SolidColorBrush(Color.FromRgb(255, 235, 238))
                : (Brush)FindResource(sucesso ? "SucessoSoft" : "AvisoSoft");
            IndicadorStatusIntegracao.Fill = cor;
            TxtStatusIntegracao.Foreground = cor;
        }

        /// <summary>
        /// Same colour rules as the status card, applied to the summary panel's background, border
        /// and text. Error uses fixed light red shades for the background and border.
        /// </summary>
        private void DefinirResumoConsulta(string mensagem, bool sucesso = false, bool erro = false)
        {
            TxtResumoConsulta.Text = mensagem;
            PainelResumoConsulta.Background = erro
                ? new SolidColorBrush(Color.FromRgb(255, 235, 238))
                : (Brush)FindResource(sucesso ? "SucessoSoft" : "AvisoSoft");
            PainelResumoConsulta.BorderBrush = erro
                ? new SolidColorBrush(Color.FromRgb(245, 198, 203))
                : (Brush)FindResource(sucesso ? "Sucesso" : "Aviso");
            TxtResumoConsulta.Foreground = (Brush)FindResource(erro ? "Error" : sucesso ? "Sucesso" : "Aviso");
        }

        /// <summary>
        /// A send is queued for polling when it is an inventory or movement send with a waiting
        /// status and its upload response yields a file hash.
        /// </summary>
        private static bool EhEnvioAguardandoConsulta(SngpcEnvioLinha envio)
            => EhEnvioBemSucedidoAguardandoValidacao(envio) &&
               SngpcApiClient.TryExtractFileHash(envio.Resposta, out _);

        /// <summary>
        /// "Processado" and "Enviado" are accepted here along with "Aguardando validação", so rows
        /// stored with those statuses are still treated as waiting.
        /// </summary>
        private static bool EhEnvioBemSucedidoAguardandoValidacao(SngpcEnvioLinha envio)
            => envio.Tipo is "Envio do inventário" or "Envio de movimentações" &&
               envio.Status is "Aguardando validação" or "Processado" or "Enviado";

        /// <summary>
        /// The upload response is tried first and the status query response second. Null means
        /// neither contains a hash.
        /// </summary>
        private static string? ExtrairHashConfirmado(SngpcEnvioLinha envio)
            => SngpcApiClient.TryExtractFileHash(envio.Resposta, out var hash) ? hash
                : SngpcApiClient.TryExtractFileHash(envio.ConsultaResposta, out var consultaHash) ? consultaHash
                : null;

        /// <summary>
        /// Shows the card for the first inventory or movement row, which is the latest because the
        /// history is newest first. Other row types, such as generated files or login validation,
        /// never appear here, and with no such row the card is hidden.
        /// </summary>
        private void AtualizarStatusUltimoEnvioVisual()
        {
            var ultimoEnvio = _envios.FirstOrDefault(item => item.Tipo is "Envio do inventário" or "Envio de movimentações");
            if (ultimoEnvio == null)
            {
                CardStatusUltimoArquivo.Visibility = Visibility.Collapsed;
                return;
            }

            // Resolved CNPJ and hash are written back to the row. The database copy is updated
            // only for a stored row (Id above 0) when both values are present, and a failure there
            // is ignored so the card still renders.
            var cnpjConsulta = NormalizarCnpj(ultimoEnvio.Cnpj) ?? ExtrairCnpjEnvio(ultimoEnvio.RequisicaoXml);
            var hash = ExtrairHashConfirmado(ultimoEnvio);
            ultimoEnvio.Cnpj = cnpjConsulta;
            ultimoEnvio.Hash = hash;
            if (ultimoEnvio.Id > 0 && !string.IsNullOrWhiteSpace(cnpjConsulta) && !string.IsNullOrWhiteSpace(hash))
            {
                try { _db.AtualizarIdentificacaoEnvioSngpc(ultimoEnvio.Id, cnpjConsulta, hash); }
                catch { }
            }

            CardStatusUltimoArquivo.Visibility = Visibility.Visible;
            // Each waiting status shares one message. Any status not listed is shown as it stands
            // after a generic prefix.
            TxtStatusArquivoAnvisa.Text = ultimoEnvio.Status switch
            {
                "Aceito" => "Último arquivo aceito pela Anvisa",
                "Rejeitado" => "Último arquivo rejeitado pela Anvisa",
                "Aguardando validação" or "Processado" or "Enviado" => "Aguardando validação da Anvisa",
                "Envio sem confirmação" => "Último envio sem confirmação da Anvisa",
                "Falha" => "Falha ao enviar o último arquivo",
                _ => "Último arquivo: " + ultimoEnvio.Status
            };
            TxtDatasUltimoEnvio.Text = ExtrairDatasEnvio(ultimoEnvio.RequisicaoXml);
            TxtHashUltimoEnvio.Text = string.IsNullOrWhiteSpace(hash)
                ? "Hash Anvisa: não retornado" : "Hash Anvisa: " + hash;

            // Accepted is green, rejected or failed is red, and every other status is a warning.
            if (ultimoEnvio.Status == "Aceito")
            {
                CardStatusUltimoArquivo.Background = (Brush)FindResource("SucessoSoft");
                TxtStatusArquivoAnvisa.Foreground = (Brush)FindResource("Sucesso");
            }
            else if (ultimoEnvio.Status is "Rejeitado" or "Falha")
            {
                CardStatusUltimoArquivo.Background = new SolidColorBrush(Color.FromRgb(255, 235, 238));
                TxtStatusArquivoAnvisa.Foreground = (Brush)FindResource("Error");
            }
            else
            {
                CardStatusUltimoArquivo.Background = (Brush)FindResource("AvisoSoft");
                TxtStatusArquivoAnvisa.Foreground = (Brush)FindResource("Aviso");
            }
        }

        /// <summary>
        /// Saves the query outcome for the row; the in-memory row must be updated separately by the
        /// caller.
        /// </summary>
        private void PersistirResultadoConsulta(SngpcEnvioLinha envio, string status, string? resposta, string? erro)
            => _db.AtualizarConsultaEnvioSngpc(envio.Id, status, resposta, erro);

        /// <summary>
        /// The request line is a path template with placeholders, so the log never holds the real
        /// email, CNPJ or hash in it. Log write failures are ignored so polling continues.
        /// </summary>
        private void GravarLogConsulta(SngpcEnvioLinha envio, string status, string? resposta, string? erro)
        {
            try
            {
                GravarLogArquivoSngpc("Consulta de status - " + envio.Tipo, status,
                    "GET /v1/FileXml/ConsultaDadosArquivoXml/{email}/{cnpj}/{hash}",
                    SanitizarLogSngpc(resposta), SanitizarLogSngpc(erro));
            }
            catch { }
        }

        /// <summary>
        /// Takes the first element named cnpjEmissor at any depth. It compares only the local name
        /// case-insensitively, so namespaces and prefixes do not matter. Malformed XML and values
        /// without exactly 14 digits both give null.
        /// </summary>
        private static string? ExtrairCnpjEnvio(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                var cnpj = XDocument.Parse(xml).Descendants()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, "cnpjEmissor", StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                return NormalizarCnpj(cnpj);
            }
            catch (XmlException) { return null; }
        }

        /// <summary>
        /// Só os dígitos do CNPJ; null quando vazio ou sem os 14 dígitos, para o chamador cair no
        /// cnpjEmissor do XML salvo.
        /// </summary>
        private static string? NormalizarCnpj(string? cnpj)
        {
            // Keeps only the ASCII digits 0-9. A CNPJ typed with dots, slash and dash keeps its 14
            // digits, while a value with 13 or 15 digits gives null.
            var digitos = new string((cnpj ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
            return digitos.Length == 14 ? digitos : null;
        }

        /// <summary>
        /// Reads the first dataFim element at any depth, parses it with the invariant culture and
        /// drops the time part. A missing, unparsable or malformed value gives null.
        /// </summary>
        private static DateTime? ExtrairDataFimEnvio(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                var valor = XDocument.Parse(xml).Descendants()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, "dataFim", StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                return DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
                    ? data.Date : null;
            }
            catch (XmlException) { return null; }
        }

        /// <summary>
        /// Looks only at direct children of the first cabecalho element. A valid dataInicio and
        /// dataFim give a period line; otherwise a valid data gives the inventory date line, so
        /// movement and inventory headers are both covered.
        /// </summary>
        private static string ExtrairDatasEnvio(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return "Datas: não disponíveis";
            try
            {
                var cabecalho = XDocument.Parse(xml).Descendants()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, "cabecalho", StringComparison.OrdinalIgnoreCase));
                if (cabecalho == null) return "Datas: não disponíveis";
                var inicio = cabecalho.Elements().FirstOrDefault(item => string.Equals(item.Name.LocalName, "dataInicio", StringComparison.OrdinalIgnoreCase))?.Value;
                var fim = cabecalho.Elements().FirstOrDefault(item => string.Equals(item.Name.LocalName, "dataFim", StringComparison.OrdinalIgnoreCase))?.Value;
                if (DateTime.TryParse(inicio, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataInicio) &&
                    DateTime.TryParse(fim, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataFim))
                    return $"Período: {dataInicio:dd/MM/yyyy} a {dataFim:dd/MM/yyyy}";
                return DateTime.TryParse(cabecalho.Elements().FirstOrDefault(item => string.Equals(item.Name.LocalName, "data", StringComparison.OrdinalIgnoreCase))?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
                    ? $"Data do inventário: {data:dd/MM/yyyy}" : "Datas: não disponíveis";
            }
            catch (XmlException) { return "Datas: não disponíveis"; }
        }

        /// <summary>
        /// Only movements with Status "Pendente" are counted as pending. The footer shows totals
        /// once either the inventory or the movement list has any entry.
        /// </summary>
        private void AtualizarResumo()
        {
            TxtQtdProdutos.Text = _cadastros.Count.ToString();
            TxtQtdMovimentos.Text = _movimentos.Count(m => m.Status == "Pendente").ToString();
            TxtSituacaoInventario.Text = _inventario.Count == 0 ? "Não preparado" : _inventario.Count + " itens";
            TxtSemEnvios.Visibility = _envios.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtRodape.Text = _inventario.Count == 0 && _movimentos.Count == 0 ? "Nenhuma alteração pendente" : $"{_inventario.Count} itens no inventário · {_movimentos.Count(m=>m.Status=="Pendente")} movimentações pendentes";
        }

        /// <summary>
        /// Validation order is quantity, then product, then lot, and only the first problem is
        /// reported. The line copies Registro and Classe from the selected product, so a later
        /// class change in the register does not reach it until the next reload re-syncs it.
        /// </summary>
        private void AdicionarInventario_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarNumero(TxtInvQuantidade.Text, out var qtd)) { DialogHelper.Aviso(this, "Inventário", "Informe uma quantidade válida."); return; }
            if (CbInvProduto.SelectedItem is not SngpcCadastroLinha cadastroSelecionado) { DialogHelper.Aviso(this, "Inventário", "Selecione um produto cadastrado."); return; }
            if (string.IsNullOrWhiteSpace(TxtInvLote.Text)) { DialogHelper.Aviso(this, "Inventário", "Informe o número do lote."); return; }
            _inventario.Add(new SngpcInventarioLinha
            {
                Registro = cadastroSelecionado.Registro,
                Lote = TxtInvLote.Text.Trim(),
                Quantidade = qtd,
                Classe = cadastroSelecionado.Classe
            });
            PersistirInventario();
            TxtInvLote.Clear(); TxtInvQuantidade.Clear(); AtualizarResumo();
        }

        /// <summary>
        /// Clears the whole inventory with no confirmation and saves the empty list at once.
        /// </summary>
        private void LimparInventario_Click(object sender, RoutedEventArgs e)
        {
            _inventario.Clear();
            PersistirInventario();
            AtualizarResumo();
        }

        /// <summary>
        /// Only the single selected row is removed; with no selection the user gets a warning and
        /// nothing is saved.
        /// </summary>
        private void RemoverInventario_Click(object sender, RoutedEventArgs e)
        {
            if (GridInventario.SelectedItem is SngpcInventarioLinha item)
            {
                _inventario.Remove(item);
                PersistirInventario();
                AtualizarResumo();
            }
            else DialogHelper.Aviso(this, "Inventário", "Selecione um produto para remover.");
        }

        /// <summary>
        /// Shared change handler for the inventory header fields. It saves the header with the
        /// current lines, but not while the constructor is still assigning the saved values.
        /// </summary>
        private void CabecalhoInventario_Changed(object sender, RoutedEventArgs e)
        {
            if (!_carregandoInventario) PersistirInventario();
        }

        /// <summary>
        /// A missing date is saved as today. The header text is saved as typed, while
        /// CriarInventario trims it when building the XML.
        /// </summary>
        private void PersistirInventario()
        {
            _db.SalvarInventarioSngpc(TxtInventarioCnpj.Text, TxtInventarioCpf.Text, DtInventario.SelectedDate ?? DateTime.Today, _inventario);
        }

        /// <summary>
        /// Checks that there are lines and header fields, saves, serializes and writes the XML to
        /// the user's Documents folder. The file name carries the inventory date, so a second
        /// generation for the same date overwrites the file. The history row uses type
        /// "Inventário", which is neither send type, so it is never polled nor shown on the
        /// last-send card.
        /// </summary>
        private void GerarInventario_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_inventario.Count == 0) throw new InvalidOperationException("Adicione pelo menos um medicamento ao inventário.");
                if (string.IsNullOrWhiteSpace(TxtInventarioCnpj.Text) || string.IsNullOrWhiteSpace(TxtInventarioCpf.Text))
                    throw new InvalidOperationException("Preencha CNPJ emissor e CPF transmissor.");
                PersistirInventario();
                var xml = Serialization.ClassToXml(CriarInventario(), true);
                var caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"Inventario_SNGPC_{DtInventario.SelectedDate:yyyyMMdd}.xml");
                File.WriteAllText(caminho, xml);
                TxtResultadoEnvio.Text = "XML gerado com sucesso: " + caminho;
                TxtSituacaoInventario.Text = "XML gerado";
                RegistrarEnvioSngpc("Inventário", "Gerado", caminho, xml, null, null);
            }
            catch (Exception ex)
            {
                DialogHelper.Erro(this, "Inventário", ex.Message);
            }
        }

        /// <summary>
        /// Building can throw: an unknown class fails in MapearClasseTerapeutica and a bad
        /// registration number fails in NormalizarRegistroMS. Quantities go through
        /// decimal.ToInt32, which drops the fraction, so 2.7 becomes 2. Every line is sent as units
        /// and the supply list is always empty.
        /// </summary>
        private Inventario CriarInventario() => new()
        {
            Cabecalho = new InventarioCabecalho { CnpjEmissor = TxtInventarioCnpj.Text.Trim(), CpfTransmissor = TxtInventarioCpf.Text.Trim(), Data = DtInventario.SelectedDate ?? DateTime.Today },
            Corpo = new InventarioCorpo
            {
                Medicamentos = _inventario.Select(item => new MedicamentoInventario
                {
                    MedicamentoEntrada = new MedicamentoEntrada
                    {
                        ClasseTerapeutica = MapearClasseTerapeutica(item.Classe),
                        RegistroMSMedicamento = NormalizarRegistroMS(item.Registro),
                        NumeroLoteMedicamento = item.Lote,
                        QuantidadeMedicamento = decimal.ToInt32(item.Quantidade),
                        UnidadeMedidaMedicamento = UnidadeMedidaMedicamento.Unidade
                    }
                }).ToArray(),
                Insumos = Array.Empty<InsumoInventario>()
            }
        };

        /// <summary>
        /// Mensagem de movimentação sem operações para o período escolhido, com o CNPJ e o CPF do
        /// cabeçalho do inventário. Sem início ou fim do período, lança, e ExecutarSngpcAsync registra
        /// a falha.
        /// </summary>
        private MovimentacaoSngpc CriarMovimentacaoVazia()
        {
            if (DtMovimentoInicio.SelectedDate is not DateTime inicio || DtMovimentoFim.SelectedDate is not DateTime fim)
                throw new InvalidOperationException("Informe o início e o fim do período da movimentação.");
            // Both dates are reduced to their date part so no time of day reaches the header. The
            // body is created with no operations.
            return new MovimentacaoSngpc
            {
                Cabecalho = new MovimentacaoCabecalho { CnpjEmissor = TxtInventarioCnpj.Text.Trim(), CpfTransmissor = TxtInventarioCpf.Text.Trim(), DataInicio = inicio.Date, DataFim = fim.Date },
                Corpo = new MovimentacaoCorpo()
            };
        }

        /// <summary>
        /// The date is stored as a dd/MM/yyyy string, which the report parses back with the same
        /// format. Code and lot are not checked, a type missing from the combo is saved as
        /// "Movimentação", and each entry is saved as soon as it is added, with status "Pendente".
        /// </summary>
        private void AdicionarMovimento_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarNumero(TxtMovQuantidade.Text, out var qtd)) { DialogHelper.Aviso(this, "Movimentação", "Informe uma quantidade válida."); return; }
            var tipo = (CbTipoMovimento.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Movimentação";
            var movimento = new SngpcMovimentoLinha { Tipo = tipo, Data = (DtMovimento.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy"), Codigo = TxtMovCodigo.Text.Trim(), Lote = TxtMovLote.Text.Trim(), Quantidade = qtd, Status = "Pendente" };
            _movimentos.Add(movimento);
            _db.SalvarMovimentacaoSngpc(movimento);
            TxtMovCodigo.Clear(); TxtMovLote.Clear(); TxtMovQuantidade.Clear(); AtualizarResumo();
        }

        /// <summary>
        /// Saves through the database, then inserts the product or updates the existing in-memory
        /// entry with the exact, case-sensitive Registro. The product is then selected in the
        /// inventory combo so it is ready for the next inventory line.
        /// </summary>
        private void SalvarCadastro_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtCadastroRegistro.Text) || string.IsNullOrWhiteSpace(TxtCadastroNome.Text))
            { DialogHelper.Aviso(this, "Cadastro", "Informe o registro MS e o nome do produto."); return; }
            var classe = (CbCadastroClasse.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Controle especial";
            var cadastro = new SngpcCadastroLinha { Registro = TxtCadastroRegistro.Text.Trim(), Nome = TxtCadastroNome.Text.Trim(), Classe = classe };
            _db.SalvarCadastroSngpc(cadastro.Registro, cadastro.Nome, cadastro.Classe);
            var existente = _cadastros.FirstOrDefault(c => c.Registro == cadastro.Registro);
            if (existente == null) _cadastros.Add(cadastro);
            else { existente.Nome = cadastro.Nome; existente.Classe = cadastro.Classe; }
            CbInvProduto.IsEnabled = _cadastros.Count > 0; CbInvProduto.SelectedItem = existente ?? cadastro;
            TxtInventarioSemProdutos.Visibility = _cadastros.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtCadastroRegistro.Clear(); TxtCadastroNome.Clear(); AtualizarResumo();
        }

        /// <summary>
        /// Login validation goes through ExecutarSngpcAsync with no request text, so its history
        /// row stores no XML and it becomes "Processado" on success.
        /// </summary>
        private async void ValidarUsuario_Click(object sender, RoutedEventArgs e) => await ExecutarSngpcAsync("Validação", () => SNGPCWS.ValidarUsuarioApiAsync(TxtEmail.Text.Trim(), TxtSenha.Password));

        /// <summary>
        /// The inventory is built and serialized once, and both callbacks share the result.
        /// ExecutarSngpcAsync calls the request callback first, inside its try block, so an invalid
        /// class or registration number ends as a logged "Falha" row with an error dialog.
        /// </summary>
        private async void EnviarInventario_Click(object sender, RoutedEventArgs e)
        {
            Inventario? inventario = null;
            string? xmlInventario = null;
            await ExecutarSngpcAsync("Envio do inventário", async () =>
            {
                inventario ??= CriarInventario();
                xmlInventario ??= SerializarInventarioParaLog(inventario);
                return await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(
                    TxtEmail.Text.Trim(), TxtSenha.Password, xmlInventario);
            }, () =>
            {
                inventario ??= CriarInventario();
                xmlInventario ??= SerializarInventarioParaLog(inventario);
                return xmlInventario;
            });
        }

        /// <summary>
        /// Same lazy pattern as the inventory send. A missing start or end date throws from
        /// CriarMovimentacaoVazia inside ExecutarSngpcAsync, and that failure is recorded in the
        /// history.
        /// </summary>
        private async void EnviarMovimentacao_Click(object sender, RoutedEventArgs e)
        {
            MovimentacaoSngpc? movimentacao = null;
            string? xmlMovimentacao = null;
            await ExecutarSngpcAsync("Envio de movimentações", async () =>
            {
                movimentacao ??= CriarMovimentacaoVazia();
                xmlMovimentacao ??= Serialization.ClassToXml(movimentacao, true);
                return await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(
                    TxtEmail.Text.Trim(), TxtSenha.Password, xmlMovimentacao);
            }, () =>
            {
                movimentacao ??= CriarMovimentacaoVazia();
                xmlMovimentacao ??= Serialization.ClassToXml(movimentacao, true);
                return xmlMovimentacao;
            });
        }

        /// <summary>
        /// Changing the last imported file's end date moves the next start to the following day,
        /// fits the end date and saves the new end date. Clearing it clears the start picker and
        /// saves nothing.
        /// </summary>
        private void UltimoArquivoFim_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_carregandoPeriodoMovimentacao) return;
            if (DtFimUltimoArquivo.SelectedDate is not DateTime dataFimImportada)
            {
                DtMovimentoInicio.SelectedDate = null;
                return;
            }

            var inicio = dataFimImportada.Date.AddDays(1);
            DtMovimentoInicio.SelectedDate = inicio;
            AjustarDataFimMovimentacao(inicio);
            _db.SalvarDataFimUltimoArquivoSngpc(dataFimImportada.Date);
        }

        /// <summary>
        /// Only a user change to the start date, with a start present, refits the end date. While
        /// the flag is up this does nothing.
        /// </summary>
        private void MovimentoPeriodo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_carregandoPeriodoMovimentacao || DtMovimentoInicio.SelectedDate is not DateTime inicio) return;
            AjustarDataFimMovimentacao(inicio.Date);
        }

        /// <summary>
        /// With no end date chosen, the start itself is used as the candidate end before
        /// NormalizeEndDate is applied.
        /// </summary>
        private void AjustarDataFimMovimentacao(DateTime dataInicio)
        {
            var dataFim = DtMovimentoFim.SelectedDate ?? dataInicio;
            DtMovimentoFim.SelectedDate = SngpcMovementPeriod.NormalizeEndDate(dataInicio, dataFim);
        }

        /// <summary>
        /// Used when the agency confirms an end date. The flag stays up while the pickers are set,
        /// so the change handlers do not repeat the work, and finally lowers it even if saving the
        /// date to the database throws.
        /// </summary>
        private void AtualizarPeriodoComDataFimValidada(DateTime dataFimValidada)
        {
            _carregandoPeriodoMovimentacao = true;
            try
            {
                var proximoInicio = dataFimValidada.Date.AddDays(1);
                DtFimUltimoArquivo.SelectedDate = dataFimValidada.Date;
                DtMovimentoInicio.SelectedDate = proximoInicio;
                AjustarDataFimMovimentacao(proximoInicio);
                _db.SalvarDataFimUltimoArquivoSngpc(dataFimValidada.Date);
            }
            finally
            {
                _carregandoPeriodoMovimentacao = false;
            }
        }

        /// <summary>
        /// Common path for login validation and both sends. It builds the request text, checks
        /// credentials, calls the API, sets the status from the reply and hash, saves credentials
        /// on success and always records a history row, with status "Falha" when anything throws.
        /// </summary>
        private async Task ExecutarSngpcAsync(
            string tipo, Func<Task<SngpcApiOperationResult>> operacao, Func<string>? obterRequisicao = null)
        {
            string? requisicao = null;
            string? resposta = null;
            string? cnpjEnvio = null;
            string? hashEnvio = null;
            try
            {
                // The request is built before the credential check, so a history row logged for
                // missing credentials still contains the XML that would have been sent.
                requisicao = obterRequisicao?.Invoke();
                if (tipo is "Envio do inventário" or "Envio de movimentações")
                    cnpjEnvio = ExtrairCnpjEnvio(requisicao);
                if (string.IsNullOrWhiteSpace(TxtEmail.Text) || string.IsNullOrWhiteSpace(TxtSenha.Password))
                    throw new InvalidOperationException("Informe e-mail e senha do SNGPC.");
                TxtStatusIntegracao.Text = "Aguardando Anvisa...";
                var result = await operacao();
                resposta = result.ResponseBody;
                // A hash is looked for only on successful inventory or movement sends; validation
                // replies never give one.
                if (result.Success &&
                    tipo is "Envio do inventário" or "Envio de movimentações" &&
                    SngpcApiClient.TryExtractFileHash(resposta, out var hash))
                    hashEnvio = hash;
                TxtResultadoEnvio.Text = result.Message;
                // A successful send without a hash is treated as unconfirmed: the result box shows
                // a warning followed by the raw reply, and the row is kept out of later polling.
                var confirmacaoAusente = result.Success &&
                    tipo is "Envio do inventário" or "Envio de movimentações" &&
                    hashEnvio == null;
                if (confirmacaoAusente)
                {
                    TxtResultadoEnvio.Text = "A API respondeu, mas não retornou o hash de confirmação. " +
                        "O arquivo não será consultado; confira o retorno antes de tentar novamente." +
                        (string.IsNullOrWhiteSpace(resposta) ? string.Empty : Environment.NewLine + resposta);
                }

                // When a movement send fails and the reply names the last validated end date, the
                // period is moved to start the day after it and the user is asked to send again.
                if (!result.Success && tipo == "Envio de movimentações" &&
                    SngpcApiClient.TryParseLastValidatedMovementEndDate(resposta, out var ultimaDataValidada))
                {
                    AtualizarPeriodoComDataFimValidada(ultimaDataValidada);
                    TxtResultadoEnvio.Text += Environment.NewLine +
                        $"Atualizei o período para iniciar em {DtMovimentoInicio.SelectedDate:dd/MM/yyyy}. Confira e envie novamente.";
                }

                TxtResultadoEnvio.Foreground = (Brush)FindResource(!result.Success ? "Error"
                    : confirmacaoAusente ? "Aviso"
                    : "Sucesso");
                if (confirmacaoAusente)
                    DefinirStatusIntegracao("Envio sem confirmação", false);
                else
                    TxtStatusIntegracao.Text = result.Success ? "API SNGPC pronta" : "Falha na operação";
                // Success with a hash gives "Aguardando validação", success without one gives
                // "Envio sem confirmação", a successful validation gives "Processado", and any
                // failed reply gives "Falha".
                var status = result.Success
                    ? tipo is "Envio do inventário" or "Envio de movimentações"
                        ? hashEnvio != null ? "Aguardando validação" : "Envio sem confirmação"
                        : "Processado"
                    : "Falha";
                // Credentials are saved only after a successful call, so mistyped values are not
                // kept.
                if (result.Success)
                {
                    _db.SalvarCredenciaisSngpc(TxtEmail.Text.Trim(), TxtSenha.Password);
                    TxtAcesso.Text = tipo == "Validação" ? "Validado" : confirmacaoAusente ? "Não confirmado" : "Enviado";
                }
                // The reply and the hash are stored with the row, which lets polling find the hash
                // in the stored upload response later.
                RegistrarEnvioSngpc(tipo, status, null, requisicao, resposta, result.ErrorDetails, cnpjEnvio, hashEnvio);
                AtualizarResumo();
            }
            catch (Exception ex)
            {
                TxtStatusIntegracao.Text = "Erro de comunicação";
                TxtResultadoEnvio.Text = ex.Message;
                TxtResultadoEnvio.Foreground = (Brush)FindResource("Error");
                // The exception text is stripped of the credentials before it is stored, and the
                // CNPJ and hash found so far are kept on the row.
                RegistrarEnvioSngpc(tipo, "Falha", null, requisicao, resposta, SanitizarLogSngpc(ex.ToString()), cnpjEnvio, hashEnvio);
                DialogHelper.Erro(this, "SNGPC", ex.Message);
            }
        }

        /// <summary>
        /// Strips the credentials from all three texts, writes the log file, then saves the
        /// database row and puts it at the top of the history. A failure in either write is
        /// reported in the status and result text and is not thrown, so callers always continue.
        /// </summary>
        private void RegistrarEnvioSngpc(string tipo, string status, string? caminhoArquivo, string? requisicao, string? resposta, string? erro, string? cnpj = null, string? hash = null)
        {
            requisicao = SanitizarLogSngpc(requisicao);
            resposta = SanitizarLogSngpc(resposta);
            erro = SanitizarLogSngpc(erro);

            string? erroArquivo = null;
            try
            {
                GravarLogArquivoSngpc(tipo, status, requisicao, resposta, erro);
            }
            catch (Exception ex)
            {
                erroArquivo = ex.Message;
            }

            try
            {
                // The returned Id is kept on the in-memory row so later status and identification
                // updates reach the same database record.
                var id = _db.SalvarEnvioSngpc(tipo, status, caminhoArquivo, requisicao, resposta, erro, cnpj, hash);

                // Inserted at index 0 to keep the history newest first. Rows beyond 30 are then
                // dropped from the end, matching the constructor's load limit.
                _envios.Insert(0, new SngpcEnvioLinha
                {
                    Id = id,
                    Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    Tipo = tipo,
                    Status = status,
                    CaminhoArquivo = caminhoArquivo,
                    RequisicaoXml = requisicao,
                    Resposta = resposta,
                    ErroDetalhado = erro,
                    Cnpj = cnpj,
                    Hash = hash
                });
                while (_envios.Count > 30) _envios.RemoveAt(_envios.Count - 1);
                AtualizarStatusUltimoEnvioVisual();
                AtualizarResumo();
            }
            catch (Exception ex)
            {
                TxtStatusIntegracao.Text = "Falha ao salvar o log";
                TxtResultadoEnvio.Text += Environment.NewLine + "Não foi possível persistir o log no banco: " + ex.Message;
            }

            // The file error is added after the database step so its message appears last in the
            // result box.
            if (!string.IsNullOrWhiteSpace(erroArquivo))
            {
                TxtStatusIntegracao.Text = "Falha ao salvar o arquivo de log";
                TxtResultadoEnvio.Text += Environment.NewLine + "Não foi possível gravar o log em C:\\ZalviNix\\Logs: " + erroArquivo;
            }
        }

        /// <summary>
        /// Each call creates a new file. The name combines a millisecond timestamp with a GUID, so
        /// two logs in the same millisecond still do not collide. Text is written as UTF-8 without
        /// a byte order mark, and empty sections are labelled instead of left blank.
        /// </summary>
        private static string GravarLogArquivoSngpc(string tipo, string status, string? requisicao, string? resposta, string? erro)
        {
            const string diretorioLog = "C:\\ZalviNix\\Logs";
            Directory.CreateDirectory(diretorioLog);
            var agora = DateTime.Now;
            var caminho = Path.Combine(diretorioLog, $"SNGPC_{agora:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.log");
            var conteudo = new System.Text.StringBuilder()
                .AppendLine("INTEGRAÇÃO SNGPC")
                .AppendLine($"Data/hora: {agora:yyyy-MM-dd HH:mm:ss.fff}")
                .AppendLine($"Tipo: {tipo}")
                .AppendLine($"Status: {status}")
                .AppendLine($"Diretório do log: {diretorioLog}")
                .AppendLine()
                .AppendLine("REQUISIÇÃO XML")
                .AppendLine(string.IsNullOrWhiteSpace(requisicao) ? "(não disponível)" : requisicao)
                .AppendLine()
                .AppendLine("RESPOSTA DA API")
                .AppendLine(string.IsNullOrWhiteSpace(resposta) ? "(não disponível)" : resposta)
                .AppendLine()
                .AppendLine("ERRO DETALHADO")
                .AppendLine(string.IsNullOrWhiteSpace(erro) ? "(nenhum)" : erro)
                .ToString();
            File.WriteAllText(caminho, conteudo, new System.Text.UTF8Encoding(false));
            return caminho;
        }

        /// <summary>
        /// Replaces the email currently in the field, ignoring case, and the password, matching
        /// case exactly. It uses the field values at the time of the call, so text holding other
        /// credentials is left as it is. Null stays null.
        /// </summary>
        private string? SanitizarLogSngpc(string? texto)
        {
            if (texto == null) return null;

            var email = TxtEmail.Text.Trim();
            var senha = TxtSenha.Password;

            if (!string.IsNullOrEmpty(email))
            {
                texto = texto.Replace(email, "[EMAIL REMOVIDO]", StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrEmpty(senha))
            {
                texto = texto.Replace(senha, "[SENHA REMOVIDA]", StringComparison.Ordinal);
            }

            return texto;
        }

        /// <summary>
        /// Inventory serialization used both for sending and for the logged request text, so both
        /// show the same XML.
        /// </summary>
        private static string SerializarInventarioParaLog(Inventario inventario) =>
            Serialization.ClassToXml(inventario, true);

        /// <summary>
        /// Sections are added in a fixed order, each only when it has text: send failure, query
        /// note, query reply, query time, upload reply, sent XML and file path. The hash comes from
        /// ExtrairHashConfirmado, not from the row's Hash field.
        /// </summary>
        private void GridEnvios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GridEnvios.SelectedItem is not SngpcEnvioLinha envio)
            {
                TxtDetalhesEnvio.Text = "Selecione um envio para ver o status e o retorno da Anvisa.";
                return;
            }

            var detalhes = new System.Text.StringBuilder()
                .AppendLine($"{envio.Tipo} · {envio.Data}")
                .AppendLine($"Status: {envio.Status}");
            var hash = ExtrairHashConfirmado(envio);
            if (!string.IsNullOrWhiteSpace(hash))
                detalhes.AppendLine($"Hash Anvisa: {hash}");
            detalhes.AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.ErroDetalhado))
                detalhes.AppendLine("FALHA NO ENVIO").AppendLine(envio.ErroDetalhado).AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.ConsultaErro))
                detalhes.AppendLine("OBSERVAÇÃO").AppendLine(envio.ConsultaErro).AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.ConsultaResposta))
                detalhes.AppendLine("RETORNO DA CONSULTA").AppendLine(envio.ConsultaResposta).AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.ConsultaEm))
                detalhes.AppendLine($"Consultado em: {envio.ConsultaEm}").AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.Resposta))
                detalhes.AppendLine("RETORNO DO ENVIO").AppendLine(envio.Resposta).AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.RequisicaoXml))
                detalhes.AppendLine("XML ENVIADO").AppendLine(envio.RequisicaoXml).AppendLine();
            if (!string.IsNullOrWhiteSpace(envio.CaminhoArquivo))
                detalhes.AppendLine("ARQUIVO:").AppendLine(envio.CaminhoArquivo);

            TxtDetalhesEnvio.Text = detalhes.Length == 0
                ? "Não há detalhes adicionais para este registro."
                : detalhes.ToString().Trim();
        }

        /// <summary>
        /// Parses with pt-BR rules, so a comma is the decimal separator and a dot groups thousands;
        /// "1.234,5" gives 1234.5. Negative values are rejected.
        /// </summary>
        private static bool ValidarNumero(string texto, out decimal valor) => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out valor) && valor >= 0;

        /// <summary>
        /// Only the two labels offered by the register combo are accepted. Any other label throws,
        /// and that stops the inventory build.
        /// </summary>
        private static ClasseTerapeutica MapearClasseTerapeutica(string classe) => classe switch
        {
            "Antimicrobiano" => ClasseTerapeutica.Antimicrobiano,
            "Controle especial" => ClasseTerapeutica.ControleEspecial,
            _ => throw new InvalidOperationException("A classe terapêutica do item não é válida.")
        };

        /// <summary>
        /// Keeps only the digits, then requires 13 or 14 of them with a leading 1. For example,
        /// "1.2345.6789.001-2" gives "1234567890012". Input with no digits fails the length test
        /// before digits[0] is read.
        /// </summary>
        private static string NormalizarRegistroMS(string registro)
        {
            var digitos = new string(registro.Where(caractere => caractere >= '0' && caractere <= '9').ToArray());
            if (digitos.Length is < 13 or > 14 || digitos[0] != '1')
                throw new InvalidOperationException($"O Registro MS '{registro}' deve conter 13 ou 14 dígitos e iniciar com 1.");
            return digitos;
        }
        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// At 860 pixels or wider, the four movement fields sit in one row of equal columns;
        /// narrower, they form a 2-by-2 grid. The handler returns when the grid field is not yet
        /// set.
        /// </summary>
        private void MovimentoCampos_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (GridCamposMovimento == null) return;
            GridCamposMovimento.RowDefinitions.Clear();
            GridCamposMovimento.ColumnDefinitions.Clear();

            if (e.NewSize.Width >= 860)
            {
                GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(CampoTipoMovimento, 0); Grid.SetColumn(CampoTipoMovimento, 0);
                Grid.SetRow(CampoDataMovimento, 0); Grid.SetColumn(CampoDataMovimento, 1);
                Grid.SetRow(CampoCodigoMovimento, 0); Grid.SetColumn(CampoCodigoMovimento, 2);
                Grid.SetRow(CampoQuantidadeMovimento, 0); Grid.SetColumn(CampoQuantidadeMovimento, 3);
                CampoTipoMovimento.Margin = new Thickness(0,0,8,0); CampoDataMovimento.Margin = new Thickness(4,0,4,0);
                CampoCodigoMovimento.Margin = new Thickness(4,0,4,0); CampoQuantidadeMovimento.Margin = new Thickness(8,0,0,0);
                return;
            }

            GridCamposMovimento.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridCamposMovimento.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            GridCamposMovimento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(CampoTipoMovimento, 0); Grid.SetColumn(CampoTipoMovimento, 0);
            Grid.SetRow(CampoDataMovimento, 0); Grid.SetColumn(CampoDataMovimento, 1);
            Grid.SetRow(CampoCodigoMovimento, 1); Grid.SetColumn(CampoCodigoMovimento, 0);
            Grid.SetRow(CampoQuantidadeMovimento, 1); Grid.SetColumn(CampoQuantidadeMovimento, 1);
            CampoCodigoMovimento.Margin = new Thickness(0,12,8,0); CampoQuantidadeMovimento.Margin = new Thickness(4,12,0,0);
        }

        /// <summary>
        /// The side menu and the tabs are kept in step by index, so menu items must stay in the
        /// same order as the tabs. Null checks cover events raised before both controls exist.
        /// </summary>
        private void MenuSngpc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Abas != null && MenuSngpc != null)
            {
                Abas.SelectedIndex = MenuSngpc.SelectedIndex;
            }
        }

        /// <summary>
        /// "Inventário atual" uses the inventory date as a one-day period. Every other report needs
        /// both range dates with the end not before the start. A report name is then matched by
        /// prefix to one of six report kinds, and anything unmatched falls to the book report.
        /// </summary>
        private void GerarRelatorioSngpc_Click(object sender, RoutedEventArgs e)
        {
            var tipo = (CbRelatorioSngpc.SelectedItem as ComboBoxItem)?.Content?.ToString()?? "Inventário atual";
            DateTime inicio, fim;
            if (tipo.StartsWith("Inventário atual", StringComparison.OrdinalIgnoreCase))
            {
                inicio = DtInventario.SelectedDate?.Date ?? DateTime.Today;
                fim = inicio;
            }
            else if (DtRelatorioInicio.SelectedDate is DateTime ini && DtRelatorioFim.SelectedDate is DateTime fi)
            {
                inicio = ini.Date; fim = fi.Date;
                if (fim < inicio) { DialogHelper.Aviso(this, "Relatórios SNGPC", "A data final não pode ser anterior à data inicial."); return; }
            }
            else { DialogHelper.Aviso(this, "Relatórios SNGPC", "Informe o período inicial e final."); return; }

            var tipoCanonico = tipo.StartsWith("Inventário atual", StringComparison.OrdinalIgnoreCase) ? "Inventário atual"
                : tipo.StartsWith("BMPO", StringComparison.OrdinalIgnoreCase) ? "BMPO - Balanco de Medicamentos"
                : tipo.StartsWith("BSPO", StringComparison.OrdinalIgnoreCase) ? "BSPO - Balanco de Substancias"
                : tipo.StartsWith("RMNR", StringComparison.OrdinalIgnoreCase) ? "RMNR / RMNRA / RMNRB2 - Relacao Mensal de Notificacoes"
                : tipo.StartsWith("RMP", StringComparison.OrdinalIgnoreCase) ? "RMP - Relacao Mensal de Perdas"
                : "Livro Eletronico - Estoque e Receitas";
            // Movements inside the period, with both ends inclusive. An entry whose Data does not
            // parse as dd/MM/yyyy is left out of every report.
            var itens = _movimentos.Where(item => DateTime.TryParseExact(item.Data, "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
                && data >= inicio && data <= fim).ToList();
            var linhas = new List<string>
            {
                $"Periodo: {inicio:dd/MM/yyyy} a {fim:dd/MM/yyyy}",
                "Estabelecimento: " + (TentarObterEmitenteNome(out var estabelecimento) ? estabelecimento : "Nao identificado")
            };

            // This report reloads the register and the inventory from the database and replaces
            // both in-memory collections, so it reflects the saved state and re-syncs each line's
            // class with its product.
            if (tipoCanonico.StartsWith("Inventário atual", StringComparison.OrdinalIgnoreCase))
            {
                _cadastros.Clear();
                foreach (var cadastroAtual in _db.BuscarCadastrosSngpc())
                    _cadastros.Add(cadastroAtual);
                _inventario.Clear();
                foreach (var linhaInventario in _db.BuscarItensInventarioSngpc())
                {
                    var cadastroAtual = _cadastros.FirstOrDefault(cadastro => string.Equals(cadastro.Registro, linhaInventario.Registro, StringComparison.OrdinalIgnoreCase));
                    if (cadastroAtual != null && linhaInventario.Classe != cadastroAtual.Classe)
                        linhaInventario.Classe = cadastroAtual.Classe;
                    _inventario.Add(linhaInventario);
                }
                GridInventario.ItemsSource = _inventario;
                GridCadastros.ItemsSource = _cadastros;

                var inventarioCnpj = string.Empty;
                var inventarioCpf = string.Empty;
                var inventarioData = DtInventario.SelectedDate?.Date ?? DateTime.Today;
                // When a saved header exists, its values go into the report and its date is
                // written back to the inventory date picker.
                if (_db.TentarBuscarInventarioSngpc(out inventarioCnpj, out inventarioCpf, out inventarioData))
                    DtInventario.SelectedDate = inventarioData;

                linhas.Add("CNPJ emissor: " + inventarioCnpj);
                linhas.Add("CPF transmissor: " + inventarioCpf);
                linhas.Add("Data da referencia: " + inventarioData.ToString("dd/MM/yyyy"));
                linhas.Add($"Quantidade de itens: {_inventario.Count}");
                linhas.Add("Itens do inventário atual:");
                if (_inventario.Count == 0)
                {
                    linhas.Add("Nenhum item registrado no inventário atual.");
                }
                foreach (var item in _inventario)
                {
                    var cadastro = _cadastros.FirstOrDefault(c => string.Equals(c.Registro, item.Registro, StringComparison.OrdinalIgnoreCase));
                    var nomeProduto = string.IsNullOrWhiteSpace(cadastro?.Nome) ? "Produto sem nome cadastrado" : cadastro.Nome;
                    linhas.Add($"- {nomeProduto} | registro MS {item.Registro} | lote {item.Lote} | quantidade {item.Quantidade} | classe {item.Classe}");
                }
            }
            else if (tipoCanonico.StartsWith("BMPO", StringComparison.OrdinalIgnoreCase))
            {
                // Lists the current inventory lines with product names, or a placeholder name when
                // the register has none, followed by the period's movements whose type mentions
                // medicine or is an exact match for consumer sale, transfer or loss.
                linhas.Add("Inventario na data informada:");
                var inventario = _inventario.ToList();
                if (inventario.Count == 0)
                {
                    linhas.Add("Nenhum item registrado no inventario.");
                }
                foreach (var item in inventario)
                {
                    var cadastro = _cadastros.FirstOrDefault(c => string.Equals(c.Registro, item.Registro, StringComparison.OrdinalIgnoreCase));
                    var nomeProduto = string.IsNullOrWhiteSpace(cadastro?.Nome) ? "Produto sem nome cadastrado" : cadastro.Nome;
                    linhas.Add($"- {nomeProduto} | registro MS {item.Registro} | lote {item.Lote} | quantidade {item.Quantidade} | classe {item.Classe}");
                }
                linhas.Add("Movimentacoes de medicamentos no periodo:");
                var movimentosImportados = itens.Where(item => item.Tipo.Contains("medicamento", StringComparison.OrdinalIgnoreCase) ||
                    item.Tipo.Equals("Venda ao consumidor", StringComparison.OrdinalIgnoreCase) ||
                    item.Tipo.Equals("Transferencia", StringComparison.OrdinalIgnoreCase) ||
                    item.Tipo.Equals("Perda", StringComparison.OrdinalIgnoreCase)).ToList();
                if (movimentosImportados.Count == 0)
                {
                    linhas.Add("Nenhuma movimentacao de medicamento registrada no periodo.");
                }
                foreach (var item in movimentosImportados)
                {
                    linhas.Add($"- {item.Data} | {item.Tipo} | codigo {item.Codigo} | lote {item.Lote} | quantidade {item.Quantidade}");
                }
            }
            else if (tipoCanonico.StartsWith("BSPO", StringComparison.OrdinalIgnoreCase))
            {
                // Only movements whose type contains "insumo" are listed, and a placeholder line
                // is added when there are none.
                linhas.Add("Movimentacoes de insumos no periodo:");
                foreach (var item in itens.Where(item => item.Tipo.Contains("insumo", StringComparison.OrdinalIgnoreCase)))
                {
                    linhas.Add($"- {item.Data} | {item.Tipo} | codigo {item.Codigo} | lote {item.Lote} | quantidade {item.Quantidade}");
                }
                if (!itens.Any(item => item.Tipo.Contains("insumo", StringComparison.OrdinalIgnoreCase)))
                {
                    linhas.Add("Nenhuma movimentacao de insumo registrada no periodo.");
                }
            }
            else if (tipoCanonico.StartsWith("RMNR", StringComparison.OrdinalIgnoreCase))
            {
                // Every movement whose type contains "Venda" is listed, with the prescription
                // fields marked as not provided and a closing reminder to complete them.
                linhas.Add("Dispensacoes vinculadas a notificacao no periodo:");
                foreach (var item in itens.Where(item => item.Tipo.Contains("Venda", StringComparison.OrdinalIgnoreCase)))
                {
                    linhas.Add($"- {item.Data} | {item.Tipo} | codigo {item.Codigo} | lote {item.Lote} | quantidade {item.Quantidade} | receituario/notificacao: nao informado");
                }
                linhas.Add("ATENCAO: complete tipo de receituario, numero da notificacao, prescritor, comprador e paciente.");
            }
            else if (tipoCanonico.StartsWith("RMP", StringComparison.OrdinalIgnoreCase))
            {
                // Only movements typed exactly "Perda" are listed, each with its reason marked as
                // not provided.
                linhas.Add("Perdas registradas no periodo:");
                foreach (var item in itens.Where(item => item.Tipo.Equals("Perda", StringComparison.OrdinalIgnoreCase)))
                {
                    linhas.Add($"- {item.Data} | codigo {item.Codigo} | lote {item.Lote} | quantidade {item.Quantidade} | motivo: nao informado");
                }
                linhas.Add("ATENCAO: o motivo oficial da perda deve ser informado conforme Portaria 344/98.");
            }
            else
            {
                // Fallback report: the current inventory lines without product names, followed by
                // every movement in the period with its status.
                linhas.Add("Saldo/inventario:");
                foreach (var item in _inventario)
                {
                    linhas.Add($"- {item.Registro} | lote {item.Lote} | quantidade {item.Quantidade} | classe {item.Classe}");
                }
                linhas.Add("Historico de movimentacoes no periodo:");
                foreach (var item in itens)
                {
                    linhas.Add($"- {item.Data} | {item.Tipo} | codigo {item.Codigo} | lote {item.Lote} | quantidade {item.Quantidade} | status {item.Status}");
                }
            }

            try
            {
                // The preview opens as a modal owned by this window, and an error while building
                // or showing it is reported in a dialog.
                var preview = new SngpcRelatorioPreviewWindow(tipoCanonico, inicio, fim, linhas) { Owner = this };
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.Erro(this, "Relatórios SNGPC", ex.Message);
            }
        }

        /// <summary>
        /// Prefers the trade name, then the legal name. An empty result or any exception returns
        /// false, and the report then prints a placeholder instead.
        /// </summary>
        private bool TentarObterEmitenteNome(out string nome)
        {
            nome = string.Empty;
            try
            {
                var emitente = _db.GetEmitente();
                nome = emitente?.NomeFantasia ?? emitente?.Nome ?? string.Empty;
                return !string.IsNullOrWhiteSpace(nome);
            }
            catch
            {
                return false;
            }
        }
    }
}
