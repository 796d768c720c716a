/*
 * Shows a log window and starts one network worker per port: the first argument or 8025, and the
 * second or 8026. Main starts both workers once the form loads and stops them when Application.Run
 * returns after the window closes. AddInfo writes to the most recently built window.
 */
using System;
using System.Windows.Forms;

namespace NETService
{
    public class MSG : Form
    {
        private static MSG main;
        private ListBox list = new ListBox();

        public MSG()
        {
            Text = "NETService";
            Width = 800;
            Height = 500;
            list.Dock = DockStyle.Fill;
            Controls.Add(list);
            main = this;
        }

        public static void AddInfo(string info)
        {
            MSG form = main;
            if (form == null || !form.IsHandleCreated) return;
            // BeginInvoke queues the add on the window's thread, so any thread may log. Calls made
            // before the handle exists, or after the window is gone, are dropped silently.
            form.BeginInvoke(new MethodInvoker(delegate { form.list.Items.Add(info); }));
        }

        [STAThread]
        public static void Main(string[] args)
        {
            NetWorkerServer server = new NetWorkerServer(args.Length > 0 ? int.Parse(args[0]) : 8025);
            NetWorkerClient client = new NetWorkerClient(args.Length > 1 ? int.Parse(args[1]) : 8026);
            MSG form = new MSG();
            form.Load += delegate { server.Start(); client.Start(); };
            Application.Run(form);
            server.Stop();
            client.Stop();
        }
    }
}
