/*
 * Data holder for one application file: paths, names, version-resource fields, certificate fields
 * and a hash. It has no logic, so each property stays null, or false for IsScript, until set.
 */
namespace AppInfoRelay
{
    public class AppInfo
    {
        public string FilePath { get; set; }
        public string FileLocalPath { get; set; }
        public string Extension { get; set; }
        public string AppName { get; set; }
        public string FileName { get; set; }
        public bool IsScript { get; set; }
        public string ScriptContent { get; set; }
        public string FileDescription { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string CompanyName { get; set; }
        public string InternalName { get; set; }
        public string Thumbprint { get; set; }
        public string Issuer { get; set; }
        public string Subject { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Of these properties, the stub endpoint reads only AppName, FileName, HashType and
        /// HashDataString.
        /// </summary>
        public string HashType { get; set; }
        public string HashDataString { get; set; }
        public string SourceFileName { get; set; }
    }
}
