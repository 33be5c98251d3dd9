namespace ZenvaLix
{
    internal static class UpdateKey
    {
        /// <summary>
        /// Public RSA key in the XML form that RSA.FromXmlString reads. Changing it rejects content
        /// signed with the old private key.
        /// </summary>
        internal const string PublicKeyXml =
            "<RSAKeyValue><Modulus>yCD3duKbAuNKkghbAaGVIJpc0RkpS6HAZdafxVKnm5cJiQcbYNtCRk3zePQJFmaAgvpT3zezGYy0/jNGgbcy7w6aSl5t7o+wgoLFKycZXpHtqYeluYPlvbhCpuRKnljMK1tm04Ey6uuwr1siZyhe8Q9If6lYoeH0RWYd14WAaq94UtPjFsdvnisLQDknEHqoKOqVo7V1xsiHfNwxBJ8pWjBiXKStbWCc4CXGhxJ8d4MkL3+d9ykTwrrhGnrElmY8R83GkesXinS3Dt6NBsQZGPQnBKr6iuZTwacqdh+7SXCosismiMsdF2ASBLBg7IhcDgLs5udALcFESbM6u+3+EsuI71n2zLjDELQGoUhKAI5Bytut86lj21B/aoRfdnxys20GmtkLMFQV4KJSy3YkhGxkFTLRuf9t8uqSToNz4XrzM0XtxKuMjxJxp3iAKID149Gz2aL8j809H6lwMSx2kGudhHfQ8hpTYXR//ZWVWCNnJQ5l+YqMfTHwECbdnW/l</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
