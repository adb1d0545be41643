using System;
using System.Windows.Forms;
using Solralia.Drasavan.BatchGeocoding;

namespace BatchProcessingTool
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            RefreshedConfigurationSystem.Install();
            Application.Run(new frmBatchGeocoding());
        }
    }
}
