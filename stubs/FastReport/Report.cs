// Stand-in do motor de relatórios FastReport (código externo, não servido por registro), com só
// o que CupomNaoFiscalReportHelper (003) chama. Não é o motor real: não desenha nem tem designer.
// - Save/Load gravam e leem o modelo .frx (XML: Report > Dictionary, ReportPage > bandas > TextObject).
// - RegisterData registra listas como fontes de dados ("Cupom", e as listas internas até a
//   profundidade pedida, como "Cupom.Itens").
// - Prepare monta o relatório em texto: cada TextObject com as expressões [Fonte.Propriedade] e
//   [Row#] trocadas pelos valores; uma linha por posição vertical; a DataBand repete por linha da
//   sua fonte, seguida do rodapé.
// - PrintPrepared grava esse texto em <pasta>/<impressora>-<data e hora>.txt; a pasta é a da
//   variável de ambiente FASTREPORT_SAIDA, ou <temp>/FastReport. Design() não abre nada.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Utils;

namespace FastReport
{
    public enum HorzAlign
    {
        Left,
        Center,
        Right
    }

    public class PrintSettings
    {
        public string Printer { get; set; }
        public bool ShowDialog { get; set; } = true;
    }

    public class TextObject
    {
        private Font _font;

        /// <summary>Fonte como texto ("Consolas, 8pt, style=Bold"): é o que vai ao .frx e volta dele.</summary>
        internal string Fonte;

        public string Name { get; set; }
        public RectangleF Bounds { get; set; }
        public string Text { get; set; }
        public HorzAlign HorzAlign { get; set; }

        /// <summary>
        /// Load fills only the text form of the font (Fonte), so a TextObject read back from a .frx
        /// keeps Font null in this stub, whereas a FastReport TextObject always has a Font object.
        /// </summary>
        public Font Font
        {
            get => _font;
            set
            {
                _font = value;
                Fonte = value == null ? null : $"{value.Name}, {value.SizeInPoints.ToString(CultureInfo.InvariantCulture)}pt{(value.Bold ? ", style=Bold" : "")}";
            }
        }
    }

    public abstract class BandBase
    {
        public string Name { get; set; }
        public float Height { get; set; }
        public bool CanGrow { get; set; }
        public List<TextObject> Objects { get; } = new List<TextObject>();
    }

    public class ReportTitleBand : BandBase
    {
    }

    public class ReportSummaryBand : BandBase
    {
    }

    public class DataFooterBand : BandBase
    {
    }

    public class DataBand : BandBase
    {
        public DataSourceBase DataSource { get; set; }
        public DataFooterBand Footer { get; set; }
    }

    public class ReportPage
    {
        public string Name { get; set; }
        public float PaperWidth { get; set; }
        public float PaperHeight { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }
        public ReportTitleBand ReportTitle { get; set; }
        public ReportSummaryBand ReportSummary { get; set; }
        public List<BandBase> Bands { get; } = new List<BandBase>();
    }

    public class Report : IDisposable
    {
        /// <summary>Largura de um caractere na saída em texto: 48 colunas em 7,5 cm.</summary>
        private const float LarguraCaractere = Units.Centimeters * 7.5f / 48;

        private static readonly Regex Expressao = new Regex(@"\[([^\[\]]+)\]");

        private readonly List<DataSourceBase> _fontes = new List<DataSourceBase>();
        private List<string> _preparado;
        private XElement _dicionarioCarregado;

        public List<ReportPage> Pages { get; } = new List<ReportPage>();
        public PrintSettings PrintSettings { get; } = new PrintSettings();

        public void RegisterData(IEnumerable data, string name) => RegisterData(data, name, 1);

        public void RegisterData(IEnumerable data, string name, int maxNestingLevel)
        {
            _fontes.RemoveAll(f => f.Name == name || f.Name.StartsWith(name + "."));
            Registrar(new DataSourceBase { Name = name, Dados = data, TipoLinha = DataSourceBase.TipoItem(data.GetType()) }, maxNestingLevel);
        }

