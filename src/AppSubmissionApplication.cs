/*
 * Extends AppInfo with one extra string, SignerInfo, for submission entries.
 */
namespace AppInfoRelay
{
    public class AppSubmissionApplication : AppInfo
    {
        public string SignerInfo { get; set; }
    }
}
