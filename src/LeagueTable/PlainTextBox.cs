using System.Windows.Forms;

namespace LeagueTable
{
    /// <summary>
    /// Plain single-line text box. FormScan uses it on SmartPhone, together with the location
    /// list, in place of the auto-complete box.
    /// </summary>
    public class PlainTextBox : TextBox
    {
    }
}
