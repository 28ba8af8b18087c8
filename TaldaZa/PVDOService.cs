/*
 * Sends requests about a PVDO resource through a shared GDFService: it posts serialized data for a
 * saved project, fetches results by id, and cancels by id. On success each method returns the
 * response body, parsed as an int for the post and as raw text otherwise. On a non-success status
 * or an exception it stores a LastError on the service and returns null, so callers check for null
 * and then read the service's LastError.
 */
using TaldaZa.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TaldaZa
{
    public sealed class PVDOService
    {
        /// <summary>
        /// All requests and error reporting go through this instance.
        /// </summary>
        private GDFService svc;

        internal PVDOService(GDFService svc)
        {
            this.svc = svc;
        }

        /// <summary>
        /// Sends nothing unless project.Id has a value, and then returns the boxed int parsed from
        /// the body.
        /// </summary>
        public async Task<object> ExecAsync(Project project, dynamic data)
        {
            // confirm project has been saved
            if (project.Id.HasValue)
                try
                {
                    // Null members are left out of the JSON.
                    var stringPayload = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ContractResolver = new ShouldSerializeContractResolver(true)
                    });
                    // prepare our payload as json
                    var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");
                    // use project id to construct the route and post to the server
                    var res = await svc.RequestAsync(RequestType.POST, $"/PVDO/{project.Id}", httpContent);
                    // confirm the post was success
                    if (res.IsSuccessStatusCode)
                        return int.Parse(await res.Content.ReadAsStringAsync());
                    svc.LastError = new LastError(res);
                }
                catch (Exception ex)
                {
                    // Catches request failures and also int.Parse failures when the body is not a
                    // number.
                    svc.LastError = new LastError(ex);
                }
            else
                svc.LastError = new LastError("This project has not saved");
            return null;
        }

        public async Task<object> GetResultsAsync(int id)
        {
            try
            {
                // A GET sends no content, so the body is null.
                var res = await svc.RequestAsync(RequestType.GET, $"/PVDO/{id}/Results", null);
                if (res.IsSuccessStatusCode)
                    return await res.Content.ReadAsStringAsync();
                svc.LastError = new LastError(res);
            }
            catch (Exception ex)
            {
                svc.LastError = new LastError(ex);
            }
            return null;
        }

        public async Task<object> CancelAsync(int id)
        {
            try
            {
                // Sends a PUT with no body and returns the response text as it comes.
                var res = await svc.RequestAsync(RequestType.PUT, $"/PVDO/{id}/Cancel", null);
                if (res.IsSuccessStatusCode)
                    return await res.Content.ReadAsStringAsync();
                svc.LastError = new LastError(res);
            }
            catch (Exception ex)
            {
                svc.LastError = new LastError(ex);
            }
            return null;
        }
    }
}
