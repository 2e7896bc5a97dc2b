/*
 * Shows an information window with the machine's fully qualified name, the domain-qualified user,
 * a local IPv4 address, a MAC address and the product version. All values are read once in the
 * constructor through the static helpers, so the window shows the state at the moment it was
 * created. The IPv4 lookup throws when no address is found, which makes the constructor fail. The
 * exit button only hides the window, and the link handler passes the clicked address to
 * Process.Start.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;


namespace tesla_windows
{
    /// <summary>
    /// Lógica de interacción para Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        public Window1()
        {
            this.InitializeComponent();
            this.NameMachine.Content = GetFQDN();
            this.Username.Content = Environment.UserDomainName + "\\" + Environment.UserName;
            this.IP.Content = GetLocalIPAddress();
            this.MAC.Content = GetMacAddress();
            this.Ver.Text = "v" + System.Windows.Forms.Application.ProductVersion;
            this.Hide();
        }

        private static string GetLocalIPAddress()
        {
            // Returns the first IPv4 address that DNS resolves for the local host name. IPv6
            // entries are skipped.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        public static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();
            Console.WriteLine(domainName);
            Console.WriteLine(hostName);

            // The domain suffix is added unless there is none or the host name already ends with
            // it. For example, host "pc1" and domain "corp.local" give "pc1.corp.local".
            domainName = "." + domainName;
            if (domainName != "." && !hostName.EndsWith(domainName))  // if hostname does not already include domain name
            {
                hostName += domainName;   // add the domain name part
                Console.WriteLine(hostName);
            }

            return hostName;                    
        }

        /// <summary>
        /// Takes the physical address of the first Ethernet adapter that is up and stops at that
        /// adapter. A colon is then inserted after every second character up to the tenth, so
        /// "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E". If no adapter matches, the result is an
        /// empty string.
        /// </summary>
        private static string GetMacAddress()
        {
            string macAddress = "";

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    macAddress += nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            var mac = new StringBuilder();
            int i = 0;

            foreach (char c in macAddress)
            {
                mac.Append(c);
                // i counts the characters appended so far. The i <= 10 limit stops a colon from
                // being added after the twelfth character.
                if(++i % 2 == 0 && i <= 10)
                {
                    mac.Append(':');
                }
            }

            return mac.ToString();
        }

        private void Exit_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();

        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI is handed to Process.Start. Marking the event handled stops
            // WPF from doing its own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }

}
