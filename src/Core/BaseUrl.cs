/*
 * Normalizes the configured service base URL. An empty value, or one not on the allowed domain or
 * localhost, falls back to Default. IsLocal records whether the base is plain-http localhost, and
 * IsOpenable uses that flag to decide which links may be opened.
 */
using System;
using System.Text.RegularExpressions;

namespace Arch.Core
{
    public sealed class BaseUrl
    {
        public const string Default = "https://arch.melrolio.ai";
        public string Value { get; }
        public bool IsLocal { get; }
        public BaseUrl(string candidate = null, Action<string> warn = null)
        {
            // Trailing slashes are removed so that joining an API path never yields "//". For
            // example, ".../v2/" becomes ".../v2".
            var value = (candidate ?? "").Trim().TrimEnd('/');
            if (value.Length == 0) value = Default;
            if (!IsAllowedBase(value))
            {
                // Only a non-empty value that is not allowed triggers the warning; an empty one
                // falls back silently.
                if (warn != null) warn("MELROLIO_ARCH_BASE ignored");
                value = Default;
            }
            Value = value;
            IsLocal = IsLocalUri(new Uri(value));
        }
        /// <summary>
        /// Local means http only, on any port, with "localhost" in any case or exactly 127.0.0.1.
        /// </summary>
        private static bool IsLocalUri(Uri uri) { return uri.Scheme == Uri.UriSchemeHttp && (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host == "127.0.0.1"); }
        /// <summary>
        /// The dot in the suffix rejects hosts that merely end in melrolio.ai.
        /// </summary>
        private static bool IsMelrolioUri(Uri uri) { return uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("melrolio.ai", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".melrolio.ai", StringComparison.OrdinalIgnoreCase)); }
        private static bool IsAllowedBase(string value)
        {
            // Allowed means https on the domain or one of its subdomains, or http to localhost.
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (!IsMelrolioUri(uri) && !IsLocalUri(uri))) return false;
            if (uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) return false;
            // The raw string is checked, not the parsed Uri, because Uri normalizes the path. Path
            // segments may contain only letters, digits, "_" and "-", so "/a/b" passes while
            // "/a.b" and "/a//b" fail.
            var match = Regex.Match(value, @"\Ahttps?://[^/?#]+(?<path>/[^?#]*)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success && Regex.IsMatch(match.Groups["path"].Value, @"\A(/[A-Za-z0-9_-]+)*\z", RegexOptions.CultureInvariant);
        }
        public bool IsOpenable(string value)
        {
            // Links open only over https on the domain, or on localhost when the base itself is
            // local.
            Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.UserInfo.Length == 0 && (IsMelrolioUri(uri) || IsLocal && IsLocalUri(uri));
        }
    }
}
