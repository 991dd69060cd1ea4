/*
 * Starts the visualizer by connecting the armband manager through a UWP adapter and then running
 * the main form. A SocketException during setup is rethrown as a SystemException telling the user
 * to start the bridge first.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;

using SelneTor.MyoArmbandAPI.Manager;
using SelneTor.MyoArmbandAPI.UWP;

namespace MyoArmbandVisualizer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try {
                MyoArmbandManager.initialize(new UWPAdapter());
            } catch (SocketException) {
                throw new SystemException("Could not connect to MyoArmbandBridge! Did you forget to start the .exe ?");
            }

            // This handler is registered before Run, so shutDown is called once the message loop
            // ends.
            Application.ApplicationExit += Application_ApplicationExit;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            MyoArmbandManager.shutDown();
        }
    }
}
