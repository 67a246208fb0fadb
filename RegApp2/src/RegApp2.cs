using System;
using System.Windows.Forms;

namespace RegApp2
{
    public class RegApp2
    {
        public RegApp2()
        {
        }

        /// <summary>
        /// Windows Forms dialogs expect the entry thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Always reports failure; the program exits once the dialog closes.
            MessageBox.Show(
            	"Unable to complete registration", 
            	"Registration");
        }
    }
}
