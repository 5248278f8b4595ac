/*
 * Holds punctuation-model output: a float logits array and a list of int arrays, which starts with
 * one zero-filled array of four elements.
 */
namespace ManySpeech.AliCTTransformerPunc.Model;

public class PuncOutputEntity
{
    private float[] logits;

    public float[] Logits
    {
        get => logits;
        set => logits = value;
    }

    public List<int[]> Punctuations
    {
        get => _punctuations;
        set => _punctuations = value;
    }

    private List<int[]> _punctuations = new List<int[]>()
    {
        new int[4]
    };
}
