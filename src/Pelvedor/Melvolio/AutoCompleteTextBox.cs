using System;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Text box that offers the known locations as the user types: a drop-down lists the names
    /// starting with the typed text, in any letter case. Picking one with the arrows and Return,
    /// or a tap, puts it in the box. The text is never completed without a pick, so a new
    /// location can still be typed.
    /// </summary>
    public class AutoCompleteTextBox : TextBox
    {
        public AutoCompleteTextBox()
        {
            this.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.AutoCompleteSource = AutoCompleteSource.CustomSource;
        }

        /// <summary>
        /// Replaces the names offered.
        /// </summary>
        public void SetItems(string[] items)
        {
            this.AutoCompleteCustomSource.Clear();
            this.AutoCompleteCustomSource.AddRange(items);
        }

        public string CurrentText
        {
            set { this.Text = value; }
        }

        /// <summary>
        /// The chosen location: the text in the box, typed or picked.
        /// </summary>
        public string Item()
        {
            return this.Text;
        }
    }
}
