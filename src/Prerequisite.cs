namespace ZenvaLix
{
    /// <summary>
    /// Plain data holder. Blob uses the same ManifestFile shape as other file entries.
    /// </summary>
    internal sealed class Prerequisite
    {
        internal string Id;
        internal string Name;
        internal string File;
        internal string Args;
        internal ManifestFile Blob;
    }
}