        private void Registrar(DataSourceBase fonte, int nivel)
        {
            _fontes.Add(fonte);
            foreach (var p in fonte.TipoLinha.GetProperties())
            {
                var lista = p.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(p.PropertyType);
                if (!lista)
                    fonte.Columns.Add(new Column { Name = p.Name, DataType = p.PropertyType });
                else if (nivel > 1)
                    Registrar(new DataSourceBase { Name = fonte.Name + "." + p.Name, Pai = fonte, Propriedade = p.Name, TipoLinha = DataSourceBase.TipoItem(p.PropertyType), Enabled = true }, nivel - 1);
            }
        }

        public DataSourceBase GetDataSource(string alias) => _fontes.FirstOrDefault(f => f.Name == alias);

        /// <summary>
        /// Always returns true, and the text is never split into pages by PaperHeight or the
        /// margins, unlike FastReport, which paginates the prepared report.
        /// </summary>
        public bool Prepare()
        {
            var linhas = new List<string>();
            foreach (var pagina in Pages)
            {
                var atuais = new Dictionary<string, object>();
                Renderizar(pagina.ReportTitle, atuais, 0, linhas);
                foreach (var banda in pagina.Bands)
                {
                    if (banda is DataBand dados)
                    {
                        var fonte = dados.DataSource == null ? null : GetDataSource(dados.DataSource.Name);
                        var numero = 0;
                        foreach (var linha in fonte == null ? new object[] { null } : Linhas(fonte, atuais))
                        {
                            if (fonte != null)
                                atuais[fonte.Name] = linha;
                            Renderizar(dados, atuais, ++numero, linhas);
                        }
                        if (fonte != null)
                            atuais.Remove(fonte.Name);
                        Renderizar(dados.Footer, atuais, numero, linhas);
                    }
                    else
                    {
                        Renderizar(banda, atuais, 0, linhas);
                    }
                }
                Renderizar(pagina.ReportSummary, atuais, 0, linhas);
            }
            _preparado = linhas;
            return true;
        }

