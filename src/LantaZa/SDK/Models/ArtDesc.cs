namespace LantaZa.SDK.Models
{
    /// <summary>
    /// Description entry of an art dimension; no member is read here.
    /// </summary>
    public class ArtDesc
    {
    }
}
