using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ZenmeVan.Util
{
    /// <summary>
    /// The portal's REST API: a JSON body posted to {Option/ApiUrl}/{action}, with the access
    /// token after login. A failed call is logged and answers null.
    /// </summary>
    public class RestApiClient
    {
        public static string DEFAULT_API_URL = "https://www.vpn-portal.example/service/myip/api";

        /// <summary>
        /// One HttpClient is shared by all calls, so connections are reused instead of opening a
        /// socket per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private async Task<JObject> Call(string action, object body)
        {
            try
            {
                string url = Global.CONFIG["Option"]["ApiUrl"].ToString();
                // An empty Option/ApiUrl falls back to the default. A trailing slash is trimmed,
                // so ".../api/" with "login" gives ".../api/login".
                var request = new HttpRequestMessage(HttpMethod.Post, (url.Length > 0 ? url : DEFAULT_API_URL).TrimEnd('/') + "/" + action)
                {
                    Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")
                };
                // The token is read on every call, so whatever token the config holds at that
                // moment is sent.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Global.CONFIG["Entry"]["AccessToken"].ToString());

                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    // A non-success status throws into the catch below, as does a body that is not
                    // JSON, so the caller gets null just as for a network error.
                    response.EnsureSuccessStatusCode();
                    return JObject.Parse(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                Global.log.Information("REST {0} : {1}", action, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// {result, message, access_token, refresh_token, userinfo}
        /// </summary>
        public Task<JObject> Login(string userid, string passwordHash)
        {
            return Call("login", new { userid, password = passwordHash });
        }

        /// <summary>
        /// {products, product_info, static_server_list, premium_server_list} of the token's user.
        /// </summary>
        public Task<JObject> getProductList()
        {
            return Call("products", new { });
        }

        public Task<JObject> getLastVersion()
        {
            return Call("version", new { });
        }

        public Task<JObject> AvailableChk(string userid, string productType, string dynamicProductKey, bool isMulti)
        {
            return Call("available", new { userid, product_type = productType, dynamic_product_key = dynamicProductKey, is_multi = isMulti });
        }

        public async void sendErrorLog(string code, string msg)
        {
            // Callers cannot await this; a failed call answers null in Call and is dropped.
            await Call("errorlog", new { code, msg, guid = Global.appGuid });
        }

        public async Task<bool> KillLoggedin(string radacctid, string serverIp, string username, string tunnelIp)
        {
            JObject result = await Call("kill", new { radacctid, server_ip = serverIp, username, tunnel_ip = tunnelIp });
            // A null from a failed call answers false.
            return result?["result"]?.ToString() == "OK";
        }

        public async Task<string> getPassword()
        {
            JObject result = await Call("password", new { });
            // A failed call or a missing field gives "".
            return result?["password"]?.ToString() ?? "";
        }

        public Task<JObject> ProxyDynamicUpdateChk(string userid)
        {
            return Call("proxyupdate", new { userid });
        }
    }
}
