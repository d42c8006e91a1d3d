using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

namespace FenvoTec {
  static class Program {
    /// <summary>
    /// Entry point. STAThread is required for WinForms and for the COM shell object used when the
    /// startup shortcut is created.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
      // Only the first argument is checked for this switch. When it matches, every other argument
      // is ignored and no UI is shown.
      if (args.Length > 0 && args[0].Equals("/LISTDRIVERS", StringComparison.OrdinalIgnoreCase)) {
        StringBuilder sb=new StringBuilder();
        // Writes one line per driver in the form "driver | port | ip | printer". Drivers that have
        // no queue leave the last three fields empty.
        foreach (DriverInfo p in Installer.Printers()) { sb.AppendLine(p.Driver+" | "+p.Port+" | "+p.Ip+" | "+p.Printer); }
        // The file in the temp folder is overwritten on each run, and nothing is written to the
        // console.
        File.WriteAllText(Path.Combine(Path.GetTempPath(),"lanlalia-drivers.txt"), sb.ToString()); return;
      }
      // Defaults apply when a switch is absent. A null lang means the language is later chosen
      // from the UI culture, and an empty adminpass skips seeding the administration key.
      bool silent=false; string ip="192.168.1.145", queue="LanlaLia", lang=null, adminpass=""; bool uninst=false, wipe=false, purge=false;
      foreach (string a in args) {
        if (a.Equals("/S",StringComparison.OrdinalIgnoreCase) || a.Equals("--silent",StringComparison.OrdinalIgnoreCase)) silent=true;
        else if (a.StartsWith("/IP=",StringComparison.OrdinalIgnoreCase)) ip=a.Substring(4);
        else if (a.StartsWith("/NAME=",StringComparison.OrdinalIgnoreCase)) queue=a.Substring(6);
        else if (a.StartsWith("/LANG=",StringComparison.OrdinalIgnoreCase)) lang=a.Substring(6);
        else if (a.Equals("/UNINSTALL",StringComparison.OrdinalIgnoreCase)) uninst=true;
        else if (a.Equals("/WIPE",StringComparison.OrdinalIgnoreCase)) wipe=true;
        else if (a.Equals("/PURGEAUDIT",StringComparison.OrdinalIgnoreCase)) purge=true;
        else if (a.StartsWith("/ADMINPASS=",StringComparison.OrdinalIgnoreCase)) adminpass=a.Substring(11);
      }
      // The process exit code is Silent.Run's result: 0 on success, 1 after an exception, 2 when
      // no matching driver is found.
      if (silent) { Environment.Exit(Silent.Run(ip,queue,lang,uninst,wipe,purge,adminpass)); return; }
      // Visual styles and text rendering have to be set before the first window is created.
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm());
    }
  }

  // ---------------- Textos / idiomas ----------------
  static class Translations {
    /// <summary>
    /// Shared current language code read by Lookup. It stays "es" until Set or SetDefault changes
    /// it.
    /// </summary>
    public static string Code = "es";
    /// <summary>
    /// Maps a language code to its table of key-to-text entries.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string,string>> D = new Dictionary<string, Dictionary<string,string>>();
    static Translations() {
      // Each Add call passes alternating key and value strings. Texts with {0} and similar
      // placeholders are meant for FormatText, and summary_install expects five arguments.
      Add("es","win","Instalador de LanlaLia","step0","Bienvenida","step1","Impresora","step2","Nombre de la impresora","step3","Resumen","step4","Resultado",
        "welcome_head","Bienvenido al instalador de LanlaLia","welcome_text","Este asistente instala la utilidad que permite escribir el nombre de usuario al imprimir para el Bloqueo Seguro de Funciones de la impresora.\r\n\r\nAntes de continuar, compruebe que el driver de la impresora ya está instalado en este equipo.",
        "lang","Idioma del programa:","mode","Qué desea hacer:","install","Instalar","uninstall","Desinstalar",
        "driver_ok","Driver detectado: {0}","driver_missing","No se ha encontrado el driver de la impresora. Instálelo antes de continuar.","driver_count","{0} driver(s) instalado(s) en el equipo.","driver_sel","Driver de la impresora:",
        "no_ip","sin IP","admin_key","Clave de administración (opcional):","admin_hint","Se pedirá para entrar en la administración. Si se deja vacío, se crea la primera vez que se abra.",
        "admin_defined","Clave de administración: definida.","admin_notset","Clave de administración: se pedirá la primera vez.","bad_admin","La clave de administración debe tener al menos 4 caracteres.",
        "next","Siguiente >","back","< Atrás","cancel","Cancelar","install_btn","Instalar","uninstall_btn","Desinstalar","close","Cerrar",
        "printer_head","Dirección de la impresora","printer_text","Escriba la dirección IP de la impresora en la red.","ip","Dirección IP:","test","Probar conexión",
        "test_ok","Conexión correcta en el puerto 9100.","test_fail","No se pudo conectar. Compruebe la IP y que la impresora esté encendida.",
        "queue_head","Nombre de la impresora","queue_text","Elija el nombre con el que aparecerá la impresora en la lista de impresoras de Windows.","queue","Nombre:","queue_hint","Por ejemplo: LanlaLia, Impresora SFL, Aula 2...",
        "summary_head","Resumen","summary_install","Se va a instalar:\r\n\r\n  • Idioma: {0}\r\n  • Impresora: {1}\r\n  • IP: {2}\r\n  • Cola de Windows: {3}\r\n  • Aplicación: {4}\r\n\r\nPulse Instalar para continuar.",
        "summary_uninstall","Se va a desinstalar LanlaLia:\r\n\r\n  • Se cerrará la aplicación.\r\n  • Se eliminará la cola de impresión SFL y su puerto.\r\n  • Se borrará la aplicación instalada.\r\n\r\nPulse Desinstalar para continuar.",
        "wipe","Borrar también la configuración y la licencia (la auditoría se conserva)","purge","Borrar también la auditoría (historial de trabajos)",
        "installing","Instalando... espere por favor.","uninstalling","Desinstalando... espere por favor.",
        "done_install","LanlaLia se ha instalado correctamente.\r\n\r\nLa impresora «{0}» ya está disponible. Al imprimir en ella se pedirá el nombre de usuario.\r\n\r\nSolicite su licencia en https://licencias.example/solicitar.html (modo demo hasta activarla).","done_uninstall","LanlaLia se ha desinstalado.",
        "error","No se pudo completar la operación:\r\n\r\n{0}","admin","\r\n\r\nSi el error es de permisos, cierre el instalador y ejecúterelo como administrador.",
        "bad_ip","La dirección IP no es válida.","bad_name","El nombre no es válido (no puede estar vacío ni contener \\ / : * ? \" < > |).","exists","Ya existe una impresora con ese nombre. Se reemplazará.","unknown","Error desconocido.");

      Add("pt","win","Instalador do LanlaLia","step0","Bem-vindo","step1","Impressora","step2","Nome da impressora","step3","Resumo","step4","Resultado",
        "welcome_head","Bem-vindo ao instalador do LanlaLia","welcome_text","Este assistente instala o utilitário que permite escrever o nome de usuário ao imprimir para o Bloqueio Seguro de Funções da impressora.\r\n\r\nAntes de continuar, verifique se o driver da impressora já está instalado neste computador.",
        "lang","Idioma do programa:","mode","O que deseja fazer:","install","Instalar","uninstall","Desinstalar",
        "driver_ok","Driver detetado: {0}","driver_missing","Não foi encontrado o driver da impressora. Instale-o antes de continuar.","driver_count","{0} driver(es) instalado(s) no computador.","driver_sel","Controlador da impressora:",
        "no_ip","sem IP","admin_key","Chave de administração (opcional):","admin_hint","Será pedida para entrar na administração. Se ficar vazia, cria-se no primeiro acesso.",
        "admin_defined","Chave de administração: definida.","admin_notset","Chave de administração: será pedida no primeiro acesso.","bad_admin","A chave de administração deve ter pelo menos 4 caracteres.",
        "next","Seguinte >","back","< Anterior","cancel","Cancelar","install_btn","Instalar","uninstall_btn","Desinstalar","close","Fechar",
        "printer_head","Endereço da impressora","printer_text","Escreva o endereço IP da impressora na rede.","ip","Endereço IP:","test","Testar ligação",
        "test_ok","Ligação correta na porta 9100.","test_fail","Não foi possível ligar. Verifique o IP e se a impressora está ligada.",
        "queue_head","Nome da impressora","queue_text","Escolha o nome com que a impressora aparecerá na lista de impressoras do Windows.","queue","Nome:","queue_hint","Por exemplo: LanlaLia, Impressora SFL, Sala 2...",
        "summary_head","Resumo","summary_install","Vai ser instalado:\r\n\r\n  • Idioma: {0}\r\n  • Impressora: {1}\r\n  • IP: {2}\r\n  • Fila do Windows: {3}\r\n  • Aplicação: {4}\r\n\r\nPrima Instalar para continuar.",
        "summary_uninstall","Vai ser desinstalado o LanlaLia:\r\n\r\n  • A aplicação será fechada.\r\n  • A fila de impressão SFL e a sua porta serão removidas.\r\n  • A aplicação instalada será apagada.\r\n\r\nPrima Desinstalar para continuar.",
        "wipe","Apagar também a configuração e a licença (a auditoria é conservada)","purge","Apagar também a auditoria (histórico de trabalhos)",
        "installing","A instalar... aguarde, por favor.","uninstalling","A desinstalar... aguarde, por favor.",
        "done_install","O LanlaLia foi instalado com sucesso.\r\n\r\nA impressora «{0}» já está disponível. Ao imprimir nela será pedido o nome de usuário.","done_uninstall","O LanlaLia foi desinstalado.",
        "error","Não foi possível concluir a operação:\r\n\r\n{0}","admin","\r\n\r\nSe o erro for de permissões, feche o instalador e execute-o como administrador.",
        "bad_ip","O endereço IP não é válido.","bad_name","O nome não é válido (não pode estar vazio nem conter \\ / : * ? \" < > |).","exists","Já existe uma impressora com esse nome. Será substituída.","unknown","Erro desconhecido.");

      Add("en","win","LanlaLia Setup","step0","Welcome","step1","Printer","step2","Printer name","step3","Summary","step4","Result",
        "welcome_head","Welcome to the LanlaLia setup","welcome_text","This wizard installs the utility that lets users type their user name when printing, for the Secure Function Lock feature.\r\n\r\nBefore continuing, make sure the printer driver is already installed on this computer.",
        "lang","Program language:","mode","What do you want to do:","install","Install","uninstall","Uninstall",
        "driver_ok","Driver found: {0}","driver_missing","The printer driver was not found. Install it before continuing.","driver_count","{0} printer driver(s) installed.","driver_sel","Printer driver:",
        "no_ip","no IP","admin_key","Administration key (optional):","admin_hint","Asked when opening administration. If left empty, it is created on first access.",
        "admin_defined","Administration key: set.","admin_notset","Administration key: asked on first access.","bad_admin","The administration key must be at least 4 characters.",
        "next","Next >","back","< Back","cancel","Cancel","install_btn","Install","uninstall_btn","Uninstall","close","Close",
        "printer_head","Printer address","printer_text","Type the IP address of the printer on the network.","ip","IP address:","test","Test connection",
        "test_ok","Connection OK on port 9100.","test_fail","Could not connect. Check the IP address and that the printer is on.",
        "queue_head","Printer name","queue_text","Choose the name that will appear in the Windows printer list.","queue","Name:","queue_hint","For example: LanlaLia, SFL Printer, Room 2...",
        "summary_head","Summary","summary_install","The following will be installed:\r\n\r\n  • Language: {0}\r\n  • Printer: {1}\r\n  • IP: {2}\r\n  • Windows queue: {3}\r\n  • Application: {4}\r\n\r\nPress Install to continue.",
        "summary_uninstall","LanlaLia will be uninstalled:\r\n\r\n  • The application will be closed.\r\n  • The SFL print queue and its port will be removed.\r\n  • The installed application will be deleted.\r\n\r\nPress Uninstall to continue.",
        "wipe","Also delete the configuration and the license (the audit log is kept)","purge","Also delete the audit log (job history)",
        "installing","Installing... please wait.","uninstalling","Uninstalling... please wait.",
        "done_install","LanlaLia was installed successfully.\r\n\r\nThe printer «{0}» is now available. When printing to it, the user name will be requested.","done_uninstall","LanlaLia was uninstalled.",
        "error","The operation could not be completed:\r\n\r\n{0}","admin","\r\n\r\nIf this is a permission error, close the setup and run it as administrator.",
        "bad_ip","The IP address is not valid.","bad_name","The name is not valid (it cannot be empty or contain \\ / : * ? \" < > |).","exists","A printer with that name already exists. It will be replaced.","unknown","Unknown error.");
    }
    /// <summary>
    /// Pairs up the arguments as key, value. A trailing unpaired item is dropped because of the i+1
    /// bound, and a repeated key keeps its last value. Adding the same code again replaces that
    /// language's whole table.
    /// </summary>
    static void Add(string code, params string[] kv){
      var d=new Dictionary<string,string>();
      for (int i=0;i+1<kv.Length;i+=2) d[kv[i]]=kv[i+1];
      D[code]=d;
    }
    /// <summary>
    /// Lower-cases the code before checking it, so "PT" selects "pt". A null or unknown code such
    /// as "fr" leaves Code unchanged.
    /// </summary>
    public static void Set(string code) { if (code!=null && D.ContainsKey(code.ToLowerInvariant())) Code=code.ToLowerInvariant(); }
    /// <summary>
    /// Chooses the language from the UI culture's two-letter name: pt-BR gives "pt", es-MX gives
    /// "es", and anything else, such as de-DE, gives "en".
    /// </summary>
    public static void SetDefault() {
      string two=System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
      if (two=="pt") Code="pt"; else if (two=="es") Code="es"; else Code="en";
    }
    /// <summary>
    /// Looks up in three steps: the current language's table, then the Spanish table, then the key
    /// itself. An unknown key like "foo" comes back as "foo".
    /// </summary>
    public static string Lookup(string key) {
      Dictionary<string,string> d; if (D.TryGetValue(Code,out d) && d.ContainsKey(key)) return d[key];
      if (D["es"].ContainsKey(key)) return D["es"][key]; return key;
    }
    /// <summary>
    /// string.Format throws if the text has more placeholders than arguments supplied. When Lookup
    /// falls back to the bare key, there are no placeholders and the arguments are ignored.
    /// </summary>
    public static string FormatText(string key, params object[] args) { return string.Format(Lookup(key), args); }
  }

  // ---------------- Impresoras / drivers ----------------
  public class DriverInfo {
    /// <summary>
    /// Fields start empty, not null, so the listing concatenation and IsNullOrEmpty checks work for
    /// drivers found without a queue.
    /// </summary>
    public string Driver = "", Printer = "", Port = "", Ip = "";
  }

  static class Installer {
    public const string PortName = "127.0.0.1_9101";
    public const int ListenPort = 9101;

    /// <summary>
    /// Field order and types must match the spooler's level-2 printer structure, since AddPrinter
    /// reads it by position. Strings are passed as Unicode pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct PRINTER_INFO_2 {
      public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
      public IntPtr pDevMode;
      public string pSepFile, pPrintProcessor, pDatatype, pParameters;
      public IntPtr pSecurityDescriptor;
      public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }
    /// <summary>
    /// AddPrinter returns a printer handle, or zero on failure. SetLastError lets CreatePrinter
    /// read the failure code.
    /// </summary>
    [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr AddPrinter(string pName, uint Level, ref PRINTER_INFO_2 pPrinter);
    [DllImport("winspool.drv", SetLastError=true)]
    static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
    [DllImport("winspool.drv", SetLastError=true)]
    static extern bool DeletePrinter(IntPtr hPrinter);

    /// <summary>
    /// The executable lives under local application data, while config.ini and the audit folder
    /// live under the roaming application data folder. Deleting AppDir therefore leaves settings in
    /// place.
    /// </summary>
    public static string AppDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanlaLia"); } }
    public static string AppExe { get { return Path.Combine(AppDir, "LanlaLia.exe"); } }
    public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanlaLia"); } }

    // Impresoras instaladas en el equipo (WMI), sin duplicados por driver.
    public static List<DriverInfo> Printers() {
      // Builds a list in two WMI passes into a dictionary keyed case-insensitively by driver name.
      // Each pass swallows its own errors, so the list can be partial or empty. The result is
      // sorted by driver name, ignoring case.
      Dictionary<string,DriverInfo> dict=new Dictionary<string,DriverInfo>(StringComparer.OrdinalIgnoreCase);
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name, DriverName, PortName FROM Win32_Printer")) {
          foreach (ManagementObject o in s.Get()) {
            // Queues that report no driver are skipped.
            string d=Convert.ToString(o["DriverName"]); if (string.IsNullOrEmpty(d)) continue;
            string port=Convert.ToString(o["PortName"]); string ip=PortToIp(port);
            DriverInfo info;
            if (!dict.TryGetValue(d, out info)) { info=new DriverInfo(); info.Driver=d; info.Printer=Convert.ToString(o["Name"]); info.Port=port; info.Ip=ip; dict[d]=info; }
            else if (string.IsNullOrEmpty(info.Ip) && !string.IsNullOrEmpty(ip)) { info.Ip=ip; info.Printer=Convert.ToString(o["Name"]); info.Port=port; }
          }
        }
      } catch {}
      // también drivers instalados que no tienen ninguna impresora asociada
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_PrinterDriver")) {
          foreach (ManagementObject o in s.Get()) {
            string d=Convert.ToString(o["Name"]); if (string.IsNullOrEmpty(d)) continue;
            // Driver names are cut at the first comma so they match the names from the queue pass.
            // A comma at position 0 leaves the name untouched.
            int comma=d.IndexOf(','); if (comma>0) d=d.Substring(0,comma);
            if (!dict.ContainsKey(d)) { DriverInfo info=new DriverInfo(); info.Driver=d; dict[d]=info; }
          }
        }
      } catch {}
      List<DriverInfo> list=new List<DriverInfo>(dict.Values);
      list.Sort(delegate(DriverInfo a,DriverInfo b){ return string.Compare(a.Driver,b.Driver,StringComparison.OrdinalIgnoreCase); });
      return list;
    }
    static string PortToIp(string port) {
      if (string.IsNullOrEmpty(port)) return "";
      string ip=PortIp(port); if (!string.IsNullOrEmpty(ip)) return ip;
      if (port.IndexOf(':')>=0 || port.IndexOf('\\')>=0 || port.IndexOf(' ')>=0) return "";
      return ResolveHost(port);
    }
    // Resuelve un nombre del puerto a IP: primero busca un a.b.c.d dentro, luego DNS.
    static string ResolveHost(string host) {
      if (string.IsNullOrEmpty(host)) return "";
      System.Text.RegularExpressions.Match m=System.Text.RegularExpressions.Regex.Match(host,@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
      if (m.Success) { string ip=m.Groups[1].Value; return ip.StartsWith("127.") ? "" : ip; }
      // Returns the first IPv4 address that is not loopback. Lookup errors and empty results give
      // "".
      try { foreach (IPAddress a in Dns.GetHostAddresses(host)) if (a.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) return a.ToString(); } catch {}
      return "";
    }
    static string PortIp(string portName) {
      if (string.IsNullOrEmpty(portName)) return "";
      System.Text.RegularExpressions.Match m=System.Text.RegularExpressions.Regex.Match(portName,@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
      if (!m.Success) return ""; string ip=m.Groups[1].Value; return ip.StartsWith("127.") ? "" : ip;
    }

    // Driver de Brother detectado en el equipo (prioriza J5730), o null si no hay
    public static string FindDriver() {
      // Scans installed drivers in WMI enumeration order, with names cut at the first comma. It
      // returns at once on the first name containing both the vendor and the model substrings.
      // Otherwise it returns the first name containing only the vendor substring, or null when
      // there is none or WMI fails first.
      string bestAny=null;
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_PrinterDriver")) {
          foreach (ManagementObject o in s.Get()) {
            string n=Convert.ToString(o["Name"]); if (string.IsNullOrEmpty(n)) continue;
            int comma=n.IndexOf(','); if (comma>0) n=n.Substring(0,comma);
            if (n.IndexOf("Brother",StringComparison.OrdinalIgnoreCase)>=0) {
              if (n.IndexOf("J5730",StringComparison.OrdinalIgnoreCase)>=0) return n;
              if (bestAny==null) bestAny=n;
            }
          }
        }
      } catch {}
      return bestAny;
    }

    /// <summary>
    /// A WMI failure counts as "no port", which makes EnsurePort try to create it.
    /// </summary>
    public static bool PortExists() {
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_TCPIPPrinterPort WHERE Name='" + PortName + "'")) {
          return s.Get().Count>0;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Creates a Standard TCP/IP port instance, and Put commits it. Errors here are not caught, so
    /// they propagate up through Install.
    /// </summary>
    public static void EnsurePort() {
      if (PortExists()) return;
      using (ManagementClass c=new ManagementClass("Win32_TCPIPPrinterPort")) {
        using (ManagementObject o=c.CreateInstance()) {
          o["Name"]=PortName; o["HostAddress"]="127.0.0.1"; o["PortNumber"]=(uint)ListenPort;
          o["Protocol"]=(uint)1; // 1 = RAW
          o.Put();
        }
      }
    }

    /// <summary>
    /// Uninstall calls this only after deleting the queues on the port, so the port is no longer in
    /// use. Errors are ignored.
    /// </summary>
    public static void RemovePort() {
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_TCPIPPrinterPort WHERE Name='" + PortName + "'")) {
          foreach (ManagementObject o in s.Get()) { o.Delete(); }
        }
      } catch {}
    }

    /// <summary>
    /// Single quotes are doubled to stay inside the WQL string literal, so Room's becomes
    /// 'Room''s'. A WMI failure counts as "not found".
    /// </summary>
    public static bool PrinterExists(string name) {
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_Printer WHERE Name='"+name.Replace("'","''")+"'")) {
          return s.Get().Count>0;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Makes two attempts. The spooler API deletes the queue through an open handle, and the WMI
    /// delete then runs only if the queue is still listed. Errors from both are ignored.
    /// </summary>
    public static void RemovePrinter(string name) {
      // primero con la API
      try {
        IntPtr h;
        // The handle is closed after DeletePrinter. The spooler can finish removing the queue only
        // once open handles and jobs are gone, which is why CreatePrinter polls afterwards.
        if (OpenPrinter(name, out h, IntPtr.Zero)) { DeletePrinter(h); ClosePrinter(h); }
      } catch {}
      try {
        if (PrinterExists(name)) {
          using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_Printer WHERE Name='"+name.Replace("'","''")+"'")) {
            foreach (ManagementObject o in s.Get()) { o.Delete(); }
          }
        }
      } catch {}
    }

    // Puerto de una impresora instalada, o null
    public static string PrinterPort(string name) {
      // Returns the PortName of the first matching queue. It returns null when nothing matches or
      // the query fails.
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT PortName FROM Win32_Printer WHERE Name='"+name.Replace("'","''")+"'")) {
          foreach (ManagementObject o in s.Get()) { return Convert.ToString(o["PortName"]); }
        }
      } catch {}
      return null;
    }

    // Colas de impresion que usan el puerto de LanlaLia
    public static List<string> PrintersOnPort() {
      // Matches queues whose PortName equals this setup's port name exactly. Errors yield whatever
      // names were collected so far.
      List<string> names=new List<string>();
      try {
        using (ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Name FROM Win32_Printer WHERE PortName='" + PortName + "'")) {
          foreach (ManagementObject o in s.Get()) { names.Add(Convert.ToString(o["Name"])); }
        }
      } catch {}
      return names;
    }

    // Crea la cola en el puerto de LanlaLia con el driver indicado
    public static void CreatePrinter(string name, string driver) {
      // A queue that already sits on this setup's port is kept as it is, including its current
      // driver. A queue with the same name on any other port is deleted and recreated.
      if (PrinterExists(name)) {
        if (string.Equals(PrinterPort(name), PortName, StringComparison.OrdinalIgnoreCase)) return; // ya correcta
        // existe en otro puerto: recrear apuntando a nuestro puerto
        RemovePrinter(name);
        // Polls up to 20 times at 250 ms, about 5 s. If the old queue is still present after that,
        // AddPrinter is attempted anyway and its failure surfaces as the exception below.
        for (int w=0; w<20 && PrinterExists(name); w++) System.Threading.Thread.Sleep(250);
      }
      PRINTER_INFO_2 p=new PRINTER_INFO_2();
      p.pPrinterName=name; p.pPortName=PortName; p.pDriverName=driver;
      // winprint with the RAW datatype hands job bytes to the port unchanged. Optional fields get
      // empty strings rather than null.
      p.pPrintProcessor="winprint"; p.pDatatype="RAW"; p.pSepFile=""; p.pComment=""; p.pLocation=""; p.pShareName="";
      IntPtr h=AddPrinter(null, 2, ref p);
      // The error code is read right after AddPrinter, before any other native call can overwrite
      // it.
      int err=Marshal.GetLastWin32Error();
      if (h==IntPtr.Zero) { throw new Exception("AddPrinter error " + err); }
      ClosePrinter(h);
    }

    public static void ExtractApp() {
      // Uses the embedded resource when present, overwriting any existing file. Otherwise it
      // copies a file of the same name next to the setup executable, and throws when neither
      // exists. Install stops the running helper first, since Windows locks a running executable
      // against overwrite.
      Directory.CreateDirectory(AppDir);
      System.Reflection.Assembly asm=System.Reflection.Assembly.GetExecutingAssembly();
      Stream ms=asm.GetManifestResourceStream("LanlaLia.exe");
      if (ms == null) {
        string baseDir=Path.GetDirectoryName(asm.Location);
        string fallback=Path.Combine(baseDir, "LanlaLia.exe");
        if (File.Exists(fallback)) { File.Copy(fallback, AppExe, true); return; }
        throw new Exception("LanlaLia.exe no encontrado.");
      }
      // FileMode.Create truncates an existing file before the copy.
      using (ms) using (FileStream fs=new FileStream(AppExe, FileMode.Create, FileAccess.Write)) { ms.CopyTo(fs); }
    }

    public static void WriteConfig(string ip, string lang, string queueName) {
      Directory.CreateDirectory(DataDir);
      // Rewrites the whole file on each install, so LastName is reset to empty and any other
      // previous entries are dropped. TargetPort is fixed at 9100, the raw printing port the
      // wizard also tests.
      File.WriteAllLines(Path.Combine(DataDir, "config.ini"), new string[]{
        "LastName=", "Language=" + lang, "TargetHost=" + ip, "TargetPort=9100", "ListenPort=" + ListenPort, "QueueName=" + queueName});
    }

    public static void CreateStartupShortcut() {
      // A shortcut in the user's Startup folder makes the helper start at each logon.
      string startup=Environment.GetFolderPath(Environment.SpecialFolder.Startup);
      string link=Path.Combine(startup, "LanlaLia.lnk");
      CreateShortcut(link, AppExe, "", "LanlaLia");
    }

    public static void RemoveStartupShortcut() {
      string startup=Environment.GetFolderPath(Environment.SpecialFolder.Startup);
      // A missing shortcut or a delete error is ignored.
      try { File.Delete(Path.Combine(startup, "LanlaLia.lnk")); } catch {}
    }

    // Crea un .lnk mediante WScript.Shell (COM) usando late-binding, sin referencias extra
    static void CreateShortcut(string link, string target, string args, string desc) {
      // Drives the WScript.Shell COM object through reflection. COM errors are not caught, so they
      // abort Install after the queue already exists. Arguments is set only when args is
      // non-empty, and Save writes the .lnk file.
      Type t=Type.GetTypeFromProgID("WScript.Shell");
      object sh=Activator.CreateInstance(t);
      object sc=t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[]{link});
      Type st=sc.GetType();
      st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{target});
      if (args.Length>0) st.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{args});
      st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{desc});
      st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }

    public static void StopApp() {
      try {
        // Kills every process with the helper's name and waits up to 3 s for each one to exit.
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("LanlaLia")) { p.Kill(); p.WaitForExit(3000); }
      } catch {}
    }

    public static void StartApp() {
      // A failure to launch is ignored, so Install still reports success.
      try { System.Diagnostics.Process.Start(AppExe); } catch {}
    }

    public static void Install(string ip, string queueName, string lang, string driver, string adminPass) {
      // An empty driver aborts before anything on the machine changes. Any exception in a later
      // step stops the sequence, and earlier steps are not undone.
      if (string.IsNullOrEmpty(driver)) throw new Exception("driver");
      StopApp();
      ExtractApp();
      // Pre-sembrar la clave de administracion antes de arrancar la app
      if (!string.IsNullOrEmpty(adminPass)) {
        try {
          // Runs the freshly extracted helper once to store the key, waiting up to 15 s. Double
          // quotes are stripped so the value stays one quoted argument, for example ab"cd becomes
          // "abcd". Any failure is ignored.
          System.Diagnostics.ProcessStartInfo psi=new System.Diagnostics.ProcessStartInfo(AppExe, "--adminpass=\"" + adminPass.Replace("\"","") + "\"");
          psi.UseShellExecute=false; psi.CreateNoWindow=true;
          using (System.Diagnostics.Process sp=System.Diagnostics.Process.Start(psi)) { sp.WaitForExit(15000); }
        } catch {}
      }
      WriteConfig(ip, lang, queueName);
      // The port must exist before CreatePrinter, because AddPrinter binds the new queue to it by
      // name.
      EnsurePort();
      CreatePrinter(queueName, driver);
      CreateStartupShortcut();
      StartApp();
    }

    public static void Uninstall(bool wipe, bool purgeAudit) {
      // Stops the helper first so its files can be deleted. Queues on the port then go before the
      // port itself.
      StopApp();
      foreach (string name in PrintersOnPort()) { RemovePrinter(name); }
      RemovePort();
      RemoveStartupShortcut();
      try { Directory.Delete(AppDir, true); } catch {}
      // wipe deletes only top-level files in DataDir, such as config.ini, and keeps subfolders
      // like auditoria. purgeAudit removes that folder independently, so purge without wipe keeps
      // the config.
      if (wipe) {
        try {
          foreach (string f in Directory.GetFiles(DataDir)) { File.Delete(f); }
        } catch {}
      }
      if (purgeAudit) { try { Directory.Delete(Path.Combine(DataDir, "auditoria"), true); } catch {} }
    }
  }

  // ---------------- Modo silencioso (/S) ----------------
  static class Silent {
    /// <summary>
    /// Runs the install or uninstall without UI. A /LANG value that Set rejects leaves the current
    /// code, "es" by default, so "/LANG=fr" installs in Spanish. The driver is always
    /// auto-detected, and return code 2 means none matched. Exceptions are written to a temp log,
    /// overwriting the previous one, and give 1.
    /// </summary>
    public static int Run(string ip, string name, string lang, bool uninstall, bool wipe, bool purgeAudit, string adminPass) {
      try {
        if (lang==null) Translations.SetDefault(); else Translations.Set(lang);
        if (uninstall) { Installer.Uninstall(wipe, purgeAudit); return 0; }
        string driver=Installer.FindDriver();
        if (driver==null) return 2;
        // Translations.Code, not the raw /LANG value, is what gets written to config.ini.
        Installer.Install(ip, name, Translations.Code, driver, adminPass);
        return 0;
      } catch (Exception ex) {
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(),"LanlaLia-setup.log"), ex.ToString()); } catch {}
        return 1;
      }
    }
  }
}
