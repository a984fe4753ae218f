/*
 * Shows a modal trial-activation dialog. Each button press sends the typed code and a per-dialog
 * random attempt id to Activate, which returns null only on a fully confirmed reply and otherwise
 * a message for the status label. The dialog closes with OK only on that null result. A busy flag
 * shared by the click and closing handlers blocks re-entry and closing while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
/// <summary>
/// When the environment variable is set, it replaces the default activation address.
/// </summary>
static class TrialLicense{internal static string Endpoint=Environment.GetEnvironmentVariable("PREFLOP_ACTIVATION")??"https://activation.trial-service.example/activate";
 /// <summary>
 /// Returns 32 random bytes as 64 lowercase hex characters, with BitConverter's dashes removed.
 /// </summary>
 internal static string NewAttempt(){byte[] b=new byte[32];using(var r=System.Security.Cryptography.RandomNumberGenerator.Create())r.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Codes not matching PFL-ONLINE- plus four dash-separated groups of eight uppercase hex digits
 /// (46 characters in all) are rejected before any request. Redirects are not followed, so a 3xx
 /// reply counts as unsuccessful. Success needs activated true, the same attempt id echoed back and
 /// the exact session value. Replies over 4096 characters are refused unparsed. Timeouts are caught
 /// before the general handler.
 /// </summary>
 internal static async Task<string> Activate(string code,string attempt){if(!System.Text.RegularExpressions.Regex.IsMatch(code,"^PFL-ONLINE-(?:[A-F0-9]{8}-){3}[A-F0-9]{8}$"))return "Enter an online trial code beginning PFL-ONLINE-.";System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;try{using(var h=new System.Net.Http.HttpClientHandler()){h.AllowAutoRedirect=false;using(var c=new System.Net.Http.HttpClient(h)){c.Timeout=TimeSpan.FromSeconds(20);var serializer=new JavaScriptSerializer();string body=serializer.Serialize(new {code,attempt});using(var response=await c.PostAsync(Endpoint,new System.Net.Http.StringContent(body,System.Text.Encoding.UTF8,"application/json"))){if(response.StatusCode==System.Net.HttpStatusCode.Forbidden)return "This code is invalid, expired, revoked, or has no launches remaining. Contact the person who supplied your code.";if(!response.IsSuccessStatusCode)return "Activation is temporarily unavailable. Keep this window open and retry.";string raw=await response.Content.ReadAsStringAsync();if(raw.Length>4096)return "Unexpected activation response. Please retry.";var j=serializer.Deserialize<Dictionary<string,object>>(raw);if(j!=null&&j.TryGetValue("activated",out object ok)&&ok is bool&&(bool)ok&&j.TryGetValue("attemptId",out object echoed)&&echoed as string==attempt&&j.TryGetValue("session",out object session)&&session as string=="current-launch-only")return null;return "Activation was not confirmed. Please retry in this window.";}}}}catch(System.Threading.Tasks.TaskCanceledException){return "Connection timed out. Keep this window open and retry within two minutes.";}catch(Exception){return "Could not connect. Check your internet connection, then retry in this window.";}}
 /// <summary>
 /// The attempt id is made once per dialog, so retries in this window reuse it.
 /// </summary>
 internal static bool ShowGate(){using(Form dialog=new Form(){Text="PREFLOP LAB 1.0 — Free Trial",ClientSize=new Size(650,315),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,StartPosition=FormStartPosition.CenterScreen,BackColor=Color.FromArgb(23,36,35),ForeColor=Color.White,Font=new Font("Segoe UI",11)})
 {string attempt=NewAttempt();bool busy=false;var title=new Label(){Text="Activate Your Free Trial",Location=new Point(24,20),AutoSize=true,Font=new Font("Segoe UI",19,FontStyle.Bold)};
 // Typed text is uppercased as entered and capped at 70 characters.
 var detail=new Label(){Text="Trial code: email trials@support-desk.example or Discord trial_helper.\nInternet required. Each launch uses one allowance; activation logs time and public IP.",Location=new Point(24,68),Size=new Size(600,55)};var input=new TextBox(){Location=new Point(24,136),Width=600,CharacterCasing=CharacterCasing.Upper,MaxLength=70};
 var status=new Label(){Location=new Point(24,179),Size=new Size(600,67),ForeColor=Color.FromArgb(255,212,150)};var unlock=new Button(){Text="Activate This Launch",Location=new Point(374,260),Size=new Size(250,36),BackColor=Color.FromArgb(205,244,155),ForeColor=Color.Black,FlatStyle=FlatStyle.Flat};
 // DialogResult is set before Close so that ShowDialog returns OK. Controls are re-enabled only
 // after a failure.
 dialog.FormClosing+= (s,e)=>{if(busy)e.Cancel=true;};unlock.Click+= async (s,e)=>{if(busy)return;busy=true;unlock.Enabled=false;input.Enabled=false;status.Text="Checking your code securely…";string result=await Activate(input.Text.Trim().ToUpperInvariant(),attempt);busy=false;if(result==null){dialog.DialogResult=DialogResult.OK;dialog.Close();return;}status.Text=result;unlock.Enabled=true;input.Enabled=true;};
 dialog.AcceptButton=unlock;dialog.Controls.AddRange(new Control[]{title,detail,input,status,unlock});return dialog.ShowDialog()==DialogResult.OK;}}
}
