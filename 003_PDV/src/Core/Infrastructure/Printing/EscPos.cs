/*
 * Builds a byte stream of ESC/POS commands and code page 850 text for receipt printers through
 * chained calls. It then either sends the stream to a named Windows printer through
 * RawPrinterHelper or, when the fiscal settings turn preview on, writes a text approximation to a
 * file and opens it. Every instance starts with the printer initialize command. Each formatting
 * call appends a command that affects the text appended after it, so call order decides the
 * layout. The column-aware helpers pad and cut text by character count: 48 for 80 mm paper, 32 for
 * 58 mm.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Printing
{
    /// <summary>
    /// Montador de sequências ESC/POS para impressoras de cupom
    /// Suporta textos com tamanhos diferentes, alinhamento e corte de papel
    /// </summary>
    public class EscPos
    {
        /// <summary>
        /// Characters per line in the normal font, used as the default width by Separador,
        /// LinhaCentro, LinhaColunasLR and LinhaItem.
        /// </summary>
        public const int COLUNAS_80MM = 48;
        public const int COLUNAS_58MM = 32;

        /// <summary>
        /// Holds every command and text byte in call order; nothing leaves the builder until
        /// Imprimir or ToBytes is called.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Shared by all instances and changed only through Interlocked.Increment, so previews
        /// saved at the same time get distinct suffixes.
        /// </summary>
        private static int _previewSeq;

        // Comandos ESC/POS
        private static readonly byte ESC = 0x1B;
        private static readonly byte GS = 0x1D;
        private static readonly byte LF = 0x0A;
        private static readonly byte HT = 0x09;

        // Inicializar impressora
        public static readonly byte[] INIT = new byte[] { ESC, 0x40 };

        // Alinhamento
        public static readonly byte[] ALIGN_LEFT = new byte[] { ESC, 0x61, 0x00 };
        public static readonly byte[] ALIGN_CENTER = new byte[] { ESC, 0x61, 0x01 };
        public static readonly byte[] ALIGN_RIGHT = new byte[] { ESC, 0x61, 0x02 };

        // Negrito
        public static readonly byte[] BOLD_ON = new byte[] { ESC, 0x45, 0x01 };
        public static readonly byte[] BOLD_OFF = new byte[] { ESC, 0x45, 0x00 };

        // Tamanho de fonte
        public static readonly byte[] FONT_NORMAL = new byte[] { GS, 0x21, 0x00 };
        public static readonly byte[] FONT_DOUBLE_H = new byte[] { GS, 0x21, 0x01 }; // altura dupla
        public static readonly byte[] FONT_DOUBLE_W = new byte[] { GS, 0x21, 0x10 }; // largura dupla
        public static readonly byte[] FONT_DOUBLE = new byte[] { GS, 0x21, 0x11 };   // dupla altura+largura
        public static readonly byte[] FONT_SMALL = new byte[] { ESC, 0x4D, 0x01 };  // fonte pequena
        public static readonly byte[] FONT_NORMAL_SIZE = new byte[] { ESC, 0x4D, 0x00 };

        // Corte de papel
        public static readonly byte[] FULL_CUT = new byte[] { GS, 0x56, 0x00 };
        public static readonly byte[] PARTIAL_CUT = new byte[] { GS, 0x56, 0x01 };

        // Nova linha
        public static readonly byte[] NEW_LINE = new byte[] { LF };

        /// <summary>
        /// Putting INIT first makes every job begin by resetting the printer's mode, so formatting
        /// from a previous job does not carry over.
        /// </summary>
        public EscPos()
        {
            _buffer.AddRange(INIT);
        }

        public EscPos AlinhoCentro()
        {
            _buffer.AddRange(ALIGN_CENTER);
            return this;
        }

        public EscPos AlinhoEsquerda()
        {
            _buffer.AddRange(ALIGN_LEFT);
            return this;
        }

        public EscPos AlinhoDireita()
        {
            _buffer.AddRange(ALIGN_RIGHT);
            return this;
        }

        public EscPos NegritoOn()
        {
            _buffer.AddRange(BOLD_ON);
            return this;
        }

        public EscPos NegritoOff()
        {
            _buffer.AddRange(BOLD_OFF);
            return this;
        }

        /// <summary>
        /// Sends both the GS ! size reset and the ESC M font reset, which undoes FonteDupla,
        /// FonteDuplaAltura and FontePequena alike. FontePequena alone does not clear a double size
        /// set earlier.
        /// </summary>
        public EscPos FonteNormal()
        {
            _buffer.AddRange(FONT_NORMAL);
            _buffer.AddRange(FONT_NORMAL_SIZE);
            return this;
        }

        public EscPos FontePequena()
        {
            _buffer.AddRange(FONT_SMALL);
            return this;
        }

        public EscPos FonteDupla()
        {
            _buffer.AddRange(FONT_DOUBLE);
            return this;
        }

        public EscPos FonteDuplaAltura()
        {
            _buffer.AddRange(FONT_DOUBLE_H);
            return this;
        }

        /// <summary>
        /// Appends the text encoded in code page 850 with no line feed, so several Texto calls
        /// build one printed line.
        /// </summary>
        public EscPos Texto(string texto)
        {
            // Codificação CP850 para impressoras ESC/POS
            var bytes = Encoding.GetEncoding(850).GetBytes(texto);
            _buffer.AddRange(bytes);
            return this;
        }

        /// <summary>
        /// With the default empty text this emits a bare line feed, the same as LinhaEmBranco(1).
        /// </summary>
        public EscPos Linha(string texto = "")
        {
            Texto(texto);
            _buffer.Add(LF);
            return this;
        }

        /// <summary>
        /// A zero or negative quantidade appends nothing.
        /// </summary>
        public EscPos LinhaEmBranco(int quantidade = 1)
        {
            for (int i = 0; i < quantidade; i++)
                _buffer.Add(LF);
            return this;
        }

        public EscPos Separador(char caractere = '-', int colunas = EscPos.COLUNAS_80MM)
        {
            return Linha(new string(caractere, colunas));
        }

        /// <summary>
        /// Left-pads the text so it sits in the middle. For 48 columns and "TOTAL" (5 chars),
        /// (48-5)/2 = 21 spaces are added. Text longer than colunas gets no padding and is not
        /// truncated, and no right padding is added.
        /// </summary>
        public EscPos LinhaCentro(string texto, int colunas = EscPos.COLUNAS_80MM)
        {
            int espacos = Math.Max(0, (colunas - texto.Length) / 2);
            return Linha(texto.PadLeft(espacos + texto.Length));
        }

        /// <summary>
        /// Puts esquerda at the left edge and direita at the right edge of one line. With 48
        /// columns, "Subtotal" and "10,00" get 35 spaces between them. If the two together reach
        /// the width, one space is kept and the line is cut to colunas, which drops the end of
        /// direita.
        /// </summary>
        public EscPos LinhaColunasLR(string esquerda, string direita, int colunas = EscPos.COLUNAS_80MM)
        {
            int espacos = colunas - esquerda.Length - direita.Length;
            if (espacos < 1) espacos = 1;
            string linha = esquerda + new string(' ', espacos) + direita;
            if (linha.Length > colunas) linha = linha.Substring(0, colunas);
            return Linha(linha);
        }

        /// <summary>
        /// Prints a two-line item: first the name cut to colunas, then quantity-times-unit on the
        /// left and subtotal on the right, with the same spacing and truncation as LinhaColunasLR.
        /// </summary>
        public EscPos LinhaItem(string qtdXUnit, string nome, string subtotal, int colunas = EscPos.COLUNAS_80MM)
        {
            // Linha 1: nome do produto (truncado se necessário)
            string nomeTrunc = nome.Length > colunas ? nome.Substring(0, colunas) : nome;
            Linha(nomeTrunc);

            // Linha 2: qtd x unitário ... subtotal (alinhado à direita)
            int espacos = colunas - qtdXUnit.Length - subtotal.Length;
            if (espacos < 1) espacos = 1;
            string linha2 = qtdXUnit + new string(' ', espacos) + subtotal;
            if (linha2.Length > colunas) linha2 = linha2.Substring(0, colunas);
            return Linha(linha2);
        }

        /// <summary>
        /// Normally the last call on a ticket, since anything appended afterwards prints after the
        /// cut.
        /// </summary>
        public EscPos Cortar()
        {
            LinhaEmBranco(4);
            _buffer.AddRange(PARTIAL_CUT);
            return this;
        }

        /// <summary>
        /// Returns a copy of the buffer, so appending more to the builder later does not change an
        /// array already taken.
        /// </summary>
        public byte[] ToBytes() => _buffer.ToArray();

        /// <summary>
        /// Envia para a impressora usando a API raw do Windows (EnviarParaImpressora).
        /// </summary>
        public bool Imprimir(string nomeImpressora)
        {
            // Preview takes precedence: when it is on, the printer name is ignored and the result
            // says whether the preview file was written. Otherwise a blank name fails without
            // touching the spooler, and true means WritePrinter reported success.
            if (PreviewAtivo())
                return SalvarPreviewEmArquivo();

            if (string.IsNullOrWhiteSpace(nomeImpressora))
                return false;

            return RawPrinterHelper.EnviarParaImpressora(nomeImpressora, ToBytes());
        }

        /// <summary>
        /// Any failure loading the fiscal settings counts as preview off, so the job goes to the
        /// real printer.
        /// </summary>
        private static bool PreviewAtivo()
        {
            try
            {
                return FiscalSettings.CarregarAtual().Preview;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true once the file is written, even if opening it with the shell's default
        /// program fails. A failure creating the folder or writing the file returns false.
        /// </summary>
        private bool SalvarPreviewEmArquivo()
        {
            try
            {
                var pasta = System.IO.Path.Combine(ApplicationConstants.GetDataDirectory(), "Preview");
                System.IO.Directory.CreateDirectory(pasta);
                // The counter after the millisecond timestamp keeps previews written in the same
                // millisecond (one ticket per production printer, in a row) from overwriting each
                // other.
                var arquivo = System.IO.Path.Combine(pasta, $"preview_{DateTime.Now:yyyyMMdd_HHmmssfff}_{System.Threading.Interlocked.Increment(ref _previewSeq) % 10000:D4}.txt");
                var texto = ConverterParaTextoPreview(ToBytes());
                System.IO.File.WriteAllText(arquivo, texto, Encoding.GetEncoding(850));
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = arquivo,
                        UseShellExecute = true
                    });
                }
                catch
                {
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a readable approximation of the job. ESC and GS bytes are dropped, tabs become
        /// spaces, and other control bytes except LF and CR are dropped. Every remaining byte
        /// becomes the char with the same numeric value.
        /// </summary>
        private static string ConverterParaTextoPreview(byte[] dados)
        {
            var sb = new StringBuilder(dados.Length);
            foreach (var b in dados)
            {
                if (b == 0x1B || b == 0x1D)
                    continue;

                if (b == HT)
                {
                    sb.Append(' ');
                    continue;
                }

                if (b < 0x20 && b != LF && b != 0x0D)
                    continue;

                sb.Append((char)b);
            }

            // CR LF pairs and lone CRs are unified to LF, and trailing whitespace, including the
            // feeds added before a cut, is trimmed.
            var texto = sb.ToString()
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .TrimEnd();

            // If only whitespace survives, a fixed placeholder is written so the preview file is
            // never empty; otherwise the text ends with one platform newline.
            return string.IsNullOrWhiteSpace(texto)
                ? "Preview da impressão\n"
                : texto + Environment.NewLine;
        }
    }
}
