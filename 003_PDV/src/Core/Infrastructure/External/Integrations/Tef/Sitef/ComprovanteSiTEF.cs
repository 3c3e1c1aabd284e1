/*
 * Builds a PrintDocument that draws each TEF receipt line in 9-point Courier New, starting 10
 * units from the left and top. A null or empty list returns a document with no PrintPage handler,
 * so nothing is drawn.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    public class ComprovanteSiTEF
    {
        #region Métodos Públicos
        public PrintDocument Imprime(List<string> reciboTEF)
        {
            PrintDocument pd = new PrintDocument();
            if (reciboTEF == null || reciboTEF.Count == 0)
                return pd;

            pd.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                float yPos = 10f;
                using (Font font = new Font("Courier New", 9))
                {
                    foreach (string line in reciboTEF)
                    {
                        e.Graphics.DrawString(line, font, Brushes.Black, 10f, yPos);
                        // Advances by the font's height on this page's Graphics, so each line sits
                        // directly below the previous one.
                        yPos += font.GetHeight(e.Graphics);
                    }
                }
            };
            return pd;
        }
        #endregion
    }
}
