using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The app keeps its state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvolio.Tests
{
    /// <summary>
    /// Test helpers: a fresh app data folder, calls into private members the way the UI would
    /// reach them, and pumping the message loop until something happens.
    /// </summary>
    public static class TestEnv
    {
        public const string MyAddress = "0022FD000001";

        /// <summary>
        /// Empties the app data folder, which test.runsettings puts under a HOME of the test
        /// host's own, and forgets the location list read from it.
        /// </summary>
        public static string NewHome()
        {
            string data = Pelvedor.Melvolio.Settings.AppDataFolder;
            Assert.Contains("melvolio-tests", data);
            Directory.Delete(data, true);
            Directory.CreateDirectory(data);
            SetStatic(typeof(Pelvedor.Melvolio.LocationList), "locations", null);
            return data;
        }

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo m = null;
            for (Type t = type; m == null && t != null; t = t.BaseType)
            {
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name == method && candidate.GetParameters().Length == args.Length)
                    {
                        m = candidate;
                        break;
                    }
                }
            }
            try
            {
                return m.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static T Get<T>(object target, string field)
        {
            Type type = target as Type ?? target.GetType();
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return (T)f.GetValue(target is Type ? null : target);
                }
            }
            throw new MissingFieldException(type.Name, field);
        }

        public static void SetStatic(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, value);
        }

        /// <summary>
        /// Runs the message loop until the condition holds or the time runs out.
        /// </summary>
        public static bool Pump(Func<bool> until, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!until())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// The app server stand-in on a free loopback port, reached through the default proxy as
    /// run.sh arranges with http_proxy.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public readonly StandInServer Instance;
        public readonly int Port;

        public Server()
        {
            Port = TestEnv.FreePort();
            Instance = new StandInServer(Port);
            Instance.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
        }

        public void Dispose()
        {
            Instance.Stop();
        }
    }
}
