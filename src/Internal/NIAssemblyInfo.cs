namespace NationalInstruments.Internal
{
    internal class NIAssemblyInfo
    {
        public const string Version = "23.5.0.0";
        /// <summary>
        /// Readable form of the build version, alongside the numeric version strings.
        /// </summary>
        public const string ReadableFileVersion = "23.5.0f994";
        public const string FileVersion = "23.5.0.50146";

    }
}
