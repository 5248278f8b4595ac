using IXRARIX.ExamLibrary.Models;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// 连接中心服务服务
    /// </summary>
    public class CenterServiceConnectionService
    {
        /// <summary> 教师链接的SignalR clientid：通知hub在exam_notify连接时加入，断开时移除 </summary>
        public HashSet<string> teacherClients { get; set; } = new();

        /// <summary> 学生链接的SignalRID </summary>
        public HashSet<string> studentClients { get; set; } = new();

        /// <summary>
        /// These backing fields are read only through the properties below.
        /// </summary>
        private bool _centerIsConnected;
        private bool _notifyIsConnected;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CenterServiceConnectionService()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="workspacePath">工作目录</param>
        public CenterServiceConnectionService(string workspacePath)
        {
            this.workspacePath = workspacePath;
        }

        /// <summary>
        /// 工作目录
        /// </summary>
        public string workspacePath { get; set; }

        /// <summary>
        /// 网络
        /// </summary>
        public Network primaryNetwork { get; set; }

        /// <summary>
        /// 云服务
        /// </summary>
        public string centerUrl { get; set; }

        /// <summary>
        /// SignalR
        /// </summary>
        public string notifyUrl { get; set; }

        /// <summary>
        /// 音乐服务
        /// </summary>
        public string musicUrl { get; set; }

        /// <summary>
        /// 音乐SSO
        /// </summary>
        public string musicSso { get; set; }

        /// <summary>
        /// 服务令牌
        /// </summary>
        public string loginToken { get; set; }

        /// <summary>
        /// 域名
        /// </summary>
        public string domain { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int port { get; set; }

        /// <summary>
        /// 服务器设备
        /// </summary>
        public ServerDevice serverDevice { get; set; }

        /// <summary>
        /// SignalR是否连接
        /// </summary>
        public bool notifyIsConnected
        {
            get
            {
                // Reads false whenever notifyUrl is blank, whatever was set. Setting true before
                // the URL is known still reads false.
                return string.IsNullOrWhiteSpace(notifyUrl) ? false : _notifyIsConnected;
            }
            set
            {
                _notifyIsConnected = value;
            }
        }

        /// <summary>
        /// 云服务是否连接
        /// </summary>
        public bool centerIsConnected
        {
            get
            {
                // The same rule applies with centerUrl, so pushes are skipped until a center URL
                // is set.
                return string.IsNullOrWhiteSpace(centerUrl) ? false : _centerIsConnected;
            }
            set
            {
                _centerIsConnected = value;
            }
        }
    }
}
