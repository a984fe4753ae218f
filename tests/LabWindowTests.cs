/*
 * Drives LabWindow end to end on one long-lived STA thread that is fed through a queue. Each run
 * gets a fresh temporary folder as Program.Root, and Program.Smoke chooses between the page's
 * self-test and a normal start. After the window closes, the tests inspect the files it left in
 * that folder or a value captured from the page.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class LabWindowTests
{
    // Mono's WinForms posts awaits to the first UI thread it saw, so every window runs on this one.
    static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
    /// <summary>
    /// Runs queued actions one at a time, in order, for the life of the process. IsBackground lets
    /// the test host exit while this thread still waits on the queue.
    /// </summary>
    static LabWindowTests() { var t = new Thread(() => { foreach (var a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true }; t.SetApartmentState(ApartmentState.STA); t.Start(); }

    static string Run(bool smoke, Action<LabWindow> shown = null)
    {
        // Program.Root is static, so Read always looks in the folder of the most recent Run.
        Program.Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Program.Root);
        Program.Smoke = smoke;
        var done = new ManualResetEventSlim();
        // The done signal is set only when Application.Run returns, that is, once the window has
        // closed. The smoke test gives no shown hook, so it passes only if the window closes by
        // itself within two minutes.
        ui.Add(() => { var w = new LabWindow(Program.Root); if (shown != null) w.Shown += (s, e) => shown(w); Application.Run(w); done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)));
        return Program.Root;
    }

    // A smoke file holds the page's JSON.stringify result as the JSON text of a string.
    static dynamic Read(string name) { var json = new JavaScriptSerializer(); return json.DeserializeObject((string)json.DeserializeObject(File.ReadAllText(Path.Combine(Program.Root, name)))); }

    [Fact]
    public void SelfTestRunsEveryJob()
    {
        Run(true);
        Assert.False(File.Exists(Path.Combine(Program.Root, "failure.txt")));
        Assert.Equal("169", File.ReadAllText(Path.Combine(Program.Root, "smoke-editor.txt")));
        Assert.Equal(new object[] { 20, 80 }, Read("smoke-save.json"));
        var main = Read("smoke-main.json");
        Assert.True(main["charts"] == 5 && main["hands"] > 0 && main["blank"] && main["nav"]);
        var menu = Read("smoke-menu.json");
        Assert.Equal(new object[] { "Library", "Train", "Packs" }, menu["menu"]);
        Assert.True(menu["dealer"] == 1 && menu["chips"] == 2 && menu["score"] == 0);
        Assert.Equal("1", File.ReadAllText(Path.Combine(Program.Root, "smoke-intro.txt")));
        var sound = Read("smoke-sound.json");
        Assert.True(sound["muteButton"] && sound["started"]);
    }

    [Fact]
    public void WrongAnswerToAMixedSpotIsGradedWrong()
    {
        string history = "null";
        Run(false, w =>
        {
            // Reads the private field named view by reflection; if that field is renamed, this
            // throws.
            var view = (WebView2)typeof(LabWindow).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
            // Polls every 300 ms on the UI thread, because both the WebView2 core and the page's
            // state appear only some time after Shown.
            var timer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
            timer.Tick += async (s, e) =>
            {
                if (view.CoreWebView2 == null || history != "null") return;
                // Buttons in order: Fold, Raise. A roll above the raise % makes Raise wrong, else Fold.
                history = await view.ExecuteScriptAsync("typeof state=='undefined'?null:(()=>{state.mode='train';do{state.hand=null;render()}while(state.hand.roll===null);" +
                    "document.querySelectorAll('main button')[state.hand.roll>state.hand.raise?1:0].click();return state.history})()");
                // Closing the window ends Application.Run, which lets Run return and the assertion
                // read history.
                if (history != "null") { timer.Stop(); w.Close(); }
            };
        });
        Assert.Equal("[{\"good\":false,\"rng\":true}]", history);
    }
}
