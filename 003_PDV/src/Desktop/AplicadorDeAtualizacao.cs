/*
 * Runs as the applier mode of the executable, from the extracted staging folder. It waits for the
 * installed PDV to exit, stops the Garcom service, copies the staging files over the installation
 * except preserved configuration, database and log paths, and writes versao.txt last before
 * relaunching PDV.exe. Executar parses the arguments and shows a progress dialog, and it pumps
 * that dialog's dispatcher while Aplicar runs on a worker thread. Files that stay locked go to
 * AtualizacaoPendente together with a .versao marker. AplicarPendentes, called on a later start,
 * copies them in only when that marker matches the installed versao.txt.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using PDV.Desktop.Wpf;

namespace PDV.Desktop;

/// <summary>
/// Segundo modo do mesmo executável (pasta de staging): instala a nova versão
/// na instalação real. Arquivos que estiverem em uso são guardados na pasta
/// AtualizacaoPendente e aplicados no próximo start.
/// </summary>
internal static class AplicadorDeAtualizacao
{
    /// <summary>
    /// Folder under the installation that holds new files that could not replace locked ones.
    /// Aplicar fills it and AplicarPendentes empties it.
    /// </summary>
    private const string PastaPendente = "AtualizacaoPendente";
    /// <summary>
    /// Name of the file inside the pending folder that stores a copy of the new versao.txt, so
    /// AplicarPendentes can tell which version the pending files belong to.
    /// </summary>
    private const string MarcadorVersaoPendente = ".versao";
    private const string Contexto = "AplicadorDeAtualizacao";

    /// <summary>
    /// Relative paths that DevePreservar compares whole and case-insensitively. The installed
    /// copies are kept and the staging copies are skipped. The backslash in the Garcom entry
    /// matches the separator that Path.GetRelativePath yields on Windows.
    /// </summary>
    private static readonly string[] Preservar =
    {
        "appsettings.json",
        "plano_ativo.json",
        "oem.bin",
        "TEFCONFIG.ini",
        "Balanca.ini",
        "Oem.ini",
        "Banco.sqlite",
        @"Garcom\config.json"
    };

    /// <summary>
    /// These are plain text prefixes, not folder names followed by a separator. Any relative path
    /// starting with these letters is preserved, so Logs\app.log matches, and so would a top-level
    /// file whose name begins with Logs.
    /// </summary>
    private static readonly string[] PrefixosPreservar =
    {
        "Database",
        "Logs",
        "AtualizacaoPendente"
    };

    /// <summary>
    /// Entry point of the applier mode. Arguments come as --pid=, --origem= and --destino= pairs
    /// matched case-insensitively; a later duplicate overwrites an earlier one and unknown
    /// arguments are ignored.
    /// </summary>
    public static void Executar(string[] args)
    {
        int pid = 0;
        string origem = string.Empty;
        string destino = string.Empty;

        foreach (var arg in args)
        {
            if (arg.StartsWith("--pid=", StringComparison.OrdinalIgnoreCase))
            {
                // The slice skips the six characters of --pid=. A value that does not parse leaves
                // pid at 0, which sends EsperarAppAntigoFechar straight to the name-based search.
                int.TryParse(arg[6..], out pid);
            }
            else if (arg.StartsWith("--origem=", StringComparison.OrdinalIgnoreCase))
            {
                // Surrounding quote characters are stripped from the value. A missing argument
                // leaves the value empty, and Aplicar then aborts.
                origem = arg[9..].Trim('"');
            }
            else if (arg.StartsWith("--destino=", StringComparison.OrdinalIgnoreCase))
            {
                destino = arg[10..].Trim('"');
            }
        }

        // The dialog is null when the WPF window cannot be created, and every later use checks for
        // that.
        var dialogo = AbrirDialogo();
        // Progress callback handed to the worker thread. It posts each update to the dialog's
        // dispatcher with BeginInvoke, so the worker never touches the window directly and never
        // waits for it.
        void Progresso(string texto, int percentual)
        {
            dialogo?.Dispatcher.BeginInvoke(new Action(() => dialogo.Atualizar(texto, percentual)));
        }

        // Aplicar catches its own exceptions, so the dialog is closed once the task ends.
        AguardarComDialogo(Task.Run(() => Aplicar(pid, origem, destino, Progresso)), dialogo);
        dialogo?.Fechar();
    }

    private static AtualizacaoProgressDialog? AbrirDialogo()
    {
        try
        {
            var dlg = new AtualizacaoProgressDialog();
            // The dialog opens at 95 percent, the value the downloader reported last before
            // starting this process. Aplicar resets it to 0 when it begins.
            dlg.Atualizar("Instalando a nova versão...", 95);
            dlg.Show();
            return dlg;
        }
        catch (Exception ex)
        {
            Logger.Warning("Janela de atualização indisponível no aplicador: " + ex.Message, Contexto);
            return null;
        }
    }

    private static void AguardarComDialogo(Task tarefa, AtualizacaoProgressDialog? dialogo)
    {
        if (dialogo is null)
        {
            // Without a window there is no message loop to keep alive, so the calling thread
            // simply blocks until Aplicar finishes.
            tarefa.Wait();
            return;
        }

        // PushFrame runs a nested dispatcher loop, so the dialog keeps painting and keeps
        // receiving the progress posts. The loop returns when the continuation clears Continue on
        // the dispatcher thread.
        var frame = new DispatcherFrame();
        tarefa.ContinueWith(_ => dialogo.Dispatcher.BeginInvoke(new Action(() => frame.Continue = false)));
        Dispatcher.PushFrame(frame);
    }

    private static void Aplicar(int pid, string origem, string destino, Action<string, int> progresso)
    {
        var garcomPausado = false;

        try
        {
            // Aborts before touching anything when a path is missing or the staging folder no
            // longer exists. On this path the installed PDV is not relaunched.
            if (string.IsNullOrEmpty(origem) || string.IsNullOrEmpty(destino) || !Directory.Exists(origem))
            {
                Logger.Warning($"Update abortado: origem/destino inválidos (origem='{origem}', destino='{destino}')", Contexto);
                return;
            }

            progresso("Finalizando a versão anterior...", 0);

            // Aguarda o processo antigo encerrar (até 15 s)
            EsperarAppAntigoFechar(pid, destino);

            // Este aplicador roda separado: o PDV principal fecha sozinho, mas o serviço
            // do ERP Garçom (processo à parte) precisa ser parado aqui
            garcomPausado = PararGarcom(destino);

            // Folga para liberar handles
            Thread.Sleep(500);

            // Pendências de uma execução interrompida não valem para este staging; folha
            // antiga com versão igual passaria na conferência e copiaria a DLL antiga.
            var pastaPendente = Path.Combine(destino, PastaPendente);
            // Deleting the folder also removes a stale .versao marker. A failure here is only
            // logged, and the copy still goes ahead.
            if (Directory.Exists(pastaPendente))
            {
                try
                {
                    Directory.Delete(pastaPendente, true);
                }
                catch (Exception ex)
                {
                    Logger.Error("Não foi possível limpar AtualizacaoPendente", ex, Contexto);
                }
            }

            // Inicia a barra somente depois de concluir o encerramento anterior.
            progresso("Instalando a nova versão...", 0);

            // Copia arquivo a arquivo para conseguir contornar, se necessário
            Directory.CreateDirectory(destino);

            // copiados counts replaced files, preservados counts files skipped by DevePreservar,
            // and emUso lists the relative paths diverted to the pending folder. versao.txt is
            // counted in none of them.
            int copiados = 0, preservados = 0;
            var emUso = new List<string>();

            // Lists every file under staging recursively, including the PDV.exe this process runs
            // from, so the new executable is copied like any other file.
            var arquivos = Directory.GetFiles(origem, "*", SearchOption.AllDirectories);

            for (var ai = 0; ai < arquivos.Length; ai++)
            {
                var arquivo = arquivos[ai];
                var relativo = Path.GetRelativePath(origem, arquivo);

                // A preserved path keeps the installation's copy even when the package brings a
                // different one.
                if (DevePreservar(relativo))
                {
                    preservados++;
                }
                else if (!string.Equals(relativo, "versao.txt", StringComparison.OrdinalIgnoreCase))
                {
                    // versao.txt is skipped here and written at the end, so the installation
                    // reports the new version only after every other file has been handled.
                    var destinoArquivo = Path.Combine(destino, relativo);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinoArquivo)!);

                    // CopiarComRetry tries up to ten times. It waits 400 ms after each IO error
                    // and clears a read-only flag when access is denied.
                    if (CopiarComRetry(arquivo, destinoArquivo))
                    {
                        copiados++;
                    }
                    else
                    {
                        // Arquivo realmente em uso: guarda versão nova para o próximo start
                        var pendente = Path.Combine(pastaPendente, relativo);
                        // Mirrors the relative path inside AtualizacaoPendente so AplicarPendentes
                        // can map each file back to the same place. If this plain copy throws,
                        // control jumps to the outer catch and the update stops there.
                        Directory.CreateDirectory(Path.GetDirectoryName(pendente)!);
                        File.Copy(arquivo, pendente, overwrite: true);
                        emUso.Add(relativo);
                    }
                }

                // Scales the loop to 0-95 and leaves the last points for the final step. With 40
                // files, the 20th gives 95 * 20 / 40 = 47. Null is passed as the text, with only a
                // new percentage.
                progresso(null!, (int)(95 * (ai + 1) / (double)arquivos.Length));
            }

            Logger.Info($"Arquivos atualizados em {destino} (copiados={copiados}, preservados={preservados}, em uso={emUso.Count})", Contexto);

            // The marker is written only when something was deferred. It holds the same text that
            // is written to the installation's versao.txt below.
            if (emUso.Count > 0)
            {
                var versaoNova = Path.Combine(origem, "versao.txt");
                // When the package has no versao.txt, no marker is written, and
                // PendentesSaoDaVersaoInstalada then accepts the pending files without a version
                // check.
                if (File.Exists(versaoNova))
                {
                    File.Copy(versaoNova, Path.Combine(pastaPendente, MarcadorVersaoPendente), overwrite: true);
                }

                Logger.Error("Arquivos em uso guardados em AtualizacaoPendente para a próxima abertura: " + string.Join(", ", emUso), Contexto);
            }

            // The flag is cleared before the restart so the catch block cannot start the service a
            // second time if a later step throws.
            if (garcomPausado)
            {
                garcomPausado = false;
                IniciarGarcom();
            }

            // versao.txt é o sinal que faz o PDV confiar no que está na pasta principal:
            // por isso é atualizado por último.
            var versaoNovaArquivo = Path.Combine(origem, "versao.txt");
            var versaoAtualArquivo = Path.Combine(destino, "versao.txt");
            if (File.Exists(versaoNovaArquivo))
            {
                // The copy result is ignored. If all ten tries fail, the installation keeps its
                // previous versao.txt.
                CopiarComRetry(versaoNovaArquivo, versaoAtualArquivo);
                Logger.Info("versao.txt atualizado após update", Contexto);
            }
            else if (!File.Exists(versaoAtualArquivo))
            {
                Logger.Warning("versao.txt ausente no pacote de update e no destino", Contexto);
            }

            // Deletes the staging files and then the empty subfolders, ignoring each failure, so
            // any file still open stays behind.
            LimparOrigem(origem);

            // Encerramento do fluxo: limpa a origem temporária e abre o novo app.
            progresso("Abrindo o PDV atualizado...", 100);

            // Reinicia o app principal
            var pdvExe = Path.Combine(destino, "PDV.exe");
            if (File.Exists(pdvExe))
            {
                IniciarPdv(destino, pdvExe);
                // Keeps the worker, and with it the dialog, alive for 1.5 s after launching the
                // new PDV before the window closes.
                Thread.Sleep(1500);
            }
        }
        catch (Exception ex)
        {
            // Reached from any step above, including a failed copy into the pending folder. Files
            // already copied stay in place, and versao.txt may still hold the old version.
            Logger.Error("Falha ao aplicar atualização", ex, Contexto);

            // Não deixa o cliente sem o serviço do Garçom depois de uma falha
            if (garcomPausado)
            {
                IniciarGarcom();
            }

            // Último recurso: tenta religar o PDV mesmo se o update falhou
            try
            {
                // With an empty destination there is no installation folder to launch from.
                if (!string.IsNullOrEmpty(destino))
                {
                    var pdvExe = Path.Combine(destino, "PDV.exe");
                    if (File.Exists(pdvExe))
                    {
                        IniciarPdv(destino, pdvExe);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Waits up to 15 s for the exact process that started the update. If no pid was given, or that
    /// process did not exit in time, it kills every process named PDV whose path points into the
    /// installation.
    /// </summary>
    private static void EsperarAppAntigoFechar(int pid, string destino)
    {
        // Prioridade: o PID exato que iniciou o update
        if (pid > 0)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (proc.WaitForExit(15000))
                {
                    return;
                }
            }
            catch (ArgumentException)
            {
                // An ArgumentException means no process has that id any more, so there is nothing
                // to wait for.
                return; // já encerrou
            }
            catch (InvalidOperationException)
            {
                // Handled the same way as a process that has already exited.
                return;
            }
        }

        // Fallback: garante que não haja mais nenhum PDV rodando dessa instalação
        foreach (var proc in Process.GetProcessesByName("PDV"))
        {
            try
            {
                string path = string.Empty;
                try
                {
                    path = proc.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    // sem permissão para ler o caminho; assume que é o app principal antigo
                    path = string.Empty;
                }

                bool mesmaPasta;
                if (string.IsNullOrEmpty(path))
                {
                    mesmaPasta = true;
                }
                else
                {
                    // Besides the exact PDV.exe path, a plain prefix match on destino also counts.
                    // With destino C:\PDV\, any executable under that folder or its subfolders
                    // matches.
                    mesmaPasta = string.Equals(path, Path.Combine(destino, "PDV.exe"), StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith(destino, StringComparison.OrdinalIgnoreCase);
                }

                // Não encerra o próprio aplicador
                if (proc.Id == Process.GetCurrentProcess().Id)
                {
                    continue;
                }

                if (mesmaPasta)
                {
                    Logger.Info($"Encerrando PDV antigo (pid={proc.Id}, caminho={path})", Contexto);
                    // Kills the whole process tree and waits at most 5 s. Any exception for one
                    // process is swallowed so the loop moves on to the next.
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(5000);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns true as soon as a copy succeeds. IO errors are retried after 400 ms; an access error
    /// is retried at once, but only when a read-only flag could be cleared. On the last attempt, or
    /// when clearing the flag cannot help, it logs and returns false. Other exception types reach
    /// the caller. With ten attempts the waits add up to at most 9 × 400 ms = 3.6 s.
    /// </summary>
    private static bool CopiarComRetry(string origem, string destino, int tentativas = 10)
    {
        for (var i = 1; i <= tentativas; i++)
        {
            try
            {
                File.Copy(origem, destino, overwrite: true);
                return true;
            }
            catch (IOException) when (i < tentativas)
            {
                Thread.Sleep(400);
            }
            catch (UnauthorizedAccessException) when (i < tentativas && TirarSomenteLeitura(destino))
            {
                // Retentativa sem pausa: o atributo somente leitura já foi retirado
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Also reached on the final attempt, where the when-clauses above no longer match.
                Logger.Error($"Arquivo não substituído: {destino} ({ex.Message})", Contexto);
                return false;
            }
        }

        // Reached only when tentativas is 0 or less, because every attempt either returns or
        // continues the loop.
        return false;
    }

    // Tira o atributo somente leitura para tentar de novo na mesma volta.
    // Preserva o restante dos atributos do arquivo.
    private static bool TirarSomenteLeitura(string arquivo)
    {
        try
        {
            if (!File.Exists(arquivo))
            {
                return false;
            }

            var atributos = File.GetAttributes(arquivo);
            // Returns false when the file is not read-only. The caller's filter then no longer
            // matches, and the access error is logged instead of retried.
            if ((atributos & FileAttributes.ReadOnly) == 0)
            {
                return false;
            }

            File.SetAttributes(arquivo, atributos & ~FileAttributes.ReadOnly);
            return true;
        }
        catch
        {
            // Any error while reading or changing the attributes also returns false.
            return false;
        }
    }

    /// <summary>
    /// Returns true when the service was running or paused beforehand, even if stopping it then
    /// failed, so the caller restarts it later. It also kills GarcomServer processes running from
    /// the installation's Garcom folder; processes whose path cannot be read are left running.
    /// </summary>
    private static bool PararGarcom(string destino)
    {
        var pausou = false;

        try
        {
            var estado = GarcomServicoHelper.ObterEstado();
            pausou = estado is GarcomServicoEstado.EmExecucao or GarcomServicoEstado.Pausado;

            if (pausou)
            {
                var (ok, mensagem) = GarcomServicoHelper.Parar();
                if (ok)
                {
                    Logger.Info("Serviço do App Garçom parado para a atualização", Contexto);
                }
                else
                {
                    Logger.Error("Não foi possível parar o serviço do App Garçom: " + mensagem, Contexto);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Não foi possível parar o serviço do App Garçom", ex, Contexto);
        }

        // Processos avulsos de teste que o serviço não conheça
        var pastaGarcom = Path.Combine(destino, "Garcom");
        foreach (var proc in Process.GetProcessesByName("GarcomServer"))
        {
            try
            {
                string caminho;
                try
                {
                    caminho = proc.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    continue;
                }

                // Case-insensitive prefix match on destino plus Garcom. Processes from other
                // folders are left alone.
                if (caminho.StartsWith(pastaGarcom, StringComparison.OrdinalIgnoreCase))
                {
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(5000);
                }
            }
            catch
            {
            }
            finally
            {
                // Every process object returned by GetProcessesByName is disposed here, including
                // those skipped by continue.
                proc.Dispose();
            }
        }

        return pausou;
    }

    /// <summary>
    /// A failure to start the service is only logged. Callers never see an exception from here.
    /// </summary>
    private static void IniciarGarcom()
    {
        try
        {
            var (ok, mensagem) = GarcomServicoHelper.Iniciar();
            if (ok)
            {
                Logger.Info("Serviço do App Garçom religado após a atualização", Contexto);
            }
            else
            {
                Logger.Error("Não foi possível religar o serviço do App Garçom: " + mensagem, Contexto);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Não foi possível religar o serviço do App Garçom", ex, Contexto);
        }
    }

    /// <summary>
    /// Aplica arquivos deixados em uso durante um update anterior. Chamado no start
    /// do PDV (antes de subir os serviços), com o serviço do Garçom pausado se preciso.
    /// </summary>
    public static void AplicarPendentes()
    {
        // The running executable's folder is used as the installation, so pending files are
        // applied to the folder this PDV runs from.
        var destino = AppDomain.CurrentDomain.BaseDirectory;
        var pasta = Path.Combine(destino, PastaPendente);
        if (!Directory.Exists(pasta))
        {
            return;
        }

        // Pendência de OUTRA versão (usuário reinstalou manualmente ou atualizou sem o PDV
        // aplicar) não pode entrar na versão instalada: é descartada.
        if (!PendentesSaoDaVersaoInstalada(destino, pasta))
        {
            // A failure to discard is only logged. The folder stays and is checked again on the
            // next start.
            try
            {
                Directory.Delete(pasta, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Não foi possível descartar AtualizacaoPendente de outra versão", ex, Contexto);
            }

            return;
        }

        // The marker is left out of the copy list so it never lands in the installation. It stays
        // in the folder until the folder itself is deleted.
        var marcador = Path.Combine(pasta, MarcadorVersaoPendente);
        var arquivos = Array.FindAll(Directory.GetFiles(pasta, "*", SearchOption.AllDirectories),
            a => !string.Equals(a, marcador, StringComparison.OrdinalIgnoreCase));

        var prefixoGarcom = "Garcom" + Path.DirectorySeparatorChar;
        // The && short-circuits, so the Garcom service is stopped only when some pending file lies
        // under Garcom\. PararGarcom's result decides whether finally restarts it.
        var garcomPausado = Array.Exists(arquivos, a => Path.GetRelativePath(pasta, a).StartsWith(prefixoGarcom, StringComparison.OrdinalIgnoreCase)) && PararGarcom(destino);

        try
        {
            int aplicados = 0, adiados = 0;

            foreach (var arquivo in arquivos)
            {
                var rel = Path.GetRelativePath(pasta, arquivo);
                var destinoArquivo = Path.Combine(destino, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(destinoArquivo)!);

                // Three attempts keep startup short, with at most 2 × 400 ms of waiting per file.
                // A file that is applied is removed from the pending folder, so the next start
                // retries only what is left.
                if (CopiarComRetry(arquivo, destinoArquivo, 3))
                {
                    File.Delete(arquivo);
                    aplicados++;
                }
                else
                {
                    adiados++;
                }
            }

            // The folder, marker included, is removed only when nothing was deferred. Otherwise it
            // stays for the next start, and the marker still matches the installed version.
            if (adiados == 0)
            {
                Directory.Delete(pasta, true);
                Logger.Info($"Atualização pendente aplicada (arquivos={aplicados})", Contexto);
            }
            else
            {
                Logger.Error($"Atualização pendente incompleta (aplicados={aplicados}, ainda em uso={adiados})", Contexto);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Falha ao aplicar arquivos pendentes da atualização", ex, Contexto);
        }
        finally
        {
            if (garcomPausado)
            {
                IniciarGarcom();
            }
        }
    }

    /// <summary>
    /// Compares the trimmed marker text with the installed versao.txt, ignoring case. With no
    /// marker it returns true; with no installed versao.txt, or on a read error, it returns false.
    /// Marker 1.4.2 against installed 1.4.2 is applied, while against 1.5.0 it is discarded.
    /// </summary>
    private static bool PendentesSaoDaVersaoInstalada(string destino, string pasta)
    {
        try
        {
            var marcador = Path.Combine(pasta, MarcadorVersaoPendente);
            if (!File.Exists(marcador))
            {
                // Update feito no formato antigo, sem marcador: comportamento anterior preservado
                return true;
            }

            var versaoInstalada = Path.Combine(destino, "versao.txt");
            return File.Exists(versaoInstalada)
                && string.Equals(File.ReadAllText(marcador).Trim(), File.ReadAllText(versaoInstalada).Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Na dúvida, descarta: melhor perder uma pendência do que travar a inicialização
            Logger.Error("Não foi possível conferir a versão das pendências da atualização", ex, Contexto);
            return false;
        }
    }

    /// <summary>
    /// Deletes every file under the staging folder, then tries a non-recursive delete on each
    /// subfolder, which only succeeds on empty ones. The staging folder itself is not removed, and
    /// each failure is ignored.
    /// </summary>
    private static void LimparOrigem(string origem)
    {
        try
        {
            foreach (var arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(arquivo);
                }
                catch
                {
                }
            }

            foreach (var dir in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
            {
                try
                {
                    Directory.Delete(dir, false);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts the program through the shell with the installation as working directory, so relative
    /// paths in the relaunched PDV resolve from its own folder.
    /// </summary>
    private static void IniciarPdv(string destino, string exe)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = destino,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Exact names are checked first, then raw prefixes, and both comparisons ignore case. For
    /// example, Database\x.db and Banco.sqlite are preserved, while Garcom\app.dll is not.
    /// </summary>
    private static bool DevePreservar(string relativo)
    {
        foreach (var item in Preservar)
        {
            if (string.Equals(relativo, item, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var prefixo in PrefixosPreservar)
        {
            if (relativo.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
