namespace ManySpeech.AliCTTransformerPunc.Model;
/// <summary>
/// The model's JSON config. punc_list names the punctuation of each class id ("_" adds none);
/// keys must match these names exactly.
/// </summary>
public class ConfEntity
{
    private List<string> _punc_list = new List<string>();
    private ModelConfEntity _model_conf = new ModelConfEntity();

    public List<string> punc_list { get => _punc_list; set => _punc_list = value; }
    public ModelConfEntity model_conf { get => _model_conf; set => _model_conf = value; }
}
