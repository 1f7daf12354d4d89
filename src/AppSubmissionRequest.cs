/*
 * Groups credentials, a customer id, a JIT flag and the applications of one submission; the stub
 * answers 400 if Applications is null or empty.
 */
using System.Collections.Generic;

namespace AppInfoRelay
{
    public class AppSubmissionRequest
    {
        public string ApiKey { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string CustomerId { get; set; }
        public bool IsJitApps { get; set; }
        public List<AppSubmissionApplication> Applications { get; set; }
    }
}
