// The start: does the host's part and no more. It sets the stand-in host up with a data folder, creates the
// plug-in as the host does on load, lets its log show and disposes it as the host does at shutdown.
using Brarovo.Front.Api.GarmeZa;
using Brarovo.Front.Api.Host;

namespace GarmeZa.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new FrontHost(args.Length > 0 ? args[0] : null);
            host.Terminal.PointsOfSale.Add(new PointOfSale { Name = "Main hall" });

            using (new IxrinixPlugin())
            {
                host.Info("Host: plug-in loaded");
            }
            host.Info("Host: plug-in disposed");
            return 0;
        }
    }
}
