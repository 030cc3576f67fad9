using Duo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// The tests share the machine's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests {
    /// <summary>
    /// The Duo service stand-in, started once in this process, and the settings every test starts
    /// from.
    /// </summary>
    static class Harness {
        public const string IKey = "DITESTINTEGRATIONKEY", SKey = "test-secret-key";
        public const string MachineKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Duo Security\ValteLix";
        public const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Duo Security\ValteLix";
        public static readonly string Host = StartService();

        static string StartService() {
            string users = Path.GetTempFileName();
            File.WriteAllText(users, "alice 123456\n");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            DuoApi.Program.Start(port, IKey, SKey, users);
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Host and IKey in the policy key, the SKey saved as the installer saves it, the native
        /// prompt, and nothing else.
        /// </summary>
        public static void Reset(string host = null) {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Duo Security\ValteLix", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Duo Security\ValteLix", false);
            Registry.SetValue(PolicyKey, "Host", host ?? Host);
            Registry.SetValue(PolicyKey, "IKey", IKey);
            Registry.SetValue(MachineKey, "EpicUseNativeGui", 1);
            new DuoSecretProtection().SaveSecret(SKey);
        }

        /// <summary>
        /// Runs action while a WinForms timer hands each form that opens to onForm, which closes it
        /// unless told otherwise; returns each form's caption, with a message box's text after it.
        /// </summary>
        public static List<string> WithForms(Action action, Action<Form> onForm = null) {
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 }) {
                timer.Tick += (sender, e) => {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(handled.Add).ToList()) {
                        // Mono's message box keeps its text in this field.
                        var text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        seen.Add(form.Text + (text == null ? "" : ": " + text.GetValue(form)));
                        (onForm ?? (f => f.Close()))(form);
                    }
                };
                timer.Start();
                action();
            }
            return seen;
        }
    }
}
