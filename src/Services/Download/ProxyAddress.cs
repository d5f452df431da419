using System;

namespace PrineTo.Services.Download
{
    /// <summary>
    /// Адрес прокси в виде «схема://[логин:пароль@]адрес:порт». Поддерживаются HTTP-прокси и SOCKS5.
    /// </summary>
    internal sealed class ProxyAddress
    {
        public string Scheme { get; private set; } = "http";
        public string Host { get; private set; } = "";
        public int Port { get; private set; }
        /// <summary>пусто — доступ без авторизации</summary>
        public string User { get; private set; }
        /// <summary>
        /// Empty, not null, when a user is given without a colon; null whenever User is null.
        /// </summary>
        public string Password { get; private set; }

        public bool IsSocks => Scheme == "socks5";

        public bool HasCredentials => !string.IsNullOrEmpty(User);

        // IPv6 в ссылках пишется в скобках
        private string HostForUri => Host.IndexOf(':') < 0 ? Host : "[" + Host + "]";

        /// <summary>адрес без пароля, для сообщения об ошибке — пароль в журнал не попадает</summary>
        public string Display => Scheme + "://" + HostForUri + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>ключ для сравнения</summary>
        internal string Key => Scheme + "|" + Host.ToLowerInvariant() + "|" +
                               Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                               (User ?? "") + "|" + (Password ?? "");

        /// <summary>прокси в виде WebProxy</summary>
        public System.Net.WebProxy ToWebProxy()
        {
            var proxy = new System.Net.WebProxy(new Uri("http://" + HostForUri + ":" +
                Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/"), false);
            if (HasCredentials)
                proxy.Credentials = new System.Net.NetworkCredential(User, Password ?? "");
            return proxy;
        }

        /// <summary>Разбор адреса прокси.</summary>
        public static bool TryParse(string url, out ProxyAddress address, out string error)
        {
            address = null;
            error = "";
            var u = (url ?? "").Trim();
            if (u.Length == 0) { error = "пустой адрес"; return false; }
            int sep = u.IndexOf("://", StringComparison.Ordinal);
            // sep <= 0 also rejects an empty scheme, as in ://host:80.
            if (sep <= 0) { error = "нет схемы (http:// или socks5://)"; return false; }
            var scheme = u.Substring(0, sep).ToLowerInvariant();
            if (scheme == "http") { }
            else if (scheme == "socks5" || scheme == "socks5h" || scheme == "socks")
                scheme = "socks5";   // socks5h разрешает имена на прокси; для нас способ разрешения не различается
            else { error = "неизвестная схема «" + scheme + "» (нужно http:// или socks5://)"; return false; }

            var rest = u.Substring(sep + 3);
            // After host:port only a bare trailing slash is allowed; a query, a fragment or any
            // longer path is an error.
            int slash = rest.IndexOfAny(new[] { '/', '?', '#' });
            if (slash >= 0)
            {
                if (rest.Substring(slash) != "/") { error = "в адресе прокси не должно быть пути"; return false; }
                rest = rest.Substring(0, slash);
            }
            string user = null, password = null;
            // The last @ separates the credentials from the host, so a raw @ inside the password
            // stays part of it. User and password split at the first colon, so a colon may appear
            // in the password but not in the user name. If unescaping throws, the credentials are
            // reported as invalid.
            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                var creds = rest.Substring(0, at);
                rest = rest.Substring(at + 1);
                int colon = creds.IndexOf(':');
                try
                {
                    user = Uri.UnescapeDataString(colon < 0 ? creds : creds.Substring(0, colon));
                    password = colon < 0 ? "" : Uri.UnescapeDataString(creds.Substring(colon + 1));
                }
                catch { error = "неверный логин или пароль в адресе"; return false; }
                if (user.Length == 0) { user = null; password = null; }   // «@host» — авторизации нет
                // у SOCKS5 логин и пароль идут байтами и ограничены 255 байт каждый
                if (scheme == "socks5" && user != null &&
                    (System.Text.Encoding.UTF8.GetByteCount(user) > 255 ||
                     System.Text.Encoding.UTF8.GetByteCount(password ?? "") > 255))
                {
                    error = "логин или пароль SOCKS5 длиннее 255 байт"; return false;
                }
            }
            string host;
            string portText;
            // Bracketed IPv6: the port must follow ] directly, so [::1]:1080 is accepted and
            // [::1]x:80 or [::1] are not.
            if (rest.StartsWith("[", StringComparison.Ordinal))
            {
                int end = rest.IndexOf(']');
                if (end < 0) { error = "неверный адрес IPv6"; return false; }
                host = rest.Substring(1, end - 1);
                var after = rest.Substring(end + 1);
                if (!after.StartsWith(":", StringComparison.Ordinal)) { error = "не указан порт"; return false; }
                portText = after.Substring(1);
            }
            else
            {
                // Without brackets the last colon splits host from port, so host:8080 gives host
                // and 8080.
                int colon = rest.LastIndexOf(':');
                if (colon < 0) { error = "не указан порт"; return false; }
                host = rest.Substring(0, colon);
                portText = rest.Substring(colon + 1);
            }
            // Rejects an empty host and hosts containing whitespace, @, / or \.
            if (host.Length == 0 || host.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '@', '/', '\\' }) >= 0)
            { error = "неверное имя сервера"; return false; }
            int port;
            // NumberStyles.None accepts digits only, with no sign or spaces. Leading zeros pass,
            // so 080 becomes 80, and the value must lie in 1..65535.
            if (!int.TryParse(portText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            { error = "неверный порт"; return false; }
            address = new ProxyAddress { Scheme = scheme, Host = host, Port = port, User = user, Password = password };
            return true;
        }

        public override string ToString() => Display;
    }
}
