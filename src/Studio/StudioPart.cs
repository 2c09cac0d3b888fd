namespace TorveFen.Studio
{
    /// <summary>The part a Studio CAM operation works on. Nothing builds one yet (STUDIO is not open).</summary>
    public class StudioPart
    {
    }
}
