/*
 * Keeps one signed-in user's Supabase session for the client. It signs users in or up through the
 * auth endpoints, holds the tokens and profile in properties, and writes them to an encrypted
 * per-user file so TryAutoLoginAsync can restore them at the next start. Both methods that call
 * the REST endpoints first go through EnsureValidSessionAsync, which posts the refresh token only
 * after the stored expiry has passed and rewrites the file when it succeeds. Subscription status
 * is read from the newest subscriptions row and turned into a day count. Redeeming a code calls a
 * database function and then reads that status again, and a session saved under a different device
 * ID is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraroDor.Services
{
    public sealed class SupabaseService
    {
        /// <summary>
        /// One client is shared by every instance and call. A request that runs past 25 seconds is
        /// cancelled with an exception. None of the network methods below catch exceptions from
        /// SendAsync, so timeouts and connection failures reach the caller instead of a failed
        /// result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        /// <summary>
        /// This set is static, so all instances see the same favourites. It lives only in memory:
        /// nothing here writes it to disk, and SignOutAsync does not clear it.
        /// </summary>
        private static readonly HashSet<int> LocalFavorites = new HashSet<int>();
        /// <summary>
        /// This is extra entropy for ProtectedData. Protect and Unprotect must receive the same
        /// bytes, so changing this value makes every existing session file unreadable, and
        /// LoadSessionFromDisk then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DraroDor_DeviceSession_v1");
        /// <summary>
        /// The path is rebuilt on every access. Save, load and clear all go through this property,
        /// so they always point at the same file.
        /// </summary>
        private static string SessionFilePath
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DraroDor",
                "session.dat");

        /// <summary>
        /// يُولَّد مرة واحدة على الجهاز ويُحفظ محلياً ولا يعتمد على اسم الكمبيوتر الثابت فقط.
        /// </summary>
        public string DeviceId { get; } = GetOrCreateDeviceId();
        public string? AccessToken { get; private set; }
        public string? RefreshToken { get; private set; }
        public string? UserId { get; private set; }
        public string? UserEmail { get; private set; }
        public string? NumericUsername { get; private set; }
        public string? UserPassword { get; private set; }
        /// <summary>
        /// Set about 30 seconds before the server's real expiry, or 45 minutes ahead when the
        /// server gives no expiry. EnsureValidSessionAsync refreshes once this time has passed, or
        /// right away when the value is null.
        /// </summary>
        public DateTimeOffset? TokenExpiresAt { get; private set; }

        /// <summary>
        /// Only checks that a token and a user ID are present. It does not look at TokenExpiresAt,
        /// so an expired token still counts as authenticated until a refresh fails.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrWhiteSpace(AccessToken) && !string.IsNullOrWhiteSpace(UserId);

        /// <summary>
        /// Runs once per instance, through the DeviceId initializer. Later instances on the same
        /// user account read the same file, so they get the same ID.
        /// </summary>
        private static string GetOrCreateDeviceId()
        {
            // If reading or writing throws, the fallback ID below is returned but not stored. It
            // differs from any hashed ID, so a session saved under the hashed ID is then treated
            // as belonging to another device.
            try
            {
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroDor");
                Directory.CreateDirectory(baseDir);
                var idPath = Path.Combine(baseDir, "device.id");

                if (File.Exists(idPath))
                {
                    var existing = File.ReadAllText(idPath, Encoding.UTF8).Trim();
                    // A file that is empty or only whitespace is treated as missing, and a new ID
                    // overwrites it.
                    if (!string.IsNullOrWhiteSpace(existing))
                        return existing;
                }

                // The random GUID makes the ID unique even when the machine name and user name are
                // the same. The SHA-256 hash turns the string into 64 lowercase hex characters.
                var raw = $"{Environment.MachineName}|{Environment.UserName}|{Guid.NewGuid():N}";
                var hashed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
                File.WriteAllText(idPath, hashed, Encoding.UTF8);
                return hashed;
            }
            catch
            {
                // احتياطي إذا تعذرت القراءة أو الكتابة في الملف
                return Environment.MachineName + "_" + Environment.UserName;
            }
        }

        /// <summary>
        /// Writes the current in-memory state as a snapshot, so callers must set every property
        /// before calling this. Any failure, such as an unwritable folder, is swallowed and the
        /// session just isn't persisted.
        /// </summary>
        private void SaveSessionToDisk()
        {
            try
            {
                var dir = Path.GetDirectoryName(SessionFilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                var payload = new PersistedSession
                {
                    AccessToken = AccessToken,
                    RefreshToken = RefreshToken,
                    UserId = UserId,
                    UserEmail = UserEmail,
                    NumericUsername = NumericUsername,
                    UserPassword = UserPassword,
                    DeviceId = DeviceId,
                    TokenExpiresAt = TokenExpiresAt
                };

                var json = JsonSerializer.Serialize(payload);
                // CurrentUser scope means only the same Windows account can decrypt the file.
                // Under another account, Unprotect throws and the load returns null.
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    Entropy,
                    DataProtectionScope.CurrentUser);

                File.WriteAllBytes(SessionFilePath, encrypted);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for a missing file, a decryption failure, bad JSON, or a file that holds
        /// the JSON literal null. Callers cannot tell these cases apart.
        /// </summary>
        private PersistedSession? LoadSessionFromDisk()
        {
            try
            {
                if (!File.Exists(SessionFilePath))
                    return null;

                var encrypted = File.ReadAllBytes(SessionFilePath);
                var decrypted = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser);

                var json = Encoding.UTF8.GetString(decrypted);
                return JsonSerializer.Deserialize<PersistedSession>(json);
            }
            catch
            {
                return null;
            }
        }

        private static void ClearSessionFromDisk()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                    File.Delete(SessionFilePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The property names become the JSON keys in the file. Renaming one makes existing files
        /// load with that field null, which for AccessToken or UserId ends the silent login.
        /// </summary>
        private sealed class PersistedSession
        {
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public string? UserId { get; set; }
            public string? UserEmail { get; set; }
            public string? NumericUsername { get; set; }
            public string? UserPassword { get; set; }
            public string? DeviceId { get; set; }
            public DateTimeOffset? TokenExpiresAt { get; set; }
        }

        /// <summary>
        /// محاولة تسجيل الدخول الصامت: يقرأ الجلسة من الجهاز، يتحقق من الجهاز ثم يجدد التوكن ويتحقق من الاشتراك.
        /// إذا انتهت الجلسة لا يعرض نموذج كتابة — يحتاج المستخدم الدخول يدوياً فقط في هذه الحالة.
        /// </summary>
        public async Task<AuthResult> TryAutoLoginAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var saved = LoadSessionFromDisk();
            // Without a stored token and user ID there is nothing to restore. The empty message
            // lets the caller show the sign-in screen without an error.
            if (saved is null
                || string.IsNullOrWhiteSpace(saved.AccessToken)
                || string.IsNullOrWhiteSpace(saved.UserId))
            {
                return new AuthResult { Success = false, Message = string.Empty };
            }

            // ربط الحساب بالجهاز
            if (!string.IsNullOrWhiteSpace(saved.DeviceId) &&
                !string.Equals(saved.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                ClearSessionFromDisk();
                return new AuthResult
                {
                    Success = false,
                    NumericUsername = saved.NumericUsername,
                    Message = "الجلسة مرتبطة بجهاز آخر."
                };
            }

            // Properties must be restored before EnsureValidSessionAsync, because it reads
            // RefreshToken and TokenExpiresAt from the instance.
            AccessToken = saved.AccessToken;
            RefreshToken = saved.RefreshToken;
            UserId = saved.UserId;
            UserEmail = saved.UserEmail;
            NumericUsername = saved.NumericUsername;
            UserPassword = saved.UserPassword;
            TokenExpiresAt = saved.TokenExpiresAt;

            // تجديد التوكن بصمت إن كان منتهياً
            var refreshed = await EnsureValidSessionAsync(cancellationToken);

            // إذا فشل التجديد نحاول تسجيل الدخول بالبيانات المحفوظة ثم نكمل بنفسنا دون إظهار شاشة الدخول
            if (!refreshed && !string.IsNullOrWhiteSpace(NumericUsername) && !string.IsNullOrWhiteSpace(UserPassword))
            {
                // On success this overwrites the tokens and saves a new file. On failure it leaves
                // the restored values in place, so the check below still decides with
                // IsAuthenticated.
                var relogged = await SignInWithNumericCredentialsAsync(
                    NumericUsername, UserPassword, cancellationToken);
                refreshed = relogged.Success;
            }

            if (!refreshed || !IsAuthenticated)
            {
                return new AuthResult
                {
                    Success = false,
                    NumericUsername = NumericUsername,
                    Message = string.Empty   // نترك شاشة الدخول تظهر بصمت دون رسالة خطأ
                };
            }

            // بعد استعادة الجلسة ندقق الاشتراك: إذا كان غير فعّال نعيد رسالة الاشتراك
            var sub = await CheckSubscriptionAsync(cancellationToken);
            // The restored session stays in memory even when the subscription is not active.
            // IsAuthenticated remains true, so the caller can go straight on to RedeemCodeAsync
            // without signing in again.
            if (!sub.IsActive)
            {
                return new AuthResult
                {
                    Success = false,
                    UserId = UserId,
                    NumericUsername = NumericUsername,
                    Email = UserEmail,
                    Message = sub.Message
                };
            }

            // Saved again here because the refresh or re-login above may have changed the tokens.
            // An open-ended subscription shows 999 days in the message.
            SaveSessionToDisk();
            return new AuthResult
            {
                Success = true,
                Message = $"تم التعرف على الجهاز وتسجيل الدخول — متبقي {sub.RemainingDays} يوم",
                UserId = UserId,
                NumericUsername = NumericUsername,
                Email = UserEmail
            };
        }
        /// <summary>
        /// The result reports Success true whatever the subscription says. A caller tells an active
        /// subscription from an inactive one by RemainingDays: 0 means not active, 999 means no end
        /// date.
        /// </summary>
        public async Task<ActivationResult> RegisterOrCheckDeviceAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // الاشتراك يُلغى عند انتهاء مدته بالساعة (expires_at)، حتى لو لم يُعطّل في قاعدة البيانات
            var subscription = await CheckSubscriptionAsync(cancellationToken);
            if (IsAuthenticated)
                SaveSessionToDisk();
            return new ActivationResult
            {
                Success = true,
                Message = "تم التحقق من الجهاز بنجاح.",
                ExpiresAt = subscription.ExpiresAt,
                RemainingDays = subscription.RemainingDays
            };
        }

        /// <summary>
        /// State is changed only after a successful HTTP response. A non-success status returns
        /// early and leaves the current session untouched.
        /// </summary>
        public async Task<AuthResult> SignInWithNumericCredentialsAsync(
            string usernameOrEmail,
            string password,
            CancellationToken cancellationToken = default)
        {
            var u = (usernameOrEmail ?? string.Empty).Trim();
            var pwd = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(u) || string.IsNullOrWhiteSpace(pwd))
            {
                return new AuthResult
                {
                    Success = false,
                    Message = "أدخل اسم المستخدم وكلمة المرور."
                };
            }

            // Input without an at sign is turned into a synthetic e-mail by appending a fixed
            // local domain, and its case is kept. Input with an at sign is lowercased. For
            // example, 12345 becomes 12345 plus the suffix, while ABC at X becomes abc at x.
            var email = u.Contains("@") ? u.ToLowerInvariant() : u + "@velrorel.local";
            var url = $"{SupabaseConfig.Url.TrimEnd('/')}/auth/v1/token?grant_type=password";
            var body = new
            {
                email,
                password = pwd
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            // Supabase's password grant answers with access_token, refresh_token, expires_in and a
            // user object. The code below reads each field only if it is present.
            using var res = await Http.SendAsync(req, cancellationToken);
            var json = await res.Content.ReadAsStringAsync(cancellationToken);
            if (!res.IsSuccessStatusCode)
            {
                string reason = ExtractErrorMessage(json, (int)res.StatusCode);
                return new AuthResult
                {
                    Success = false,
                    Message = $"فشل تسجيل الدخول ({(int)res.StatusCode}): {reason}"
                };
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            AccessToken = root.TryGetProperty("access_token", out var atEl) ? atEl.GetString() : null;
            RefreshToken = root.TryGetProperty("refresh_token", out var rtEl) ? rtEl.GetString() : null;
            // Keep credentials for automatic re-login.
            UserPassword = pwd;
            // For example, an expires_in of 3600 gives an expiry 3570 seconds from now. The
            // 30-second margin makes EnsureValidSessionAsync refresh before the server rejects the
            // token.
            if (root.TryGetProperty("expires_in", out var expiresInEl) && expiresInEl.TryGetInt64(out var expiresInSec))
            {
                // نحفظ وقت الانتهاء مع هامش بسيط لتجنب انتهاء التوكن قبل النداء التالي.
                TokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSec - 30);
            }
            else
            {
                TokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(45);
            }

            // When the response has no user object, UserId and UserEmail keep their earlier
            // values.
            if (root.TryGetProperty("user", out var userEl) && userEl.ValueKind == JsonValueKind.Object)
            {
                UserId = userEl.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                UserEmail = userEl.TryGetProperty("email", out var mailEl) ? mailEl.GetString() : email;
                if (userEl.TryGetProperty("user_metadata", out var metaEl) &&
                    metaEl.ValueKind == JsonValueKind.Object &&
                    metaEl.TryGetProperty("numeric_username", out var numEl))
                {
                    NumericUsername = numEl.GetString();
                }
            }
            // Falls back to the part before the at sign, so 12345 at domain gives 12345. An
            // address that starts with an at sign keeps the whole string, because the index is 0.
            if (string.IsNullOrWhiteSpace(NumericUsername) && !string.IsNullOrWhiteSpace(UserEmail))
            {
                var at = UserEmail.IndexOf('@');
                NumericUsername = at > 0 ? UserEmail[..at] : UserEmail;
            }

            // Covers a 2xx response that lacks a token or a user ID. Nothing is saved to disk in
            // that case.
            if (!IsAuthenticated)
            {
                return new AuthResult
                {
                    Success = false,
                    Message = "تم التحقق ولكن لم يتم استلام بيانات الجلسة."
                };
            }

            SaveSessionToDisk();
            return new AuthResult
            {
                Success = true,
                Message = "تم تسجيل الدخول بنجاح.",
                UserId = UserId,
                NumericUsername = NumericUsername,
                Email = UserEmail
            };
        }

        /// <summary>
        /// The value under data is stored by Supabase as user_metadata. SignIn later reads
        /// numeric_username from there.
        /// </summary>
        public async Task<AuthResult> SignUpWithNumericCredentialsAsync(
            string usernameOrEmail,
            string password,
            CancellationToken cancellationToken = default)
        {
            var u = (usernameOrEmail ?? string.Empty).Trim();
            var pwd = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(u) || string.IsNullOrWhiteSpace(pwd))
            {
                return new AuthResult
                {
                    Success = false,
                    Message = "أدخل اسم المستخدم وكلمة المرور."
                };
            }

            var email = u.Contains("@") ? u.ToLowerInvariant() : u + "@velrorel.local";
            // The part before the first at sign becomes the username. For a plain number it is the
            // input itself.
            var numericOnly = u.Contains("@") ? u.Split('@')[0] : u;
            var url = $"{SupabaseConfig.Url.TrimEnd('/')}/auth/v1/signup";
            var body = new
            {
                email,
                password = pwd,
                data = new
                {
                    numeric_username = numericOnly
                }
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var res = await Http.SendAsync(req, cancellationToken);
            var json = await res.Content.ReadAsStringAsync(cancellationToken);
            if (!res.IsSuccessStatusCode)
            {
                string reason = ExtractErrorMessage(json, (int)res.StatusCode);
                return new AuthResult
                {
                    Success = false,
                    Message = $"فشل إنشاء الحساب ({(int)res.StatusCode}): {reason}"
                };
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // When sign-up needs e-mail confirmation, no access token comes back. IsAuthenticated
            // is then false and nothing is saved, yet the result below still reports Success true.
            AccessToken = root.TryGetProperty("access_token", out var atEl) ? atEl.GetString() : null;
            RefreshToken = root.TryGetProperty("refresh_token", out var rtEl) ? rtEl.GetString() : null;
            // Keep credentials for automatic re-login.
            UserPassword = pwd;
            if (root.TryGetProperty("user", out var userEl) && userEl.ValueKind == JsonValueKind.Object)
            {
                UserId = userEl.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                UserEmail = userEl.TryGetProperty("email", out var mailEl) ? mailEl.GetString() : email;
            }
            else
            {
                UserEmail = email;
            }
            // TokenExpiresAt is not set here. If it is null, the next EnsureValidSessionAsync call
            // refreshes immediately.
            NumericUsername = numericOnly;

            if (IsAuthenticated)
                SaveSessionToDisk();

            return new AuthResult
            {
                Success = true,
                Message = "تم إنشاء الحساب بنجاح.",
                UserId = UserId,
                NumericUsername = NumericUsername,
                Email = UserEmail
            };
        }

        /// <summary>
        /// Returns whether the session can be used after at most one refresh. Any path that does
        /// not call the server returns IsAuthenticated unchanged.
        /// </summary>
        public async Task<bool> EnsureValidSessionAsync(CancellationToken cancellationToken = default)
        {
            // Without a refresh token no refresh is possible, so the current state is reported as
            // it is.
            if (string.IsNullOrWhiteSpace(AccessToken) || string.IsNullOrWhiteSpace(RefreshToken))
                return IsAuthenticated;
            // A token still inside its margin is used without any network call. A null expiry
            // falls through and forces a refresh.
            if (TokenExpiresAt.HasValue && DateTimeOffset.UtcNow < TokenExpiresAt.Value)
                return IsAuthenticated;

            var url = $"{SupabaseConfig.Url.TrimEnd('/')}/auth/v1/token?grant_type=refresh_token";
            var body = new
            {
                refresh_token = RefreshToken
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var res = await Http.SendAsync(req, cancellationToken);
            var json = await res.Content.ReadAsStringAsync(cancellationToken);
            // A rejected refresh returns false but keeps the old tokens in memory and on disk.
            if (!res.IsSuccessStatusCode)
                return false;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Supabase rotates refresh tokens, so the new one must replace the old. A missing
            // field keeps the previous value.
            AccessToken = root.TryGetProperty("access_token", out var atEl) ? atEl.GetString() : AccessToken;
            RefreshToken = root.TryGetProperty("refresh_token", out var rtEl) ? rtEl.GetString() : RefreshToken;
            // If expires_in is missing, the old past expiry stays, and the next call refreshes
            // again.
            if (root.TryGetProperty("expires_in", out var expiresInEl) && expiresInEl.TryGetInt64(out var expiresInSec))
            {
                TokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSec - 30);
            }

            if (root.TryGetProperty("user", out var userEl) &&
                userEl.ValueKind == JsonValueKind.Object &&
                userEl.TryGetProperty("id", out var idEl) &&
                !string.IsNullOrWhiteSpace(idEl.GetString()))
            {
                UserId = idEl.GetString();
            }

            if (IsAuthenticated)
                SaveSessionToDisk();
            return IsAuthenticated;
        }

        /// <summary>
        /// Reads the subscription fresh from the server on every call. Nothing is cached on the
        /// instance.
        /// </summary>
        public async Task<SubscriptionStatus> CheckSubscriptionAsync(
            CancellationToken cancellationToken = default)
        {
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(UserId))
            {
                return new SubscriptionStatus
                {
                    IsActive = false,
                    RemainingDays = 0,
                    Message = "يجب تسجيل الدخول أولاً."
                };
            }

            // The result is ignored, so the query goes out with whatever token is held, and a
            // failed refresh shows up as an HTTP error below.
            await EnsureValidSessionAsync(cancellationToken);
            // PostgREST filter: newest expires_at first, one row only. In PostgreSQL's default
            // descending order, NULL values sort first, so a row without expires_at is picked
            // ahead of dated rows.
            var url = $"{SupabaseConfig.Url.TrimEnd('/')}/rest/v1/subscriptions" +
                      $"?user_id=eq.{Uri.EscapeDataString(UserId!)}&select=is_active,expires_at&order=expires_at.desc&limit=1";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            using var res = await Http.SendAsync(req, cancellationToken);
            var json = await res.Content.ReadAsStringAsync(cancellationToken);
            if (!res.IsSuccessStatusCode)
            {
                string reason = ExtractErrorMessage(json, (int)res.StatusCode);
                return new SubscriptionStatus
                {
                    IsActive = false,
                    RemainingDays = 0,
                    Message = $"خطأ ({(int)res.StatusCode}): {reason}"
                };
            }

            using var doc = JsonDocument.Parse(json);
            // An empty array means no row matched, or row-level security hid it. Both give the
            // no-subscription message.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            {
                return new SubscriptionStatus
                {
                    IsActive = false,
                    RemainingDays = 0,
                    Message = "لا يوجد اشتراك مرتبط بهذا الحساب (أدخل كود التفعيل ثم اضغط تفعيل)."
                };
            }

            var item = doc.RootElement[0];
            // Only the JSON literal true counts. A string "true", null or a missing field means
            // inactive.
            var isActive = item.TryGetProperty("is_active", out var activeEl) &&
                           activeEl.ValueKind == JsonValueKind.True;
            DateTimeOffset? expiresAt = null;
            // A missing or unparseable expires_at leaves expiresAt null. That is handled below as
            // an open-ended subscription.
            if (item.TryGetProperty("expires_at", out var expiresEl) &&
                expiresEl.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(expiresEl.GetString(), out var dt))
            {
                expiresAt = dt;
            }

            var now = DateTimeOffset.UtcNow;

            // اشتراك غير مفعّل
            if (!isActive)
            {
                return new SubscriptionStatus
                {
                    IsActive = false,
                    StartsAt = now,
                    CreatedAt = now,
                    ExpiresAt = expiresAt,
                    Remaining = TimeSpan.Zero,
                    RemainingDays = 0,
                    Message = "الاشتراك غير مفعّل حالياً."
                };
            }

            // اشتراك بلا تاريخ انتهاء = مفتوح
            if (expiresAt is null)
            {
                // 999 is a display value for no end date. Remaining is left at its default here.
                return new SubscriptionStatus
                {
                    IsActive = true,
                    StartsAt = now,
                    CreatedAt = now,
                    ExpiresAt = null,
                    RemainingDays = 999,
                    Message = "الاشتراك مفعّل."
                };
            }

            // الاشتراك ينتهي عند expires_at بالساعة والدقيقة
            // (إذا كان المتبقي أقل من يوم لا تظهر 0 — نقرّب الأيام للأعلى)
            if (expiresAt.Value <= now)
            {
                return new SubscriptionStatus
                {
                    IsActive = false,
                    StartsAt = now,
                    CreatedAt = now,
                    ExpiresAt = expiresAt.Value,
                    Remaining = TimeSpan.Zero,
                    RemainingDays = 0,
                    Message = "انتهت صلاحية الاشتراك."
                };
            }

            var remaining = expiresAt.Value - now;
            // Partial days round up. For example, 1.2 days left gives 2, and 10 minutes left gives
            // 1, never 0, while the subscription is still active.
            var remainingDays = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
            return new SubscriptionStatus
            {
                IsActive = true,
                StartsAt = now,
                CreatedAt = now,
                ExpiresAt = expiresAt.Value,
                Remaining = remaining,
                RemainingDays = remainingDays,
                Message = "الاشتراك مفعّل."
            };
        }

        /// <summary>
        /// The code is trimmed, and whitespace-only input is rejected before any call. Success
        /// depends only on the RPC's HTTP status. The follow-up subscription read can still report
        /// 0 days.
        /// </summary>
        public async Task<ActivationResult> RedeemCodeAsync(string code, CancellationToken cancellationToken = default)
        {
            var cleanCode = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanCode))
            {
                return new ActivationResult
                {
                    Success = false,
                    Message = "أدخل كود التفعيل أولاً."
                };
            }

            // Redeem requires authenticated session.
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(UserId))
            {
                return new ActivationResult
                {
                    Success = false,
                    Message = "يجب تسجيل الدخول أولاً."
                };
            }

            await EnsureValidSessionAsync(cancellationToken);
            var rpcUrl = $"{SupabaseConfig.Url.TrimEnd('/')}/rest/v1/rpc/redeem_activation_code";
            // The keys must match the database function's parameter names, because PostgREST binds
            // RPC arguments by name from the JSON object.
            var body = new Dictionary<string, object?>
            {
                ["p_code"] = cleanCode,
                ["p_user_id"] = UserId
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, rpcUrl);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var res = await Http.SendAsync(req, cancellationToken);
            var json = await res.Content.ReadAsStringAsync(cancellationToken);
            if (!res.IsSuccessStatusCode)
            {
                string reason = ExtractErrorMessage(json, (int)res.StatusCode);
                return new ActivationResult
                {
                    Success = false,
                    Message = $"فشل تفعيل الكود ({(int)res.StatusCode}): {reason}"
                };
            }

            var subscription = await CheckSubscriptionAsync(cancellationToken);
            // Saved again because EnsureValidSessionAsync or CheckSubscriptionAsync may have
            // refreshed the tokens.
            SaveSessionToDisk();
            return new ActivationResult
            {
                Success = true,
                Message = "تم تفعيل الاشتراك بنجاح.",
                ExpiresAt = subscription.ExpiresAt,
                RemainingDays = subscription.RemainingDays
            };
        }

        public Task<HashSet<int>> GetFavoritesAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns a copy, so a caller changing the result does not change the shared set.
            return Task.FromResult(new HashSet<int>(LocalFavorites));
        }

        public Task<bool> ToggleFavoriteAsync(
            int contentId,
            string? contentType = null,
            bool? desiredState = null,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool nowFavorite;
            // A given desiredState sets the state directly, so repeating it changes nothing. A
            // null desiredState flips membership. The returned value is always the new state.
            if (desiredState.HasValue)
            {
                if (desiredState.Value) LocalFavorites.Add(contentId);
                else LocalFavorites.Remove(contentId);
                nowFavorite = desiredState.Value;
            }
            else if (LocalFavorites.Contains(contentId))
            {
                LocalFavorites.Remove(contentId);
                nowFavorite = false;
            }
            else
            {
                LocalFavorites.Add(contentId);
                nowFavorite = true;
            }
            return Task.FromResult(nowFavorite);
        }

        public Task<int> GetConnectedDevicesCountAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(1);
        }

        /// <summary>
        /// Clears every session property, so IsAuthenticated turns false at once. DeviceId and the
        /// favourites set are kept.
        /// </summary>
        public Task SignOutAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Clear the session in memory and on disk; no server call.
            AccessToken = null;
            RefreshToken = null;
            UserId = null;
            UserEmail = null;
            NumericUsername = null;
            UserPassword = null;
            TokenExpiresAt = null;
            ClearSessionFromDisk();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns an error response into a short reason for the UI messages. For an empty body it
        /// returns HTTP and the status code, such as HTTP 401.
        /// </summary>
        private static string ExtractErrorMessage(string body, int statusCode)
        {
            if (string.IsNullOrWhiteSpace(body))
                return $"HTTP {statusCode}";

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // The first string field found wins, in this order: msg, message,
                    // error_description, then error. These cover the shapes used by the auth and
                    // PostgREST error bodies.
                    if (root.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                        return msgEl.GetString() ?? body;
                    if (root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
                        return messageEl.GetString() ?? body;
                    if (root.TryGetProperty("error_description", out var descEl) && descEl.ValueKind == JsonValueKind.String)
                        return descEl.GetString() ?? body;
                    if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                        return errEl.GetString() ?? body;
                }
            }
            catch
            {
                // ignore and return raw body below
            }

            // Non-JSON bodies, or JSON without those fields, are returned raw. A 500-character
            // HTML page, for example, is cut to its first 220 characters plus three dots.
            return body.Length <= 220 ? body : body[..220] + "...";
        }
    }
}
