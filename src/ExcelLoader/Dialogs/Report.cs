/*
 * Shows the given lines, one per row, in a read-only scrolling text box, with a Close button that
 * Enter and Escape both press and that gives DialogResult.OK under ShowDialog.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZoneApp
{
    public class Report : Form
    {
        public Report(List<string> lines)
        {
            Text = "Report";
            Width = 500;
            Height = 300;
            StartPosition = FormStartPosition.CenterScreen;
            var close = new Button {Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK};
            Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Lines = lines.ToArray()
            });
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
