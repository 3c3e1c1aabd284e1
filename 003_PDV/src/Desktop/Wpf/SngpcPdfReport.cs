/*
 * Writes a minimal PDF 1.4 by hand. The title, a timestamp line and a blank line are placed before
 * the given lines, and everything is split into A4 pages of 52 lines each. Objects 1 to 3 are the
 * catalog, the page tree and the Helvetica font, and each page then takes two consecutive objects:
 * the page dictionary and its content stream. WriteObject records each object's byte offset for
 * the xref table and trailer, which are written last.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace PDV.Desktop.Wpf;

/// <summary>Gera PDF básico para relatórios SNGPC sem depender de biblioteca externa.</summary>
internal static class SngpcPdfReport
{
    public static void Save(string caminho, string titulo, IEnumerable<string> linhas)
    {
        var conteudo = new List<string> { titulo, "Gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), string.Empty };
        conteudo.AddRange(linhas);

        // Dividing the index by 52 groups lines by page; for example, 110 lines give pages of 52,
        // 52 and 6.
        var pages = conteudo
            .Select((line, index) => new { line, index })
            .GroupBy(item => item.index / 52)
            .Select(group => group.Select(item => item.line).ToArray())
            .ToArray();
        if (pages.Length == 0)
            pages = new[] { Array.Empty<string>() };

        using var stream = new FileStream(caminho, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        var objects = new List<byte[]>();
        objects.Add(Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
        // Page dictionaries get the even ids 4, 6, 8 and so on, and each content stream takes the
        // next odd id; for example, 3 pages use Range(4, 6) and keep 4, 6 and 8.
        var pageIds = Enumerable.Range(4, pages.Length * 2).Where((_, i) => i % 2 == 0).ToArray();
        var kids = string.Join(" ", pageIds.Select(id => id + " 0 R"));
        objects.Add(Encoding.ASCII.GetBytes($"<< /Type /Pages /Kids [{kids}] /Count {pages.Length} >>"));
        objects.Add(Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));

        var xref = new List<long>();
        writer.Write(Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n"));
        WriteObject(1, objects[0]);
        WriteObject(2, objects[1]);
        WriteObject(3, objects[2]);

        var objectNumber = 4;
        foreach (var pageLines in pages)
        {
            var content = BuildTextContent(pageLines);
            var contentLength = content.Length;
            WriteObject(objectNumber, Encoding.ASCII.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objectNumber + 1} 0 R >>"));
            objectNumber++;
            // The stream header is left open so the raw content bytes can follow; /Length equals
            // content.Length because those bytes are written unchanged.
            WriteObject(objectNumber, Encoding.ASCII.GetBytes($"<< /Length {contentLength} >>\nstream\n"), fechar: false);
            writer.Write(content);
            writer.Write(Encoding.ASCII.GetBytes("\nendstream"));
            writer.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
            objectNumber++;
        }

        var xrefPosition = stream.Position;
        // objectNumber is now one past the last id, so it serves both as the xref entry count,
        // including free entry 0, and as /Size.
        writer.Write(Encoding.ASCII.GetBytes($"xref\n0 {objectNumber}\n0000000000 65535 f \n"));
        for (var i = 0; i < objectNumber - 1; i++)
            writer.Write(Encoding.ASCII.GetBytes((i < xref.Count ? xref[i] : 0).ToString("0000000000") + " 00000 n \n"));
        writer.Write(Encoding.ASCII.GetBytes($"trailer\n<< /Size {objectNumber} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF"));

        void WriteObject(int id, byte[] content, bool fechar = true)
        {
            while (xref.Count < id)
                xref.Add(0);
            // Each offset is stored at index id-1, matching the xref loop that writes entries for
            // ids 1 to objectNumber-1 in order.
            xref[id - 1] = stream.Position;
            writer.Write(Encoding.ASCII.GetBytes($"{id} 0 obj\n"));
            writer.Write(content);
            if (fechar)
                writer.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
        }
    }

    private static byte[] BuildTextContent(string[] lines)
    {
        // Text starts at x=50, y=790 with a 12-point leading, and each T* moves down by one
        // leading.
        var builder = new StringBuilder("BT\n/F1 9 Tf\n50 790 Td\n12 TL\n");
        for (var i = 0; i < lines.Length; i++)
        {
            var line = Sanitize(lines[i]);
            // The first line of every page, not only the title, is set at 14 pt; a blank line gets
            // an extra T*, so it advances two lines.
            if (i == 0)
                builder.Append("/F1 14 Tf\n");
            else if (line.Length == 0)
                builder.Append("T*\n");
            else
                builder.Append("/F1 9 Tf\n");
            builder.Append('(').Append(Escape(line)).Append(") Tj\n");
            if (i < lines.Length - 1)
                builder.Append("T*\n");
        }
        builder.Append("ET");
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // FormKD splits accented letters into a base letter plus a combining mark, and the marks
        // are then dropped, so "ção" becomes "cao"; any other non-ASCII character stays and
        // becomes "?" when encoded as ASCII.
        var normalized = value.Normalize(NormalizationForm.FormKD);
        var ascii = new string(normalized.Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        return ascii.Aggregate(new StringBuilder(), (builder, c) => builder.Append(c), builder => builder.ToString());
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for parentheses are not doubled.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
