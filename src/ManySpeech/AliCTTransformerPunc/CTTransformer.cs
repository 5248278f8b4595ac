using System.Text;
using System.Text.RegularExpressions;
using ManySpeech.AliCTTransformerPunc.Model;
using ManySpeech.AliCTTransformerPunc.Utils;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ManySpeech.AliCTTransformerPunc;

/// <summary>
/// Adds punctuation to unpunctuated text with a CT-Transformer model: the text is split into
/// tokens (one per CJK character, one per Latin word), the model picks a punctuation class for
/// each token, and the text is rebuilt with the punctuation punc_list names for that class.
/// </summary>
public class CTTransformer : IDisposable
{
    private static readonly Regex TokenPattern = new Regex(@"\p{IsCJKUnifiedIdeographs}|[^\s\p{IsCJKUnifiedIdeographs}]+");

    private readonly PuncModel _puncModel;
    private readonly ConfEntity _confEntity;
    private readonly Dictionary<string, int> _tokenIds = new Dictionary<string, int>();
    private bool _disposed;

    public CTTransformer(string modelFilePath, string configFilePath, string tokensFilePath, int threadsNum, int batchSize)
    {
        _puncModel = new PuncModel(modelFilePath, threadsNum);
        _confEntity = PreloadHelper.ReadJson(configFilePath);
        string[] tokens = PreloadHelper.ReadTokens(tokensFilePath);
        for (int i = 0; i < tokens.Length; i++)
        {
            _tokenIds.TryAdd(tokens[i].Trim(), i);
        }
    }

    public string GetResults(string text, int splitSize)
    {
        List<string> words = SplitWords(text);
        var result = new StringBuilder();
        for (int start = 0; start < words.Count; start += splitSize)
        {
            List<string> piece = words.Skip(start).Take(splitSize).ToList();
            int[] punctuations = Infer(new PuncInputEntity
            {
                MiniSentenceId = piece.Select(ToId).ToArray(),
                TextLengths = piece.Count
            });
            for (int i = 0; i < piece.Count; i++)
            {
                if (result.Length > 0 && IsLatin(piece[i]) && IsLatin(words[start + i - 1]))
                {
                    result.Append(' ');
                }
                result.Append(piece[i]);
                string punc = _confEntity.punc_list[punctuations[i]];
                if (punc != "_")
                {
                    result.Append(punc);
                }
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// One token per CJK character and one per run of other non-space characters.
    /// </summary>
    private static List<string> SplitWords(string text)
    {
        return TokenPattern.Matches(text).Select(m => m.Value).ToList();
    }

    private static bool IsLatin(string word) => !Regex.IsMatch(word, @"^\p{IsCJKUnifiedIdeographs}$");

    private int ToId(string word)
    {
        if (_tokenIds.TryGetValue(word, out int id))
        {
            return id;
        }
        return _tokenIds.TryGetValue("<unk>", out id) ? id : 0;
    }

    /// <summary>
    /// Runs the model on one piece and returns the best punctuation class of each token.
    /// </summary>
    private int[] Infer(PuncInputEntity input)
    {
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("inputs", new DenseTensor<int>(input.MiniSentenceId, new[] { 1, input.TextLengths })),
            NamedOnnxValue.CreateFromTensor("text_lengths", new DenseTensor<int>(new[] { input.TextLengths }, new[] { 1 }))
        };
        using var results = _puncModel.ModelSession.Run(inputs);
        var logits = results.First(x => x.Name == "logits").AsTensor<float>();
        var output = new PuncOutputEntity { Logits = logits.ToArray() };
        int classes = logits.Dimensions[2];
        var punctuations = new int[input.TextLengths];
        for (int i = 0; i < punctuations.Length; i++)
        {
            int best = 0;
            for (int c = 1; c < classes; c++)
            {
                if (output.Logits[i * classes + c] > output.Logits[i * classes + best])
                {
                    best = c;
                }
            }
            punctuations[i] = best;
        }
        return punctuations;
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _puncModel.ModelSession?.Dispose();
            _disposed = true;
        }
    }
}
