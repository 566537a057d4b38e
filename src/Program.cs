/*
 * Runs either as a stdio MCP server or as a windowed setup tool, chosen by Main from its
 * arguments. In stdio mode the DPAPI-protected configuration is loaded through Platform and
 * passed, possibly null, to McpServer together with the console streams. With no arguments the
 * console is detached and SetupForm is shown, guarded by a per-user mutex. Platform binds the
 * configuration to this Windows machine with a hash of the registry MachineGuid, refuses paths
 * containing reparse points, restricts the state directory's ACL, and swaps in the config file and
 * installed executable through temporary files.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace RemoteWorkspaceBridge {
public static class Program {
  [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool FreeConsole();
  [STAThread] public static int Main(string[] args) {
    // UTF-8 without a byte-order mark, so no BOM bytes are written ahead of the protocol stream.
    Console.InputEncoding=new UTF8Encoding(false);
    Console.OutputEncoding=new UTF8Encoding(false);
    if(args.Length==1 && args[0]=="stdio") {
      BridgeConfig cfg=null;
      // A load failure is only reported; cfg stays null and is still handed to McpServer.Run.
      try{cfg=Platform.LoadConfig();}catch(Exception){Console.Error.WriteLine("桥配置暂不可用，原配置已保留；initialize/tools/list仍可用，请打开设置检查绑定。");}
      // Diagnostics go to stderr because stdout is the stream handed to the server.
      try{return McpServer.Run(cfg,Console.In,Console.Out);}
      catch(Exception){Console.Error.WriteLine("MCP协议通道已关闭。");return 1;}
    }
    if(args.Length==0) {
      FreeConsole();
      var setupSid=System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
      bool setupOwner;
      // The user's SID in the name gives each account its own instance, and the Global prefix
      // makes it visible across sessions. When setupOwner is false, another process already holds
      // the mutex and this one only shows a notice.
      using(var setupMutex=new System.Threading.Mutex(true,@"Global\RemoteWorkspaceBridge.Setup."+setupSid,out setupOwner)) {
        if(!setupOwner) {
          MessageBox.Show("桥配置窗口已经打开。","远程工作台 Codex 桥");
          return 0;
        }
        // ReleaseMutex runs in finally because this thread owns the mutex; disposing it without
        // releasing would leave it abandoned.
        try {
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          Application.Run(new SetupForm());
        } finally { setupMutex.ReleaseMutex(); }
      }
      return 0;
    }
    // Any other argument combination prints usage and exits with code 2.
    Console.Error.WriteLine("双击打开配置；Codex 使用参数 stdio 启动 MCP 桥。");
    return 2;
  }
}

public static class Platform {
  public const string Version = "0.5.0";
  public static readonly string StateRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteWorkspaceBridge");
  public static readonly string BinDirectory = System.IO.Path.Combine(StateRoot, "bin");
  public static readonly string ExecutablePath = System.IO.Path.Combine(BinDirectory, "RemoteWorkspaceBridge.exe");
  public static readonly string ConfigPath = System.IO.Path.Combine(StateRoot, "config.dat");
  /// <summary>
  /// The same entropy is used by Protect and Unprotect; changing it makes an existing config.dat
  /// undecryptable.
  /// </summary>
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RemoteWorkspaceBridge.config.v1");
  /// <summary>
  /// Reads the 64-bit registry view so a 32-bit process sees the same key. The GUID is reformatted
  /// as lowercase "D" before hashing, so braces or case in the stored value do not change the
  /// result, which is 64 lowercase hex characters.
  /// </summary>
  public static string MachineId() {
    using(var hk=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64))
    using(var key=hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
      var raw = key == null ? null : key.GetValue("MachineGuid") as string;
      Guid g; if(!Guid.TryParse(raw,out g)) throw new InvalidOperationException("无法读取 Windows 固定机器标识。");
      using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("RemoteWorkspace.v1:"+g.ToString("D")))).Replace("-","").ToLowerInvariant();
    }
  }
  public static void ValidateMachine(BridgeConfig config) {
    if(config == null) throw new InvalidOperationException("尚未配置桥。请双击 RemoteWorkspaceBridge.exe 完成配对。");
    if(config.MachineId != MachineId()) throw new InvalidOperationException("桥配置属于另一台 Windows 电脑，原配置已保留，请打开设置检查绑定。");
    if(string.IsNullOrEmpty(config.Token) || string.IsNullOrEmpty(config.DeviceId)) throw new InvalidOperationException("桥配置不完整，原配置已保留，请打开设置检查绑定。");
  }
  /// <summary>
  /// Only not-found errors map to false; access-denied and other errors propagate, so a path that
  /// cannot be checked is not treated as missing.
  /// </summary>
  public static bool ExistsChecked(string path) {
    try { System.IO.File.GetAttributes(path); return true; }
    catch(System.IO.FileNotFoundException) { return false; }
    catch(System.IO.DirectoryNotFoundException) { return false; }
  }
  /// <summary>
  /// Returns null only when the file is absent; decryption, parsing or machine validation failures
  /// throw. The decrypted plaintext is zeroed even when parsing fails.
  /// </summary>
  public static BridgeConfig LoadConfig() {
    if(!ExistsChecked(ConfigPath)) return null;
    RejectReparseAncestors(ConfigPath);
    var protectedData = System.IO.File.ReadAllBytes(ConfigPath);
    var bytes = ProtectedData.Unprotect(protectedData,Entropy,DataProtectionScope.CurrentUser);
    try {
      var obj = Json.Parse(Encoding.UTF8.GetString(bytes));
      var c = new BridgeConfig { ServerUrl=Json.String(obj,"ServerUrl",null), DeviceId=Json.String(obj,"DeviceId",null), Token=Json.String(obj,"Token",null), MachineId=Json.String(obj,"MachineId",null) };
      ValidateMachine(c); return c;
    } finally { Array.Clear(bytes,0,bytes.Length); }
  }
  public static void RejectReparseAncestors(string path) {
    // Walks from the full path up through each parent until GetDirectoryName yields null above the
    // drive root, checking the file itself first.
    for(var current=System.IO.Path.GetFullPath(path); !string.IsNullOrEmpty(current); current=System.IO.Path.GetDirectoryName(current)) {
      if((System.IO.Directory.Exists(current) || System.IO.File.Exists(current)) && (System.IO.File.GetAttributes(current)&System.IO.FileAttributes.ReparsePoint)!=0)
        throw new InvalidOperationException("桥安装目录不能包含符号链接或目录联接。");
    }
  }
  static void SecureDirectory(string path) {
    var sec=new System.Security.AccessControl.DirectorySecurity();
    sec.SetAccessRuleProtection(true,false); // 不继承父目录/网络共享的宽松ACL。
    // Full control for the current user, LocalSystem and Administrators, inherited by subfolders
    // and files.
    var sids=new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User,new System.Security.Principal.SecurityIdentifier("S-1-5-18"),new System.Security.Principal.SecurityIdentifier("S-1-5-32-544")};
    foreach(var sid in sids) sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
    System.IO.Directory.SetAccessControl(path,sec);
  }
  /// <summary>
  /// Validation comes first, so nothing is written for an incomplete or foreign config. The data
  /// goes to a uniquely named temp file, is flushed to disk, then replaces or becomes config.dat,
  /// so readers see either the old file or the new one whole.
  /// </summary>
  public static void SaveConfig(BridgeConfig config) {
    ValidateMachine(config);
    RejectReparseAncestors(StateRoot);
    System.IO.Directory.CreateDirectory(StateRoot);
    SecureDirectory(StateRoot);
    var bytes=Encoding.UTF8.GetBytes(Json.Serialize(config));
    byte[] protectedData;
    try{protectedData=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser);}finally{Array.Clear(bytes,0,bytes.Length);}
    string tmp=ConfigPath+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{
      using(var stream=new System.IO.FileStream(tmp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){
        stream.Write(protectedData,0,protectedData.Length); stream.Flush(true);
      }
      if(System.IO.File.Exists(ConfigPath)) System.IO.File.Replace(tmp,ConfigPath,null); else System.IO.File.Move(tmp,ConfigPath);
    }finally{if(System.IO.File.Exists(tmp))System.IO.File.Delete(tmp);}
  }
  public static void InstallBinary() {
    RejectReparseAncestors(StateRoot); RejectReparseAncestors(BinDirectory);
    System.IO.Directory.CreateDirectory(StateRoot); SecureDirectory(StateRoot);
    System.IO.Directory.CreateDirectory(BinDirectory);
    var source=System.Reflection.Assembly.GetExecutingAssembly().Location;
    // Returns early when already running from the installed path, where source and target are the
    // same file.
    if(string.Equals(System.IO.Path.GetFullPath(source),ExecutablePath,StringComparison.OrdinalIgnoreCase))return;
    string tmp=System.IO.Path.Combine(BinDirectory,".update-"+Guid.NewGuid().ToString("N")+".tmp");
    string backup=ExecutablePath+".previous-"+Guid.NewGuid().ToString("N");
    try {
      System.IO.File.Copy(source,tmp,false);
      // Reopening exclusively and calling Flush(true) pushes the copied bytes to disk before the
      // swap.
      using(var stream=new System.IO.FileStream(tmp,System.IO.FileMode.Open,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None))stream.Flush(true);
      // Checked again immediately before replacing, after the copy step.
      RejectReparseAncestors(ExecutablePath);
      if(ExistsChecked(ExecutablePath)) System.IO.File.Replace(tmp,ExecutablePath,backup); else System.IO.File.Move(tmp,ExecutablePath);
    } catch(System.IO.IOException ex) {
      throw new System.IO.IOException("桥程序未能更新，旧程序和绑定已保留。请关闭正在使用此桥的 Codex，检查文件权限后再点更新；无需重新配对。",ex);
    } finally {
      if(System.IO.File.Exists(tmp))System.IO.File.Delete(tmp);
    }
  }
  /// <summary>
  /// Points Codex at the installed copy rather than the running file, with the single stdio
  /// argument Main expects.
  /// </summary>
  public static string TomlSnippet() {
    return "[mcp_servers.remote_workspace]\r\ncommand = "+Json.Serialize(ExecutablePath)+"\r\nargs = [\"stdio\"]\r\n";
  }
}
}
