/*
 * Hosts a single-page app in a WebView2 control filling the window, serving its one HTML page from
 * an embedded resource instead of a server. The constructor only sets up the window; Start runs
 * once the window is shown, creates the browser with a profile folder under Program.Root, answers
 * requests for the page from the assembly, and sends http/https popups to the default browser.
 * When Program.Smoke is set, the first completed navigation runs Check, which drives the page
 * through scripts, writes results to files under Program.Root, and closes the window, setting exit
 * code 1 on exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class LabWindow : Form
{
    WebView2 view = new WebView2();
    string runtime;
    /// <summary>
    /// Makes Check run at most once, even if NavigationCompleted fires again.
    /// </summary>
    bool checkedPage;

    public LabWindow(string path)
    {
        runtime = path;
        Text = "PREFLOP LAB 1.0"; Width = 1500; Height = 1000;
        MinimumSize = new System.Drawing.Size(1000, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(23, 33, 34);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // Start catches its own exceptions, because nothing awaits this async handler.
        Shown += async (s, e) => await Start();
    }
    async Task Start()
    {
        try
        {
            // The autoplay switch lets the page start audio without a click, which the smoke sound
            // check reads.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "Profile"), new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await view.EnsureCoreWebView2Async(env);
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Serve the app from inside this executable. No HTTP port,
            // no second process, no local web server to leave running.
            view.CoreWebView2.AddWebResourceRequestedFilter("https://prefloplab.local/index.html*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.WebResourceRequested += (sender, e) => {
                Uri uri;
                // The filter also matches query strings, so host and exact path are checked; a
                // request that fails the check gets no Response and WebView2 handles it normally.
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) && uri.Host == "prefloplab.local" && uri.AbsolutePath == "/index.html")
                {
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html");
                    e.Response = env.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
                }
            };
            // Every popup is cancelled; only absolute http or https URLs are passed to the shell,
            // and anything else is dropped.
            view.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; Uri uri; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.Scheme=="https"||uri.Scheme=="http")) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); };
            view.CoreWebView2.NavigationCompleted += async (s,e)=>{if(!Program.Smoke||checkedPage)return;checkedPage=true;await Check();};
            view.Source = new Uri("https://prefloplab.local/index.html");
        }
        catch (Exception ex)
        {
            // In smoke mode the error goes to failure.txt with exit code 1 instead of a dialog.
            if (Program.Smoke) { File.WriteAllText(Path.Combine(Program.Root, "failure.txt"), ex.ToString()); Environment.ExitCode = 1; Close(); return; }
            MessageBox.Show("PREFLOP LAB needs Microsoft Edge WebView2 Runtime. If it is missing, install it from Microsoft's website and reopen the app.\n\n" + ex.Message, "PREFLOP LAB");
            Close();
        }
    }
    async Task Check()
    {
        try{
            // A fixed wait lets the page and its intro iframe finish starting.
            await Task.Delay(3200);
            // ExecuteScriptAsync returns JSON, so the file holds a JSON-encoded string, or null
            // when the intro iframe is absent.
            File.WriteAllText(Path.Combine(Program.Root, "smoke-sound.json"), await view.ExecuteScriptAsync("(()=>{const w=document.querySelector('iframe[title=\"PREFLOP LAB opening\"]')?.contentWindow;return w?JSON.stringify({muteButton:!!w.document.getElementById('sound'),audioState:w.eval('audio.state'),started:w.eval('started')}):null})()"));
            File.WriteAllText(Path.Combine(Program.Root, "smoke-intro.txt"), await view.ExecuteScriptAsync("document.querySelectorAll('iframe[title=\"PREFLOP LAB opening\"]').length"));
            // charts counts the keys one level below LIBRARY, hands the keys one level below
            // those.
            File.WriteAllText(Path.Combine(Program.Root, "smoke-main.json"), await view.ExecuteScriptAsync("JSON.stringify({title:document.title,charts:Object.values(LIBRARY).reduce((a,g)=>a+Object.keys(g).length,0),hands:Object.values(LIBRARY).flatMap(g=>Object.values(g)).reduce((a,g)=>a+Object.keys(g).length,0),blank:state.hand===null,nav:!!document.getElementById('library-nav')})"));
            // Sets train mode with one fake history entry, renders, clicks refresh-score, then
            // reports the history length left afterwards.
            File.WriteAllText(Path.Combine(Program.Root, "smoke-menu.json"), await view.ExecuteScriptAsync("(()=>{const menu=[...document.querySelectorAll('.sidebar nav button')].map(x=>x.textContent.trim());state.mode='train';state.history=[{good:true,rng:true}];render();document.getElementById('refresh-score').click();return JSON.stringify({menu,dealer:document.querySelectorAll('.dealer-button').length,chips:document.querySelectorAll('.blind-chip').length,score:state.history.length})})()"));
            // Adds a throwaway six-player pack with id smoke and opens the builder on it.
            await view.ExecuteScriptAsync("rangeLibrary.packs.push({id:'smoke',name:'Desktop test',players:6,custom:{},edits:{},photos:[]});openBuilder('smoke');");
            string cells="";
            // Polls up to 30 times at 200 ms, about 6 seconds, until the editor iframe has 169
            // hand cells; the count comes back as JSON text, hence the string compare.
            for(int i=0;i<30;i++){await Task.Delay(200);cells=await view.ExecuteScriptAsync("(()=>{const w=document.getElementById('exact-editor')?.contentWindow;return w? w.eval('document.querySelectorAll(\\\"[data-hand]\\\").length'):0})()");if(cells=="169")break;}
            File.WriteAllText(Path.Combine(Program.Root,"smoke-editor.txt"),cells);
            // The throw lands in the catch below, which writes failure.txt.
            if(cells!="169")throw new Exception("Embedded builder did not load: "+cells);
            // Selects AA, sets the data-k 1 input to 80, fires input so listeners see the change,
            // then submits the editor form.
            await view.ExecuteScriptAsync("document.getElementById('exact-editor').contentWindow.eval(\"selected=['AA'];document.querySelector('[data-k=\\\"1\\\"]').value=80;document.querySelector('[data-k=\\\"1\\\"]').dispatchEvent(new Event('input'));document.getElementById('editor').requestSubmit();\")");
            await Task.Delay(300);
            // After a short wait, records what was saved for AA under EP/open in the smoke pack's
            // draft.
            File.WriteAllText(Path.Combine(Program.Root,"smoke-save.json"),await view.ExecuteScriptAsync("JSON.stringify(rangeLibrary.packs.find(p=>p.id==='smoke').exactDraft.charts['EP/open'].hands.AA)"));
        }catch(Exception ex){File.WriteAllText(Path.Combine(Program.Root,"failure.txt"),ex.ToString());Environment.ExitCode=1;}finally{Close();}
    }
}
