using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Lumina {
    // ---------------------------------------------------------------------------
    // License validation.
    //
    // Lumina Pro is sold on Lemon Squeezy and the key is checked against
    // Lemon Squeezy's public licensing API (api.lemonsqueezy.com/v1/licenses).
    //
    // The key is POSTed to /v1/licenses/activate once on activation and to
    // /v1/licenses/validate periodically (RevalidateEvery) to re-check it. On
    // success the key and the returned instance id are kept under
    // HKCU\Software\Lumina\License, with a DPAPI-protected signature so a
    // hand-edited record fails the check.
    //
    // Activation answers are checked against the store id and product id, not
    // just against activated:true. Refunded, disabled or expired keys are
    // cleared locally on the next successful re-check.
    // ---------------------------------------------------------------------------
    internal static class LicenseManager {

        // Lemon Squeezy identity of the Lumina product, compared as integers.
        public const long EXPECTED_STORE_ID   = 498131L;
        public const long EXPECTED_PRODUCT_ID = 1496439L;
        private const string EXPECTED_PRODUCT_NAME = "Lumina";

        public const string CHECKOUT_URL = "https://alvimex.lemonsqueezy.com/checkout/buy/195d6a4a-0e24-4cea-ba4f-5b34b868dfe5";

        private const string API              = "https://api.lemonsqueezy.com/v1/licenses/";
        private const string REG_KEY          = @"Software\Lumina\License";
        // The app used to be called Modern HDR Brightness, so licenses issued back then live here
        private const string LEGACY_REG_KEY   = @"Software\ModernHDRBrightness\License";
        private static readonly TimeSpan RevalidateEvery = TimeSpan.FromDays(7);

        public static event Action LicenseChanged;
        private static bool? cachedIsPro = null;

        public static bool IsProLicensed() {
            if (cachedIsPro.HasValue) return cachedIsPro.Value;
            cachedIsPro = (ReadStored() != null);
            return cachedIsPro.Value;
        }

        // The signature covers the key, the Lemon Squeezy instance id and the machine
        // name, so a copied registry value does not transplant onto another PC.
        private static string SignatureFor(string key, string instanceId) {
            return "LUMINA_PRO|v2|" + key + "|" + (instanceId ?? "") + "|" + Environment.MachineName;
        }

        private static Stored ReadStored() {
            try {
                foreach (string regKey in new string[] { REG_KEY, LEGACY_REG_KEY }) {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(regKey))
                    {
                        if (rk == null) continue;

                        byte[] sig = rk.GetValue("Signature") as byte[];
                        string key = rk.GetValue("Key") as string;
                        if (sig == null || string.IsNullOrEmpty(key)) continue;
                        key = key.Trim();

                        string instanceId = rk.GetValue("InstanceId") as string;
                        string raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(sig, null, DataProtectionScope.CurrentUser));
                        // Records written under the older format carry no instance id;
                        // they are still accepted.
                        bool signed = (raw == SignatureFor(key, instanceId))
                                   || (raw == "LUMINA_PRO|" + key + "|" + Environment.MachineName);
                        if (!signed) continue;

                        string last = rk.GetValue("LastValidatedUtc") as string;
                        DateTime lastUtc;
                        if (!DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out lastUtc))
                            lastUtc = DateTime.MinValue;

                        return new Stored { Key = key, InstanceId = instanceId, LastValidatedUtc = lastUtc };
                    }
                }
            } catch (Exception ex) { Log.Write("License read: " + ex.Message); }
            return null;
        }

        private static void Store(string key, string instanceId) {
            byte[] sig = ProtectedData.Protect(Encoding.UTF8.GetBytes(SignatureFor(key, instanceId)), null, DataProtectionScope.CurrentUser);
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(REG_KEY)) {
                rk.SetValue("Key", key);
                rk.SetValue("InstanceId", instanceId ?? "");
                rk.SetValue("Signature", sig);
                rk.SetValue("ActivatedAt", DateTime.UtcNow.ToString("o"));
                rk.SetValue("LastValidatedUtc", DateTime.UtcNow.ToString("o"));
            }
            // A Lemon Squeezy record supersedes anything written under the old scheme.
            try { Registry.CurrentUser.DeleteSubKeyTree(LEGACY_REG_KEY, false); } catch { }

            cachedIsPro = true;
        }

        private static void TouchValidated() {
            try {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_KEY, true)) {
                    if (rk != null)
                        rk.SetValue("LastValidatedUtc", DateTime.UtcNow.ToString("o"));
                }
            } catch { }
        }

        private static void Clear() {
            try { Registry.CurrentUser.DeleteSubKeyTree(REG_KEY, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(LEGACY_REG_KEY, false); } catch { }
            cachedIsPro = false;
        }

        // ---------------- Lemon Squeezy API client ----------------
        //
        // Lemon Squeezy's licensing API is called without an API key.

        private class ApiResult {
            public bool NetworkError;     // Could not reach the server at all.
            public Dictionary<string, object> Json;
        }

        private static ApiResult Post(string action, string form) {
            ApiResult result = new ApiResult();
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(API + action);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "application/json";
                req.UserAgent = "Lumina-Desktop/2.2.0";
                req.Timeout = 12000;

                byte[] body = Encoding.UTF8.GetBytes(form);
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                        result.Json = Parse(sr.ReadToEnd());
                    }
                }
            } catch (WebException wex) {
                if (wex.Response != null) {
                    try {
                        using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream())) {
                            result.Json = Parse(sr.ReadToEnd());
                        }
                    } catch { }
                }
                if (result.Json == null) {
                    result.NetworkError = true;
                    Log.Write("License " + action + " network error: " + wex.Message);
                }
            } catch (Exception ex) {
                // Any other failure is treated as transient, not as a licence failure.
                result.NetworkError = true;
                Log.Write("License " + action + " error: " + ex.Message);
            }
            return result;
        }

        private static Dictionary<string, object> Parse(string text) {
            try {
                JavaScriptSerializer js = new JavaScriptSerializer();
                return js.DeserializeObject(text) as Dictionary<string, object>;
            } catch { return null; }
        }

        private static object Get(Dictionary<string, object> d, params string[] path) {
            object cur = d;
            foreach (string key in path) {
                Dictionary<string, object> obj = cur as Dictionary<string, object>;
                if (obj == null || !obj.ContainsKey(key)) return null;
                cur = obj[key];
            }
            return cur;
        }

        private static string GetString(Dictionary<string, object> d, params string[] path) {
            object v = Get(d, path);
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool GetBool(Dictionary<string, object> d, string key) {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        private static long GetLong(Dictionary<string, object> d, params string[] path) {
            object v = Get(d, path);
            if (v == null) return 0;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        // Confirms a valid activate/validate answer really belongs to the Lumina
        // product. A key from another Lemon Squeezy product is refused, even though
        // it is genuine.
        private static bool IsOurProduct(Dictionary<string, object> json) {
            if (GetLong(json, "meta", "store_id") != EXPECTED_STORE_ID)     return false;
            return GetLong(json, "meta", "product_id") == EXPECTED_PRODUCT_ID;
        }

        private static string Friendly(string apiError) {
            string e = (apiError ?? "").ToLowerInvariant();
            if (e.Contains("not found"))
                return "We couldn't find that license key. Check it was copied in full.";
            if (e.Contains("activation limit"))
                return "This key is already active on its maximum number of PCs. " +
                       "Deactivate Lumina on another PC (Hotkeys → Deactivate), then try again.";
            if (e.Contains("disabled"))
                return "This license key has been disabled. Contact support at alvimex.co.";
            if (e.Contains("expired"))
                return "This license key has expired.";
            return "Activation failed. Check your key and try again.";
        }

        // ---------------- public actions ----------------

        private static void OnUi(Action a) {
            System.Windows.Application app = System.Windows.Application.Current;
            if (app != null) app.Dispatcher.BeginInvoke(a);
        }

        private static void RaiseChanged() {
            OnUi(delegate() { if (LicenseChanged != null) LicenseChanged(); });
        }

        // Sends the key to Lemon Squeezy and stores the result when it is valid.
        // onComplete arrives on the UI thread with success and a status line.
        public static void ActivateKey(string key, Action<bool, string> onComplete) {
            key = (key ?? "").Trim();
            if (key.Length < 8) {
                onComplete(false, "Please paste your full license key.");
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate(object _) {
                ApiResult r = Post("activate",
                    "license_key=" + Uri.EscapeDataString(key) +
                    "&instance_name=" + Uri.EscapeDataString(Environment.MachineName));

                if (r.NetworkError) {
                    OnUi(delegate() {
                        onComplete(false, "Couldn't reach the license server. Check your internet connection and try again.");
                    });
                    return;
                }

                bool activated = GetBool(r.Json, "activated");
                if (!activated) {
                    string msg = Friendly(GetString(r.Json, "error"));
                    OnUi(delegate() { onComplete(false, msg); });
                    return;
                }

                string instanceId = GetString(r.Json, "instance", "id");

                if (!IsOurProduct(r.Json)) {
                    // Hand the seat back rather than holding one for the wrong product.
                    if (!string.IsNullOrEmpty(instanceId))
                        Post("deactivate", "license_key=" + Uri.EscapeDataString(key) +
                                           "&instance_id=" + Uri.EscapeDataString(instanceId));
                    OnUi(delegate() { onComplete(false, "That key isn't a Lumina Pro license."); });
                    return;
                }

                try { Store(key, instanceId); }
                catch (Exception ex) {
                    Log.Write("License store: " + ex.Message);
                    OnUi(delegate() { onComplete(false, "Activated, but the license couldn't be saved on this PC."); });
                    return;
                }

                OnUi(delegate() {
                    onComplete(true, "Lumina Pro unlocked. Thank you!");
                });
                RaiseChanged();
            });
        }

        // Hands this PC's activation seat back to Lemon Squeezy and clears the
        // local license. If the server cannot be reached the local license is
        // kept and the user is asked to try again when online.
        public static void Deactivate(Action<bool, string> onComplete) {
            Stored s = ReadStored();
            if (s == null) {
                Clear();
                onComplete(true, "Deactivated.");
                RaiseChanged();
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate(object _) {
                if (!string.IsNullOrEmpty(s.InstanceId)) {
                    ApiResult r = Post("deactivate",
                        "license_key=" + Uri.EscapeDataString(s.Key) +
                        "&instance_id=" + Uri.EscapeDataString(s.InstanceId));
                    if (r.NetworkError) {
                        OnUi(delegate() {
                            onComplete(false, "Couldn't reach the license server, so this PC is still using an activation. Try again when you're online.");
                        });
                        return;
                    }
                }
                Clear();
                OnUi(delegate() { onComplete(true, "Lumina Pro deactivated on this PC."); });
                RaiseChanged();
            });
        }

        // Every RevalidateEvery interval it asks Lemon Squeezy whether the key is
        // still valid for this seat, and clears the local license if it is not
        // (refunded, expired or disabled).
        //
        // Offline is a grace, not a ban: a network failure changes nothing.
        public static void RevalidateInBackground() {
            Stored s = ReadStored();
            if (s == null) return;
            if (DateTime.UtcNow - s.LastValidatedUtc < RevalidateEvery) return;

            ThreadPool.QueueUserWorkItem(delegate(object _) {
                string form = "license_key=" + Uri.EscapeDataString(s.Key);
                if (!string.IsNullOrEmpty(s.InstanceId))
                    form += "&instance_id=" + Uri.EscapeDataString(s.InstanceId);

                ApiResult r = Post("validate", form);
                if (r.NetworkError || r.Json == null) return;   // offline or transient: keep the licence

                // Only an explicit boolean "valid" is acted on.
                object validObj = Get(r.Json, "valid");
                if (!(validObj is bool)) return;               // Unknown shape: do not deactivate.
                bool valid = (bool)validObj;
                string status = (GetString(r.Json, "license_key", "status") ?? "").ToLowerInvariant();
                bool statusBad = status == "disabled" || status == "expired";

                // The product is only checked when the answer carries meta.
                bool wrongProduct = false;
                if (Get(r.Json, "meta") != null)
                    wrongProduct = !IsOurProduct(r.Json);

                if (!valid || statusBad || wrongProduct) {
                    Log.Write("License revoked by server: valid=" + valid + " status=" + status +
                              " error=" + (GetString(r.Json, "error") ?? ""));
                    Clear();
                    RaiseChanged();
                } else {
                    TouchValidated();
                }
            });
        }

        private class Stored {
            public string Key;
            public string InstanceId;
            public DateTime LastValidatedUtc;
        }
    }
}
