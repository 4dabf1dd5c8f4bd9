/*
 * Launches a sibling executable as a hidden child with redirected standard input and output, and
 * turns the child's output lines into actions on a Windows Forms window. Main works out the
 * child's path, quotes the arguments, starts the child and pumps messages. Each output line goes
 * through process_OutputDataReceived to Read, which treats lines starting with "#@" as commands
 * whose fields are separated by '|'. The window gets its own STA thread when a "form" command
 * arrives, so the other commands reach it through Invoke. When the child exits, this process is
 * killed; when this process exits normally, it asks the child to close and then kills it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace KawixCoreWindow {
    internal sealed class Program {

        /// <summary>
        /// Created in Main, but it only gets a handle after the "form" command, so a command that
        /// invokes on it earlier throws and is dropped by Read's catch.
        /// </summary>
        static private MainForm form;
        static private Process process;
        /// <summary>
        /// Kept so that a repeated "secureclose" can unhook the previous handler before adding its
        /// own.
        /// </summary>
        static private FormClosingEventHandler secureClose;

        internal static bool canClose = false;
        internal static bool ignoreonClose = false;
        /// <summary>
        /// Set by "detach" so that OnProcessExit neither signals nor kills the child.
        /// </summary>
        internal static bool dontClose = false;

        public static void RunForm(){
            // Application.Exit ends the message loops running at that moment, such as the
            // windowless one started in Main, before this thread runs its own loop for the form.
            Application.Exit ();
            Application.Run(form);
        }

        public static void Read(string line){
            // Lines that arrive after the child has exited are ignored.
            if(!process.HasExited){
                try {
                    if(line != null){
                        if( line.StartsWith("#@")){
                            line = line.Substring(2);
                            // Example: "#@progress|40" becomes ["progress", "40"]. A missing field
                            // makes parts[1] throw, and the catch below drops the whole line.
                            var parts = line.Split('|');
                            if(parts[0] == "form" ){
                                // The form gets its own thread with a message loop; the next line
                                // touches it only once its handle exists.
                                Thread formThread = new Thread( RunForm );
                                formThread.SetApartmentState(ApartmentState.STA);
                                formThread.Start();
                                while(!form.IsHandleCreated) Thread.Sleep(10);
                            }
                            else if(parts[0] == "form.close") {
                                ignoreonClose = true;
                                // Close must run on the form's own thread, so it is marshalled
                                // there with Invoke, which waits until it has finished.
                                form.Invoke((MethodInvoker)delegate {
                                    form.Close();
                                });
                            }
                            else if(parts[0] == "canclose") {
                                canClose = true;
                            }
                            else if(parts[0] == "detach") {
                                dontClose = true;
                                Application.Exit ();
                                // dontClose is set first, so that OnProcessExit leaves the child
                                // alone if it runs.
                                Process.GetCurrentProcess ().Kill ();
                            }
                            else if(parts[0] == "secureclose") {
                                // A later "secureclose" line replaces the earlier question. Once
                                // "canclose" has been received, closing is never asked about.
                                form.FormClosing -= secureClose;
                                secureClose = (object sender, FormClosingEventArgs e) => {
                                    if(canClose) return;
                                    // parts[1] is the message and parts[2] the caption; answering
                                    // No cancels the close.
                                    var result = MessageBox.Show(parts[1], parts[2], MessageBoxButtons.YesNo , MessageBoxIcon.Question);
                                    if(result == DialogResult.No){
                                        e.Cancel = true; 
                                    }
                                };
                                form.FormClosing += secureClose;
                            }
                            else if(parts[0] == "progress"){
                                // Non-numeric text or a value outside the bar's range throws, and
                                // the line is then ignored.
                                var progress = Convert.ToInt32(parts[1]);
                                form.Invoke((MethodInvoker)delegate {
                                    form.progressBar1.Value = progress;
                                });
                            }
                            else if(parts[0] == "log"){
                                // Only the text up to the next '|' is logged, because the line was
                                // split at every '|'.
                                var log = parts[1];
                                form.Invoke((MethodInvoker)delegate {
                                    form.textBox1.AppendText( log + Environment.NewLine );
                                });
                            }
                        }
                    }
                }
                catch (Exception) {
                    
                }
            }
        }
        
        static void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of the child's output stream.
            if(e.Data != null ){
                Read(e.Data);
            }
        }

        /// <summary>
        /// Wraps one argument in double quotes under the usual Windows command-line rules: a run of
        /// backslashes before a quote is doubled and gets one more backslash to escape the quote,
        /// and a trailing run is doubled so the closing quote stays unescaped. Example: a\"b
        /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        static string QuoteArgument(string arg){
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach(char c in arg){
                if(c == '\\'){
                    backslashes++;
                    continue;
                }
                if(c == '"'){
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        
        [STAThread]
        static void Main(string[] args)
        {
            var location = Assembly.GetExecutingAssembly().Location;
            var fi = new FileInfo(location);
            var di = fi.Directory.FullName;
            var fileName = Path.GetFileNameWithoutExtension(fi.Name);
            var runtimePath = di + "\\" + fileName;
            // Example: a launcher at C:\app\runw.exe gives C:\app\runw, and dropping the last
            // character leaves C:\app\run, so the child is C:\app\run.exe.
            runtimePath = runtimePath.Substring(0, runtimePath.Length - 1);

            // procesar argumentos
            ProcessStartInfo startTTY = new ProcessStartInfo();
            // ELECTRON_RUN_AS_NODE makes an Electron executable run as plain Node.js.
            startTTY.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
            startTTY.EnvironmentVariables["WINDOWS_GUI"] = "1";
            // Standard output carries the commands, and OnProcessExit writes to standard input.
            startTTY.RedirectStandardOutput = true;
            startTTY.RedirectStandardError = false;
            startTTY.RedirectStandardInput = true;
            startTTY.WindowStyle = ProcessWindowStyle.Hidden;
            startTTY.CreateNoWindow = true;
            startTTY.FileName = runtimePath + ".exe";
            startTTY.StandardOutputEncoding = Encoding.UTF8;

            StringBuilder arguments = new StringBuilder();
            for(var i = 0 ; i < args.Length ; i++ ){
                arguments.Append (QuoteArgument(args[i]) + " ");
            }

            startTTY.Arguments = arguments.ToString ();
            startTTY.UseShellExecute = false;

            Application.EnableVisualStyles();
            form = new MainForm();

            process = new Process();
            process.StartInfo = startTTY;
            // Needed for the Exited event below to be raised.
            process.EnableRaisingEvents = true;

            process.Exited += (sender, e) => Process.GetCurrentProcess ().Kill ();
            process.Start();
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            // From here on, Read is called for each line the child writes.
            process.BeginOutputReadLine();
            
            // A message loop with no window keeps Main running until Application.Exit is called or
            // the process is killed.
            Application.Run();
        }

        internal static void OnProcessExit(object sender, EventArgs e){
            if(!dontClose){
                if(process != null && !process.HasExited){
                process.StandardInput.WriteLine("#@closing");
                }
                Thread.Sleep (1000);
                if(process != null && !process.HasExited){
                    process.Kill();
                }
            }
        }

    }
}
