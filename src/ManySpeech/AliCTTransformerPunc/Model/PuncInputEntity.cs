/*
 * Carries input for the punctuation model: an array of ids and a length value, exposed as plain
 * get/set properties.
 */
namespace ManySpeech.AliCTTransformerPunc.Model
{
    public class PuncInputEntity
    {
        private int[] _miniSentenceId;
        private int _textLengths;

        public int[] MiniSentenceId { get => _miniSentenceId; set => _miniSentenceId = value; }
        public int TextLengths { get => _textLengths; set => _textLengths = value; }
    }
}
