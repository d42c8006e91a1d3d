// Stand-in de WMI (System.Management de Windows) para ejecutar el instalador fuera de Windows.
// Solo los miembros que usa Program.cs. El estado del spooler es una carpeta: $SPOOLER_DIR, o
// "spooler" en la carpeta temporal; una subcarpeta por clase WMI y un fichero por instancia,
// con el nombre de su Name y lineas Propiedad=valor con las demas propiedades.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
  /// <summary>
  /// Keeps WMI instances as files, so the searcher, the objects and the class share one folder per
  /// WMI class.
  /// </summary>
  static class Store {
    public static string ClassDir(string cls) {
      string root=Environment.GetEnvironmentVariable("SPOOLER_DIR");
      if (string.IsNullOrEmpty(root)) root=Path.Combine(Path.GetTempPath(),"spooler");
      return Path.Combine(root, cls);
    }
  }

  public class ManagementObject : IDisposable {
    readonly string cls;
    readonly Dictionary<string,object> props=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
    internal ManagementObject(string cls) { this.cls=cls; }

    internal static ManagementObject Load(string cls, string file) {
      ManagementObject o=new ManagementObject(cls);
      o.props["Name"]=Path.GetFileName(file);
      foreach (string l in File.ReadAllLines(file)) {
        // Every reloaded property is a string here, whereas real WMI returns typed CIM values such
        // as bool or uint.
        int eq=l.IndexOf('='); if (eq>0) o.props[l.Substring(0,eq)]=l.Substring(eq+1);
      }
      return o;
    }

    public object this[string name] {
      // An unknown property gives null in this stub, unlike System.Management, which throws
      // ManagementException.
      get { object v; return props.TryGetValue(name, out v) ? v : null; }
      set { props[name]=value; }
    }

    string FilePath { get { return Path.Combine(Store.ClassDir(cls), Convert.ToString(this["Name"])); } }

    public void Put() {
      List<string> lines=new List<string>();
      foreach (KeyValuePair<string,object> p in props)
        if (!p.Key.Equals("Name",StringComparison.OrdinalIgnoreCase)) lines.Add(p.Key+"="+Convert.ToString(p.Value));
      Directory.CreateDirectory(Store.ClassDir(cls));
      File.WriteAllLines(FilePath, lines);
    }

    public void Delete() { File.Delete(FilePath); }
    public void Dispose() {}
  }

  public class ManagementObjectCollection : IEnumerable {
    readonly List<ManagementObject> items;
    internal ManagementObjectCollection(List<ManagementObject> items) { this.items=items; }
    public int Count { get { return items.Count; } }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
  }

  public class ManagementObjectSearcher : IDisposable {
    static readonly Regex Wql=new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^']|'')*)')?\s*$", RegexOptions.IgnoreCase);
    readonly string query;
    public ManagementObjectSearcher(string query) { this.query=query; }

    // SELECT <props> FROM <clase> [WHERE <prop>='<valor>'], '' es una comilla
    public ManagementObjectCollection Get() {
      Match m=Wql.Match(query);
      if (!m.Success) throw new ArgumentException("WQL no soportada: "+query);
      string cls=m.Groups[1].Value, dir=Store.ClassDir(cls);
      List<ManagementObject> list=new List<ManagementObject>();
      if (Directory.Exists(dir)) {
        string[] files=Directory.GetFiles(dir); Array.Sort(files, StringComparer.Ordinal);
        foreach (string f in files) {
          ManagementObject o=ManagementObject.Load(cls, f);
          if (m.Groups[2].Success && !string.Equals(Convert.ToString(o[m.Groups[2].Value]), m.Groups[3].Value.Replace("''","'"), StringComparison.OrdinalIgnoreCase)) continue;
          list.Add(o);
        }
      }
      return new ManagementObjectCollection(list);
    }
    public void Dispose() {}
  }

  public class ManagementClass : IDisposable {
    readonly string cls;
    public ManagementClass(string path) { cls=path; }
    public ManagementObject CreateInstance() { return new ManagementObject(cls); }
    public void Dispose() {}
  }
}
