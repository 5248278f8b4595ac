/*
 * Recognizes audio given as float sample arrays into texts, directly or in batches of batchSize;
 * language defaults to auto and text normalisation is on.
 */
namespace IXRARIX.ExamASR.Services
{
    /// <summary>
    /// 语音识别服务
    /// </summary>
    public interface IAsrRecognizerService
    {
        Task<List<string>> RecognizeAsync(List<float[]> samples, string language = "auto", bool useTextNorm = true);

        Task<List<string>> RecognizeBatchAsync(List<float[]> samples, int batchSize = 1, string language = "auto", bool useTextNorm = true);
    }
}
