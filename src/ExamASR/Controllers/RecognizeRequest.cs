/*
 * Request bodies for recognition: a WAV path with an optional language and normalisation switch,
 * null when not sent; the concurrent test adds an optional count.
 */
namespace IXRARIX.ExamASR.Controllers
{
    /// <summary>
    /// 识别请求：WAV 文件或目录
    /// </summary>
    public class RecognizeRequest
    {
        public string WavFilePath { get; set; }

        public string Language { get; set; }

        public bool? UseTextNorm { get; set; }
    }

    /// <summary>
    /// 并发测试请求
    /// </summary>
    public class ConcurrentTestRequest : RecognizeRequest
    {
        public int? ConcurrentCount { get; set; }
    }
}
