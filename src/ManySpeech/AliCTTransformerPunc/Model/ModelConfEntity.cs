/*
 * Holds one integer setting, ignore_id, as a property over a private field.
 */
namespace ManySpeech.AliCTTransformerPunc.Model;
public class ModelConfEntity
{
    private int _ignore_id;
    public int ignore_id { get => _ignore_id; set => _ignore_id = value; }
}
