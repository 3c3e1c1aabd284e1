using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Application.DTOs.Enquetes;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Sincroniza enquetes com a retaguarda: baixa o cadastro vigente e envia as respostas
    /// locais.
    /// </summary>
    public static class EnqueteService
    {
        /// <summary>
        /// One shared client is used for all calls. The 20-second timeout applies to every call,
        /// and a timeout is logged by the callers and never rethrown.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Só um envio e uma baixa por vez na loja: evita que a tela e o timer da sincronização
        /// disputem a mesma resposta e a consumam duas vezes.
        /// </summary>
        private static readonly SemaphoreSlim EmAndamento = new(1, 1);

        /// <summary>
        /// Responses are sent in batches of at most 50 per POST.
        /// </summary>
        private const int TamanhoLote = 50;

        /// <summary>Ciclo completo: envia o que está pendente e atualiza o cadastro vigente.</summary>
        public static async Task SincronizarAsync(DatabaseHelper db)
        {
            // WaitAsync(0) does not wait. If another send or download is already running, this
            // call returns at once and the work is left for the next cycle.
            if (!Configurado || !await EmAndamento.WaitAsync(0)) return;
            try
            {
                await EnviarPendentesInternoAsync(db);
                await BaixarInternoAsync(db);
            }
            catch (Exception ex)
            {
                // Falha de rede não pode derrubar a sincronização geral nem o PDV.
                Logger.Warning("Enquetes: sincronização não concluída — " + ex.Message, "Enquetes");
            }
            finally
            {
                // The semaphore is released only when it was acquired, because the early return
                // happens before the try.
                EmAndamento.Release();
            }
        }

        /// <summary>
        /// Só a emissão. Chamado logo após gravar a resposta, para os dados saírem do caixa
        /// imediatamente — o cadastro vigente não precisa esperar o próximo ciclo por causa disso.
        /// </summary>
        public static async Task EnviarPendentesAsync(DatabaseHelper db)
        {
            if (!Configurado || !await EmAndamento.WaitAsync(0)) return;
            try
            {
                await EnviarPendentesInternoAsync(db);
            }
            catch (Exception ex)
            {
                // Sem rede ou retaguarda fora do ar: as respostas ficam na fila.
                Logger.Warning("Enquetes: respostas ficam na fila — " + ex.Message, "Enquetes");
            }
            finally
            {
                EmAndamento.Release();
            }
        }

        /// <summary>
        /// Nothing is sent or downloaded while the URL or the token is blank.
        /// </summary>
        private static bool Configurado =>
            !string.IsNullOrWhiteSpace(Sessao.BaseURL) && !string.IsNullOrWhiteSpace(Sessao.Token);

        private static async Task EnviarPendentesInternoAsync(DatabaseHelper db)
        {
            var url = Sessao.BaseURL.TrimEnd('/') + "/api/pdv/enquetes/respostas";

            // The loop runs until the queue is empty or the back office fails to accept a whole
            // batch. Stopping on a partial acceptance keeps the same responses from being resent
            // in a tight loop.
            while (true)
            {
                var pendentes = db.BuscarRespostasEnquetePendentes(TamanhoLote);
                if (pendentes.Count == 0) break;

                var corpo = new
                {
                    respostas = pendentes.Select(r => new
                    {
                        uuid = r.Uuid,
                        enquete_id = r.EnqueteId,
                        usuario_id = r.UsuarioId,
                        usuario_nome = r.UsuarioNome,
                        versao = r.Versao,
                        respondido_em = r.RespondidoEm.ToString("yyyy-MM-dd HH:mm:ss"),
                        itens = r.Itens
                    })
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json")
                };
                AdicionarCabecalhos(request);

                using var resp = await Http.SendAsync(request);
                var json = await resp.Content.ReadAsStringAsync();

                // A network exception skips the attempt counter, because it bubbles up to the
                // caller. Only an HTTP refusal counts as an attempt.
                if (!resp.IsSuccessStatusCode)
                {
                    // Recusado pela retaguarda (não pela rede): conta tentativa no lote e interrompe
                    // o ciclo para não ficar martelando o servidor na mesma sincronização.
                    db.IncrementarTentativaRespostaEnquete(pendentes.Select(p => p.Uuid));
                    Logger.Warning($"Enquetes: respostas recusadas pela retaguarda (HTTP {(int)resp.StatusCode}).", "Enquetes");
                    break;
                }

                // Only the UUIDs listed in "recebidos" count as sent. A missing array means none
                // were accepted.
                var aceitos = (JObject.Parse(json)["recebidos"] as JArray)
                    ?.Select(t => t.ToString()).ToList() ?? new List<string>();

                if (aceitos.Count > 0) db.MarcarRespostasEnqueteEnviadas(aceitos);

                // Accepted responses are already marked as sent. The rest get one more attempt
                // counted. For example, if 50 are sent and 48 accepted, 2 are incremented and the
                // loop stops.
                var faltaram = pendentes.Select(p => p.Uuid).Except(aceitos).ToList();
                if (faltaram.Count > 0)
                {
                    db.IncrementarTentativaRespostaEnquete(faltaram);
                    break;
                }
            }
        }

        private static async Task BaixarInternoAsync(DatabaseHelper db)
        {
            var url = Sessao.BaseURL.TrimEnd('/') + "/api/pdv/enquetes";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            AdicionarCabecalhos(request);

            using var resp = await Http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                // Mantém a cópia local: uma falha isolada não derruba o regime da loja.
                Logger.Info($"Enquetes: retaguarda respondeu HTTP {(int)resp.StatusCode}; cópia local mantida.", "Enquetes");
                return;
            }

            var json = await resp.Content.ReadAsStringAsync();
            // Null JSON leaves the local copy untouched. Any other response replaces the local
            // surveys entirely with what was returned.
            var retorno = JsonConvert.DeserializeObject<EnquetesResponse>(json);
            if (retorno == null) return;

            db.SubstituirEnquetes(retorno.Enquetes);
        }

        private static void AdicionarCabecalhos(HttpRequestMessage request)
        {
            // The token is sent as the raw Authorization value, with no scheme prefix added.
            request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
            request.Headers.Add("Accept", "application/json");
        }
    }
}
