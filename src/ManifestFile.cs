namespace ZenvaLix
{
    /// <summary>
    /// Plain data holder with no checks. Fields hold whatever was assigned, including null or 0.
    /// </summary>
    internal sealed class ManifestFile
    {
        internal string Path;
        internal string Hash;
        internal long Size;
        internal long Packed;
    }
}
