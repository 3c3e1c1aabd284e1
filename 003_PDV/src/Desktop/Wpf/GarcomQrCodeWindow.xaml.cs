/*
 * Shows the URL and QR code that the waiter app uses to reach this PC. Construction reads the
 * configured port and fills the IP list with the local addresses, selecting the first one. It then
 * reports whether the waiter service is installed and draws the QR code for the selected address.
 * Picking another IP redraws the code, and the copy button puts the URL on the clipboard.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PDV.Desktop.Wpf;

public partial class GarcomQrCodeWindow : Window
{
    private int _porta;

    public GarcomQrCodeWindow()
    {
        InitializeComponent();
        Carregar();
    }

    private void Carregar()
    {
        _porta = GarcomUrlHelper.ObterPortaGarcom();
        LblPorta.Text = $"Porta: {_porta}";

        var ips = GarcomUrlHelper.ListarIpsLocais();
        CmbIp.ItemsSource = ips;
        if (ips.Count > 0)
            CmbIp.SelectedIndex = 0;

        bool servicoOk = GarcomUrlHelper.ServicoGarcomInstalado();
        LblServico.Text = servicoOk
            ? "Serviço Garçom: instalado e configurado para iniciar com o Windows."
            : "Serviço Garçom: não detectado. Inicie o GarcomServer ou instale o serviço (--install-service).";
        LblServico.Foreground = servicoOk
            ? (System.Windows.Media.Brush)FindResource("Verde")
            : (System.Windows.Media.Brush)FindResource("Aviso");

        AtualizarQr();
    }

    private void CmbIp_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex inside Carregar raises this event before the window has loaded;
        // skipping it then avoids drawing twice, because Carregar calls AtualizarQr itself at its
        // end.
        if (IsLoaded) AtualizarQr();
    }

    private void AtualizarQr()
    {
        // With no local IP selected, the URL falls back to the loopback address.
        string ip = CmbIp.SelectedItem as string ?? "127.0.0.1";
        string url = GarcomUrlHelper.MontarUrl(ip, _porta);
        TxtUrl.Text = url;
        ImgQr.Source = GerarQrCode(url);
    }

    private static BitmapImage GerarQrCode(string conteudo)
    {
        using var gen = new QRCodeGenerator();
        // Q is the quartile level of QR error correction.
        var data = gen.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        // Each QR module is drawn as 10 pixels.
        byte[] png = qr.GetGraphic(10);
        var bi = new BitmapImage();
        using var ms = new MemoryStream(png);
        bi.BeginInit();
        bi.StreamSource = ms;
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns. Freeze then makes the image immutable so it can be shared across
        // threads.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    private void BtnCopiar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtUrl.Text))
        {
            System.Windows.Clipboard.SetText(TxtUrl.Text);
            // The confirmation label is made visible here and nothing in this window hides it
            // again.
            LblCopiado.Visibility = Visibility.Visible;
        }
    }

    private void BtnFechar_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