        public void PrintPrepared()
        {
            if (_preparado == null)
                Prepare();

            var pasta = Environment.GetEnvironmentVariable("FASTREPORT_SAIDA");
            if (string.IsNullOrWhiteSpace(pasta))
                pasta = Path.Combine(Path.GetTempPath(), "FastReport");
            Directory.CreateDirectory(pasta);

            var impressora = string.IsNullOrWhiteSpace(PrintSettings.Printer) ? "padrao" : PrintSettings.Printer;
            impressora = string.Concat(impressora.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            File.WriteAllLines(Path.Combine(pasta, $"{impressora}-{DateTime.Now:yyyyMMddHHmmssfff}.txt"), _preparado, Encoding.UTF8);
        }

        /// <summary>O stand-in não tem designer: o modelo fica como está e nada é alterado.</summary>
        public bool Design() => false;

        /// <summary>
        /// Releases nothing in this stub, unlike FastReport, whose Dispose frees the report's
        /// objects and prepared pages.
        /// </summary>
        public void Dispose()
        {
        }

        private IEnumerable<object> Linhas(DataSourceBase fonte, Dictionary<string, object> atuais)
        {
            if (fonte.Pai == null)
                return fonte.Dados.Cast<object>();

            var pai = LinhaAtual(fonte.Pai, atuais);
            return (pai?.GetType().GetProperty(fonte.Propriedade)?.GetValue(pai) as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
        }

        private object LinhaAtual(DataSourceBase fonte, Dictionary<string, object> atuais)
            => atuais.TryGetValue(fonte.Name, out var linha) ? linha : Linhas(fonte, atuais).FirstOrDefault();

        private string Avaliar(string texto, Dictionary<string, object> atuais, int numeroLinha)
        {
            // Only [Row#] and property paths under a registered source are understood here.
            // FastReport compiles bracketed text as expressions, but in this stub anything else
            // becomes empty text, for example [Sum(x)] or [Cupom.Total * 2].
            return Expressao.Replace(texto ?? "", m =>
            {
                var expressao = m.Groups[1].Value.Trim();
                if (expressao == "Row#")
                    return numeroLinha.ToString(CultureInfo.CurrentCulture);

                var fonte = _fontes.Where(f => expressao.StartsWith(f.Name + ".")).OrderByDescending(f => f.Name.Length).FirstOrDefault();
                if (fonte == null)
                    return "";

                object valor = LinhaAtual(fonte, atuais);
                foreach (var nome in expressao.Substring(fonte.Name.Length + 1).Split('.'))
                    valor = valor?.GetType().GetProperty(nome)?.GetValue(valor);
                return Convert.ToString(valor, CultureInfo.CurrentCulture) ?? "";
            });
        }

        /// <summary>Uma linha de texto por posição vertical dos objetos da banda, cada um na coluna da sua posição.</summary>
        private void Renderizar(BandBase banda, Dictionary<string, object> atuais, int numeroLinha, List<string> linhas)
        {
            if (banda == null)
                return;

            // Font, band Height and CanGrow play no part here, unlike FastReport, which draws
            // pages. Objects whose Top values round to the same millimetre share one text line.
            // Columns come from LarguraCaractere, so a Left of 3.75 cm lands at column 24.
            foreach (var mesmaAltura in banda.Objects.GroupBy(o => (int)Math.Round(o.Bounds.Top / (Units.Centimeters * 0.1f))).OrderBy(g => g.Key))
            {
                var linha = new StringBuilder();
                foreach (var objeto in mesmaAltura.OrderBy(o => o.Bounds.Left))
                {
                    var coluna = (int)Math.Round(objeto.Bounds.Left / LarguraCaractere);
                    var largura = (int)Math.Round(objeto.Bounds.Width / LarguraCaractere);
                    var texto = Avaliar(objeto.Text, atuais, numeroLinha);
                    if (objeto.HorzAlign == HorzAlign.Center && texto.Length < largura)
                        texto = texto.PadLeft((largura + texto.Length) / 2).PadRight(largura);
                    else if (objeto.HorzAlign == HorzAlign.Right)
                        texto = texto.PadLeft(largura);

                    if (linha.Length < coluna)
                        linha.Append(' ', coluna - linha.Length);
                    else if (linha.Length > 0)
                        linha.Append(' ');
                    linha.Append(texto);
                }
                linhas.Add(linha.ToString().TrimEnd());
            }
        }

        public void Save(string fileName)
        {
            var dicionario = _fontes.Count == 0 && _dicionarioCarregado != null
                ? _dicionarioCarregado
                : new XElement("Dictionary", _fontes.Where(f => f.Pai == null).Select(SalvarFonte));
            var paginas = Pages.Select(p => new XElement("ReportPage",
                new XAttribute("Name", p.Name ?? ""), Num("PaperWidth", p.PaperWidth), Num("PaperHeight", p.PaperHeight),
                Num("LeftMargin", p.LeftMargin), Num("RightMargin", p.RightMargin), Num("TopMargin", p.TopMargin), Num("BottomMargin", p.BottomMargin),
                SalvarBanda(p.ReportTitle), p.Bands.Select(SalvarBanda), SalvarBanda(p.ReportSummary)));
            new XDocument(new XElement("Report", dicionario, paginas)).Save(fileName);
        }

        private XElement SalvarFonte(DataSourceBase fonte)
            => new XElement("BusinessObjectDataSource", new XAttribute("Name", fonte.Name), new XAttribute("Enabled", fonte.Enabled),
                fonte.Columns.Select(c => new XElement("Column", new XAttribute("Name", c.Name), new XAttribute("DataType", c.DataType.FullName ?? ""))),
                _fontes.Where(f => f.Pai == fonte).Select(SalvarFonte));

        private static XElement SalvarBanda(BandBase banda)
        {
            if (banda == null)
                return null;

            var el = new XElement(banda.GetType().Name, new XAttribute("Name", banda.Name ?? ""), Num("Height", banda.Height), new XAttribute("CanGrow", banda.CanGrow),
                banda.Objects.Select(o => new XElement("TextObject", new XAttribute("Name", o.Name ?? ""),
                    Num("Left", o.Bounds.Left), Num("Top", o.Bounds.Top), Num("Width", o.Bounds.Width), Num("Height", o.Bounds.Height),
                    new XAttribute("Text", o.Text ?? ""), o.Fonte == null ? null : new XAttribute("Font", o.Fonte), new XAttribute("HorzAlign", o.HorzAlign))));
            if (banda is DataBand dados)
            {
                el.Add(dados.DataSource == null ? null : new XAttribute("DataSource", dados.DataSource.Name));
                el.Add(SalvarBanda(dados.Footer));
            }
            return el;
        }

        private static XAttribute Num(string nome, float valor) => new XAttribute(nome, valor.ToString(CultureInfo.InvariantCulture));

        public void Load(string fileName)
        {
            Pages.Clear();
            var raiz = XDocument.Load(fileName).Root;
            _dicionarioCarregado = raiz.Element("Dictionary");
            foreach (var p in raiz.Elements("ReportPage"))
            {
                var pagina = new ReportPage
                {
                    Name = (string)p.Attribute("Name"),
                    PaperWidth = Ler(p, "PaperWidth"),
                    PaperHeight = Ler(p, "PaperHeight"),
                    LeftMargin = Ler(p, "LeftMargin"),
                    RightMargin = Ler(p, "RightMargin"),
                    TopMargin = Ler(p, "TopMargin"),
                    BottomMargin = Ler(p, "BottomMargin"),
                    ReportTitle = CarregarBanda<ReportTitleBand>(p.Element("ReportTitleBand")),
                    ReportSummary = CarregarBanda<ReportSummaryBand>(p.Element("ReportSummaryBand"))
                };
                foreach (var b in p.Elements("DataBand"))
                {
                    var dados = CarregarBanda<DataBand>(b);
                    var fonte = (string)b.Attribute("DataSource");
                    dados.DataSource = fonte == null ? null : new DataSourceBase { Name = fonte };
                    dados.Footer = CarregarBanda<DataFooterBand>(b.Element("DataFooterBand"));
                    pagina.Bands.Add(dados);
                }
                Pages.Add(pagina);
            }
            _preparado = null;
        }

        private static T CarregarBanda<T>(XElement el) where T : BandBase, new()
        {
            if (el == null)
                return null;

            var banda = new T { Name = (string)el.Attribute("Name"), Height = Ler(el, "Height"), CanGrow = (bool?)el.Attribute("CanGrow") ?? false };
            foreach (var o in el.Elements("TextObject"))
            {
                banda.Objects.Add(new TextObject
                {
                    Name = (string)o.Attribute("Name"),
                    Bounds = new RectangleF(Ler(o, "Left"), Ler(o, "Top"), Ler(o, "Width"), Ler(o, "Height")),
                    Text = (string)o.Attribute("Text"),
                    Fonte = (string)o.Attribute("Font"),
                    HorzAlign = Enum.TryParse<HorzAlign>((string)o.Attribute("HorzAlign"), out var alinhamento) ? alinhamento : HorzAlign.Left
                });
            }
            return banda;
        }

        private static float Ler(XElement el, string nome)
            => float.TryParse((string)el.Attribute(nome), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
    }
}

namespace FastReport.Data
{
    /// <summary>Fonte de dados registrada; as internas leem a lista da linha atual da fonte pai.</summary>
    public class DataSourceBase
    {
        internal IEnumerable Dados;
        internal DataSourceBase Pai;
        internal string Propriedade;
        internal Type TipoLinha = typeof(object);

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public List<Column> Columns { get; } = new List<Column>();

        internal static Type TipoItem(Type lista)
            => lista.GetInterfaces().Append(lista)
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0] ?? typeof(object);
    }

    public class Column
    {
        public string Name { get; set; }
        public Type DataType { get; set; }
    }
}

namespace FastReport.Utils
{
    public static class Units
    {
        /// <summary>Pixels (96 dpi) por centímetro.</summary>
        public const float Centimeters = 37.8f;
    }
}
