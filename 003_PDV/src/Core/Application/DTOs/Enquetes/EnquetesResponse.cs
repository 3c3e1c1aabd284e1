/*
 * Survey data read from the server, along with the answer types built on the client. Each survey
 * has ordered questions whose Tipo matches one of the string constants in EnquetePerguntaDto.
 * EnqueteRespostaItemDto leaves out null fields when serialized, so each answer item holds only
 * the fields that were set. EnqueteRespostaLocal has no JsonProperty names, so it serializes under
 * its C# property names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Enquetes
{
    public class EnquetesResponse
    {
        [JsonProperty("enquetes")]
        public List<EnqueteDto> Enquetes { get; set; } = new List<EnqueteDto>();
    }

    public class EnqueteDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("titulo")]
        public string Titulo { get; set; } = "";

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }

        [JsonProperty("data_fim")]
        public string? DataFim { get; set; }

        [JsonProperty("atualizado_em")]
        public string? AtualizadoEm { get; set; }

        /// <summary>
        /// Server list of integer IDs linked to this survey, kept as received.
        /// </summary>
        [JsonProperty("respondida_por")]
        public List<int> RespondidaPor { get; set; } = new List<int>();

        [JsonProperty("perguntas")]
        public List<EnquetePerguntaDto> Perguntas { get; set; } = new List<EnquetePerguntaDto>();
    }

    public class EnquetePerguntaDto
    {
        public const string TipoEstrelas = "estrelas";
        public const string TipoSimNao = "sim_nao";
        public const string TipoOpcoes = "opcoes";
        public const string TipoTexto = "texto";

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("ordem")]
        public int Ordem { get; set; }

        [JsonProperty("texto")]
        public string Texto { get; set; } = "";

        /// <summary>
        /// Defaults to the text type when the JSON has no "tipo" key.
        /// </summary>
        [JsonProperty("tipo")]
        public string Tipo { get; set; } = TipoTexto;

        [JsonProperty("opcoes")]
        public List<string> Opcoes { get; set; } = new List<string>();

        /// <summary>
        /// A question with no "obrigatoria" key is treated as required.
        /// </summary>
        [JsonProperty("obrigatoria")]
        public bool Obrigatoria { get; set; } = true;
    }

    public class EnqueteRespostaItemDto
    {
        [JsonProperty("pergunta_id")]
        public int PerguntaId { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore drops this key from the output while it is null. The same
        /// applies to Opcao and Texto.
        /// </summary>
        [JsonProperty("nota", NullValueHandling = NullValueHandling.Ignore)]
        public int? Nota { get; set; }

        [JsonProperty("opcao", NullValueHandling = NullValueHandling.Ignore)]
        public string? Opcao { get; set; }

        [JsonProperty("texto", NullValueHandling = NullValueHandling.Ignore)]
        public string? Texto { get; set; }
    }

    public class EnqueteRespostaLocal
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string. Deserializing a stored record replaces it
        /// with the saved value.
        /// </summary>
        public string Uuid { get; set; } = Guid.NewGuid().ToString();
        public int EnqueteId { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNome { get; set; } = "";
        public string Versao { get; set; } = "";
        /// <summary>
        /// Local machine time at the moment the object is built, not UTC.
        /// </summary>
        public DateTime RespondidoEm { get; set; } = DateTime.Now;
        public List<EnqueteRespostaItemDto> Itens { get; set; } = new List<EnqueteRespostaItemDto>();
    }
}
