/*
 * Entry point: parses the command-line switches, builds the sample LaserJet service from the
 * appSettings values, and looks up the printer through ToolboxProxy.GetDevice. It returns 1 when
 * GetDevice returns null and 2 when no device was found. For a networked device it returns the
 * result of LaunchNetworkedToolbox. Otherwise it runs the proxy window and returns 0 after the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.App.HPTools;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.EVRARIA.InstanceFinderLib;

namespace Com.HP.EVRARIA.ToolboxProxy
{
    /// <summary>
    /// ToolboxProxy.exe /prod &lt;drivername&gt; /port &lt;portname&gt;, or
    /// ToolboxProxy.exe /prfn &lt;printer friendly name&gt; [/prod &lt;drivername&gt;].
    /// </summary>
    public static class Program
    {
        #region Public Methods

        /// <summary>
        /// WinForms and its WebBrowser control need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string driverName = null;
            string portName = null;
            string friendlyName = null;
            // The bound i + 1 < args.Length makes sure a switch has a value after it, so a
            // trailing switch with no value is ignored. Unknown tokens are skipped one at a time,
            // switches match in any case, and a repeated switch overwrites the earlier value.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "/prod": driverName = args[++i]; break;
                    case "/port": portName = args[++i]; break;
                    case "/prfn": friendlyName = args[++i]; break;
                }
            }

            string approotpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            SampleLaserJetService service = new SampleLaserJetService(
                Path.Combine(approotpath, Preferences.GetValue("SampleDevicePages")), Preferences.GetValue("SampleDevicePassword"));

            ToolboxProxy proxy = new ToolboxProxy();
            // /prfn takes precedence over /port. Giving /prod together with /prfn turns on the
            // fallback to the first printer that uses that driver.
            DeviceList deviceList = (friendlyName != null)
                ? proxy.GetDevice(friendlyName, driverName != null, driverName ?? string.Empty, service)
                : proxy.GetDevice(driverName ?? string.Empty, portName ?? string.Empty, service);
            if (deviceList == null)
            {
                return 1;
            }

            List<ClientDevice> devices = deviceList.GetDeviceList();
            if (devices.Count == 0)
            {
                DebugOutput.WriteLine("ERROR: Program::Main: printer {0} not found", DebugOutput.minimal, friendlyName ?? driverName);
                return 2;
            }

            // Only the first device is used; DeviceList adds at most one.
            ClientDevice device = devices[0];
            if (device.IsNetworked)
            {
                return proxy.LaunchNetworkedToolbox(device);
            }

            // Application.Run blocks until the form closes.
            Application.Run(new ToolboxProxyForm(device, proxy.HPLaserJetServiceInstance));
            return 0;
        }

        #endregion
    }
}
