/*
 * Shows an SNGPC report's title, period and lines in a window and turns the same title and lines
 * into a PDF through SngpcPdfReport. Viewing and printing write a timestamped file under the temp
 * folder and hand it to the Windows shell. Saving asks for a path, writes the file there and then
 * opens it. Any exception from generating or launching a file is shown in an error dialog instead
 * of propagating.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace PDV.Desktop.Wpf;

/// <summary>Visualização de movimentação SNGPC com ação de impressão/PDF via Windows.</summary>
public partial class SngpcRelatorioPreviewWindow : Window
{
    private readonly string _titulo;
    private readonly IReadOnlyList<string> _linhas;

    public SngpcRelatorioPreviewWindow(string titulo, DateTime inicio, DateTime fim, IReadOnlyList<string> linhas)
    {
        InitializeComponent();
        _titulo = titulo;
        _linhas = linhas;
        TxtTitulo.Text = titulo;
        TxtPeriodo.Text = $"{inicio:dd/MM/yyyy} a {fim:dd/MM/yyyy}";
        ListaLinhas.ItemsSource = linhas;
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void Visualizar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(GerarPdfTemporario()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DialogHelper.Erro(this, "Relatórios SNGPC", ex.Message);
        }
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The "print" verb depends on the program associated with .pdf files supporting
            // printing through the shell.
            Process.Start(new ProcessStartInfo(GerarPdfTemporario()) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception ex)
        {
            DialogHelper.Erro(this, "Relatórios SNGPC", ex.Message);
        }
    }

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        var salvar = new SaveFileDialog
        {
            Title = "Salvar relatório SNGPC",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = _titulo.Replace(" / ", "-").Replace(" - ", "-").Replace(" ", "_") + ".pdf"
        };
        // ShowDialog returns bool?, and any result other than true, such as a cancel or a closed
        // dialog, aborts without writing.
        if (salvar.ShowDialog(this) != true)
            return;

        try
        {
            SngpcPdfReport.Save(salvar.FileName, _titulo, _linhas);
            Process.Start(new ProcessStartInfo(salvar.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DialogHelper.Erro(this, "Relatórios SNGPC", ex.Message);
        }
    }

    private string GerarPdfTemporario()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "PDV", "SNGPC", "relatorios");
        Directory.CreateDirectory(pasta);
        var nome = _titulo.Replace(" / ", "-").Replace(" - ", "-").Replace(" ", "_");
        // Characters that are invalid in file names are replaced, because the title goes straight
        // into the path.
        foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
        // The timestamp has one-second resolution, so a click in a later second writes a new file
        // and leaves a PDF still open in a viewer untouched.
        var caminho = Path.Combine(pasta, $"{nome}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        SngpcPdfReport.Save(caminho, _titulo, _linhas);
        return caminho;
    }
}
