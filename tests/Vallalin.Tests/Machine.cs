using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Vallalin.Tests
{
    /// <summary>
    /// A fresh stand-in machine for one test class: its own folder as the current directory and
    /// its own user folders, so tests never touch the real settings of whoever runs them.
    /// </summary>
    public static class Machine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vallalin-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        static Machine()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "home", "config"));
            Environment.CurrentDirectory = Root;
        }

        public static void Use() { }

        /// <summary>Private members of the program, read as the program itself reads them.</summary>
        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(o is Type ? null : o, args);
        }

        /// <summary>Runs UI code on its own STA thread, as the program's message loop would.</summary>
        public static void Ui(Action a)
        {
            Exception err = null;
            Thread t = new Thread(delegate() { try { a(); } catch (Exception e) { err = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (err != null) throw new Exception("UI thread failed", err);
        }
    }
}
