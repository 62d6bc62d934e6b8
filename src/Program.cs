using System;
using System.ServiceModel;

namespace BarcodeScanning
{
    /// <summary>
    /// Self-host: the service instance is created here, so the OPC connection starts at once and
    /// Dispose disconnects it when the host closes.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (ScanningService service = new ScanningService())
            {
                ServiceHost host = new ServiceHost(service);
                host.Open();
                Console.WriteLine("ScanningService listening on {0}", host.Description.Endpoints[0].Address);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                host.Close();
            }
        }
    }
}
