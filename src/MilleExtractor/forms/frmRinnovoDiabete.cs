/*
 * Empty 350×108 Windows Forms dialog with no controls.
 */
using System.Windows.Forms;

namespace MilleExtractor.forms
{
    public partial class frmRinnovoDiabete : Form
    {
        public frmRinnovoDiabete()
        {
            InitializeComponent();
        }
    }
}
