/*
 * Signs a user in against an OpenID-style identity server, either by introspecting an existing
 * bearer token or by the password grant, and fills the shared policy with the token, API base
 * address and profile. Both login paths fetch the discovery document first, because every later
 * request reads its endpoint addresses from the cached disco field. Once the token is stored, each
 * path loads assets, fetches the image cache and starts the server login, in that order. The
 * password path can also start a timer that trades the stored refresh token for a new one and
 * rewrites policy through the same updatePolicy routine.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using IdentityModel.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaldaZa.Reactor;
using TaldaZa.Models;
using Microsoft.AspNet.SignalR.Client;

namespace TaldaZa
{
    /// <summary>
    /// One HttpClient and one discovery result serve the whole instance; the login fields below are
    /// written by LoginAsync and read by the renew timer.
    /// </summary>
    public sealed class CoreService : GDFService
    {

        private readonly string Authority = "https://identity.example";
        HttpClient client = new HttpClient();
        DiscoveryDocumentResponse disco;

        bool bound;
        bool refreshToken;
        internal List<int> activePVADs = new List<int>();
        /// <summary>
        /// Refresh token the timer sends; replaced after each renewal that returns a new one.
        /// </summary>
        string bindingToken;
        System.Threading.Timer bind;

        public CoreService(int fetchProjectCount = -1, bool loadIconImage = true, bool serverEvnetEnabled = true, string authority = null)
        {
            ProjectFetchCount = fetchProjectCount;
            LoadIconImage = loadIconImage;
            ServerEvnetEnabled = serverEvnetEnabled;

            // A non-null authority replaces the default issuer before any discovery request is
            // made.
            if (authority != null)
                Authority = authority;
        }

        private async Task SetDiscoveryDocument()
        {
            // The result is kept in disco so the introspection, token, user-info and refresh calls
            // can read their endpoints without asking the server again.
            disco = await client.GetDiscoveryDocumentAsync(Authority);
            if (disco.IsError)
            {
                throw new HttpRequestException(disco.Error);
            }
        }

        /// <summary>
        /// Login with a locally issued bearer token
        /// </summary>
        public async Task<bool> LoginAsync(string token, string apiScope = "api1", bool refreshToken = true)
        {
            await SetDiscoveryDocument();

            var response = await client.IntrospectTokenAsync(new TokenIntrospectionRequest
            {
                Address = disco.IntrospectionEndpoint,
                ClientId = "<client-id>",
                ClientSecret = "<client-secret>",

                Token = token
            });

            if (response.IsError)
            {
                throw new HttpRequestException(response.Error);
            }

            // IsActive is nullable, so comparing with true also rejects a response that leaves it
            // unset.
            if (response.IsActive != true)
            {
                throw new HttpRequestException("Login bearer token is expired.");
            }

            bound = true;
            this.refreshToken = refreshToken;

            var claims = response.Claims;
            var uniqueId = claims.SingleOrDefault(x => x.Type == "id").Value;
            var is_pvdo = claims.SingleOrDefault(x => x.Type == "role" && x.Value == "PVDO");

            bool _is_pvad = false;
            // Each is_pvad claim value is parsed as an integer, so claims "3" and "7" add 3 and 7
            // to activePVADs and mark the user as PVAD.
            var _is_pvad_list = claims.Where(x => x.Type == "is_pvad").Select(x => x.Value);
            foreach (string pvad in _is_pvad_list)
            {
                _is_pvad = true;
                activePVADs.Add(Int32.Parse(pvad));
            }

            idToken = new AuthenticationToken()
            {
                Access_token = token,
                Token_type = "bearer",
                UserName = claims.FirstOrDefault(x => x.Type == "username")?.Value,
                Api1_uri = claims.FirstOrDefault(x => x.Type == "api1_uri")?.Value,
                Scope = apiScope,
            };

            updatePolicy(JsonConvert.SerializeObject(idToken));

            policy.Profile.UniqueId = uniqueId;
            policy.Profile.Scope = apiScope;
            // A PVDO role claim wins over any is_pvad claims; with neither, the role is General.
            policy.Profile.Role = is_pvdo != null ? UserRole.PVDO : _is_pvad ? UserRole.PVAD : UserRole.General;

            await loadAssets();

            fetchImageCache();

            serverLogin();

            return true;
        }

        public async Task<bool> LoginAsync(string username, string password, string apiScope = "api1", bool refreshToken = true)
        {

            // discover endpoints from metadata
            await SetDiscoveryDocument();

            var tokenResponse = await client.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = disco.TokenEndpoint,

                ClientId = "<client-id>",
                ClientSecret = "<client-secret>",
                Scope = apiScope,

                UserName = username,
                Password = password
            });

            if (tokenResponse.IsError)
            {
                throw new HttpRequestException(tokenResponse.Error);
            }

            // The raw token-endpoint JSON is deserialized straight into the policy token.
            updatePolicy(tokenResponse.Json.ToString());

            bound = true;
            this.refreshToken = refreshToken;

            await Login(username, password);

            await updateProfile();

            await loadAssets();

            fetchImageCache();

            serverLogin();

            // session is bound
            if (refreshToken == true && policy.RefreshTokenOption != null)
            {

                bindingToken = policy.RefreshTokenOption;

                // setup the background token renew callback
                bind?.Dispose();
                // Disposing any earlier timer first keeps a single renew loop; the first renewal
                // runs after 1000*60*5 = 300000 ms (5 minutes), then every 480000 ms (8 minutes).
                bind = new System.Threading.Timer(BoundCallback, null, 1000 * 60 * 5, 1000 * 60 * 8);
            }

            return true;

        }

        private void updatePolicy(string json)
        {

            // Throws when the JSON yields no token or no access token, which stops either login
            // before any state below is set.
            policy.Token = JsonConvert.DeserializeObject<AuthenticationToken>(json);

            if (policy.Token == null || policy.Token.Access_token == null)
                throw new HttpRequestException("Authentication failed");            

            // A relative path resolved against a Uri without a trailing slash replaces the last
            // segment, so "…/api" becomes "…/api/" to keep it.
            if (!policy.Token.Api1_uri.EndsWith("/"))
                policy.Token.Api1_uri += "/";

            policy.WebApiUri = new Uri(policy.Token.Api1_uri);

            policy.ApiVersion = "v1";

            // The key is the current tick count as a decimal string, so it changes on every login
            // and every renewal.
            policy.ApiKey = DateTime.Now.Ticks.ToString();
        }

        async Task updateProfile()
        {
            if (idToken != null)
            {
                if (idToken.User.UniqueId == null)
                    throw new HttpRequestException();

                policy.Profile = idToken.User;
            }

            if (idToken.User.MainProjectId == null && idToken.User.MainProjectContact == null)
            {
                // get email and main project Id
                var res = await client.GetUserInfoAsync(new UserInfoRequest
                {
                    Address = disco.UserInfoEndpoint,
                    Token = idToken.Access_token
                });

                idToken.User.MainProjectId = int.Parse(res.Claims.Where(x => x.Type == "project_id").FirstOrDefault().Value);
                idToken.User.MainProjectContact = res.Claims.Where(x => x.Type == "project_contact").FirstOrDefault().Value;

                policy.Profile = idToken.User;
            }
        }

        /// <summary>
        /// Runs on a timer thread as async void, so any failure is caught and stored in LastError
        /// rather than thrown; the timer keeps firing afterwards.
        /// </summary>
        private async void BoundCallback(object state)
        {
            try
            {
                var response = await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = disco.TokenEndpoint,
                    ClientId = "<client-id>",
                    ClientSecret = "<client-secret>",

                    RefreshToken = bindingToken
                });

                if (response.IsError)
                {
                    throw new HttpRequestException(response.Error);
                }

                updatePolicy(response.Json.ToString());

                // If the response carries no new refresh token, the previous one is kept for the
                // next tick.
                bindingToken = policy.RefreshTokenOption ?? bindingToken;
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
        }

        /// <summary>
        /// The three loads run one after another, each awaited before the next starts.
        /// </summary>
        async Task loadAssets()
        {
            await LoadAgentModelsAsync();
            await LoadIconImageDataAsync();
            await RefreshProjectListAsync();

        }
    }

    internal static class ExtensionMethods
    {
        internal static void AllowPrivateCertificate(this HttpClientHandler handler)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ServerCertificateCustomValidationCallback =
                (httpRequestMessage, cert, cetChain, policyErrors) => {
                    return cert != null
                        && (policyErrors == SslPolicyErrors.None || policyErrors == SslPolicyErrors.RemoteCertificateChainErrors);
                };
        }
    }
}
