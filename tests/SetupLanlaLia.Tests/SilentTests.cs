/*
 * Runs SetupLanlaLia.exe as a child process inside a fresh Sandbox and checks its exit code and
 * the files it leaves behind. Each test first writes fake driver and printer entries into the
 * spooler folder. It then runs the command line through Sandbox.Run and reads the results back
 * with Sandbox.Read or plain file reads. The uninstall test calls InstallSilently first, so that a
 * queue, a port and the app exist to be removed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FenvoTec.Tests {
  // Linea de comandos: /S, /S /UNINSTALL y /LISTDRIVERS sobre los stand-ins de stubs/
  public class SilentTests {
    [Fact]
    public void SinDriverBrother_SaleConDosYNoInstalaNada() {
      using (Sandbox sb=new Sandbox()) {
        sb.Add("Win32_PrinterDriver","Canon Generic PCL6,3,Windows x64");
        // With only a non-Brother driver present, the setup should exit with 2 and create neither
        // config.ini nor the app folder.
        Assert.Equal(2, sb.Run("/S","/IP=127.0.0.1","/NAME=Aula 2"));
        Assert.False(File.Exists(Path.Combine(sb.DataDir,"config.ini")));
        Assert.False(Directory.Exists(sb.AppDir));
      }
    }

    [Fact]
    public void ListDrivers_UnaLineaPorDriverOrdenadaConLaIpDeSuPuerto() {
      using (Sandbox sb=new Sandbox()) {
        sb.Add("Win32_PrinterDriver","Brother MFC-J5730DW Printer,3,Windows x64");
        sb.Add("Win32_PrinterDriver","Brother HL-L2350DW series,3,Windows x64");
        sb.Add("Win32_Printer","A local","DriverName=Brother HL-L2350DW series","PortName=LPT1:");
        sb.Add("Win32_Printer","B red","DriverName=Brother HL-L2350DW series","PortName=IP_10.1.2.3");
        Assert.Equal(0, sb.Run("/LISTDRIVERS"));
        Assert.Equal(new[]{"Brother HL-L2350DW series | IP_10.1.2.3 | 10.1.2.3 | B red", "Brother MFC-J5730DW Printer |  |  | "},
          File.ReadAllLines(Path.Combine(sb.Tmp,"lanlalia-drivers.txt")));
      }
    }

    [Fact]
    public void InstalacionSilenciosa_DejaAppConfigPuertoYColaConElDriverJ5730() {
      using (Sandbox sb=new Sandbox()) {
        // Exit code 1 is expected because the startup shortcut fails under Mono, as the log checks
        // below show, while every other install step still takes effect.
        Assert.Equal(1, sb.InstallSilently());
        Assert.True(File.Exists(Path.Combine(sb.AppDir,"LanlaLia.exe")));
        using (SHA256 sha=SHA256.Create())
          Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("clave1"))).Replace("-","").ToLowerInvariant(),
            File.ReadAllText(Path.Combine(sb.DataDir,"admin.key")));
        string[] ini=File.ReadAllLines(Path.Combine(sb.DataDir,"config.ini"));
        foreach (string l in new[]{"Language=pt","TargetHost=127.0.0.1","TargetPort=9100","ListenPort=9101","QueueName=Aula 2"}) Assert.Contains(l, ini);
        // The new port is named host_port, using 9101, the ListenPort, while config.ini points the
        // app at the printer on 9100.
        Assert.Equal(new[]{"HostAddress=127.0.0.1","PortNumber=9101","Protocol=1"}, sb.Read("Win32_TCPIPPrinterPort","127.0.0.1_9101"));
        // "Aula 2" keeps its name but now uses the J5730 driver and the new port, in place of the
        // HL-L2350DW driver and LPT1: it had.
        Assert.Equal(new[]{"DriverName=Brother MFC-J5730DW Printer","PortName=127.0.0.1_9101"}, sb.Read("Win32_Printer","Aula 2"));
        // el acceso directo de inicio es del shell de Windows: bajo Mono es el unico fallo
        string log=File.ReadAllText(Path.Combine(sb.Tmp,"LanlaLia-setup.log"));
        Assert.StartsWith("System.NotImplementedException", log);
        Assert.Contains("CreateShortcut", log);
      }
    }

    [Fact]
    public void DesinstalacionSilenciosa_QuitaColaPuertoYAppYConservaAuditoriaHastaPurgar() {
      using (Sandbox sb=new Sandbox()) {
        sb.InstallSilently();
        string audit=Path.Combine(sb.DataDir,"auditoria");
        Directory.CreateDirectory(audit); File.WriteAllText(Path.Combine(audit,"2026-12.log"),"trabajo");
        // "Otra" is a queue the setup did not create; it must survive the uninstall.
        sb.Add("Win32_Printer","Otra","DriverName=Brother HL-L2350DW series","PortName=LPT1:");
        // /WIPE empties the files of the data folder, yet the auditoria subfolder and its log must
        // remain.
        Assert.Equal(0, sb.Run("/S","/UNINSTALL","/WIPE"));
        Assert.Null(sb.Read("Win32_Printer","Aula 2"));
        Assert.Null(sb.Read("Win32_TCPIPPrinterPort","127.0.0.1_9101"));
        Assert.NotNull(sb.Read("Win32_Printer","Otra"));
        Assert.False(Directory.Exists(sb.AppDir));
        Assert.Empty(Directory.GetFiles(sb.DataDir));
        Assert.True(File.Exists(Path.Combine(audit,"2026-12.log")));
        // Only a run with /PURGEAUDIT removes the audit folder.
        Assert.Equal(0, sb.Run("/S","/UNINSTALL","/PURGEAUDIT"));
        Assert.False(Directory.Exists(audit));
      }
    }
  }
}
