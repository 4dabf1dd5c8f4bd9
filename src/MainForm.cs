using System.Windows.Forms;

namespace KawixCoreWindow {
    public partial class MainForm : Form {

        public MainForm(){
            InitializeComponent();
        }

        void MainForm_FormClosed(object sender, FormClosedEventArgs e){
            // A close that the runtime asked for ("form.close") does not send it "#@closing".
            if(!Program.ignoreonClose){
                Program.OnProcessExit(sender, e);
            }
        }
    }
}
