// Stand-in de la aplicacion LanlaLia que instala el setup (la real no se puede tener aqui).
// --adminpass=CLAVE guarda el SHA-256 (hex) de la clave en admin.key de su carpeta de datos y
// termina; sin argumentos queda en marcha hasta que la terminan (como la app residente).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenvoTec {
  static class Program {
    static int Main(string[] args) {
      if (args.Length > 0 && args[0].StartsWith("--adminpass=", StringComparison.OrdinalIgnoreCase)) {
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanlaLia");
        Directory.CreateDirectory(dir);
        using (SHA256 sha=SHA256.Create()) {
          byte[] h=sha.ComputeHash(Encoding.UTF8.GetBytes(args[0].Substring(12)));
          File.WriteAllText(Path.Combine(dir, "admin.key"), BitConverter.ToString(h).Replace("-","").ToLowerInvariant());
        }
        return 0;
      }
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }
  }
}
