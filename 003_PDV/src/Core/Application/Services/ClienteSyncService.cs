/*
 * Sends clients marked as pending in the local database to the API, one at a time, and reports
 * counts plus the last error. EnviarPendentesAsync loads the pending list, the cities and the
 * issuer once. It then hands each client to EnviarClienteAsync, which fills blank address fields
 * from the issuer, builds the request and refuses it locally when CEP, city or UF is still blank.
 * Otherwise it picks POST for clients with no server Id or absent from the API, and PUT for the
 * rest. Duplicate or not-found answers to PUT lead to linking an existing record or creating a new
 * one. The local row is then replaced by the API record when the Ids differ, or just marked as
 * sent.
 */
using PDV.Core.Application.DTOs.Clientes;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Envia clientes criados offline para API.
    /// Cliente nunca é descartado: erros de duplicidade/não encontrado são resolvidos aqui.
    /// </summary>
    public class ClienteSyncService
    {
        /// <summary>
        /// Set once by the constructor and shared by every lookup, POST and PUT in this class.
        /// </summary>
        private readonly ApiClient _api;

        public ClienteSyncService(ApiClient api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// Only the message of the last failing client is kept. For example, with three pending
        /// clients where the second and third fail, the result is (1, 2, third client's message).
        /// </summary>
        public async Task<(int Enviados, int Erros, string? UltimoErro)> EnviarPendentesAsync(
            DatabaseHelper db,
            Action<string>? status = null)
        {
            var pendentes = db.ObterClientesPendentesEnvio();
            if (pendentes == null || pendentes.Count == 0)
                return (0, 0, null);

            // Cities and issuer are read once per batch and passed to every client. A null city
            // list becomes empty so the lookups in MontarRequest and
            // TentarCompletarEnderecoCliente still run.
            var cidades = db.ObterCidades() ?? new List<Cidade>();
            var emitente = db.GetEmitente();
            int enviados = 0, erros = 0;
            string? ultimoErro = null;

            foreach (var c in pendentes)
            {
                // A client that returns false does not stop the loop. An exception thrown by a
                // database or API call is not caught here and ends the whole batch.
                var (ok, erro) = await EnviarClienteAsync(db, c, cidades, emitente, status);
                if (ok) enviados++;
                else
                {
                    erros++;
                    ultimoErro = erro;
                }
            }

            return (enviados, erros, ultimoErro);
        }

        private async Task<(bool Ok, string? Erro)> EnviarClienteAsync(
            DatabaseHelper db,
            Cliente c,
            List<Cidade> cidades,
            Emitente? emitente,
            Action<string>? status)
        {
            // Runs before MontarRequest because the request reads the client's fields after they
            // are completed. It may save the client and mark it pending again.
            TentarCompletarEnderecoCliente(db, c, cidades, emitente);
            var request = MontarRequest(c, cidades, emitente);

            // Fails when CEP, city name or UF is blank even after the issuer fallbacks. No API
            // call is made for that client and it counts as an error.
            if (!RequestProntoParaApi(request))
            {
                const string erroLocal = "CEP, cidade e UF são obrigatórios na API — complete o cadastro do cliente";
                Logger.Warning($"Cliente #{c.Id} \"{c.RazaoSocial}\" não enviado: faltam CEP/cidade/UF", "ClienteSyncService");
                status?.Invoke($"⚠ Cliente \"{c.RazaoSocial}\": informe CEP, cidade e UF no cadastro");
                return (false, erroLocal);
            }

            // An Id of zero or below has no server record to update, so the client goes straight
            // to creation.
            if (c.Id <= 0)
                return await CriarClienteNaApiAsync(db, c.Id, request, c.RazaoSocial, status);

            // Marcado para sync mas ausente na API: recadastra (evita loop "No query results")
            if (await _api.GetClienteByIdAsync(c.Id) == null)
            {
                status?.Invoke($"Cliente local #{c.Id} não existe na API — cadastrando \"{c.RazaoSocial}\"...");
                // Clearing the Id makes the POST a new registration instead of carrying the local
                // Id that the API lacks.
                request.Id = null;
                return await CriarClienteNaApiAsync(db, c.Id, request, c.RazaoSocial, status);
            }

            var (okPut, mensagem, savedPut) = await _api.PutClienteUpdateAsync(request);

            if (okPut)
            {
                // An answer with a different positive Id means the API linked the client to
                // another record, so the local row is swapped for it. Otherwise the row is marked
                // sent under the returned Id if positive, else the local Id.
                if (savedPut != null && savedPut.Id > 0 && savedPut.Id != c.Id)
                {
                    db.SubstituirClienteAposSync(c.Id, savedPut);
                    status?.Invoke($"✓ Cliente \"{c.RazaoSocial}\" vinculado ao cadastro existente (ID {savedPut.Id})");
                }
                else
                {
                    db.MarcarClienteEnviado(savedPut?.Id > 0 ? savedPut.Id : c.Id);
                    status?.Invoke($"✓ Cliente \"{c.RazaoSocial}\" atualizado na API");
                }
                return (true, null);
            }

            // On a duplicate message the search by document or phone runs. A match with another Id
            // is fetched again by Id for the full record, falling back to the search result when
            // that GET returns null. A missing or same-Id match falls through to the checks below.
            if (ErroDuplicidadeCliente(mensagem))
            {
                var existente = await ResolverClienteExistenteAntesDeCriarAsync(db, c.Id, request, status);
                if (existente != null && existente.Id > 0 && existente.Id != c.Id)
                {
                    var completo = await _api.GetClienteByIdAsync(existente.Id) ?? existente;
                    db.SubstituirClienteAposSync(c.Id, completo);
                    status?.Invoke($"✓ Cliente \"{c.RazaoSocial}\" vinculado ao cadastro existente (ID {completo.Id})");
                    return (true, null);
                }
            }

            if (ClienteNaoEncontradoNaApi(mensagem))
            {
                // API não tem o registro (base diferente, ID desalinhado, apagado): POST como novo
                status?.Invoke($"Cliente #{c.Id} ausente na API — recadastrando \"{c.RazaoSocial}\"...");
                request.Id = null;
                return await CriarClienteNaApiAsync(db, c.Id, request, c.RazaoSocial, status);
            }

            // Any other refusal is returned as this client's error.
            status?.Invoke($"⚠ Falha ao atualizar \"{c.RazaoSocial}\": {mensagem}");
            return (false, mensagem);
        }

        /// <summary>
        /// POST cliente novo na API. Se já existir (mesmo CPF/CNPJ/fone), faz vínculo/substituição local.
        /// </summary>
        private async Task<(bool Ok, string? Erro)> CriarClienteNaApiAsync(
            DatabaseHelper db,
            int idLocal,
            ClienteStoreUpdateRequest request,
            string nomeExibicao,
            Action<string>? status)
        {
            // The lookup runs before POST so a client already registered under the same document
            // or phone is linked instead of created twice. The match may come from the local
            // database or from the API.
            var existente = await ResolverClienteExistenteAntesDeCriarAsync(db, idLocal, request, status);
            if (existente != null)
            {
                if (idLocal != existente.Id)
                    db.SubstituirClienteAposSync(idLocal, existente);
                else
                    db.MarcarClienteEnviado(existente.Id);

                status?.Invoke($"✓ Cliente \"{nomeExibicao}\" vinculado ao cadastro existente (ID {existente.Id})");
                return (true, null);
            }

            // Success needs a returned record with a positive Id. A success flag without one falls
            // to the failure branch with msgPost.
            var (okPost, msgPost, saved) = await _api.PostClienteStoreAsync(request);
            if (okPost && saved != null && saved.Id > 0)
            {
                // A local Id that differs from the Id the API returned is replaced by it. The
                // same Id is kept and only marked as sent.
                if (idLocal != saved.Id)
                    db.SubstituirClienteAposSync(idLocal, saved);
                else
                    db.MarcarClienteEnviado(idLocal);

                status?.Invoke($"✓ Cliente \"{nomeExibicao}\" enviado à API (ID {saved.Id})");
                return (true, null);
            }

            status?.Invoke($"⚠ Falha ao enviar \"{nomeExibicao}\": {msgPost}");
            return (false, msgPost);
        }

        /// <summary>
        /// Busca no banco local e na API por documento/telefone antes de criar — evita duplicatas.
        /// </summary>
        private async Task<Cliente?> ResolverClienteExistenteAntesDeCriarAsync(
            DatabaseHelper db,
            int idLocal,
            ClienteStoreUpdateRequest request,
            Action<string>? status)
        {
            // With idLocal zero, the local searches exclude no row. Any other value, negatives
            // included, excludes that local row from the match.
            int? ignorar = idLocal == 0 ? null : idLocal;

            // The document is searched only with at least 11 digits after stripping, e.g.
            // "123.456.789-09" qualifies. The local database is checked before the API, and the
            // document is checked before the phone. The first match with a positive Id other than
            // idLocal wins.
            if (ClienteFormatacao.SomenteDigitos(request.CpfCnpj).Length >= 11)
            {
                var noBanco = db.BuscarClientePorDocumento(request.CpfCnpj, ignorar);
                if (noBanco != null && noBanco.Id > 0 && noBanco.Id != idLocal)
                {
                    status?.Invoke(ClienteFormatacao.MensagemClienteDuplicado(noBanco, documento: true));
                    return noBanco;
                }

                var naApi = await _api.BuscarClientePorDocumentoAsync(request.CpfCnpj);
                if (naApi != null && naApi.Id > 0 && naApi.Id != idLocal)
                {
                    status?.Invoke(ClienteFormatacao.MensagemClienteDuplicado(naApi, documento: true));
                    return naApi;
                }
            }

            // The phone needs at least 10 digits, e.g. "(11) 3333-4444" gives 10 and is searched.
            if (ClienteFormatacao.SomenteDigitos(request.Telefone).Length >= 10)
            {
                var noBanco = db.BuscarClientePorTelefone(request.Telefone, ignorar);
                if (noBanco != null && noBanco.Id > 0 && noBanco.Id != idLocal)
                {
                    status?.Invoke(ClienteFormatacao.MensagemClienteDuplicado(noBanco, documento: false));
                    return noBanco;
                }

                var naApi = await _api.BuscarClientePorTelefoneAsync(request.Telefone);
                if (naApi != null && naApi.Id > 0 && naApi.Id != idLocal)
                {
                    status?.Invoke(ClienteFormatacao.MensagemClienteDuplicado(naApi, documento: false));
                    return naApi;
                }
            }

            // Null tells the caller to create the client.
            return null;
        }

        /// <summary>
        /// A null CidadeId becomes 0 in the city lookup. City name falls back to the issuer's city,
        /// and UF falls back to the client's own Cidade and then the issuer. Rua and Numero become
        /// "S/N" only when the issuer or its field is null. A blank issuer value stays blank.
        /// </summary>
        private static ClienteStoreUpdateRequest MontarRequest(Cliente c, List<Cidade> cidades, Emitente? emitente)
        {
            var cidade = cidades.FirstOrDefault(ci => ci.Id == c.CidadeId.GetValueOrDefault());
            var nomeCidade = cidade?.Nome ?? emitente?.Cidade?.Nome ?? "";
            var ufCidade = cidade?.Uf
                ?? (!string.IsNullOrWhiteSpace(c.Cidade?.Uf) ? c.Cidade.Uf : emitente?.Cidade?.Uf)
                ?? "";
            // Precedence makes this the client's CEP when not blank, else the issuer's CEP, else
            // an empty string.
            var cepApi = !string.IsNullOrWhiteSpace(c.Cep) ? c.Cep : emitente?.Cep ?? "";

            return new ClienteStoreUpdateRequest
            {
                Id = c.Id <= 0 ? null : c.Id,
                RazaoSocial = c.RazaoSocial ?? "",
                CpfCnpj = c.CpfCnpj ?? "",
                Email = c.Email ?? "",
                Telefone = c.Telefone ?? "",
                Cidade = nomeCidade,
                Uf = ufCidade,
                Rua = !string.IsNullOrWhiteSpace(c.Rua) ? c.Rua : (emitente?.Rua ?? "S/N"),
                Numero = !string.IsNullOrWhiteSpace(c.Numero) ? c.Numero : (emitente?.Numero ?? "S/N"),
                Bairro = !string.IsNullOrWhiteSpace(c.Bairro) ? c.Bairro : (emitente?.Bairro ?? ""),
                Cep = cepApi
            };
        }

        /// <summary>
        /// The missing address fields are filled from the issuer and saved, which marks it pending
        /// again. Returns false and writes nothing when the issuer is null or nothing was
        /// missing.
        /// </summary>
        private static bool TentarCompletarEnderecoCliente(
            DatabaseHelper db,
            Cliente c,
            List<Cidade> cidades,
            Emitente? emitente)
        {
            if (emitente == null) return false;

            bool precisa = false;
            // City and CEP are copied only when the issuer has them. Rua and Numero are always
            // filled, using "S/N" when the issuer's value is blank, so any client with a blank
            // street or number is saved again.
            if ((!c.CidadeId.HasValue || c.CidadeId.Value <= 0) && emitente.CidadeId.HasValue && emitente.CidadeId.Value > 0)
            {
                c.CidadeId = emitente.CidadeId;
                precisa = true;
            }
            if (string.IsNullOrWhiteSpace(c.Cep) && !string.IsNullOrWhiteSpace(emitente.Cep))
            {
                c.Cep = emitente.Cep;
                precisa = true;
            }
            if (string.IsNullOrWhiteSpace(c.Rua))
            {
                c.Rua = !string.IsNullOrWhiteSpace(emitente.Rua) ? emitente.Rua : "S/N";
                precisa = true;
            }
            if (string.IsNullOrWhiteSpace(c.Numero))
            {
                c.Numero = !string.IsNullOrWhiteSpace(emitente.Numero) ? emitente.Numero : "S/N";
                precisa = true;
            }
            if (string.IsNullOrWhiteSpace(c.Bairro) && !string.IsNullOrWhiteSpace(emitente.Bairro))
            {
                c.Bairro = emitente.Bairro;
                precisa = true;
            }

            if (!precisa) return false;

            // Derived fields are recomputed with the resolved city before saving, so they match
            // the completed address.
            var cidade = cidades.FirstOrDefault(ci => ci.Id == c.CidadeId.GetValueOrDefault());
            ClienteFormatacao.AplicarCamposDerivados(c, cidade);
            db.AtualizarCliente(c, marcarPendenteEnvio: true);
            return true;
        }

        private static bool RequestProntoParaApi(ClienteStoreUpdateRequest request) =>
            !string.IsNullOrWhiteSpace(request.Cep)
            && !string.IsNullOrWhiteSpace(request.Cidade)
            && !string.IsNullOrWhiteSpace(request.Uf);

        /// <summary>
        /// Case-insensitive substring test, so any message containing "not found" counts as absent.
        /// A null or blank message is never treated as not found.
        /// </summary>
        private static bool ClienteNaoEncontradoNaApi(string? mensagem)
        {
            if (string.IsNullOrWhiteSpace(mensagem))
                return false;

            return mensagem.Contains("No query results for model", StringComparison.OrdinalIgnoreCase)
                || mensagem.Contains("not found", StringComparison.OrdinalIgnoreCase)
                || mensagem.Contains("não encontrado", StringComparison.OrdinalIgnoreCase)
                || mensagem.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the accented spellings are matched. Other duplicate wording falls through to the
        /// not-found check or to failure.
        /// </summary>
        private static bool ErroDuplicidadeCliente(string? mensagem)
        {
            if (string.IsNullOrWhiteSpace(mensagem))
                return false;

            return mensagem.Contains("Documento já cadastrado", StringComparison.OrdinalIgnoreCase)
                || mensagem.Contains("Telefone já cadastrado", StringComparison.OrdinalIgnoreCase);
        }
    }
}
