// Stand-in for the Windows Mobile SDK host assembly Microsoft.WindowsMobile.Forms.dll (only the
// members the app calls). The picture picker is a WinForms OpenFileDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
    /// <summary>
    /// Lets the user pick a picture file.
    /// </summary>
    public class SelectPictureDialog
    {
        private string filter;
        private string title;
        private string fileName;

        /// <summary>
        /// File types offered, in the "Name|*.ext;*.ext" form.
        /// </summary>
        public string Filter
        {
            get { return this.filter; }
            set { this.filter = value; }
        }

        public string Title
        {
            get { return this.title; }
            set { this.title = value; }
        }

        /// <summary>
        /// The full path of the picked file, after ShowDialog returns OK.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }

        /// <summary>
        /// Shows the picker modally. FileName is only updated when the result is OK.
        /// </summary>
        public DialogResult ShowDialog()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = this.filter;
                dialog.Title = this.title;
                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    this.fileName = dialog.FileName;
                }
                return result;
            }
        }
    }
}
