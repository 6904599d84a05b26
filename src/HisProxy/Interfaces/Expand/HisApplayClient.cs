/*
 * Declares the HIS platform's one-operation WCF contract and a ClientBase client that forwards
 * each RunService call to its channel. ConfigBinding builds a BasicHttpBinding with raised size
 * limits for that client. TradeOut is a ref parameter, so it carries a value to the service and
 * the reply back.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace HisProxy.Interfaces.Expand
{
    /// <summary>
    /// HIS平台服务契约：唯一操作 RunService
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "IHisApplay")]
    public interface IHisApplay
    {
        /// <summary>
        /// 执行交易
        /// </summary>
        [OperationContract]
        int RunService(string TradeType, string TradeMsg, ref string TradeOut);
    }

    /// <summary>
    /// HIS平台服务客户端
    /// </summary>
    public class HisApplayClient : ClientBase<IHisApplay>, IHisApplay
    {
        /// <summary>
        /// 按绑定与地址创建
        /// </summary>
        public HisApplayClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// 执行交易
        /// </summary>
        public int RunService(string TradeType, string TradeMsg, ref string TradeOut)
        {
            return Channel.RunService(TradeType, TradeMsg, ref TradeOut);
        }
    }

    /// <summary>
    /// 平台服务绑定配置
    /// </summary>
    public static class ConfigBinding
    {
        /// <summary>
        /// BasicHttpBinding，放宽消息大小与读取限额
        /// </summary>
        public static BasicHttpBinding BasicHttpBinding
        {
            // A new binding is built on each read, so changing one caller's copy leaves the others
            // unaffected.
            get
            {
                BasicHttpBinding binding = new BasicHttpBinding();
                // In buffered transfer mode WCF requires MaxBufferSize to equal
                // MaxReceivedMessageSize, so both are raised to int.MaxValue together.
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                return binding;
            }
        }
    }
}
