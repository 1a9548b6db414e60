using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VeldeRex {
static class BrowserSignIn {
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=2097152};
 static Dictionary<string,object> Object(object value){return value as Dictionary<string,object>;}
 static string Text(Dictionary<string,object> data,string key){object value;return data!=null&&data.TryGetValue(key,out value)?value as string:null;}
 // A sign-in notification must not be able to make a user's browser visit
 // off-site pages or hand other targets to Windows' shell: the gateway
 // itself must return exactly this canonical official address.
 internal static bool AllowedAuthorizationUrl(string value) {
  // Only the path is compared, so a query string is allowed. The host must match exactly, so
  // subdomains fail.
  Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri)
   && uri.Scheme=="https"&&uri.Host=="ixvelia.com"
   && uri.IsDefaultPort && uri.AbsolutePath=="/oauth/codex/authorize"
   && String.IsNullOrEmpty(uri.UserInfo); }
 static void Send(Process process,int id,string method,object parameters)
 { process.StandardInput.WriteLine(Json.Serialize(new{id,method,@params=parameters}));
   process.StandardInput.Flush(); }
 public static Task Connect(string codex,string codexHome,Action<string> status)
 { return ConnectCancellable(codex,codexHome,status,CancellationToken.None); }
 public static async Task ConnectCancellable(string codex,string codexHome,Action<string> status,CancellationToken cancellation)
 {
  if(!File.Exists(codex))throw new FileNotFoundException("Open Codex Desktop once, then run setup again.");
  // Connect only the isolated per-user Codex; the normal Codex application uses
  // its separate default home and remains unaffected.
  ProcessStartInfo startInfo=new ProcessStartInfo(codex,"app-server --listen stdio://")
  { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden,
    RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true,
    WorkingDirectory=Path.GetDirectoryName(codex) };
  startInfo.EnvironmentVariables["CODEX_HOME"]=codexHome; startInfo.EnvironmentVariables["RUST_LOG"]="error";
  using(Process server=Process.Start(startInfo))try{
   // Standard error is redirected, so it is drained and discarded to keep the server from blocking
   // on a full pipe.
   server.ErrorDataReceived+=(sender,args)=>{};server.BeginErrorReadLine();
   bool displayed=false;
    Send(server,1,"initialize",new{clientInfo=new{name="ixvelia_windows_setup",version="1.0.0",title="VeldeRex"},capabilities=new{experimentalApi=true,explicitGatewayOauth=true}});
    // One 5-minute budget covers the whole exchange, including the time spent in the browser.
    DateTime deadline=DateTime.UtcNow.AddMinutes(5);
    while(DateTime.UtcNow<deadline){
     cancellation.ThrowIfCancellationRequested();
     Task<string> read=server.StandardOutput.ReadLineAsync();
     // The same pending read is awaited again below rather than starting a new one, because a
     // StreamReader allows only one outstanding ReadLineAsync. The first 30 seconds pass silently;
     // after that the user is prompted and the wait runs on to the deadline.
     if(await Task.WhenAny(read,Task.Delay(TimeSpan.FromSeconds(30),cancellation))!=read){
      cancellation.ThrowIfCancellationRequested(); status("Finish sign-in in your browser.");
      // Clamped to at least 1 ms so the delay stays valid once the deadline has already passed.
      TimeSpan remaining=TimeSpan.FromMilliseconds(Math.Max(1d,(deadline-DateTime.UtcNow).TotalMilliseconds));
      if(await Task.WhenAny(read,Task.Delay(remaining,cancellation))!=read){cancellation.ThrowIfCancellationRequested();break;}}
     // Null means the server closed standard output.
     string line=await read; if(line==null)throw new IOException("Codex closed its connection before sign-in completed.");
     // Lines that aren't valid JSON are skipped.
     Dictionary<string,object> data;try{data=Json.Deserialize<Dictionary<string,object>>(line);}catch(ArgumentException){continue;}
     // Only responses carry an id; notifications fall through to the method check. Any error
     // response aborts sign-in, and ids that aren't integers are skipped.
     object id;if(data.TryGetValue("id",out id)&&id!=null){ int number;if(!int.TryParse(id.ToString(),out number))continue;
      if(data.ContainsKey("error"))throw new IOException("Codex could not complete browser sign-in. Open Codex and try its IXVELIA sign-in prompt.");
      // The initialized notification, which has no id, must follow the initialize response before
      // any further request is sent.
      if(number==1){server.StandardInput.WriteLine("{\"method\":\"initialized\"}");server.StandardInput.Flush();
       Send(server,2,"account/gatewayOAuth/read",null);}
      // When the server already reports success, no login is started and no browser page opens.
      if(number==2){Dictionary<string,object> oauth=Object(data["result"]);if(Text(oauth,"providerId")!=Configuration.Provider)
        throw new IOException("Codex selected another provider. Review your managed settings before connecting.");
       if(Text(oauth,"status")=="succeeded")return;
       Send(server,3,"account/gatewayOAuth/login",null);}}
     if(Text(data,"method")=="account/gatewayOAuth/changed"){Dictionary<string,object> p=Object(data["params"]);string st=Text(p,"status");
      if(st=="succeeded")return;if(st=="failed")throw new IOException("IXVELIA sign-in was cancelled or failed. Your connection settings are saved; you can retry.");
      string url=Text(p,"authUrl");
      // The browser opens at most once, and only after the address passes the check, even if later
      // notifications repeat authUrl.
      if(!displayed&&url!=null){if(!AllowedAuthorizationUrl(url))
        throw new IOException("The sign-in address was unexpected. No browser page was opened.");
       using(Process.Start(new ProcessStartInfo(url){UseShellExecute=true})){}
       displayed=true;
       status("Sign in to IXVELIA in your browser.");}
     }
    }
    throw new TimeoutException("Sign-in timed out. Select Connect to try again.");
   }finally{try{server.StandardInput.Close();}catch(IOException){} if(!server.HasExited&&!server.WaitForExit(3000))server.Kill();}
 }
}

