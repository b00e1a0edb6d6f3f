/*
 * Extension helpers that convert between SecureString and plain strings, append a relative path
 * and optional query to a Uri, and bring a WPF window to the front.
 */
using System;
using System.Net;
using System.Security;
using System.Windows;

namespace Utils
{
    public static class Extensions
    {
        public static string ToPlainString(this SecureString secureStr)
        {
            // Reads the secure contents back as an ordinary string through NetworkCredential's
            // Password property.
            return new NetworkCredential(string.Empty, secureStr).Password;
        }

        public static SecureString ToSecureString(this string plainStr)
        {
            var secureStr = new SecureString();

            secureStr.Clear();
            foreach (var c in plainStr.ToCharArray())
            {
                secureStr.AppendChar(c);
            }
            return secureStr;
        }

        public static Uri Combine(this Uri uri, string part)
        {
            var builder = new UriBuilder(uri);
            var path = builder.Path.TrimEnd('/', '\\');
            var p = part.TrimStart('/', '\\');
            var queryParts = p.Split('?');
            if (queryParts.Length > 1)
            {
                if (!string.IsNullOrWhiteSpace(queryParts[0]))
                {
                    builder.Path = $"{path}/{queryParts[0]}";
                }
                builder.Query = queryParts[1];
            }
            else
            {
                builder.Path = $"{path}/{p}";
            }
            return builder.Uri;
        }

        public static void BringToForeground(this Window window)
        {
            if (window.WindowState == WindowState.Minimized || window.Visibility == Visibility.Hidden || window.Visibility == Visibility.Collapsed)
            {
                window.Show();
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            if (!window.Topmost)
            {
                // Switching Topmost on and straight back off raises the window above others
                // without leaving it pinned on top.
                window.Topmost = true;
                window.Topmost = false;
            }
            window.Focus();
        }
    }
}
