namespace KawixCoreWindow {
    partial class MainForm {

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing){
            if(disposing && (components != null)){
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent(){
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // progressBar1
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.TabIndex = 0;
            // textBox1
            this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.TabIndex = 1;
            // MainForm
            this.ClientSize = new System.Drawing.Size(480, 320);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.progressBar1);
            this.Name = "MainForm";
            this.Text = "Launcher";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal System.Windows.Forms.ProgressBar progressBar1;
        internal System.Windows.Forms.TextBox textBox1;
    }
}
