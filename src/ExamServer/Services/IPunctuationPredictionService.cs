/*
 * Adds punctuation to text asynchronously; IsInitialized tells callers whether the predictor is
 * ready.
 */
namespace IXRARIX.ExamServer.Services
{
    /// <summary>
    /// 标点符号预测服务
    /// </summary>
    public interface IPunctuationPredictionService
    {
        bool IsInitialized { get; }

        Task<string> AddPunctuationAsync(string text);
    }
}