public static class RestartFlow {
 public static async Task Run(IDesktopLifecycle desktop,Action<string> status,CancellationToken token,int timeoutMs=60000) {
  // Polls every 200 ms until the process is gone; cancellation surfaces from Task.Delay.
  token.ThrowIfCancellationRequested(); if(desktop.IsRunning()){status("Quitting Codex. Complete its quit prompt if one appears…");desktop.RequestQuit();Stopwatch quit=Stopwatch.StartNew();
   while(desktop.IsRunning()){if(quit.ElapsedMilliseconds>=timeoutMs)throw new TimeoutException("Codex is still open. Finish its quit prompt, then try Open Codex again.");await Task.Delay(200,token);}}
  token.ThrowIfCancellationRequested(); status("Opening Codex with your selected provider…"); desktop.Launch();
  Stopwatch opened=Stopwatch.StartNew();while(!desktop.IsRunning()){if(opened.ElapsedMilliseconds>=timeoutMs)throw new TimeoutException("Codex did not finish opening. Open it from the Start menu.");await Task.Delay(250,token);}
  // The fixed 1.2 s pause runs after the process is first seen and before the new-chat link opens.
  await Task.Delay(1200,token);desktop.OpenNewChat();status("Codex reopened. Start in the new chat.");
 }
}
public sealed partial class CodexDesktop:IDesktopLifecycle {
 readonly string executable,applicationId;
 delegate bool EnumWindow(IntPtr window,IntPtr state);
 [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindow callback,IntPtr state);
 [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
 [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window,uint command);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr window,StringBuilder text,int count);
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
 [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
 [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window,uint flags);
 [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
 [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window,int command);
 [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
 [DllImport("user32.dll")] static extern uint SendInput(uint count,Input[] inputs,int size);
 public CodexDesktop(string executablePath,string application){executable=Path.GetFullPath(executablePath);applicationId=application;}
 /// <summary>
 /// Matches by full module path, ignoring case, so same-named programs elsewhere don't count.
 /// Processes that exited or can't be inspected count as not owned.
 /// </summary>
 public bool Owns(int pid){try{using(Process p=Process.GetProcessById(pid))return String.Equals(Path.GetFullPath(p.MainModule.FileName),executable,StringComparison.OrdinalIgnoreCase);}catch(Exception ex){if(ex is ArgumentException||ex is InvalidOperationException||ex is Win32Exception||ex is NotSupportedException)return false;throw;}}
 public bool IsRunning(){Process[] all=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));try{foreach(Process p in all)if(Owns(p.Id))return true;return false;}finally{foreach(Process p in all)p.Dispose();}}
 /// <summary>
 /// Tries the foreground root window (GA_ROOT), then a process main window, then the first unowned
 /// top-level window that is visible or carries one of the two titles.
 /// </summary>
 public IntPtr Window(){uint pid;IntPtr foreground=GetAncestor(GetForegroundWindow(),2);GetWindowThreadProcessId(foreground,out pid);if(foreground!=IntPtr.Zero&&Owns((int)pid))return foreground;
  Process[] all=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));try{foreach(Process p in all)try{if(Owns(p.Id)&&p.MainWindowHandle!=IntPtr.Zero)return p.MainWindowHandle;}catch(InvalidOperationException){}}finally{foreach(Process p in all)p.Dispose();}
  IntPtr found=IntPtr.Zero;EnumWindows((window,unused)=>{uint windowPid;GetWindowThreadProcessId(window,out windowPid);if(GetWindow(window,4)!=IntPtr.Zero||!Owns((int)windowPid))return true;var text=new StringBuilder(256);GetWindowText(window,text,text.Capacity);if(IsWindowVisible(window)||text.ToString()=="ChatGPT"||text.ToString()=="Codex"){found=window;return false;}return true;},IntPtr.Zero);return found;}
 public void RequestQuit(){IntPtr window=Window();if(window==IntPtr.Zero)throw new InvalidOperationException("Show Codex from the taskbar, then select Open Codex again.");Focus(window);Shortcut(81); /* Ctrl+Q */}
 public void Launch(){var manager=(IApplicationActivationManager)new ApplicationActivationManager();try{uint ignored;int hr=manager.ActivateApplication(applicationId,"",0,out ignored);if(hr<0)Marshal.ThrowExceptionForHR(hr);}finally{Marshal.FinalReleaseComObject(manager);}}
 public void OpenNewChat(){ProcessStartInfo info=new ProcessStartInfo("codex://threads/new");info.UseShellExecute=true;using(Process.Start(info)){}}
 /// <summary>
 /// SW_RESTORE first. SetForegroundWindow can be refused, so the foreground root is compared to
 /// make sure the shortcut reaches this window.
 /// </summary>
 public static void Focus(IntPtr window){ShowWindow(window,9);if(!SetForegroundWindow(window)||GetAncestor(GetForegroundWindow(),2)!=GetAncestor(window,2))throw new InvalidOperationException("Bring Codex to the front, then try again.");}
 // Refuses to replay keys while Shift or Alt is held.
 static void Shortcut(ushort key){if((GetAsyncKeyState(16)&0x8000)!=0||(GetAsyncKeyState(18)&0x8000)!=0)throw new InvalidOperationException("Release Shift and Alt, then try again.");Input[] inputs={Key(17,false),Key(key,false),Key(key,true),Key(17,true)};if(SendInput((uint)inputs.Length,inputs,Marshal.SizeOf(typeof(Input)))!=inputs.Length)throw new InvalidOperationException("Codex could not receive keyboard input.");}
 /// <summary>
 /// Type 1 is keyboard input, and flag 2 marks a key release.
 /// </summary>
 static Input Key(ushort key,bool release){return new Input{type=1,data=new InputData{keyboard=new Keyboard{vk=key,scan=0,flags=(uint)(release?2:0),time=0,extra=UIntPtr.Zero}}};}
 [StructLayout(LayoutKind.Sequential)] struct Input{public uint type;public InputData data;}
 /// <summary>
 /// Mouse is the larger union member, so it makes Marshal.SizeOf(Input) match the native INPUT size
 /// that SendInput checks.
 /// </summary>
 [StructLayout(LayoutKind.Explicit)] struct InputData{[FieldOffset(0)]public Keyboard keyboard;[FieldOffset(0)]public Mouse mouse;}
 [StructLayout(LayoutKind.Sequential)] struct Keyboard{public ushort vk,scan;public uint flags,time;public UIntPtr extra;}
 [StructLayout(LayoutKind.Sequential)] struct Mouse{public int x,y;public uint data,flags,time;public UIntPtr extra;}
 [ComImport,Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 interface IApplicationActivationManager{[PreserveSig]int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)]string app,[MarshalAs(UnmanagedType.LPWStr)]string arguments,uint options,out uint processId);[PreserveSig]int ActivateForFile(IntPtr a,IntPtr b,IntPtr c,out uint pid);[PreserveSig]int ActivateForProtocol(IntPtr a,IntPtr b,out uint pid);}
}

}
