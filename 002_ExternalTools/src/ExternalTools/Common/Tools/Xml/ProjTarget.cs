namespace ExternalTools.Common.Tools.Xml
{
    /// <summary>
    /// The build a build variable applies to.
    /// </summary>
    public enum ProjTarget
    {
        Editor,
        Android,
        IOS,
    }
}
