using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Los tests cambian variables de entorno del proceso: uno cada vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvoTec.Tests {
  // Carpeta temporal de una prueba: HOME, XDG_*, TMPDIR y el spooler de los stand-ins apuntan aqui
  sealed class Sandbox : IDisposable {
    public readonly string Root, Spooler, Tmp, Data, Config;
    public Sandbox() {
      // A fresh GUID root per test, so no run sees another's spooler, data or logs.
      Root=Path.Combine(Path.GetTempPath(), "lanlalia-test-"+Guid.NewGuid().ToString("N"));
      Spooler=Path.Combine(Root,"spooler"); Tmp=Path.Combine(Root,"tmp"); Data=Path.Combine(Root,"data"); Config=Path.Combine(Root,"config");
      foreach (string d in new[]{Spooler,Tmp,Data,Config}) Directory.CreateDirectory(d);
    }
    public string AppDir { get { return Path.Combine(Data,"LanlaLia"); } }     // LocalApplicationData/LanlaLia
    public string DataDir { get { return Path.Combine(Config,"LanlaLia"); } }  // ApplicationData/LanlaLia
    public Dictionary<string,string> Env { get { return new Dictionary<string,string>{
      {"HOME",Root}, {"XDG_DATA_HOME",Data}, {"XDG_CONFIG_HOME",Config}, {"TMPDIR",Tmp}, {"SPOOLER_DIR",Spooler}}; } }

    // Instancia WMI en el spooler: un fichero con lineas Propiedad=valor
    public void Add(string cls, string name, params string[] props) {
      // The class is a folder and the instance name is the file name; adding the same name again
      // overwrites it.
      Directory.CreateDirectory(Path.Combine(Spooler,cls)); File.WriteAllLines(Path.Combine(Spooler,cls,name), props);
    }
    public string[] Read(string cls, string name) {
      // Null means the instance is gone, which is how tests check that a queue or port was
      // deleted.
      string f=Path.Combine(Spooler,cls,name); return File.Exists(f) ? File.ReadAllLines(f) : null;
    }

    // Ejecuta SetupLanlaLia.exe con mono, como lo ejecuta un usuario
    public int Run(params string[] args) {
      string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SetupLanlaLia.exe");
      ProcessStartInfo psi=new ProcessStartInfo("mono", "\""+exe+"\"");
      // Each argument is quoted so values with spaces, like "/NAME=Aula 2", stay one argument.
      foreach (string a in args) psi.Arguments+=" \""+a+"\"";
      psi.UseShellExecute=false; psi.WorkingDirectory=Root;
      foreach (KeyValuePair<string,string> kv in Env) psi.EnvironmentVariables[kv.Key]=kv.Value;
      using (Process p=Process.Start(psi)) {
        // After two minutes the process is killed and the test fails instead of hanging.
        if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("SetupLanlaLia "+psi.Arguments); }
        return p.ExitCode;
      }
    }

    // Drivers de Brother (y uno que no lo es) y la cola "Aula 2" en LPT1:, luego la instalacion silenciosa
    public int InstallSilently() {
      Add("Win32_PrinterDriver","Brother HL-L2350DW series,3,Windows x64");
      Add("Win32_PrinterDriver","Brother MFC-J5730DW Printer,3,Windows x64");
      Add("Win32_PrinterDriver","Canon Generic PCL6,3,Windows x64");
      Add("Win32_Printer","Aula 2","DriverName=Brother HL-L2350DW series","PortName=LPT1:");
      // Callers expect exit code 1 here, since the startup shortcut fails under Mono.
      return Run("/S","/IP=127.0.0.1","/NAME=Aula 2","/LANG=pt","/ADMINPASS=clave1");
    }

    /// <summary>
    /// Cleanup errors are swallowed so they never replace the test's own outcome.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root,true); } catch {} }
  }
}
