/*
 * Gathers fixed values shared across the server: colon-separated key names, an auth header name,
 * message grant types and message types, integer status codes, and music AI server settings. Every
 * field is static readonly, so each value is set once when the class initializes and cannot be
 * reassigned afterwards.
 */
namespace IXRARIX.ExamServer.Helper
{
    public static class Constant
    {
        /// <summary>
        /// Key names split into colon-separated segments. The Exam and Notify SignalR keys come in
        /// matched pairs that differ only in the middle segment, each with a Clients key and a
        /// Connects key.
        /// </summary>
        public static readonly string _KeyServerCenter = "Server:Center:Data";
        public static readonly string _KeyServerDevice = "Server:Device:Info";
        public static readonly string _KeysBrowserDeviceHashSet = "Browser:Device:HashSet";
        public static readonly string _KeySignalRExamClientClients = "SignalRClient:Exam:Clients";
        public static readonly string _KeySignalRExamClientConnects = "SignalRClient:Exam:Connects";
        public static readonly string _KeySignalRNotifyClientClients = "SignalRClient:Notify:Clients";
        public static readonly string _KeySignalRNotifyClientConnects = "SignalRClient:Notify:Connects";
        public static readonly string _KeyEvaluationZipExtract= "Evaluation:Zip:Extract";
        public static readonly string _X_Auth_AuthToken = "X-Auth-AuthToken";

        /// <summary>
        /// 检查文件
        /// </summary>
        public static readonly string _Message_grant_type_check_file = "check_file";

        /// <summary>
        /// 远程登录
        /// </summary>
        public static readonly string _Message_grant_type_ixrarix_qrcode_login = "ixrarix_qrcode_login";
        /// <summary>
        /// 文件下发
        /// </summary>
        public static readonly string _Message_grant_type_download_file = "download_file";
        /// <summary>
        /// 音频下发
        /// </summary>
        public static readonly string _Message_grant_type_download_music = "download_music";
        /// <summary>
        /// 数据上传
        /// </summary>
        public static readonly string _Message_grant_type_upload_data = "upload_data";
        /// <summary>
        /// 考试通知
        /// </summary>
        public static readonly string _Message_grant_type_exam_notify = "exam_notify";


        /// <summary>
        /// Message type values are kept apart from the grant type values above, which are longer
        /// snake_case names.
        /// </summary>
        public static readonly string _Message_type_message = "message";
        public static readonly string _Message_type_check = "check";
        public static readonly string _Message_type_download = "download";
        public static readonly string _Message_type_upload = "upload";

        /// <summary>
        /// Status codes run from -1 to 2, and error is the only negative one.
        /// </summary>
        public static readonly int _Message_status_error = -1;
        public static readonly int _Message_status_info = 0;
        public static readonly int _Message_status_success = 1;
        public static readonly int _Message_status_warning = 2;

        /// <summary>
        /// App id, AES key and AES IV for the music AI server, stored as plain strings.
        /// </summary>
        public static readonly string _MusicAIServerAppId = "YOUR_MUSIC_AI_APP_ID";
        public static readonly string _MusicAIServerAESKey = "YOUR_AES_KEY_16B";
        public static readonly string _MusicAIServerAESIv = "YOUR_AES_IV_HERE";
    }
}
