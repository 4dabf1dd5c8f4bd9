/*
 * Tests a launcher that shows a log window for a separate runtime process and follows "#@" command
 * lines from it. Most tests run in process. Show puts a cat process and a new MainForm into
 * Program's private static fields, resets the close flags and sends "#@form". Commands then go
 * through Program.Read, and whatever the launcher writes to the runtime comes back on cat's
 * output. The other tests start appw.exe under mono with a temporary script and check what that
 * script records. Dispose closes the window and cat's input so the next test starts clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KawixCoreWindow;
using Xunit;

public class LauncherTests : IDisposable {

    static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    MainForm form;
    Process runtime;

    /// <summary>
    /// Sets a private static field of Program by reflection. If the name is wrong, GetField returns
    /// null and the call throws.
    /// </summary>
    static void Set(string field, object value){
        typeof(Program).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    static void Wait(Func<bool> done){
        // Polls up to 100 times at 100 ms, about ten seconds, then asserts, so a condition that
        // never becomes true fails instead of hanging.
        for(var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    // Starts "cat" as the runtime, so what it is sent comes back on its output, and shows the window.
    void Show(){
        runtime = Process.Start(new ProcessStartInfo("cat") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        form = new MainForm();
        Set("process", runtime);
        Set("form", form);
        // The close flags are static and would otherwise carry over from the previous test.
        Program.canClose = Program.ignoreonClose = Program.dontClose = false;
        Program.Read("#@form");
        // Later Invoke calls need the window handle, so the test waits until the window has one
        // and is visible.
        Wait(() => form.IsHandleCreated && form.Visible);
    }

    // Runs the launcher with stubs/app.exe beside it and the given script as the runtime's program.
    static void Launch(string script, params string[] args){
        // Each call gets a new GUID file name, so scripts from different tests never collide.
        var js = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".js");
        File.WriteAllText(js, script);
        var info = new ProcessStartInfo("mono", "appw.exe " + js + " " + string.Join(" ", args)) {
            UseShellExecute = false, WorkingDirectory = dir };
        Assert.True(Process.Start(info).WaitForExit(20000));
    }

    public void Dispose(){
        if(form != null){
            // Both flags are set before the close is posted, so teardown is not held up by a
            // secure-close question.
            Program.canClose = Program.ignoreonClose = true;
            // A test may already have closed the window, so the close is only posted to the
            // window's thread if it is still open.
            if(!form.IsDisposed) form.BeginInvoke((MethodInvoker)form.Close);
            Wait(() => form.IsDisposed);
            runtime.StandardInput.Close();
        }
    }

    [Fact]
    public void StartsRuntimeWithArgumentsAndEndsWithIt(){
        var output = Path.GetTempFileName();
        Launch("require('fs').writeFileSync('" + output + "', JSON.stringify([process.argv.slice(2), " +
            "process.env.ELECTRON_RUN_AS_NODE, process.env.WINDOWS_GUI]))",
            "'a b'", "'say \"hi\"'", "'c:\\'");
        // The single quotes and inner escaping are gone, so 'say "hi"' arrives as say "hi", and
        // both environment variables read "1".
        Assert.Equal("[[\"a b\",\"say \\\"hi\\\"\",\"c:\\\\\"],\"1\",\"1\"]", File.ReadAllText(output));
    }

    /// <summary>
    /// A backslash is doubled only before a quote: c:\ becomes "c:\\" and a\"b becomes "a\\\"b",
    /// while a\b c keeps its single backslash. Every result is wrapped in quotes, even plain.
    /// </summary>
    [Theory]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("c:\\", "\"c:\\\\\"")]
    [InlineData("a\\b c", "\"a\\b c\"")]
    [InlineData("plain", "\"plain\"")]
    public void QuotesArgumentsByWindowsRules(string arg, string quoted){
        var quote = typeof(Program).GetMethod("QuoteArgument", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(quoted, quote.Invoke(null, new object[] { arg }));
    }

    [Fact]
    public void LogsLinesAndSetsProgress(){
        Show();
        Program.Read("#@log|one");
        Program.Read("#@log|two");
        Program.Read("#@progress|40");
        // A value that is not a number must leave the bar at 40.
        Program.Read("#@progress|many");
        form.Invoke((MethodInvoker)delegate {
            Assert.Equal("one\ntwo\n", form.textBox1.Text);
            Assert.Equal(40, form.progressBar1.Value);
        });
    }

    [Fact]
    public void UserCloseSendsClosingToRuntime(){
        Show();
        // After a close started like a user's, the launcher must write "#@closing" to the runtime,
        // which cat echoes back.
        form.BeginInvoke((MethodInvoker)form.Close);
        var line = runtime.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(10000));
        Assert.Equal("#@closing", line.Result);
        Wait(() => form.IsDisposed);
    }

    [Fact]
    public void SecureCloseAsksOnceWithLatestQuestion(){
        Show();
        Program.Read("#@secureclose|Close?|First");
        // The second secureclose replaces the first, so the question must show "Second".
        Program.Read("#@secureclose|Really close?|Second");
        form.BeginInvoke((MethodInvoker)form.Close);
        Form question = null;
        Wait(() => (question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)) != null);
        Assert.Equal("Second", question.Text);
        question.Invoke((MethodInvoker)delegate { question.DialogResult = DialogResult.No; });
        Wait(() => Application.OpenForms.Count == 1);
        // The extra wait checks that no second question appears after the No answer.
        Thread.Sleep(500);
        Assert.Single(Application.OpenForms);
        Assert.False(form.IsDisposed);
    }

    [Fact]
    public void CanCloseClosesWithoutQuestion(){
        Show();
        Program.Read("#@secureclose|Close?|Question");
        // canclose overrides the earlier secureclose, so no question is asked.
        Program.Read("#@canclose");
        form.BeginInvoke((MethodInvoker)form.Close);
        Wait(() => form.IsDisposed);
    }

    [Fact]
    public void FormCloseDoesNotSendClosing(){
        Show();
        Program.Read("#@form.close");
        Wait(() => form.IsDisposed);
        runtime.StandardInput.Close();
        // A close ordered by the runtime sends nothing back, so cat's output stays empty.
        Assert.Equal("", runtime.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void DetachLeavesRuntimeRunning(){
        var pidFile = Path.GetTempFileName();
        Launch("require('fs').writeFileSync('" + pidFile + "', String(process.pid)); " +
            "console.log('#@detach'); setTimeout(() => {}, 30000)");
        var runtime = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
        // Launch has already returned, so the launcher is gone but the detached runtime must still
        // be alive.
        Thread.Sleep(500);
        Assert.False(runtime.HasExited);
        runtime.Kill();
    }
}
