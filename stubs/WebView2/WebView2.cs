// Stand-in for Microsoft.Web.WebView2, whose Edge runtime does not run under Mono: only the members the lab
// window uses, handing the page to Debian's headless Chromium over its DevTools protocol.
using System;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Net.WebSockets;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;using D=System.Collections.Generic.Dictionary<string,object>;
namespace Microsoft.Web.WebView2.Core{
public enum CoreWebView2WebResourceContext{All}
public class CoreWebView2EnvironmentOptions{internal string Arguments;public CoreWebView2EnvironmentOptions(string arguments){Arguments=arguments;}}
public class CoreWebView2Environment{internal string Folder,Arguments;
 /// <summary>
 /// The folder argument is ignored in this stub, unlike WebView2, where it names the browser
 /// executable folder. Only the user data folder and the options' argument string are kept.
 /// </summary>
 public static Task<CoreWebView2Environment> CreateAsync(string folder,string userDataFolder,CoreWebView2EnvironmentOptions options){return Task.FromResult(new CoreWebView2Environment{Folder=userDataFolder,Arguments=options?.Arguments});}
 public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content,int status,string reason,string headers){return new CoreWebView2WebResourceResponse{Content=content,Status=status,Reason=reason,Headers=headers};}}
public class CoreWebView2WebResourceResponse{internal Stream Content;internal int Status;internal string Reason,Headers;}
public class CoreWebView2WebResourceRequest{public string Uri;}
public class CoreWebView2WebResourceRequestedEventArgs:EventArgs{public CoreWebView2WebResourceRequest Request;public CoreWebView2WebResourceResponse Response;}
public class CoreWebView2NewWindowRequestedEventArgs:EventArgs{public string Uri;public bool Handled;}
/// <summary>
/// These settings are stored but never applied in this stub, unlike WebView2, which acts on them.
/// </summary>
public class CoreWebView2Settings{public bool IsStatusBarEnabled,AreDevToolsEnabled,AreDefaultContextMenusEnabled;}
public class CoreWebView2{public CoreWebView2Settings Settings=new CoreWebView2Settings();
 public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;public event EventHandler NavigationCompleted;
 internal Process Browser;ClientWebSocket socket=new ClientWebSocket();SemaphoreSlim sending=new SemaphoreSlim(1);SynchronizationContext ui;int last;List<object> patterns=new List<object>();
 Dictionary<int,TaskCompletionSource<D>> waiting=new Dictionary<int,TaskCompletionSource<D>>();static JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
 // Chromium prints its DevTools port on stderr; the page target's socket is read in the background, replies
 // go to their waiting call and events are posted to the caller's SynchronizationContext.
 internal static async Task<CoreWebView2> Start(CoreWebView2Environment env){var v=new CoreWebView2{ui=SynchronizationContext.Current??new SynchronizationContext()};
  v.Browser=Process.Start(new ProcessStartInfo("chromium","--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir="+env.Folder+"\" "+env.Arguments+" about:blank"){UseShellExecute=false,RedirectStandardError=true});
  string line;while((line=await v.Browser.StandardError.ReadLineAsync())!=null&&!line.StartsWith("DevTools listening on "))continue;if(line==null)throw new Exception("Chromium did not start.");_=v.Browser.StandardError.ReadToEndAsync();
  using(var h=new System.Net.Http.HttpClient())await v.socket.ConnectAsync(new Uri((string)json.Deserialize<D[]>(await h.GetStringAsync("http://127.0.0.1:"+new Uri(line.Substring(22)).Port+"/json/list")).First(t=>(string)t["type"]=="page")["webSocketDebuggerUrl"]),CancellationToken.None);
  _=Task.Run(v.Read);await v.Send("Page.enable",null);return v;}
 async Task Read(){var buffer=new byte[65536];while(socket.State==WebSocketState.Open){var m=new MemoryStream();WebSocketReceiveResult r;do{r=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),CancellationToken.None);m.Write(buffer,0,r.Count);}while(!r.EndOfMessage);
  var d=json.Deserialize<D>(Encoding.UTF8.GetString(m.ToArray()));TaskCompletionSource<D> t;if(!d.ContainsKey("id")){ui.Post(o=>Raise((string)d["method"],(D)d["params"]),null);continue;}
  lock(waiting){t=waiting[(int)d["id"]];waiting.Remove((int)d["id"]);}t.TrySetResult(d);}}
 internal async Task<D> Send(string method,object args){var t=new TaskCompletionSource<D>(TaskCreationOptions.RunContinuationsAsynchronously);int id;lock(waiting){id=++last;waiting[id]=t;}
  var bytes=Encoding.UTF8.GetBytes(json.Serialize(new D{{"id",id},{"method",method},{"params",args??new D()}}));await sending.WaitAsync();try{await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,CancellationToken.None);}finally{sending.Release();}
  var reply=await t.Task;if(reply.ContainsKey("error"))throw new InvalidOperationException(method+": "+json.Serialize(reply["error"]));return (D)reply["result"];}
 void Raise(string method,D p){if(method=="Page.loadEventFired")NavigationCompleted?.Invoke(this,EventArgs.Empty);if(method=="Page.windowOpen")NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs{Uri=(string)p["url"]});if(method!="Fetch.requestPaused")return;
  var e=new CoreWebView2WebResourceRequestedEventArgs{Request=new CoreWebView2WebResourceRequest{Uri=(string)((D)p["request"])["url"]}};WebResourceRequested?.Invoke(this,e);var r=e.Response;if(r==null){_=Send("Fetch.continueRequest",new{requestId=p["requestId"]});return;}
  var body=new MemoryStream();r.Content.CopyTo(body);var headers=r.Headers.Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries).Select(h=>h.Split(new[]{':'},2)).Select(h=>new{name=h[0],value=h[1].Trim()});
  _=Send("Fetch.fulfillRequest",new{requestId=p["requestId"],responseCode=r.Status,responsePhrase=r.Reason,responseHeaders=headers,body=Convert.ToBase64String(body.ToArray())});}
 /// <summary>
 /// The resource context is ignored in this stub, unlike WebView2, which filters requests by it.
 /// </summary>
 public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext context){patterns.Add(new{urlPattern=uri});_=Send("Fetch.enable",new{patterns});}
 // The value comes back as JSON text, "null" where it has none, as WebView2 gives it.
 public async Task<string> ExecuteScriptAsync(string script){var r=(D)(await Send("Runtime.evaluate",new{expression=script,returnByValue=true}))["result"];return r.ContainsKey("value")?json.Serialize(r["value"]):"null";}}
}
namespace Microsoft.Web.WebView2.WinForms{using Microsoft.Web.WebView2.Core;
public class WebView2:System.Windows.Forms.Control{Uri source;public Color DefaultBackgroundColor;public CoreWebView2 CoreWebView2{get;private set;}
 /// <summary>
 /// A null environment fails here when Start reads its folder, unlike WebView2, which then creates
 /// a default environment.
 /// </summary>
 public async Task EnsureCoreWebView2Async(CoreWebView2Environment env){CoreWebView2=await CoreWebView2.Start(env);}
 /// <summary>
 /// Setting Source before initialization has finished throws in this stub, since CoreWebView2 is
 /// still null, unlike WebView2, which starts initialization itself.
 /// </summary>
 public Uri Source{get{return source;}set{source=value;_=CoreWebView2.Send("Page.navigate",new{url=value.AbsoluteUri});}}
 public Task<string> ExecuteScriptAsync(string script){return CoreWebView2.ExecuteScriptAsync(script);}
 // Browser.close lets Chromium write the profile (the page's localStorage) before it ends.
 protected override void Dispose(bool disposing){var b=CoreWebView2?.Browser;if(b!=null&&!b.HasExited){_=CoreWebView2.Send("Browser.close",null);if(!b.WaitForExit(5000))b.Kill();}base.Dispose(disposing);}}
}
