// Stand-in for the HIS platform web service (IHisApplay.RunService over BasicHttpBinding, SOAP 1.1), used only here
// by this repository's tests and example. It keeps visits in memory; see HisTrades.cs for the trades and the seeding protocol.
using System;
using System.ServiceModel;
using System.Threading;

namespace HisPlatform
{
    /// <summary>
    /// Server copy of the HIS platform contract; name, namespace and signature match the client's IHisApplay.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "IHisApplay")]
    public interface IHisApplay
    {
        /// <summary>Runs one trade: action http://tempuri.org/IHisApplay/RunService.</summary>
        [OperationContract]
        int RunService(string TradeType, string TradeMsg, ref string TradeOut);
    }

    /// <summary>
    /// The single service instance; every call goes to <see cref="HisTrades.Run"/>.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class HisApplayService : IHisApplay
    {
        /// <summary>Answers one trade from the in-memory state.</summary>
        public int RunService(string TradeType, string TradeMsg, ref string TradeOut)
        {
            string output;
            int ret = HisTrades.Run(TradeType, TradeMsg, out output);
            TradeOut = output;
            Console.WriteLine("{0:HH:mm:ss} {1} -> {2}", DateTime.Now, TradeType, ret);
            return ret;
        }
    }

    /// <summary>
    /// Entry point: HisPlatform.exe [port]; listens on http://127.0.0.1:port/HisApplay (default port 18080).
    /// </summary>
    public static class Program
    {
        /// <summary>Opens the service host and keeps the process alive.</summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            ServiceHost host = new ServiceHost(new HisApplayService(), new Uri(string.Format("http://127.0.0.1:{0}/", port)));
            host.AddServiceEndpoint(typeof(IHisApplay), binding, "HisApplay");
            host.Open();
            Console.WriteLine("HIS platform stand-in listening on http://127.0.0.1:{0}/HisApplay", port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
