/*
 * Command-line entry point that writes one JSON object per line to standard output and maps
 * outcomes to exit codes: 0 when healthy, 2 for an unhealthy result, 3 when cancelled and 1 for
 * any other error. After loading the trust store and the required game, root and state arguments,
 * it takes one of two paths. Recover and uninstall run under a lock on the state folder. Apply,
 * verify and check build InstallOptions and await Installer.Run. Ctrl+C or lines on redirected
 * standard input can cancel the run or change the download limit while it is going.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ran.Patching;

static class Program {
  static async Task<int> Main(string[] args) {
    var outputLock = new object();
    // The lock keeps lines written from different threads from interleaving, and the installer
    // receives Emit as its output callback.
    void Emit(object value) {
      lock (outputLock) Console.WriteLine(JsonSerializer.Serialize(value,Format.Json));
    }
    try {
      Format.Require(args.Length > 0,"Commands: capabilities, check, apply, verify, recover, uninstall");
      if (args[0]=="capabilities") {
        // Capabilities needs no other arguments and reports fixed protocol numbers plus the
        // running process architecture.
        Emit(new{status="capabilities",protocol=1,transaction=2,patch=1,archive=1,operation=1,architecture=RuntimeInformation.ProcessArchitecture.ToString(),delta=new[]{"gear-v1","fixed64-v1"}});
        return 0;
      }
      var arguments=new Arguments(args,1);
      // Without --trust, the key file is read from beside the executable.
      var trust=Format.Read<TrustStore>(File.ReadAllBytes(arguments.Optional("trust")??Path.Combine(AppContext.BaseDirectory,"trusted-keys.json")));
      var game=arguments.Required("game");
      var root=arguments.Required("root");
      var state=arguments.Required("state");
      var installer=new Installer(Emit);
      int currentLimit=arguments.Number("limit-kbps",0);
      Format.Require(currentLimit>=0&&currentLimit<=1048576,"Invalid download limit");
      // The installer reads the limit through this delegate, so a "limit" line read later on
      // standard input changes it mid-run; Volatile.Read pairs with the reader's Volatile.Write.
      installer.DownloadLimit=()=>Volatile.Read(ref currentLimit);
      using var cancel=new CancellationTokenSource();
      // Setting e.Cancel keeps the process alive so cancellation surfaces as
      // OperationCanceledException and the cancelled status is still emitted.
      Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;cancel.Cancel();};
      if (Console.IsInputRedirected) Task.Run(()=>{
        // Limit lines that fail to parse or fall outside 0 to 1048576 are ignored, and an
        // IOException ends the reader quietly.
        try{for(string? line;(line=Console.ReadLine())!=null;){
          if(line=="cancel")cancel.Cancel();
          else if(line.StartsWith("limit ",StringComparison.Ordinal)&&int.TryParse(line[6..],out int limit)&&limit>=0&&limit<=1048576)Volatile.Write(ref currentLimit,limit);
        }}catch(IOException){}});
      if (args[0]=="recover"||args[0]=="uninstall") {
        Paths.NoLinks(state);
        Paths.NoLinks(root);
        root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        state=Path.GetFullPath(state).TrimEnd(Path.DirectorySeparatorChar);
        // For example, root C:\Games\X with state C:\Games\X\state is rejected because state
        // starts with root plus a separator; all three checks ignore case.
        Format.Require(!root.Equals(state,StringComparison.OrdinalIgnoreCase)&&!root.StartsWith(state+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!state.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Game and state paths must be separate");
        Format.Require(Path.GetPathRoot(root)==Path.GetPathRoot(state),"Recovery must use the game's volume");
        Directory.CreateDirectory(state);
        // Held until return. It is the lock that apply, verify and check hold on the state folder,
        // so no other run on the same state can take it meanwhile.
        using var exclusive=Node.AcquireCooperativeLock(state);
        installer.Recover(Path.GetFullPath(root),Path.GetFullPath(state),trust,game);
        if (args[0]=="uninstall") installer.Uninstall(root,state,trust,game);
        Emit(new{status="result",healthy=true,uninstalled=args[0]=="uninstall"});
        return 0;
      }
      Format.Require(args[0]=="apply"||args[0]=="verify"||args[0]=="check","Unknown patch command");
      int trustInstalled=arguments.Number("trust-installed",0);
      // The value must be 0 or 1, and 1 is refused for verify.
      Format.Require(trustInstalled is 0 or 1&&(trustInstalled==0||args[0]!="verify"),"Invalid --trust-installed");
      var options=new InstallOptions(
        arguments.Required("manifest"),root,state,game,trust,
        args[0]!="apply",
        arguments.Number("limit-kbps",0),
        arguments.Optional("manifest-sha256"),
        arguments.Optional("release"),
        arguments.Optional("exe"),
        args[0]=="check",
        trustInstalled==1);
      var result=await installer.Run(options,cancel.Token);
      Emit(new{status="result",releaseId=result.ReleaseId,changedFiles=result.ChangedFiles,removedFiles=result.RemovedFiles,downloaded=result.DownloadedBytes,reused=result.ReusedBytes,healthy=result.Healthy,expandedIntegrity=result.UsedInstalledReceipt,expandedIssuer=result.TrustedInstalled,inspectedBytes=result.InspectedBytes});
      return result.Healthy?0:2;
    } catch(OperationCanceledException){
      Emit(new{status="cancelled",reason="Operation interrupted; verified cached data retained for retry"});
      return 3;
    } catch(Exception error) {
      Emit(new{status="error",reason=error.Message});
      return 1;
    }
  }
}
