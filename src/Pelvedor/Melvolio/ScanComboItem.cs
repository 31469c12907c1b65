/*
 * Pairs a display label with a scan duration for use as a list or combo box entry.
 */
using System;

namespace Pelvedor.Melvolio
{
    public class ScanComboItem
    {
        private string text;
        private TimeSpan duration;

        public ScanComboItem(string text, TimeSpan ts)
        {
            this.text = text;
            this.duration = ts;
        }

        /// <summary>
        /// Returning the label lets controls that display ToString show it, while Duration stays
        /// attached to the chosen item.
        /// </summary>
        public override string ToString()
        {
            return this.text;
        }

        public TimeSpan Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        public string Text
        {
            get { return this.text; }
            set { this.text = value; }
        }
    }
}
