namespace LantaZa.SDK.Models
{
    /// <summary>
    /// Knowledge point of an art setting; no member is read here.
    /// </summary>
    public class ArtKnowledge
    {
    }
}
