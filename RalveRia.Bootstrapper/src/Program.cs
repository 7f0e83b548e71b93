using System;
using System.Threading.Tasks;

namespace RalveRia.Bootstrapper
{
    /// <summary>
    /// Entry point of the bootstrapper application.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// STAThread sets a single-threaded apartment for the entry thread, as native Windows
        /// dialogs expect.
        /// </summary>
        [STAThread]
        private static async Task<int> Main(string[] args)
        {
            return await BootstrapperApplication.RunAsync(args);
        }
    }
}
