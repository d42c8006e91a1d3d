/*
 * Drives the SetupForm wizard inside the test process. The form is created through reflection and
 * shown, then its private buttons are clicked and its fields edited, all found by name. Open
 * copies the Sandbox variables into this process's environment, which is why the assembly turns
 * off parallel tests. Each test moves page by page with btnNext and checks texts in the chosen
 * language.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenvoTec.Tests {
  // El asistente (SetupForm) en este proceso, bajo Xvfb, llevado con sus propios botones y campos
  public class WizardTests {
    static Form Open(Sandbox sb) {
      foreach (KeyValuePair<string,string> kv in sb.Env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
      // SetupForm is not public, so it is looked up in the assembly of DriverInfo. Passing true
      // lets Activator use a non-public constructor.
      Form f=(Form)Activator.CreateInstance(typeof(DriverInfo).Assembly.GetType("FenvoTec.SetupForm"), true);
      f.Show(); return f;
    }
    /// <summary>
    /// Reads a private instance field by name. If the name is not found, GetField returns null and
    /// the GetValue call throws.
    /// </summary>
    static T Get<T>(Form f, string field) { return (T)f.GetType().GetField(field, BindingFlags.NonPublic|BindingFlags.Instance).GetValue(f); }

    [Fact]
    public void Instalar_ListaDriversPruebaConexionYResumeConAviso() {
      using (Sandbox sb=new Sandbox()) {
        sb.Add("Win32_PrinterDriver","Brother MFC-J5730DW Printer,3,Windows x64");
        sb.Add("Win32_PrinterDriver","Brother HL-L2350DW series,3,Windows x64");
        sb.Add("Win32_Printer","Aula 2","DriverName=Brother HL-L2350DW series","PortName=IP_10.1.2.3");
        using (Form f=Open(sb)) {
          Button next=Get<Button>(f,"btnNext"), back=Get<Button>(f,"btnBack"), test=Get<Button>(f,"btnTest");
          TextBox ip=Get<TextBox>(f,"txtIp"), queue=Get<TextBox>(f,"txtQueue"), summary=Get<TextBox>(f,"txtSummary");
          Label result=Get<Label>(f,"lblTest");
          // Index 1 selects Portuguese, as the "Seguinte >" text shows.
          Get<ComboBox>(f,"cmbLang").SelectedIndex=1;
          Assert.Equal("Seguinte >", next.Text);

          next.PerformClick();
          ComboBox.ObjectCollection items=Get<ComboBox>(f,"cmbDriver").Items;
          Assert.Equal(2, items.Count);
          // The driver whose queue has an IP_ port is listed first with that IP, and the same IP
          // fills txtIp.
          Assert.Equal("Brother HL-L2350DW series  —  10.1.2.3", items[0]);
          Assert.Equal("10.1.2.3", ip.Text);
          ip.Text="127.0.0.1";
          // A listener on loopback port 9100 stands in for the printer, so the test button
          // succeeds. After Stop, the second click must report failure.
          TcpListener printer=new TcpListener(IPAddress.Loopback, 9100);
          printer.Start();
          try { test.PerformClick(); } finally { printer.Stop(); }
          Assert.Equal("Ligação correta na porta 9100.", result.Text);
          test.PerformClick();
          Assert.Equal("Não foi possível ligar. Verifique o IP e se a impressora está ligada.", result.Text);

          next.PerformClick();
          queue.Text="Aula 2";
          next.PerformClick();
          // The summary warns that "Aula 2" already exists. Going back and choosing "Sala 3" must
          // drop the warning.
          foreach (string s in new[]{"Brother HL-L2350DW series","127.0.0.1","Aula 2","Já existe uma impressora com esse nome."}) Assert.Contains(s, summary.Text);
          back.PerformClick();
          queue.Text="Sala 3";
          next.PerformClick();
          Assert.Contains("Sala 3", summary.Text);
          Assert.DoesNotContain("Já existe", summary.Text);
        }
      }
    }

    [Fact]
    public void Desinstalar_VaAlResumenYBorraColaPuertoYConfig() {
      using (Sandbox sb=new Sandbox()) {
        sb.InstallSilently();
        using (Form f=Open(sb)) {
          Button next=Get<Button>(f,"btnNext");
          // Index 2 gives English texts, as the checks below expect.
          Get<ComboBox>(f,"cmbLang").SelectedIndex=2;
          Get<RadioButton>(f,"rbUninstall").Checked=true;
          next.PerformClick();
          // Choosing uninstall jumps straight to page 3, the summary, and Next reads "Uninstall".
          Assert.True(Get<Panel[]>(f,"pages")[3].Visible);
          Assert.Equal("Uninstall", next.Text);
          Get<CheckBox>(f,"chkWipe").Checked=true;
          next.PerformClick();
          Assert.True(Get<Panel[]>(f,"pages")[4].Visible);
          Assert.Equal("LanlaLia was uninstalled.", Get<Label>(f,"lblDoneText").Text);
          Assert.Null(sb.Read("Win32_Printer","Aula 2"));
          Assert.Null(sb.Read("Win32_TCPIPPrinterPort","127.0.0.1_9101"));
          Assert.False(System.IO.File.Exists(System.IO.Path.Combine(sb.DataDir,"config.ini")));
        }
      }
    }
  }
}
