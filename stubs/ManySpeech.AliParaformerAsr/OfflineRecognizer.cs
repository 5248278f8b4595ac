// Stand-in for the ManySpeech.AliParaformerAsr speech recognizer and its SenseVoice model, which
// cannot be had here: the members that SenseVoiceAsrService and the recognizer pool call. Like the
// real library it fails to load when the model file is missing; it decodes no speech and answers
// with a text computed from the samples it was given (their count and length at 16 kHz), in the
// <|...|>-tagged form of SenseVoice that the speech controller strips.
using ManySpeech.AliParaformerAsr.Model;

namespace ManySpeech.AliParaformerAsr
{
    public class OfflineStream
    {
        internal List<float> Samples { get; } = new();

        public void AddSamples(float[] samples) => Samples.AddRange(samples);
    }

    public class OfflineRecognizer : IDisposable
    {
        private const int SampleRate = 16000;

        public OfflineRecognizer(string modelFilePath, string configFilePath, string mvnFilePath, string tokensFilePath,
            string modelebFilePath, string hotwordFilePath, int batchSize, int threadsNum)
        {
            foreach (var path in new[] { modelFilePath, configFilePath, mvnFilePath, tokensFilePath })
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"model file not found: {path}", path);
            }
        }

        public OfflineStream CreateOfflineStream() => new();

        public OfflineRecognizerResultEntity GetResult(OfflineStream stream)
        {
            int count = stream.Samples.Count;
            double seconds = (double)count / SampleRate;
            return new OfflineRecognizerResultEntity
            {
                Text = $"<|en|><|NEUTRAL|><|Speech|><|woitn|>samples {count} seconds {seconds:0.00}"
            };
        }

        public void DisposeOfflineStream(OfflineStream stream) => stream.Samples.Clear();

        /// <summary>The stand-in loads no model, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}

namespace ManySpeech.AliParaformerAsr.Model
{
    public class OfflineRecognizerResultEntity
    {
        public string Text { get; set; }
    }
}
