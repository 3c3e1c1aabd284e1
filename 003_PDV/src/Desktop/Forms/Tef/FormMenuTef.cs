/*
 * Gives the operator one button per administrative operation of the injected ITefService.
 * AdicionarBotao builds each button around a function that returns Task<TefRetornoResult?>, and
 * ExecutarAsync runs that function. ExecutarAsync disables all the buttons, awaits the operation,
 * shows success or failure in _lblResultado and logs it, then re-enables the buttons in finally. A
 * null result means the operation was dropped before it ran, as when the cancellation prompt is
 * refused, and simply clears the label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PDV.Core.Infrastructure.Configuration;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Forms.Tef;

/// <summary>
/// Menu administrativo do TEF: menu do SiTef (110), ativação do terminal (111), pendências (130),
/// cancelamento (200) e teste de comunicação, todos pelo <see cref="ITefService"/> configurado.
/// </summary>
public class FormMenuTef : Form
{
    private readonly ITefService _tefService;
    private readonly TextBox _txtDocumento;
    private readonly Label _lblResultado;
    private readonly FlowLayoutPanel _pnlBotoes;

    public FormMenuTef(ITefService tefService, TefSettings tefSettings)
    {
        // A null service fails construction at once rather than at the first button click.
        _tefService = tefService ?? throw new ArgumentNullException(nameof(tefService));

        Text = "Menu TEF";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 420);
        BackColor = Color.FromArgb(30, 30, 50);
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        // KeyPreview lets Escape close the menu whichever control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // When tefSettings is null the title shows "—" as the provider.
        var lblTitulo = new Label
        {
            Text = $"MENU TEF — Provider: {tefSettings?.Provider ?? "—"}",
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 50
        };

        _pnlBotoes = new FlowLayoutPanel
        {
            Location = new Point(20, 60),
            Size = new Size(520, 170),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        // Each operation is a lambda, so nothing runs until its button is clicked.
        AdicionarBotao("⚙ Administrativo (110)", Color.FromArgb(21, 101, 192), () => _tefService.ExecutarAdministrativoAsync());
        AdicionarBotao("🔑 Ativar terminal (111)", Color.FromArgb(21, 101, 192), () => _tefService.ExecutarAtivacaoAsync());
        AdicionarBotao("📋 Pendências (130)", Color.FromArgb(21, 101, 192), () => _tefService.ExecutarPendenciasAsync());
        AdicionarBotao("📡 Testar comunicação", Color.FromArgb(27, 94, 32), () => _tefService.TestarComunicacaoAsync());
        AdicionarBotao("↩ Cancelar transação (200)", Color.FromArgb(183, 28, 28), () =>
        {
            // Refusing returns a completed null task, which ExecutarAsync treats as nothing to
            // report.
            if (MessageBox.Show("Confirma o cancelamento da transação TEF?", "Menu TEF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return Task.FromResult<TefRetornoResult?>(null);
            // _txtDocumento is assigned later in the constructor, but the lambda reads it only on
            // click, when it already exists; the trimmed document is sent with the session user
            // name.
            return _tefService.ExecutarCancelamentoAsync(_txtDocumento.Text.Trim(), Sessao.UsuarioNome)!;
        });

        var lblDocumento = new Label
        {
            Text = "Documento vinculado (cupom) para cancelamento:",
            ForeColor = Color.FromArgb(210, 245, 255),
            Location = new Point(20, 240),
            Size = new Size(520, 22)
        };
        _txtDocumento = new TextBox
        {
            Location = new Point(20, 264),
            Size = new Size(250, 28),
            BackColor = Color.FromArgb(50, 50, 70),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        _lblResultado = new Label
        {
            ForeColor = Color.White,
            Location = new Point(20, 304),
            Size = new Size(520, 60),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var btnFechar = FormTefMenu.CriarBotao("✖ ESC - Fechar", Color.FromArgb(80, 80, 80), new Point(380, 366));
        btnFechar.Click += (_, _) => Close();

        Controls.Add(lblTitulo);
        Controls.Add(_pnlBotoes);
        Controls.Add(lblDocumento);
        Controls.Add(_txtDocumento);
        Controls.Add(_lblResultado);
        Controls.Add(btnFechar);
    }

    private void AdicionarBotao(string texto, Color cor, Func<Task<TefRetornoResult?>> operacao)
    {
        // The position passed here does not matter because the FlowLayoutPanel places its
        // children; Margin sets the gap between buttons.
        var btn = FormTefMenu.CriarBotao(texto, cor, Point.Empty);
        btn.Size = new Size(250, 48);
        btn.Margin = new Padding(0, 0, 10, 10);
        // The async lambda attached to the event cannot be awaited by the caller, but
        // ExecutarAsync catches exceptions itself, so none escapes the handler.
        btn.Click += async (_, _) => await ExecutarAsync(texto, operacao);
        _pnlBotoes.Controls.Add(btn);
    }

    private async Task ExecutarAsync(string nome, Func<Task<TefRetornoResult?>> operacao)
    {
        // Disabling the whole panel stops a second operation from starting while one is being
        // awaited.
        _pnlBotoes.Enabled = false;
        _lblResultado.ForeColor = Color.FromArgb(210, 245, 255);
        _lblResultado.Text = "Executando " + nome + "...";
        try
        {
            var r = await operacao();
            if (r == null)
            {
                _lblResultado.Text = "";
                return;
            }
            _lblResultado.ForeColor = r.Sucesso ? Color.FromArgb(178, 255, 230) : Color.FromArgb(255, 160, 150);
            // The service message wins when present; otherwise a default is shown, so a failure
            // with code 5 and an empty message reads "✗ Falha (código 5).".
            _lblResultado.Text = (r.Sucesso ? "✓ " : "✗ ") + (string.IsNullOrWhiteSpace(r.Mensagem)
                ? (r.Sucesso ? "Operação concluída." : $"Falha (código {r.CodigoRetorno}).")
                : r.Mensagem);
            Logger.TefInfo($"FormMenuTef: {nome} | Sucesso={r.Sucesso} | Código={r.CodigoRetorno} | {r.Mensagem}");
        }
        catch (Exception ex)
        {
            _lblResultado.ForeColor = Color.FromArgb(255, 160, 150);
            _lblResultado.Text = "✗ Erro: " + ex.Message;
            Logger.TefError("FormMenuTef: " + nome + " - " + ex.Message, ex);
        }
        finally
        {
            // Runs on success, on a null result and on an exception alike, so the buttons are
            // re-enabled in every case.
            _pnlBotoes.Enabled = true;
        }
    }
}
