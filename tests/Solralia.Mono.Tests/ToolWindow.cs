using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Description;
using System.Threading;
using System.Windows.Forms;
using BatchProcessingTool;
using Microsoft.Xrm.Sdk.Client;
using Solralia.Drasavan.BatchGeocoding;
using ConfigurationDetails = Solralia.Drasavan.Clustering.ConfigurationDetails;

namespace Solralia.Mono.Tests
{
    /// <summary>`stubs/BingMaps` on a port of its own, with the key the batch geocoding seed keeps encrypted; the tool
    /// reaches it through SOLRALIA_BING_SPATIAL_URL.</summary>
    internal sealed class BingServe : IDisposable
    {
        public const int Port = 5392;
        private readonly Process process;

        public BingServe()
        {
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(CrmServe.Root, "stubs", "BingMaps", "bin", "Debug", "net10.0", "BingMaps.dll") + "\" " + Port + " BingStubKey-2025")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("SOLRALIA_BING_SPATIAL_URL", "http://127.0.0.1:" + Port);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The batch geocoding window, shown (under Xvfb), driven through its own controls and methods. Its message boxes
    /// are closed as they open, and their texts kept.
    /// </summary>
    internal sealed class ToolWindow : IDisposable
    {
        public readonly frmBatchGeocoding Form;
        public readonly List<string> Messages = new List<string>();
        private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };

        public ToolWindow()
        {
            RefreshedConfigurationSystem.Install();
            Form = new frmBatchGeocoding();
            Form.Show();
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.Close();
                }
            };
            closer.Start();
            Application.DoEvents();
        }

        public CRMHandler Crm
        {
            get { return Get<CRMHandler>("_crmHandler"); }
        }

        public T Get<T>(string field)
        {
            return (T)typeof(frmBatchGeocoding).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public object Call(string method, params object[] arguments)
        {
            try
            {
                return typeof(frmBatchGeocoding).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public void Text(string control, string text)
        {
            Get<Control>(control).Text = text;
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
            Application.DoEvents();
        }

        /// <summary>The error the window shows, or null.</summary>
        public string Error
        {
            get { return Get<Panel>("pnlError").Visible ? Get<RichTextBox>("txtError").Text : null; }
        }

        /// <summary>Signs in with Office 365 as btnNext_Click does after saving the settings, up to the licence check.</summary>
        public void SignIn(string user, string password)
        {
            Text("txtServerUrl", CrmServe.Url);
            Text("txtUserName", user);
            Text("txtPassword", password);
            var configuration = new ConfigurationDetails { ServerAddress = CrmServe.Url, EndpointType = AuthenticationProviderType.OnlineFederation, Credentials = new ClientCredentials() };
            configuration.Credentials.UserName.UserName = user;
            configuration.Credentials.UserName.Password = password;
            typeof(frmBatchGeocoding).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, configuration);
            if (!Crm.Login(configuration))
                throw new InvalidOperationException("The sign-in failed.");
        }

        /// <summary>Picks an entity and one of its views (or all its records) and adds them to the grid.</summary>
        public void AddView(string entity, string view)
        {
            Get<ComboBox>("cmbEntity").SelectedValue = entity;
            var views = Get<ComboBox>("cmbViews");
            if (view == null)
                Get<CheckBox>("chkAllRecords").Checked = true;
            else
                views.SelectedItem = views.Items.Cast<ViewsInfo>().Single(v => v.Name == view);
            Click("btnShowResults");
        }

        /// <summary>Runs the window's messages until the condition holds; fails with what the window shows on an error or after the time.</summary>
        public void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (Error != null || watch.Elapsed.TotalSeconds > seconds)
                    throw new InvalidOperationException("The window shows: " + Error + "; messages: " + string.Join(" | ", Messages));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// After Application.Exit, Mono ends the next message loop at once: run a short one so that the next window's
        /// message boxes show.
        /// </summary>
        public static void AfterExit()
        {
            using (var form = new Form())
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) => form.Close();
                timer.Start();
                form.ShowDialog();
            }
        }

        public void Dispose()
        {
            closer.Dispose();
            if (!Form.IsDisposed)
                Form.Dispose();
        }
    }
}
