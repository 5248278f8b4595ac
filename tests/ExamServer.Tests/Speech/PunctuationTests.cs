using ManySpeech.AliCTTransformerPunc;
using Xunit;

namespace ExamServer.Tests.Speech
{
    /// <summary>
    /// CTTransformer on a tiny model run by ONNX Runtime: each token's class is fixed by the model,
    /// so the output shows how the text was split into tokens and rebuilt.
    /// </summary>
    public class PunctuationTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("punc-test-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private CTTransformer Load(string[] puncList, params (string, string)[] vocab)
        {
            TinyPuncModel.Write(_dir, puncList, vocab);
            return new CTTransformer(Path.Combine(_dir, "model.onnx"), Path.Combine(_dir, "config.json"), Path.Combine(_dir, "tokens.txt"), 1, 1);
        }

        private CTTransformer LoadMixed() => Load(TinyPuncModel.PuncList,
            ("<unk>", "、"), ("你", "_"), ("好", "，"), ("吗", "？"), ("hello", "_"), ("world", "。"));

        [Fact]
        public void Tokenizer_GivesEachCjkCharacterAndEachLatinWordItsOwnClass()
        {
            using var punc = LoadMixed();

            // 好 and 吗 get their own marks; "hello" is one token; "hel" is unknown;
            // Latin words keep a space between them.
            Assert.Equal("你好，吗？hello world。 hel、", punc.GetResults("你好吗hello world hel", 20));
        }

        [Fact]
        public void LongText_IsCutIntoPieces_AndThePunctuationOfEveryPieceIsKept()
        {
            using var punc = LoadMixed();
            string text = "你好吗hello world你好吗hello world";

            string whole = punc.GetResults(text, 100);
            Assert.Equal("你好，吗？hello world。你好，吗？hello world。", whole);
            Assert.Equal(whole, punc.GetResults(text, 3));
            Assert.Equal(whole, punc.GetResults(text, 1));
        }

        [Fact]
        public void ClassNamedUnderscore_AddsNothing_WhereverItIsInPuncList()
        {
            using var punc = Load(new[] { "<unk>", "，", "_", "。" }, ("<unk>", "，"), ("你", "_"), ("hello", "_"), ("好", "。"));

            Assert.Equal("你hello好。", punc.GetResults("你hello好", 10));
        }
    }
}
